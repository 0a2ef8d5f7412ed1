/*
 * Handles two jobs: the client side of conditional config sync failures, and the flat "gco_"
 * console commands that reach config entries. On the sync side, a timeout coroutine and a
 * rejection handler only record a failure reason. ProcessConditionalSyncFailure turns that reason
 * into a single logout, and a Harmony postfix later shows it in a popup. On the command side, each
 * laid-out config entry is registered in normalized-key dictionaries under its layout branch and
 * under the All branch, with legacy aliases. RegisterGcoFlatConsoleCommands then builds per-branch
 * list/get/set/reset/run commands from those dictionaries and tracks them so
 * UnregisterGcoConsoleCommands can remove them. EnsureConsoleCommandCoverage reads BepInEx's entry
 * table by reflection to audit and repair those registrations.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using ConditionalConfigSync;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;
using Object = UnityEngine.Object;


namespace ZendeTra
{
    public sealed partial class ZendeTraPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Coroutine started on joining. It captures the session generation so that a later
        /// CancelConditionalSyncTimeout, which increments the counter, turns a stale wait into a
        /// no-op even if StopCoroutine never ran. It waits in real time, so time scale does not
        /// stretch the timeout. It only records a failure; the disconnect happens in
        /// ProcessConditionalSyncFailure.
        /// </summary>
        private static IEnumerator WaitForConditionalConfigSync(int generation)
        {
            yield return new WaitForSecondsRealtime(ConditionalSyncTimeoutSeconds);
            // Fails only if this wait still belongs to the current session, the game is a client
            // replica, and gameplay sync has not yet been marked ready.
            if (generation == ConditionalSyncSessionGeneration && IsConditionalSyncClientReplica() && !ConditionalSyncGameplayReady)
            {
                FailConditionalSync("No GCO configuration arrived within 120 s of joining. Check that both sides run the same GCO build with ConditionalConfigSync.");
            }
        }

        private static void CancelConditionalSyncTimeout()
        {
            // Bumping the generation comes first so that any wait still running is ignored even
            // when Instance is null and the coroutine cannot be stopped.
            ConditionalSyncSessionGeneration++;
            if (ConditionalSyncTimeout != null && Instance != null) Instance.StopCoroutine(ConditionalSyncTimeout);
            ConditionalSyncTimeout = null;
        }

        private static void ConditionalSyncRejected(object sender, ConditionalConfigSync.SyncRejectedEventArgs args)
        {
            // Only incoming rejections on a client replica count; outgoing rejections, or
            // rejections on the authority side, are ignored.
            if (GcoConfigSyncEnabled && args.Incoming && IsConditionalSyncClientReplica())
                FailConditionalSync(args.Reason);
        }

        private static void FailConditionalSync(string reason)
        {
            // Keeps the first reason: while ConditionalSyncFailure is set, later failures leave it
            // unchanged, and nothing is recorded while sync is disabled.
            if (GcoConfigSyncEnabled && ConditionalSyncFailure == null) ConditionalSyncFailure = reason;
        }

        private static void ProcessConditionalSyncFailure()
        {
            // Reads the shared field once, so the checks and the logout below all use the same
            // reason.
            string reason = ConditionalSyncFailure;
            if (!GcoConfigSyncEnabled || reason == null || ConditionalSyncDisconnectRequested || !IsConditionalSyncClientReplica() || Game.instance == null) return;
            // Set before calling Logout so that any later call returns at the guard above instead
            // of logging out a second time.
            ConditionalSyncDisconnectRequested = true;
            // Handed off for FejdStartupConfigSyncFailurePostfix to show once the logout has
            // finished.
            ConditionalSyncFailureToDisplay = reason;
            // Stops the timeout so it cannot record another failure for this session.
            CancelConditionalSyncTimeout();
            Log.LogError("GCO configuration synchronization failed; leaving the server instead of using local gameplay settings. " + reason);
            Game.instance.Logout(true, true);
        }

        /// <summary>
        /// Harmony prefix: returning false skips the patched method, so that method does not run
        /// until sync is marked ready.
        /// </summary>
        public static bool GameUpdateRespawnConfigSyncPrefix() => ConditionalSyncGameplayReady;

        public static void FejdStartupConfigSyncFailurePostfix()
        {
            // The reason is cleared before the popup is pushed, so it is shown at most once per
            // failure.
            string reason = ConditionalSyncFailureToDisplay;
            if (reason == null) return;
            ConditionalSyncFailureToDisplay = null;
            // Caps the text at 500 characters; for example, an 800-character reason shows only its
            // first 500.
            string bounded = reason.Length <= 500 ? reason : reason.Substring(0, 500);
            UnifiedPopup.Push(new WarningPopup(GcoText.T("GCO configuration sync failed"), SyncPopupText.Format(bounded), new PopupButtonCallback(UnifiedPopup.Pop), false));
        }

        private static void UpdateConditionalSyncGroupLocks()
        {
            // ConditionalSyncUpdatingLocks makes a nested call made during the loop return at
            // once. A null LockConfiguration means there is no lock setting yet, so nothing
            // changes.
            if (ConditionalSyncUpdatingLocks || LockConfiguration == null) return;
            ConditionalSyncUpdatingLocks = true;
            try
            {
                // The first group in ConditionalSyncGroups is left untouched; every other group
                // follows LockConfiguration.
                foreach (ConditionalConfigGroup group in ConditionalSyncGroups.Skip(1))
                    group.Sync.IsLocked = LockConfiguration.Value;
            }
            finally
            {
                // Cleared in finally so that an exception from an IsLocked setter does not block
                // later lock updates.
                ConditionalSyncUpdatingLocks = false;
            }
        }

        private static void RegisterCommandConfigEntry(ConfigEntryBase entry)
        {
            GcoLayoutPlacement placement = GetConfigLayout(entry);
            // Entries without both a branch and a feature, and Smoothbrain Dual Wield entries that
            // are unavailable, get no command.
            if (placement == null || placement.Branch.Length == 0 || placement.Feature.Length == 0 || IsUnavailableSdwEntry(entry))
            {
                return;
            }

            // For example, branch "Combat" with feature "Stamina" records the path "Combat
            // Stamina". The entry is then reachable as feature "Stamina" in Combat and as
            // "Combat_Stamina" in the All branch.
            GetOrCreateConfigEntryPolicy(entry).CommandPath = placement.Branch + " " + placement.Feature;
            // The two membership sets record success separately; EnsureConsoleCommandCoverage
            // treats an entry as covered only when it is in both.
            if (RegisterFlatGcoCommandEntry(placement.Branch, placement.Feature, entry)) GcoPrimaryCommandRegisteredEntries.Add(entry);
            if (RegisterFlatGcoCommandEntry(AllCommandBranch, placement.Branch + "_" + placement.Feature, entry)) GcoAllCommandRegisteredEntries.Add(entry);
            // Legacy names become aliases only, so they resolve when typed but are not offered in
            // tab completion.
            if (placement.LegacyFeature.Length > 0)
            {
                RegisterFlatGcoCommandAlias(placement.Branch, placement.LegacyFeature, entry);
                RegisterFlatGcoCommandAlias(AllCommandBranch, placement.Branch + "_" + placement.LegacyFeature, entry);
            }
            if (placement.LegacyBranch.Length > 0 && placement.LegacyGroupFeature.Length > 0)
            {
                RegisterFlatGcoCommandAlias(placement.LegacyBranch, placement.LegacyGroupFeature, entry);
                RegisterFlatGcoCommandAlias(AllCommandBranch, placement.LegacyBranch + "_" + placement.LegacyGroupFeature, entry);
            }
        }

        private static void RegisterFlatGcoCommandAlias(string branchDisplay, string featureDisplay, ConfigEntryBase entry)
        {
            // Unlike primary registration, aliases have no collision handling: the last entry
            // registered under a normalized key wins.
            string branch = NormalizeCommandKey(branchDisplay);
            string feature = NormalizeCommandKey(featureDisplay);
            if (string.IsNullOrWhiteSpace(branch) || string.IsNullOrWhiteSpace(feature)) return;
            if (!GcoFlatCommandAliases.TryGetValue(branch, out Dictionary<string, ConfigEntryBase> featureMap)) { featureMap = new Dictionary<string, ConfigEntryBase>(StringComparer.OrdinalIgnoreCase); GcoFlatCommandAliases[branch] = featureMap; }
            featureMap[feature] = entry;
        }

        /// <summary>Registers the current flat branches/features and returns whether the entry was registered.</summary>
        private static bool RegisterFlatGcoCommandEntry(string branchDisplay, string featureDisplay, ConfigEntryBase entry)
        {
            // Keys are normalized, so display forms such as "Weapons Multiplier" and
            // "weapon_multiplier" share the key "weaponmultiplier".
            string branch = NormalizeCommandKey(branchDisplay);
            string feature = NormalizeCommandKey(featureDisplay);
            if (string.IsNullOrWhiteSpace(branch) || string.IsNullOrWhiteSpace(feature)) return false;
            if (!GcoFlatCommandEntries.TryGetValue(branch, out Dictionary<string, ConfigEntryBase> featureMap)) { featureMap = new Dictionary<string, ConfigEntryBase>(StringComparer.OrdinalIgnoreCase); GcoFlatCommandEntries[branch] = featureMap; }
            // A key already held by a different entry gets a numeric suffix. If "Damage" is taken,
            // "Damage_2" (key "damage2") is tried, then "Damage_3", and so on. The loop stops at
            // the first free key or at one this entry already owns. Registering the same entry
            // again keeps its key and still returns true.
            if (featureMap.TryGetValue(feature, out ConfigEntryBase existing) && !ReferenceEquals(existing, entry))
            {
                int suffix = 2;
                string suffixedFeature;
                do
                {
                    suffixedFeature = featureDisplay + "_" + suffix.ToString(CultureInfo.InvariantCulture);
                    suffix++;
                }
                while (featureMap.TryGetValue(NormalizeCommandKey(suffixedFeature), out ConfigEntryBase suffixedExisting) && !ReferenceEquals(suffixedExisting, entry));
                // Counts suffixed registrations; the total is reported in the coverage audit log.
                GcoConsoleFeatureCollisionCount++;
                featureDisplay = suffixedFeature;
                feature = NormalizeCommandKey(suffixedFeature);
            }
            // The map holds the normalized key, while the SortedSet keeps the display form for tab
            // completion and drops case-insensitive duplicates.
            featureMap[feature] = entry;
            if (!GcoFlatCommandOptions.TryGetValue(branch, out SortedSet<string> optionList)) { optionList = new SortedSet<string>(StringComparer.OrdinalIgnoreCase); GcoFlatCommandOptions[branch] = optionList; }
            optionList.Add(featureDisplay);
            // For a branch key, the display name from the most recent registration wins.
            GcoFlatBranchDisplayNames[branch] = branchDisplay;
            return true;
        }

        private static void EnsureConsoleCommandCoverage()
        {
            // Nothing is audited before the plugin instance exists. Any exception below is logged
            // as a warning and does not propagate.
            if (Instance == null) return;
            int repaired = 0;
            int boundEntries = 0;
            int sdwSettingsSkipped = 0;
            List<string> unresolvedEntries = new List<string>();
            try
            {
                // BepInEx keeps its entries in a non-public field. The lookup tries "_entries",
                // then "Entries", then the first field of any IDictionary type.
                FieldInfo entriesField = typeof(ConfigFile).GetField("_entries", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    ?? typeof(ConfigFile).GetField("Entries", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    ?? typeof(ConfigFile).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).FirstOrDefault(field => typeof(IDictionary).IsAssignableFrom(field.FieldType));
                // Without the dictionary the audit stops; commands registered at bind time stay in
                // place.
                if (!(entriesField?.GetValue(Instance.Config) is IDictionary dictionary)) { Log.LogWarning("Could not inspect BepInEx ConfigFile entries for console-command coverage audit; bind-time registration remains active."); return; }

                foreach (DictionaryEntry item in dictionary)
                {
                    if (!(item.Value is ConfigEntryBase entry)) continue;
                    // Unavailable Smoothbrain Dual Wield entries are counted separately and
                    // excluded from boundEntries.
                    if (IsUnavailableSdwEntry(entry)) { sdwSettingsSkipped++; continue; }
                    boundEntries++;
                    // Re-runs registration for entries missing from either set. An entry counts as
                    // repaired only if it ends up in both; otherwise it is listed as unresolved.
                    // For example, 200 bound entries with 2 unresolved log "198/200".
                    if (!GcoPrimaryCommandRegisteredEntries.Contains(entry) || !GcoAllCommandRegisteredEntries.Contains(entry))
                    {
                        RegisterCommandConfigEntry(entry);
                        if (GcoPrimaryCommandRegisteredEntries.Contains(entry) && GcoAllCommandRegisteredEntries.Contains(entry)) repaired++;
                        else unresolvedEntries.Add("[" + entry.Definition.Section + "] " + entry.Definition.Key);
                    }
                }
                Log.LogInfo("GCO console-command coverage audit: " + (boundEntries - unresolvedEntries.Count) + "/" + boundEntries + " bound config entries are reachable through their layout branch and the All branch; repaired " + repaired + " registration(s); " + GcoConsoleFeatureCollisionCount + " runtime token collision(s)." + (sdwSettingsSkipped > 0 ? " " + sdwSettingsSkipped + " Smoothbrain Dual Wield settings are not offered (SDW is not installed or not supported)." : ""));
                if (unresolvedEntries.Count > 0) Log.LogError("GCO console-command coverage audit still has unresolved entries: " + string.Join("; ", unresolvedEntries));

                // Second audit: compares the fixed list of one-shot actions with what
                // IsRunnableCommandEntry classifies as runnable.
                HashSet<ConfigEntryBase> expectedRunnable = new HashSet<ConfigEntryBase>(GetExpectedRunnableCommandEntries().Where(entry => !IsUnavailableSdwEntry(entry)));
                List<ConfigEntryBase> boundConfigEntries = dictionary.Values.OfType<ConfigEntryBase>().Where(entry => !IsUnavailableSdwEntry(entry)).Distinct().ToList();
                // An action is missing if it is not classified as runnable or if it lacks either
                // registration.
                List<string> missingActions = expectedRunnable
                    .Where(entry => !IsRunnableCommandEntry(entry) || !GcoPrimaryCommandRegisteredEntries.Contains(entry) || !GcoAllCommandRegisteredEntries.Contains(entry))
                    .Select(entry => "[" + entry.Definition.Section + "] " + entry.Definition.Key)
                    .ToList();
                // A setting is misclassified if it is classified as runnable but is not on the
                // expected action list.
                List<string> misclassifiedSettings = boundConfigEntries
                    .Where(entry => IsRunnableCommandEntry(entry) && !expectedRunnable.Contains(entry))
                    .Select(entry => "[" + entry.Definition.Section + "] " + entry.Definition.Key)
                    .ToList();
                if (missingActions.Count == 0 && misclassifiedSettings.Count == 0)
                    Log.LogInfo("GCO runnable-command audit: " + expectedRunnable.Count + "/" + expectedRunnable.Count + " one-shot actions are reachable through their branch run command; no persistent settings are misclassified as actions.");
                else
                    Log.LogError("GCO runnable-command audit failed. Missing actions: " + (missingActions.Count == 0 ? "none" : string.Join("; ", missingActions)) + ". Misclassified persistent settings: " + (misclassifiedSettings.Count == 0 ? "none" : string.Join("; ", misclassifiedSettings)));
            }
            catch (Exception exception)
            {
                Log.LogWarning("GCO console-command coverage audit failed safely: " + exception.GetType().Name + ": " + exception.Message);
            }
        }
        private static string SanitizeFlatGcoCommandToken(string token)
        {
            // Keeps only letters and digits and preserves case, so "Combat & PvP" becomes
            // "CombatPvP". Null or whitespace gives an empty string.
            if (string.IsNullOrWhiteSpace(token)) return string.Empty;
            StringBuilder result = new StringBuilder();
            foreach (char character in token) if (char.IsLetterOrDigit(character)) result.Append(character);
            return result.ToString();
        }

        private static string FlatGcoCommandName(string action, string branchDisplay)
        {
            // The action is not sanitized; ("list", "Combat & PvP") gives "gco_list_CombatPvP".
            return "gco_" + action + "_" + SanitizeFlatGcoCommandToken(branchDisplay);
        }
        private static string NormalizeCommandKey(string value)
        {
            // Produces the lookup key used in every command dictionary: letters and digits only,
            // lowercased.
            if (string.IsNullOrWhiteSpace(value)) return string.Empty;
            StringBuilder key = new StringBuilder();
            foreach (char character in value) if (char.IsLetterOrDigit(character)) key.Append(char.ToLowerInvariant(character));
            // The replacements match anywhere in the key, so singular and plural forms share one
            // key. For example, "Two-Handed Weapons" becomes "twohandedweapons" and then
            // "twohandedweapon".
            return key.ToString().Replace("weapons", "weapon").Replace("multipliers", "multiplier").Replace("twahanded", "twohanded");
        }

        private static IEnumerable<ConfigEntryBase> GetExpectedRunnableCommandEntries()
        {
            // Null entries are skipped below, so an action setting that was never bound simply
            // drops out of the audit.
            ConfigEntryBase[] staticActions = new ConfigEntryBase[]
            {
                SetToGoosRuleset, SetToVanillaRuleset,
                SpawnPvpTestDummy, SpawnSparringPartner, ClearSparringPartners, RemovePvpTestDummies,
                ToggleDebugFly, ToggleNoPlacementCost, ToggleGhostMode,
                DebugModeHeal, DebugModeAddRested, DebugModeKillAllCreatures, DebugModeRemoveLoots,
                GenerateWeaponYaml, GenerateModdedWeaponYaml, ReloadYamlConfigs, InstallDefaultYamlConfigs,
                SetToClassicLayout, SetToDefaultLayout, SetToDefault2Layout,
            };
            foreach (ConfigEntryBase action in staticActions.Where(entry => entry != null)) yield return action;
            // The iterator is lazy, so these keys are read when the caller enumerates, not when
            // the method is called.
            foreach (ConfigEntryBase action in ScopedVanillaResetActions.Keys) yield return action;
        }

        /// <summary>
        /// Expects an already-normalized lowercase key, because the ordinal check is
        /// case-sensitive. Suffixes are stripped in array order, each at most once. For example,
        /// "staminaregenratemultiplier" loses "multiplier" and then "rate", leaving "staminaregen".
        /// A bare "rate" becomes empty.
        /// </summary>
        private static string StripCommonCommandSuffixes(string key)
        {
            string[] suffixes = new string[] { "multiplier", "value", "mode", "enabled", "seconds", "rate" };
            foreach (string suffix in suffixes)
            {
                if (key.EndsWith(suffix, StringComparison.Ordinal)) key = key.Substring(0, key.Length - suffix.Length);
            }
            return key;
        }

        private static void UnregisterGcoConsoleCommands()
        {
            if (GcoRegisteredConsoleCommands.Count > 0)
            {
                // AccessTools gives a reference to Terminal's static command dictionary, so
                // removals apply to the live table.
                var commands = AccessTools.StaticFieldRefAccess<Dictionary<string, Terminal.ConsoleCommand>>(typeof(Terminal), "commands");
                foreach (Terminal.ConsoleCommand command in GcoRegisteredConsoleCommands)
                {
                    string name = command.Command.ToLower();
                    // A name is removed only while it still maps to this exact instance, so a
                    // command registered by others under the same name is left in place.
                    if (commands.TryGetValue(name, out Terminal.ConsoleCommand current) && ReferenceEquals(current, command)) commands.Remove(name);
                }
            }
            GcoRegisteredConsoleCommands.Clear();
            // Clearing both flags lets the next registration pass build all commands again.
            _gcoFlatConsoleCommandsRegistered = false;
            WeaponProfileCommandsRegistered = false;
        }

        private static Terminal.ConsoleCommand RegisterGcoConsoleCommand(string command, string description, Terminal.ConsoleEvent action, Terminal.ConsoleOptionsFetcher optionsFetcher = null, bool alwaysRefreshTabOptions = false, bool isSecret = false)
        {
            Terminal.ConsoleCommand created = CreateGcoConsoleCommand(command, description, action, optionsFetcher, alwaysRefreshTabOptions, isSecret);
            // Tracking every created command is what lets UnregisterGcoConsoleCommands remove it
            // later.
            GcoRegisteredConsoleCommands.Add(created);
            return created;
        }

        private static Terminal.ConsoleCommand CreateGcoConsoleCommand(string command, string description, Terminal.ConsoleEvent action, Terminal.ConsoleOptionsFetcher optionsFetcher, bool alwaysRefreshTabOptions, bool isSecret)
        {
            // Only the options fetcher, alwaysRefreshTabOptions and isSecret vary; every other
            // flag is passed as false.
            return new Terminal.ConsoleCommand(command, description, action, false, false, false, isSecret, false, false, optionsFetcher, alwaysRefreshTabOptions, false, false);
        }

        private static void RegisterGcoFlatConsoleCommands()
        {
            // The flag makes repeat calls no-ops until UnregisterGcoConsoleCommands or a failed
            // pass clears it.
            if (_gcoFlatConsoleCommandsRegistered) return;
            try
            {
                // Branches are ordered by display name, and the keys are copied with ToList before
                // commands are created.
                foreach (string branchKey in GcoFlatCommandOptions.Keys.OrderBy(key => { return GcoFlatBranchDisplayNames.TryGetValue(key, out string name) ? name : key; }, StringComparer.OrdinalIgnoreCase).ToList())
                {
                    // Branches without a display name get no commands.
                    if (!GcoFlatBranchDisplayNames.TryGetValue(branchKey, out string displayName) || string.IsNullOrWhiteSpace(displayName)) continue;
                    // Copies made per iteration so that each lambda captures its own branch rather
                    // than a shared loop variable.
                    string localBranchKey = branchKey;
                    string localDisplayName = displayName;
                    // The fetcher reads the option set at call time, so features registered later
                    // still appear in tab completion.
                    Terminal.ConsoleOptionsFetcher featureFetcher = (() => { return GetGcoFlatFeatureOptions(localBranchKey); });
                    RegisterGcoConsoleCommand(FlatGcoCommandName("list", localDisplayName), "List GCO settings for " + localDisplayName + ". Usage: " + FlatGcoCommandName("list", localDisplayName) + " [Feature]", (args) => { GcoFlatListCommand(localBranchKey, args); }, featureFetcher, true);
                    RegisterGcoConsoleCommand(FlatGcoCommandName("get", localDisplayName), "Get a GCO setting for " + localDisplayName + ". Usage: " + FlatGcoCommandName("get", localDisplayName) + " <Feature>", (args) => { GcoFlatGetCommand(localBranchKey, args); }, featureFetcher, true);
                    RegisterGcoConsoleCommand(FlatGcoCommandName("set", localDisplayName), "Set a GCO setting for " + localDisplayName + ". Usage: " + FlatGcoCommandName("set", localDisplayName) + " <Feature> <Value>", (args) => { GcoFlatSetCommand(localBranchKey, args); }, featureFetcher, true);
                    string resetText = "Set a GCO setting to its default value for " + localDisplayName + ". Usage: " + FlatGcoCommandName("reset", localDisplayName) + " <Feature>";
                    RegisterGcoConsoleCommand(FlatGcoCommandName("reset", localDisplayName), resetText, (args) => { GcoFlatResetCommand(localBranchKey, args); }, featureFetcher, true);
                    // Except in the debug branch, settodefault and applypreset are secret commands
                    // that run the same reset handler.
                    if (!localBranchKey.Equals("debug", StringComparison.OrdinalIgnoreCase))
                    {
                        RegisterGcoConsoleCommand(FlatGcoCommandName("settodefault", localDisplayName), resetText, (args) => { GcoFlatResetCommand(localBranchKey, args); }, featureFetcher, true, true);
                        RegisterGcoConsoleCommand(FlatGcoCommandName("applypreset", localDisplayName), resetText, (args) => { GcoFlatResetCommand(localBranchKey, args); }, featureFetcher, true, true);
                    }

                    // The run command offers only features that resolve to runnable entries, plus
                    // this branch's page commands.
                    Terminal.ConsoleOptionsFetcher runnableFetcher = (() => { return GetGcoFlatRunnableOptions(localBranchKey); });
                    RegisterGcoConsoleCommand(FlatGcoCommandName("run", localDisplayName), "Run a button-style GCO action for " + localDisplayName + ". Usage: " + FlatGcoCommandName("run", localDisplayName) + " <Feature>", (args) => { GcoFlatRunCommand(localBranchKey, args); }, runnableFetcher, true);
                }
                RegisterGcoConsoleCommand("gco_setruleset", "Same as Set to recommended (All) or Set to vanilla (All): every gameplay setting gets its recommended or vanilla value; preferences are kept. Usage: gco_setruleset <recommended|vanilla>", GcoFlatSetRulesetCommand, (() => { return new List<string> { "recommended", "vanilla" }; }), true);
                RegisterGcoConsoleCommand("gco_applypreset", "Same as Set to recommended (All) or Set to vanilla (All): every gameplay setting gets its recommended or vanilla value; preferences are kept. Usage: gco_setruleset <recommended|vanilla>", GcoFlatSetRulesetCommand, (() => { return new List<string> { "recommended", "vanilla" }; }), true, isSecret: true);
                RegisterGcoConsoleCommand("gco_sync_status", "Show GCO Conditional Config Sync authority and YAML synchronization status.", GcoSyncStatusCommand);
                RegisterGcoConsoleCommand("gco_save", "Save the GCO config file. Usage: gco_save", GcoFlatSaveCommand);
                RegisterGcoConsoleCommand("gco_menu", "Open or close the GCO config menu. Usage: gco_menu", (args) => { ToggleConfigMenuFromConsole(args); });
                RegisterGcoConsoleCommand("gco_debug_meter", "Debug: add build-up to your own status meter (Status effect rule set to Build-up meter (StatusMeter)), to see the bars without a second player. Usage: gco_debug_meter <root|lightning|other> <units> [StatusName]. Needs Debug mode (host or Valheim admin in multiplayer) or Cheat Fest.", StatusMeterDebugCommand, StatusMeterDebugOptions);
                // Set only after every command is created. On an exception the flag is cleared so
                // a later call tries again.
                _gcoFlatConsoleCommandsRegistered = true;
                RefreshFlatTerminalCommandLists();
            }
            catch (Exception exception)
            {
                _gcoFlatConsoleCommandsRegistered = false;
                Log.LogWarning("Failed to register flat gco console commands: " + exception.Message);
            }
        }

        /// <summary>
        /// Adds the gco command names to each live Terminal's private m_commandList, and sorts a
        /// list only if something was added. Failures are logged at debug level only.
        /// </summary>
        private static void RefreshFlatTerminalCommandLists()
        {
            try
            {
                FieldInfo commandListField = AccessTools.Field(typeof(Terminal), "m_commandList");
                if (commandListField == null) return;
                List<string> commandNames = new List<string>();
                // Names are built from distinct display names, so two branch keys that share a
                // display name add one set of names. The secret variants and gco_debug_meter are
                // not added here.
                foreach (string displayName in GcoFlatBranchDisplayNames.Values.Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    commandNames.Add(FlatGcoCommandName("list", displayName));
                    commandNames.Add(FlatGcoCommandName("get", displayName));
                    commandNames.Add(FlatGcoCommandName("set", displayName));
                    commandNames.Add(FlatGcoCommandName("reset", displayName));
                    commandNames.Add(FlatGcoCommandName("run", displayName));
                }
                commandNames.Add("gco_setruleset");
                commandNames.Add("gco_sync_status");
                commandNames.Add("gco_save");
                commandNames.Add("gco_menu");
                commandNames.AddRange(GetWeaponProfileConsoleCommandNames());
                Terminal[] terminals = UnityEngine.Object.FindObjectsByType<Terminal>(FindObjectsSortMode.None);
                foreach (Terminal terminal in terminals)
                {
                    if (!(commandListField.GetValue(terminal) is List<string> list)) continue;
                    bool changed = false;
                    // The Contains check keeps repeated refreshes from adding duplicates.
                    foreach (string command in commandNames) if (!list.Contains(command)) { list.Add(command); changed = true; }
                    if (changed) list.Sort(StringComparer.OrdinalIgnoreCase);
                }
            }
            catch (Exception exception) { Log.LogDebug("Failed to refresh terminal command lists for GCO flat commands: " + exception.Message); }
        }
        private static List<string> GetGcoFlatFeatureOptions(string branchKey)
        {
            // An unknown branch yields an empty list. Otherwise a new list is returned, already
            // sorted by the SortedSet.
            if (!GcoFlatCommandOptions.TryGetValue(branchKey, out SortedSet<string> options)) return new List<string>();
            return options.ToList();
        }

        private static List<string> GetGcoFlatRunnableOptions(string branchKey)
        {
            // Each registered display option is resolved back to its entry, and only runnable ones
            // are kept.
            IEnumerable<string> options = GcoFlatCommandOptions.TryGetValue(branchKey, out SortedSet<string> registered)
                ? registered.Where(option => TryResolveGcoFlatEntry(branchKey, option, out ConfigEntryBase entry) && entry != null && IsRunnableCommandEntry(entry))
                : Enumerable.Empty<string>();
            // Page commands are merged in and the combined list is sorted case-insensitively.
            return options.Concat(GetPageCommandOptions(branchKey))
                .OrderBy(option => option, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        private static bool TryResolveGcoFlatEntry(string branchKey, string featureToken, out ConfigEntryBase entry)
        {
            entry = null;
            // Aliases are consulted only for branch keys that also exist in GcoFlatCommandEntries;
            // otherwise the lookup fails with entry null.
            if (string.IsNullOrWhiteSpace(featureToken) || !GcoFlatCommandEntries.TryGetValue(branchKey, out Dictionary<string, ConfigEntryBase> featureMap)) return false;
            string featureKey = NormalizeCommandKey(featureToken);
            // The primary map is checked before aliases. For example, "weapons_multiplier" is
            // looked up as "weaponmultiplier".
            if (featureMap.TryGetValue(featureKey, out entry)) return true;
            return GcoFlatCommandAliases.TryGetValue(branchKey, out Dictionary<string, ConfigEntryBase> aliases) && aliases.TryGetValue(featureKey, out entry);
        }
        private static List<string> FindGcoFlatTokenMatches(IEnumerable<string> tokens, string typed)
        {
            List<string> results = new List<string>();
            // The typed text is normalized and stripped of common suffixes before matching, so
            // "StaminaRegenRate" searches for "staminaregen".
            string token = StripCommonCommandSuffixes(NormalizeCommandKey(typed));
            if (token.Length == 0) return results;
            foreach (string option in tokens)
            {
                // Substring match on normalized options, in the order given; it stops at three
                // suggestions.
                if (NormalizeCommandKey(option).Contains(token)) { results.Add(option); if (results.Count == 3) break; }
            }
            return results;
        }
        private static void ReportUnknownGcoFlatToken(string branchKey, string typed, string kind, IEnumerable<string> offered, Terminal.ConsoleEventArgs args)
        {
            // Always prints the unknown-token line; suggestions are added only if some option
            // matches.
            args.Context.AddString("Unknown " + FlatGcoBranchDisplay(branchKey) + " " + kind + " '" + typed + "'.");
            List<string> matches = FindGcoFlatTokenMatches(offered, typed);
            if (matches.Count > 0) args.Context.AddString("Did you mean: " + string.Join(", ", matches) + "?");
        }
        private static string FlatGcoBranchDisplay(string branchKey)
        {
            // Falls back to the raw key when no display name was recorded.
            return GcoFlatBranchDisplayNames.TryGetValue(branchKey, out string displayName) ? displayName : branchKey;
        }
        private static string FlatGcoUsagePrefix(string branchKey, string action)
        {
            // For example, branch key "combat" with display name "Combat" and action "get" gives
            // "gco_get_Combat".
            return FlatGcoCommandName(action, FlatGcoBranchDisplay(branchKey));
        }
    }
}
