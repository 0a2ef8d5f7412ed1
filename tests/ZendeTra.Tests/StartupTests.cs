using System.Linq;
using Xunit;

namespace ZendeTra.Tests
{
    public class StartupTests
    {
        [Fact]
        public void AwakeCompletesAndRegistersTheConsoleCommands()
        {
            PluginHost.Start();

            Assert.Contains(PluginHost.Log, line => line.Contains(" loaded."));
            Assert.DoesNotContain(PluginHost.Log, line => line.Contains("could not start at"));
            Assert.Contains(PluginHost.Run("help"), line => line.StartsWith("gco_"));
        }
    }
}
