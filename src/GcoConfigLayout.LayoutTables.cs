/*
 * Static text helpers and lookup tables for a tabbed settings layout: the tabs in three name
 * forms, the groups under each tab, weapon pages, feature titles, crosshair row labels and
 * controller key lists. Token squeezes a title into an identifier-like form, Humanize splits a
 * camel-case key into words, Join builds underscore-separated names, and Capitalize, LowerFirst
 * and ReplaceWord adjust case while keeping the source's capitalization. WeaponItems and
 * GlobalRows are filled by builder calls when the class is first initialized, so the static fields
 * they read must already be set.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace ZendeTra
{
    internal static partial class GcoConfigLayout
    {
        /// <summary>
        /// Drops every character that is not a letter or digit and uppercases the first kept
        /// character and each one that follows a dropped run; other letters keep their case.
        /// Example: "Target Lock-On" gives "TargetLockOn", and "Weapon YAML" gives "WeaponYAML".
        /// Null or all-whitespace input gives an empty string.
        /// </summary>
        internal static string Token(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return string.Empty;
            }

            StringBuilder result = new StringBuilder(text.Length);
            bool capitalizeNext = true;
            foreach (char character in text)
            {
                if (!char.IsLetterOrDigit(character))
                {
                    capitalizeNext = true;
                    continue;
                }

                result.Append(capitalizeNext ? char.ToUpperInvariant(character) : character);
                capitalizeNext = false;
            }

            return result.ToString();
        }

        /// <summary>
        /// Joins the parts with '_', skipping null and empty parts so no doubled or stray
        /// separators appear, e.g. ("a", "", "b") gives "a_b". Whitespace-only parts are not
        /// skipped.
        /// </summary>
        private static string Join(params string[] parts)
        {
            StringBuilder result = new StringBuilder();
            foreach (string part in parts)
            {
                if (string.IsNullOrEmpty(part))
                {
                    continue;
                }

                if (result.Length > 0)
                {
                    result.Append('_');
                }

                result.Append(part);
            }

            return result.ToString();
        }

        /// <summary>
        /// A key that already contains a space is passed to WeaponLabel as it stands.
        /// </summary>
        internal static string Humanize(string key)
        {
            string raw = (key ?? string.Empty).Trim();
            if (raw.Length == 0)
            {
                return raw;
            }

            if (raw.IndexOf(' ') >= 0)
            {
                return WeaponLabel(raw);
            }

            // Inserts a space only where an uppercase letter follows a lowercase one, so
            // "AttackSpeed" becomes "Attack Speed" but an acronym run like "HUDBars" stays whole.
            StringBuilder result = new StringBuilder(raw.Length + 8);
            for (int index = 0; index < raw.Length; index++)
            {
                char character = raw[index];
                if (index > 0 && char.IsUpper(character) && char.IsLower(raw[index - 1]))
                {
                    result.Append(' ');
                }

                result.Append(character);
            }

            // The split turns "PvP" into "Pv P", so every such occurrence is rejoined before the
            // label is finished.
            return WeaponLabel(result.Replace("Pv P", "PvP").ToString());
        }

        /// <summary>
        /// Uppercases only the first character with the invariant culture; null or empty input is
        /// returned unchanged.
        /// </summary>
        private static string Capitalize(string text)
        {
            return string.IsNullOrEmpty(text)
                ? text
                : char.ToUpper(text[0], CultureInfo.InvariantCulture) + text.Substring(1);
        }

        /// <summary>
        /// Lowers the first character only when the second is lowercase, so "Damage" becomes
        /// "damage" while "HUD" and one-character strings are left alone.
        /// </summary>
        private static string LowerFirst(string text)
        {
            return text.Length > 1 && char.IsLower(text[1])
                ? char.ToLowerInvariant(text[0]) + text.Substring(1)
                : text;
        }

        /// <summary>
        /// Replaces only the first case-insensitive occurrence, wherever it sits in the text, and
        /// capitalizes the new value when the matched text began with an uppercase letter. Example:
        /// ("Damage bonus", "damage", "harm") gives "Harm bonus".
        /// </summary>
        private static string ReplaceWord(string text, string oldValue, string newValue)
        {
            int index = text.IndexOf(oldValue, StringComparison.OrdinalIgnoreCase);
            if (index < 0)
            {
                return text;
            }

            string replacement = char.IsUpper(text[index]) ? Capitalize(newValue) : newValue;
            return text.Substring(0, index) + replacement + text.Substring(index + oldValue.Length);
        }
    /// <summary>
    /// Display titles of the tabs. TabBranches and TabSystems hold 17 entries in the same tab
    /// order, so adding or moving a tab means editing all three arrays at the same position.
    /// </summary>
    internal static readonly string[] TabTitles = new string[]
    {
        "General",
        "Weapons",
        "Shields & Armor",
        "Player",
        "Movement",
        "Attacks",
        "Damage",
        "Bonuses & Status",
        "Stagger & Hyperarmor",
        "Blocking & Parry",
        "Enemies",
        "Target Lock-On",
        "Interface",
        "Controller",
        "Weapon YAML",
        "Debug",
        "Misc"
    };

    /// <summary>
    /// Mostly Token of the matching title, with shorter forms for some tabs ("Bonuses", "YAML").
    /// </summary>
    internal static readonly string[] TabBranches = new string[]
    {
        "General",
        "",
        "ShieldsArmor",
        "Player",
        "Movement",
        "Attacks",
        "Damage",
        "Bonuses",
        "StaggerHyperarmor",
        "BlockingParry",
        "Enemies",
        "TargetLockOn",
        "Interface",
        "Controller",
        "YAML",
        "Debug",
        "Misc"
    };

    internal static readonly string[] TabSystems = new string[]
    {
        "General",
        "Weapons",
        "Shields & Armor",
        "Player",
        "Movement",
        "Attacks",
        "Damage",
        "Bonuses",
        "Stagger & Hyperarmor",
        "Blocking & Parry",
        "Enemies",
        "Target Lock-On",
        "Interface",
        "Controller",
        "YAML",
        "Debug",
        "Misc"
    };

    /// <summary>
    /// Group headings per tab, keyed by the tab enum. Weapons has no entry, so reading it with the
    /// indexer would throw KeyNotFoundException; the weapon tab's page names are in WeaponPages.
    /// </summary>
    internal static readonly Dictionary<GcoLayoutTab, string[]> TabGroups = new Dictionary<GcoLayoutTab, string[]>
    {
        { GcoLayoutTab.General, new[] { "Mod", "Rulesets", "Personal", "Menu & Language", "Multiplayer", "Compatibility" } },
        { GcoLayoutTab.ShieldsArmor, new[] { "Bucklers", "Medium Shields", "Tower Shields", "Light Armor", "Medium Armor", "Heavy Armor", "Other Gear" } },
        { GcoLayoutTab.Player, new[] { "Base Stats", "Stamina & Adrenaline", "Eitr & Healing", "Food & Meads", "Gear Durability", "Input buffering", "Equip/Unequip" } },
        { GcoLayoutTab.Movement, new[] { "Walk, Run & Crouch", "Dodge & Action Rules", "Jumping & Air Control", "Fall Damage", "Equipment Swapping" } },
        { GcoLayoutTab.Attacks, new[] { "Movement & Lunge", "Turning", "Attack Animation", "Hit Stop", "Hit Rays & Targets", "Running Attacks", "Jump Attacks", "Roll Attacks" } },
        { GcoLayoutTab.Damage, new[] { "Damage Dealt", "Damage Taken", "Buildings", "PvP" } },
        { GcoLayoutTab.Bonuses, new[] { "Sneak & Noise", "Flank", "Execution", "Counter Damage", "Status Effects" } },
        { GcoLayoutTab.StaggerHyperarmor, new[] { "Stagger & Poise", "Hyperarmor", "Knockback" } },
        { GcoLayoutTab.BlockingParry, new[] { "Block", "Parry", "Damage Through Block" } },
        { GcoLayoutTab.Enemies, new[] { "Attack Power", "Stagger & Poise", "Movement & Animation", "Size & Reach" } },
        { GcoLayoutTab.TargetLockOn, new[] { "Toggle Mode", "Hold Mode", "Visuals" } },
        { GcoLayoutTab.Interface, new[] { "Crosshair", "HUD Bars", "Weapon Particles" } },
        { GcoLayoutTab.Controller, new[] { "Setup", "Target Lock-On", "Movement & Camera", "Combat", "Items & Hotbar", "Building", "Map", "Menus & Chat", "Radial & Emotes", "Generic Pad Buttons" } },
        { GcoLayoutTab.Yaml, new[] { "Profiles", "Generator", "Editor", "Files" } },
        { GcoLayoutTab.Debug, new[] { "Logging", "Debug Mode", "Test Dummy", "Sparring Partners" } },
        { GcoLayoutTab.Misc, new[] { "Fallen Warriors", "Legacy Weapon Switches", "F1 View Filters", "Unsorted" } }
    };

    internal static readonly string[] WeaponFamilies = new string[] { "One-Handed", "Two-Handed", "Dual (Native)", "Ranged", "Magic", "Other" };
    /// <summary>
    /// The 11 damage type names, all lowercase.
    /// </summary>
    private static readonly string[] BlockedDamageTypes = new string[]
    {
        "generic", "blunt", "slash", "pierce", "chop", "pickaxe",
        "fire", "frost", "lightning", "poison", "spirit"
    };
    internal static readonly string[] StaffNames = new[] {
        "Dead Raiser", "Dundr", "Echo Spike", "Lightning Strike",
        "Northern Vengeance", "Spirit Caller", "Staff of Embers",
        "Staff of Fracturing", "Staff of Frost", "Staff of Protection",
        "Staff of the Wild", "Trollstav"
    };
    /// <summary>
    /// Runs during class initialization. Fields declared above it in this file are already set,
    /// while those below it, such as FeatureTitles and ShieldPseudoItem, are still null at that
    /// moment.
    /// </summary>
    internal static readonly GcoLayoutWeaponItem[] WeaponItems = BuildWeaponItems();
    internal static readonly string[] WeaponPages = new string[] { "Feature Switches", "Ranged", "Grappling", "Throwing", "Area Attack", "Damage", "Stagger Dealt", "Knockback", "Bonus Damage", "Hyperarmor", "Movement & Turning", "Attack Animation", "Hit Rays & Targets", "Blocking & Parry", "Stamina & Durability", "Status Effects", "Running Attack", "Jump Attack", "Roll Attack" };

    /// <summary>
    /// Pairs a lowercase feature key with its display phrase; the phrases are lowercase except
    /// "PvP".
    /// </summary>
    private static readonly (string Feature, string Title)[] FeatureTitles = new[]
    {
        ("damage", "damage"), ("execution", "execution"), ("staggering", "stagger"),
        ("hyperarmor", "hyperarmor"), ("counterdamage", "counter damage"), ("flanking", "flank"),
        ("hitstop", "hit stop"), ("knockback", "knockback"), ("blocking", "blocking and parry"),
        ("attackmovement", "attack movement and lunge"), ("attackrotation", "attack turning"),
        ("animation", "animation"), ("hitray", "hit rays"), ("multitargetpenalty", "multiple targets"),
        ("stealthattributes", "sneak and noise"), ("pvp", "PvP"), ("resources", "resources"),
        ("runningattacks", "running attacks"), ("jumpattacks", "jump attacks"), ("spread", "spread"), ("rollattacks", "roll attacks")
    };

    /// <summary>
    /// Built during class initialization, after the fields above it; ReticleRows, the controller
    /// key lists and the other fields below it are still null while BuildGlobalRows runs.
    /// </summary>
    private static readonly Dictionary<string, GcoLayoutPlacement> GlobalRows = BuildGlobalRows();
    /// <summary>
    /// Maps each lowercase crosshair setting key to the label shown on its row.
    /// </summary>
    private static readonly (string Key, string Label)[] ReticleRows = new[]
    {
        ("shape", "Shape"), ("color", "Color"), ("size", "Size"), ("armlength", "Arm length"),
        ("thickness", "Thickness"), ("gap", "Center gap"), ("centerdot", "Center dot"), ("dotsize", "Dot size"),
        ("tshape", "T shape"), ("outline", "Outline"), ("outlinewidth", "Outline width"), ("outlinecolor", "Outline color"),
        ("glow", "Glow"), ("glowcolor", "Glow color"), ("glowsize", "Glow size"), ("glowstrength", "Glow strength"),
        ("glowhotcore", "Glow hot core"), ("chromaticaberration", "Chromatic aberration"), ("chromaticseparation", "RGB separation"),
        ("chromaticangle", "RGB angle"), ("chromaticopacity", "RGB opacity")
    };

    /// <summary>
    /// Lowercase control keys, one array per area; the array names follow the Controller groups in
    /// TabGroups (Movement &amp; Camera, Combat, Items &amp; Hotbar, Building, Map, Menus &amp;
    /// Chat, Radial &amp; Emotes).
    /// </summary>
    private static readonly string[] ControllerMovement = new[] { "forward", "backward", "left", "right", "run", "joyrun", "autorun", "togglewalk", "crouch", "joycrouch", "jump", "joyjump", "altdodge", "joydodge", "sit", "joysit", "camzoomin", "camzoomout", "joycamzoomin", "joycamzoomout", "joymotionsensor" };
    private static readonly string[] ControllerCombat = new[] { "attack", "joyattack", "secondaryattack", "joysecondaryattack", "block", "joyblock", "hide", "joyhide", "use", "joyuse" };
    private static readonly string[] ControllerItems = new[] { "joyhotbarleft", "joyhotbarright", "joyhotbaruse", "inventory", "joyinventory", "autopickup", "joyautopickup", "gp", "joygp" };
    private static readonly string[] ControllerBuilding = new[] { "buildmenu", "joybuildmenu", "altplace", "joyaltplace", "joyplace", "remove", "joyremove", "joyrotate", "joyrotateright", "joynextsnap", "joyprevsnap" };
    private static readonly string[] ControllerMap = new[] { "map", "joymap", "mapzoomin", "mapzoomout", "joymapzoomin", "joymapzoomout", "joyminimapzoomin", "joyminimapzoomout" };
    private static readonly string[] ControllerMenus = new[] { "chat", "chatup", "chatdown", "scrollchatup", "scrollchatdown", "joychat", "joyscrollchatup", "joyscrollchatdown", "console", "escape", "joymenu", "joystart", "joyback", "tab", "tableft", "tabright", "joytableft", "joytabright", "joytogglehud", "lshift" };
    private static readonly string[] ControllerRadial = new[] { "openradial", "joyradial", "joyradialback", "joyradialclose", "joyradialinteract", "joyradialsecondaryinteract", "radialsecondaryinteract", "openemote" };
    private static readonly string[] ThrowableKeys = new[] { "staminaconsumptionrate", "damagemultiplier", "projectilespeedmultiplier", "throwanimationspeedmultiplier" };
    /// <summary>
    /// A fixed item labelled "Shield", with empty text fields and all flags false.
    /// </summary>
    private static readonly GcoLayoutWeaponItem ShieldPseudoItem = new GcoLayoutWeaponItem(0, "Shield", "Shield", string.Empty, string.Empty, string.Empty, false, false, false, null);

    /// <summary>
    /// Unit words in lowercase, with both "meters" and "metres" spellings.
    /// </summary>
    private static readonly string[] UnitWords = new[] { "multiplier", "percent", "seconds", "meters", "metres", "degrees" };

    /// <summary>
    /// Thirteen system names. Most also appear in TabSystems, but "Effects" does not, and General,
    /// Weapons, YAML, Debug and Misc are absent.
    /// </summary>
    internal static readonly string[] SystemNames = new string[]
    {
        "Shields & Armor", "Player", "Movement", "Attacks", "Damage", "Bonuses",
        "Stagger & Hyperarmor", "Blocking & Parry", "Effects", "Enemies",
        "Target Lock-On", "Interface", "Controller"
    };

    }
}
