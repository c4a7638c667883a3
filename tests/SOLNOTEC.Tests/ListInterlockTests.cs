/*
 * Checks that a device list interlock starts with an empty current mode, keeps the last mode set,
 * and writes one console line per setMode call that names the list's device.
 */
using System.Collections.Generic;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;
using Xunit;

namespace SOLNOTEC.Tests
{
    public class ListInterlockTests
    {
        class Owner : ICPLLCOwner { }

        [Fact]
        public void SetMode_MakesTheModeTheOneCurrent()
        {
            var trace = new List<string>();
            // Console lines are collected into trace so the test can count them and check their
            // text.
            var list = new CPLLCSDKDeviceListInterlock(new Owner(), new SOLNOTECListButtonsDevice { Name = "Modes" }, "mode") { onConsole = trace.Add };
            Assert.Equal(string.Empty, list.Current);
            list.setMode("a");
            list.setMode("b");
            Assert.Equal("b", list.Current);
            Assert.Equal(2, trace.Count);
            Assert.Contains("Modes", trace[1]);
        }
    }
}
