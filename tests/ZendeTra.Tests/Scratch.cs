using System.Linq;
using UnityEngine;
using Xunit;
namespace ZendeTra.Tests
{
    public class Scratch
    {
        [Fact]
        public void Debug()
        {
            PluginHost.Start();
            var vis = Host.Player.m_visEquipment;
            System.Console.WriteLine($"DBG inst={vis.m_rightItemInstance} count={VisEquipment.Instances.Count} contains={VisEquipment.Instances.Contains(vis)} hash={vis.m_currentRightItemHash}");
            Light light = vis.m_rightItemInstance.GetComponentInChildren<Light>();
            var e = PluginHost.Setting("Misc", "Disable weapon particles");
            e.BoxedValue = true;
            System.Console.WriteLine($"DBG light={light.enabled}");
            Host.Step(2);
            System.Console.WriteLine($"DBG light={light.enabled}");
            e.BoxedValue = false;
        }
    }
}
