/*
 * Builds the text of a per-prefab weapon profile in YAML, in a compact form and a full form. Both
 * write a header of comments and identity keys, then a gco: block of the plugin's config entries
 * grouped by section, then a native: block read by reflection from the item's shared data and its
 * primary and secondary Attack, then damage-type examples and a chains: block. Every editable
 * value is written as null, and the current value sits after # in a comment, so an unedited file
 * inherits everything. The compact form filters entries and fields to what fits the category and
 * the attack; the full form lists everything and labels what does not apply.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace ZendeTra
{
    public sealed partial class ZendeTraPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Compact builder. The first line depends on ignoreWeapon: when true it writes the ignore
        /// flag as true, followed by a comment line listing the categories a user can pick. The
        /// rest of the header is the same in both cases. For example, with overrideCategory false
        /// and category Bow, the category line reads "categoryOverride: null # auto-detected: Bow".
        /// </summary>
        private static string BuildCompactGeneratedWeaponProfileYaml(GameObject prefab, ItemDrop.ItemData item, WeaponCategory category, bool overrideCategory, bool ignoreWeapon = false)
        {
            StringBuilder sb = new StringBuilder();
            if (ignoreWeapon)
            {
                sb.AppendLine("Let GCO ignore this weapon: true # GCO could not categorize this modded weapon, so it leaves it unchanged. Set categoryOverride below, then set this to false.");
                // The category list is every YamlWeaponCategory name except "AutoDetect", joined
                // with ", ", so it stays in step with the enum.
                sb.AppendLine("# Categories: " + string.Join(", ", Enum.GetNames(typeof(YamlWeaponCategory)).Where(name => name != "AutoDetect").ToArray()));
            }
            else
            {
                sb.AppendLine("Let GCO ignore this weapon: false # true disables ALL GCO weapon changes; requires enabled: true and Use YAML Configs.");
            }
            // The context carries the chosen category as CategoryOverride even when
            // overrideCategory is false, so applicability checks see the same category that the
            // header reports.
            WeaponProfileDefinition generatedProfileContext = new WeaponProfileDefinition { PrefabName = prefab.name, CategoryOverride = category };
            sb.AppendLine("# Goo's Combat Overhaul - compact exact-prefab Weapon Profile");
            sb.AppendLine("# null = inherit/no override. 0, false, and empty strings are intentional values.");
            sb.AppendLine("# Edit the value BEFORE #. Text after # is a comment and has no gameplay effect.");
            sb.AppendLine("# Example: change m_attackStamina: null # resolved: 10 to m_attackStamina: 5");
            sb.AppendLine("# Precedence: explicit prefab value -> existing GCO config/category value -> native prefab value.");
            sb.AppendLine("# Schema 5: Effect Apply Chance, Duration and Damage values remain multipliers; running/jump attack-rotation factors replace ordinary weapon-role rotation while Global Attack Rotation still stacks. native.* fields remain absolute native overrides.");
            sb.AppendLine("# SDW axe Secondary ray uses native.primary geometry and P1 ray settings; its Running angle follows the selected ordinary slot. Edit those source settings to change the inherited ray.");
            sb.AppendLine("# Only fields GCO knows are useful, or detects as potentially useful on this prefab, are emitted.");
            sb.AppendLine("# For an exhaustive diagnostic dump use: gco_yaml_generate " + prefab.name + " full");
            // The literal 5 matches the "Schema 5" notes written just above it.
            sb.AppendLine("schemaVersion: " + 5.ToString(CultureInfo.InvariantCulture));
            sb.AppendLine("prefab: " + QuoteYaml(prefab.name));
            sb.AppendLine("enabled: true");
            // overrideCategory only decides whether the key holds the category or null; the
            // trailing comment always names the category and says whether it was manual or
            // auto-detected.
            sb.AppendLine("categoryOverride: " + (overrideCategory ? category.ToString() : "null") + " # " + (overrideCategory ? "manual category: " : "auto-detected: ") + category.ToString());
            sb.AppendLine();
            sb.AppendLine("gco:");
            int emittedGcoEntries = 0;
            // Distinct drops an entry that is stored under several dictionary keys. Entries are
            // sorted by section and then by key, ignoring case, before grouping. GroupBy keeps
            // first-appearance order, so groups and the entries inside them come out already
            // sorted. A null section is grouped under the empty string.
            foreach (IGrouping<string, ConfigEntryBase> group in GcoConfigSyncEntries.Values.Distinct()
                .OrderBy(e => e.Definition.Section, StringComparer.OrdinalIgnoreCase)
                .ThenBy(e => e.Definition.Key, StringComparer.OrdinalIgnoreCase)
                .GroupBy(e => e.Definition.Section ?? string.Empty))
            {
                // An entry must pass both the general applicability test and the compact
                // usefulness test. A section left with no entries is skipped, so no empty heading
                // is written.
                var applicable = group.Where(entry => IsWeaponProfileGcoEntryApplicable(generatedProfileContext, entry) && IsCompactWeaponProfileGcoEntryUseful(category, item, entry)).ToList();
                if (applicable.Count == 0)
                {
                    continue;
                }
                emittedGcoEntries += applicable.Count;
                sb.AppendLine("  " + QuoteYamlKey(group.Key) + ":");
                foreach (ConfigEntryBase entry in applicable)
                {
                    // Line breaks become spaces so a multi-line value stays inside the one-line
                    // comment instead of spilling into YAML content.
                    string value = GetRawLocalSerializedValue(entry).Replace("\r", " ").Replace("\n", " ");
                    // Produces lines such as `    "Some Key": null # resolved: 10`, indented four
                    // spaces under the two-space section heading.
                    sb.Append("    ").Append(QuoteYamlKey(entry.Definition.Key ?? string.Empty)).Append(": null # resolved: ").AppendLine(value);
                }
            }
            // A comment line explains an empty gco: block, so an empty block reads as intended
            // rather than broken.
            if (emittedGcoEntries == 0)
            {
                sb.AppendLine("  # no category-specific GCO overrides were detected for this prefab");
            }
            sb.AppendLine();
            sb.AppendLine("native:");
            // Compact native output: shared fields come from a fixed list, while each attack gets
            // core fields plus groups chosen by what that attack uses.
            AppendCompactNativeSharedSchema(sb, item.m_shared, 2);
            AppendCompactNativeAttackSchema(sb, "primary", item.m_shared.m_attack, 2);
            AppendCompactNativeAttackSchema(sb, "secondary", item.m_shared.m_secondaryAttack, 2);
            sb.AppendLine();
            AppendPhysicalDamageTypeExample(sb);
            AppendElementalDamageTypeExample(sb, item);
            // In compact form the chains are skeletons with steps: null; worked step maps appear
            // only as commented examples.
            AppendCompactChainSkeletons(sb, prefab.name, item.m_shared.m_attack, item.m_shared.m_secondaryAttack);
            return sb.ToString();

        }

        /// <summary>
        /// The checks run in order. A horizontal section is always rejected, even if it would match
        /// a category. Category sections are accepted. "Throwables" is accepted only when either
        /// attack is throwable. Every other section, including an empty one, is rejected, so the
        /// compact form drops core entries that the full form keeps.
        /// </summary>
        private static bool IsCompactWeaponProfileGcoEntryUseful(WeaponCategory category, ItemDrop.ItemData item, ConfigEntryBase entry)
        {
            string section = entry.Definition.Section ?? string.Empty;
            if (IsHorizontalWeaponProfileGcoSection(section))
            {
                return false;
            }

            if (IsCategorySpecificProfileSection(category, section))
            {
                return true;
            }

            if (section.Equals("Throwables", StringComparison.OrdinalIgnoreCase))
            {
                Attack primary = item.m_shared.m_attack;
                Attack secondary = item.m_shared.m_secondaryAttack;
                // The item is also passed, so IsThrowableAttack can use more than the Attack
                // itself. A null secondary is handed on as is.
                return IsThrowableAttack(primary, item) || IsThrowableAttack(secondary, item);
            }

            return false;
        }

        /// <summary>
        /// Matching uses StartsWith, ignoring case, so subsections such as "Spears - something"
        /// also count. An empty or null section never matches.
        /// </summary>
        private static bool IsCategorySpecificProfileSection(WeaponCategory category, string section)
        {
            if (string.IsNullOrEmpty(section))
            {
                return false;
            }

            switch (category)
            {
                case WeaponCategory.TwoHandedSword: return section.StartsWith("Two-Handed Swords", StringComparison.OrdinalIgnoreCase);
                case WeaponCategory.TwoHandedAxe: return section.StartsWith("Two-Handed Axes", StringComparison.OrdinalIgnoreCase);
                // Sledge and SledgeAlt accept both section families, so either category sees the
                // standard and the alt-moveset settings.
                case WeaponCategory.Sledge: return section.StartsWith("Sledges", StringComparison.OrdinalIgnoreCase) || section.StartsWith("Sledge - Alt Moveset", StringComparison.OrdinalIgnoreCase);
                case WeaponCategory.SledgeAlt: return section.StartsWith("Sledge - Alt Moveset", StringComparison.OrdinalIgnoreCase) || section.StartsWith("Sledges", StringComparison.OrdinalIgnoreCase);
                case WeaponCategory.Pickaxe: return section.StartsWith("Pickaxes", StringComparison.OrdinalIgnoreCase);
                case WeaponCategory.DualAxes: return section.StartsWith("Dual Axes", StringComparison.OrdinalIgnoreCase);
                // "Dual Axes" and the "Dual Wielding - ..." families are separate prefixes, so
                // DualAxes does not pick up the dual-wield sections.
                case WeaponCategory.DualWieldAxes: return section.StartsWith("Dual Wielding - Axes", StringComparison.OrdinalIgnoreCase);
                case WeaponCategory.DualWieldSwords: return section.StartsWith("Dual Wielding - Swords", StringComparison.OrdinalIgnoreCase);
                case WeaponCategory.DualWieldDaggers: return section.StartsWith("Dual Wielding - Daggers", StringComparison.OrdinalIgnoreCase);
                case WeaponCategory.DualWieldClubs: return section.StartsWith("Dual Wielding - Clubs", StringComparison.OrdinalIgnoreCase);
                case WeaponCategory.Atgeir: return section.StartsWith("Atgeirs", StringComparison.OrdinalIgnoreCase);
                case WeaponCategory.OneHandedSword: return section.StartsWith("One-Handed Swords", StringComparison.OrdinalIgnoreCase);
                case WeaponCategory.OneHandedAxe: return section.StartsWith("One-Handed Axes", StringComparison.OrdinalIgnoreCase);
                case WeaponCategory.Club: return section.StartsWith("Clubs and Maces", StringComparison.OrdinalIgnoreCase);
                case WeaponCategory.Knife: return section.StartsWith("Knives", StringComparison.OrdinalIgnoreCase);
                case WeaponCategory.DualKnives: return section.StartsWith("Dual Knives", StringComparison.OrdinalIgnoreCase);
                case WeaponCategory.Spear:
                // Spear and SpearAlt share one rule: the "Spears" prefix or the SpearAlt section
                // constant.
                case WeaponCategory.SpearAlt: return section.StartsWith("Spears", StringComparison.OrdinalIgnoreCase) || section.StartsWith(SpearAltSection, StringComparison.OrdinalIgnoreCase);
                case WeaponCategory.Bow: return section.StartsWith("Bows", StringComparison.OrdinalIgnoreCase);
                case WeaponCategory.Crossbow: return section.StartsWith("Crossbows", StringComparison.OrdinalIgnoreCase);
                case WeaponCategory.GrapplingHook: return section.StartsWith("Grappling Hook", StringComparison.OrdinalIgnoreCase);
                case WeaponCategory.Magic: return section.StartsWith("Magic", StringComparison.OrdinalIgnoreCase);
                case WeaponCategory.Unarmed: return section.StartsWith("Unarmed", StringComparison.OrdinalIgnoreCase);
                // Any category not listed above, including ones added to the enum later, maps to
                // sections starting with "Other".
                default: return section.StartsWith("Other", StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Shared data is written through the same field selector as the attacks, using the fixed
        /// CompactSharedNativeFields list.
        /// </summary>
        private static void AppendCompactNativeSharedSchema(StringBuilder sb, object shared, int indent)
        {
            AppendSelectedNativeFields(sb, "shared", shared, indent, CompactSharedNativeFields);
        }

        /// <summary>
        /// A null attack becomes a single "label: null" line with a hint, and no fields are
        /// written. Otherwise the core fields come first and optional groups are added. For
        /// example, a bow with m_bowDraw true and a projectile prefab gets the core, projectile and
        /// reload/draw fields.
        /// </summary>
        private static void AppendCompactNativeAttackSchema(StringBuilder sb, string label, Attack attack, int indent)
        {
            string pad = new string(' ', indent);
            if (attack == null)
            {
                sb.AppendLine(pad + label + ": null # native attack object is absent; use a custom chain template to add one");
                return;
            }

            List<string> selectedFields = new List<string>(CompactAttackCoreFields);
            // Projectile fields are included when a projectile prefab is set or when the count or
            // burst count is above one, so a multi-shot attack with no prefab still shows them.
            bool usesProjectiles = attack.m_attackProjectile != null || attack.m_projectiles > 1 || attack.m_projectileBursts > 1;
            bool usesSpawnEvents = attack.m_spawnOnTrigger != null || attack.m_spawnOnHit != null;
            bool usesReloadOrDraw = attack.m_requiresReload || attack.m_bowDraw || !string.IsNullOrWhiteSpace(attack.m_reloadAnimation) || !string.IsNullOrWhiteSpace(attack.m_drawAnimationState);
            if (usesProjectiles)
            {
                selectedFields.AddRange(CompactAttackProjectileFields);
            }
            if (usesSpawnEvents)
            {
                selectedFields.AddRange(CompactAttackSpawnFields);
            }
            if (usesReloadOrDraw)
            {
                selectedFields.AddRange(CompactAttackReloadDrawFields);
            }

            // Field names that appear in more than one group are removed later by the Distinct in
            // AppendSelectedNativeFields, so appending groups freely is harmless.
            AppendSelectedNativeFields(sb, label, attack, indent, selectedFields);
        }

        /// <summary>
        /// Fields are written in list order, not sorted. Each name is looked up as a public
        /// instance field, and GetField without IgnoreCase matches case exactly. Names the type
        /// lacks are skipped silently, so the lists can name fields that only some types have.
        /// Distinct ignores case and keeps the first spelling.
        /// </summary>
        private static void AppendSelectedNativeFields(StringBuilder sb, string label, object target, int indent, IEnumerable<string> fieldNames)
        {
            string pad = new string(' ', indent);
            string innerPad = pad + "  ";
            sb.AppendLine(pad + label + ":");
            Type type = target.GetType();
            foreach (string name in fieldNames.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                FieldInfo field = type.GetField(name, BindingFlags.Instance | BindingFlags.Public);
                if (field == null)
                {
                    continue;
                }
                // A DamageTypes field becomes a nested block with one line per float field, sorted
                // by name and indented two more spaces. If reading fails, the value stays null and
                // is written as "null".
                if (field.FieldType == typeof(HitData.DamageTypes))
                {
                    sb.AppendLine(innerPad + field.Name + ":");
                    object htd = null;
                    try { htd = field.GetValue(target); } catch { }
                    foreach (FieldInfo dmg in typeof(HitData.DamageTypes).GetFields(BindingFlags.Instance | BindingFlags.Public).Where(f => f.FieldType == typeof(float)).OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase))
                    {
                        object value = null;
                        if (htd != null) { try { value = dmg.GetValue(htd); } catch { } }
                        sb.Append(innerPad).Append("  ").Append(dmg.Name).Append(": null # resolved: ").AppendLine(FormatNativeProfileValue(value));
                    }
                    continue;
                }
                // Unsupported field types are left out of compact output. The full form prints
                // them with a marker instead.
                if (!IsSupportedNativeProfileFieldType(field.FieldType))
                {
                    continue;
                }
                object currentValue = null;
                try { currentValue = field.GetValue(target); } catch { }
                sb.Append(innerPad).Append(field.Name).Append(": null # resolved: ").AppendLine(FormatNativeProfileValue(currentValue));
            }
        }

        /// <summary>
        /// Computes the primary chain level count for the comment. If the primary is null it is 0.
        /// Otherwise it is m_attackChainLevels raised to at least 1: a stored 0 gives 1, and 3
        /// gives 3.
        /// </summary>
        private static void AppendCompactChainSkeletons(StringBuilder sb, string prefabName, Attack primary, Attack secondary)
        {
            int nativePrimaryChainLevels = primary != null ? Math.Max(1, primary.m_attackChainLevels) : 0;
            sb.AppendLine("chains:");
            sb.AppendLine("  primary:");
            // Both chains start disabled, so the skeleton changes nothing until a user enables it
            // and writes steps.
            sb.AppendLine("    enabled: false");
            sb.AppendLine("    resetSeconds: 0.8");
            sb.AppendLine("    steps: null # native primary chain levels: " + nativePrimaryChainLevels.ToString(CultureInfo.InvariantCulture));
            // The example step map is commented out, so it stays inert and only shows the expected
            // field names and nesting.
            sb.AppendLine("    # Example extra/replacement step map (replace the steps: null line):");
            sb.AppendLine("    # steps:");
            sb.AppendLine("    #   step1:");
            sb.AppendLine("    #     templatePrefab: " + QuoteYaml(prefabName));
            sb.AppendLine("    #     templateAttack: Primary");
            sb.AppendLine("    #     templateChainStep: 0");
            sb.AppendLine("    #     native:");
            sb.AppendLine("    #     gco:");
            sb.AppendLine("  secondary:");
            sb.AppendLine("    enabled: false");
            sb.AppendLine("    resetSeconds: 0.8");
            // For the secondary, the comment only reports whether a native secondary attack
            // exists; no level count is read.
            sb.AppendLine("    steps: null # native secondary present: " + (secondary != null ? "true" : "false"));
            sb.AppendLine("    # For Secondary2/3, replace steps: null with step1/step2/step3 blocks using the same fields shown above.");
        }

        /// <summary>
        /// Full builder. It always writes the ignore flag as false and has no ignoreWeapon option.
        /// It lists every config entry and every public native field, and labels those that do not
        /// apply. The chains come with filled step maps instead of skeletons.
        /// </summary>
        private static string BuildFullGeneratedWeaponProfileYaml(GameObject prefab, ItemDrop.ItemData item, WeaponCategory category, bool overrideCategory)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Let GCO ignore this weapon: false # true disables ALL GCO weapon changes; requires enabled: true and Use YAML Configs.");
            sb.AppendLine("# Goo's Combat Overhaul - exact-prefab Weapon Profile");
            sb.AppendLine("# null = inherit/no override. 0, false, and empty strings are intentional values.");
            sb.AppendLine("# Edit the value BEFORE #. Text after # is a comment and has no gameplay effect.");
            sb.AppendLine("# Example: change m_attackStamina: null # resolved: 10 to m_attackStamina: 5");
            sb.AppendLine("# Precedence: explicit prefab value -> existing GCO config/category value -> native prefab value.");
            sb.AppendLine("# Schema 5: Effect Apply Chance, Duration and Damage values remain multipliers; running/jump attack-rotation factors replace ordinary weapon-role rotation while Global Attack Rotation still stacks. native.* fields remain absolute native overrides.");
            sb.AppendLine("# SDW axe Secondary ray uses native.primary geometry and P1 ray settings; its Running angle follows the selected ordinary slot. Edit those source settings to change the inherited ray.");
            // Only the full form carries the save-and-reload instruction line.
            sb.AppendLine("# Save the file, then return to the game (GCO reloads changed files when it regains focus) or use gco_yaml_reload.");
            sb.AppendLine("schemaVersion: " + 5.ToString(CultureInfo.InvariantCulture));
            sb.AppendLine("prefab: " + QuoteYaml(prefab.name));
            sb.AppendLine("enabled: true");
            sb.AppendLine("categoryOverride: " + (overrideCategory ? category.ToString() : "null") + " # " + (overrideCategory ? "manual category: " : "auto-detected: ") + category.ToString());
            sb.AppendLine();
            sb.AppendLine("gco:");
            WeaponProfileDefinition context = new WeaponProfileDefinition { PrefabName = prefab.name, CategoryOverride = category };
            foreach (IGrouping<string, ConfigEntryBase> group in GcoConfigSyncEntries.Values.Distinct()
                .OrderBy(e => e.Definition.Section, StringComparer.OrdinalIgnoreCase)
                .ThenBy(e => e.Definition.Key, StringComparer.OrdinalIgnoreCase)
                .GroupBy(e => e.Definition.Section ?? string.Empty))
            {
                // Every section heading is written without filtering. Entries that are not
                // applicable still appear, but with "not applicable to this prefab; current:" in
                // place of "resolved:".
                sb.AppendLine("  " + QuoteYamlKey(group.Key) + ":");
                foreach (ConfigEntryBase entry in group)
                {
                    bool applicable = IsWeaponProfileGcoEntryApplicable(context, entry);
                    string value = GetRawLocalSerializedValue(entry).Replace("\r", " ").Replace("\n", " ");
                    sb.Append("    ").Append(QuoteYamlKey(entry.Definition.Key ?? string.Empty)).Append(": null # ");
                    sb.Append(applicable ? "resolved: " : "not applicable to this prefab; current: ").AppendLine(value);
                }
            }

            sb.AppendLine();
            sb.AppendLine("native:");
            AppendNativeObjectSchema(sb, "shared", item.m_shared, 2);
            AppendNativeObjectSchema(sb, "primary", item.m_shared.m_attack, 2);
            AppendNativeObjectSchema(sb, "secondary", item.m_shared.m_secondaryAttack, 2);
            sb.AppendLine();
            AppendPhysicalDamageTypeExample(sb);
            AppendElementalDamageTypeExample(sb, item);
            sb.AppendLine("chains:");
            AppendGeneratedPrimaryChain(sb, prefab.name, item.m_shared.m_attack);
            AppendGeneratedSecondaryChain(sb, prefab.name, item.m_shared.m_secondaryAttack);
            return sb.ToString();
        }

        /// <summary>
        /// Returns true when the section name matches one of the listed names exactly, ignoring
        /// case. A section with extra text, such as "Damage - X", is not treated as horizontal.
        /// </summary>
        private static bool IsHorizontalWeaponProfileGcoSection(string section)
        {
            if (string.IsNullOrWhiteSpace(section))
            {
                return false; // Keep unknown/core configs visible; filtering them would hide useful overrides.
            }

            // These are GCO-owned compatibility systems. They may apply to several weapon roles/items,
            // so a category heading is not a reliable ownership test.
            return section.Equals("Damage", StringComparison.OrdinalIgnoreCase)
                || section.Equals("PvP Damage", StringComparison.OrdinalIgnoreCase)
                || section.Equals("Staggering", StringComparison.OrdinalIgnoreCase)
                || section.Equals("Execution", StringComparison.OrdinalIgnoreCase)
                || section.Equals("Counter Damage", StringComparison.OrdinalIgnoreCase)
                || section.Equals("Sneak", StringComparison.OrdinalIgnoreCase)
                || section.Equals("Backstab", StringComparison.OrdinalIgnoreCase)
                || section.Equals("Flanking", StringComparison.OrdinalIgnoreCase)
                || section.Equals("Stealth", StringComparison.OrdinalIgnoreCase)
                || section.Equals("Hyperarmor", StringComparison.OrdinalIgnoreCase)
                || section.Equals("Hit-Stop / Hitlag", StringComparison.OrdinalIgnoreCase)
                || section.Equals("Knockback", StringComparison.OrdinalIgnoreCase)
                || section.Equals("Blocking and Parry", StringComparison.OrdinalIgnoreCase)
                || section.Equals("Attack movement and lunge", StringComparison.OrdinalIgnoreCase)
                || section.Equals("Attack rotation", StringComparison.OrdinalIgnoreCase)
                || section.Equals("Animation", StringComparison.OrdinalIgnoreCase)
                || section.Equals("Hit Ray", StringComparison.OrdinalIgnoreCase)
                || section.Equals("Multi target penalty", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Writes every public instance field, sorted by name, so the output follows the type's own
        /// layout. When the target is null, the Attack type is used for the field list, so an
        /// absent attack slot still lists all its field names, each marked not applicable.
        /// </summary>
        private static void AppendNativeObjectSchema(StringBuilder sb, string label, object target, int indent)
        {
            string pad = new string(' ', indent);
            sb.AppendLine(pad + label + ":");
            string innerPad = pad + "  ";
            // A null shared object would also fall back to the Attack field list.
            Type type = target?.GetType() ?? typeof(Attack);
            foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public).OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase))
            {
                // Nested chain objects are represented by chains.<attack>.steps, not unbounded native recursion.
                if (field.Name == "m_attack" || field.Name == "m_secondaryAttack")
                {
                    continue;
                }

                // Fields for which IsNativeStatusEffectChanceField returns true on this type are
                // left out of the full dump.
                if (IsNativeStatusEffectChanceField(type, field.Name))
                {
                    continue;
                }

                if (field.FieldType == typeof(HitData.DamageTypes))
                {
                    sb.AppendLine(innerPad + field.Name + ":");
                    object htd = null;
                    if (target != null)
                    {
                        try { htd = field.GetValue(target); } catch { }
                    }
                    foreach (FieldInfo dmg in typeof(HitData.DamageTypes).GetFields(BindingFlags.Instance | BindingFlags.Public).Where(f => f.FieldType == typeof(float)).OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase))
                    {
                        object dmgValue = null;
                        if (htd != null) { try { dmgValue = dmg.GetValue(htd); } catch { } }
                        sb.Append(innerPad).Append("  ").Append(dmg.Name).Append(": null # ");
                        // A nested damage value says "not applicable" only when the parent object
                        // is absent. A failed read under a present parent prints "resolved: null".
                        sb.AppendLine(target != null ? "resolved: " + FormatNativeProfileValue(dmgValue) : "not applicable: native object is absent");
                    }
                    continue;
                }

                object currentValue = null;
                if (target != null)
                {
                    try { currentValue = field.GetValue(target); } catch { }
                }
                // Unsupported types are still listed here, unlike in compact form, with the type
                // name and current value shown for diagnostics.
                bool supported = IsSupportedNativeProfileFieldType(field.FieldType);
                sb.Append(innerPad).Append(field.Name).Append(": null # ");
                if (target == null)
                {
                    sb.AppendLine("not applicable: native object is absent");
                }
                else
                {
                    sb.Append(supported ? "resolved: " : "unsupported complex type " + field.FieldType.Name + "; current: ");
                    sb.AppendLine(FormatNativeProfileValue(currentValue));
                }
            }
        }

        /// <summary>
        /// These are the types that can be written as plain scalars, plus Vector3 written as a list
        /// and GameObject written as a prefab name. Any enum type is accepted.
        /// </summary>
        private static bool IsSupportedNativeProfileFieldType(Type type)
        {
            return type == typeof(string) || type == typeof(bool) || type == typeof(int) || type == typeof(float)
                || type == typeof(Vector3) || type.IsEnum || type == typeof(GameObject);
        }

        /// <summary>
        /// Formats a value for the comment text. Null becomes "null". A float uses up to six
        /// decimals, invariant culture, with no trailing zeros: 10f gives "10", 1.5f gives "1.5"
        /// and 0.1234567f gives "0.123457". A Vector3 becomes a bracketed list such as "[1,0,2.5]".
        /// </summary>
        private static string FormatNativeProfileValue(object value)
        {
            if (value == null)
            {
                return "null";
            }
            if (value is float)
            {
                return ((float)value).ToString("0.######", CultureInfo.InvariantCulture);
            }
            if (value is Vector3)
            {
                Vector3 v = (Vector3)value;
                return "[" + v.x.ToString("0.######", CultureInfo.InvariantCulture) + "," + v.y.ToString("0.######", CultureInfo.InvariantCulture) + "," + v.z.ToString("0.######", CultureInfo.InvariantCulture) + "]";
            }
            // The as cast uses plain reference comparison. The following != null uses Unity's
            // overloaded equality operator, under which a destroyed object counts as null.
            GameObject go = value as GameObject;
            if (go != null)
            {
                // Prefab references must be written as an exact prefab name. Do not use Unity's
                // Object.ToString(), which appends " (UnityEngine.GameObject)" and cannot round-trip.
                return go.name;
            }
            // Everything else uses ToString. A bool gives "True" or "False", an int gives its
            // culture-formatted digits, and an enum gives its member name.
            return value.ToString() ?? "null";
        }

        /// <summary>
        /// Writes one step per native chain level, with at least one step even when the attack is
        /// null. For example, m_attackChainLevels 3 gives step1 to step3 with templateChainStep 0,
        /// 1 and 2, followed by a note to add step4, step5 and so on.
        /// </summary>
        private static void AppendGeneratedPrimaryChain(StringBuilder sb, string prefabName, Attack attack)
        {
            int nativeSteps = attack != null ? Math.Max(1, attack.m_attackChainLevels) : 1;
            sb.AppendLine("  primary:");
            sb.AppendLine("    enabled: false");
            sb.AppendLine("    resetSeconds: 0.8");
            sb.AppendLine("    steps:");
            for (int i = 0; i < nativeSteps; i++)
            {
                sb.AppendLine("      step" + (i + 1).ToString(CultureInfo.InvariantCulture) + ":");
                sb.AppendLine("        templatePrefab: " + QuoteYaml(prefabName));
                sb.AppendLine("        templateAttack: Primary");
                // templateChainStep is zero-based while the step names start at 1, so stepN points
                // at native chain index N-1.
                sb.AppendLine("        templateChainStep: " + i.ToString(CultureInfo.InvariantCulture));
                sb.AppendLine("        native:");
                sb.AppendLine("          # Optional per-step Attack field overrides. Example: m_attackForce: 1.2");
                sb.AppendLine("        gco:");
                sb.AppendLine("          # Optional per-step GCO [section]/key overrides. Profile-wide gco values still inherit here.");
            }
            sb.AppendLine("      # Add step" + (nativeSteps + 1).ToString(CultureInfo.InvariantCulture) + ", step" + (nativeSteps + 2).ToString(CultureInfo.InvariantCulture) + ", ... for arbitrary extra primary attacks.");
        }

        /// <summary>
        /// Always writes exactly three secondary steps. Only step1 may name this prefab as its
        /// template, and only when the secondary attack exists and has a non-blank
        /// m_attackAnimation. Steps two and three always have a null template for the user to fill
        /// in.
        /// </summary>
        private static void AppendGeneratedSecondaryChain(StringBuilder sb, string prefabName, Attack attack)
        {
            sb.AppendLine("  secondary:");
            sb.AppendLine("    enabled: false");
            sb.AppendLine("    resetSeconds: 0.8");
            sb.AppendLine("    steps:");
            sb.AppendLine("      step1:");
            sb.AppendLine("        templatePrefab: " + (attack != null && !string.IsNullOrWhiteSpace(attack.m_attackAnimation) ? QuoteYaml(prefabName) : "null"));
            sb.AppendLine("        templateAttack: Secondary");
            sb.AppendLine("        templateChainStep: 0");
            sb.AppendLine("        native:");
            sb.AppendLine("        gco:");
            sb.AppendLine("      step2:");
            sb.AppendLine("        templatePrefab: null");
            sb.AppendLine("        templateAttack: Secondary");
            sb.AppendLine("        templateChainStep: 0");
            sb.AppendLine("        native:");
            sb.AppendLine("        gco:");
            sb.AppendLine("      step3:");
            sb.AppendLine("        templatePrefab: null");
            sb.AppendLine("        templateAttack: Secondary");
            sb.AppendLine("        templateChainStep: 0");
            sb.AppendLine("        native:");
            sb.AppendLine("        gco:");
        }
        /// <summary>
        /// Keys go through the same quoting as values, so every section and key name is written
        /// double-quoted.
        /// </summary>
        private static string QuoteYamlKey(string value)
        {
            return QuoteYaml(value);
        }

        /// <summary>
        /// Wraps the text in double quotes and turns null into an empty quoted string. Backslashes
        /// are escaped before quotes, so the backslash added in front of a quote is not doubled:
        /// a"b\c becomes "a\"b\\c".
        /// </summary>
        private static string QuoteYaml(string value)
        {
            return "\"" + (value ?? string.Empty).Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }
    }
}
