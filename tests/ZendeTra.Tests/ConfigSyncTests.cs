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

        [Fact]
        public void GuestThatGetsNoConfigWithin120SecondsLeavesAndSeesWhyOnTheTitleScreen()
        {
            PluginHost.Start();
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

                // It has left for the title screen, which shows the reason once.
                Assert.NotNull(FejdStartup.instance);
                WarningPopup popup = Assert.IsType<WarningPopup>(Assert.Single(UnifiedPopup.s_popups));
                Assert.Equal("GCO configuration sync failed", popup.m_header);
                Assert.Contains("No GCO configuration arrived within 120 s", popup.m_text);
            }
            finally
            {
                UnifiedPopup.s_popups.Clear();
                PluginHost.LogOutAndHostAgain();
            }
            Assert.Contains("Authority: source of truth (host/local); gameplay ready: True", PluginHost.Run("gco_sync_status"));
        }

        /// <summary>Kills the local player with one heavy hit; returns the dead player.</summary>
        private static Player Kill()
        {
            Player player = Host.Player;
            HitData hit = new HitData();
            hit.m_damage.m_blunt = 100000f;
            player.Damage(hit);
            Assert.True(player.IsDead());
            return player;
        }

        [Fact]
        public void DeadPlayerRespawnsAndAGuestOnlyOnceTheHostsSettingsArrive()
        {
            PluginHost.Start();
            // Alone, the dead player respawns after the game's short wait, as the start spawned it.
            Player dead = Kill();
            Host.Step(150);
            Assert.NotSame(dead, Host.Player);
            Assert.False(Host.Player.IsDead());
            Assert.Equal(1L, Host.Player.GetPlayerID());
            Assert.Equal("$item_sword_iron", Host.Player.GetCurrentWeapon().m_shared.m_name);

            ISocket connection = PluginHost.HostAGuest();
            ZNet.m_isServer = false;
            ZNetPeer host = new ZNetPeer(connection, true);
            try
            {
                // A guest still waiting for the host's settings stays dead until they arrive.
                dead = Kill();
                Host.Step(150);
                Assert.Same(dead, Host.Player);
                ZNet.instance.OnNewConnection(host);
                Host.Step(150);
                Assert.NotSame(dead, Host.Player);
                Assert.False(Host.Player.IsDead());
            }
            finally
            {
                PluginHost.LogOutAndHostAgain();
            }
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
                ZNet.instance.OnNewConnection(host);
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
                PluginHost.LogOutAndHostAgain();
            }
            Assert.Equal(25f, (float)Health().BoxedValue);
            Assert.Equal(25f, Host.Player.m_baseHP);
            Assert.Contains("Authority: source of truth (host/local); gameplay ready: True", PluginHost.Run("gco_sync_status"));
        }

        [Fact]
        public void GuestThatLogsOutHasItsOwnValuesBackAndTakesTheHostsAgainOnRejoining()
        {
            // A guest's logout ends its session. This game's own base stamina is 40, the host's 95.
            ConfigEntryBase stamina = PluginHost.Setting("Stats & Resources", "Player base stamina");
            // The host at 95 lets a guest join; this game, now that guest, reads what the host sent on its connection.
            void Join()
            {
                ISocket connection;
                using (new ConfigSnapshot())
                {
                    Say("gco_set_Player BaseStats_BaseStamina 95");
                    connection = PluginHost.HostAGuest();
                }
                ZNet.m_isServer = false;
                ZNet.instance.OnNewConnection(new ZNetPeer(connection, true));
                Host.Step(3);
                Assert.Equal(95f, (float)stamina.BoxedValue);
                Assert.Equal(95f, Host.Player.m_baseStamina);
            }
            using (new ConfigSnapshot())
            {
                Say("gco_set_Player BaseStats_BaseStamina 40");
                try
                {
                    Join();
                    Assert.Contains("Authority: server replica; gameplay ready: True", PluginHost.Run("gco_sync_status"));
                    Game.instance.Logout();
                    Host.Step(3);
                    Assert.Equal(40f, (float)stamina.BoxedValue);
                    Assert.Equal(40f, Host.Player.m_baseStamina);
                    Assert.DoesNotContain(PluginHost.Run("gco_sync_status"), line => line.Contains("server replica"));

                    // Back in a world of its own, it joins again.
                    PluginHost.LogOutAndHostAgain();
                    Join();
                }
                finally
                {
                    PluginHost.LogOutAndHostAgain();
                }
            }
        }
    }
}
