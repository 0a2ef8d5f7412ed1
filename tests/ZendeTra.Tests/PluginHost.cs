using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;

// The plug-in keeps its state in statics, so the tests share one started plug-in and run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace ZendeTra.Tests
{
    /// <summary>Starts the plug-in once per test run through the start's own host (example/Host.cs), keeping what it logs.</summary>
    internal static class PluginHost
    {
        private static readonly object Gate = new object();
        private static readonly List<string> LogLines = new List<string>();

        internal static string ConfigDirectory { get; private set; }

        /// <summary>Every line written to standard output since the host started.</summary>
        internal static string[] Log
        {
            get { lock (LogLines) return LogLines.ToArray(); }
        }

        internal static ZendeTraPlugin Start()
        {
            lock (Gate)
            {
                if (Host.Plugin != null) return Host.Plugin;
                System.Console.SetOut(new CapturingWriter(System.Console.Out, LogLines));
                ConfigDirectory = Path.Combine(Path.GetTempPath(), "zendetra-tests-" + Guid.NewGuid().ToString("N"));
                return Host.Start(ConfigDirectory);
            }
        }

        /// <summary>A copy of the start's item of this prefab, as the game copies an ObjectDB item (the shared data is
        /// the prefab's).</summary>
        internal static ItemDrop.ItemData Item(string prefab)
        {
            return ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.Clone();
        }

        /// <summary>Runs one console line and returns what the console printed for it.</summary>
        internal static string[] Run(string line)
        {
            Start();
            return Host.Run(line);
        }

        /// <summary>The plug-in's setting under this section and key, as the .cfg file names them.</summary>
        internal static ConfigEntryBase Setting(string section, string key)
        {
            foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> pair in Start().Config)
            {
                if (pair.Key.Section == section && pair.Key.Key == key) return pair.Value;
            }
            throw new ArgumentException("no setting [" + section + "] " + key);
        }

        /// <summary>The host's side of a guest's join, in one process: the guest's connection and peer info reach this
        /// host, which answers on the connection; the host's side then leaves it for this game to read as that guest.</summary>
        internal static ISocket HostAGuest()
        {
            ZNetPeer guest = new ZNetPeer(new ZSteamSocket(), false);
            ZNet.instance.OnNewConnection(guest);
            ZPackage info = new ZPackage();
            info.Write(2L);
            info.SetPos(0);
            ZNet.instance.RPC_PeerInfo(guest.m_rpc, info);
            ZNet.instance.Disconnect(guest);
            return guest.m_socket;
        }

        /// <summary>Steps frames until this character's stagger is over.</summary>
        internal static void WaitOutStagger(Character character)
        {
            while (character.IsStaggering())
            {
                Host.Step(1);
            }
        }

        /// <summary>Ends a guest's session as a player leaves it, through the game's logout to the title screen (unless the
        /// guest has already left), then hosts a world again as the start does: a lone server's ZNet.</summary>
        internal static void LogOutAndHostAgain()
        {
            if (ZNet.instance != null)
            {
                Game.instance.Logout();
            }
            if (FejdStartup.instance != null)
            {
                UnityEngine.Object.DestroyImmediate(FejdStartup.instance.gameObject);
            }
            ZNet.m_isServer = true;
            new UnityEngine.GameObject("ZNet").AddComponent<ZNet>();
            Host.Step(3);
        }

        private sealed class CapturingWriter : StringWriter
        {
            private readonly TextWriter _inner;
            private readonly List<string> _lines;

            internal CapturingWriter(TextWriter inner, List<string> lines)
            {
                _inner = inner;
                _lines = lines;
            }

            public override void WriteLine(string value)
            {
                lock (_lines) _lines.Add(value ?? string.Empty);
                _inner.WriteLine(value);
            }
        }
    }
}
