/*
 * Checks that CPLLCSDKDeviceListInterlock holds one current mode at a time, starting empty and
 * replaced by each setMode call.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;
using Xunit;

namespace SOLNOTEC.Tests
{
    public class InterlockTests
    {
        private class Owner : ICPLLCOwner { }

        [Fact]
        public void SetModeSelectsOneModeAtATime()
        {
            var logged = string.Empty;
            var list = new CPLLCSDKDeviceListInterlock(new Owner(), new SOLNOTECListButtonsDevice { Name = "Fan" }, "Mode", 3);
            // The handler overwrites logged, so the last assertion sees only the line from the
            // second setMode.
            list.onConsole = text => logged = text;

            Assert.Equal(string.Empty, list.Current);

            list.setMode("Low");
            list.setMode("High");

            Assert.Equal("High", list.Current);
            Assert.Equal("Fan: Setting mode as [High]", logged);
        }
    }
}
