/*
 * Turns configuration sections and keys into layout placements: tab, group, page, heading, label
 * and the numbers that sort each level. Group names have a source form and a display form.
 * DisplayGroupName and GroupCommandName convert between them, so Global can show the display name
 * while building GroupId from the source name. Weapon rows come from WeaponRow. TryShieldsArmor,
 * StaffRow and EffectsRow pick a heading, label and row order from the normalized key by checking
 * substrings in a fixed sequence. ApplyStructuralNames then renames headings on a finished
 * placement, and it expects page names that have already gone through DisplayPageName.
 */
using System;
using System.Linq;

namespace ZendeTra
{
    internal static partial class GcoConfigLayout
    {
        /// <summary>
        /// Builds the placement for the YAML editor, whose group name "Editor" has no rename, and
        /// attaches the branch entry at index 14 of TabBranches.
        /// </summary>
        internal static GcoLayoutPlacement YamlEditorPlacement()
        {
            GcoLayoutPlacement editor = Global(GcoLayoutTab.Yaml, "Editor", "Editor");
            editor.Branch = TabBranches[14];
            return editor;
        }

        /// <summary>
        /// Creates a placement on a non-weapon tab, with no page, heading or row order set. The
        /// group is first converted to its display name. GroupOrder is that name's position in
        /// TabGroups for the tab, or 99 when the tab has no entry or the name is absent, so unknown
        /// groups sort last. GroupId is built from the source name, which keeps it the same
        /// whichever form the caller passes. For example, (Movement, "Dodge") and (Movement, "Dodge
        /// &amp; Action Rules") both give Group "Dodge &amp; Action Rules" and GroupId
        /// Token("Dodge").
        /// </summary>
        private static GcoLayoutPlacement Global(GcoLayoutTab tab, string group, string label)
        {
            group = DisplayGroupName(tab, group);
            string[] groups;
            int order = Array.IndexOf(
                TabGroups.TryGetValue(tab, out groups) ? groups : Array.Empty<string>(),
                group);
            return new GcoLayoutPlacement
            {
                Tab = tab,
                Group = group,
                GroupId = Token(GroupCommandName(tab, group)),
                GroupOrder = order < 0 ? 99 : order,
                Label = label
            };
        }

        /// <summary>
        /// Maps source group names to the names shown to the user. Each mapping applies only within
        /// its own tab, so the same source name on another tab is left alone. Any unmatched name is
        /// returned as it was, which also makes calling this on a name that is already a display
        /// name harmless.
        /// </summary>
        private static string DisplayGroupName(GcoLayoutTab tab, string group)
        {
            switch (tab)
            {
                case GcoLayoutTab.General:
                    switch (group)
                    {
                        case "Config Menu":
                            return "Menu & Language";
                    }
                    break;
                case GcoLayoutTab.Player:
                    switch (group)
                    {
                        case "Durability":
                            return "Gear Durability";
                    }
                    break;
                case GcoLayoutTab.Movement:
                    switch (group)
                    {
                        case "Locomotion":
                            return "Walk, Run & Crouch";
                        case "Dodge":
                            return "Dodge & Action Rules";
                        case "Falling":
                            return "Fall Damage";
                    }
                    break;
                case GcoLayoutTab.Attacks:
                    switch (group)
                    {
                        case "Motion":
                            return "Movement & Lunge";
                        case "Rotation":
                            return "Turning";
                        case "Hit Detection":
                            return "Hit Rays & Targets";
                    }
                    break;
                case GcoLayoutTab.Damage:
                    switch (group)
                    {
                        case "Outgoing":
                            return "Damage Dealt";
                        case "Incoming":
                            return "Damage Taken";
                    }
                    break;
                case GcoLayoutTab.Bonuses:
                    switch (group)
                    {
                        case "Sneak":
                            return "Sneak & Noise";
                        case "Counter":
                            return "Counter Damage";
                    }
                    break;
                case GcoLayoutTab.StaggerHyperarmor:
                    switch (group)
                    {
                        case "Stagger":
                            return "Stagger & Poise";
                    }
                    break;
                case GcoLayoutTab.BlockingParry:
                    switch (group)
                    {
                        case "Blocked-Hit Damage":
                            return "Damage Through Block";
                    }
                    break;
                case GcoLayoutTab.Enemies:
                    switch (group)
                    {
                        case "Combat":
                            return "Attack Power";
                    }
                    break;
                case GcoLayoutTab.TargetLockOn:
                    switch (group)
                    {
                        case "Toggle":
                            return "Toggle Mode";
                        case "Hold":
                            return "Hold Mode";
                    }
                    break;
                case GcoLayoutTab.Interface:
                    switch (group)
                    {
                        case "Visual Effects":
                            return "Weapon Particles";
                    }
                    break;
                case GcoLayoutTab.Controller:
                    switch (group)
                    {
                        case "GCO":
                            return "Target Lock-On";
                        case "Raw Buttons":
                            return "Generic Pad Buttons";
                    }
                    break;
                case GcoLayoutTab.Yaml:
                    switch (group)
                    {
                        case "Settings":
                            return "Profiles";
                        case "Tools":
                            return "Files";
                    }
                    break;
                case GcoLayoutTab.Misc:
                    switch (group)
                    {
                        case "Inherited Options":
                            return "Legacy Weapon Switches";
                    }
                    break;
            }

            return group;
        }

        /// <summary>
        /// Inverse of DisplayGroupName: it turns a display group name back into the source name
        /// used for the group identifier. Source names fall through unchanged, so the result is the
        /// same for either form. The Attacks tab has one extra entry, "Attack Animation" to
        /// "Timing", which has no counterpart in DisplayGroupName.
        /// </summary>
        private static string GroupCommandName(GcoLayoutTab tab, string group)
        {
            switch (tab)
            {
                case GcoLayoutTab.Attacks:
                    switch (group)
                    {
                        case "Attack Animation":
                            return "Timing";
                        case "Movement & Lunge":
                            return "Motion";
                        case "Turning":
                            return "Rotation";
                        case "Hit Rays & Targets":
                            return "Hit Detection";
                    }
                    break;
                case GcoLayoutTab.General:
                    switch (group)
                    {
                        case "Menu & Language":
                            return "Config Menu";
                    }
                    break;
                case GcoLayoutTab.Player:
                    switch (group)
                    {
                        case "Gear Durability":
                            return "Durability";
                    }
                    break;
                case GcoLayoutTab.Movement:
                    switch (group)
                    {
                        case "Walk, Run & Crouch":
                            return "Locomotion";
                        case "Dodge & Action Rules":
                            return "Dodge";
                        case "Fall Damage":
                            return "Falling";
                    }
                    break;
                case GcoLayoutTab.Damage:
                    switch (group)
                    {
                        case "Damage Dealt":
                            return "Outgoing";
                        case "Damage Taken":
                            return "Incoming";
                    }
                    break;
                case GcoLayoutTab.Bonuses:
                    switch (group)
                    {
                        case "Sneak & Noise":
                            return "Sneak";
                        case "Counter Damage":
                            return "Counter";
                    }
                    break;
                case GcoLayoutTab.StaggerHyperarmor:
                    switch (group)
                    {
                        case "Stagger & Poise":
                            return "Stagger";
                    }
                    break;
                case GcoLayoutTab.BlockingParry:
                    switch (group)
                    {
                        case "Damage Through Block":
                            return "Blocked-Hit Damage";
                    }
                    break;
                case GcoLayoutTab.Enemies:
                    switch (group)
                    {
                        case "Attack Power":
                            return "Combat";
                    }
                    break;
                case GcoLayoutTab.TargetLockOn:
                    switch (group)
                    {
                        case "Toggle Mode":
                            return "Toggle";
                        case "Hold Mode":
                            return "Hold";
                    }
                    break;
                case GcoLayoutTab.Interface:
                    switch (group)
                    {
                        case "Weapon Particles":
                            return "Visual Effects";
                    }
                    break;
                case GcoLayoutTab.Controller:
                    switch (group)
                    {
                        case "Target Lock-On":
                            return "GCO";
                        case "Generic Pad Buttons":
                            return "Raw Buttons";
                    }
                    break;
                case GcoLayoutTab.Yaml:
                    switch (group)
                    {
                        case "Profiles":
                            return "Settings";
                        case "Files":
                            return "Tools";
                    }
                    break;
                case GcoLayoutTab.Misc:
                    switch (group)
                    {
                        case "Legacy Weapon Switches":
                            return "Inherited Options";
                    }
                    break;
            }

            return group;
        }

        /// <summary>
        /// Maps source weapon page names to the page names shown to the user. Two of them resolve
        /// to the FeatureSwitchesPage and StatusEffectsPage constants. Unknown names, including the
        /// empty page used by staff rows, pass through unchanged.
        /// </summary>
        private static string DisplayPageName(string page)
        {
            switch (page)
            {
                case "General":
                    return FeatureSwitchesPage;
                case "Bonuses":
                    return "Bonus Damage";
                case "Stagger":
                    return "Stagger Dealt";
                case "Motion":
                    return "Movement & Turning";
                case "Hit Detection":
                    return "Hit Rays & Targets";
                case "Blocking":
                    return "Blocking & Parry";
                case "Resources":
                    return "Stamina & Durability";
                case "Effects":
                    return StatusEffectsPage;
            }

            return page;
        }

        /// <summary>
        /// Turns a shown status-effect heading back into its source name; it is the reverse of the
        /// StatusEffectsPage renames in ApplyStructuralNames. Any other heading is returned
        /// unchanged.
        /// </summary>
        private static string HeadingCommandName(string heading)
        {
            switch (heading)
            {
                case "Base":
                    return "Unconditional";
                case "Wet target":
                    return "On wet";
                case "Staggered target":
                    return "On staggered";
                case "Unaware target":
                    return "On unaware";
            }

            return heading;
        }

        /// <summary>
        /// Rewrites p.Heading in place, in stages whose order matters. Page- and tab-specific
        /// renames run first, then renames that apply everywhere, then the Movement check, and then
        /// the Armor section override, which replaces both heading and HeadingOrder whatever came
        /// before. The weapon branch compares against display page names such as "Stagger Dealt",
        /// so p.Page must already have passed through DisplayPageName.
        /// </summary>
        private static void ApplyStructuralNames(
            GcoLayoutPlacement p,
            string section,
            string nkey)
        {
            // These three page names are matched exactly as written. Their headings use the source
            // heading names, which the weapon branch below would not rename.
            bool lightCategoryPage = p.Page == "Running Attack"
                || p.Page == "Jump Attack"
                || p.Page == "Roll Attack";

            // Renames the release headings produced by EffectsRow, such as "Unconditional" or "On
            // wet", to target-based wording.
            if (p.Page == StatusEffectsPage)
            {
                switch (p.Heading)
                {
                    case "Unconditional":
                        p.Heading = "Base";
                        break;
                    case "On wet":
                        p.Heading = "Wet target";
                        break;
                    case "On staggered":
                        p.Heading = "Staggered target";
                        break;
                    case "On unaware":
                        p.Heading = "Unaware target";
                        break;
                }
            }
            else if (lightCategoryPage)
            {
                switch (p.Heading)
                {
                    case "Bonuses":
                        p.Heading = "Bonus damage";
                        break;
                    case "Motion":
                        p.Heading = "Movement and turning";
                        break;
                    case "Hit detection":
                        p.Heading = "Hit rays and targets";
                        break;
                    case "Resources":
                        p.Heading = "Stamina and adrenaline";
                        break;
                    case "Effects":
                        p.Heading = "Status effects";
                        break;
                }
            }
            else if (p.Tab == GcoLayoutTab.Weapons)
            {
                // Staffs keep their own heading scheme, so the general weapon renames in the else
                // branch do not apply to them.
                GcoLayoutWeaponItem item = ItemById(p.ItemId);
                if (item != null && item.Staff)
                {
                    // A staff's "Damage" heading becomes "Damage, stagger and noise". Its "Shield"
                    // heading is renamed only when the item id equals the token of "Staff of
                    // Protection".
                    p.Heading = p.Heading == "Damage"
                        ? "Damage, stagger and noise"
                        : p.Heading == "Shield"
                            && item.Id == Token("Staff of Protection")
                            ? "Protection bubble"
                            : p.Heading;
                }
                else
                {
                    // Each rename here depends on the page as well as the heading. For example,
                    // "Damage" becomes "Hit damage" only on the "Damage" page and keeps its name
                    // on any other page.
                    switch (p.Heading)
                    {
                        case "Stagger":
                            p.Heading = p.Page == "Stagger Dealt"
                                ? "Stagger power"
                                : p.Heading;
                            break;
                        case "Animation":
                            p.Heading = p.Page == "Attack Animation"
                                ? "Attack and recovery speed"
                                : p.Heading;
                            break;
                        case "Damage":
                            p.Heading = p.Page == "Damage"
                                ? "Hit damage"
                                : p.Heading;
                            break;
                        case "Sneak":
                            p.Heading = p.Page == "Bonus Damage"
                                ? "Sneak and noise"
                                : p.Heading;
                            break;
                        case "Counter":
                            p.Heading = p.Page == "Bonus Damage"
                                ? "Counter damage"
                                : p.Heading;
                            break;
                        case "Materials":
                            if (p.Page == "Damage")
                                p.Heading = "Trees and rocks";
                            break;
                    }
                }
            }

            // Renames that apply on every tab and page. "Equipment movement", which
            // TryShieldsArmor assigns, ends up as "Equipped speed", and the reset row's "Reset to
            // vanilla" becomes "Set to vanilla".
            p.Heading = p.Heading == "Blocked-hit damage"
                ? "Damage through block"
                : p.Heading == "Equipment movement"
                    ? "Equipped speed"
                    : p.Heading == "Reset to vanilla"
                        ? "Set to vanilla"
                        : p.Heading;

            // A generic "Movement" heading becomes "Moving while blocking" on the Blocking & Parry
            // page, on the shields and armor tab, and for staff items.
            if (p.Heading == "Movement")
            {
                GcoLayoutWeaponItem item = ItemById(p.ItemId);
                if (p.Page == "Blocking & Parry"
                    || p.Tab == GcoLayoutTab.ShieldsArmor
                    || (item != null && item.Staff))
                    p.Heading = "Moving while blocking";
            }

            // On Armor rows the heading is decided by the key alone and overrides any earlier
            // rename. Keys containing "movementmodifier" go under "Equipped speed" at order 6, and
            // every other key goes under "Protection" at order 5.
            if (section == "Armor" && p.Tab == GcoLayoutTab.ShieldsArmor)
            {
                bool speed = nkey.Contains("movementmodifier");
                p.Heading = speed ? "Equipped speed" : "Protection";
                p.HeadingOrder = speed ? 6 : 5;
            }

            if (p.Tab == GcoLayoutTab.Interface && p.Heading == "Custom marker")
                p.Heading = "Custom crosshair";

            if (p.Tab == GcoLayoutTab.TargetLockOn && p.Heading == "Symbol")
                p.Heading = "Lock-on symbol";
        }

        /// <summary>
        /// Creates a placement on the Weapons tab in which each weapon item is its own group, keyed
        /// by item.Id and sorted by item.Order. The page name is converted to its display form
        /// first. An empty page gets PageOrder 0. A page that is missing from WeaponPages gets 99
        /// so that it sorts last.
        /// </summary>
        private static GcoLayoutPlacement WeaponRow(
            GcoLayoutWeaponItem item,
            string page,
            string heading,
            int headingOrder,
            string label,
            int rowOrder)
        {
            page = DisplayPageName(page);
            int pageOrder = page.Length == 0 ? 0 : Array.IndexOf(WeaponPages, page);
            return new GcoLayoutPlacement
            {
                Tab = GcoLayoutTab.Weapons,
                Group = item.Title,
                GroupId = item.Id,
                GroupOrder = item.Order,
                Family = item.Family,
                ItemId = item.Id,
                Page = page,
                PageOrder = pageOrder < 0 ? 99 : pageOrder,
                Heading = heading,
                HeadingOrder = headingOrder,
                Label = label,
                RowOrder = rowOrder,
                Sdw = item.Sdw,
                GroupBeta = item.Beta
            };
        }

        /// <summary>
        /// Places keys from shield and armor sections on the shields and armor tab, using the
        /// shield or armor type as the group. It returns null when the section, or for "Armor" the
        /// key, names no known type, so the caller can try another mapping. The checks run in
        /// order: the reset key, then "- Resources" sections, then "Armor", and finally the
        /// remaining shield keys, which reuse the blocking layout.
        /// </summary>
        private static GcoLayoutPlacement TryShieldsArmor(
            string section,
            string key,
            string nkey)
        {
            string tab;
            switch (section)
            {
                case "Shields - Bucklers":
                case "Bucklers - Resources":
                    tab = "Bucklers";
                    break;
                case "Shields - Medium Shields":
                case "Medium Shields - Resources":
                    tab = "Medium Shields";
                    break;
                case "Shields - Tower Shields":
                case "Tower Shields - Resources":
                    tab = "Tower Shields";
                    break;
                case "Light Armor - Resources": tab = "Light Armor"; break;
                case "Medium Armor - Resources": tab = "Medium Armor"; break;
                case "Heavy Armor - Resources": tab = "Heavy Armor"; break;
                case "Other Gear - Resources": tab = "Other Gear"; break;
                // The generic "Armor" section holds keys for every armor weight, so the group
                // comes from the key. "light" is checked before "medium" and "medium" before
                // "heavy", and a key with none of these produces null.
                case "Armor":
                    tab = nkey.Contains("light")
                        ? "Light Armor"
                        : nkey.Contains("medium")
                            ? "Medium Armor"
                        : nkey.Contains("heavy")
                            ? "Heavy Armor"
                            : null;
                    break;
                default:
                    tab = null;
                    break;
            }
            if (tab == null)
                return null;
            // The reset key is checked before the Resources test, so it becomes a reset row in any
            // matching section. Its heading order of 9 puts it after Durability at 8.
            if (nkey == "resetthisweapontypetovanilla")
            {
                GcoLayoutPlacement reset = Global(
                    GcoLayoutTab.ShieldsArmor,
                    tab,
                    "Reset all " + tab + " settings to vanilla");
                reset.Heading = "Reset to vanilla";
                reset.HeadingOrder = 9;
                return reset;
            }
            // Resource sections become a Durability heading. Rows sort as unbreakable 0, keys
            // containing "consumption" 1, keys starting "base" 2, and everything else 3.
            if (section.EndsWith(" - Resources", StringComparison.OrdinalIgnoreCase))
            {
                GcoLayoutPlacement durability = Global(
                    GcoLayoutTab.ShieldsArmor,
                    tab,
                    WeaponLabel(key));
                durability.Heading = "Durability";
                durability.HeadingOrder = 8;
                durability.RowOrder = nkey == "unbreakable"
                    ? 0
                    : nkey.Contains("consumption")
                        ? 1
                        : nkey.StartsWith("base", StringComparison.Ordinal)
                            ? 2
                            : 3;
                return durability;
            }
            if (section == "Armor")
            {
                // The label chain and the RowOrder chain below test the same fragments in the same
                // order, so the labels come out in the order base armor, knockback, stagger,
                // custom toggle, then modifier and others. The heading is left for
                // ApplyStructuralNames, which assigns "Protection" or "Equipped speed".
                string label = nkey.Contains("basearmor")
                    ? "Base armor"
                    : nkey.Contains("knockbackresistance")
                        ? "Knockback resistance"
                    : nkey.Contains("staggerresistance")
                        ? "Stagger resistance"
                        : nkey.StartsWith(
                            "usecustom",
                            StringComparison.Ordinal)
                            ? "Use custom movement modifier"
                        : nkey.Contains("movementmodifierpercent")
                            ? "Movement modifier"
                            : Humanize(key);
                GcoLayoutPlacement armor = Global(
                    GcoLayoutTab.ShieldsArmor,
                    tab,
                    label);
                armor.RowOrder = nkey.Contains("basearmor")
                    ? 0
                    : nkey.Contains("knockbackresistance")
                        ? 1
                        : nkey.Contains("staggerresistance")
                            ? 2
                            : nkey.StartsWith(
                                "usecustom",
                                StringComparison.Ordinal)
                                ? 3
                                : 4;
                return armor;
            }
            // The remaining shield keys go through BlockingRow with the shield pseudo item, which
            // supplies label, heading and orders. Those values are then copied into a placement on
            // the shields and armor tab.
            GcoLayoutPlacement row = BlockingRow(
                ShieldPseudoItem,
                string.Empty,
                key,
                nkey,
                string.Empty,
                0,
                false);
            GcoLayoutPlacement p = Global(GcoLayoutTab.ShieldsArmor, tab, row.Label);
            // The movement modifier key is taken out of the blocking heading and given order 5.
            // ApplyStructuralNames later renames "Equipment movement" to "Equipped speed".
            p.Heading = nkey == "movementmodifierpercent"
                ? "Equipment movement"
                : row.Heading;
            p.HeadingOrder = nkey == "movementmodifierpercent" ? 5 : row.HeadingOrder;
            p.RowOrder = row.RowOrder;
            return p;
        }

        /// <summary>
        /// Places a staff key under one of its headings: Casting 0, Damage 1, Summons 2, Shield 3,
        /// Roll recovery 4, or a blocking heading shifted up by 10. Every row has an empty page.
        /// The tests run in sequence and the first match wins, so their order decides keys that
        /// contain several fragments. For example, "activeparry" is kept out of the blocking test
        /// so that it reaches the Shield heading.
        /// </summary>
        private static GcoLayoutPlacement StaffRow(
            GcoLayoutWeaponItem item,
            string key,
            string nkey)
        {
            if (nkey == "allowattackduringroll"
                || nkey == "rollactiondelayseconds")
            {
                return WeaponRow(
                    item,
                    string.Empty,
                    "Roll recovery",
                    4,
                    nkey == "allowattackduringroll"
                        ? "Allow attack during roll"
                        : "Attack delay after roll i-frames",
                    nkey == "allowattackduringroll" ? 0 : 1);
            }
            if (nkey.Contains("canbeparried"))
                return WeaponRow(item, string.Empty, "Damage", 1,
                    WeaponLabel(key), 9);
            if (nkey.Contains("canbestaggeredwhenparried"))
                return WeaponRow(item, string.Empty, "Damage", 1,
                    WeaponLabel(key), 10);
            // Blocking-related keys reuse BlockingRow's heading. Adding 10 to its HeadingOrder
            // sorts these headings after the staff's own headings, which run from 0 to 4.
            if (nkey.Contains("damagetakenonblockedhit")
                || nkey.Contains("block")
                || (nkey.Contains("parry") && !nkey.Contains("active"))
                || nkey.Contains("soulslike")
                || nkey.Contains("running"))
            {
                GcoLayoutPlacement p = BlockingRow(item, string.Empty, key, nkey,
                    string.Empty, 0, false);
                p.HeadingOrder = p.HeadingOrder + 10;
                return p;
            }
            if (nkey.Contains("skeleton") || nkey.Contains("summon")
                || nkey.Contains("vine") || nkey.Contains("troll")
                || nkey == "attackplayersinpvp")
            {
                // More specific fragments are tested first. A key containing "pvpdamagetaken"
                // therefore gets 5 rather than the 4 for "pvp" or the 3 for "damage", and a key
                // containing "pvpstagger" gets 6.
                return WeaponRow(item, string.Empty, "Summons", 2,
                    Humanize(key), nkey.StartsWith("base", StringComparison.Ordinal) ? 0
                    : nkey.StartsWith("summoncapper", StringComparison.Ordinal) ? 1
                    : nkey == "attackplayersinpvp" ? 2
                    : nkey.Contains("pvpdamagetaken") ? 5
                    : nkey.Contains("pvpstagger") ? 6
                    : nkey.Contains("pvp") ? 4
                    : nkey.Contains("damage") ? 3
                    : nkey.Contains("health") ? 7
                    : nkey.Contains("size") ? 8
                    : nkey.Contains("attackspeed") ? 9 : 10);
            }
            if (nkey.Contains("mitigation") || nkey.Contains("shieldhealth")
                || nkey.Contains("fromplayers") || nkey.Contains("activeparry"))
            {
                return WeaponRow(item, string.Empty, "Shield", 3,
                    Humanize(key), nkey.StartsWith("shieldhealth", StringComparison.Ordinal) ? 0
                    : nkey.StartsWith("stagger", StringComparison.Ordinal) ? 1
                    : nkey.StartsWith("pvpstagger", StringComparison.Ordinal) ? 2
                    : nkey.StartsWith("knockback", StringComparison.Ordinal) ? 3
                    : nkey.StartsWith("pvpknockback", StringComparison.Ordinal) ? 4
                    : nkey.Contains("fromplayers") ? 5 : 6);
            }
            // The key's first four characters are dropped as the "PvP " prefix before WeaponLabel
            // is applied, and the prefix is then added back in front. The row sits at 6 beside the
            // non-PvP lightning chain row.
            if (nkey.StartsWith("pvpdundrlightningchain", StringComparison.Ordinal))
            {
                return WeaponRow(item, string.Empty, "Damage", 1,
                    "PvP " + WeaponLabel(key.Substring("PvP ".Length)), 6);
            }
            if (nkey.Contains("damage") || nkey.Contains("stagger") || nkey.Contains("knockback")
                || nkey.Contains("noise") || nkey.Contains("lightningchain"))
            {
                // "pvpdamage" does not start with "damage", so plain and PvP damage get separate
                // slots, 0 and 1, and likewise stagger gets 2 and 3.
                return WeaponRow(item, string.Empty, "Damage", 1, WeaponLabel(key),
                    nkey.StartsWith("damage", StringComparison.Ordinal) ? 0
                    : nkey.StartsWith("pvpdamage", StringComparison.Ordinal) ? 1
                    : nkey.StartsWith("stagger", StringComparison.Ordinal) ? 2
                    : nkey.StartsWith("pvpstagger", StringComparison.Ordinal) ? 3
                    : nkey.Contains("knockback") ? 4
                    : nkey.Contains("sneak") ? 5
                    : nkey.Contains("lightningchain") ? 6
                    : nkey.Contains("start") ? 7 : 8);
            }
            // Any staff key not matched above lands under Casting. Known prefixes get orders 0 to
            // 10, with eitr and base stamina sharing 1 and reload and continue-reload sharing 7.
            // Every other key gets 20.
            return WeaponRow(item, string.Empty, "Casting", 0, WeaponLabel(key),
                nkey.StartsWith("attackanimation", StringComparison.Ordinal) ? 0
                : nkey.StartsWith("eitr", StringComparison.Ordinal)
                    || nkey.StartsWith("basestamina", StringComparison.Ordinal) ? 1
                : nkey.StartsWith("health", StringComparison.Ordinal) ? 2
                : nkey.StartsWith("attackmovement", StringComparison.Ordinal) ? 3
                : nkey.StartsWith("attackrotation", StringComparison.Ordinal) ? 4
                : nkey.StartsWith("projectilespeed", StringComparison.Ordinal) ? 5
                : nkey.StartsWith("spread", StringComparison.Ordinal) ? 6
                : nkey.StartsWith("reload", StringComparison.Ordinal)
                    || nkey.StartsWith("continuereload", StringComparison.Ordinal) ? 7
                : nkey.StartsWith("projectilecount", StringComparison.Ordinal) ? 8
                : nkey.StartsWith("recoil", StringComparison.Ordinal) ? 9
                : nkey.StartsWith("aoe", StringComparison.Ordinal) ? 10 : 20);
        }

        /// <summary>
        /// Gives a sort order for hyperarmor keys. "mode" comes first, then
        /// "balancedhyperarmorstart". Damage-taken, stagger-taken and other keys follow in pairs,
        /// with the PvP variant one place after its plain one. For example, a key starting "pvp"
        /// and containing "staggertaken" returns 5, and a plain key with neither fragment returns
        /// 6.
        /// </summary>
        private static int HyperarmorOrder(string n)
        {
            if (n.Contains("mode")) return 0;
            if (n.Contains("balancedhyperarmorstart")) return 1;
            bool pvp = n.StartsWith("pvp", StringComparison.Ordinal);
            return n.Contains("damagetaken")
                ? (pvp ? 3 : 2)
                : n.Contains("staggertaken")
                    ? (pvp ? 5 : 4)
                    : (pvp ? 7 : 6);
        }

        /// <summary>
        /// Gives a sort order for attack movement keys. The four listed prefixes return 0 to 3, and
        /// any other key returns 10.
        /// </summary>
        private static int MovementOrder(string n)
        {
            return n.StartsWith("attackmovementmodifier", StringComparison.Ordinal) ? 0
                : n.StartsWith("attackmovementapplication", StringComparison.Ordinal) ? 1
                : n.StartsWith("lungedistance", StringComparison.Ordinal) ? 2
                : n.StartsWith("lungeapplication", StringComparison.Ordinal) ? 3 : 10;
        }

        /// <summary>
        /// "addedthickness" is tested before "thickness" because it contains that substring and
        /// would otherwise get 1. "range" is tested first of all, so a key containing both "range"
        /// and "angle" returns 0.
        /// </summary>
        private static int HitRayOrder(string n)
        {
            return n.Contains("range") ? 0 : n.Contains("addedthickness") ? 6
                : n.Contains("thickness") ? 1 : n.Contains("startheight") ? 2
                : n.Contains("offset") ? 3 : n.Contains("hitboxtype") ? 4
                : n.Contains("angle") ? 5 : 9;
        }

        /// <summary>
        /// Running variants get 10 added, so they sort after all the standing ones. For example, a
        /// key starting "running" and containing "range" returns 11, while the same key without the
        /// prefix returns 1.
        /// </summary>
        private static int DirectRayOrder(string nkey)
        {
            int order = nkey.StartsWith("running", StringComparison.Ordinal) ? 10 : 0;
            return order + (nkey.Contains("startheight") ? 0
                : nkey.Contains("range") ? 1 : nkey.Contains("angle") ? 2 : 3);
        }

        /// <summary>
        /// Gives a sort order for hit-target keys: penalty 0, multi-hit 1, mobs 2, and 3 for
        /// anything else.
        /// </summary>
        private static int TargetsOrder(string n)
        {
            return n.Contains("penalty") ? 0 : n.Contains("multihit") ? 1
                : n.Contains("mobs") ? 2 : 3;
        }

        /// <summary>
        /// Gives a sort order for ranged weapon keys. Rolling, draw speed and reload share 0. The
        /// specific spread prefixes come before the generic "spread" test, which returns 4, so that
        /// they keep their own slots. Moving spread penalties take 8 to 10 and airborne spread
        /// penalties take 11 to 13, with SpreadPenaltyOrder supplying the offset. Recoil, loyalty
        /// and rope follow at 14 to 16, and any other key gets 19.
        /// </summary>
        private static int RangedOrder(string n)
        {
            return n.Contains("whilerolling") ? 0 : n.Contains("drawspeed") ? 0
                : n.Contains("reload") ? 0 : n.Contains("drawrotation") ? 1
                : n.Contains("projectilespeed") ? 2 : n.StartsWith("basespread", StringComparison.Ordinal) ? 3
                : n.StartsWith("spreadfloor", StringComparison.Ordinal) ? (n.Contains("reduction") ? 6 : 5)
                : n.StartsWith("spreadhardfloor", StringComparison.Ordinal) ? 7
                : n.StartsWith("movingspreadpenalty", StringComparison.Ordinal) ? 8 + SpreadPenaltyOrder(n)
                : n.StartsWith("airbornespreadpenalty", StringComparison.Ordinal) ? 11 + SpreadPenaltyOrder(n)
                : n.Contains("spread") ? 4 : n.Contains("recoil") ? 14
                : n.Contains("loyalty") ? 15 : n.Contains("rope") ? 16 : 19;
        }

        /// <summary>
        /// Gives the offset for spread-penalty rows: "reduction" 1, "floor" 2, otherwise 0.
        /// "reduction" is tested first, so a key containing both fragments gets 1.
        /// </summary>
        private static int SpreadPenaltyOrder(string n)
        {
            return n.Contains("reduction") ? 1 : n.Contains("floor") ? 2 : 0;
        }

        /// <summary>
        /// Places a weapon key on the Effects page through the first matching case: native chance
        /// map, dual wield, per-attack chance multiplier, a "PvP - " prefixed key, or the general
        /// "Type - Group - Leaf" form. Every row it returns has HeadingInName set.
        /// </summary>
        private static GcoLayoutPlacement EffectsRow(
            GcoLayoutWeaponItem item,
            string key,
            string nkey)
        {
            if (nkey == "nativechancemap")
            {
                // A row order of -2 keeps the native chance map ahead of every other row under
                // Unconditional. Its PvP version is placed at -1 further down.
                GcoLayoutPlacement row = WeaponRow(
                    item,
                    "Effects",
                    "Unconditional",
                    0,
                    "Native chance map",
                    -2);
                row.HeadingInName = true;
                return row;
            }
            if (nkey.StartsWith("dualwield", StringComparison.Ordinal))
            {
                bool secondary = nkey.StartsWith(
                    "dualwieldsecondary",
                    StringComparison.Ordinal);
                bool pvp = nkey.Contains("pvp");
                // Row order is 2 for secondary plus 1 for PvP, giving scale 0, PvP scale 1,
                // secondary total 2 and PvP secondary total 3. In PvP labels the text after "PvP "
                // starts lowercase.
                GcoLayoutPlacement row = WeaponRow(
                    item,
                    "Effects",
                    "Dual wield",
                    5,
                    (pvp ? "PvP " : string.Empty)
                        + (secondary
                            ? pvp ? "secondary effect total" : "Secondary effect total"
                            : pvp ? "effect chance scale" : "Effect chance scale"),
                    (secondary ? 2 : 0) + (pvp ? 1 : 0));
                row.HeadingInName = true;
                return row;
            }
            if (nkey.EndsWith("effectchancemultiplier", StringComparison.Ordinal))
            {
                string slot, rest;
                int slotOrder;
                bool modded;
                // ParseSlot has no entry for a plain "Primary 4 " prefix, so that case is detected
                // separately and given slot order 3 with an empty slot. A multiplier key that
                // matches neither falls through to the later cases.
                ParseSlot(key, out slot, out slotOrder, out modded, out rest);
                bool primaryFour = slot.Length == 0
                    && key.StartsWith("Primary 4 ", StringComparison.OrdinalIgnoreCase);
                if (slot.Length > 0 || primaryFour)
                {
                    bool pvp = Normalize(primaryFour
                        ? key.Substring("Primary 4 ".Length)
                        : rest).StartsWith("pvp", StringComparison.Ordinal);
                    return primaryFour
                        ? Slotted(item, "Effects", "Per attack", 4, pvp
                            ? "Primary 4 PvP effect chance scale"
                            : "Primary 4 effect chance scale",
                            string.Empty, 3, false, pvp ? 1 : 0)
                        : Slotted(item, "Effects", "Per attack", 4, pvp
                            ? "PvP effect chance scale"
                            : "Effect chance scale",
                            slot, slotOrder, modded, pvp ? 1 : 0);
                }
            }
            // PvP keys reuse the non-PvP layout by recursing on the key without "PvP - " and on
            // nkey without its first three characters. The label then gets a "PvP " prefix. Adding
            // 4 to RowOrder moves each PvP row past the plain kinds 0 to 3 of its group. The
            // exception is the native chance map, which is set to -1 so that it sits right after
            // its plain row at -2.
            if (key.StartsWith("PvP - ", StringComparison.OrdinalIgnoreCase))
            {
                GcoLayoutPlacement p = EffectsRow(
                    item,
                    key.Substring("PvP - ".Length),
                    nkey.Substring("pvp".Length));
                p.Label = "PvP " + LowerFirst(p.Label);
                p.RowOrder = nkey == "pvpnativechancemap"
                    ? -1 : p.RowOrder + 4;
                return p;
            }

            // Splits the key into type, group and leaf. With fewer than three parts the leaf is
            // the whole key, and with fewer than two the group is empty. The heading is the type,
            // and its order comes from the release prefix of nkey. The prefixes checked match the
            // headings that ApplyStructuralNames renames on the status effects page.
            string[] segments = key.Split(new[] { " - " }, StringSplitOptions.None);
            string type = segments.Length > 0 ? segments[0].Trim() : string.Empty;
            string group = segments.Length > 1 ? segments[1].Trim() : string.Empty;
            string leaf = segments.Length > 2 ? segments[2].Trim() : key;
            int release = nkey.StartsWith("unconditional", StringComparison.Ordinal) ? 0
                : nkey.StartsWith("onwet", StringComparison.Ordinal) ? 1
                : nkey.StartsWith("onstaggered", StringComparison.Ordinal) ? 2
                : nkey.StartsWith("onunaware", StringComparison.Ordinal) ? 3 : 4;
            string normalizedGroup = Normalize(group);
            // Row order is targetGroup times 8 plus kind. Kind never exceeds 4, so each target
            // group's rows stay below the next group's range. For example, a "Lightning" group
            // with a duration leaf gives 1 × 8 + 2 = 10.
            int targetGroup = normalizedGroup.StartsWith("immobilized", StringComparison.Ordinal) ? 0
                : normalizedGroup.StartsWith("lightning", StringComparison.Ordinal) ? 1
                : normalizedGroup.StartsWith("other", StringComparison.Ordinal) ? 2
                : 3;
            string normalizedLeaf = Normalize(leaf);
            int kind = normalizedLeaf.Contains("chancepercent") ? 0
                : normalizedLeaf.Contains("chancemultiplier") ? 1
                : normalizedLeaf.Contains("duration") ? 2
                : normalizedLeaf.Contains("damage") ? 3 : 4;
            // A chance-multiplier leaf is labelled "chance scale" after the group name, and all
            // exact-effect-name rows share one fixed label.
            string label = normalizedGroup.StartsWith(
                "exacteffectnames",
                StringComparison.Ordinal)
                ? "Exact effect name chances"
                : WeaponLabel(Capitalize(group) + " "
                    + (kind == 1 ? "chance scale" : leaf));
            GcoLayoutPlacement result = WeaponRow(item, "Effects", Capitalize(type), release, label, targetGroup * 8 + kind);
            result.HeadingInName = true;
            return result;
        }

        /// <summary>
        /// Builds a weapon row whose label comes from WeaponLabel(rest), then records the attack
        /// slot, its sort order and whether it is a modded slot.
        /// </summary>
        private static GcoLayoutPlacement Slotted(
            GcoLayoutWeaponItem item,
            string page,
            string heading,
            int headingOrder,
            string rest,
            string slot,
            int slotOrder,
            bool modded,
            int rowOrder)
        {
            GcoLayoutPlacement p = WeaponRow(
                item, page, heading, headingOrder, WeaponLabel(rest), rowOrder);
            p.Slot = slot;
            p.SlotOrder = slotOrder;
            p.ModdedSlot = modded;
            return p;
        }

        /// <summary>
        /// Splits an attack-slot prefix off the key and matches it case-insensitively, with the
        /// first matching entry winning. Modded and plain prefixes share a slot name and order and
        /// differ only in the modded flag. For example, "Modded primary 3 X" gives P3, order 2,
        /// modded true and rest "X". A key with no listed prefix gives an empty slot, order 0, not
        /// modded, with the whole key as rest.
        /// </summary>
        private static void ParseSlot(
            string key,
            out string slot,
            out int slotOrder,
            out bool modded,
            out string rest)
        {
            foreach (var pair in new[]
            {
                new Tuple<string, string, int, bool>("Primary 1 ", "P1", 0, false),
                new Tuple<string, string, int, bool>("Primary 2 ", "P2", 1, false),
                new Tuple<string, string, int, bool>("Primary 3 ", "P3", 2, false),
                new Tuple<string, string, int, bool>("Modded primary 2 ", "P2", 1, true),
                new Tuple<string, string, int, bool>("Modded primary 3 ", "P3", 2, true),
                new Tuple<string, string, int, bool>("Modded primary 4 ", "P4", 3, true),
                new Tuple<string, string, int, bool>("Secondary ", "Sec", 4, false),
                new Tuple<string, string, int, bool>("Modded secondary ", "Sec", 4, true)
            })
            {
                if (key.StartsWith(pair.Item1, StringComparison.OrdinalIgnoreCase))
                {
                    slot = pair.Item2;
                    slotOrder = pair.Item3;
                    modded = pair.Item4;
                    rest = key.Substring(pair.Item1.Length);
                    return;
                }
            }
            slot = string.Empty;
            slotOrder = 0;
            modded = false;
            rest = key;
        }
    }
}
