/*
 * Runs the SOLNOTECLennox hub end to end through the Linked fixture, checking linking, the zone
 * reports given to onAdd and onUpdate, offline detection, the away command, unlinking and the
 * trace. Each test builds its own fixture with using, so the hub and the controller stub are
 * disposed when the test ends, even after a failed assertion. The fixture's optional arguments
 * change the starting data or the hub's settings before it links, as the tests that remove all
 * data, change the product type or set missedTries show. Pushes and stub calls then drive later
 * updates.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using SOLNOTEC.Devices;
using Xunit;

namespace SOLNOTEC.Tests
{
    public class LennoxHubTests
    {
        [Fact]
        public void Link_ReportsEachReadyZoneOnce()
        {
            using var linked = new Linked();
            Assert.True(linked.Hub.isLinked);
            // Exactly two adds, matching the two zone IDs checked below, so no zone is reported as
            // added twice.
            Assert.Equal(2, linked.Adds.Count);
            // The prefix pins zone 0's text as CPLLCHVACDevice.ToString writes it: current 71,
            // heat 68 and cool 76, in that order.
            Assert.StartsWith("ID: 1234A56789:0 isAvailable: True isOn: True currentMode: heat currentTemp: 71 heat: 68 cool: 76", linked.Adds.First());
            Assert.Contains("zoneName: Downstairs", linked.Adds.First());
            Assert.Equal(new[] { "1234A56789:0", "1234A56789:1" }, linked.Hub.Zones.Select(zone => zone.ID).OrderBy(id => id));
        }

        [Fact]
        public void Link_RefusesABadHost_AndReportsAControllerWithoutData()
        {
            bool invalid = false;
            using (var hub = new SOLNOTECLennox { onInvalidIP = () => invalid = true })
            {
                hub.Link("bad_host!");
                Assert.True(invalid);
                Assert.False(hub.isLinked);
            }
            // With every starting data object removed and firstSeconds lowered to 1, the hub
            // reports a "Did not connect" error and adds no zone.
            using var linked = new Linked(data => data.RemoveAll(), hub => hub.firstSeconds = 1);
            Assert.Contains(linked.Errors, error => error.Contains("Did not connect"));
            Assert.Empty(linked.Adds);
        }

        [Fact]
        public void Link_SpeaksTlsOnTheDefaultPort()
        {
            using var hub = new SOLNOTECLennox { firstSeconds = 1 };
            // A raw TCP listener on cPort reads the hub's first byte without answering, so no HTTP
            // server is needed here.
            var listener = new TcpListener(IPAddress.Loopback, SOLNOTECLennox.cPort);
            listener.Start();
            var first = Task.Run(() => { using var client = listener.AcceptTcpClient(); return client.GetStream().ReadByte(); });
            hub.Link("127.0.0.1");
            // Waits at most 10 seconds, so a hub that never connects fails on connected instead of
            // hanging the test.
            bool connected = first.Wait(10000);
            listener.Stop();
            Assert.True(connected);
            Assert.Equal(0x16, first.Result); // a TLS handshake record, not a plain HTTP request line
        }

        [Fact]
        public void Updates_ReportRealChangesOnly()
        {
            using var linked = new Linked();
            // The unchanged 71 is queued first; the update for this push must then carry 75, as
            // the test's name expects only real changes to be reported.
            linked.Stub.Queue(JObject.Parse("{\"pairings\":[{\"id\":0,\"zoneStatus\":{\"temperature\":71}}]}"));
            Assert.Contains("currentTemp: 75 ", linked.Push("{\"pairings\":[{\"id\":0,\"zoneStatus\":{\"temperature\":75}}]}"));
            // The away flag belongs to the device rather than to one zone, so the update after the
            // push and the next update both show it.
            Assert.Contains("smart: Away ", linked.Push("{\"device\":{\"enabled\":true}}"));
            Assert.Contains("smart: Away ", linked.NextUpdate());
        }

        [Fact]
        public void Offline_AfterMissedTries_AndBackWhenAnswered()
        {
            using var linked = new Linked(setup: hub => hub.missedTries = 1);
            linked.Stub.Stop();
            // Stopping the stub drops the held poll; with missedTries at 1, the zones are then
            // reported unavailable and the hub goes offline.
            Assert.Contains("isAvailable: False ", linked.NextUpdate());
            Assert.Contains("isAvailable: False ", linked.NextUpdate());
            Assert.False(linked.Hub.isOnline);
            // An empty data object is queued before Start so that the first poll after the restart
            // is answered at once; the longer 15-second wait gives the hub time to poll again.
            linked.Stub.Queue(new JObject());
            linked.Stub.Start();
            Assert.Contains("isAvailable: True ", linked.NextUpdate(15));
            Assert.Contains("isAvailable: True ", linked.NextUpdate());
            Assert.True(linked.Hub.isOnline);
        }

        [Fact]
        public void Away_PostsTheDeviceInTheEnvelope()
        {
            using var linked = new Linked();
            Assert.True(linked.Hub.setAway(true));
            JObject envelope = linked.Stub.Sent.Single();
            // setAway is the only thing sent: a Photon envelope from the hub's applicationId with
            // the device object as its data.
            Assert.Equal("Photon", (string)envelope["msgType"]);
            Assert.Equal(linked.Hub.applicationId, (string)envelope["senderId"]);
            Assert.Equal("{\"device\":{\"enabled\":true}}", envelope["data"].ToString(Newtonsoft.Json.Formatting.None));
        }

        [Theory]
        [InlineData("S30", true)]
        [InlineData("S40", false)]
        public void Unlink_EndsThePollAndLogsOut(string productType, bool logout)
        {
            using var linked = new Linked(data => data["LCC"]["messages"]["compatibility"]["productType"] = productType);
            var loopEnd = new ManualResetEventSlim();
            linked.Hub.setConsole(line => { if (line == "SOLNOTECLennox: LoopEnd") loopEnd.Set(); });
            linked.Hub.Dispose();
            // The LoopEnd trace line shows the poll loop ended within 5 seconds of Dispose; only
            // the S30 product type is expected to post Logout.
            Assert.True(loopEnd.Wait(5000));
            Assert.Equal(logout, linked.Stub.Calls.Contains($"POST /Endpoints/{linked.Hub.applicationId}/Logout"));
        }

        [Fact]
        public void Trace_ComesFromTheHubItsConnectionsAndItsZones()
        {
            var trace = new ConcurrentQueue<string>();
            using var linked = new Linked(setup: hub => hub.setConsole(trace.Enqueue));
            // A single setConsole call reaches the hub, its HTTP traffic and its zones, whose
            // lines start with the zone name in brackets.
            Assert.Contains("SOLNOTECLennox: Loop", trace);
            Assert.Contains(trace, line => line.StartsWith("SOLNOTECHttp: POST /Endpoints/"));
            Assert.Contains(trace, line => line.StartsWith("SOLNOTECHttp: GET /Messages"));
            Assert.Contains(trace, line => line.StartsWith("[Downstairs]  init"));
        }
    }
}
