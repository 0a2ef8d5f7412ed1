/*
 * Moves config values saved under compact keys onto spaced display keys, builds those display and
 * older title-cased key forms, binds the general and per-feature apply toggles, and checks that
 * every supported feature/weapon pair has its controls. MigrateCompactConfigValue reads an
 * orphaned value, converts it into the bound entry and records the outcome in the shared
 * _startupInheritedConfigValues and _startupConfigInheritanceFailures collections. PrettyConfigKey
 * and LegacyTitleConfigKey use the same word-splitting regexes but case the words differently, and
 * both cache per raw key. BindGeneralApplicationToggles clears the feature toggle tables before
 * rebinding them, and the sneak alias capture relies on the stealth toggles already being bound.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;

namespace ZendeTra
{
    public sealed partial class ZendeTraPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Copies a value stored under the compact key onto the entry bound under the pretty key,
        /// then removes that orphan so a later call cannot pick it up again. A success stores the
        /// entry's own serialized text in _startupInheritedConfigValues. An empty value or an
        /// exception drops any earlier record for the entry and adds a failure line instead.
        /// </summary>
        private void MigrateCompactConfigValue<T>(string section, string compactKey, string prettyKey, ConfigEntry<T> entry)
        {
            // Matching keys mean the stored name was never renamed, so there is nothing to
            // migrate.
            if (compactKey == prettyKey) return;
            try
            {
                IDictionary orphans = OrphanedConfigEntries();
                if (orphans == null) return;
                ConfigDefinition definition = new ConfigDefinition(section, compactKey);
                if (!orphans.Contains(definition)) return;

                // A null orphan value becomes a null string here and takes the empty-value branch
                // below.
                string serializedValue = orphans[definition]?.ToString();
                if (!string.IsNullOrWhiteSpace(serializedValue))
                {
                    // The raw text goes through CanonicalConfigValueText and is then parsed with
                    // TOML rules for the entry's own setting type, so a value that does not fit
                    // throws and lands in the catch.
                    entry.BoxedValue = TomlTypeConverter.ConvertToValue(
                        CanonicalConfigValueText(entry.SettingType, serializedValue),
                        entry.SettingType);
                    // Records the value as the entry now serializes it, not the raw orphan text.
                    _startupInheritedConfigValues[entry] = entry.GetSerializedValue();
                }
                else
                {
                    _startupInheritedConfigValues.Remove(entry);
                    _startupConfigInheritanceFailures.Add($"[{section}] {compactKey}: empty serialized value");
                }
                // The empty-value branch also reaches this line, so an empty orphan is still
                // removed and still reported as migrated.
                orphans.Remove(definition);
                Logger.LogInfo($"Migrated config entry [{section}] {compactKey} -> {prettyKey}.");
            }
            catch (Exception ex)
            {
                // An exception thrown before the orphan is removed leaves it in the orphan
                // collection.
                _startupInheritedConfigValues.Remove(entry);
                _startupConfigInheritanceFailures.Add($"[{section}] {compactKey}: {ex.Message}");
                Logger.LogWarning($"Could not migrate compact config entry [{section}] {compactKey}: {ex.Message}");
            }
        }

        /// <summary>
        /// Spaces a compact key into title-cased words and keeps each word's original casing. For
        /// example, "ApplyModSneakForPvp" becomes "Apply Mod Sneak For PvP".
        /// </summary>
        private static string LegacyTitleConfigKey(string key)
        {
            if (string.IsNullOrWhiteSpace(key)) return key;
            if (LegacyTitleConfigKeyCache.TryGetValue(key, out string cached)) return cached;

            string desired = key.Trim();
            // Puts a space at each letter/digit boundary, so "Stamina2H" becomes "Stamina 2 H".
            desired = Regex.Replace(desired, @"(?<=[A-Za-z])(?=\d)|(?<=\d)(?=[A-Za-z])", " ");
            desired = Regex.Replace(desired, @"(?<=[a-z])(?=[A-Z])", " ");
            // Splits a run of capitals before a capitalized word, so "GCOSettings" becomes "GCO
            // Settings".
            desired = Regex.Replace(desired, @"(?<=[A-Z])(?=[A-Z][a-z])", " ");
            desired = Regex.Replace(desired, @"\s+", " ");
            // These are substring replacements, so they also change the same letters inside longer
            // words.
            desired = desired.Replace("Pvp", "PvP").Replace("Pve", "PvE").Replace("Aoe", "AOE");

            LegacyTitleConfigKeyCache[key] = desired;
            return desired;
        }

        /// <summary>
        /// Gives the sentence-cased display form of a key. For example, "ApplyModSneakForPvp"
        /// becomes "Apply mod sneak for PvP", and "GCOSettings" becomes "GCO settings".
        /// </summary>
        private static string PrettyConfigKey(string key)
        {
            // Runs before the blank check and the cache lookup, so this key stays title-cased
            // instead of becoming "Cheat fest".
            if (key == "CheatFest" || key == "Cheat Fest") return "Cheat Fest";
            if (string.IsNullOrWhiteSpace(key)) return key;

            if (PrettyConfigKeyCache.TryGetValue(key, out string cached))
            {
                return cached;
            }

            string spaced = Regex.Replace(key.Trim(), @"(?<=[A-Za-z])(?=\d)|(?<=\d)(?=[A-Za-z])", " ");
            spaced = Regex.Replace(spaced, @"(?<=[a-z])(?=[A-Z])", " ");
            spaced = Regex.Replace(spaced, @"(?<=[A-Z])(?=[A-Z][a-z])", " ");
            spaced = Regex.Replace(spaced, @"\s+", " ");

            string[] words = spaced.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // Falls back to the untouched key if splitting leaves no words.
            if (words.Length == 0) return key;

            for (int i = 0; i < words.Length; i++)
            {
                words[i] = NormalizeConfigWord(words[i], i == 0);
            }

            string result = string.Join(" ", words);
            // The cache is keyed on the raw argument, so an untrimmed key gets its own cache
            // entry.
            PrettyConfigKeyCache[key] = result;
            return result;
        }

        /// <summary>
        /// Lowercases a word unless it is a known acronym or special term. In that case it returns
        /// the fixed casing from the table.
        /// </summary>
        private static string NormalizeConfigWord(string word, bool firstWord)
        {
            if (string.IsNullOrEmpty(word)) return word;

            string lower = word.ToLowerInvariant();
            string normalized;
            switch (lower)
            {
                case "pvp": normalized = "PvP"; break;
                case "pve": normalized = "PvE"; break;
                case "aoe": normalized = "AOE"; break;
                case "dps": normalized = "DPS"; break;
                case "zdo": normalized = "ZDO"; break;
                case "rpc": normalized = "RPC"; break;
                case "goo": normalized = "Goo"; break;
                case "goo's": normalized = "Goo's"; break;
                case "gco": normalized = "GCO"; break;
                case "ai": normalized = "AI"; break;
                case "id": normalized = "ID"; break;
                case "hp": normalized = "HP"; break;
                default: normalized = lower; break;
            }

            // Only a word that kept its plain lowercase form gets a capital first letter, so a
            // mapped term such as "PvP" keeps its casing even when it comes first. A leading digit
            // word is left unchanged.
            if (firstWord && normalized.Length > 0 && normalized == lower)
            {
                normalized = char.ToUpperInvariant(normalized[0]) + normalized.Substring(1);
            }
            return normalized;
        }


        private void BindGeneralApplicationToggles()
        {
            BroadcastConfigChanges = BindConfig("UI and Icons", "BroadcastConfigChanges", false, "If true, GCO sends chat/shout notifications for config changes, rulesets and page settings being set, and debug-mode toggle feedback. Recommended default is false to avoid chat spam. Console/log output is still available where relevant.");

            // Links the new UI entry to its older General-section names, both spaced and compact.
            InheritAdditionalGlobalConfigAliases(BroadcastConfigChanges, "General", "Broadcast Config Changes", "BroadcastConfigChanges");

            ApplyBetaResourceHudChanges = BindConfig("UI and Icons", "ApplyResourceHudChanges", false, "[Beta] Master switch for GCO's experimental health/stamina bar geometry and directional grey-band controls. Off leaves Valheim's HUD completely native. Recommended and vanilla defaults are off.");

            StaminaIncreaseGreyBand = BindConfig("UI and Icons", "StaminaIncreaseGreyBand", true, "[Beta] When the beta resource-HUD master switch is enabled, show Valheim's delayed grey stamina band while stamina is increasing. True preserves the native increase trail.");
            StaminaDecreaseGreyBand = BindConfig("UI and Icons", "StaminaDecreaseGreyBand", true, "[Beta] When the beta resource-HUD master switch is enabled, show Valheim's delayed grey stamina band while stamina is decreasing. True preserves the native decrease trail.");
            HealthIncreaseGreyBand = BindConfig("UI and Icons", "HealthIncreaseGreyBand", true, "[Beta] When the beta resource-HUD master switch is enabled, show Valheim's delayed grey health band while health is increasing. True preserves the native increase trail.");
            HealthDecreaseGreyBand = BindConfig("UI and Icons", "HealthDecreaseGreyBand", true, "[Beta] When the beta resource-HUD master switch is enabled, show Valheim's delayed grey health band while health is decreasing. True preserves the native decrease trail.");


            // Clears both toggle tables before binding, so a slot whose feature fails to bind
            // stays empty rather than holding an entry from an earlier bind.
            ValidateFeatureTableSizes();
            Array.Clear(FeatureGlobalToggleTable, 0, FeatureGlobalToggleTable.Length);
            Array.Clear(FeatureWeaponToggleTable, 0, FeatureWeaponToggleTable.Length);

            // Each call passes a section, a phrase for descriptions, a compact key stem, the
            // feature, and the weapon categories it covers. Staggering has its own binder.
            BindFeatureApplicationToggles("Damage", "damage", "Damage", ModFeature.Damage, AllFeatureWeaponCategories, true);
            BindStaggeringApplicationToggles();
            BindFeatureApplicationToggles("Hyperarmor", "hyperarmor", "Hyperarmor", ModFeature.HyperArmor,
                MeleeCombatFeatureWeaponCategories, true);
            BindFeatureApplicationToggles("Counter Damage", "counter damage", "CounterDamage", ModFeature.CounterDamage,
                MeleeCombatFeatureWeaponCategories, true);
            BindFeatureApplicationToggles("Hit-Stop / Hitlag", "hit-stop", "HitStop", ModFeature.HitStop,
                MeleeCombatFeatureWeaponCategories, true);
            BindFeatureApplicationToggles("Attack movement and lunge", "attack movement and lunge", "AttackMovementAndLunge",
                ModFeature.AttackMovement, MeleeCombatFeatureWeaponCategories, true);
            BindFeatureApplicationToggles("Animation", "attack/recovery animation-speed", "AnimationOptions",
                ModFeature.Animation, MeleeCombatFeatureWeaponCategories, true);
            BindFeatureApplicationToggles("Attack rotation", "attack rotation", "AttackRotation",
                ModFeature.AttackRotation, MeleeCombatFeatureWeaponCategories, true);
            BindFeatureApplicationToggles("Hit Ray", "hit ray", "HitRay", ModFeature.HitRay, HitRayFeatureWeaponCategories, true);
            BindFeatureApplicationToggles("Stealth", "sneak/stealth", "Sneak", ModFeature.StealthAttributes,
                StealthAttributeWeaponCategories, true);
            // Has to follow the Stealth binding just above, because it looks up the stealth
            // toggles that call creates.
            CaptureLegacySneakFeatureToggleValues();
            BindFeatureApplicationToggles("Multi target penalty", "multi-target damage penalty",
                "MultiTargetPenalty", ModFeature.MultiTargetPenalty, HitRayFeatureWeaponCategories, true);
            BindFeatureApplicationToggles("PvP Damage", "PvP damage", "Pvp", ModFeature.Pvp, AllFeatureWeaponCategories, true);
            BindFeatureApplicationToggles("Resources", "resource tuning", "Resources", ModFeature.Resources,
                AllFeatureWeaponCategories, true);
            BindFeatureApplicationToggles("Blocking and Parry", "blocking and parry", "BlockingAndParry",
                ModFeature.Blocking, AllFeatureWeaponCategories, true);
        }

        /// <summary>
        /// Links the stealth toggles to the older "Sneak" section keys. The global toggle is linked
        /// to one key, and each weapon toggle to its compact, pretty and older title-cased forms.
        /// </summary>
        private void CaptureLegacySneakFeatureToggleValues()
        {
            if (TryGetFeatureGlobalToggle(ModFeature.StealthAttributes, out ConfigEntry<bool> legacy))
            {
                InheritAdditionalGlobalConfigAliases(legacy, "Sneak", "Apply Mod Sneak", "ApplyModSneak");
            }

            // Distinct keeps a category listed twice from being linked twice.
            foreach (WeaponCategory category in StealthAttributeWeaponCategories.Distinct())
            {
                if (!TryGetFeatureWeaponToggle(ModFeature.StealthAttributes, category, out ConfigEntry<bool> entry))
                {
                    continue;
                }
                // First throws if a stealth category has no row in FeatureToggleWeapons.
                var feature = FeatureToggleWeapons.First(f => f.Item1 == category);
                // For an Item3 of "Swords", this gives "ApplyModSneakForSwords", with the aliases
                // "Apply mod sneak for swords" and "Apply Mod Sneak For Swords".
                string key = $"ApplyModSneakFor{feature.Item3}";
                InheritAdditionalGlobalConfigAliases(entry, "Sneak", PrettyConfigKey(key), key, LegacyTitleConfigKey(key));
            }
        }

        /// <summary>
        /// Checks each supported feature/category pair for three things: an apply control, reset
        /// targets, and a weapon-feature scoped reset action with the same category and feature. It
        /// logs one error listing every gap rather than throwing.
        /// </summary>
        private static void AuditFeatureToggleCoverage()
        {
            var missing = new List<string>();
            foreach (WeaponFeatureDefinition feature in WeaponFeatureDefinitions)
            {
                foreach ((WeaponCategory category, _, _) in FeatureToggleWeapons)
                {
                    if (!SupportsWeaponFeature(category, feature.Feature)) continue;
                    (ModFeature Feature, WeaponCategory Category) key = (feature.Feature, category);
                    bool hasApplyControl = WeaponFeatureControls.ContainsKey(key);
                    bool hasResetTargets = WeaponFeatureResetTargets.ContainsKey(key);
                    bool hasMatchingResetScope = ScopedVanillaResetActions.Values.Any(scope =>
                        scope.Kind == ScopedVanillaResetKind.WeaponFeature
                        && scope.Category == category
                        && scope.Feature == feature.Feature);
                    if (!hasApplyControl || !hasResetTargets || !hasMatchingResetScope)
                    {
                        missing.Add($"{feature.Feature} / {category}");
                    }
                }
            }

            // An empty list means every pair passed all three checks.
            if (missing.Count == 0)
            {
                Log.LogInfo(
                    "GCO feature-control audit passed: every applicable weapon/category has an Apply gate and scoped reset.");
            }
            else
            {
                Log.LogError(
                    "GCO feature-control audit failed: " + string.Join("; ", missing));
            }
        }
    }
}
