/*
 * Binds GCO's configuration entries to ConditionalConfigSync (CCS) and adds a host-decided "Sync
 * config" switch around it. Entries go into CCS groups of bounded size. Each group gets a SHA-256
 * layout hash, published as a synced value, and the client compares it with its own once every
 * group reports initial sync. Values that arrive from the server are batched and applied in a
 * coroutine once CCS finishes its update. For the switch, ZNet Awake, OnNewConnection and Shutdown
 * prefixes set per-session static state, and the server sends its choice to each peer over an RPC.
 * When the switch is Off, the GCO groups are removed from CCS's static tables and CCS operations
 * on them are skipped until the registrations are restored.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using ConditionalConfigSync;
using ZendeTra.Sparring;
using HarmonyLib;
using UnityEngine;
using BepInEx.Logging;

namespace ZendeTra
{
    public sealed partial class ZendeTraPlugin : BaseUnityPlugin
    {
        private static readonly List<ConditionalConfigSync.ConditionalConfigSync> ConditionalSyncs =
            new List<ConditionalConfigSync.ConditionalConfigSync>();

        /// <summary>
        /// Undoes the integration and leaves the static state ready for a later initialization. It
        /// does nothing if CCS was never set up. Registrations are put back into CCS's tables
        /// before the session is reset, so a session with Sync Off does not leave the groups
        /// missing from CCS.
        /// </summary>
        private static void ShutdownConditionalConfigSyncIntegration()
        {
            if (!ConditionalSyncInitialized || ConditionalSync == null)
                return;

            RestoreGcoSyncRegistrations();
            ResetGcoSyncModeSession();
            // Detaches the four per-group handlers so that CCS events raised after shutdown no
            // longer reach the plugin.
            foreach (var group in ConditionalSyncGroups)
            {
                group.Sync.InitialSyncCompleted -= ConditionalSyncInitialSyncCompleted;
                group.Sync.SourceOfTruthChanged -= ConditionalSyncSourceOfTruthChanged;
                group.Sync.SyncRejected -= ConditionalSyncRejected;
                group.Sync.LockStateChanged -= ConditionalSyncLockStateChanged;
            }
            ConditionalSync.ServerConnectionReset -= ConditionalSyncServerConnectionReset;
            CancelConditionalSyncTimeout();
            // Clearing the groups and owner set also empties what RestoreGcoSyncRegistrations and
            // GcoSyncBackendOperationPrefix work from.
            ConditionalSyncGroups.Clear();
            GcoSyncOwners.Clear();
            ConditionalSyncPendingRuntimeRefreshEntries.Clear();
            ConditionalSyncRuntimeRefreshFlushScheduled = false;
            ConditionalSyncWeaponProfilesPending = false;
            ConditionalSyncInitialized = false;
            ConditionalSyncRegistrationComplete = false;
            ConditionalSyncClientSession = false;
            ConditionalSyncPeerInfoSent = false;
            _clientMultiplayerConfigSyncActive = false;
        }

        /// <summary>
        /// Runs once for each group's InitialSyncCompleted event but only acts when the last group
        /// finishes. With three groups, the first two events return at the All(...) check and the
        /// third carries on.
        /// </summary>
        private static void ConditionalSyncInitialSyncCompleted()
        {
            if (!GcoConfigSyncEnabled) return;
            // A true _clientMultiplayerConfigSyncActive means completion was already handled, and
            // a recorded failure blocks completion for this session.
            if (_clientMultiplayerConfigSyncActive || ConditionalSyncFailure != null || !ConditionalSyncGroups.All(group => group.Sync.InitialSyncDone))
                return;

            foreach (var group in ConditionalSyncGroups)
            {
                // Layout holds the server's hash after sync, and ExpectedLayout holds the hash
                // this client computed in FinalizeConditionalConfigSyncRegistration. A missing
                // Layout also counts as a mismatch, and the first mismatching group fails the
                // whole sync.
                if (group.Layout == null || group.Layout.Value != group.ExpectedLayout)
                {
                    FailConditionalSync(
                        $"Client and server have different GCO configuration layouts or weapon YAML formats (group {ConditionalSyncGroups.IndexOf(group) + 1}; client build {ModVersion}). Install the same GCO build and fully restart both. Client layout: {group.ExpectedLayout}; server layout: {group.Layout?.Value ?? "missing"}."
                    );
                    return;
                }
            }

            // Once this is set and no failure is recorded, ConditionalSyncGameplayReady turns
            // true, which lets the refresh queue and the permission check proceed.
            _clientMultiplayerConfigSyncActive = true;
            CancelConditionalSyncTimeout();
            _gcoDebugPrivilegeRecheckRequested = true;
            ConditionalSyncWeaponProfilesPending = false;
            ApplyConditionalWeaponProfileSyncValue(true);
            // Queues every synced GCO entry so the runtime is rebuilt from the server's values in
            // one batch.
            foreach (var entry in GcoOwnedConfigEntries)
                if (IsMultiplayerSyncEntry(entry))
                    ConditionalSyncPendingRuntimeRefreshEntries.Add(entry);
            // Before this point QueueConditionalSyncRuntimeRefreshFlush refused to schedule for a
            // replica that was not ready, so entries queued earlier are also flushed now.
            QueueConditionalSyncRuntimeRefreshFlush();

            // A logging failure is swallowed so it does not escape from the CCS event handler
            // after the state change above.
            try
            {
                Log.LogInfo(
                    $"Conditional Config Sync initial GCO synchronization completed: {ConditionalSyncGroups.Count}/{ConditionalSyncGroups.Count} groups."
                );
            }
            catch
            {
            }
            if (ShouldLogDebug("Sync", "initial-sync", 0.5f))
                WriteDebugEvent("Sync", $"Initial CCS sync complete; clientReplica={_clientMultiplayerConfigSyncActive}, pendingRefreshes={ConditionalSyncPendingRuntimeRefreshEntries.Count}.");
        }

        /// <summary>
        /// Handles CCS's connection reset: clears all client-session and failure state, restores
        /// local weapon profiles and queues every synced entry for refresh, since values fall back
        /// from the server's to local ones.
        /// </summary>
        private static void ConditionalSyncServerConnectionReset()
        {
            ResetGcoSyncModeSession();
            CancelConditionalSyncTimeout();
            ConditionalSyncClientSession = false;
            ConditionalSyncPeerInfoSent = false;
            ConditionalSyncFailure = null;
            ConditionalSyncDisconnectRequested = false;
            ConditionalSyncWeaponProfilesPending = false;
            _clientMultiplayerConfigSyncActive = false;
            _gcoDebugPrivilegeRecheckRequested = true;
            // Locks are recomputed because the client is no longer a replica of a server.
            UpdateConditionalSyncGroupLocks();
            RestoreLocalWeaponProfilesAfterSync("Conditional Config Sync connection reset");
            foreach (var entry in GcoOwnedConfigEntries)
                if (IsMultiplayerSyncEntry(entry))
                    ConditionalSyncPendingRuntimeRefreshEntries.Add(entry);
            QueueConditionalSyncRuntimeRefreshFlush();
            if (ShouldLogDebug("Sync", "disconnect", 0.5f))
                WriteDebugEvent("Sync", $"CCS connection reset; local config/profiles restored; queuedRefreshes={ConditionalSyncPendingRuntimeRefreshEntries.Count}.");
        }

        /// <summary>
        /// The bool argument is ignored: group locks are recomputed from the current state, and the
        /// debug privilege check is flagged to run again.
        /// </summary>
        private static void ConditionalSyncLockStateChanged(bool _)
        {
            _gcoDebugPrivilegeRecheckRequested = true;
            UpdateConditionalSyncGroupLocks();
        }

        /// <summary>
        /// True only for a client that follows a server. Sync must be enabled for the session and
        /// CCS must be initialized. Then either a client session was started by
        /// ConditionalSyncSourceOfTruthChanged or CCS says this side is not the source of truth.
        /// </summary>
        private static bool IsConditionalSyncClientReplica()
        {
            return GcoConfigSyncEnabled && ConditionalSyncInitialized && ConditionalSync != null &&
                (ConditionalSyncClientSession || !ConditionalSync.IsSourceOfTruth);
        }

        /// <summary>
        /// A host, a singleplayer game or a Sync-Off session always has permission. A replica needs
        /// a finished, failure-free sync and admin status, and an exception while reading it counts
        /// as no permission.
        /// </summary>
        private static bool HasGcoServerConfigPermission()
        {
            if (!IsConditionalSyncClientReplica())
                return true;

            try
            {
                return ConditionalSyncGameplayReady && ConditionalSync.IsAdmin;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Records the entry as GCO-owned and gives it a policy first. Entries that are not
        /// client-local by definition are also indexed by their sync path. It throws if CCS is not
        /// set up or the layout was already finalized, because the group hashes would no longer
        /// match the entries.
        /// </summary>
        private static void RegisterConfigEntryForMultiplayerSync<T>(ConfigEntry<T> entry)
        {
            if (entry == null)
                return;

            GcoOwnedConfigEntries.Add(entry);
            GetOrCreateConfigEntryPolicy(entry);
            if (!IsClientLocalConfigEntryByDefinition(entry))
                GcoConfigSyncEntries[BuildConfigSyncPath(entry)] = entry;

            if (!ConditionalSyncInitialized || ConditionalSync == null)
                throw new InvalidOperationException("Conditional Config Sync must be initialized before GCO configuration is bound.");

            // Local-only entries are still registered with CCS and counted in the layout, but
            // their values are not transferred.
            ConfigSyncMode mode = IsMultiplayerSyncEntry(entry)
                ? ConfigSyncMode.AlwaysSync
                : ConfigSyncMode.LocalOnly;
            if (ConditionalSyncRegistrationComplete)
                throw new InvalidOperationException("GCO configuration must be registered before its synchronization layout is finalized.");

            // Needs at least one group to exist already. A full group opens a new one, so with
            // ConditionalSyncEntriesPerGroup at N, entry N+1 starts the second group.
            ConditionalConfigGroup group = ConditionalSyncGroups[ConditionalSyncGroups.Count - 1];
            if (group.Entries.Count >= ConditionalSyncEntriesPerGroup)
                group = CreateConditionalConfigGroup();
            group.Sync.AddConfigEntry(entry, mode);
            group.Entries.Add(entry);
        }

        /// <summary>
        /// Reads an entry's own stored value with the getter overlay suppressed. Float entries go
        /// to the typed overload, and other types use BoxedValue. The previous flag is restored
        /// rather than cleared, so a call nested inside another suppressed section leaves
        /// suppression on.
        /// </summary>
        private static object GetRawLocalConfigValue(ConfigEntryBase entry)
        {
            if (entry == null)
                return null;
            if (entry is ConfigEntry<float> floatEntry)
                return GetRawLocalConfigValue(floatEntry);

            bool previousSuppression = ConfigValueGetterOverlaySuppressed;
            ConfigValueGetterOverlaySuppressed = true;
            try { return entry.BoxedValue; }
            finally { ConfigValueGetterOverlaySuppressed = previousSuppression; }
        }

        /// <summary>
        /// Typed read with the same save, suppress and restore pattern as above.
        /// </summary>
        private static T GetRawLocalConfigValue<T>(ConfigEntry<T> entry)
        {
            bool previousSuppression = ConfigValueGetterOverlaySuppressed;
            ConfigValueGetterOverlaySuppressed = true;
            try { return entry.Value; }
            finally { ConfigValueGetterOverlaySuppressed = previousSuppression; }
        }

        /// <summary>
        /// Converts the raw local value to BepInEx TOML text using the entry's declared setting
        /// type. A null entry yields an empty string.
        /// </summary>
        private static string GetRawLocalSerializedValue(ConfigEntryBase entry)
        {
            if (entry == null)
                return string.Empty;

            return TomlTypeConverter.ConvertToString(GetRawLocalConfigValue(entry), entry.SettingType);
        }

        /// <summary>
        /// Returns true only for a synced entry changed while CCS applies a server update. Such a
        /// change is queued for the batched refresh instead of being applied on the spot. False
        /// tells the caller to handle the change in the normal way.
        /// </summary>
        private static bool HandleIncomingConditionalConfigChange(ConfigEntryBase changed)
        {
            if (changed == null || !IsMultiplayerSyncEntry(changed))
                return false;
            if (!ConditionalConfigSync.ConditionalConfigSync.ProcessingServerUpdate)
                return false;

            ConditionalSyncPendingRuntimeRefreshEntries.Add(changed);
            QueueConditionalSyncRuntimeRefreshFlush();
            return true;
        }

        /// <summary>
        /// Schedules at most one flush coroutine. When there is no plugin instance or the replica
        /// is not yet ready, nothing is scheduled. Queued entries stay pending until
        /// ConditionalSyncInitialSyncCompleted queues a flush again.
        /// </summary>
        private static void QueueConditionalSyncRuntimeRefreshFlush()
        {
            if (ConditionalSyncRuntimeRefreshFlushScheduled ||
                Instance == null ||
                IsConditionalSyncClientReplica() && !ConditionalSyncGameplayReady)
            {
                return;
            }

            ConditionalSyncRuntimeRefreshFlushScheduled = true;
            Instance.StartCoroutine(FlushConditionalSyncRuntimeRefreshWhenReady());
        }

        /// <summary>
        /// Waits at least one frame, then for as long as CCS is still processing a server update,
        /// so a whole server package is applied in one batch.
        /// </summary>
        private static IEnumerator FlushConditionalSyncRuntimeRefreshWhenReady()
        {
            do
                yield return null;
            while (ConditionalConfigSync.ConditionalConfigSync.ProcessingServerUpdate);

            // The flag is cleared before any early exit, so changes made later can schedule a new
            // flush.
            ConditionalSyncRuntimeRefreshFlushScheduled = false;
            if (IsConditionalSyncClientReplica() && !ConditionalSyncGameplayReady)
                yield break;
            // Pending weapon profiles are applied before the entries. If gameplay is still not
            // ready after that, the queued entries are kept for a later flush.
            if (ConditionalSyncWeaponProfilesPending)
            {
                ConditionalSyncWeaponProfilesPending = false;
                ApplyConditionalWeaponProfileSyncValue(false);
                if (!ConditionalSyncGameplayReady)
                    yield break;
            }
            if (ConditionalSyncPendingRuntimeRefreshEntries.Count == 0)
                yield break;

            // The queue is copied and cleared before the refresh, so entries added during the
            // refresh go into the next batch.
            ConfigEntryBase[] pending = ConditionalSyncPendingRuntimeRefreshEntries.ToArray();
            ConditionalSyncPendingRuntimeRefreshEntries.Clear();
            // The YAML switch is handled on its own before the general refresh runs.
            if (pending.Any(entry => entry == UseYamlConfigs))
                HandleYamlConfigUtilitySettingChanged(UseYamlConfigs);
            if (ShouldLogDebug("Sync", "refresh", 0.5f))
                WriteDebugEvent("Sync", $"Applying batched CCS runtime refresh: entries={pending.Length}.");
            RefreshRuntimeAfterConfigChanges(pending);
        }

        // Per session: set from the host's advertisement (host side: from the config). Defaults to
        // enabled so a mod-less client joining an old or non-GCO host keeps normal behavior.
        private static bool GcoConfigSyncEnabled { get { return GcoSessionSyncEnabled; } }

        /// <summary>
        /// Defaults to On. The description sets out that only the host's value controls a session.
        /// </summary>
        private void BindSyncModeConfig()
        {
            SyncConfig = BindBootstrapConfig(
                "General", "SyncConfig", true,
                "Host or server setting. On syncs GCO's gameplay settings and weapon YAML and needs compatible GCO versions and matching config layouts. Off turns off GCO's config and YAML transfer, its version and layout checks and the initial-sync wait: every player uses their own cfg and YAML. Only the host or server decides; a joining player's own switch cannot bypass server settings, checks, admin rights or the wait. Restart the hosted world/server to apply a change. Clients from older builds keep their own checks. Valheim's network checks and other mods' sync are unaffected. Recommended and vanilla On."
            );
        }

        /// <summary>
        /// Resolves CCS's private tables, field accessors and methods inside TryResolveFeature, and
        /// any missing member leaves Sync Off unavailable. The three ZNet connection prefixes are
        /// always required, and the method throws if any of them cannot be installed. The backend
        /// operation prefixes are only needed for Sync Off, and a failed patch just disables that
        /// feature.
        /// </summary>
        private void PatchGcoSyncMode()
        {
            // Stays empty if resolution throws before the assignment, so the patch loop below then
            // does nothing.
            MethodInfo[] operations = Array.Empty<MethodInfo>();
            GcoSyncOffAvailable = TryResolveFeature("Sync config Off", () =>
            {
                CcsConsumers = NativeMemberLookup.StaticFieldValue<HashSet<ConditionalConfigSync.ConditionalConfigSync>>(typeof(ConditionalConfigSync.ConditionalConfigSync), "configSyncs");
                CcsVersionChecks = NativeMemberLookup.StaticFieldValue<HashSet<VersionCheck>>(typeof(VersionCheck), "versionChecks");
                CcsConsumerVersionRef = NativeMemberLookup.FieldRef<ConditionalConfigSync.ConditionalConfigSync, VersionCheck>("versionCheck");
                CcsResetTransport = NativeMemberLookup.MethodDelegate<Action<ConditionalConfigSync.ConditionalConfigSync>>(
                    NativeMemberLookup.DeclaredMethod(typeof(ConditionalConfigSync.ConditionalConfigSync), "ResetTransportState", null),
                    "ConditionalConfigSync.ResetTransportState"
                );
                CcsSetInitialSyncDone = NativeMemberLookup.MethodDelegate<Action<ConditionalConfigSync.ConditionalConfigSync, bool>>(
                    NativeMemberLookup.PropertySetter(typeof(ConditionalConfigSync.ConditionalConfigSync), "InitialSyncDone"),
                    "ConditionalConfigSync.InitialSyncDone"
                );
                CcsRestoreLocalConfigs = NativeMemberLookup.DeclaredMethod(typeof(ConditionalConfigSync.ConditionalConfigSync), "ResetConfigsFromServer", null);
                // Also gate CCS's client RPC receivers, not just its ZNet registrations. Late or immediate
                // packets with a cached RPC hash can otherwise reach the receiver after Sync config flips Off.
                operations = new[] { "RegisterForActiveSession", "ReserveSendSlot", "RPC_FromServerConfigSync", "RPC_FromOtherClientConfigSync" }
                    .Select(name => NativeMemberLookup.DeclaredMethod(typeof(ConditionalConfigSync.ConditionalConfigSync), name, null))
                    .ToArray();
                // Throwing inside the lambda is what marks the feature as unresolved.
                if (CcsConsumers == null || CcsVersionChecks == null)
                    throw new MissingFieldException("ConditionalConfigSync's consumer tables are empty");
            });
            // The &= operator still evaluates each PatchExactMethod call, so all three patches are
            // tried even after one fails.
            bool connectionControl = PatchExactMethod(typeof(ZNet), "Awake", Type.EmptyTypes, "GcoSyncModeZNetAwakePrefix");
            connectionControl &= PatchExactMethod(typeof(ZNet), "OnNewConnection", new[] { typeof(ZNetPeer) }, "GcoSyncModeConnectionPrefix");
            connectionControl &= PatchExactMethod(typeof(ZNet), "Shutdown", new[] { typeof(bool) }, "GcoSyncModeShutdownPrefix");
            // After one prefix fails, GcoSyncOffAvailable turns false and the remaining operations
            // are skipped.
            foreach (MethodInfo operation in operations)
                if (GcoSyncOffAvailable)
                {
                    HarmonyMethod prefix = new HarmonyMethod(
                        typeof(ZendeTraPlugin), nameof(GcoSyncBackendOperationPrefix))
                    {
                        priority = Priority.First
                    };
                    if (!ApplyHarmonyPatch(operation, prefix))
                        GcoSyncOffAvailable = false;
                }
            if (!connectionControl)
                throw new InvalidOperationException("Cannot install the GCO Sync config connection controls.");
            if (!GcoSyncOffAvailable)
                base.Logger.LogError(GcoSyncOffUnavailableMessage);
        }

        /// <summary>
        /// A Harmony prefix that skips the original when it returns false. It blocks only CCS
        /// instances owned by GCO, and only while a session is active with sync disabled, so other
        /// mods' CCS instances run as usual.
        /// </summary>
        public static bool GcoSyncBackendOperationPrefix(
            ConditionalConfigSync.ConditionalConfigSync __instance)
        {
            return GcoSyncModeSession == null || GcoSessionSyncEnabled ||
                !GcoSyncOwners.Contains(__instance);
        }

        /// <summary>
        /// Starts a session at ZNet.Awake. It clears authority, re-adds any registrations a
        /// previous Sync-Off session removed, and records this ZNet. The server counts the mode as
        /// received because it decides the mode itself.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        public static void GcoSyncModeZNetAwakePrefix(ZNet __instance)
        {
            Authority.Reset();
            RestoreGcoSyncRegistrations();
            GcoSyncModeSession = __instance;
            GcoSyncModeServerRpc = null;
            GcoSyncModeReceived = __instance.IsServer();
            ResetReachCheckSession();
            ConditionalSyncPeerInfoSent = false;
            // Clients always start enabled and wait for the server's RPC. A server with no
            // SyncConfig bound also counts as enabled.
            GcoSessionSyncEnabled = !__instance.IsServer() || SyncConfig?.Value != false;
            // A host set to Off without the CCS internals is forced back On, and the warning is
            // logged only once per process.
            if (!GcoSessionSyncEnabled && !GcoSyncOffAvailable)
            {
                GcoSessionSyncEnabled = true;
                if (!GcoSyncOffUnavailableLogged)
                    Log.LogWarning("This world is hosted with Sync config On although the setting is Off. Sync config Off is unavailable with this ConditionalConfigSync build (see the error above); GCO keeps syncing every session.");
                GcoSyncOffUnavailableLogged = true;
            }
            // In a Sync-Off session nothing is published, and local config is used instead.
            if (!GcoSessionSyncEnabled)
            {
                UseLocalGcoConfigForSession();
                return;
            }
            // Publish the host's profile registry before CCS establishes the one-way replica.
            if (__instance.IsServer())
                PublishConditionalWeaponProfiles();
        }

        /// <summary>
        /// Registers the peer with Authority and sets up the sync-mode exchange for each new
        /// connection.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        public static void GcoSyncModeConnectionPrefix(ZNet __instance, ZNetPeer peer)
        {
            // Be robust to ZNet.Awake patch ordering: never offer the authority bridge until
            // the session transition above has installed the right CCS registrations/session.
            if (GcoSyncModeSession != __instance)
                GcoSyncModeZNetAwakePrefix(__instance);
            Authority.Register(peer, __instance.IsServer());
            // Send advertisements before this method returns: it then stays before Valheim's own
            // join chain below us and therefore before CCS's peer-info postfix can start SyncWhenJoined.
            if (__instance.IsServer())
            {
                // The server sends its mode once per peer, together with the reach-check and
                // hit-clock setup.
                peer.m_rpc.Invoke(GcoSyncModeRpc, GcoSessionSyncEnabled);
                SendReachCheckAnnouncement(peer.m_rpc);
                RegisterHitClockEcho(peer.m_rpc);
            }
            else if (peer.m_server)
            {
                // On a client, only the server peer is remembered and given the receivers, which
                // ReceiveGcoSyncMode then uses to reject other senders.
                GcoSyncModeServerRpc = peer.m_rpc;
                peer.m_rpc.Register<bool>(GcoSyncModeRpc, ReceiveGcoSyncMode);
                RegisterReachCheckAnnouncement(peer.m_rpc);
                RegisterHitClockEchoReply(peer.m_rpc);
            }
        }

        /// <summary>
        /// Accepts the mode only on a client, only once per session, and only from the recorded
        /// server RPC. Duplicates and messages from other peers are ignored.
        /// </summary>
        private static void ReceiveGcoSyncMode(ZRpc rpc, bool enabled)
        {
            if (GcoSyncModeSession == null || GcoSyncModeSession.IsServer() ||
                GcoSyncModeReceived || rpc != GcoSyncModeServerRpc)
            {
                return;
            }
            GcoSyncModeReceived = true;
            // A Sync-Off host needs CCS internals this install lacks: fail the client instead of leaving it waiting.
            if (!enabled && !GcoSyncOffAvailable)
            {
                // The client cannot honour Off without the internals, so the session is failed
                // rather than left waiting for a sync that will not come.
                FailConditionalSync(
                    "This server runs GCO with Sync config Off, which needs ConditionalConfigSync internals this install lacks. Update ConditionalConfigSync or GCO.");
                return;
            }
            // The flag is set before UseLocalGcoConfigForSession runs, so the replica checks
            // inside it already see sync as disabled.
            GcoSessionSyncEnabled = enabled;
            if (!enabled) UseLocalGcoConfigForSession();
        }

        /// <summary>
        /// Switches the current session to local config by detaching GCO's groups from CCS. It does
        /// nothing when the internals were not resolved.
        /// </summary>
        private static void UseLocalGcoConfigForSession()
        {
            if (!GcoSyncOffAvailable)
                return;

            CancelConditionalSyncTimeout();
            ConditionalSyncClientSession = false;
            _clientMultiplayerConfigSyncActive = false;
            ConditionalSyncFailureToDisplay = null;
            ConditionalSyncFailure = null;
            ConditionalSyncDisconnectRequested = false;
            ConditionalSyncWeaponProfilesPending = false;
            _gcoDebugPrivilegeRecheckRequested = true;

            // ProcessingServerUpdate is forced on while local values are restored, so
            // HandleIncomingConditionalConfigChange queues those changes for refresh. The finally
            // block puts both flags back to their previous values.
            bool previousSuppression = ConfigValueGetterOverlaySuppressed;
            bool previousProcessingServerUpdate = ConditionalConfigSync.ConditionalConfigSync.ProcessingServerUpdate;
            ConfigValueGetterOverlaySuppressed = true;
            ConditionalConfigSync.ConditionalConfigSync.ProcessingServerUpdate = true;
            try
            {
                foreach (var group in ConditionalSyncGroups)
                {
                    // Removing the group and its version check from CCS's static sets keeps CCS
                    // from checking this group's version or syncing it for the session.
                    CcsConsumers.Remove(group.Sync);
                    CcsVersionChecks.Remove(CcsConsumerVersionRef(group.Sync));
                    CcsResetTransport(group.Sync);
                    // Read before InitialSyncDone is cleared, because the clear changes this
                    // condition. Local configs are restored only when the group may hold server
                    // values.
                    bool localLayoutActive = !group.Sync.IsSourceOfTruth || group.Sync.InitialSyncDone;
                    CcsSetInitialSyncDone(group.Sync, false);
                    if (localLayoutActive)
                        CcsRestoreLocalConfigs.Invoke(group.Sync, CcsRestoreLocalArguments);
                }
            }
            finally
            {
                ConditionalConfigSync.ConditionalConfigSync.ProcessingServerUpdate = previousProcessingServerUpdate;
                ConfigValueGetterOverlaySuppressed = previousSuppression;
            }

            // With sync disabled, the replica check is false and the flush can be scheduled at
            // once.
            RestoreLocalWeaponProfilesAfterSync("GCO Sync config is Off");
            QueueConditionalSyncRuntimeRefreshFlush();
            Log.LogInfo("GCO Sync config is Off for this session: local cfg/YAML, no GCO version/layout checks or initial-sync wait.");
        }
        /// <summary>
        /// Adds each group and its version check back. Both are HashSets, so adding an entry that
        /// is already there changes nothing.
        /// </summary>
        private static void RestoreGcoSyncRegistrations()
        {
            if (!GcoSyncOffAvailable)
                return;

            foreach (var group in ConditionalSyncGroups)
            {
                CcsConsumers.Add(group.Sync);
                CcsVersionChecks.Add(CcsConsumerVersionRef(group.Sync));
            }
        }

        [HarmonyPriority(Priority.First)]
        public static void GcoSyncModeShutdownPrefix()
        {
            Authority.Reset();
            RestoreGcoSyncRegistrations();
        }

        /// <summary>
        /// Returns to the defaults used with no session: enabled, nothing received and no server
        /// RPC.
        /// </summary>
        private static void ResetGcoSyncModeSession()
        {
            GcoSyncModeSession = null;
            GcoSyncModeServerRpc = null;
            GcoSyncModeReceived = false;
            GcoSessionSyncEnabled = true;
            ResetReachCheckSession();
        }

        // Returns true when the changed entry is the Sync Config central switch.
        private bool HandleSyncModeConfigChange(ConfigEntryBase entry)
        {
            // Only logs. The running session keeps the mode it started with, and with no session
            // nothing is logged.
            if (entry != SyncConfig)
                return false;
            if (GcoSyncModeSession != null)
                base.Logger.LogInfo(GcoSyncModeSession.IsServer()
                    ? "GCO Sync config preference saved. Restart the hosted world/server to apply it; the current session is unchanged."
                    : "GCO Sync config is controlled by the connected server. This local preference applies only to worlds you host; it cannot change this session or bypass server checks.");
            return true;
        }

        /// <summary>
        /// Ready when sync is off for the session, when this side is not a replica, or when the
        /// replica finished initial sync without failure.
        /// </summary>
        private static bool ConditionalSyncGameplayReady =>
            !GcoConfigSyncEnabled || !IsConditionalSyncClientReplica() ||
            (_clientMultiplayerConfigSyncActive && ConditionalSyncFailure == null);

        /// <summary>
        /// Builds the layout that client and server must share. A format string is made from two
        /// fixed version numbers and the weapon profile format, then hashed. Each group's layout
        /// covers the mod version, that format, and every entry's path, type and sync flag in
        /// registration order. Registration is then closed and the session, spawn and config access
        /// patches are installed.
        /// </summary>
        private void FinalizeConditionalConfigSyncRegistration()
        {
            string syncedFormat = "combatMessages " + 5.ToString(CultureInfo.InvariantCulture) +
                "\nsparringAuthority " + 1.ToString(CultureInfo.InvariantCulture) +
                "\n" + BuildWeaponProfileSyncFormat();
            using (SHA256 sha = SHA256.Create())
            {
                // Only the first 6 hash bytes are used, giving 12 uppercase hex characters once
                // the dashes are removed.
                ConditionalSyncFormatHash = BitConverter.ToString(
                    sha.ComputeHash(Encoding.UTF8.GetBytes(syncedFormat)), 0, 6).Replace("-", string.Empty);
                foreach (ConditionalConfigGroup group in ConditionalSyncGroups)
                {
                    StringBuilder layout = new StringBuilder(ModVersion);
                    layout.Append('\n').Append(syncedFormat);
                    // Order matters: the same entries registered in a different order give a
                    // different hash and a layout mismatch.
                    foreach (ConfigEntryBase entry in group.Entries)
                        layout.Append('\n').Append(BuildConfigSyncPath(entry))
                            .Append('\t').Append(entry.SettingType.FullName)
                            .Append('\t').Append(IsMultiplayerSyncEntry(entry));
                    // Base64 text of the full 32-byte SHA-256.
                    group.ExpectedLayout = Convert.ToBase64String(
                        sha.ComputeHash(Encoding.UTF8.GetBytes(layout.ToString())));
                    // Created with the local hash. On a client, CCS later replaces it with the
                    // server's value, and ConditionalSyncInitialSyncCompleted compares the two.
                    group.Layout = new ConditionalConfigSync.CustomSyncedValue<string>(
                        group.Sync,
                        "GCO configuration layout",
                        group.ExpectedLayout);
                }
                // Set before the patches, so any later RegisterConfigEntryForMultiplayerSync call
                // throws instead of changing a finished layout.
                ConditionalSyncRegistrationComplete = true;

                PatchGcoSyncMode();
                UpdateConditionalSyncGroupLocks();
                // New singleplayer games start through UpdateRespawn.
                if (!PatchExactMethod(typeof(Game), "UpdateRespawn", new[] { typeof(float) }, "GameUpdateRespawnConfigSyncPrefix"))
                    throw new InvalidOperationException("Cannot install the GCO initial synchronization spawn barrier.");

                // Start the bounded timeout when Valheim sends peer info to the server.
                ConditionalSyncTimeoutWaitsForPeerInfo = PatchExactMethod(
                    typeof(ZNet), "SendPeerInfo", new[] { typeof(ZRpc), typeof(string) },
                    null, "ZNetSendPeerInfoConfigSyncPostfix");

                PatchExactMethod(typeof(FejdStartup), "Start", Type.EmptyTypes, null,
                    "FejdStartupConfigSyncFailurePostfix");

                Type ccs = typeof(ConditionalConfigSync.ConditionalConfigSync);
                // Wraps each of these CCS methods so they read and write raw values with the
                // overlay off. The finalizer restores the flag even when the method throws.
                foreach (string ccsMethod in new[] { "ConfigsToPackage", "OnConfigEntryChanged", "ApplyParsedConfigs",
                    "ResetConfigsFromServer", "RestoreRejectedConfigChange" })
                {
                    MethodInfo target = RequireMethod(ccs, ccsMethod);
                    if (!ApplyHarmonyPatch(
                        target,
                        new HarmonyMethod(typeof(ZendeTraPlugin), nameof(ConditionalSyncConfigAccessPrefix)),
                        finalizer: new HarmonyMethod(typeof(ZendeTraPlugin), nameof(ConditionalSyncConfigAccessFinalizer))))
                        throw new InvalidOperationException("Cannot isolate GCO YAML overlays from CCS config access: " + ccsMethod);
                }

                // The figure 4100 is fixed text in the message and is not computed here.
                base.Logger.LogInfo($"GCO configuration sync: {GcoOwnedConfigEntries.Count} entries in {ConditionalSyncGroups.Count} bounded groups; maximum {ConditionalSyncEntriesPerGroup} settings / 4100 wire records per group.");
                base.Logger.LogInfo($"GCO build {ModVersion}; weapon YAML and combat message format {ConditionalSyncFormatHash}; configuration layouts (group:entries:hash): " +
                    string.Join("; ", ConditionalSyncGroups.Select((group, index) =>
                        $"{index + 1}:{group.Entries.Count}:{group.ExpectedLayout}")));
            }
        }

        /// <summary>
        /// Saves the previous flag in Harmony's __state for the finalizer.
        /// </summary>
        public static void ConditionalSyncConfigAccessPrefix(out bool __state)
        {
            __state = ConfigValueGetterOverlaySuppressed;
            ConfigValueGetterOverlaySuppressed = true;
        }

        /// <summary>
        /// Returns the exception unchanged, so CCS's own exception behaviour is kept. Returning
        /// null here would hide it.
        /// </summary>
        public static Exception ConditionalSyncConfigAccessFinalizer(Exception __exception, bool __state)
        {
            ConfigValueGetterOverlaySuppressed = __state;
            return __exception;
        }

        /// <summary>
        /// Acts only the first time in a session that CCS reports losing source-of-truth status. It
        /// starts a client session with cleared failures and a fresh timeout.
        /// </summary>
        private static void ConditionalSyncSourceOfTruthChanged(bool sourceOfTruth)
        {
            if (!GcoConfigSyncEnabled || sourceOfTruth || ConditionalSyncClientSession)
                return;

            ConditionalSyncClientSession = true;
            _clientMultiplayerConfigSyncActive = false;
            ConditionalSyncFailure = null;
            ConditionalSyncFailureToDisplay = null;
            ConditionalSyncDisconnectRequested = false;
            _gcoDebugPrivilegeRecheckRequested = true;
            CancelConditionalSyncTimeout();
            StartConditionalSyncTimeoutWhenJoined();
        }
        /// <summary>
        /// Only a client marks peer info as sent, and that opens the gate in
        /// StartConditionalSyncTimeoutWhenJoined.
        /// </summary>
        public static void ZNetSendPeerInfoConfigSyncPostfix(ZNet __instance)
        {
            if (__instance.IsServer())
                return;

            ConditionalSyncPeerInfoSent = true;
            StartConditionalSyncTimeoutWhenJoined();
        }
        // When Valheim lacks SendPeerInfo, fall back to starting at connection (legacy).
        private static void StartConditionalSyncTimeoutWhenJoined()
        {
            // No timeout is started outside a client session, with sync off, once ready, when one
            // is already running, or without a plugin instance.
            if (!ConditionalSyncClientSession ||
                !GcoConfigSyncEnabled ||
                ConditionalSyncGameplayReady ||
                ConditionalSyncTimeout != null ||
                Instance == null)
            {
                return;
            }
            // When the SendPeerInfo postfix was installed, the wait starts only after peer info is
            // sent.
            if (ConditionalSyncTimeoutWaitsForPeerInfo && !ConditionalSyncPeerInfoSent)
                return;

            // The coroutine gets the current session generation, and the handle is stored so
            // CancelConditionalSyncTimeout can stop it.
            ConditionalSyncTimeout = Instance.StartCoroutine(WaitForConditionalConfigSync(ConditionalSyncSessionGeneration));
            if (ShouldLogDebug("Sync", "initial-sync-wait", 0.5f))
                WriteDebugEvent("Sync", "Initial-sync wait started" + (ConditionalSyncTimeoutWaitsForPeerInfo ? " after PeerInfo." : " at connection (no SendPeerInfo hook)."));
        }
    }
}
