/*
 * Binds and reads per-weapon status-effect rows. Each row holds a chance percent and chance
 * multiplier for each condition, plus unconditional duration and damage multipliers, PvP twins and
 * a native-chance remap. The binding methods fill the shared WeaponEffectConfigs:
 * BindWeaponEffectConfigs creates each page and its rows, and BindPvpWeaponEffectRows and the
 * native-map binders then add entries to those rows. At startup, the old four-map layout is moved
 * into the rows by InheritLegacyEffectRows, and ExpandLegacyWeaponEffectOverrides does the same
 * for override dictionaries. When an attack starts, CaptureWeaponEffectSource reads the page,
 * builds chance rules and stores a WeaponEffectSource for that attack in WeaponEffectSources, or
 * leaves no entry when nothing would change.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections;
using System.Globalization;
using System.Linq;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using HarmonyLib;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using TMPro;

namespace ZendeTra
{
    public sealed partial class ZendeTraPlugin : BaseUnityPlugin
    {
        // ─── Effect rows ─────────────────────────────────────────────────────────
        // Effects are configured per weapon as apply chance / duration / damage
        // multipliers.

        static bool IsPvpSameAsPveText(string text) => text != null && (text.Equals(PvpSameAsPveText, StringComparison.OrdinalIgnoreCase) || text.Trim().Equals(PvpSameAsPveText, StringComparison.OrdinalIgnoreCase));

        // A PvP twin applies only to hits on players or PvP dummies; every other hit keeps its PvE value.
        static float ResolveEffectRowChance(ConfigEntry<string> exactMap, WeaponEffectRowConfig row, int condition, string name, string alias, float inherited, bool pvp)
        {
            // An exact-name override wins over the row. A non-negative override is returned as is.
            // A negative one yields, for the unconditional row only, the inherited chance times
            // the row's condition-0 multiplier (the PvP twin when pvp), capped at 1: inherited 0.2
            // with multiplier 1.5 gives 0.3. Other conditions return -1.
            if (TryGetWeaponEffectChanceOverride(exactMap, name, alias, out float overrideChance))
                return overrideChance >= 0f ? overrideChance : (condition <= 0 ? Mathf.Clamp01(inherited * (row == null ? 1f : NormalizeWeaponEffectMultiplier(EffectRowValue(row.Conditions[0].Multiplier, row.Conditions[0].PvpMultiplier, pvp)))) : -1f);
            // With no row, only the unconditional condition passes the inherited chance through;
            // any other condition returns -1.
            if (row == null)
                return condition == 0 ? inherited : -1f;
            var data = row.Conditions[condition];
            float flatChance = EffectRowValue(data.Percent, data.PvpPercent, pvp);
            // A NaN or infinite percent falls back to -1, so the inherited chance is used instead.
            if (float.IsNaN(flatChance) || float.IsInfinity(flatChance))
                flatChance = -1f;
            float multiplier = NormalizeWeaponEffectMultiplier(EffectRowValue(data.Multiplier, data.PvpMultiplier, pvp));
            // A conditional row left at -1 with a scale of exactly 1 has nothing of its own, so it
            // returns -1 rather than repeating the inherited chance.
            if (condition > 0 && flatChance < 0f && multiplier == 1f)
                return -1f;
            // A set percent is clamped to 0..100 and turned into a fraction, otherwise the
            // inherited chance is used; then the scale applies once. Percent 50 with multiplier 3
            // gives 1.5, capped to 1; percent -1 with inherited 0.2 and multiplier 1.5 gives 0.3.
            return Mathf.Clamp01((flatChance >= 0f ? Mathf.Clamp(flatChance, 0f, 100f) / 100f : inherited) * multiplier);
        }

        /// <summary>
        /// Any twin value below -1, such as the default -2, reads the PvE entry instead; -1 and
        /// above are used as the PvP value. The PvE entry is read without a null check.
        /// </summary>
        static float EffectRowValue(ConfigEntry<float> pve, ConfigEntry<float> twin, bool pvp) => pvp && twin != null && !(twin.Value < -1f) ? twin.Value : pve.Value;

        // The PvP twin of the per-row map: "Same as PvE" uses the PvE map, any other text is the PvP map in the same form.
        // It is consulted only by a player's hit on a player or a PvP dummy (every other hit reads the PvE map), and only
        // while the twin rows apply.
        static ConfigEntry<string> EffectRowMap(ConfigEntry<string> pve, ConfigEntry<string> twin, bool pvp) => pvp && twin != null && !IsPvpSameAsPveText(twin.Value) ? twin : pve;

        /// <summary>
        /// Every PvP chance twin defaults to -2, so EffectRowValue falls back to the PvE row.
        /// </summary>
        static float GetDefaultPvpEffectRowChance(string effect, int condition, bool goo) => -2f;

        /// <summary>
        /// Only Immobilized on the goo profile gets its own PvP duration default (0.3); every other
        /// effect defaults to -2, the same as PvE.
        /// </summary>
        static float GetDefaultPvpEffectRowDuration(string effect, bool goo) => goo && effect == "Immobilized" ? 0.3f : -2f;

        /// <summary>
        /// Adds PvP twins to rows that were already bound, so it must run after
        /// BindWeaponEffectRows; pages without rows are skipped.
        /// </summary>
        void BindPvpWeaponEffectRows()
        {
            foreach (var kv in WeaponEffectConfigs)
            {
                var config = kv.Value;
                if (config.Rows.Count == 0)
                    continue;
                // Chance twins are bound for every condition and effect. Duration and damage
                // belong to the row, not the condition, so they are bound only on pass 0.
                for (int condition = 0; condition < EffectConditionNames.Length; condition++)
                {
                    var rowName = "Pvp - " + EffectConditionNames[condition];
                    foreach (var effect in EffectRowNames)
                    {
                        var row = config.Rows[effect];
                        var data = row.Conditions[condition];
                        var prefix = rowName + " - " + effect + " - ";
                        // The defaults are always those of the goo profile (goo = true).
                        data.PvpPercent = BindConfig(config.Section, prefix + "Chance Percent", GetDefaultPvpEffectRowChance(effect, condition, true), DescribePvpEffectTwin(condition, effect, "chance", GetDefaultPvpEffectRowChance(effect, condition, true)));
                        data.PvpMultiplier = BindConfig(config.Section, prefix + "Chance Multiplier", -2f, DescribePvpEffectTwin(condition, effect, "chance scale", -2f));
                        if (condition == 0)
                        {
                            // A duration twin is bound only when the row has a PvE duration entry.
                            if (row.Duration != null)
                                row.PvpDuration = BindConfig(config.Section, prefix + "Duration Multiplier", GetDefaultPvpEffectRowDuration(effect, true), DescribePvpEffectTwin(condition, effect, "duration", GetDefaultPvpEffectRowDuration(effect, true)));
                            row.PvpDamage = BindConfig(config.Section, prefix + "Damage Multiplier", -2f, DescribePvpEffectTwin(condition, effect, "damage", -2f));
                        }
                    }
                    // Each condition gets one exact-name PvP map, defaulting to the "Same as PvE"
                    // text that EffectRowMap treats as the PvE map.
                    config.PvpMaps[condition] = BindConfig(config.Section, rowName + " - Exact Effect Names - Chance Overrides", PvpSameAsPveText, DescribePvpEffectTwin(condition, string.Empty, "exact effect name chances", -2f));
                }
                // The config-wide PvP chance, duration and damage are set to the Other Effects
                // row's unconditional twins, so both names point at the same entries.
                var otherRow = config.Rows["Other Effects"];
                config.PvpChance = otherRow.Conditions[0].PvpMultiplier;
                config.PvpDuration = otherRow.PvpDuration;
                config.PvpDamage = otherRow.PvpDamage;
            }
        }

        // Every twin entry.
        static IEnumerable<ConfigEntryBase> GetPvpEffectTwins(WeaponEffectConfig config)
        {
            // Yields, in order, each non-null condition twin, then the row's duration and damage
            // twins, then the per-condition maps and the native map twin.
            foreach (var row in config.Rows.Values)
            {
                foreach (var data in row.Conditions)
                {
                    if (data.PvpPercent != null) yield return data.PvpPercent;
                    if (data.PvpMultiplier != null) yield return data.PvpMultiplier;
                }
                if (row.PvpDuration != null) yield return row.PvpDuration;
                if (row.PvpDamage != null) yield return row.PvpDamage;
            }
            foreach (var map in config.PvpMaps)
                if (map != null) yield return map;
            if (config.PvpNativeChanceMap != null) yield return config.PvpNativeChanceMap;
        }

        /// <summary>
        /// Builds the help text for one twin entry. For condition 0, "Immobilized", "duration" and
        /// 0.3, the text opens "PvP twin of the unconditional Immobilized duration", adds the 0.3
        /// recommendation line and ends "recommended 0.3, vanilla -2 (same as PvE)".
        /// </summary>
        static string DescribePvpEffectTwin(int condition, string effect, string stat, float recommended)
        {
            // An empty effect name, as the exact-name maps pass, drops the effect word; conditions
            // above 0 end with that condition's target text from PvpEffectTwinTargets.
            var applies = condition == 0 ? "the unconditional " + (effect.Length > 0 ? effect + " " : string.Empty) + stat : "the " + (effect.Length > 0 ? effect + " " : string.Empty) + stat + " " + PvpEffectTwinTargets[condition];
            string twin;
            switch (stat)
            {
                case "chance":
                    twin = condition == 0 ? "0-100 is the chance, -1 the effect's native chance, then the chance scale applies once" : "0-100 replaces the chance on such a target; -1 inherits the PvP unconditional chance only while the chance scale is not 1";
                    break;
                case "chance scale":
                    twin = "it scales the PvP chance once (1 leaves it), capped at 100%";
                    break;
                case "duration":
                    twin = "it scales the effect's duration on every condition (1 native, 0 no new effect)";
                    break;
                case "damage":
                    twin = "it scales the effect's own damage on every condition, not the weapon's hit (1 native)";
                    break;
                // Any stat not listed above is the exact-name map text.
                default:
                    twin = "EffectName=chance entries (a percent, or build-up units in Build-up meter (StatusMeter) mode) take precedence over the PvP rows; empty is none";
                    break;
            }
            // Maps are switched by text ("Same as PvE"), numeric twins by -2.
            var line = stat == "exact effect name chances" ? "\"Same as PvE\" uses the PvE list; any other text is the PvP list:" : "-2 is the same as PvE (the PvE row's value); any other value works as the PvE row does:";
            var restunder = condition == 0 && effect == "Immobilized" && stat == "duration" ? " Recommended 0.3: a root on a player lasts 3 s of the native 10 s (5 s on creatures)." : string.Empty;
            // A recommendation of -2 is reported as equal to vanilla. Other values are formatted
            // with the invariant culture, so the decimal mark is always a point.
            return "PvP twin of " + applies + ", for a player's hits on players and PvP dummies (every other hit uses the PvE row). " + line + " " + twin + "." + restunder + " Off while Use per-weapon PvP rows or this weapon type's Apply GCO PvP is Off. Server-authoritative when Sync config is On; " + (stat == "exact effect name chances" ? "recommended and vanilla Same as PvE" : recommended == -2f ? "recommended and vanilla -2 (same as PvE)" : "recommended " + recommended.ToString(CultureInfo.InvariantCulture) + ", vanilla -2 (same as PvE)") + ".";
        }

        // Built-in profile defaults, empty unless shown.
        static string GetDefaultNativeChanceMap(WeaponCategory category, bool goo) => !goo ? string.Empty : category <= WeaponCategory.TwoHandedSword ? "20=30; 25=40" : category == WeaponCategory.Atgeir ? "20=25; 25=33.75" : category == WeaponCategory.DualWieldDaggers || category == WeaponCategory.Knife || category == WeaponCategory.DualKnives ? DaggerNativeChanceMap : category == WeaponCategory.DualAxes ? DualAxeNativeChanceMap : string.Empty;

        void BindNativeChanceMapRows()
        {
            foreach (var kv in WeaponEffectConfigs)
            {
                // The goo-profile default is used both as the entry's default value and in its
                // description.
                var recommended = GetDefaultNativeChanceMap(kv.Key, true);
                kv.Value.NativeChanceMap = BindConfig(kv.Value.Section, "NativeChanceMap", recommended, DescribeNativeChanceMap(recommended));
            }
        }

        /// <summary>
        /// Picks the worked example that matches the recommended map; any other value, the empty
        /// one included, shows the sword example.
        /// </summary>
        static string DescribeNativeChanceMap(string recommended)
            => "Changes this page's native effect chances before anything else reads them: native=new; native=new, in percent. " + (recommended == DaggerNativeChanceMap ? "20=15; 25=20 makes a native 20% chance 15% and a native 25% chance 20%" : recommended == DualAxeNativeChanceMap ? "20=17; 25=21.25 makes a native 20% chance 17% and a native 25% chance 21.25%" : "20=30; 25=40 makes a native 20% chance 30% and a native 25% chance 40%") + " (a weapon's primary and secondary attacks can have different native chances). It applies wherever this page uses the native chance (a -1 chance, and -1 in exact effect names); a set chance ignores it. Empty keeps every native chance. In Build-up meter (StatusMeter) mode the result is build-up per hit. Server-authoritative when Sync config is On; " + (recommended.Length == 0 ? "recommended and vanilla empty." : "recommended " + recommended + ", vanilla empty.");

        /// <summary>
        /// Binds one native-map twin per page, defaulting to "Same as PvE".
        /// </summary>
        void BindNativeChanceMapTwins()
        {
            foreach (var kv in WeaponEffectConfigs)
                kv.Value.PvpNativeChanceMap = BindConfig(kv.Value.Section, "Pvp - Native Chance Map", PvpSameAsPveText, "PvP twin of the native chance remap, for a player's hits on players and PvP dummies (every other hit uses the PvE map). \"Same as PvE\" uses the PvE map; any other text is the PvP map, in the same form: native=new; native=new in percent, empty keeps every native chance. It changes the native chances the PvP rows read (a -1 chance, -1 in exact names); a set PvP chance ignores it. Off while Use per-weapon PvP rows or this weapon type's Apply GCO PvP is Off. Server-authoritative when Sync config is On; recommended and vanilla Same as PvE.");
            // Feature-reset registration comes only after every native-map twin in this method is
            // bound.
            AddPvpEffectTwinsToFeatureResets();
        }

        // Legacy four-map config -> editable table rows. Built-in effects take their native chance unless the old exposed line has a %.
        void InheritLegacyEffectRows(string section, WeaponEffectConfig config, ConfigEntry<string>[] maps)
        {
            // Slot i holds the legacy map text for condition i; legacyExists records whether any
            // spelling of that key was present at startup.
            var legacyMaps = new string[4];
            var legacyExists = new bool[4];
            for (int condition = 0; condition < 4; condition++)
            {
                var key = LegacyEffectChanceKeys[condition];
                // Three spellings of each old key are tried: the pretty form, the raw key and the
                // legacy title form.
                legacyExists[condition] = TryGetStartupRawConfigValue(section, new[] { PrettyConfigKey(key), key, LegacyTitleConfigKey(key) }, out legacyMaps[condition], out _);
                // Every old spelling is redirected to the new map's definition, so later reads of
                // an old key reach the new entry.
                foreach (var alias in new[] { PrettyConfigKey(key), key, LegacyTitleConfigKey(key) })
                    RelocatedConfigDefinitions[new ConfigDefinition(section, alias)] = maps[condition].Definition;
                // Migration happens only when the old key exists and the new map was not set
                // explicitly. The copied text loses its built-in effect entries, because those
                // move into rows. The serialized result is recorded as inherited.
                if (legacyExists[condition] && !HasExplicitEffectRowValue(maps[condition]))
                {
                    // Copies the loop counter so the lambda reads this pass's condition.
                    int c = condition;
                    maps[condition].Value = RemoveLegacyBuiltinEffectChances(legacyMaps[condition], effect => HasExplicitEffectRowValue(config.Rows[effect].Conditions[c].Percent));
                    _startupInheritedConfigValues[maps[condition]] = maps[condition].GetSerializedValue();
                }
            }
            foreach (var effect in config.Rows)
            {
                var row = effect.Value;
                for (int condition = 0; condition < 4; condition++)
                {
                    // Any -1 entry in the legacy map makes every row's chance -1 (native).
                    // Otherwise the effect's own value is used, and a missing one becomes -1. So
                    // "Immobilized=40" gives 40, but "Immobilized=40; Foo=-1" gives -1.
                    var chance = HasLegacyNativeChanceException(legacyMaps[condition]) ? -1f : ParseLegacyBuiltinEffectChance(legacyMaps[condition], effect.Key);
                    if (legacyExists[condition] && !HasExplicitEffectRowValue(row.Conditions[condition].Percent))
                        SetInheritedEffectValue(row.Conditions[condition].Percent, chance ?? -1f);
                }
                // If the legacy unconditional map gave this effect an explicit non-negative chance
                // and no -1 entry, the scale is set to 1, so the old global multiplier does not
                // scale that explicit chance. Otherwise the old Effect Apply Chance Multiplier is
                // taken over.
                if (!HasExplicitEffectRowValue(row.Conditions[0].Multiplier))
                {
                    var chance = ParseLegacyBuiltinEffectChance(legacyMaps[0], effect.Key);
                    if (legacyExists[0] && chance != null && chance >= 0f && !HasLegacyNativeChanceException(legacyMaps[0]))
                        SetInheritedEffectValue(row.Conditions[0].Multiplier, 1f);
                    else
                        CaptureStartupInheritedConfigValue(row.Conditions[0].Multiplier, section, "Effect Apply Chance Multiplier", "EffectApplyChanceMultiplier");
                }
                // Rows without a duration entry skip this step.
                if (row.Duration != null && !HasExplicitEffectRowValue(row.Duration))
                    CaptureStartupInheritedConfigValue(row.Duration, section, "Effect Duration Multiplier", "EffectDurationMultiplier");
                if (!HasExplicitEffectRowValue(row.Damage))
                    CaptureStartupInheritedConfigValue(row.Damage, section, "Effect Damage Multiplier", "EffectDamageMultiplier");
            }
            // The three retired global multiplier keys are all redirected to the page's Chance
            // entry.
            foreach (var key in new[] { "EffectApplyChanceMultiplier", "EffectDurationMultiplier", "EffectDamageMultiplier" })
                foreach (var alias in new[] { PrettyConfigKey(key), key, LegacyTitleConfigKey(key) })
                    RelocatedConfigDefinitions[new ConfigDefinition(section, alias)] = config.Chance.Definition;
        }


        /// <summary>
        /// A row value counts as explicit only if the startup config holds its key, either as
        /// written or in normalized form.
        /// </summary>
        bool HasExplicitEffectRowValue(ConfigEntryBase entry) => TryGetStartupRawConfigValue(entry.Definition.Section, new[] { entry.Definition.Key, NormalizeCommandKey(entry.Definition.Key) }, out _, out _);
        /// <summary>
        /// Sets the value and records its serialized form as inherited from startup.
        /// </summary>
        void SetInheritedEffectValue(ConfigEntry<float> entry, float value)
        {
            entry.Value = value;
            _startupInheritedConfigValues[entry] = entry.GetSerializedValue();
        }

        /// <summary>
        /// Scans every ";" part, and the last match wins: "Immobilized=30; immobilized=45" gives
        /// 45. A part counts only with a non-empty name before "=" and a value from 0 to 100 or
        /// exactly -1. NaN, infinity, unparsable and out-of-range values are skipped, and null
        /// input returns null.
        /// </summary>
        static float? ParseLegacyBuiltinEffectChance(string raw, string effect)
        {
            float? result = null;
            foreach (var part in (raw ?? string.Empty).Split(';'))
            {
                int sep = part.IndexOf('=');
                if (sep >= 1 && float.TryParse(part.Substring(sep + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) && !float.IsNaN(value) && !float.IsInfinity(value) && (value >= 0f || value == -1f) && value <= 100f && part.Substring(0, sep).Trim().Equals(effect, StringComparison.OrdinalIgnoreCase))
                    result = value;
            }
            return result;
        }

        /// <summary>
        /// True when any entry with a non-blank name has the value exactly -1.
        /// </summary>
        static bool HasLegacyNativeChanceException(string raw) => (raw ?? string.Empty).Split(';').Any(part =>
        {
            int sep = part.IndexOf('=');
            return sep > 0 && !string.IsNullOrWhiteSpace(part.Substring(0, sep)) && float.TryParse(part.Substring(sep + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) && value == -1f;
        });

        /// <summary>
        /// Keeps blank-free parts without a usable "=", names that are not built-in rows (Other
        /// Effects counts as not built-in) and built-in entries when the map has a -1 entry and the
        /// row is not explicit. Keeps parts trimmed and joins them with "; ": "Immobilized=40;
        /// Foo=10" becomes "Foo=10".
        /// </summary>
        static string RemoveLegacyBuiltinEffectChances(string raw, Func<string, bool> hasExplicitRow = null) => string.Join("; ", (raw ?? string.Empty).Split(';').Where(part =>
        {
            int sep = part.IndexOf('=');
            if (sep < 1) return !string.IsNullOrWhiteSpace(part);
            string key = part.Substring(0, sep).Trim();
            var effect = EffectRowNames.FirstOrDefault(name => name != "Other Effects" && key.Equals(name, StringComparison.OrdinalIgnoreCase));
            return effect == null || HasLegacyNativeChanceException(raw) && hasExplicitRow?.Invoke(effect) != true;
        }).Select(part => part.Trim()));

        // Rewrites a profile's legacy four chance maps and effect multipliers
        // as per-effect row overrides, then drops the legacy keys.
        static void ExpandLegacyWeaponEffectOverrides(Dictionary<string, string> overrides)
        {
            // Keys are "section" + ConfigSyncPathSeparator + "entry". Every distinct section is handled
            // once.
            var sections = overrides.Keys.Select(path => path.Split(ConfigSyncPathSeparator)[0]).Distinct().ToArray();
            // Only sections ending in " - Effects" are rewritten; others pass through untouched.
            for (int sectionIndex = 0; sectionIndex < sections.Length; sectionIndex++)
            {
                var section = sections[sectionIndex];
                if (!section.EndsWith(" - Effects", StringComparison.OrdinalIgnoreCase)) continue;
                // The section's existing entries are keyed by entry name, ignoring case; if a name
                // repeats, the last value wins.
                var old = overrides.Where(kv => kv.Key.Split(ConfigSyncPathSeparator)[0].Equals(section, StringComparison.OrdinalIgnoreCase)).GroupBy(kv => kv.Key.Split(ConfigSyncPathSeparator)[1]).ToDictionary(group => group.Key, group => group.Last().Value, StringComparer.OrdinalIgnoreCase);
                // Writes a new entry under the normalized key, replacing any value already there.
                void SetOverride(string name, string text) => overrides[section + ConfigSyncPathSeparator + NormalizeCommandKey(name)] = text;
                for (int condition = 0; condition < 4; condition++)
                {
                    // Conditions without a legacy map produce no rows.
                    if (!old.TryGetValue(NormalizeCommandKey(LegacyEffectChanceKeys[condition]), out var raw)) continue;
                    var prefix = EffectConditionNames[condition] + " - ";
                    // The exact-name list keeps only the entries that do not become rows.
                    SetOverride(prefix + "Exact Effect Names - Chance Overrides", RemoveLegacyBuiltinEffectChances(raw, effect => old.ContainsKey(NormalizeCommandKey(prefix + effect + " - Chance Percent"))));
                    // Every effect row gets a Chance Percent: the legacy value when there is one
                    // and the map has no -1 entry, otherwise -1.
                    foreach (var effect in EffectRowNames)
                        SetOverride(prefix + effect + " - Chance Percent", (!HasLegacyNativeChanceException(raw) && ParseLegacyBuiltinEffectChance(raw, effect) is float value ? value : -1f).ToString(CultureInfo.InvariantCulture));
                }
                foreach (var effect in EffectRowNames)
                {
                    var prefix = "Unconditional - " + effect + " - ";
                    foreach (var property in new[] { "Chance", "Duration", "Damage" })
                    {
                        // Lightning has no duration row.
                        if (effect == "Lightning" && property == "Duration") continue;
                        // Old keys are matched in their normalized lowercase form, for example
                        // "effectdurationmultiplier" for Duration.
                        var oldKey = property == "Chance" ? "effectapplychancemultiplier" : "effect" + property.ToLowerInvariant() + "multiplier";
                        if (old.TryGetValue(oldKey, out var value))
                        {
                            // An explicit non-negative legacy unconditional chance forces the
                            // chance scale to "1", as in InheritLegacyEffectRows.
                            if (property == "Chance" && old.TryGetValue("unconditionaleffectchances", out var rawChances) && ParseLegacyBuiltinEffectChance(rawChances, effect) is float chance && chance >= 0f && !HasLegacyNativeChanceException(rawChances))
                                value = "1";
                            SetOverride(prefix + property + " Multiplier", value);
                        }
                    }
                }
                // The keys are copied into an array before the loop, because removing entries
                // while enumerating the dictionary would throw.
                foreach (var key in overrides.Keys.Where(key => key.Split(ConfigSyncPathSeparator)[0].Equals(section, StringComparison.OrdinalIgnoreCase)).ToArray())
                {
                    var entry = NormalizeCommandKey(key.Substring(section.Length + 1));
                    // Drops the four legacy maps, the three global multipliers and retired
                    // duration entries, keeping the new row keys.
                    if (LegacyEffectChanceKeys.Any(name => NormalizeCommandKey(name) == entry) || entry == "effectapplychancemultiplier" || entry == "effectdurationmultiplier" || entry == "effectdamagemultiplier" || IsRetiredWeaponEffectDurationEntry(section, entry)) overrides.Remove(key);
                }
            }
        }

        // Display order of an effect page's rows: the native chance map, then
        // its PvP twin, then the rows by condition, effect and property; a PvP
        // row sorts 10 below the row it twins. Unknown keys get 100.
        static int GetWeaponEffectRowDisplayOrder(string key)
        {
            // The native map sorts highest and its PvP twin just below it.
            if (key == "nativechancemap") return LockOnFlightSteps + 2;
            if (key == "pvpnativechancemap") return LockOnFlightSteps + 1;
            // A "pvp" prefix is stripped and the rest ranked recursively, so a twin lands 10 below
            // its row; an unknown remainder stays at 100.
            if (key.StartsWith("pvp", StringComparison.Ordinal) && key.Length > "pvp".Length)
            {
                var own = GetWeaponEffectRowDisplayOrder(key.Substring("pvp".Length));
                return own == 100 ? 100 : own - 10;
            }
            var condition = Array.FindIndex(EffectConditionNames, name => key.StartsWith(NormalizeCommandKey(name), StringComparison.Ordinal));
            if (condition < 0) return 100;
            // The first effect name contained in the key wins; a key naming no effect sorts after
            // every named effect.
            var effect = Array.FindIndex(EffectRowNames, name => key.Contains(NormalizeCommandKey(name)));
            if (effect < 0) effect = EffectRowNames.Length;
            // Anything not ending in a chance or duration suffix, such as damage or the exact-name
            // list, gets property 3.
            var property = key.EndsWith("chancepercent", StringComparison.Ordinal) ? 0 : key.EndsWith("chancemultiplier", StringComparison.Ordinal) ? 1 : key.EndsWith("durationmultiplier", StringComparison.Ordinal) ? 2 : 3;
            // For condition 1, effect 2 and a chance multiplier this gives LockOnFlightSteps -
            // 241, and its PvP twin LockOnFlightSteps - 251.
            return LockOnFlightSteps - condition * 200 - effect * 20 - property;
        }

        void BindWeaponEffectConfigs(WeaponCategory category, string section)
        {
            // Every effect page lives in its own " - Effects" section.
            section += " - Effects";
            var config = new WeaponEffectConfig { Section = section };
            // The config is registered before its rows are bound, and it replaces any earlier
            // config for this category.
            WeaponEffectConfigs[category] = config;
            BindWeaponEffectRows(category, section, config);
        }


        static void ResetWeaponEffectMultipliers()
        {
            foreach (var config in WeaponEffectConfigs.Values)
            {
                // Resets the global scales and every row's chance, duration and damage multipliers
                // to 1; chance percents, exact maps and PvP twins are left as they are.
                config.Chance.Value = config.Duration.Value = config.Damage.Value = 1f;
                foreach (var effect in config.Rows.Values)
                {
                    if (effect.Duration != null) effect.Duration.Value = 1f;
                    effect.Damage.Value = 1f;
                    foreach (var data in effect.Conditions)
                        data.Multiplier.Value = 1f;
                }
            }
        }

        /// <summary>
        /// NaN or infinity becomes 1 (no change), and everything else is clamped to 0..10: 12 gives
        /// 10 and -3 gives 0.
        /// </summary>
        static float NormalizeWeaponEffectMultiplier(float value) => float.IsNaN(value) || float.IsInfinity(value) ? 1f : Mathf.Clamp(value, 0f, 10f);

        /// <summary>
        /// Burning, poison, frost, harpooned and the lightning status are not special, and neither
        /// is null; any other status is.
        /// </summary>
        static bool IsSpecialWeaponStatus(StatusEffect effect)
        {
            if (effect == null) return false;
            if (effect is SE_Burning || effect is SE_Poison || effect is SE_Frost || effect is SE_Harpooned) return false;
            return !(effect.NameHash() == SEMan.s_statusEffectLightning);
        }

        static void CaptureWeaponEffectSource(Attack attack, Character character, ItemDrop.ItemData weapon)
        {
            // The stale entry is removed first, so every early return leaves no source for this
            // attack.
            WeaponEffectSources.Remove(attack);
            if (!UsesPlayerCombatRules(character) || weapon?.m_shared == null) return;
            var category = ClassifyWeaponForAttackContext(character, weapon, attack);
            // Only categories with config overwrite enabled and a bound effect page go further.
            if (!IsSdwConfigOverwriteEnabled(category) || !WeaponEffectConfigs.TryGetValue(category, out var config)) return;
            // Profile values are read inside the weapon's profile scope, which is disposed when
            // the block ends.
            using (EnterWeaponProfileConfigScope(weapon))
            {
                float chance = NormalizeWeaponEffectMultiplier(config.Chance.Value), duration = NormalizeWeaponEffectMultiplier(config.Duration.Value), damage = NormalizeWeaponEffectMultiplier(config.Damage.Value);
                var special = weapon.m_shared.m_attackStatusEffect;
                var specialName = IsSpecialWeaponStatus(special) ? special.name : null;
                var specialAlias = specialName == null ? string.Empty : GetWeaponStatusAlias(special);
                // The special rule is built from the weapon's native status chance.
                var specialRule = specialName == null ? null : GetWeaponEffectChanceRule(config, specialName, specialAlias, weapon.m_shared.m_attackStatusEffectChance);
                GetStrikeSpawn(attack, weapon, out var strikeProjectile, out var strikeChance);
                var spawnEffectName = strikeProjectile != null && IsChainAoeTemplate(strikeProjectile) ? strikeProjectile.name : null;
                var spawnAlias = spawnEffectName == null ? string.Empty : GetWeaponSpawnAlias(weapon, strikeProjectile);
                float specialMul = 1f, spawnMul = 1f; bool hasSdwPrimary = false, hasSdwSecondary = false;
                // Attack scales are read only when there is a special rule, a strike projectile or
                // an ammo type; otherwise they stay 1 and false.
                if (specialRule != null || strikeProjectile != null || !string.IsNullOrEmpty(weapon.m_shared.m_ammoType)) ReadAttackEffectChanceScales(character, attack, weapon, category, out specialMul, out spawnMul, out hasSdwPrimary, out hasSdwSecondary);
                float specialGooNative = strikeChance, spawnGooNative = strikeChance;
                if (spawnEffectName != null)
                {
                    if (hasSdwPrimary || hasSdwSecondary)
                    {
                        // With either SDW flag set, its native strike chance is replaced by the
                        // one-spawn chance of the primary attack.
                        float primaryOneSpawn = GetSdwPrimaryOneSpawnChance(attack, strikeChance);
                        if (hasSdwPrimary) specialGooNative = primaryOneSpawn;
                        if (hasSdwSecondary) spawnGooNative = primaryOneSpawn;
                    }
                    // The lightning chain may then replace the spawn native chance; this value
                    // goes only to the PvP capture below.
                    spawnGooNative = ReadLightningChainPvpNativeChance(weapon, spawnGooNative);
                }
                var spawnRule = spawnEffectName == null ? null : GetWeaponEffectChanceRule(config, spawnEffectName, spawnAlias, specialGooNative);
                specialRule = ScaleWeaponEffectChanceRule(specialRule, specialMul);
                spawnRule = ScaleWeaponEffectChanceRule(spawnRule, specialMul);
                chance *= specialMul;
                // Global status scales and the status-meter setting are applied after the attack
                // scale, for each rule by its alias's kind.
                specialRule = WithStatusMeter(ApplyGlobalStatusEffectScales(specialRule, StatusEffectKindOf(specialAlias), false), specialName, specialAlias);
                spawnRule = WithStatusMeter(ApplyGlobalStatusEffectScales(spawnRule, StatusEffectKindOf(spawnAlias), false), spawnEffectName, spawnAlias);
                ApplyGlobalOtherEffectScales(ref chance, ref duration, ref damage, false);
                // The PvP source is captured from the PvE values before duration and damage are
                // taken from the special rule.
                var pvpSource = CaptureWeaponEffectPvpSource(attack, weapon, category, config, specialRule, spawnRule, chance, duration, damage, specialMul, spawnMul, specialGooNative, spawnGooNative);
                duration = specialRule?.Duration ?? duration;
                damage = specialRule?.Damage ?? damage;
                // The chance counts as changed when a rule's base is not about equal to the native
                // chance it started from.
                bool changesChance = specialRule != null && !Mathf.Approximately(specialRule.Base, weapon.m_shared.m_attackStatusEffectChance) || spawnRule != null && !Mathf.Approximately(spawnRule.Base, strikeChance);
                bool changesLightning = spawnRule != null && (spawnRule.Duration != 1f || spawnRule.Damage != 1f);
                // With no change in chance, lightning, scales, overrides or PvP, no source is
                // stored and the attack keeps its native effects.
                if (!changesChance && !changesLightning && chance == 1f && duration == 1f && damage == 1f && (specialRule == null || !specialRule.Overrides) && (spawnRule == null || !spawnRule.Overrides) && pvpSource == null) return;
                // Quality is raised to at least 1.
                var source = new WeaponEffectSource(chance, duration, damage, strikeProjectile, false, specialRule, spawnRule, weapon.m_shared, special != null ? special.NameHash() : 0, GetItemPrefabId(weapon), Math.Max(1, weapon.m_quality), weapon.m_worldLevel, null);
                if (pvpSource != null) AttachWeaponEffectPvpSource(source, pvpSource, character, strikeChance);
                // Because of the Remove at the top, this Add never meets an existing key for this
                // attack.
                WeaponEffectSources.Add(attack, source);
            }
        }
    }
}
