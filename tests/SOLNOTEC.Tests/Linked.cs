using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using LennoxController;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SOLNOTEC.Devices;

namespace SOLNOTEC.Tests
{
    /// <summary>
    /// The controller stand-in on a free loopback port, holding the shipped sample data (changed
    /// first where a test needs), and a hub linked to it that records what it reports.
    /// </summary>
    sealed class Linked : IDisposable
    {
        public readonly LennoxControllerStub Stub;
        public readonly SOLNOTECLennox Hub = new SOLNOTECLennox();
        public readonly BlockingCollection<string> Adds = new BlockingCollection<string>();
        public readonly BlockingCollection<string> Updates = new BlockingCollection<string>();
        public readonly ConcurrentQueue<string> Errors = new ConcurrentQueue<string>();

        public Linked(Action<JObject> change = null, Action<SOLNOTECLennox> setup = null)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Stub = new LennoxControllerStub(port);
            var data = (JObject)JArray.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "sample.json")))[0];
            change?.Invoke(data);
            Stub.Queue(data);
            Stub.Start();
            Hub.onAdd = zone => Adds.Add(zone.ToString());
            Hub.onUpdate = zone => Updates.Add(zone.ToString());
            Hub.onError = Errors.Enqueue;
            setup?.Invoke(Hub);
            Hub.Link("127.0.0.1", port);
        }

        public LennoxZone Zone(int zoneId) { return Hub.Zones.Single(zone => zone.zoneId == zoneId); }

        /// <summary>Queues a data object and returns the next update it raises.</summary>
        public string Push(string data)
        {
            Stub.Queue(JObject.Parse(data));
            return NextUpdate();
        }

        public string NextUpdate(int seconds = 5)
        {
            return Updates.TryTake(out string update, seconds * 1000) ? update : null;
        }

        /// <summary>The data of each envelope posted to the controller, as compact JSON.</summary>
        public string[] Sent() { return Stub.Sent.Select(envelope => envelope["data"].ToString(Formatting.None)).ToArray(); }

        public void Dispose()
        {
            Hub.Dispose();
            Stub.Dispose();
        }
    }
}
