using System.Linq;
using Xunit;

namespace Zenvatix.Tests
{
    public class JobTests
    {
        [Fact]
        public void InitialiseByNameReachesAnActiveSession()
        {
            using (var module = new Module(Bench.Name))
            {
                module.WaitFor("UpdateAppleTvSessionActive", "1");
                Assert.Equal("1", module["UpdateConfigLoaded"]);
                Assert.Equal("1", module["UpdateTrialModeActive"]);
                Assert.Equal("0", module["UpdateLicenceKeyOk"]);
                Assert.Equal("1", module["UpdateAppleTvFound"]);
                Assert.Equal("1", module["UpdateAppleTvConnected"]);
                Assert.Equal("1", module["UpdateAppleTvVerified"]);
                module.WaitFor("UpdateAppList", "3");
            }
        }
    }
}
