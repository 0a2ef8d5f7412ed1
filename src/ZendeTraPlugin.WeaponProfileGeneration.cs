/*
 * Builds a text diagnostic report for one weapon's YAML profile and writes new profile files for
 * weapons. The report appends global state lines and resolves the prefab from a token. It then
 * looks up the loaded profile and probes its config overrides through scoped getter reads, reading
 * native fields by reflection for both the ObjectDB prefab and the inspected item. Generation
 * parses options, then resolves a category, and TryWriteWeaponProfileFile creates the file only if
 * none exists before queueing a reload. The modded-weapon run depends on RecordVanillaItemNames
 * having stored the vanilla prefab names first, and reports NoVanillaList until then.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using ConditionalConfigSync;
using ZendeTra;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ZendeTra
{
	public sealed partial class ZendeTraPlugin : BaseUnityPlugin
	{
		#region Weapon profile diagnostics
		private static void BuildWeaponProfileDiagnostic(string token, List<string> lines)
        {
            // A missing UseYamlConfigs entry counts as YAML disabled, so the effective value shown
            // next to the raw local setting can differ from it.
            bool useYaml = UseYamlConfigs != null && UseYamlConfigs.Value;
            lines.Add($"GCO 2.3.0: modEnabled={ModActive}, YAML local/effective={GetRawLocalYamlUseEnabled()}/{useYaml}, debugYAML={DebugYamlEnabled()}.");
            lines.Add($"Authority={(IsConditionalSyncClientReplica() ? "CCS SERVER" : "LOCAL/SERVER SOURCE")}; localProfiles={LocalWeaponProfiles.Count}, syncedProfiles={SyncedWeaponProfiles.Count}, applyGeneration={WeaponProfileApplyGeneration}, gameplayReady={ConditionalSyncGameplayReady}.");
            lines.Add($"Directory: {WeaponProfileDirectory}");
            lines.Add($"Reloads: on focus regain (changed files only) and on request; reloadQueued={WeaponProfileReloadQueued}, retry={WeaponProfileReloadRetry}/3; lastReload={WeaponProfileLastReload}.");
            lines.Add($"ObjectDB exists/ready={ObjectDB.instance != null}/{WeaponProfileObjectDbReady}; YAML hooks={WeaponProfileHooksInstalled}/{WeaponProfileHooksAttempted}; config accessor hooks={PatchedConfigEntryValueGetters.Count} getters/{PatchedConfigEntryValueSetters.Count} setters; all native patch failures={NativePatchFailures.Count}.");
            // The blocked notice does not stop the report; the remaining checks still run so the
            // rest of the state stays visible.
            if (!ModActive || !useYaml) lines.Add("BLOCKED: Enable the mod and Use YAML Configs on the controlling host/local game, then reload.");
            foreach (string failure in NativePatchFailures) lines.Add("PATCH FAILURE: " + failure);
            foreach (KeyValuePair<string, string> validationError in WeaponProfileValidationErrors) lines.Add($"FILE SKIPPED: {validationError.Key}: {validationError.Value}");
            // A failed resolution or a null prefab ends the report here, and error holds the
            // reason from TryResolveProfileCommandPrefab.
            if (!TryResolveProfileCommandPrefab(token, out GameObject prefab, out ItemDrop.ItemData resolvedProfileItem, out string error) || prefab == null) { lines.Add("ITEM UNRESOLVED: " + error); return; }
            lines.Add($"Weapon ignored by GCO: {IsWeaponIgnored(prefab.name)}.");
            ItemDrop.ItemData prefabItem = prefab.GetComponent<ItemDrop>()?.m_itemData;
            // Reference equality on m_shared shows whether the inspected item and the ObjectDB
            // prefab share one data object. Two nulls also count as shared.
            bool sameSharedData = ReferenceEquals(resolvedProfileItem?.m_shared, prefabItem?.m_shared);
            lines.Add($"Exact prefab={prefab.name}; itemDropPrefab={resolvedProfileItem?.m_dropPrefab?.name ?? "<none>"}; inspected item shares prefab data={sameSharedData}.");
            if (!sameSharedData)
                lines.Add("DETACHED ITEM: its shared data differs from ObjectDB; prefab native edits may not reach this instance. No inventory scan or forced overwrite was performed.");
            // Profiles are keyed by the exact prefab name, so a key spelled differently in the
            // YAML is not found and the report ends.
            if (!ActiveWeaponProfiles.TryGetValue(prefab.name, out WeaponProfileDefinition profile)) { lines.Add("NO LOADED PROFILE: check the YAML prefab key (exact native spelling), enable flag, directory, reload errors and host authority."); return; }
            lines.Add($"Profile source={profile.SourcePath}; enabled={profile.Enabled}; compiled={profile.Compiled}; explicit={CountExplicitWeaponProfileValues(profile)}, typedGCO={profile.TypedGcoOverrides.Count}/{profile.GcoOverrides.Count}, nativeWrites={profile.AppliedNativeFields}, runtimeOverrideReadsBeforeProbe={profile.RuntimeOverrideReads} (counted only with debugYAML).");
            // Entries are sorted by key so repeated reports list the attacks in the same order.
            if (profile.PhysicalDamageTypes.Count > 0)
                lines.Add("Physical damage types: " + string.Join("; ",
                    profile.PhysicalDamageTypes.OrderBy(pair => pair.Key).Select(pair =>
                        $"{PhysicalDamageAttackName(pair.Key)} pierce {Percent(pair.Value.Pierce)}, blunt {Percent(pair.Value.Blunt)}, slash {Percent(pair.Value.Slash)}")) + ".");
            if (profile.ElementalDamageTypes.Count > 0)
                lines.Add("Elemental damage types: " + string.Join("; ",
                    profile.ElementalDamageTypes.OrderBy(pair => pair.Key).Select(pair =>
                        $"{PhysicalDamageAttackName(pair.Key)} fire {Percent(pair.Value.Fire)}, frost {Percent(pair.Value.Frost)}, lightning {Percent(pair.Value.Lightning)}, poison {Percent(pair.Value.Poison)}, spirit {Percent(pair.Value.Spirit)}")) + ".");
            // A disabled profile still gets the checks below, but the getter probes further down
            // are skipped for it.
            if (!profile.Enabled) lines.Add("BLOCKED: this profile has enabled: false.");
            if (CountExplicitWeaponProfileValues(profile) == 0) lines.Add("NO EXPLICIT OVERRIDES: null inherits the config/native value. Edit the value before #; changing '# resolved:' comments has no effect.");
            // While _clientMultiplayerConfigSyncActive is set, the disk comparison is skipped.
            // Otherwise the comparison is ordinal, so any character difference, including line
            // endings, reports false.
            if (!_clientMultiplayerConfigSyncActive)
            {
                try
                {
                    string disk = ReadTextFileStable(profile.SourcePath);
                    lines.Add("Disk text matches loaded profile=" + string.Equals(disk, profile.RawYaml, StringComparison.Ordinal) + ".");
                }
                catch (Exception e) { lines.Add("DISK READ FAILED: " + e.Message); }
            }
            AppendWeaponProfileApplicationDiagnostics(profile, lines);
            if (!ValidateWeaponProfile(profile, out List<string> validationIssues))
                foreach (string issue in validationIssues) lines.Add("VALIDATION ISSUE: " + issue);
            // Fully qualified because the namespace and the class are both named
            // ConditionalConfigSync.
            bool processingServerUpdate = ConditionalConfigSync.ConditionalConfigSync.ProcessingServerUpdate;
            lines.Add($"Config read scope: weaponDepth={WeaponProfileContextStack?.Count ?? 0}; CCS processing update={processingServerUpdate}.");
            // Getter probes need the mod, YAML, the profile's enabled flag and a compiled profile.
            // The native map lines below are written whatever these flags are.
            if (ModActive && useYaml && profile.Enabled && profile.Compiled)
            {
                // A null step means only the profile-level GCO overrides are in scope for this
                // probe.
                DiagnoseWeaponProfileReads(profile, null, profile.TypedGcoOverrides, "gco", lines);
                DiagnoseWeaponProfileChain(profile, profile.PrimaryChain, "primaryChain", lines);
                DiagnoseWeaponProfileChain(profile, profile.SecondaryChain, "secondaryChain", lines);
            }
            // Null-conditional access lets a missing item or attack reach
            // ReadWeaponProfileNativeField as null, which reports "<target absent>" and does not
            // throw.
            DiagnoseWeaponProfileNativeMap(prefabItem?.m_shared, resolvedProfileItem?.m_shared, profile.NativeSharedOverrides, "native.shared", lines);
            DiagnoseWeaponProfileNativeMap(prefabItem?.m_shared?.m_attack, resolvedProfileItem?.m_shared?.m_attack, profile.NativePrimaryOverrides, "native.primary", lines);
            DiagnoseWeaponProfileNativeMap(prefabItem?.m_shared?.m_secondaryAttack, resolvedProfileItem?.m_shared?.m_secondaryAttack, profile.NativeSecondaryOverrides, "native.secondary", lines);
            lines.Add("Getter probes check a scoped config read; they do not prove a combat hook was reached. Native values shown are before any later GCO category multipliers. Compare gameplay READ traces when reporting a remaining failure.");
        }

        private static void DiagnoseWeaponProfileChain(WeaponProfileDefinition profile, WeaponProfileAttackChain chain, string label, List<string> lines)
        {
            // A disabled chain reports only this summary line and its steps are not probed.
            lines.Add($"{label}: enabled={chain.Enabled}, steps={chain.Steps.Count}; step edits require the chain to be enabled.");
            if (!chain.Enabled) return;
            foreach (WeaponProfileAttackStep step in chain.Steps)
                DiagnoseWeaponProfileReads(profile, step.TypedGcoOverrides, step.TypedGcoOverrides, label + ".step" + step.Number, lines);
        }

        /// <summary>
        /// Each override is read twice: once with an empty context to get the base value, and once
        /// inside the profile/step scope to get the value the getter overlay resolves. The two
        /// reads are then compared with the requested value.
        /// </summary>
        private static void DiagnoseWeaponProfileReads(WeaponProfileDefinition profile, Dictionary<ConfigEntryBase, object> step, Dictionary<ConfigEntryBase, object> values, string label, List<string> lines)
        {
            foreach (KeyValuePair<ConfigEntryBase, object> pair in values)
            {
                try
                {
                    object baseline;
                    // The using blocks pop each context when the read finishes, so the baseline
                    // scope never leaks into the scoped read.
                    using (PushWeaponProfileContext(new WeaponProfileRuntimeContext(null, null, null), applyRawOverlay: true))
                        baseline = ReadWeaponProfileDiagnosticValue(pair.Key);
                    object observed;
                    using (PushWeaponProfileContext(new WeaponProfileRuntimeContext(profile, step, null), applyRawOverlay: false))
                        observed = ReadWeaponProfileDiagnosticValue(pair.Key);
                    // object.Equals on boxed values also compares types, so a requested value
                    // stored as a double never matches a float setting, even at 1.5. Example:
                    // requested 1.5, base 1.0, scoped 1.5 gives MATCH; requested 1.0 with base 1.0
                    // gives MATCH plus the caveat.
                    string result = object.Equals(observed, pair.Value) ? "MATCH" : "MISMATCH: getter overlay did not resolve";
                    if (object.Equals(baseline, pair.Value)) result += "; requested value already equals base, so this probe cannot distinguish an override";
                    lines.Add($"{label} {pair.Key.Definition.Section}/{pair.Key.Definition.Key}: requested={pair.Value}, base={baseline}, scopedRead={observed}; {result}.");
                }
                catch (Exception e) { lines.Add($"GETTER PROBE FAILED: {pair.Key.Definition}: {(e.InnerException ?? e).Message}"); }
            }
        }

        /// <summary>
        /// ConfigEntry&lt;T&gt;.Value needs a compile-time T, so the typed reader is closed over
        /// the entry's SettingType at runtime and invoked by reflection.
        /// </summary>
        private static object ReadWeaponProfileDiagnosticValue(ConfigEntryBase entry) =>
            typeof(ZendeTraPlugin)
                .GetMethod(nameof(ReadWeaponProfileDiagnosticValueTyped), BindingFlags.Static | BindingFlags.NonPublic)
                .MakeGenericMethod(entry.SettingType)
                .Invoke(null, new object[] { entry });

        /// <summary>
        /// NoInlining stops the JIT from inlining this reader into its callers.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static object ReadWeaponProfileDiagnosticValueTyped<T>(ConfigEntryBase entry) => ((ConfigEntry<T>)entry).Value;

        /// <summary>
        /// Writes one line per requested native field, with the prefab value and the inspected item
        /// value side by side, so a detached item's stale value shows up next to the prefab's.
        /// </summary>
        private static void DiagnoseWeaponProfileNativeMap(object prefabTarget, object itemTarget, Dictionary<string, string> values, string label, List<string> lines)
        {
            foreach (KeyValuePair<string, string> pair in values)
                lines.Add($"{label}.{pair.Key}: requested={pair.Value}, prefab={ReadWeaponProfileNativeField(prefabTarget, pair.Key)}, inspectedItem={ReadWeaponProfileNativeField(itemTarget, pair.Key)}.");
        }

        /// <summary>
        /// Walks a dotted path one field at a time, matching public or private instance fields
        /// without regard to case. Example: "m_damages.m_slash" reads m_damages, then m_slash on
        /// that value. Absent targets or fields return marker text, and any exception, such as a
        /// case-only ambiguous match, becomes "&lt;read failed: …&gt;".
        /// </summary>
        private static string ReadWeaponProfileNativeField(object target, string path)
        {
            try
            {
                foreach (string segment in path.Split('.'))
                {
                    if (target == null) return "<target absent>";
                    FieldInfo field = target.GetType().GetField(segment, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.IgnoreCase);
                    if (field == null) return "<field absent>";
                    target = field.GetValue(target);
                }
                return FormatNativeProfileValue(target);
            }
            catch (Exception e) { return "<read failed: " + e.Message + ">"; }
        }
		#endregion

        #region Generate new weapon profiles for modded weapons
        /// <summary>
        /// Without the config entry, generation falls back to AutoDetect.
        /// </summary>
        private static YamlWeaponCategory GetSelectedYamlWeaponCategory() =>
            YamlWeaponCategoryToGenerate == null ? YamlWeaponCategory.AutoDetect : YamlWeaponCategoryToGenerate.Value;

        private static bool TryResolveYamlGenerationCategory(ItemDrop.ItemData item, YamlWeaponCategory selection, out WeaponCategory category, out string error)
        {
            category = WeaponCategory.Other;
            error = string.Empty;
            if (IsBuiltinWeaponExcluded(item)) { error = "Shovel is excluded from GCO weapon tuning."; return false; }
            if (!Enum.IsDefined(typeof(YamlWeaponCategory), selection)) { error = "invalid Weapon Category To Generate; choose AutoDetect or a supported weapon category."; return false; }
            // YamlWeaponCategory values sit one above WeaponCategory, with AutoDetect taking the
            // lower slot; a manual value n maps to WeaponCategory n - 1.
            category = selection == YamlWeaponCategory.AutoDetect ? ClassifyWeaponIgnoringProfile(item) : (WeaponCategory)(selection - 1);
            // Other is rejected whether it came from auto-detection or from a manual selection
            // that maps to it.
            if (category != WeaponCategory.Other) return true;
            error = "AutoDetect could not identify this weapon (Other). Choose Weapon Category To Generate and generate again, or use gco_yaml_generate <held|PrefabName> <category>.";
            return false;
        }

        private static bool TryParseYamlGenerationCategory(string value, out YamlWeaponCategory selection)
        {
            // Short aliases are rewritten to canonical keys before the enum scan, so "swords" and
            // "sword" both resolve the same way.
            string normalized = NormalizeCommandKey(value);
            normalized = normalized switch
            {
                "auto" => "autodetect",
                "sword" or "swords" => "onehandedswords",
                "axes" or "axe" => "onehandedaxes",
                "mace" or "clubs" or "maces" => "clubsandmaces",
                "dagger" or "knives" => "daggers",
                _ => normalized
            };
            // A candidate matches by its own name or by its mapped WeaponCategory name; AutoDetect
            // skips the second test because it has no mapped category. The first match in enum
            // order wins.
            foreach (YamlWeaponCategory candidate in Enum.GetValues(typeof(YamlWeaponCategory)))
            {
                if (NormalizeCommandKey(candidate.ToString()) != normalized &&
                    (candidate == YamlWeaponCategory.AutoDetect ||
                     NormalizeCommandKey(((WeaponCategory)(candidate - 1)).ToString()) != normalized))
                    continue;
                selection = candidate;
                return true;
            }
            selection = YamlWeaponCategory.AutoDetect;
            return false;
        }

        private static string GetYamlGenerationUsage() =>
            "Usage: gco_yaml_generate <held|PrefabName> [category] [full], or gco_yaml_generate modded for every modded weapon without a profile. " +
            "Categories: " + string.Join(", ", Enum.GetNames(typeof(YamlWeaponCategory))) +
            ". SDW uses the weapon's one-handed base category.";

        // Order-independent: a category in any position wins, duplicates and
        // non-keyword arguments are reported as errors.
        private static bool TryParseYamlGenerationOptions(IEnumerable<string> options, out bool full, out YamlWeaponCategory selection, out string error)
        {
            full = false;
            // When no category argument is given, the configured selection is used.
            selection = GetSelectedYamlWeaponCategory();
            error = string.Empty;
            bool categorySeen = false;
            foreach (string raw in options)
            {
                if (string.IsNullOrWhiteSpace(raw)) continue;
                // A second "full" is not taken as the flag; it falls through to category parsing
                // and, unless that succeeds, ends in the duplicate error.
                if (raw.Equals("full", StringComparison.OrdinalIgnoreCase) && !full) { full = true; continue; }
                // Only the first category is accepted: "axe sword" fails on "sword".
                if (!categorySeen && TryParseYamlGenerationCategory(raw, out YamlWeaponCategory parsed)) { selection = parsed; categorySeen = true; continue; }
                error = "invalid or duplicate option '" + raw + "'. " + GetYamlGenerationUsage();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Wraps the detailed overload and formats the category for messages. The summary stays
        /// empty when generation stopped before a category was resolved or when a file already
        /// existed.
        /// </summary>
        private static bool TryGenerateWeaponProfileFile(string token, bool full, YamlWeaponCategory selection, out string path, out string categorySummary, out string error)
        {
            bool written = TryGenerateWeaponProfileFile(token, full, selection, out path, out WeaponCategory? category, out bool manual, out error);
            categorySummary = category.HasValue ? YamlCategorySummary(category.Value, manual) : string.Empty;
            return written;
        }

        private static string YamlCategorySummary(WeaponCategory category, bool manual) =>
            category + (manual ? ", manual override" : ", auto-detected");

        private static bool TryGenerateWeaponProfileFile(string token, bool full, YamlWeaponCategory selection, out string path, out WeaponCategory? category, out bool manual, out string error)
        {
            path = string.Empty;
            category = null;
            // Manual is set from the selection before any checks, so it holds even when generation
            // fails later.
            manual = selection != YamlWeaponCategory.AutoDetect;
            error = string.Empty;
            // A blank token defaults to the held item. A null prefab or item counts as failure
            // even when resolution itself succeeds.
            if (!TryResolveProfileCommandPrefab(string.IsNullOrWhiteSpace(token) ? "held" : token.Trim(), out GameObject prefab, out ItemDrop.ItemData item, out error) ||
                prefab == null || item == null) return false;
            if (!TryResolveYamlGenerationCategory(item, selection, out WeaponCategory resolved, out error)) return false;
            // Any existing profile for this prefab blocks generation. Its path is returned so the
            // caller can point at it.
            string existing = FindYamlProfileFiles(prefab.name).FirstOrDefault();
            if (existing != null)
            {
                path = existing;
                error = Path.GetFileName(existing) + " already holds the profile for " + prefab.name + "; it was not overwritten.";
                return false;
            }
            category = resolved;
            return TryWriteWeaponProfileFile(prefab, item, full, resolved, manual, false, out path, out error);
        }

        private static bool TryWriteWeaponProfileFile(GameObject prefab, ItemDrop.ItemData item, bool full,
            WeaponCategory category, bool overrideCategory, bool ignoreWeapon, out string path, out string error)
        {
            error = string.Empty;
            // The file name comes from the sanitized prefab name, so two prefabs that sanitize to
            // the same name collide and the second is refused.
            path = Path.Combine(WeaponProfileDirectory, SanitizeProfileFileName(prefab.name) + ".yml");
            try
            {
                Directory.CreateDirectory(WeaponProfileDirectory);
                if (File.Exists(path))
                {
                    error = "profile already exists and was not overwritten: " + path;
                    return false;
                }
                // CreateNew throws if the file appears after the Exists check; the catch turns
                // that into an error and nothing is overwritten. UTF8Encoding(false) writes no
                // byte-order mark.
                using (FileStream stream = new(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read))
                using (StreamWriter writer = new(stream, new UTF8Encoding(false)))
                    writer.Write(BuildGeneratedWeaponProfileYaml(prefab, item, full, category, overrideCategory, ignoreWeapon));
                // A reload is queued only when local YAML use is enabled or the config menu is
                // open; otherwise the new file is picked up by a later reload.
                if (GetRawLocalYamlUseEnabled() || ConfigMenuOpen)
                    QueueWeaponProfileReload(false);
                return true;
            }
            catch (Exception e) { error = e.Message; return false; }
        }

        private static void RecordVanillaItemNames(List<GameObject> items)
        {
            // The names are recorded only once. A null or empty list is ignored, so a later call
            // with real items can still record them.
            if (VanillaItemPrefabNames != null || items == null || items.Count == 0) return;
            HashSet<string> names = new(StringComparer.Ordinal);
            foreach (GameObject item in items)
                if (item != null) names.Add(item.name);
            VanillaItemPrefabNames = names;
            if (DebugYamlEnabled()) Log.LogInfo($"[YAML] Recorded {names.Count} vanilla item prefabs for modded-weapon generation.");
        }

        /// <summary>
        /// Reads m_shared without a null check; the modded run checks m_shared before calling.
        /// </summary>
        private static bool IsGeneratableWeapon(ItemDrop.ItemData item)
        {
            ItemDrop.ItemData.ItemType type = item.m_shared.m_itemType;
            return !IsBuiltinWeaponExcluded(item)
                && (type == ItemDrop.ItemData.ItemType.OneHandedWeapon || type == ItemDrop.ItemData.ItemType.TwoHandedWeapon
                    || type == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft || type == ItemDrop.ItemData.ItemType.Bow)
                && (item.HavePrimaryAttack() || item.HaveSecondaryAttack());
        }

        private static ModdedYamlRun GenerateModdedWeaponProfiles()
        {
            ModdedYamlRun run = new();
            ObjectDB db = ObjectDB.instance;
            if (db == null || db.m_items == null) { run.Kind = ModdedYamlRunKind.NoDatabase; return run; }
            if (VanillaItemPrefabNames == null) { run.Kind = ModdedYamlRunKind.NoVanillaList; return run; }
            // Case-insensitive set of both file base names and declared prefab keys, so a profile
            // counts as present under either name.
            HashSet<string> existing = new(StringComparer.OrdinalIgnoreCase);
            try
            {
                Directory.CreateDirectory(WeaponProfileDirectory);
                foreach (string file in Directory.EnumerateFiles(WeaponProfileDirectory).Where(IsWeaponProfileYamlPath))
                {
                    existing.Add(Path.GetFileNameWithoutExtension(file));
                    // Files that fail to parse still add their file name, so a broken profile also
                    // blocks regeneration.
                    if (TryParseFlatYaml(ReadTextFileStable(file), out FlatYamlDocument document, out _))
                    {
                        string prefab = ReadYamlString(document, FlatYamlDocument.Path("prefab"));
                        if (prefab != null && prefab.Trim().Length > 0) existing.Add(prefab.Trim());
                    }
                }
            }
            catch (Exception e) { run.Kind = ModdedYamlRunKind.FolderUnreadable; run.Error = e.Message; return run; }
            run.Kind = ModdedYamlRunKind.Done;
            foreach (GameObject prefab in db.m_items)
            {
                if (prefab == null || VanillaItemPrefabNames.Contains(prefab.name)) continue;
                ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>()?.m_itemData;
                if (item?.m_shared == null || !IsGeneratableWeapon(item)) continue;
                if (existing.Contains(prefab.name)) { run.Kept++; continue; }
                WeaponCategory category = ClassifyWeaponIgnoringProfile(item);
                // Weapons classified as Other are still written, with the ignore flag set, and
                // counted under Ignored rather than Written.
                bool toIgnore = category == WeaponCategory.Other;
                if (!TryWriteWeaponProfileFile(prefab, item, false, category, false, toIgnore, out _, out string error))
                {
                    run.Failed++;
                    Log.LogWarning("Could not generate YAML for modded weapon " + prefab.name + ": " + error);
                }
                else if (toIgnore) run.Ignored.Add(prefab.name);
                else run.Written++;
            }
            return run;
        }

        private static string SanitizeProfileFileName(string name)
        {
            // Each character that is invalid in a file name becomes an underscore, so "Axe/Black"
            // turns into "Axe_Black". A name that ends up blank becomes "WeaponProfile".
            foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
            return string.IsNullOrWhiteSpace(name) ? "WeaponProfile" : name;
        }

        // Compact by default.
        private static string BuildGeneratedWeaponProfileYaml(GameObject prefab, ItemDrop.ItemData item, bool full, WeaponCategory category, bool overrideCategory, bool ignoreWeapon = false) =>
            full ? BuildFullGeneratedWeaponProfileYaml(prefab, item, category, overrideCategory)
                 : BuildCompactGeneratedWeaponProfileYaml(prefab, item, category, overrideCategory, ignoreWeapon);
        #endregion

    }
}
