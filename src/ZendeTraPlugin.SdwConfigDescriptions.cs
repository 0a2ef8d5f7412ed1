/*
 * Builds the help text shown for one configuration entry in an SDW weapon-category section, and
 * leaves entries from other sections untouched. The section is first resolved to a category
 * definition. The key is then normalized and split into an attack-slot owner (compared against
 * Jump, Running, Secondary and Primary1) and the remaining setting name. Jump settings that have
 * an authored sword default get the caller's text rebuilt, with its recommended-default sentence
 * replaced. Every other setting is matched by name in a switch that returns fixed wording, with
 * slot- and category-specific clauses appended. Anything the switch does not claim falls back to
 * the caller's description.
 */
using BepInEx;
using BepInEx.Configuration;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace ZendeTra
{
    public sealed partial class ZendeTraPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Returns either a replacement description or the passed-in description unchanged. The
        /// unchanged text is returned in three cases: the section is not an SDW category, the
        /// setting name matches no case, or a case limited to certain owners breaks out for another
        /// owner.
        /// </summary>
        private static string DescribeSdwConfigEntry(string section, string prettyKey, string description)
        {
            // Combines two IndexOf results and returns the earlier position, treating a negative
            // value as not found. For example, (-1, 7) gives 7, (12, 7) gives 7, and (-1, -1)
            // gives -1, so callers still test for a negative value afterwards.
            static int Earliest(int first, int second)
            {
                if (first >= 0)
                {
                    return second >= 0 ? Math.Min(first, second) : first;
                }
                // Here first is negative, so second is returned as is, which is -1 when neither
                // marker was found.
                return second;
            }

            // The category definition is needed below for the per-category wording; the second
            // output is not used here.
            if (!TryGetSdwConfigSection(
                    section,
                    out SdwCategoryDefinition categoryDefinition,
                    out _))
            {
                // Sections that do not resolve to an SDW category keep whatever description the
                // caller supplied.
                return description;
            }

            // All switch labels below are lowercase words run together, so matching depends on the
            // normalized key reaching that form once the slot prefix is removed.
            string normalizedKey = NormalizeCommandKey(prettyKey);
            // The bool result is not checked; only the out values are used. A null ownedSetting
            // fails every comparison, matches no switch case and ends at the final fallback.
            TryStripAttackSlotPrefix(normalizedKey, out string? settingOwner, out string? ownedSetting);
            // Jump's moveset selector is handled before the Jump default branch and before the
            // general "used" case, so it gets its own wording.
            if (settingOwner == "Jump" && ownedSetting == "used")
            {
                return "Underlying SDW moveset used for this category's jump attack. Recommended default is Primary1. Jump tuning is independent of the ordinary primary slot; the selection remains configurable.";
            }
            // Only Jump settings for which an authored sword jump default is found take this path.
            // Other Jump settings fall through to the switch with the Jump comparison clause.
            if (settingOwner == "Jump" && TryGetSwordJumpGooDefault(
                    ownedSetting,
                    out object authoredSwordDefault))
            {
                // These three markers each mark where a recommended-default clause starts in the
                // caller's description. The earliest one found is cut out so it can be replaced by
                // the copied-default sentence.
                const string ordinaryAuthoredClause = " Recommended ";
                const string earlierSdwAuthoredClause = " The recommended settings use ";
                const string axeAuthoredClause = "; 2H Axe jump attack defaults";
                // Nested calls take the minimum of the three positions, ignoring markers that were
                // not found.
                int authoredDefaultClause = Earliest(
                        Earliest(
                            description.IndexOf(ordinaryAuthoredClause, StringComparison.Ordinal),
                            description.IndexOf(earlierSdwAuthoredClause, StringComparison.Ordinal)),
                        description.IndexOf(axeAuthoredClause, StringComparison.Ordinal));
                // If no marker is present, the description is kept whole and the default sentence
                // is simply appended.
                string validationDescription = description;
                if (authoredDefaultClause >= 0)
                {
                    // Searches for the end of the clause's sentence, starting at the clause. For
                    // "Multiplier for X. Recommended default is 1. Global still applies.", the
                    // clause starts at 17. The kept text is "Multiplier for X." plus " Global
                    // still applies.". When no ". " follows, everything after the clause start is
                    // dropped.
                    int sentenceEnd = description.IndexOf(". ", authoredDefaultClause, StringComparison.Ordinal);
                    validationDescription = description.Substring(0, authoredDefaultClause)
                        + (sentenceEnd >= 0 ? description.Substring(sentenceEnd + 1) : string.Empty);
                    // Trimming removes spaces left at the cut. The full stop is then guaranteed,
                    // so the appended sentence follows a complete sentence.
                    validationDescription = validationDescription.TrimEnd();
                    if (!validationDescription.EndsWith(".", StringComparison.Ordinal))
                    {
                        validationDescription += ".";
                    }
                }
                // A compatibility default looked up by section and the unnormalized key takes
                // precedence over the authored sword default when one exists.
                object effectiveJumpDefault = TryGetSdwGooDefault(
                        section,
                        prettyKey,
                        out object compatibilityJumpDefault)
                    ? compatibilityJumpDefault
                    : authoredSwordDefault;
                // Invariant culture keeps a decimal point in the text whatever the player's
                // locale, so 0.5 prints as "0.5" rather than "0,5". A null conversion result
                // becomes an empty string.
                string defaultDescription = Convert.ToString(
                    effectiveJumpDefault,
                    CultureInfo.InvariantCulture) ?? string.Empty;
                return validationDescription
                    + " The recommended settings copy the authored 1H sword jump default: "
                    + defaultDescription
                    + ". This SDW setting remains independently editable. SDW hit-ray geometry and collision settings are retained.";
            }
            // This sentence is appended to most switch results, but it is non-empty only for the
            // Running and Jump owners. Ordinary slots therefore get no extra text from it.
            string specialComparison = settingOwner == "Running"
                || settingOwner == "Jump"
                ? " Uses this special attack's own GCO settings instead of the selected ordinary slot's settings."
                : string.Empty;
            // The geometry cases (hit-ray range, thickness, start height, offset, fan direction
            // and angle) use this clause. Club Secondary is described as copying axe Secondary
            // geometry; every other slot is described as copying the one-handed weapon's values.
            string targetDescription = categoryDefinition.Category == WeaponCategory.DualWieldClubs
                && settingOwner == "Secondary"
                    ? " The recommended settings copy SDW axe Secondary geometry: Horizontal, range/offset 1x, height/angle 1.5x, thickness 1.67x. These are independent defaults; club penetration and multi-target policy are retained."
                    : " The recommended settings copy the corresponding one-handed weapon's recommended Primary1 setting; dual-sword Secondary instead copies one-handed sword Secondary. The copied value is independently editable and does not follow changes to the one-handed settings.";
            // This and the following block append to whichever base clause was chosen above, so
            // axe Primary1 ends up with the one-handed copy sentence plus the Secondary note.
            if (categoryDefinition.Category == WeaponCategory.DualWieldAxes
                && settingOwner == "Primary1")
            {
                targetDescription += " SDW axe Secondary also uses this P1 setting over P1's actual native ray geometry. Its alternate environment ray uses untouched P1 geometry.";
            }
            if (categoryDefinition.Category == WeaponCategory.DualWieldDaggers
                && settingOwner == "Secondary")
            {
                targetDescription += " Secondary uses P1's native ray and recommended values with independent controls. Its alternate environment ray uses untouched P1 geometry.";
            }
            // Each case either returns finished text or breaks. Several cases break when the owner
            // is not a special attack, so ordinary slots keep the caller's description for those
            // names.
            switch (ownedSetting)
            {
                // The reset, running-while-blocking, lock-rotation and backstab texts carry no
                // special-attack comparison, whatever the owner.
                case "resetthisweapontypetovanilla":
                    return "Set this category's GCO overrides and disable its feature toggles, running attacks and jump attacks. The general Dual Wield skill-scaling and overwrite controls are separate; set those in Dual Wield Switches or use Set to vanilla (All). SDW's own configuration is retained.";
                case "enablerunningattack":
                    return "Enable a separate running attack for equipped Smoothbrain DualWield pairs in this category. Recommended default is on with Primary1; running attacks have their own GCO tuning.";
                case "enablejumpattack":
                    return "Enable a separate jump attack when this Smoothbrain DualWield pair attacks while airborne and not swimming. Recommended and vanilla defaults are off. Non-ray defaults copy the authored 1H sword jump tuning except the SDW-specific 1.85x stamina cost and 0.1x PvP knockback, and remain independently editable. The global jump toggle, appropriate airborne gate and Feather Cape restriction also apply.";
                case "enablerunningwhileblocking":
                    return "Allow running while actively blocking with this SDW pair, using normal run stamina drain. Recommended default is true, matching the corresponding one-handed weapon type.";
                case "whileblockingmovementspeedmultiplier":
                    // Only the Running owner gets this text; any other owner falls back to the
                    // caller's description.
                    if (settingOwner != "Running")
                    {
                        break;
                    }
                    return "Extra movement multiplier while running and blocking with this SDW pair. Recommended default is 0.7, matching the corresponding one-handed weapon type.";
                case "used":
                    // Jump's "used" already returned earlier, so in practice only the Running
                    // owner reaches the text below.
                    if (settingOwner != "Running" && settingOwner != "Jump")
                    {
                        break;
                    }
                    return "SDW moveset used for this special attack: Primary1, Primary2, Primary3, or Secondary. GCO tuning for the special attack is independent of that ordinary slot. Running and jump attacks default to Primary1; the recommended settings enable running attacks and leave jump attacks off.";
                case "minimumvelocity":
                    // The speed threshold text applies only to Running; other owners keep their
                    // description.
                    if (settingOwner != "Running")
                    {
                        break;
                    }
                    return "Minimum horizontal player speed needed to start this category's running attack. Recommended default is 5 metres per second.";
                case "basedamagemultiplier":
                    return "GCO base damage multiplier for both equipped weapons in this SDW category, including elemental, chop and pickaxe damage. Each hand retains its own damage, quality and effects. 1 adds no GCO base-damage adjustment; per-attack and global multipliers still apply.";
                // Both key spellings share one text, so either form of the setting name is
                // described the same way.
                case "damagemultiplier":
                case "damageratemultiplier":
                    return "Per-attack damage multiplier for each hand. With GCO dual-wield skill scaling on, the baseline is that weapon's full quality-adjusted damage times 0.85 times the vanilla martial skill factor: dual-wield skill for the left hand, normal weapon skill for the right hand. Off uses SDW's damage formula. Recommended primaries: 1 / 1.33 / 0.835 (native 2x third-hit finisher yields 1.67); sword/dagger/club secondary: 0.5; axe secondary: 1. Other applicable GCO multipliers still stack." + specialComparison;
                case "staminaratemultiplier":
                    return "Multiplier over SDW's stamina cost for this attack, after its base stamina rate, equipment, status effects and skill discount. The alternate calculation uses the mean of both weapons' base costs and the selected move's factor. GCO skill scaling uses Valheim's 33% maximum discount from Dual Wield skill; Off retains SDW's two-skill formula. Recommended 1 per attack; the separate base rate is 1.85. Global resource rules also apply." + specialComparison;
                case "attackanimationspeedmultiplier":
                case "animationspeedmultiplier":
                    return "GCO animation-speed multiplier over the current SDW attack animation's speed setting. 1 retains SDW timing before other applicable GCO speed modifiers; 1.5 plays 50% faster." + specialComparison;
                case "recoveryanimationspeedmultiplier":
                    return "Additional GCO speed multiplier after the animation's final hit event and both hand strikes finish. Earlier hit events retain attack speed. Stacks with SDW and GCO attack speed; 1 adds no recovery speed change. In the recommended settings, axe Secondary defaults to 2x, club Secondary to 1.5x, and sword/club Running to 0.8x. Set to vanilla (All) restores 1x for ordinary attacks." + specialComparison;
                case "movementmodifier":
                case "attackmovementmodifier":
                    // The bare name is replaced only for Running or Jump, while the
                    // attack-prefixed name is replaced for every owner.
                    if (ownedSetting == "movementmodifier"
                        && settingOwner != "Running"
                        && settingOwner != "Jump")
                    {
                        break;
                    }
                    return "Multiplier over the selected SDW attack's input movement during the configured movement window. In the recommended settings, Running defaults to 2x for all four SDW families. A native-zero dagger Secondary borrows its weapon's unmodified Primary1 movement; an explicit native YAML movement value is respected. Dagger Secondary defaults to 0, disabling input movement. Global Attack Movement Multiplier still applies. Forward animation lunges are controlled separately." + specialComparison;
                case "lungedistancemultiplier":
                    return "Multiplier for positive forward animation root motion during the configured lunge window. 1 preserves SDW lunge distance; 0 removes forward lunge. Backward and sideways root motion are retained. The applicable global lunge multiplier still applies." + specialComparison;
                case "chopdamagemultiplier":
                    return "Multiplier for each hand's chop damage after normal damage scaling. In the recommended settings, SDW axe Secondary defaults to 0, Jump to 0.5, and other SDW attacks to 1. Set to vanilla (All) restores 1 for every slot. It does not add chop damage to a weapon that has none." + specialComparison;
                case "pickaxedamagemultiplier":
                    return "Multiplier for each hand's pickaxe damage after normal damage scaling. Recommended default is 1, preserving any existing pickaxe channel. It does not add pickaxe damage to a weapon that has none." + specialComparison;
                case "sneakdamagemultiplier":
                    return "Local sneak multiplier for this SDW attack: the final sneak bonus is Global Sneak Damage Multiplier x this x the optional Sneak skill scaling, with the usual limits. While GCO's stealth overrides are on it replaces the native or SDW sneak bonus, and the one-handed type's multiplier is not also applied. The recommended settings match the one-handed family: 2 for daggers, 1 for axes, swords and clubs; Set to vanilla (All) turns the overrides off and restores SDW's own behaviour." + specialComparison;
                case "rotationfactor":
                case "attackrotationfactor":
                    // Same split as movement: the bare rotation name is claimed only for special
                    // attacks, while the prefixed name is claimed for any owner.
                    if (ownedSetting == "rotationfactor"
                        && settingOwner != "Running"
                        && settingOwner != "Jump")
                    {
                        break;
                    }
                    return "GCO turning multiplier. Every SDW dagger attack and the axe and club Secondary start from an unmodified one-handed sword Primary1; a sword Secondary with no native turning borrows its own Primary1. 1 keeps that baseline before Global Attack Rotation Multiplier; 0 stops turning. Recommended: dagger primaries 2.25x, other attacks 1.5x, axe Secondary 0.3x (some turning before its hit). Explicit native YAML rotation values are respected; turning stops when the rotation lock triggers." + specialComparison;
                case "lockrotationafterattacktrigger":
                    return "If true, lock turning from the hitbox event through recovery. Recommended default is true for every dual-wield attack slot, including sword/dagger Secondary.";
                case "hyperarmormode":
                    return "GCO hyperarmor window. Off is recommended. Before hit ray end (BeforeHitRayEnd) covers startup through the complete two-hand hit event. Balanced [Beta] (PercentToHitRayEnd) starts partway through, set by Balanced hyperarmor start. Whole attack (FullAttackAnimation) includes recovery. At the hit only (DuringHitRay) covers hit rays and immediate reactions. While wielded (WhileHoldingWeaponType) applies while this SDW pair is equipped. Hyperarmor never stops a full stagger bar." + specialComparison;
                case "hyperarmordamagetakenmultiplier":
                    return "Damage taken multiplier while this special attack's hyperarmor is active. Recommended default is 1; hyperarmor defaults to Off.";
                case "hyperarmorstaggertakenmultiplier":
                    return "How fast hits fill your stagger bar while this special attack's hyperarmor is active; a full bar always staggers you and ends the attack. 0 adds nothing to the bar; recommended default is 1 and hyperarmor defaults to Off.";
                case "hyperarmorknockbacktakenmultiplier":
                    return "Knockback taken multiplier while this special attack's hyperarmor is active. 0 gives knockback immunity; recommended default is 1 and hyperarmor defaults to Off.";
                case "staggermultiplier":
                    // Outgoing stagger is described here only for Running and Jump; ordinary slots
                    // keep their own description.
                    if (settingOwner != "Running" && settingOwner != "Jump")
                    {
                        break;
                    }

                    return "Outgoing stagger multiplier for this special attack. Recommended default is 1, preserving the selected SDW attack's stagger before other applicable GCO multipliers." + specialComparison;
                case "adrenalinemultiplier":
                    return "Multiplier over adrenaline gained by this attack's hits. Recommended default is 2, matching the corresponding one-handed weapon type; each hand retains its native hit events." + specialComparison;
                case "blockcancelmode":
                    return "Allow block input to accelerate the remaining attack animation. Recommended default is Recovery (AfterHitbox), matching the corresponding one-handed weapon type. Startup (BeforeHitbox) and Startup or recovery (FullAnimation) suppress both hands if cancellation begins before the hit event." + specialComparison;
                case "counterdamageenabled":
                    return "Allow eligible hits to gain GCO counter damage against targets in their attack state. Recommended default is true for sword/dagger secondaries and false for other dual-wield slots. Uses the standard counter eligibility, PvP and bonus-stacking rules." + specialComparison;
                case "counterdamagemultiplier":
                    return "PvE counter-damage multiplier when counter damage is enabled. Multiplies the global PvE counter setting; PvP uses its own settings. Recommended 1.3 for sword/dagger secondaries and 1 for other dual-wield slots." + specialComparison;
                case "hitstopdurationmultiplier":
                    return "Multiplier for native melee hit-stop duration. Stacks with the global multiplier when no absolute override is set. Recommended default is 0.6x for Jump and 1x for other SDW attack slots; 0 disables hit-stop." + specialComparison;
                case "pvphitstopdurationmultiplier":
                    return "PvP-only multiplier for native melee hit-stop duration, without stacking PvE multipliers. Recommended default is 0.8x for Jump and 1x for other SDW attack slots." + specialComparison;
                case "hitrayrange":
                    // Geometry texts append the target clause before the special-attack clause. A
                    // Running owner in an axe category therefore gets the axe Primary1 note only
                    // if its owner is Primary1, which Running is not.
                    return "Multiplier for the SDW attack's melee hit-ray range. 1 preserves its base range; the global hit-ray range multiplier still applies." + targetDescription + specialComparison;
                case "hitraythickness":
                    return "Multiplier for this SDW attack's melee hit-ray thickness; 1 keeps its base thickness and a ray with none stays at 0. The global hit-ray thickness multiplier still applies." + targetDescription + specialComparison;
                case "hitraystartheight":
                    return "Multiplier for the SDW attack's melee hit-ray start height. 1 preserves its base height; the global hit-ray start-height multiplier still applies." + targetDescription + specialComparison;
                case "hitrayoffset":
                    return "Multiplier for the SDW attack's melee hit-ray sideways offset. 1 preserves its base offset; the global hit-ray offset multiplier still applies." + targetDescription + specialComparison;
                case "attackhitboxtype":
                case "hitboxtype":
                    return "Hit-ray fan direction for this SDW attack slot. Horizontal uses Valheim's yaw fan; Vertical uses its pitch fan."
                        + targetDescription + specialComparison;
                case "hitrayangle":
                    // The axe angle text replaces the target clause entirely and keeps only the
                    // special-attack clause.
                    if (categoryDefinition.Category == WeaponCategory.DualWieldAxes)
                    {
                        return "Multiplier for the SDW axe attack's melee hit-ray fan angle. P1 also controls Secondary; Running follows its selected ordinary slot. The global angle multiplier applies once, preserving each hand's fan direction. In the recommended settings, primaries use 1.5x; Jump keeps its independent 1x default." + specialComparison;
                    }
                    return "Multiplier for the SDW attack's melee hit-ray fan angle. 1 preserves its base angle and each hand's fan direction; the global hit-ray angle multiplier still applies." + targetDescription + specialComparison;
                case "multitargetdamagepenalty":
                    return "Controls damage falloff across this hand's collected melee targets. On (Enabled) uses Valheim's multi-target penalty and disables Hit through enemies; Off (Disabled) removes the penalty. The recommended settings copy the corresponding one-handed weapon's recommended Primary1 setting; dual-sword Secondary instead copies one-handed sword Secondary. The copied value is independently editable and does not follow changes to the one-handed settings." + specialComparison;
                case "multihit":
                    return "Allow this hand's hit ray to damage multiple collected targets. The recommended settings copy the corresponding one-handed weapon's recommended Primary1 setting; dual-sword Secondary instead copies one-handed sword Secondary. The copied value is independently editable and does not follow changes to the one-handed settings." + specialComparison;
                case "hitthroughmobs":
                    return "Allow each ray to continue through character targets. Forced off while Multi-target damage falloff is On (Enabled). The recommended settings copy the original one-handed family's Primary1 penetration setting, independently editable afterward. Club Secondary retains club penetration even though its geometry copies SDW axe Secondary." + specialComparison;
                case "hitthroughwalls":
                    return "Lets each ray continue through obstacles that are not characters while Alternate Environment Hit Ray is Off; with it On the main ray passes through terrain and buildings to hit characters, and the separate environment ray keeps its obstruction, as for ordinary weapons. The recommended settings copy the original one-handed family's Primary1 penetration setting, independently editable afterward. Club Secondary retains club penetration even though its geometry copies SDW axe Secondary." + specialComparison;
                case "pvpdamagemultiplier":
                    return "Extra outgoing damage multiplier against players or PvP test dummies. Recommended default is 1." + specialComparison;
                case "pvpstaggermultiplier":
                    // The Jump value is formatted with "0.###": up to three decimals and no
                    // trailing zeros, so 1.5 prints as "1.5" and 2 as "2". Invariant culture keeps
                    // the decimal point.
                    if (settingOwner == "Jump")
                    {
                        return "Extra outgoing stagger multiplier of this pair's jump attack against players or PvP test dummies. The recommended value, "
                            + DefaultGooJumpAttackPvpStaggerMultiplier(categoryDefinition.Category).ToString(
                                "0.###",
                                CultureInfo.InvariantCulture)
                            + ", is one a tower holds, as for the other jump attacks; it stays stored while SDW jump attacks are Off (the default). Stagger duration when the bar breaks is configured separately." + specialComparison;
                    }
                    // Non-Jump dagger owners get the dagger wording. All other non-Jump owners in
                    // any category get the general level-3 wording below.
                    if (categoryDefinition.Category == WeaponCategory.DualWieldDaggers)
                    {
                        return "Extra outgoing stagger multiplier against players or PvP test dummies. Secondary defaults to 6.5x: medium stagger pressure like dagger Running, intended to break unguarded poise while protective hyperarmor holds. Equipment, skills and other modifiers still matter. Stagger duration is configured separately." + specialComparison;
                    }
                    return "Extra outgoing stagger multiplier against players or PvP test dummies. The recommended value depends on the pair and attack. Secondary uses level 3: it breaks every stance and every guard's normal block but a tower's; a buckler's parry holds it, and a heavy weapon's parry sometimes does. Stagger duration when the bar breaks is configured separately." + specialComparison;
                case "pvpstaggerdurationseconds":
                    return "PvP stagger duration in seconds when this attack breaks a player or PvP test dummy's stagger bar. SDW has independent duration settings; changing a one-handed weapon's duration does not change them. 0 disables PvP stagger damage for this attack." + specialComparison;
                case "pvpknockbackforcemultiplier":
                    return "PvP-only outgoing knockback multiplier. Recommended default is 0.1x for every SDW attack, including primaries, Secondary, Running and Jump." + specialComparison;
                case "backstabdamageenabled":
                    return "Allow this attack slot to receive GCO flank damage when it hits the configured rear sector. The recommended settings use the corresponding one-handed weapon type's flank rules.";
                // Unknown setting names break out and reach the fallback return.
                default:
                    break;
            }

            // This is reached through every break above. It returns the caller's original
            // description without the special-attack or target clauses.
            return description;
        }
    }
}
