/*
 * Resolves a config entry, given by section and key, to a layout placement: its tab, group, label,
 * unit and, for weapon-specific entries, the weapon item and row it belongs to. Resolve trims both
 * inputs, normalizes the key and runs a fixed chain of matchers, where the first non-null result
 * wins. If none match, the entry falls back to an unplaced Misc/Unsorted row. Naming and finishing
 * passes then run on whichever placement was chosen. The matchers share the weapon item table
 * built by BuildWeaponItems, whose gate suffixes tie key text to weapon items.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZendeTra
{
    internal static partial class GcoConfigLayout
    {
        internal const string FeatureSwitchesPage = "Feature Switches";
        internal const string StatusEffectsPage = "Status Effects";

        /// <summary>
        /// Null section or key is treated as empty, so no matcher sees null. Matchers compare
        /// against nkey, while labels are humanized from the trimmed original key.
        /// </summary>
        internal static GcoLayoutPlacement Resolve(string section, string key, string labelOverride = null)
        {
            section = (section ?? string.Empty).Trim();
            key = (key ?? string.Empty).Trim();
            string nkey = Normalize(key);

            // Order matters because the first non-null placement is kept. For example, TryRetired
            // runs first, so "resetjumpattacksforbowtovanilla" in section "Jump Attacks" becomes a
            // hidden retired row instead of a reset row from TryGateOrReset.
            GcoLayoutPlacement p = TryRetired(section, nkey)
                ?? TryGateOrReset(section, nkey)
                ?? TryLegacyFlag(nkey, key)
                ?? TryGlobalTable(section, nkey)
                ?? TrySpecialSection(section, key, nkey, labelOverride)
                ?? TryWeaponSection(section, key, nkey)
                ?? TryShieldsArmor(section, key, nkey);
            // Placed = false lets callers tell unmatched keys apart from keys that were
            // deliberately sent to Misc/Unsorted, such as retired ones.
            if (p == null)
            {
                p = Global(GcoLayoutTab.Misc, "Unsorted", Humanize(key));
                p.Placed = false;
            }
            // The override is applied after matching but before the naming passes and Finish, so
            // those later steps see it.
            if (labelOverride != null) p.Label = labelOverride;
            // The unit always comes from the normalized key, replacing anything a matcher set.
            p.Unit = UnitOf(nkey);
            ApplyStructuralNames(p, section, nkey);
            ApplyDisplayNames(p, section, nkey);
            Finish(p);
            return p;
        }

        /// <summary>
        /// Sections are compared case-insensitively, and keys by exact match on nkey.
        /// "resetthisfunctiontovanilla" is retired in any section, and any Crosshair key starting
        /// with "crosshairchromatic" is also retired. A match gives a hidden placement flagged
        /// Retired, under the same Misc/Unsorted group as the fallback.
        /// </summary>
        private static GcoLayoutPlacement TryRetired(string section, string nkey)
        {
            if (nkey == "resetthisfunctiontovanilla"
                || (section.Equals("Animation", StringComparison.OrdinalIgnoreCase) && nkey == "attackdelayafterrollinvincibility")
                || (section.Equals("General", StringComparison.OrdinalIgnoreCase) && nkey == "resetmagictovanilla")
                || (section.Equals("Lock On", StringComparison.OrdinalIgnoreCase) && nkey == "lockonsymbolbloom")
                || (section.Equals("Misc", StringComparison.OrdinalIgnoreCase) && nkey == "morelightningvisualeffectsonhit")
                || (section.Equals("Target Lock-On - Hold", StringComparison.OrdinalIgnoreCase) && (nkey == "meleelockonrange" || nkey == "rangedlockonrange"))
                || ((section.Equals("Bows - Jump Attack", StringComparison.OrdinalIgnoreCase) || section.Equals("Crossbows - Jump Attack", StringComparison.OrdinalIgnoreCase)) && nkey == "jumpattackrestrictionmode")
                || (section.Equals("Jump Attacks", StringComparison.OrdinalIgnoreCase) && (nkey == "applymodjumpattacksoptionstobow" || nkey == "applymodjumpattacksoptionstocrossbow" || nkey == "resetjumpattacksforbowtovanilla" || nkey == "resetjumpattacksforcrossbowtovanilla"))
                || (section.Equals("Crosshair", StringComparison.OrdinalIgnoreCase) && (nkey == "crosshairbloom" || nkey.StartsWith("crosshairchromatic", StringComparison.Ordinal))))
            {
                GcoLayoutPlacement p = Global(GcoLayoutTab.Misc, "Unsorted", "Retired action");
                p.Retired = true;
                p.Hidden = true;
                return p;
            }
            return null;
        }

        private static GcoLayoutPlacement TryGateOrReset(string section, string nkey)
        {
            int token = nkey.IndexOf("optionsto", StringComparison.Ordinal);
            // token > 8 requires a non-empty feature name after the 8-character "applymod". For
            // "applymodjumpattacksoptionstobow", token is 19, so feature is "jumpattacks" and
            // suffix is "bow". Both the feature and the suffix must resolve, or the method falls
            // through to the reset check.
            if (nkey.StartsWith("applymod", StringComparison.Ordinal) && token > 8)
            {
                string feature = nkey.Substring(8, token - 8);
                string suffix = nkey.Substring(token + "optionsto".Length);
                int fi = FeatureIndex(feature);
                GcoLayoutWeaponItem item = ItemForGateSuffix(suffix);
                if (fi >= 0 && item != null)
                {
                    GcoLayoutPlacement p = WeaponRow(item, "General", "Apply GCO features", 0,
                        "Apply GCO " + FeatureTitles[fi].Item2, fi);
                    p.GateFeature = feature;
                    return p;
                }
            }

            // Reset keys have the form reset<feature>for<suffix>tovanilla. For
            // "resetjumpattacksforbowtovanilla", which has 31 characters, core is the 17
            // characters "jumpattacksforbow". The prefix "jumpattacksfor" leaves "bow" as the
            // suffix.
            if (nkey.StartsWith("reset", StringComparison.Ordinal) && nkey.EndsWith("tovanilla", StringComparison.Ordinal))
            {
                string core = nkey.Substring(5, nkey.Length - 5 - "tovanilla".Length);
                for (int i = 0; i < FeatureTitles.Length; i++)
                {
                    string prefix = FeatureTitles[i].Item1 + "for";
                    // The loop goes on to the next feature when the prefix matches but the suffix
                    // names no item. A later feature can therefore still claim the key.
                    if (!core.StartsWith(prefix, StringComparison.Ordinal)) continue;
                    GcoLayoutWeaponItem item = ItemForGateSuffix(core.Substring(prefix.Length));
                    if (item != null)
                    {
                        GcoLayoutPlacement p = WeaponRow(item, "General", "Reset to vanilla", 1,
                            "Reset " + FeatureTitles[i].Item2 + " to vanilla", i + 1);
                        p.GateFeature = FeatureTitles[i].Item1;
                        return p;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Handles only applymod keys that lack "optionsto"; those keys belong to TryGateOrReset. A
        /// key ending in "for" plus an item's gate suffix goes into Misc/Inherited Options, ordered
        /// by that item's order.
        /// </summary>
        private static GcoLayoutPlacement TryLegacyFlag(string nkey, string key)
        {
            if (!nkey.StartsWith("applymod", StringComparison.Ordinal) || nkey.Contains("optionsto")) return null;
            foreach (GcoLayoutWeaponItem item in WeaponItems)
            {
                // Items with an empty gate suffix are skipped, and the first item in table order
                // whose suffix matches wins.
                if (item.GateSuffix.Length == 0 || !nkey.EndsWith("for" + item.GateSuffix, StringComparison.Ordinal)) continue;
                GcoLayoutPlacement p = Global(GcoLayoutTab.Misc, "Inherited Options", Humanize(key));
                p.RowOrder = item.Order;
                p.ItemId = item.Id;
                // The humanized label is kept as CommandLabel, and the displayed label replaces
                // the word "unarmed" with "fists".
                if (item.Id == "Unarmed")
                {
                    p.CommandLabel = p.Label;
                    p.Label = ReplaceWord(p.Label, "unarmed", "fists");
                }
                return p;
            }
            return null;
        }

        /// <summary>
        /// Builds the ordered weapon item table, grouped by family. Items with an empty gate
        /// suffix, such as Throwables or Tools, cannot be matched by TryLegacyFlag. The staff
        /// entries are inserted after AllMagic, which has order 22, so they take orders 23 onward
        /// and come before Unarmed.
        /// </summary>
        private static GcoLayoutWeaponItem[] BuildWeaponItems()
        {
            var items = new List<GcoLayoutWeaponItem>();
            AddSet(items, "DualWield", "Dual Wield Switches", "One-Handed", "Dual Wield", string.Empty, true, false, false, "Dual Wield");
            AddSet(items, "1HSwords", "1H Swords", "One-Handed", "One-Handed Swords", "onehandedsword", false, false, false, null);
            AddSet(items, "SDWSwords", "Swords", "One-Handed", "Dual Wielding - Swords", "dualwieldswords", true, false, false, null);
            AddSet(items, "1HAxes", "1H Axes", "One-Handed", "One-Handed Axes", "onehandedaxe", false, false, false, null);
            AddSet(items, "SDWAxes", "Axes", "One-Handed", "Dual Wielding - Axes", "dualwieldaxes", true, false, false, null);
            AddSet(items, "ClubsMaces", "Clubs & Maces", "One-Handed", "Clubs and Maces", "clubmace", false, false, false, null);
            AddSet(items, "SDWClubs", "Clubs", "One-Handed", "Dual Wielding - Clubs", "dualwieldclubs", true, false, false, null);
            AddSet(items, "Knives", "Knives", "One-Handed", "Knives", "knife", false, false, false, null);
            AddSet(items, "SDWDaggers", "Daggers", "One-Handed", "Dual Wielding - Daggers", "dualwielddaggers", true, false, false, null);
            AddSet(items, "Spears", "Spears", "One-Handed", "Spears", "spear", false, false, false, null);
            AddSet(items, "SpearsAlt", "Spears (Alt Moveset)", "One-Handed", "Spear - Alt Moveset", string.Empty, false, false, false, null);
            AddSet(items, "2HSwords", "2H Swords", "Two-Handed", "Two-Handed Swords", "twohandedsword", false, false, false, null);
            AddSet(items, "2HAxes", "2H Axes", "Two-Handed", "Two-Handed Axes", "twohandedaxe", false, false, false, null);
            AddSet(items, "Sledges", "Sledges", "Two-Handed", "Sledges", "sledge", false, false, false, null);
            AddSet(items, "SledgesAlt", "Sledges (Alt Moveset)", "Two-Handed", "Sledge - Alt Moveset", string.Empty, false, true, false, null);
            AddSet(items, "Atgeirs", "Atgeirs", "Two-Handed", "Atgeirs", "atgeir", false, false, false, null);
            AddSet(items, "DualKnives", "Dual Knives", "Dual (Native)", "Dual Knives", "dualknives", false, false, false, null);
            AddSet(items, "DualAxes", "Dual Axes", "Dual (Native)", "Dual Axes", "dualaxes", false, false, false, null);
            AddSet(items, "Bows", "Bows", "Ranged", "Bows", "bow", false, false, false, null);
            AddSet(items, "Crossbows", "Crossbows", "Ranged", "Crossbows", "crossbow", false, false, false, null);
            AddSet(items, "Throwables", "Throwables", "Ranged", "Throwables", string.Empty, false, false, false, null);
            AddSet(items, "GrapplingHook", "Grappling Hook", "Ranged", "Grappling Hook", "grapplinghook", false, false, false, null);
            AddSet(items, "AllMagic", "All Magic", "Magic", "Magic", "magic", false, false, false, null);
            foreach (string staff in StaffNames)
                AddSet(items, Token(staff), staff, "Magic", "Magic - " + staff, string.Empty, false, false, true, null);
            AddSet(items, "Unarmed", "Fists", "Other", "Unarmed", "unarmed", false, false, false, "Unarmed");
            AddSet(items, "Pickaxes", "Pickaxes", "Other", "Pickaxes", "pickaxe", false, false, false, null);
            AddSet(items, "Tools", "Tools", "Other", "Tools", string.Empty, false, false, false, null);
            AddSet(items, "Other", "Other Weapons", "Other", "Other", "other", false, false, false, "Other");
            return items.ToArray();

            // Each item's order is its position in the list.
            void AddSet(List<GcoLayoutWeaponItem> list, string id, string title, string family,
                string sectionBase, string gateSuffix, bool sdw, bool beta, bool staff, string identityTitle)
            {
                // Order is list.Count at the moment of adding, so reordering these calls changes
                // every following item's order, and with it the RowOrder that TryLegacyFlag
                // assigns.
                list.Add(new GcoLayoutWeaponItem(list.Count, id, title, family, sectionBase, gateSuffix, sdw, beta, staff, identityTitle));
            }
        }

        /// <summary>
        /// Exposes only the keys of GlobalRows, the table that TryGlobalTable is expected to
        /// consult.
        /// </summary>
        internal static IEnumerable<string> GlobalRowKeys { get { return GlobalRows.Keys; } }
    }
}
