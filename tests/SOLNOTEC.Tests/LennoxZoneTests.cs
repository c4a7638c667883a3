/*
 * Sends each kind of zone command and compares the exact JSON data objects posted to the
 * controller, in order, through linked.Sent(). Pushes between commands give the zone the state the
 * controller would report after applying them, so the next command takes a different path. The
 * expected values also fix the temperature rules: a heat-to-cool deadband of 3 °F, an auto band of
 * 4 °F on each side of the setpoint, and Celsius values rounded to half a degree.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SOLNOTEC.Tests
{
    public class LennoxZoneTests
    {
        const string cManual0 = "{\"zoneConfig\":[{\"zoneConfig\":{\"programId\":16},\"zoneId\":0}]}";

        static string activity(int programId, string setpoints)
        {
            // The outer zoneId carries the program id, while the raw entry's zoneId is the zone,
            // 0.
            return "{\"currentActivity\":[{\"Schedule\":{\"raw\":[{\"zoneId\":0,\"setpoints\":" + setpoints + "}]},\"zoneId\":" + programId + "}]}";
        }

        [Fact]
        public void Mode_MovesToTheManualProgramFirst()
        {
            using var linked = new Linked();
            // An unknown mode name posts nothing.
            linked.Zone(0).sendModeCommand("nonsense");
            Assert.Empty(linked.Sent());
            // From the schedule the zone first moves to manual program 16 and then sets
            // systemMode, so "heat and cool" is posted as auto.
            linked.Zone(0).sendModeCommand("heat and cool");
            Assert.Equal(new[] { cManual0, activity(16, "{\"systemMode\":\"auto\"}") }, linked.Sent());
            Assert.NotNull(linked.Push("{\"pairings\":[{\"id\":0,\"zoneConfig\":{\"programId\":16}}]}"));
            // Once the push reports program 16, a mode change posts only the activity.
            linked.Zone(0).sendModeCommand("cool");
            Assert.Equal(activity(16, "{\"systemMode\":\"cool\"}"), linked.Sent().Last());
        }

        [Fact]
        public void Fan_SeedsAndHoldsTheOverrideProgram_OrUsesAway()
        {
            using var linked = new Linked();
            // Seeds override program 32 with the current setpoints in both units (heat 68/20, cool
            // 76/24.5), holds it temporarily until bedtime, then sets the fan to high.
            linked.Zone(0).sendFanCommand("High");
            Assert.Equal(new[]
            {
                activity(32, "{\"systemMode\":\"heat\",\"fanMode\":\"automatic\",\"hsp\":68,\"hspC\":20,\"csp\":76,\"cspC\":24.5,\"sp\":72,\"spC\":22}"),
                "{\"zoneConfig\":[{\"zoneConfig\":{\"holdActivity\":{\"programId\":32,\"fan\":\"off\",\"isTemporary\":true,\"mode\":\"heat_cool\",\"until\":\"bedtime\"}},\"zoneId\":0}]}",
                activity(32, "{\"fanMode\":\"high\"}")
            }, linked.Sent());
            Assert.NotNull(linked.Push("{\"device\":{\"enabled\":true}}"));
            // While away, the fan command goes straight to program 24, with no seeding and no
            // hold.
            linked.Zone(0).sendFanCommand("Low");
            Assert.Equal(activity(24, "{\"fanMode\":\"low\"}"), linked.Sent().Last());
        }

        [Fact]
        public void Smart_GoesAway_ToManual_AndBackToTheSchedule()
        {
            using var linked = new Linked();
            linked.Zone(0).sendSmartCommand("Away");
            linked.Zone(0).sendSmartCommand("Manual");
            Assert.Equal(new[] { "{\"device\":{\"enabled\":true}}", cManual0 }, linked.Sent());
            Assert.NotNull(linked.Push("{\"device\":{\"enabled\":true},\"pairings\":[{\"id\":0,\"zoneConfig\":{\"programId\":16}}]}"));
            // Returning to Schedule first clears the away flag and then selects program 1.
            linked.Zone(0).sendSmartCommand("Schedule");
            Assert.Equal(new[] { "{\"device\":{\"enabled\":false}}", "{\"zoneConfig\":[{\"zoneConfig\":{\"programId\":1},\"zoneId\":0}]}" }, linked.Sent().Skip(2));
        }

        /// <summary>
        /// At 75 °F heat, cool moves to 78 to keep the deadband. A Celsius 23.3 becomes 23.5 °C,
        /// which is 74 °F, with cool at 77 °F, 25.0 °C. With a single setpoint, only sp and spC are
        /// sent.
        /// </summary>
        [Theory]
        [InlineData("Fahrenheit", false, 75, "{\"hsp\":75,\"hspC\":24.0,\"csp\":78,\"cspC\":25.5}")]
        [InlineData("Celsius", false, 23.3, "{\"hsp\":74,\"hspC\":23.5,\"csp\":77,\"cspC\":25.0}")]
        [InlineData("Fahrenheit", true, 70, "{\"sp\":70,\"spC\":21.0}")]
        public void Heat_PushesCoolByTheDeadband_OrSetsTheSingleSetPoint(string unit, bool single, double temp, string setpoints)
        {
            using var linked = new Linked(data =>
            {
                data["LCC"]["messages"]["tempStandardPreference"] = unit;
                if (single) ((JArray)data["connectionDetails"][0]["data"]["groups"]).Add(JObject.Parse("{\"value\":{\"paramAbbr\":525,\"value\":\"SmartAway\"}}"));
            });
            linked.Zone(0).setHeatTemp(temp);
            Assert.Equal(activity(32, setpoints), linked.Sent().Last());
        }

        [Fact]
        public void CoolAndAuto_KeepTheDeadbandAndTheBand()
        {
            using var linked = new Linked();
            // Cooling to 69 pulls heat down to 66; 69 °F is about 20.6 °C and is posted as 20.5.
            linked.Zone(0).setCoolTemp(69);
            Assert.Equal(activity(32, "{\"hsp\":66,\"hspC\":19.0,\"csp\":69,\"cspC\":20.5}"), linked.Sent().Last());
            Assert.NotNull(linked.Push("{\"pairings\":[{\"id\":0,\"zoneStatus\":{\"setpoints\":{\"systemMode\":\"auto\"}}}]}"));
            // In auto mode, 74 is the middle of the band: heat 70, cool 78.
            linked.Zone(0).setAutoTemp(74);
            Assert.Equal(activity(32, "{\"hsp\":70,\"hspC\":21.0,\"csp\":78,\"cspC\":25.5}"), linked.Sent().Last());
        }

        [Fact]
        public void Sync_ReportsTheZone()
        {
            using var linked = new Linked();
            // sync makes the hub report zone 1 again as an update.
            linked.Zone(1).sync();
            Assert.StartsWith("ID: 1234A56789:1 ", linked.NextUpdate());
        }
    }
}
