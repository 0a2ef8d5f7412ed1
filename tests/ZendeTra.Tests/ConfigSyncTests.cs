using System;
using System.Linq;
using BepInEx.Configuration;
using Xunit;
using Sync = ConditionalConfigSync.ConditionalConfigSync;

namespace ZendeTra.Tests
{
    /// <summary>Multiplayer config sync: this game as the host, then as a guest that joins a host with other values.</summary>
    public class ConfigSyncTests
    {
        private static string Say(string line)
        {
            return string.Join("\n", PluginHost.Run(line));
        }

        private static Sync[] GcoSyncs()
        {
            return Sync.configSyncs.Where(sync => sync.Name == "goo.valheim.melbetia" || sync.Name.StartsWith("goo.valheim.gooscombatoverhaul.config.")).ToArray();
        }

        private static ConfigEntryBase Health()
        {
            return PluginHost.Setting("Stats & Resources", "Player base health");
        }

        /// <summary>Ends the guest's session: a new ZNet is a new session, which gives the local values back; then
        /// the host's own ZNet returns.</summary>
        private static void LeaveSession(ZNet session)
        {
            ZNet.m_isServer = true;
            UnityEngine.GameObject next = new UnityEngine.GameObject("ZNet");
            next.AddComponent<ZNet>();
            foreach (Sync sync in GcoSyncs())
            {
                Assert.True(sync.IsSourceOfTruth);
            }
            UnityEngine.Object.DestroyImmediate(next);
            ZNet.instance = session;
            foreach (Sync sync in GcoSyncs())
            {
                Assert.True(sync.IsSourceOfTruth);
            }
            Host.Step(3);
        }

        [Fact]
        public void GuestThatGetsNoConfigWithin120SecondsLeavesAndSeesWhyOnTheTitleScreen()
        {
            PluginHost.Start();
            ZNet session = ZNet.instance;
            FejdStartup title = null;
            ZNet.m_isServer = false;
            try
            {
                Assert.Contains("Authority: server replica; gameplay ready: False", PluginHost.Run("gco_sync_status"));
                // The wait starts once Valheim has sent its peer info to the host.
                ZNet.instance.SendPeerInfo(null, string.Empty);
                for (int second = 0; second < 118; second++)
                {
                    UnityEngine.FrameLoop.Step(1f);
                }
                Assert.DoesNotContain(PluginHost.Log, line => line.Contains("No GCO configuration arrived within 120 s"));
                for (int second = 0; second < 4; second++)
                {
                    UnityEngine.FrameLoop.Step(1f);
                }
                Assert.Contains(PluginHost.Log, line => line.Contains("GCO configuration synchronization failed; leaving the server")
                    && line.Contains("No GCO configuration arrived within 120 s of joining."));

                // Back on the title screen the reason is shown once.
                title = new UnityEngine.GameObject("FejdStartup").AddComponent<FejdStartup>();
                Host.Step(1);
                WarningPopup popup = Assert.IsType<WarningPopup>(Assert.Single(UnifiedPopup.s_popups));
                Assert.Equal("GCO configuration sync failed", popup.m_header);
                Assert.Contains("No GCO configuration arrived within 120 s", popup.m_text);
            }
            finally
            {
                UnifiedPopup.s_popups.Clear();
                if (title != null)
                {
                    UnityEngine.Object.DestroyImmediate(title.gameObject);
                    FejdStartup.instance = null;
                }
                LeaveSession(session);
            }
            Assert.Contains("Authority: source of truth (host/local); gameplay ready: True", PluginHost.Run("gco_sync_status"));
        }

        [Fact]
        public void HostIsTheSourceOfTruthAndMayChangeLockedSettings()
        {
            using (new ConfigSnapshot())
            {
                string[] status = PluginHost.Run("gco_sync_status");
                Assert.Contains("Authority: source of truth (host/local); gameplay ready: True", status);
                Assert.Contains("Local config permission: host/admin authorized; configuration lock: enabled.", status);
                Assert.Equal(7, GcoSyncs().Length);

                Assert.Equal("Set BaseStats_BaseHealth = 70", Say("gco_set_Player BaseStats_BaseHealth 70"));
                Assert.Equal(70f, (float)Health().BoxedValue);
            }
        }

        [Fact]
        public void GuestTakesTheHostsValuesAndCannotChangeThemWhileLocked()
        {
            PluginHost.Start();
            ZNet session = ZNet.instance;
            ISocket connection;
            using (new ConfigSnapshot())
            {
                // A guest joins while the host's base health is 60.
                Say("gco_set_Player BaseStats_BaseHealth 60");
                connection = PluginHost.HostAGuest();
            }
            Assert.Equal(25f, (float)Health().BoxedValue);

            ZNet.m_isServer = false;
            ZNetPeer host = new ZNetPeer(connection, true);
            try
            {
                Assert.Contains("Authority: server replica; gameplay ready: False", PluginHost.Run("gco_sync_status"));
                // Before the host's values arrive, rulesets are refused.
                Assert.Equal("GCO rulesets are server-controlled while connected. Valheim host/admin permission is required.",
                    Say("gco_setruleset vanilla"));

                // This game, now that guest, reads what the host sent on its connection.
                session.OnNewConnection(host);
                Host.Step(3);
                string[] status = PluginHost.Run("gco_sync_status");
                Assert.Contains("Authority: server replica; gameplay ready: True", status);
                Assert.Contains(status, line => line.StartsWith("Config groups received: 7/7;"));
                Assert.Equal(60f, (float)Health().BoxedValue);
                Assert.Equal(60f, Host.Player.m_baseHP);

                // The lock puts the host's value back over a guest's own change.
                Say("gco_set_Player BaseStats_BaseHealth 99");
                Assert.Equal(60f, (float)Health().BoxedValue);
            }
            finally
            {
                session.Disconnect(host);
                LeaveSession(session);
            }
            Assert.Equal(25f, (float)Health().BoxedValue);
            Assert.Equal(25f, Host.Player.m_baseHP);
            Assert.Contains("Authority: source of truth (host/local); gameplay ready: True", PluginHost.Run("gco_sync_status"));
        }
    }
}
