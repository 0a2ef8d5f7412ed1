/*
 * Provides the console commands that list, read, set, reset and run GCO config entries within a
 * named branch, plus the ruleset, sync-status and save commands, and the handler that reacts to
 * every config change. Each command resolves a feature token to a ConfigEntryBase, applies its
 * permission gates, writes BoxedValue and saves the config. The set and reset paths raise
 * _suppressGcoChatBroadcast around the write so the change handler skips its own shout, then call
 * BroadcastConsoleConfigChange once after the flag is cleared. HandleGcoConfigSettingChanged
 * passes each change through a fixed chain of handlers, where the first one that claims it ends
 * processing, and otherwise shouts a "[GCO]" chat line. GetControllerActionContext maps input
 * action names to controller contexts by name pattern.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using ConditionalConfigSync;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Reflection.Emit;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace ZendeTra
{
    public sealed partial class ZendeTraPlugin : BaseUnityPlugin
    {
        #region Flat GCO console commands
        /// <summary>
        /// With no filter this prints every feature key of the branch. With a filter it prints each
        /// matching feature's raw local serialized value and setting type name, and silently skips
        /// any feature that does not resolve to an entry.
        /// </summary>
        private static void GcoFlatListCommand(string branchKey, Terminal.ConsoleEventArgs args)
        {
            string branchName = FlatGcoBranchDisplay(branchKey);
            if (args.Length < 2)
            {
                args.Context.AddString("GCO " + branchName + " feature keys:");
                foreach (string feature in GetGcoFlatFeatureOptions(branchKey))
                    args.Context.AddString("  " + feature);
                return;
            }

            // The filter and each feature both go through NormalizeCommandKey, so the substring
            // test compares two strings in the same normalized form.
            string filter = NormalizeCommandKey(args[1]);
            int count = 0;
            foreach (string feature in GetGcoFlatFeatureOptions(branchKey))
            {
                if (!NormalizeCommandKey(feature).Contains(filter)
                    || !TryResolveGcoFlatEntry(branchKey, feature, out ConfigEntryBase entry)
                    || entry == null)
                    continue;
                args.Context.AddString("  " + feature + " = " + GetRawLocalSerializedValue(entry) + "  [" + entry.SettingType.Name + "]");
                count++;
            }

            // The count stays zero both when no feature matched and when every match failed to
            // resolve, so this one message covers both cases.
            if (count == 0)
                args.Context.AddString("No GCO " + branchName + " features matched: " + args[1]);
        }

        /// <summary>
        /// An exact resolution is tried first. If it fails, token matching runs as a fallback:
        /// exactly one match is accepted and announced, several matches are listed, and none
        /// reports the setting as unknown. The value is then printed together with its command
        /// path, followed by any override from the held weapon's profile.
        /// </summary>
        private static void GcoFlatGetCommand(string branchKey, Terminal.ConsoleEventArgs args)
        {
            if (args.Length < 2)
            {
                args.Context.AddString("Usage: " + FlatGcoUsagePrefix(branchKey, "get") + " <Feature>");
                return;
            }

            string featureToken = args[1];
            if (!TryResolveGcoFlatEntry(branchKey, featureToken, out ConfigEntryBase entry) || entry == null)
            {
                List<string> matches = FindGcoFlatTokenMatches(GetGcoFlatFeatureOptions(branchKey), featureToken);
                if (matches.Count != 1
                    || !TryResolveGcoFlatEntry(branchKey, matches[0], out entry) || entry == null)
                {
                    args.Context.AddString(matches.Count > 1
                        ? "'" + featureToken + "' matches several settings: " + string.Join(", ", matches)
                        : "Unknown " + FlatGcoBranchDisplay(branchKey) + " setting '" + featureToken + "'.");
                    return;
                }
                // The token is replaced with the matched feature so the lines printed below name
                // the resolved setting, not the fragment that was typed.
                featureToken = matches[0];
                args.Context.AddString("(matched " + featureToken + ")");
            }

            string serialized = GetRawLocalSerializedValue(entry);
            args.Context.AddString(featureToken + " = " + serialized + "  [" + GetPrimaryGcoCommandPath(entry) + "]");
            // The first read uses the normal getter. The second read runs with overlay suppression
            // on, so any difference between the two is the held weapon's profile overriding the
            // stored value.
            object active = ReadWeaponProfileDiagnosticValue(entry);
            // The previous flag value is saved and restored in finally, so a nested caller's
            // setting survives and a throwing read cannot leave suppression switched on.
            bool previous = ConfigValueGetterOverlaySuppressed;
            ConfigValueGetterOverlaySuppressed = true;
            object raw;
            try
            {
                raw = ReadWeaponProfileDiagnosticValue(entry);
            }
            finally
            {
                ConfigValueGetterOverlaySuppressed = previous;
            }
            // Equals(object, object) compares the boxed values. The active value is printed in the
            // setting's own type format through TomlTypeConverter.
            if (!Equals(active, raw))
                args.Context.AddString("While the held weapon is equipped, its YAML profile uses "
                    + TomlTypeConverter.ConvertToString(active, entry.SettingType) + ".");
            // A few entries carry descriptions that the bare value cannot convey, so their
            // description text is printed after the value.
            if (IsSwingStaminaConfigEntry(entry) || entry == UseGcoAlternateStaminaCalculation || entry == SyncConfig)
                args.Context.AddString(entry.Description.Description);
            if (entry == ValreZaDebugMode || entry == CheatFest)
            {
                args.Context.AddString(entry.Description.Description);
                args.Context.AddString("Effective GCO damage protection: " + IsValreZaDebugModeActive()
                    + "; lethal damage leaves 1 HP without enabling native god mode.");
            }
        }

        /// <summary>
        /// Needs at least a feature and a value. The checks run in this order: resolve the entry,
        /// reject server-controlled entries, reject legacy hyper-armor text, parse, require a
        /// finite number, check cheat permission, and only then write and save.
        /// </summary>
        private static void GcoFlatSetCommand(string branchKey, Terminal.ConsoleEventArgs args)
        {
            if (args.Length < 3)
            {
                args.Context.AddString("Usage: " + FlatGcoUsagePrefix(branchKey, "set") + " <Feature> <Value>");
                return;
            }

            if (!TryResolveGcoFlatEntry(branchKey, args[1], out ConfigEntryBase entry) || entry == null)
            {
                ReportUnknownGcoFlatToken(branchKey, args[1], "setting", GetGcoFlatFeatureOptions(branchKey), args);
                return;
            }

            if (RejectConditionalServerControlledCommand(entry, args))
                return;

            // Everything after the feature token is joined back with single spaces, so multi-word
            // values survive tokenizing; for arguments "cmd Feature Before Hit" the value text is
            // "Before Hit".
            string valueText = string.Join(" ", args.Args.Skip(2));
            // Legacy text for this enum is refused outright, with nothing changed, instead of
            // being parsed.
            if (entry.SettingType == typeof(HyperArmorMode) && IsLegacyBalancedHyperArmorText(valueText))
            {
                args.Context.AddString("'Balanced' was split in 2.3.0 alpha 6: BeforeHitRayEnd is the old Balanced; PercentToHitRayEnd is Balanced [Beta]. Nothing was changed.");
                return;
            }
            object value;
            try
            {
                // TomlTypeConverter throws when the text does not parse as the setting type, and
                // its message is shown to the user.
                value = TomlTypeConverter.ConvertToValue(valueText, entry.SettingType);
            }
            catch (Exception ex)
            {
                args.Context.AddString("'" + valueText + "' is not a valid " + entry.SettingType.Name + " for " + args[1] + ": " + ex.Message);
                return;
            }
            // A float can parse as NaN or Infinity, so those values are refused here before they
            // reach the entry.
            if (value is float f && (float.IsNaN(f) || float.IsInfinity(f)))
            {
                args.Context.AddString("'" + valueText + "' is not a valid " + entry.SettingType.Name + " for " + args[1]
                    + ": GCO settings need a finite number.");
                return;
            }

            // Only switching a cheat-capable control on needs permission. Writing false still goes
            // through, so anyone can turn these controls off.
            if (IsGcoDebugCheatConfigEntry(entry) && !HasGcoDebugCheatPermission() && value is bool enabled && enabled)
            {
                args.Context.AddString("Cheat-capable GCO debug controls require Valheim host/admin permission in multiplayer.");
                return;
            }

            try
            {
                // With this flag raised, the change handler that runs during the write does not
                // shout. It is cleared in finally so a failed write cannot leave broadcasts muted.
                _suppressGcoChatBroadcast = true;
                try
                {
                    entry.BoxedValue = value;
                    Instance.Config.Save();
                }
                finally
                {
                    _suppressGcoChatBroadcast = false;
                }

                // The single broadcast happens here, after the flag is cleared and the config is
                // saved. The outer catch reports a failure from either the assignment or the save.
                BroadcastConsoleConfigChange(entry);
                args.Context.AddString("Set " + args[1] + " = " + GetRawLocalSerializedValue(entry));
            }
            catch (Exception ex)
            {
                args.Context.AddString("Could not set value: " + ex.Message);
            }
        }
        /// <summary>
        /// Only the exact resolution is tried here, with no fuzzy fallback. The permission check
        /// and the write happen inside SetGcoEntryToDefault.
        /// </summary>
        private static void GcoFlatResetCommand(string branchKey, Terminal.ConsoleEventArgs args)
        {
            if (args.Length < 2)
            {
                args.Context.AddString("Usage: " + FlatGcoUsagePrefix(branchKey, "reset") + " <Feature>");
                return;
            }

            if (!TryResolveGcoFlatEntry(branchKey, args[1], out ConfigEntryBase entry) || entry == null)
            {
                ReportUnknownGcoFlatToken(branchKey, args[1], "setting", GetGcoFlatFeatureOptions(branchKey), args);
                return;
            }

            SetGcoEntryToDefault(args, entry);
        }

        /// <summary>
        /// Page commands are tested before config entries, so a token that names a page command
        /// never reaches entry lookup.
        /// </summary>
        private static void GcoFlatRunCommand(string branchKey, Terminal.ConsoleEventArgs args)
        {
            if (args.Length < 2)
            {
                args.Context.AddString("Usage: " + FlatGcoUsagePrefix(branchKey, "run") + " <Feature>");
                return;
            }

            if (TryGetPageCommand(branchKey, args[1], out GcoLayoutPage page, out PageCommand command))
            {
                PageAction pageAction = ResolvePageCommand(page, command);
                // Page actions need verified config value hooks. When a page has no vanilla
                // action, the message points the user to its recommended action instead.
                if (!ConfigValueHooksVerified)
                {
                    args.Context.AddString(ConfigValueHooksRefusal);
                    return;
                }
                if (!PageActionApplies(page, pageAction))
                {
                    args.Context.AddString(ToChatText(GetPageTitle(page)) + " has no Set to vanilla (Page); use " + page.CommandPrefix + "SetRecommended (Set to recommended (Page)) to restore its defaults.");
                    return;
                }
                Instance.ApplyLayoutPageAction(page, pageAction, out string resultMessage);
                args.Context.AddString(ToChatText(resultMessage));
                return;
            }

            if (!TryResolveGcoFlatEntry(branchKey, args[1], out ConfigEntryBase entry) || entry == null)
            {
                ReportUnknownGcoFlatToken(branchKey, args[1], "action", GetGcoFlatRunnableOptions(branchKey), args);
                return;
            }

            // Only bool entries marked runnable act like buttons; writing true triggers them. Any
            // other entry is sent back to the set command.
            if (!IsRunnableCommandEntry(entry) || entry.SettingType != typeof(bool))
            {
                args.Context.AddString("That feature is a value, not a button-style action. Use " + FlatGcoUsagePrefix(branchKey, "set") + " instead.");
                return;
            }

            // On a client replica without host/admin rights, rulesets and scoped vanilla resets
            // are refused because they change server-controlled settings.
            if (IsConditionalSyncClientReplica() && !HasGcoServerConfigPermission())
            {
                if (entry == SetToGoosRuleset || entry == SetToVanillaRuleset || ScopedVanillaResetActions.ContainsKey(entry))
                {
                    args.Context.AddString("That ruleset or reset changes server-controlled gameplay settings. Valheim host/admin permission is required.");
                    return;
                }
            }
            // This hook check applies whatever the session role, but only to ruleset and reset
            // actions.
            if (!ConfigValueHooksVerified && IsRulesetOrResetAction(entry))
            {
                args.Context.AddString(ConfigValueHooksRefusal);
                return;
            }
            if (IsGcoDebugCheatConfigEntry(entry) && !HasGcoDebugCheatPermission())
            {
                args.Context.AddString("Cheat-capable GCO debug controls require Valheim host/admin permission in multiplayer.");
                return;
            }
            try
            {
                // No suppression flag is raised here, so the change handler processes this true
                // value the usual way, and no extra console broadcast is sent.
                entry.BoxedValue = true;
                Instance.Config.Save();
                args.Context.AddString("Ran " + args[1]);
            }
            catch (Exception ex)
            {
                args.Context.AddString("Could not run action: " + ex.Message);
            }
        }


        /// <summary>
        /// True for either ruleset button and for any entry that is a key of
        /// ScopedVanillaResetActions; this is the same test used in the permission branch above.
        /// </summary>
        private static bool IsRulesetOrResetAction(ConfigEntryBase entry)
        {
            return entry == SetToGoosRuleset || entry == SetToVanillaRuleset || ScopedVanillaResetActions.ContainsKey(entry);
        }
        private static void GcoFlatSetRulesetCommand(Terminal.ConsoleEventArgs args)
        {
            if (args.Length < 2)
            {
                args.Context.AddString("Usage: gco_setruleset <recommended|vanilla>");
                return;
            }

            // Trim and ToLowerInvariant make the aliases case-insensitive; " Vanilla " becomes
            // "vanilla" and selects the vanilla preset.
            string token = args[1].Trim().ToLowerInvariant();
            bool recommended;
            if (token == "recommended" || token == "goo" || token == "goos" || token == "gooruleset")
                recommended = true;
            else if (token == "vanilla" || token == "reset" || token == "noop" || token == "no-op")
                recommended = false;
            else
            {
                args.Context.AddString("Unknown ruleset '" + args[1] + "'. Use: recommended or vanilla.");
                return;
            }

            // The permission check comes after parsing, so a mistyped ruleset gets the usage hint
            // even without permission.
            if (IsConditionalSyncClientReplica() && !HasGcoServerConfigPermission())
            {
                args.Context.AddString("GCO rulesets are server-controlled while connected. Valheim host/admin permission is required.");
                return;
            }
            if (!ConfigValueHooksVerified)
            {
                args.Context.AddString(ConfigValueHooksRefusal);
                return;
            }

            // Broadcasts are muted and runtime refreshes are batched for the whole preset, so the
            // many individual writes produce neither a shout each nor a refresh each. Both are
            // undone in finally even if the preset throws.
            _suppressGcoChatBroadcast = true;
            BeginConfigRuntimeRefreshBatch();
            try
            {
                if (recommended)
                    ApplyPresetTransaction(SetToGooRulesetValues, null);
                else
                    ApplyPresetTransaction(ApplyVanillaPresetValues, null);
                // Retired input entries are removed before the save so the saved file reflects the
                // removal.
                Instance.RemoveRetiredInputConfigEntries();
                Instance.Config.Save();
            }
            finally
            {
                _suppressGcoChatBroadcast = false;
                EndConfigRuntimeRefreshBatch();
            }

            // One summary shout replaces the per-entry ones. It is not forced, so it still needs
            // BroadcastConfigChanges to be on.
            BroadcastGcoChatMessage(recommended ? "Set to recommended (All) <GCO>" : "Set to vanilla (All) <GCO>");
            args.Context.AddString(recommended ? "Set to recommended (All)." : "Set to vanilla (All).");
        }

        /// <summary>
        /// Returns early when the sync backend is not initialized. When sync is off, only the mode
        /// line, the reach-check lines and a local-mode note are printed.
        /// </summary>
        private static void GcoSyncStatusCommand(Terminal.ConsoleEventArgs args)
        {
            if (!ConditionalSyncInitialized || ConditionalSync == null)
            {
                args.Context.AddString("GCO sync backend: Conditional Config Sync is not initialized.");
                return;
            }

            args.Context.AddString("Sync config: " + (GcoConfigSyncEnabled ? "On" : "Off")
                + "; saved hosting preference: " + (SyncConfig.Value ? "On" : "Off")
                + " (applies on world/server start)" + (GcoSyncOffAvailable ? "." : "; Off is unavailable with this ConditionalConfigSync build, so every session stays synchronized."));
            foreach (string capability in DescribeReachCheckStatus())
                args.Context.AddString(capability);
            if (!GcoConfigSyncEnabled)
            {
                args.Context.AddString("Using local cfg and YAML. GCO version/layout checks, config transfers and initial-sync wait are disabled.");
                return;
            }
            // Entries are counted as server-controlled by IsMultiplayerSyncEntry and the rest as
            // client-controlled; for example, 120 owned entries with 90 synced gives 30
            // client-controlled.
            int serverOwnedCount = GcoOwnedConfigEntries.Count(IsMultiplayerSyncEntry);
            int clientOwnedCount = GcoOwnedConfigEntries.Count - serverOwnedCount;
            string role = IsConditionalSyncClientReplica()
                ? "server replica"
                : "source of truth (host/local)";

            args.Context.AddString("GCO sync backend: Conditional Config Sync");
            args.Context.AddString("Authority: " + role + "; gameplay ready: " + ConditionalSyncGameplayReady);
            // A group counts as received once its ConditionalConfigSync reports InitialSyncDone,
            // so output such as "3/4" means one group is still waiting.
            args.Context.AddString("Config groups received: " + ConditionalSyncGroups.Count(group =>
                    ((ConditionalConfigSync.ConditionalConfigSync)group.Sync).InitialSyncDone)
                + "/" + ConditionalSyncGroups.Count
                + "; maximum settings per group: " + ConditionalSyncEntriesPerGroup + ".");
            args.Context.AddString("Weapon YAML and combat message format: " + ConditionalSyncFormatHash
                + " (a host and its guests must show the same).");
            if (ConditionalSyncFailure != null)
                args.Context.AddString("Synchronization failed: " + ConditionalSyncFailure);
            args.Context.AddString("Config ownership: " + serverOwnedCount + " server-controlled, "
                + clientOwnedCount + " client-controlled.");
            args.Context.AddString("Cheat Fest effective: " + IsCheatFestActive() + "; changing it requires host/admin permission.");
            args.Context.AddString("GCO damage protection: " + IsValreZaDebugModeActive()
                + "; lethal damage leaves 1 HP without enabling native god mode.");
            args.Context.AddString("Local config permission: " + (HasGcoServerConfigPermission() ? "host/admin authorized" : "ordinary guest (read-only server config)")
                + "; configuration lock: " + (LockConfiguration != null && LockConfiguration.Value ? "enabled" : "disabled") + ".");
            args.Context.AddString("YAML authority: " + (IsConditionalSyncClientReplica() ? "server" : "local/server")
                + "; active synced profiles: " + SyncedWeaponProfiles.Count
                + "; local fallback profiles: " + LocalWeaponProfiles.Count + ".");
        }

        /// <summary>
        /// The result of FlushGcoConfigSave decides which message is shown, after the BepInEx save
        /// has been requested.
        /// </summary>
        private static void GcoFlatSaveCommand(Terminal.ConsoleEventArgs args)
        {
            Instance.Config.Save();
            args.Context.AddString(FlushGcoConfigSave(false)
                ? "Saved GCO config."
                : "Could not save GCO config; GCO tries again (see the log).");
        }

        /// <summary>
        /// Refuses only when all three conditions hold: the session is a client replica, the entry
        /// is multiplayer-synced, and the user lacks permission. A session that is not a client
        /// replica always gets false.
        /// </summary>
        private static bool RejectConditionalServerControlledCommand(ConfigEntryBase entry, Terminal.ConsoleEventArgs args)
        {
            if (!IsConditionalSyncClientReplica() || !IsMultiplayerSyncEntry(entry) || HasGcoServerConfigPermission())
                return false;

            args.Context.AddString("This setting is server-controlled while connected. Valheim host/admin permission is required.");
            return true;
        }
        /// <summary>
        /// Follows the same pattern as the set command: permission check, muted write of
        /// DefaultValue plus save, then one explicit broadcast and a confirmation that shows the
        /// command path.
        /// </summary>
        private static void SetGcoEntryToDefault(Terminal.ConsoleEventArgs args, ConfigEntryBase entry)
        {
            if (RejectConditionalServerControlledCommand(entry, args))
                return;

            try
            {
                _suppressGcoChatBroadcast = true;
                try
                {
                    entry.BoxedValue = entry.DefaultValue;
                    Instance.Config.Save();
                }
                finally
                {
                    _suppressGcoChatBroadcast = false;
                }
                BroadcastConsoleConfigChange(entry);
                args.Context.AddString("Set to default: " + GetPrimaryGcoCommandPath(entry) + " = " + GetRawLocalSerializedValue(entry));
            }
            catch (Exception ex)
            {
                args.Context.AddString("Could not set the default value: " + ex.Message);
            }
        }

        /// <summary>
        /// Uses the registered command path when it exists and is not blank, and otherwise falls
        /// back to "Section Key".
        /// </summary>
        private static string GetPrimaryGcoCommandPath(ConfigEntryBase entry)
        {
            if (TryGetRegisteredCommandPath(entry, out string path) && !string.IsNullOrWhiteSpace(path))
                return path;
            return entry.Definition.Section + " " + entry.Definition.Key;
        }
        #endregion

        #region Flat GCO config/chat helpers
        /// <summary>
        /// Returns true when one of the handlers in the chain consumes the change. The order
        /// matters: view and sync-mode changes come first, then cheat enforcement runs before
        /// remote changes, presets and per-entry actions are considered. An ordinary change is
        /// shouted and still returns false.
        /// </summary>
        private bool HandleGcoConfigSettingChanged(SettingChangedEventArgs eventArgs)
        {
            if (eventArgs == null)
                return false;

            ConfigEntryBase changedEntry = eventArgs.ChangedSetting;
            if (changedEntry == null)
                return false;

            // Cheat Fest itself can now be a remote value. Re-evaluate its effective permission instead
            // of carrying over an observation from the previous session or permission authority.
            if (changedEntry == CheatFest)
                _gcoDebugPrivilegeRecheckRequested = true;

            if (ShouldLogDebug("Configuration", "setting-change", 0.5f))
                WriteDebugEvent("Configuration", "Setting changed: [" + changedEntry.Definition.Section + "] " + changedEntry.Definition.Key + "; type=" + changedEntry.SettingType.Name + ".");

            if (HandleConfigViewChange(changedEntry))
                return true;

            if (HandleSyncModeConfigChange(changedEntry))
                return true;

            // Writing false below raises another change event for the same entry.
            // _gcoDebugPrivilegeConfigEnforcementActive keeps that nested event from entering this
            // block again.
            if (!_gcoDebugPrivilegeConfigEnforcementActive
                && IsGcoDebugCheatActionRequested(changedEntry)
                && !HasGcoDebugCheatPermission())
            {
                _gcoDebugPrivilegeConfigEnforcementActive = true;
                try
                {
                    changedEntry.BoxedValue = false;
                    // When debug mode itself is rejected, the player toggles are forced off only
                    // if debug mode was active or one of the toggles was desired.
                    if (changedEntry == ValreZaDebugMode)
                    {
                        if (_lastValreZaDebugModeActive || _gcoNoPlacementCostDesired
                            || _gcoDebugFlyDesired || _gcoGhostModeDesired)
                        {
                            ForceDisableGooDebugPlayerToggles(Player.m_localPlayer);
                            _lastValreZaDebugModeActive = false;
                        }
                    }
                    // Save errors are ignored here; the rejection is still logged and the change
                    // is still consumed.
                    try { Instance.Config.Save(); } catch { }
                }
                finally { _gcoDebugPrivilegeConfigEnforcementActive = false; }
                Logger.LogWarning("Rejected cheat-capable GCO debug control: Valheim host/admin permission is required in multiplayer.");
                return true;
            }

            if (HandleIncomingConditionalConfigChange(changedEntry))
                return true;

            // While a scoped preset is being applied, each individual change is consumed here,
            // without per-entry action handling or a broadcast.
            if (_processingScopedPreset)
                return true;

            if (ProcessScopedVanillaResetAction(changedEntry))
                return true;

            if (ProcessControllerLayoutAction(changedEntry))
                return true;

            // Of the YAML utility settings, only UseYamlConfigs is announced, and only when
            // broadcasts are not muted and the entry is not on the skip list.
            if (HandleYamlConfigUtilitySettingChanged(changedEntry))
            {
                if (changedEntry == UseYamlConfigs
                    && !_suppressGcoChatBroadcast
                    && !ShouldSkipGcoConfigChangeBroadcast(changedEntry))
                {
                    BroadcastGcoConfigChange(changedEntry);
                }
                return true;
            }

            if (ProcessGeneralPresetToggles(changedEntry))
                return true;


            // This is the fallback for ordinary entries. It is muted by console and preset writes
            // through _suppressGcoChatBroadcast and by the skip list.
            if (_suppressGcoChatBroadcast || ShouldSkipGcoConfigChangeBroadcast(changedEntry))
                return false;

            BroadcastGcoConfigChange(changedEntry);
            return false;
        }

        /// <summary>
        /// A null entry, the config version (matched by section and key or by reference), the
        /// ruleset buttons, the language setting, one-shot debug and YAML actions, scoped reset
        /// keys and layout buttons are never announced.
        /// </summary>
        private static bool ShouldSkipGcoConfigChangeBroadcast(ConfigEntryBase entry)
        {
            if (entry == null)
                return true;

            string section = entry.Definition.Section ?? string.Empty;
            string key = entry.Definition.Key ?? string.Empty;

            if (section.Equals("General", StringComparison.OrdinalIgnoreCase)
                && key.Equals("Config Version", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (entry == ConfigVersion || entry == SetToGoosRuleset || entry == SetToVanillaRuleset)
                return true;

            if (entry == LanguageSetting)
                return true;

            // These are one-time utility actions used while debugging/admining.
            if (entry == ToggleNoPlacementCost
                || entry == ToggleDebugFly
                || entry == ToggleGhostMode
                || entry == DebugModeHeal
                || entry == DebugModeAddRested
                || entry == DebugModeKillAllCreatures
                || entry == DebugModeRemoveLoots
                || entry == GenerateWeaponYaml
                || entry == GenerateModdedWeaponYaml
                || entry == ReloadYamlConfigs
                || entry == InstallDefaultYamlConfigs
                || IsScopedVanillaResetKey(entry.Definition.Key)
                || entry == SetToClassicLayout
                || entry == SetToDefaultLayout
                || entry == SetToDefault2Layout)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Runnable button entries are never announced from the console; any other entry still has
        /// to pass the skip list.
        /// </summary>
        private static void BroadcastConsoleConfigChange(ConfigEntryBase entry)
        {
            if (IsRunnableCommandEntry(entry) || ShouldSkipGcoConfigChangeBroadcast(entry))
                return;

            BroadcastGcoConfigChange(entry);
        }

        /// <summary>
        /// Bool values become "Enabled/Disabled X", and any other value becomes "Set X to V". Any
        /// failure is swallowed and logged at debug level.
        /// </summary>
        private static void BroadcastGcoConfigChange(ConfigEntryBase entry)
        {
            try
            {
                string label = FormatGcoConfigChangeLabel(entry);
                object boxed = GetRawLocalConfigValue(entry);
                string value = FormatGcoConfigValue(entry, boxed);

                // Turning BroadcastConfigChanges off forces this shout, because the setting now
                // reads false and would otherwise mute its own announcement.
                bool force = entry == BroadcastConfigChanges && boxed is bool flag && !flag;

                if (boxed is bool b)
                    BroadcastGcoChatMessage((b ? "Enabled " : "Disabled ") + label + " <GCO>", force);
                else
                    BroadcastGcoChatMessage("Set " + label + " to " + value + " <GCO>", force);
            }
            catch (Exception ex)
            {
                try { Log.LogDebug("Failed to broadcast GCO config change: " + ex.Message); } catch { }
            }
        }

        /// <summary>
        /// A layout placement produces "Category: DisplayName". Otherwise the section and key are
        /// joined and " - " is collapsed, so section "Combat - Melee" with key "Stamina" gives
        /// "Combat Melee Stamina".
        /// </summary>
        private static string FormatGcoConfigChangeLabel(ConfigEntryBase entry)
        {
            GcoLayoutPlacement layout = GetConfigLayout(entry);
            if (layout != null)
                return ToChatText(layout.Category + ": " + layout.DisplayName);
            return (entry.Definition.Section + " " + entry.Definition.Key).Replace(" - ", " ").Trim();
        }

        /// <summary>
        /// If the key contains any of these words in any case, float and double values get an "x"
        /// suffix. Values use up to three decimals in the invariant culture, so 1.25 for "Damage
        /// Multiplier" gives "1.25x" and 0.5 for "Radius" gives "0.5".
        /// </summary>
        private static string FormatGcoConfigValue(ConfigEntryBase entry, object boxed)
        {
            string key = entry.Definition.Key ?? string.Empty;
            bool multiplierValue =
                key.IndexOf("Multiplier", StringComparison.OrdinalIgnoreCase) >= 0 ||
                key.IndexOf("Rate", StringComparison.OrdinalIgnoreCase) >= 0 ||
                key.IndexOf("Speed", StringComparison.OrdinalIgnoreCase) >= 0 ||
                key.IndexOf("Damage", StringComparison.OrdinalIgnoreCase) >= 0 ||
                key.IndexOf("Stagger", StringComparison.OrdinalIgnoreCase) >= 0 ||
                key.IndexOf("Knockback", StringComparison.OrdinalIgnoreCase) >= 0 ||
                key.IndexOf("Lunge", StringComparison.OrdinalIgnoreCase) >= 0;

            if (boxed is float f)
                return multiplierValue
                    ? f.ToString("0.###", CultureInfo.InvariantCulture) + "x"
                    : f.ToString("0.###", CultureInfo.InvariantCulture);
            if (boxed is double d)
                return multiplierValue
                    ? d.ToString("0.###", CultureInfo.InvariantCulture) + "x"
                    : d.ToString("0.###", CultureInfo.InvariantCulture);

            // Values of any other type use the TOML text form of the setting type.
            return TomlTypeConverter.ConvertToString(boxed, entry.SettingType);
        }

        /// <summary>
        /// Blank messages are dropped. Unless forced, the BroadcastConfigChanges setting must exist
        /// and be on. A shout is logged first and then sent as a chat shout, and every log call
        /// sits in its own try so a logging error cannot stop the shout.
        /// </summary>
        private static void BroadcastGcoChatMessage(string message, bool force = false)
        {
            if (string.IsNullOrWhiteSpace(message))
                return;
            string finalMessage = NormalizeGcoBroadcastMessage(message);

            if (!force && (BroadcastConfigChanges == null || !BroadcastConfigChanges.Value))
            {
                try { Log.LogDebug("[GCO broadcast suppressed] " + finalMessage); } catch { }
                return;
            }

            try
            {
                Log.LogInfo((force ? "[GCO forced shout] " : "[GCO shout] ") + finalMessage);
            }
            catch { }

            try
            {
                // Before a chat instance exists the message cannot be shouted, so it is only
                // logged as a warning.
                if (Chat.instance == null)
                {
                    try { Log.LogWarning("Could not shout GCO config disclosure because Chat.instance is not available yet: " + finalMessage); } catch { }
                    return;
                }

                Chat.instance.SendText(Talker.Type.Shout, finalMessage);
            }
            catch (Exception ex)
            {
                try { Log.LogWarning("Failed to shout GCO config disclosure through Chat.SendText: " + ex.Message); } catch { }
            }
        }
        /// <summary>
        /// Removes every "&lt;GCO&gt;" or "[GCO]" marker, in any case and with its surrounding
        /// whitespace, leaving a single space, then adds one leading "[GCO] ". For example,
        /// "Enabled Foo &lt;GCO&gt;" becomes "[GCO] Enabled Foo".
        /// </summary>
        private static string NormalizeGcoBroadcastMessage(string message)
        {
            string text = message.Trim();

            text = System.Text.RegularExpressions.Regex.Replace(
                text,
                @"\s*(<GCO>|\[GCO\])\s*",
                " ",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase).Trim();

            return "[GCO] " + text;
        }

        /// <summary>
        /// The first matching rule wins, so the order of the checks matters. Names that match no
        /// rule fall through to Play | Build; for example, "MiniMapZoomIn" skips the map rule
        /// because it contains "MiniMap" and ends up as Play | Build.
        /// </summary>
        private static ControllerContext GetControllerActionContext(string name)
        {
            if (name == "GcoLockOn" || name == "GcoLockOnHold")
                return ControllerContext.Play;
            if (name == "JoyAltKeys" || name == "Escape" || name == "JoyMenu" || name == "JoyStart")
                return ControllerContext.All;
            // Raw gamepad buttons, sticks, bumpers and triggers are active in every context, so
            // these name patterns are checked before the more specific rules below.
            if (name.StartsWith("JoyButton", StringComparison.Ordinal) || name.StartsWith("JoyDPad", StringComparison.Ordinal)
                || name.StartsWith("JoyLStick", StringComparison.Ordinal) || name.StartsWith("JoyRStick", StringComparison.Ordinal)
                || name == "JoyBack" || name.EndsWith("Bumper", StringComparison.Ordinal) || name.EndsWith("Trigger", StringComparison.Ordinal))
                return ControllerContext.All;

            // Map zoom names act only in the map context, except those that also contain
            // "MiniMap", which fall through to the later rules.
            if (name.IndexOf("MapZoom", StringComparison.Ordinal) >= 0 && name.IndexOf("MiniMap", StringComparison.Ordinal) < 0)
                return ControllerContext.Map;
            if (name == "Map" || name == "JoyMap")
                return ControllerContext.Play | ControllerContext.Build | ControllerContext.Map;
            if (name.IndexOf("ScrollChat", StringComparison.Ordinal) >= 0 || name == "ChatUp" || name == "ChatDown")
                return ControllerContext.Chat;
            if (name == "Chat" || name == "JoyChat" || name == "Console")
                return ControllerContext.Play | ControllerContext.Build | ControllerContext.Chat;
            if (name == "Inventory" || name == "JoyInventory")
                return ControllerContext.Play | ControllerContext.Build | ControllerContext.Menu;
            if (name == "Tab" || name == "LShift" || name.IndexOf("TabLeft", StringComparison.Ordinal) >= 0
                || name.IndexOf("TabRight", StringComparison.Ordinal) >= 0)
                return ControllerContext.Menu;
            // Any name containing "Radial" belongs to the radial context, except the two opener
            // actions, which must also work in play and build to open it.
            if (name.IndexOf("Radial", StringComparison.Ordinal) >= 0 && name != "OpenRadial" && name != "JoyRadial")
                return ControllerContext.Radial;
            if (name == "OpenRadial" || name == "JoyRadial" || name == "OpenEmote")
                return ControllerContext.Play | ControllerContext.Build | ControllerContext.Radial;
            // Placement, rotation, snapping, removal and build-menu actions apply only while
            // building.
            if (name.IndexOf("Place", StringComparison.Ordinal) >= 0 || name.IndexOf("Rotate", StringComparison.Ordinal) >= 0
                || name.IndexOf("Snap", StringComparison.Ordinal) >= 0 || name == "Remove" || name == "JoyRemove"
                || name == "BuildMenu" || name == "JoyBuildMenu")
                return ControllerContext.Build;
            return ControllerContext.Play | ControllerContext.Build;
        }
        #endregion
    }
}
