// Stand-in for the ConditionalConfigSync library: working, in one process. A sync instance keeps the settings and
// custom values registered with it; the source of truth (a lone game or a server, as ZNet says) packs changes of its
// synced settings into a ZPackage and routes it through ZRoutedRpc; the other side applies such a package. A locked
// setting refuses a change made on a side that is not the source of truth. When a peer's info reaches ZNet, the source
// of truth sends that peer all of its synced values (a postfix on ZNet.RPC_PeerInfo). When the session's ZNet is
// destroyed, every instance ends that session at once (a postfix on ZNet.OnDestroy). No network of its own.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;

namespace ConditionalConfigSync
{
    public class ConditionalConfigSync
    {
        public static readonly HashSet<ConditionalConfigSync> configSyncs = new HashSet<ConditionalConfigSync>();

        private readonly VersionCheck versionCheck;

        private readonly Dictionary<ConfigEntryBase, ConfigSyncMode> _entries = new Dictionary<ConfigEntryBase, ConfigSyncMode>();

        private readonly List<CustomSyncedValueBase> _customValues = new List<CustomSyncedValueBase>();

        // Values the entries and custom values had here before the first value from the source of truth replaced them.
        private readonly Dictionary<ConfigEntryBase, string> _localValues = new Dictionary<ConfigEntryBase, string>();

        private readonly Dictionary<CustomSyncedValueBase, object> _localCustomValues = new Dictionary<CustomSyncedValueBase, object>();

        // The last value the source of truth sent for each entry.
        private readonly Dictionary<ConfigEntryBase, string> _serverValues = new Dictionary<ConfigEntryBase, string>();

        private ConfigEntryBase _lockingEntry;

        private bool? _forcedLock;

        private bool _lastLocked;

        private ZNet _session;

        private ZRoutedRpc _registeredRouter;

        private bool _sourceOfTruth = true;

        static ConditionalConfigSync()
        {
            Harmony harmony = new Harmony("ConditionalConfigSync");
            harmony.Patch(AccessTools.Method(typeof(ZNet), "RPC_PeerInfo"),
                postfix: new HarmonyMethod(typeof(ConditionalConfigSync), nameof(SendConfigsToJoiningPeer)));
            harmony.Patch(AccessTools.Method(typeof(ZNet), "OnDestroy"),
                postfix: new HarmonyMethod(typeof(ConditionalConfigSync), nameof(EndDestroyedSession)));
        }

        public ConditionalConfigSync(string name)
        {
            Name = name ?? throw new ArgumentNullException(nameof(name));
            versionCheck = new VersionCheck(name);
            configSyncs.Add(this);
        }

        public static bool ProcessingServerUpdate { get; set; }

        public readonly string Name;

        public string DisplayName
        {
            get { return versionCheck.DisplayName; }
            set { versionCheck.DisplayName = value; }
        }

        public string CurrentVersion
        {
            get { return versionCheck.CurrentVersion; }
            set { versionCheck.CurrentVersion = value; }
        }

        public string MinimumRequiredVersion
        {
            get { return versionCheck.MinimumRequiredVersion; }
            set { versionCheck.MinimumRequiredVersion = value; }
        }

        public bool ModRequired
        {
            get { return versionCheck.ModRequired; }
            set { versionCheck.ModRequired = value; }
        }

        public bool AllowClientConfigUpdatesWhenUnlocked { get; set; }

        public bool InitialSyncDone { get; private set; }

        public event Action InitialSyncCompleted;

        public event Action<bool> SourceOfTruthChanged;

        public event EventHandler<SyncRejectedEventArgs> SyncRejected;

        public event Action<bool> LockStateChanged;

        public event Action ServerConnectionReset;

        public bool IsSourceOfTruth
        {
            get
            {
                UpdateSession();
                return _sourceOfTruth;
            }
        }

        public bool IsAdmin
        {
            get
            {
                return IsSourceOfTruth || ZNet.instance.LocalPlayerIsAdminOrHost();
            }
        }

        public bool IsLocked
        {
            get
            {
                return _forcedLock ?? (_lockingEntry != null && ((IConvertible)_lockingEntry.BoxedValue).ToInt32(CultureInfo.InvariantCulture) != 0);
            }
            set
            {
                _forcedLock = value;
                UpdateLockState();
            }
        }

        private string ServerRpcName
        {
            get { return Name + " ConfigSync"; }
        }

        private string ClientRpcName
        {
            get { return Name + " ConfigSync client"; }
        }

        public void AddConfigEntry<T>(ConfigEntry<T> configEntry, ConfigSyncMode mode)
        {
            if (configEntry == null)
            {
                throw new ArgumentNullException(nameof(configEntry));
            }
            if (!_entries.ContainsKey(configEntry))
            {
                configEntry.SettingChanged += (sender, args) => OnConfigEntryChanged(configEntry);
            }
            _entries[configEntry] = mode;
        }

        public void AddLockingConfigEntry<T>(ConfigEntry<T> lockingConfig) where T : IConvertible
        {
            if (_lockingEntry != null)
            {
                throw new InvalidOperationException("Cannot initialize locking ConfigEntry twice");
            }
            _lockingEntry = lockingConfig ?? throw new ArgumentNullException(nameof(lockingConfig));
            AddConfigEntry(lockingConfig, ConfigSyncMode.AlwaysSync);
            lockingConfig.SettingChanged += (sender, args) => UpdateLockState();
            UpdateLockState();
        }

        internal void AddCustomValue(CustomSyncedValueBase customValue)
        {
            // A value registered again under the same identifier replaces the earlier one.
            _customValues.RemoveAll(value => value.Identifier == customValue.Identifier);
            _localCustomValues.Keys.Where(value => value.Identifier == customValue.Identifier).ToList().ForEach(value => _localCustomValues.Remove(value));
            _customValues.Add(customValue);
        }

        // Forgets the session's registration, so the next use registers the RPCs again.
        public void ResetTransportState()
        {
            _registeredRouter = null;
        }

        // Registers this instance's RPCs with the session's router.
        public void RegisterForActiveSession()
        {
            ZRoutedRpc router = ZRoutedRpc.instance;
            if (router == null || router == _registeredRouter)
            {
                return;
            }
            router.Register<ZPackage>(ServerRpcName, RPC_FromServerConfigSync);
            router.Register<ZPackage>(ClientRpcName, RPC_FromOtherClientConfigSync);
            _registeredRouter = router;
        }

        // A package may go out only within a session that still lists this instance.
        public bool ReserveSendSlot()
        {
            return ZNet.instance != null && ZRoutedRpc.instance != null && configSyncs.Contains(this);
        }

        // Packs the given entries and custom values (all synced ones when both are null): for each, its name and its
        // value as text.
        public ZPackage ConfigsToPackage(IEnumerable<ConfigEntryBase> configs = null, IEnumerable<CustomSyncedValueBase> customValues = null)
        {
            List<ConfigEntryBase> entries;
            List<CustomSyncedValueBase> values;
            if (configs == null && customValues == null)
            {
                entries = _entries.Where(pair => pair.Value == ConfigSyncMode.AlwaysSync).Select(pair => pair.Key).ToList();
                values = _customValues.ToList();
            }
            else
            {
                entries = configs?.ToList() ?? new List<ConfigEntryBase>();
                values = customValues?.ToList() ?? new List<CustomSyncedValueBase>();
            }
            ZPackage package = new ZPackage();
            package.Write(entries.Count);
            foreach (ConfigEntryBase entry in entries)
            {
                package.Write(entry.Definition.Section);
                package.Write(entry.Definition.Key);
                package.Write(entry.GetSerializedValue());
            }
            package.Write(values.Count);
            foreach (CustomSyncedValueBase value in values)
            {
                package.Write(value.Identifier);
                package.Write(TomlTypeConverter.ConvertToString(value.BoxedValue, value.Type));
            }
            return package;
        }

        // A registered entry has changed here: the source of truth hands the change on; elsewhere a change of a
        // synced entry while locked is refused and put back.
        public void OnConfigEntryChanged(ConfigEntryBase entry)
        {
            if (ProcessingServerUpdate || entry == null || !_entries.TryGetValue(entry, out ConfigSyncMode mode) || mode != ConfigSyncMode.AlwaysSync)
            {
                return;
            }
            if (IsSourceOfTruth)
            {
                Send(ZRoutedRpc.Everybody, ServerRpcName, ConfigsToPackage(new[] { entry }));
                return;
            }
            if (!InitialSyncDone)
            {
                return;
            }
            if (IsLocked && !IsAdmin)
            {
                RestoreRejectedConfigChange(entry);
                return;
            }
            if (AllowClientConfigUpdatesWhenUnlocked || IsAdmin)
            {
                ZNetPeer server = ZNet.instance.GetServerPeer();
                if (server != null)
                {
                    Send(server.m_uid, ClientRpcName, ConfigsToPackage(new[] { entry }));
                }
            }
        }

        // Reads a package made by ConfigsToPackage and gives the entries and custom values it names (those registered
        // here) their values, raising their change events.
        public void ApplyParsedConfigs(ZPackage package)
        {
            Dictionary<ConfigDefinition, string> configs = new Dictionary<ConfigDefinition, string>();
            Dictionary<string, string> customValues = new Dictionary<string, string>();
            try
            {
                package.SetPos(0);
                int count = package.ReadInt();
                for (int i = 0; i < count; i++)
                {
                    string section = package.ReadString();
                    string key = package.ReadString();
                    configs[new ConfigDefinition(section, key)] = package.ReadString();
                }
                count = package.ReadInt();
                for (int i = 0; i < count; i++)
                {
                    string identifier = package.ReadString();
                    customValues[identifier] = package.ReadString();
                }
            }
            catch (Exception ex)
            {
                SyncRejected?.Invoke(this, new SyncRejectedEventArgs(true, "The configuration package of " + DisplayName + " could not be read: " + ex.Message));
                return;
            }

            bool sourceOfTruth = IsSourceOfTruth;
            bool previousProcessing = ProcessingServerUpdate;
            ProcessingServerUpdate = true;
            // A replica does not write the values of the source of truth into its own file.
            List<ConfigFile> files = sourceOfTruth ? new List<ConfigFile>() : _entries.Keys.Select(entry => entry.ConfigFile).Distinct().Where(file => file.SaveOnConfigSet).ToList();
            files.ForEach(file => file.SaveOnConfigSet = false);
            try
            {
                foreach (KeyValuePair<ConfigDefinition, string> config in configs)
                {
                    ConfigEntryBase entry = _entries.Keys.FirstOrDefault(candidate => candidate.Definition.Equals(config.Key));
                    if (entry == null)
                    {
                        continue;
                    }
                    if (!sourceOfTruth)
                    {
                        if (!_localValues.ContainsKey(entry))
                        {
                            _localValues[entry] = entry.GetSerializedValue();
                        }
                        _serverValues[entry] = config.Value;
                    }
                    entry.SetSerializedValue(config.Value);
                }
                foreach (CustomSyncedValueBase value in _customValues.OrderByDescending(value => value.Priority))
                {
                    if (!customValues.TryGetValue(value.Identifier, out string text))
                    {
                        continue;
                    }
                    if (!sourceOfTruth && !_localCustomValues.ContainsKey(value))
                    {
                        _localCustomValues[value] = value.BoxedValue;
                    }
                    value.BoxedValue = TomlTypeConverter.ConvertToValue(text, value.Type);
                }
            }
            finally
            {
                files.ForEach(file => file.SaveOnConfigSet = true);
                ProcessingServerUpdate = previousProcessing;
            }
        }

        // Gives the entries (or the one given) and the custom values back the values they had here before the source
        // of truth sent its own.
        public void ResetConfigsFromServer(ConfigEntryBase onlyEntry)
        {
            bool previousProcessing = ProcessingServerUpdate;
            ProcessingServerUpdate = true;
            try
            {
                foreach (KeyValuePair<ConfigEntryBase, string> local in _localValues.ToList())
                {
                    if (onlyEntry != null && local.Key != onlyEntry)
                    {
                        continue;
                    }
                    local.Key.SetSerializedValue(local.Value);
                    _localValues.Remove(local.Key);
                    _serverValues.Remove(local.Key);
                }
                if (onlyEntry == null)
                {
                    foreach (KeyValuePair<CustomSyncedValueBase, object> local in _localCustomValues.ToList())
                    {
                        local.Key.BoxedValue = local.Value;
                    }
                    _localCustomValues.Clear();
                }
            }
            finally
            {
                ProcessingServerUpdate = previousProcessing;
            }
        }

        // Puts back the value of the source of truth after a refused local change, and says so through SyncRejected.
        public void RestoreRejectedConfigChange(ConfigEntryBase entry)
        {
            if (entry == null || !_serverValues.TryGetValue(entry, out string serverValue))
            {
                return;
            }
            bool previousProcessing = ProcessingServerUpdate;
            ProcessingServerUpdate = true;
            try
            {
                entry.SetSerializedValue(serverValue);
            }
            finally
            {
                ProcessingServerUpdate = previousProcessing;
            }
            SyncRejected?.Invoke(this, new SyncRejectedEventArgs(false, "The setting [" + entry.Definition.Section + "] " + entry.Definition.Key + " of " + DisplayName + " is locked by the server."));
        }

        // A package from the source of truth.
        public void RPC_FromServerConfigSync(long sender, ZPackage package)
        {
            if (IsSourceOfTruth)
            {
                return;
            }
            ApplyParsedConfigs(package);
            if (!InitialSyncDone)
            {
                InitialSyncDone = true;
                InitialSyncCompleted?.Invoke();
            }
        }

        // A change sent by a client to the source of truth, which takes it when the settings are unlocked (or the
        // client is an admin) and hands it on to everybody.
        public void RPC_FromOtherClientConfigSync(long sender, ZPackage package)
        {
            if (!IsSourceOfTruth)
            {
                return;
            }
            ZNetPeer peer = ZNet.instance?.GetPeer(sender);
            bool senderIsAdmin = peer?.m_socket != null && ZNet.instance.IsAdmin(peer.m_socket.GetHostName());
            if (IsLocked && !senderIsAdmin || !AllowClientConfigUpdatesWhenUnlocked && !senderIsAdmin)
            {
                return;
            }
            ApplyParsedConfigs(package);
            Send(ZRoutedRpc.Everybody, ServerRpcName, package);
        }

        // A peer has joined: the source of truth sends it every synced entry and custom value.
        private static void SendConfigsToJoiningPeer(ZNet __instance, ZRpc rpc)
        {
            ZNetPeer peer = __instance.GetPeers().Find(candidate => candidate.m_rpc == rpc);
            foreach (ConditionalConfigSync sync in configSyncs)
            {
                if (sync.IsSourceOfTruth)
                {
                    sync.Send(peer.m_uid, sync.ServerRpcName, sync.ConfigsToPackage());
                }
            }
        }

        // A ZNet is gone: if it was the session, every instance puts its local values back, raises its connection
        // reset and is the source of truth again.
        private static void EndDestroyedSession()
        {
            foreach (ConditionalConfigSync sync in configSyncs.ToList())
            {
                sync.UpdateSession();
            }
        }

        internal void OnCustomValueChanged(CustomSyncedValueBase value)
        {
            if (!ProcessingServerUpdate && IsSourceOfTruth)
            {
                Send(ZRoutedRpc.Everybody, ServerRpcName, ConfigsToPackage(null, new[] { value }));
            }
        }

        private void Send(long target, string rpcName, ZPackage package)
        {
            if (!ReserveSendSlot())
            {
                return;
            }
            RegisterForActiveSession();
            ZRoutedRpc.instance.InvokeRoutedRPC(target, rpcName, package);
        }

        private void UpdateLockState()
        {
            bool locked = IsLocked;
            if (locked != _lastLocked)
            {
                _lastLocked = locked;
                LockStateChanged?.Invoke(locked);
            }
        }

        // Follows ZNet: a new session registers the RPCs, the end of one puts the local values back, and a change of
        // who is the source of truth is announced.
        private void UpdateSession()
        {
            // A destroyed ZNet counts as none (the engine's null check); sessions are told apart by reference.
            ZNet net = ZNet.instance == null ? null : ZNet.instance;
            if (!ReferenceEquals(net, _session))
            {
                bool hadSession = !ReferenceEquals(_session, null);
                _session = net;
                if (hadSession)
                {
                    ResetConfigsFromServer(null);
                    _serverValues.Clear();
                    InitialSyncDone = false;
                    ServerConnectionReset?.Invoke();
                }
                if (net != null && configSyncs.Contains(this))
                {
                    RegisterForActiveSession();
                }
            }
            bool sourceOfTruth = net == null || net.IsServer();
            if (sourceOfTruth != _sourceOfTruth)
            {
                _sourceOfTruth = sourceOfTruth;
                SourceOfTruthChanged?.Invoke(sourceOfTruth);
            }
        }
    }

    // The name under which plug-ins create a sync instance.
    public class ConfigSync : ConditionalConfigSync
    {
        public ConfigSync(string name) : base(name)
        {
        }
    }
}
