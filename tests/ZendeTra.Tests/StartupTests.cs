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
            // The start's player spawned at its full health: its base 25, with no food eaten.
            Assert.Equal(25f, Host.Player.GetHealth());
        }
    }
}
