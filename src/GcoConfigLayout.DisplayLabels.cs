/*
 * Turns layout rows (GcoLayoutPlacement) into display-ready labels, units and routing data, keyed
 * by lowercase letter-and-digit keys of the form Normalize produces. ApplyDisplayNames runs the
 * raw label through DisplayLabel, which sends controller bind rows on to ControllerDisplayLabel.
 * It then keeps the raw label in CommandLabel, splits chance rows into a build-up label and a
 * RandomChanceLabel, and ends with ApplyDisplayUnit. Finish later reads the resulting Label,
 * CommandLabel, Slot and Page to derive the Pvp flag, Branch, Feature and Systems. ItemById,
 * ItemForGateSuffix and FeatureIndex are linear scans over the shared static tables WeaponItems
 * and FeatureTitles.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace ZendeTra;

internal static partial class GcoConfigLayout
{
    /// <summary>
    /// Builds a weapon label in three steps: fixed phrase swaps, then dropping every word listed in
    /// UnitWords, then capitalising the result.
    /// </summary>
    private static string WeaponLabel(string text)
    {
        string label = text.Trim();
        // The swaps run before the split because some phrases span two words; "hyper armor" must
        // become one word before the per-word filter sees it.
        label = ReplaceWord(label, "backstab", "flank");
        label = ReplaceWord(label, "hyper armor", "hyperarmor");
        label = ReplaceWord(label, "rotation factor", "turn rate");
        label = ReplaceWord(label, "hit through mobs", "hit through enemies");
        label = ReplaceWord(label, "souls like", "souls-like");
        // Splitting on single spaces yields empty entries wherever spaces are doubled, so the loop
        // skips them.
        string[] words = label.Split(' ');
        List<string> keep = new List<string>(words.Length);
        foreach (string word in words)
        {
            if (word.Length == 0)
            {
                continue;
            }
            // Each word is lowercased before the lookup, so it only matches UnitWords entries
            // stored in lowercase.
            if (Array.IndexOf(UnitWords, word.ToLowerInvariant()) >= 0)
            {
                continue;
            }
            keep.Add(word);
        }
        // If every word was a unit word, the label from after the swaps is returned instead of an
        // empty string.
        return Capitalize(keep.Count > 0 ? string.Join(" ", keep) : label);
    }

    /// <summary>
    /// The checks run in order and the first match wins. For example, "damagemultiplierpercent"
    /// gives "×" because "multiplier" may appear anywhere in the key, whereas "factor" only counts
    /// at the end. So "rotationfactorpercent" skips that test and gives "%". The one key tested
    /// first returns seconds ahead of every suffix rule.
    /// </summary>
    private static string UnitOf(string nkey)
    {
        if (nkey == "attackdelayafterrollinvincibility")
        {
            return "s";
        }
        if (nkey.Contains("multiplier") || nkey.EndsWith("factor", StringComparison.Ordinal))
        {
            return "×";
        }
        if (nkey.EndsWith("percent", StringComparison.Ordinal))
        {
            return "%";
        }
        if (nkey.EndsWith("seconds", StringComparison.Ordinal))
        {
            return "s";
        }
        if (nkey.EndsWith("meters", StringComparison.Ordinal) || nkey.EndsWith("metres", StringComparison.Ordinal))
        {
            return "m";
        }
        if (nkey.EndsWith("degrees", StringComparison.Ordinal))
        {
            return "°";
        }
        return string.Empty;
    }

    /// <summary>
    /// Rewrites the row's label in place, records the raw label for command use, and finally sets
    /// the unit. DualAxes rows that carry a "Primary 4 " prefix and have no slot are moved into
    /// slot P4 instead.
    /// </summary>
    private static void ApplyDisplayNames(GcoLayoutPlacement p, string section, string nkey)
    {
        string rawLabel = p.Label;
        // Example: a DualAxes row keyed "primary4damage" with label "Primary 4 damage" and an
        // empty Slot becomes label "Damage" in slot P4.
        bool dualPrimary = p.ItemId == "DualAxes"
            && nkey.StartsWith("primary4", StringComparison.Ordinal)
            && p.Slot.Length == 0
            && rawLabel.StartsWith("Primary 4 ", StringComparison.Ordinal);

        string label = dualPrimary ? Capitalize(rawLabel.Substring("Primary 4 ".Length)) : rawLabel;
        string finalLabel;
        string randomChanceLabel = DisplayLabel(p, label, nkey);
        // The "PvP " prefix (4 characters) is removed so the switch below can match one wording
        // for both PvE and PvP rows.
        bool pvpRow = randomChanceLabel.StartsWith("PvP ", StringComparison.Ordinal);
        string displayRandomChanceLabel = pvpRow ? Capitalize(randomChanceLabel.Substring(4)) : randomChanceLabel;
        // Anything that is not a chance label maps to an empty string, which skips the split
        // below.
        string generalLabel = displayRandomChanceLabel switch
        {
            "Immobilized chance" => "Immobilized build-up",
            "Immobilized chance scale" => "Immobilized build-up scale",
            "Lightning chance" => "Lightning build-up",
            "Lightning chance scale" => "Lightning build-up scale",
            "Other effects chance" => "Other effects build-up",
            "Other effects chance scale" => "Other effects build-up scale",
            "Effect chance scale" => "Effect build-up scale",
            "Exact effect name chances" => "Build-up by effect name",
            _ => string.Empty
        };
        // Chance rows keep two wordings: RandomChanceLabel gets the chance text and Label gets the
        // build-up text. Example: "PvP lightning chance" gives the build-up label "PvP " +
        // LowerFirst("Lightning build-up") and the RandomChanceLabel "PvP " +
        // LowerFirst("Lightning chance").
        if (generalLabel.Length > 0)
        {
            string detailedLabel = displayRandomChanceLabel == "Exact effect name chances"
                ? "Chance by effect name"
                : displayRandomChanceLabel;
            p.RandomChanceLabel = pvpRow
                ? "PvP " + LowerFirst(detailedLabel)
                : detailedLabel;
            randomChanceLabel = pvpRow
                ? "PvP " + LowerFirst(generalLabel)
                : generalLabel;
        }
        finalLabel = randomChanceLabel;
        // CommandLabel is only filled while it is empty, so the first raw label survives repeated
        // passes. Label is only replaced when the display text differs or the row was moved to P4.
        if (finalLabel != rawLabel || dualPrimary)
        {
            if (p.CommandLabel.Length == 0)
            {
                p.CommandLabel = rawLabel;
            }
            p.Label = finalLabel;
        }
        // Setting CommandSlot to an empty string rather than null matters: Finish uses CommandSlot
        // ?? Slot, so the new P4 slot stays out of the Feature string.
        if (dualPrimary)
        {
            p.Slot = "P4";
            p.SlotOrder = 3;
            p.ModdedSlot = false;
            p.CommandSlot = string.Empty;
        }

        ApplyDisplayUnit(p, nkey);
    }

    /// <summary>
    /// Produces the display text for one row. The early returns are ordered, so the first rule that
    /// matches wins. Later rules edit a "core" label with any "PvP " prefix removed, then put the
    /// prefix back at the end.
    /// </summary>
    private static string DisplayLabel(GcoLayoutPlacement p, string label, string nkey)
    {
        // Non-PvP counter damage multiplier keys are checked before every other rule, so this name
        // always wins for them.
        if (nkey.EndsWith("counterdamagemultiplier", StringComparison.Ordinal) && !nkey.Contains("pvp"))
        {
            return "PvE counter damage";
        }

        if (label == "PvP damage modifiers")
        {
            return "Use per-weapon PvP rows";
        }

        // Legacy switch rows take their title from the weapon item and a topic derived from the
        // key.
        if (p.Tab == GcoLayoutTab.Misc && p.Group == "Legacy Weapon Switches")
        {
            GcoLayoutWeaponItem legacyItem = ItemById(p.ItemId);
            if (legacyItem != null)
            {
                // This relies on nkey beginning with "applymod"; the first 8 characters are cut
                // off without a check. Example: with a GateSuffix of "sledges", the key
                // "applymoddamageoptionsforsledges" becomes "damageoptionsforsledges", then
                // "damageoptions", then "damage", which gives the text "<Title>: Apply GCO damage
                // (legacy)".
                string remainder = nkey.Substring("applymod".Length);
                string suffix = "for" + legacyItem.GateSuffix;
                if (remainder.EndsWith(suffix, StringComparison.Ordinal))
                {
                    remainder = remainder.Substring(0, remainder.Length - suffix.Length);
                }
                if (remainder.EndsWith("options", StringComparison.Ordinal))
                {
                    remainder = remainder.Substring(0, remainder.Length - "options".Length);
                }
                // Remainders that are not listed fall back to Humanize.
                string topic = remainder switch
                {
                    "animation" => "attack animation",
                    "attackmovementandlunge" => "attack movement and lunge",
                    "attackrotation" => "attack turning",
                    "blockingandparry" => "blocking and parry",
                    "counterdamage" => "counter damage",
                    "damage" => "damage",
                    "hitray" => "hit rays",
                    "hitstop" => "hit stop",
                    "hyperarmor" => "hyperarmor",
                    "multitargetpenalty" => "multiple targets",
                    "pvp" => "PvP",
                    "resources" => "stamina and durability",
                    "sneak" => "sneak and noise",
                    "staggeringbehavior" => "stagger",
                    _ => Humanize(remainder)
                };
                return (legacyItem.Sdw ? "[SDW] " : string.Empty) + legacyItem.Title + ": Apply GCO " + topic + " (legacy)";
            }
        }

        // Controller binding rows hand the key without its "bind" prefix to
        // ControllerDisplayLabel.
        if (p.Tab == GcoLayoutTab.Controller && nkey.StartsWith("bind", StringComparison.Ordinal))
        {
            return ControllerDisplayLabel(nkey.Substring("bind".Length), label);
        }
        if (p.Tab == GcoLayoutTab.TargetLockOn)
        {
            // Only the Toggle Mode and Hold Mode groups get a prefix; other lock-on rows only get
            // the "(shared)" rewording and then fall through to the later rules.
            string prefix = p.Group == "Toggle Mode" ? "Toggle" : p.Group == "Hold Mode" ? "Hold" : string.Empty;
            if (prefix.Length > 0 && label == "Enabled")
            {
                return prefix + " lock-on";
            }
            if (prefix.Length > 0 && label == "Key")
            {
                return prefix + " lock-on key";
            }
            label = label switch
            {
                "Melee range (both modes)" => "Melee lock range (shared)",
                "Ranged range (both modes)" => "Ranged lock range (shared)",
                _ => label.Replace("(both modes)", "(shared)")
            };
        }

        if (p.Tab == GcoLayoutTab.Controller && p.Group == "Setup" && label == "Enabled")
        {
            return "Controller overrides";
        }

        if (label == "Enabled" && (p.Page == "Running Attack" || p.Page == "Jump Attack" || p.Page == "Roll Attack"))
        {
            // Page names are passed through LowerFirst before matching, and every page that is not
            // a running or jump page lands on the default "Roll attack" arm. Only the three attack
            // pages reach this point.
            return LowerFirst(p.Page) switch
            {
                "running Attack" => "Running attack",
                "jump Attack" => "Jump attack",
                _ => "Roll attack",
            };
        }

        if (p.Tab == GcoLayoutTab.Bonuses)
        {
            if (label == "Stacks with other bonuses")
            {
                // The Sneak & Noise and Counter Damage groups get short family names; any other
                // group name is used as it is.
                string family = p.Group == "Sneak & Noise" ? "Sneak"
                    : p.Group == "Counter Damage" ? "Counter"
                    : p.Group;
                return family + " stacks with bonuses";
            }
            if (label == "Scaling base")
            {
                return "Sneak scaling base";
            }
        }

        if (p.Tab == GcoLayoutTab.StaggerHyperarmor && p.Group == "Hyperarmor"
            && (label == "Damage taken" || label == "Knockback taken"))
        {
            return "Hyperarmor " + LowerFirst(label);
        }

        if (label == "Use alternate moveset" && p.ItemId == "Sledges")
        {
            return "Alternate sledge moveset";
        }

        // "Reset" is turned into "Set" before the replacements, so a reset label can then match
        // the "Set … to vanilla" patterns.
        if (label.StartsWith("Reset ", StringComparison.Ordinal))
        {
            label = "Set " + label.Substring("Reset ".Length);
        }
        label = label
            .Replace("Set all All Magic ", "Set all Magic ")
            .Replace("Apply GCO resources", "Apply GCO stamina and durability")
            .Replace("Set resources to vanilla", "Set stamina and durability to vanilla")
            .Replace("Apply GCO animation", "Apply GCO attack animation")
            .Replace("Set animation to vanilla", "Set attack animation to vanilla");

        bool pvp = label.StartsWith("PvP ", StringComparison.Ordinal);
        string core = pvp ? Capitalize(label.Substring("PvP ".Length)) : label;
        // Attack pages change how the generic movement, turn rate and hit stop labels are named
        // below.
        bool attackPage = p.Page == "Running Attack" || p.Page == "Jump Attack" || p.Page == "Roll Attack";

        if (core == "Movement modifier")
        {
            core = attackPage ? "Attack movement" : "Equipped speed";
        }
        if (core == "Turn rate" && attackPage)
        {
            core = "Attack turn rate";
        }
        // Hit stop is renamed on attack pages, and also on Attacks-tab rows in the three attack
        // groups.
        if (core == "Hit stop" && (attackPage || (p.Tab == GcoLayoutTab.Attacks && (p.Group == "Running Attacks" || p.Group == "Jump Attacks" || p.Group == "Roll Attacks"))))
        {
            core = "Hit stop duration";
        }

        // If the item is unknown, ItemById returns null and the row is treated as not a staff.
        bool isStaff = ItemById(p.ItemId)?.Staff ?? false;
        if (isStaff && (p.Heading == "Shield" || p.Heading == "Protection bubble"))
        {
            core = core switch
            {
                "Stagger mitigation" => "Shield stagger taken",
                "Knockback mitigation" => "Shield knockback taken",
                "Damage taken from players" => "PvP shield damage taken",
                _ => core
            };
        }

        // Example: "Stamina damage taken on blocked hit" becomes "Stamina damage taken".
        if (core.EndsWith(" damage taken on blocked hit", StringComparison.Ordinal))
        {
            core = core.Substring(0, core.Length - " on blocked hit".Length);
        }
        // On the status-effects group of the Bonuses tab, a trailing " scale" is dropped from
        // duration and damage rows.
        if (p.Tab == GcoLayoutTab.Bonuses && p.Group == StatusEffectsPage
            && (core.EndsWith(" duration scale", StringComparison.Ordinal)
                || core.EndsWith(" damage scale", StringComparison.Ordinal)))
        {
            core = core.Substring(0, core.Length - " scale".Length);
        }
        core = core.Replace(" reduction per level", " drop per level");
        // This matches exact strings only, after every edit above. A label the switch does not
        // list passes through unchanged.
        core = core switch
        {
            "Attack movement application mode" => "Attack movement window",
            "Movement application mode" => "Attack movement window",
            "Lunge application mode" => "Lunge window",
            "Block cancel mode" => "Block cancel window",
            "Hyperarmor mode" => "Hyperarmor window",
            "Effect application" => "Status effect rule",
            "Localize dodge and parry calculation (PvE)" => "Client-side dodge and parry (PvE)",
            "Localize dodge and parry calculation (PvP)" => "Client-side dodge and parry (PvP)",
            "Localization ping cap (ms)" => "Client-side ping cap",
            "Block emote canceling" => "No emote canceling",
            "Mitigation mode" => "Hyperarmor damage stage",
            "PvP damage modifiers" => "Use per-weapon PvP rows",
            "Stagger mode" => "Stagger power mode",
            "Stagger power value" => "Stagger power",
            "Blocking movement speed" => "Movement while blocking",
            "Enable running while blocking" => "Run while blocking",
            "Running while blocking movement speed" => "Run speed while blocking",
            "Use custom movement modifier" => "Custom equipped speed",
            "Other equipment movement modifier" => "Other gear equipped speed",
            "Tool movement modifier" => "Tool equipped speed",
            "Use custom other equipment movement modifier" => "Custom other gear equipped speed",
            "Use custom tool movement modifier" => "Custom tool equipped speed",
            "Restriction mode" => "Air attack limit",
            "Minimum velocity" => "Minimum speed",
            "Negative stamina action gate" => "Negative stamina actions",
            "Multi target damage penalty" => "Multi-target damage falloff",
            "Multi hit" => "Hit several targets",
            "Attack hitbox type" => "Hit ray fan",
            "Hitbox type" => "Hit ray fan",
            "Spear loyalty mode" => "Keep thrown spears",
            "Alternate environment hit ray" => "Separate terrain hit ray",
            "Stagger damage" => "Stagger power",
            "Flank damage enabled" => "Can flank",
            "Counter damage enabled" => "Can counter",
            "Flank ding enabled" => "Flank ding",
            "Use GCO dual wield config overwrite" => "GCO dual wield settings",
            "Use GCO dual wield skill scaling" => "GCO dual wield skill scaling",
            "Use GCO's alternate stamina calculation" => "GCO dual wield stamina",
            "Damage rate" => "Damage",
            "Stamina rate" => "Stamina cost",
            "Eitr rate" => "Eitr cost",
            "Health consumption rate" => "Health cost",
            "Block stamina consumption rate" => "Block stamina cost",
            "Durability consumption rate" => "Durability use",
            "Durability burn rate" => "Durability use",
            "Adrenaline rate" => "Adrenaline gain",
            "Adrenaline" => "Adrenaline gain",
            "Stamina recovery rate" => "Stamina regeneration",
            "Knockback force" => "Knockback",
            "Attack movement modifier" => "Attack movement",
            "Souls-like block stamina mode" => "Souls-like block stamina",
            "Attack animation speed" => "Attack speed",
            "Recovery animation speed" => "Recovery speed",
            "Animation speed" => "Attack speed",
            "Block cancel animation speed" => "Block cancel speed",
            "Damage taken during hyperarmor" => "Hyperarmor damage taken",
            "Stagger taken during hyperarmor" => "Hyperarmor stagger taken",
            "Knockback taken during hyperarmor" => "Hyperarmor knockback taken",
            "Block break threshold" => "Guard-break threshold",
            "Effective block angle" => "Block angle",
            "Blocking stamina regen" => "Stamina regeneration while blocking",
            "Parry window time" => "Parry window",
            "Souls-like block break" => "Souls-like guard break",
            "Stagger" => "Stagger power",
            "Start noise" => "Attack start noise",
            "Hit noise" => "Attack hit noise",
            "Damage to staggered enemy" => "Execution damage",
            "Hit ray size" => "Hit ray thickness",
            "Hit ray height" => "Hit ray start height",
            "Lock rotation after attack trigger" => "Lock turning from first hit",
            "Lock turning after hit" => "Lock turning after last hit",
            "Sprint turn rate" => "Run turn rate",
            "Always max damage in PvP" => "PvP always max damage",
            "Souls-like stamina base rate" => "Souls-like base guard boost",
            "Souls-like block stamina base rate" => "Souls-like base guard boost",
            "Bow spread" => "Spread (all bows)",
            "Base spread" => "Spread",
            "Durability" => "Max durability",
            "Resource HUD changes" => "GCO HUD bars",
            "Focus loss time" => "Lost target delay",
            "Rigid horizontal leeway" => "Hard horizontal edge",
            "Rigid vertical leeway" => "Hard vertical edge",
            "Use crosshair as lock-on visual" => "Crosshair as lock-on symbol",
            "Native chance map" => "Native chance remap",
            "Status meter decay (per second)" => "Status meter decay",
            "Mitigate unknown attackers" => "Hyperarmor without known attacker",
            "Clear meter when staggered" => "Clear stagger meter when staggered",
            "Dummy stagger threshold" => "Dummy poise",
            "Bow draw speed" => "Draw speed",
            "Bow draw turn rate" => "Draw turn rate",
            "Crossbow reload time" => "Reload time",
            "Dundr lightning chain chance per pellet" => "Lightning chain chance per pellet",
            "Himmin afl lightning chain chance" => "Himminafl lightning chain chance",
            "Hit ray added thickness" => "Extra hit ray thickness",
            "Spread floor" => "Minimum spread",
            "Spread hard floor" => "Lowest minimum spread",
            "Moving spread penalty floor" => "Lowest moving penalty",
            "Airborne spread penalty floor" => "Lowest airborne penalty",
            "Consume stamina on swing" => "Pay stamina per swing",
            "Drain run stamina during attacks and airborne" => "Run stamina drain in attacks and air",
            "Install default YAML configs" => "Install default YAML profiles",
            "No-placement-cost toggle allowed" => "Free building toggle allowed",
            "Toggle no placement cost" => "Toggle free building",
            "No-placement-cost key" => "Free building key",
            "Attack movement grounding" => "Attack movement in the air",
            _ => core,
        };
        // The "PvP " prefix that was removed above is restored in front of the lowered core label.
        return pvp ? "PvP " + LowerFirst(core) : core;
    }

    /// <summary>
    /// The action is the binding key without its "bind" prefix. The two lock-on actions keep their
    /// original label, and known pad inputs get short button names. Any other action gets a
    /// cleaned-up label plus a suffix that tells pad-layout binds apart from extra pad binds.
    /// </summary>
    private static string ControllerDisplayLabel(string action, string original)
    {
        if (action == "gcolockon" || action == "gcolockonhold")
        {
            return original;
        }

        string padName = action switch
        {
            "joybuttona" => "A",
            "joybuttonb" => "B",
            "joybuttonx" => "X",
            "joybuttony" => "Y",
            "joylbumper" => "LB",
            "joyrbumper" => "RB",
            "joyltrigger" => "LT",
            "joyrtrigger" => "RT",
            "joylstick" => "LS",
            "joyrstick" => "RS",
            "joyback" => "Back",
            "joystart" => "Start",
            "joyaltkeys" => "Modifier (alt keys)",
            "joylstickup" => "LS up",
            "joylstickdown" => "LS down",
            "joylstickleft" => "LS left",
            "joylstickright" => "LS right",
            "joyrstickup" => "RS up",
            "joyrstickdown" => "RS down",
            "joyrstickleft" => "RS left",
            "joyrstickright" => "RS right",
            "joydpadup" => "D-pad up",
            "joydpaddown" => "D-pad down",
            "joydpadleft" => "D-pad left",
            "joydpadright" => "D-pad right",
            _ => string.Empty
        };
        if (padName.Length > 0)
        {
            return padName;
        }

        bool gamepad = action.StartsWith("joy", StringComparison.Ordinal);
        // Example: the action "joyhide" with the original label "Joy hide" becomes
        // Capitalize("hide") + " (pad layout)". A non-"joy" action labelled "Cam zoom in" becomes
        // "Camera zoom in (extra pad bind)".
        string result = gamepad && original.StartsWith("Joy ", StringComparison.Ordinal)
            ? Capitalize(original.Substring("Joy ".Length))
            : original;
        result = result
            .Replace("Cam zoom", "Camera zoom")
            .Replace("Mini map", "Minimap")
            .Replace("Prev snap", "Previous snap")
            .Replace("Toggle hud", "Toggle HUD");
        if (result == "L shift")
        {
            result = "Left Shift";
        }
        return result + (gamepad ? " (pad layout)" : " (extra pad bind)");
    }

    /// <summary>
    /// Each check assigns Unit independently, so when several match, the last one wins. If none
    /// match, any Unit already set stays as it was.
    /// </summary>
    private static void ApplyDisplayUnit(GcoLayoutPlacement p, string nkey)
    {
        // Weapons-tab hit ray geometry rows are shown as multipliers, for example a key that
        // contains "hitray" and ends in "range".
        if (p.Tab == GcoLayoutTab.Weapons && nkey.Contains("hitray")
            && (nkey.EndsWith("range", StringComparison.Ordinal)
                || nkey.EndsWith("thickness", StringComparison.Ordinal)
                || nkey.EndsWith("startheight", StringComparison.Ordinal)
                || nkey.EndsWith("offset", StringComparison.Ordinal)
                || nkey.EndsWith("angle", StringComparison.Ordinal)))
        {
            p.Unit = "×";
        }
        // Plain "movementmodifier" keys only count as multipliers on the three attack pages;
        // elsewhere, only the named rate keys and soulslike base rates qualify.
        bool multiplierRow = nkey.EndsWith("staggerpowervalue", StringComparison.Ordinal)
            || nkey.EndsWith("attackmovementmodifier", StringComparison.Ordinal)
            || ((p.Page == "Running Attack" || p.Page == "Jump Attack" || p.Page == "Roll Attack")
                && nkey.EndsWith("movementmodifier", StringComparison.Ordinal))
            || nkey.EndsWith("blockstaminaconsumptionrate", StringComparison.Ordinal)
            || nkey.EndsWith("durabilityconsumptionrate", StringComparison.Ordinal)
            || nkey.EndsWith("durabilityburnrate", StringComparison.Ordinal)
            || nkey.EndsWith("healthconsumptionrate", StringComparison.Ordinal)
            || (nkey.Contains("soulslike") && nkey.EndsWith("baserate", StringComparison.Ordinal))
            || nkey is "runstaminaconsumptionrate"
                or "jumpstaminaconsumptionrate"
                or "dodgestaminaconsumptionrate"
                or "crouchstaminaconsumptionrate"
                or "staminarecoveryrate"
                or "playerhealingrate"
                or "globaladrenalinerate"
                or "playerbaseeitrregenrate"
                or "rollanimationspeed";
        if (multiplierRow)
        {
            p.Unit = "×";
        }
        if (nkey.Contains("focuslosstime") || nkey == "controllercombowindow")
        {
            p.Unit = "s";
        }
        if (nkey.Contains("lockonrange")
            || nkey == "falldamagebasestartheight"
            || nkey == "falldamagestartheightgainperjumplevel")
        {
            p.Unit = "m";
        }
        if (nkey.EndsWith("minimumvelocity", StringComparison.Ordinal)
            || nkey == "airbornehorizontaldecelerationfloor")
        {
            p.Unit = "m/s";
        }
        if (nkey.EndsWith("horizontalcameraleeway", StringComparison.Ordinal)
            || nkey.EndsWith("verticalcameraleeway", StringComparison.Ordinal))
        {
            p.Unit = "°";
        }
        if (nkey == "localizationpingcap")
        {
            p.Unit = "ms";
        }
        if (nkey == "statusmeterdecaypersecond" || nkey == "pvpstatusmeterdecaypersecond")
        {
            p.Unit = "/s";
        }
    }

    /// <summary>
    /// Derives routing data from the final labels, so it must run after ApplyDisplayNames. Pvp is
    /// sticky: once true it stays true, and it also turns on when the label mentions "pvp" or "from
    /// players" in any letter case.
    /// </summary>
    private static void Finish(GcoLayoutPlacement p)
    {
        p.Pvp = p.Pvp
            || p.Label.IndexOf("pvp", StringComparison.OrdinalIgnoreCase) >= 0
            || p.Label.IndexOf("from players", StringComparison.OrdinalIgnoreCase) >= 0;
        if (p.Tab == GcoLayoutTab.Weapons)
        {
            // An unknown GroupId falls back to the first weapon item, so WeaponItems needs at
            // least one entry.
            GcoLayoutWeaponItem item = ItemById(p.GroupId) ?? WeaponItems[0];
            p.Branch = item.Branch;
            // The Feature path is built from the staff item id, or for other items a token of the
            // page's command name, then a token of the effect heading on the status-effects page,
            // then the slot, then a token of the label.
            string commandRow = item.Staff
                ? item.Id
                : p.Page.Length > 0 ? Token(PageCommandName(p.Page)) : string.Empty;
            string effectRow = p.Page == StatusEffectsPage ? Token(HeadingCommandName(p.Heading)) : string.Empty;
            // An empty CommandSlot is not null, so it replaces Slot here. CommandLabel is
            // preferred, which keeps Feature tied to the raw label rather than the display
            // rewording.
            p.Feature = Join(commandRow, effectRow, p.CommandSlot ?? p.Slot, Token(p.CommandLabel.Length > 0 ? p.CommandLabel : p.Label));
        }
        else
        {
            // The Tab enum value is used as an index into TabBranches, which therefore needs an
            // entry for each tab that reaches this line.
            p.Branch = TabBranches[(int)p.Tab];
            p.Feature = Join(p.GroupId, Token(p.CommandLabel.Length > 0 ? p.CommandLabel : p.Label));
            p.LegacyFeature = p.LegacyLabel.Length > 0 ? Join(p.GroupId, Token(p.LegacyLabel)) : string.Empty;
        }
        p.Systems = ComputeSystems(p);
    }

    /// <summary>
    /// Returns the system names a row is filed under. General, Misc, Controller and lock-on rows
    /// get none.
    /// </summary>
    private static string[] ComputeSystems(GcoLayoutPlacement p)
    {
        switch (p.Tab)
        {
            case GcoLayoutTab.General:
            case GcoLayoutTab.Misc:
            case GcoLayoutTab.Controller:
            case GcoLayoutTab.TargetLockOn:
                return Array.Empty<string>();
            case GcoLayoutTab.ShieldsArmor:
                // Shields & Armor rows whose heading order is 4 or lower are also listed under
                // Blocking & Parry.
                return p.Heading.Length > 0 && p.HeadingOrder <= 4
                    ? new[] { "Shields & Armor", "Blocking & Parry" }
                    : new[] { "Shields & Armor" };
            case GcoLayoutTab.Weapons:
            {
                string system = WeaponRowSystem(p);
                return system.Length == 0 ? Array.Empty<string>() : new[] { system };
            }
            default:
                // Other tabs index TabSystems by the enum value.
                return new[] { TabSystems[(int)p.Tab] };
        }
    }

    /// <summary>
    /// Maps a weapon row's page to a system. Rows without a page are decided by staff heading or by
    /// Throwables label, and anything else gets an empty string, so ComputeSystems returns no
    /// systems for it.
    /// </summary>
    private static string WeaponRowSystem(GcoLayoutPlacement p)
    {
        switch (p.Page)
        {
            case "Damage":
                return "Damage";
            case "Bonus Damage":
                return "Bonuses";
            case "Stagger Dealt":
            case "Knockback":
            case "Hyperarmor":
                return "Stagger & Hyperarmor";
            case "Blocking & Parry":
                return "Blocking & Parry";
            case "Stamina & Durability":
                return "Player";
            case StatusEffectsPage:
                return "Effects";
            case FeatureSwitchesPage:
                // Feature switch rows are filed by their gate feature instead of by page.
                return GateSystem(p.GateFeature);
            case "":
                GcoLayoutWeaponItem item = ItemById(p.ItemId);
                if (item != null && item.Staff)
                {
                    return p.Heading switch
                    {
                        "Casting" => "Attacks",
                        "Damage, stagger and noise" or "Summons" => "Damage",
                        _ => "Blocking & Parry"
                    };
                }
                if (p.ItemId == "Throwables")
                {
                    // This compares the display label, so it only works as intended after
                    // ApplyDisplayNames has run.
                    return p.Label == "Stamina cost" ? "Player" : p.Label == "Damage" ? "Damage" : "Attacks";
                }
                return string.Empty;
            default:
                return "Attacks";
        }
    }

    /// <summary>
    /// An empty feature maps to no system, and unknown features default to "Attacks".
    /// </summary>
    private static string GateSystem(string feature)
    {
        switch (feature)
        {
            case "":
                return string.Empty;
            case "damage":
            case "pvp":
                return "Damage";
            case "execution":
            case "counterdamage":
            case "flanking":
            case "stealthattributes":
                return "Bonuses";
            case "knockback":
            case "staggering":
            case "hyperarmor":
                return "Stagger & Hyperarmor";
            case "blocking":
                return "Blocking & Parry";
            case "resources":
                return "Player";
            default:
                return "Attacks";
        }
    }

    /// <summary>
    /// Magic items share one filter name; every other item uses its identity title, with the [SDW]
    /// prefix when flagged.
    /// </summary>
    internal static string WeaponFilterName(GcoLayoutWeaponItem item)
    {
        return item.Family == "Magic" ? "Magic" : (item.Sdw ? "[SDW] " : string.Empty) + item.IdentityTitle;
    }

    /// <summary>
    /// Pages that are not listed pass through unchanged.
    /// </summary>
    internal static string PageCommandName(string page)
    {
        return page switch
        {
            "Running Attack" => "Running",
            "Jump Attack" => "Jump",
            "Roll Attack" => "Roll",
            "Attack Animation" => "Timing",
            FeatureSwitchesPage => "General",
            "Bonus Damage" => "Bonuses",
            "Stagger Dealt" => "Stagger",
            "Movement & Turning" => "Motion",
            "Hit Rays & Targets" => "Hit Detection",
            "Blocking & Parry" => "Blocking",
            "Stamina & Durability" => "Resources",
            StatusEffectsPage => "Effects",
            _ => page
        };
    }

    /// <summary>
    /// Returns the first item whose Id matches, ignoring letter case, or null. A null id matches
    /// nothing.
    /// </summary>
    internal static GcoLayoutWeaponItem ItemById(string id)
    {
        foreach (GcoLayoutWeaponItem item in WeaponItems)
        {
            if (item.Id.Equals(id, StringComparison.OrdinalIgnoreCase))
            {
                return item;
            }
        }
        return null;
    }

    /// <summary>
    /// Items with an empty GateSuffix are skipped, so an empty suffix never matches any item.
    /// </summary>
    private static GcoLayoutWeaponItem ItemForGateSuffix(string suffix)
    {
        foreach (GcoLayoutWeaponItem item in WeaponItems)
        {
            if (item.GateSuffix.Length > 0 && item.GateSuffix == suffix)
            {
                return item;
            }
        }
        return null;
    }

    /// <summary>
    /// Returns the position of the first FeatureTitles entry whose first element equals the token
    /// exactly, or -1.
    /// </summary>
    private static int FeatureIndex(string token)
    {
        for (int i = 0; i < FeatureTitles.Length; i++)
        {
            if (FeatureTitles[i].Item1 == token)
            {
                return i;
            }
        }
        return -1;
    }

    /// <summary>
    /// Copies the listed layout properties. Branch, Feature, LegacyFeature and Systems are not
    /// copied, so Finish has to run on the clone to set them.
    /// </summary>
    private static GcoLayoutPlacement Clone(GcoLayoutPlacement p)
    {
        return new GcoLayoutPlacement
        {
            Tab = p.Tab,
            Group = p.Group,
            GroupId = p.GroupId,
            GroupOrder = p.GroupOrder,
            Family = p.Family,
            ItemId = p.ItemId,
            Page = p.Page,
            PageOrder = p.PageOrder,
            Heading = p.Heading,
            HeadingOrder = p.HeadingOrder,
            Slot = p.Slot,
            SlotOrder = p.SlotOrder,
            ModdedSlot = p.ModdedSlot,
            Label = p.Label,
            RandomChanceLabel = p.RandomChanceLabel,
            CommandSlot = p.CommandSlot,
            Unit = p.Unit,
            RowOrder = p.RowOrder,
            Beta = p.Beta,
            GroupBeta = p.GroupBeta,
            PageBeta = p.PageBeta,
            Pvp = p.Pvp,
            Hidden = p.Hidden,
            Retired = p.Retired,
            Sdw = p.Sdw,
            Master = p.Master,
            HeadingInName = p.HeadingInName,
            CommandLabel = p.CommandLabel,
            LegacyLabel = p.LegacyLabel,
            LegacyBranch = p.LegacyBranch,
            LegacyGroupFeature = p.LegacyGroupFeature,
            GateFeature = p.GateFeature,
            Placed = p.Placed
        };
    }

    /// <summary>
    /// Null or empty input gives an empty string. Otherwise only letters and digits are kept,
    /// lowercased, and then the listed plurals are folded anywhere in the string. Example: "Stagger
    /// Multipliers (Weapons)" becomes "staggermultiplierweapon".
    /// </summary>
    internal static string Normalize(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }
        StringBuilder builder = new StringBuilder(value.Length);
        foreach (char c in value)
        {
            if (char.IsLetterOrDigit(c))
            {
                builder.Append(char.ToLowerInvariant(c));
            }
        }
        return builder.ToString()
            .Replace("weapons", "weapon")
            .Replace("multipliers", "multiplier")
            .Replace("twahanded", "twohanded");
    }
}
