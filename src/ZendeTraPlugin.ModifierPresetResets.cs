/*
 * Holds the per-category and per-role defaults for the plugin's Goo and vanilla presets. It also
 * binds per-attack-role config entries and writes preset values back into settings that are
 * already bound. The Default* functions are pure lookups keyed by WeaponCategory and AttackRole.
 * The Reset*ToVanilla and Reset*ToGoo methods push those lookups, or fixed constants, into the
 * shared static setting fields and dictionaries, and several Goo resets first run the matching
 * vanilla reset and then change a few values. Every BindRoleSettings overload ends in one method
 * that reads the current-category instance fields, so the caller must set those fields for the
 * category being bound before calling it.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using ConditionalConfigSync;
using UnityEngine;

namespace ZendeTra;

public sealed partial class ZendeTraPlugin : BaseUnityPlugin
{
    /// <summary>
    /// True only for Bow, Crossbow and Magic; no other category counts as minimal ranged.
    /// </summary>
    private static bool IsMinimalRangedConfigCategory(WeaponCategory category)
    {
        return category == WeaponCategory.Bow ||
               category == WeaponCategory.Crossbow ||
               category == WeaponCategory.Magic;
    }

    /// <summary>
    /// Lists the categories that get a backstab config entry. Magic is not in the list, so
    /// DefaultVanillaBackstabDamageMultiplier falls back to 1 for it. Sledge, SledgeAlt, Knife and
    /// DualKnives are in the list but have explicit cases there, so their default is not the
    /// generic 3.
    /// </summary>
    private static bool IsBackstabConfigCategory(WeaponCategory category)
    {
        return category == WeaponCategory.TwoHandedSword ||
               category == WeaponCategory.TwoHandedAxe ||
               category == WeaponCategory.Sledge ||
               category == WeaponCategory.SledgeAlt ||
               category == WeaponCategory.SpearAlt ||
               category == WeaponCategory.Pickaxe ||
               category == WeaponCategory.DualAxes ||
               category == WeaponCategory.DualWieldAxes ||
               category == WeaponCategory.DualWieldSwords ||
               category == WeaponCategory.DualWieldDaggers ||
               category == WeaponCategory.DualWieldClubs ||
               category == WeaponCategory.Atgeir ||
               category == WeaponCategory.OneHandedSword ||
               category == WeaponCategory.OneHandedAxe ||
               category == WeaponCategory.Club ||
               category == WeaponCategory.Knife ||
               category == WeaponCategory.DualKnives ||
               category == WeaponCategory.Spear ||
               category == WeaponCategory.Bow ||
               category == WeaponCategory.Crossbow ||
               category == WeaponCategory.Unarmed ||
               category == WeaponCategory.Other;
    }

    /// <summary>
    /// Local backstab default is the vanilla backstab multiplier itself, so Knife gives 6 and Magic
    /// gives 1.
    /// </summary>
    private static float DefaultVanillaBackstabLocalMultiplier(WeaponCategory category)
    {
        return DefaultVanillaBackstabDamageMultiplier(category);
    }

    /// <summary>
    /// Gives the Goo damage scale for one step of a primary combo whose last hit is finisher. The
    /// finisher hit's value is halved. Example with finisher Primary3: Primary2 gives 1.33,
    /// Primary3 gives 1.67 * 0.5 = 0.835, Primary4 gives 1.6 unhalved, and Primary1 or Secondary
    /// falls to the default 1. With finisher Primary4 (DualAxes), Primary3 gives 1.33 and Primary4
    /// gives GcoEnabledParryBaseBonus halved.
    /// </summary>
    private static float DefaultGooPrimaryChainDamageMultiplier(AttackRole role, AttackRole finisher)
    {
        // Picks the value row for a four-hit chain rather than the three-hit one.
        var finisherIsTriple = finisher == AttackRole.Primary4;
        var value = role switch
        {
            AttackRole.Primary2 => finisherIsTriple ? GooLevel3JumpPvpStaggerDuration : 1.33f,
            AttackRole.Primary3 => finisherIsTriple ? 1.33f : 1.67f,
            AttackRole.Primary4 => finisherIsTriple ? GcoEnabledParryBaseBonus : 1.6f,
            _ => 1f
        };
        // Halving applies only when the role asked for is the chain's last hit.
        return role == finisher ? value * 0.5f : value;
    }

    /// <summary>
    /// Chooses the Goo damage-rate multiplier. Secondary attacks are settled first by their own
    /// table. Primary roles then go by category, most of them through the chain table with Primary3
    /// as finisher.
    /// </summary>
    private static float DefaultGooDamageRateMultiplier(WeaponCategory category, AttackRole role)
    {
        // Secondary never reaches the primary chain table, whose Secondary result would be 1
        // anyway.
        if (role == AttackRole.Secondary)
        {
            return category switch
            {
                WeaponCategory.TwoHandedSword => AtgeirGripFromButtMeters,
                WeaponCategory.OneHandedSword or WeaponCategory.Club => GooTowerShieldSoulsLikeBlockStaminaBaseRate,
                _ => 1f
            };
        }

        // TwoHandedAxe writes its first three hits out: Primary3 is 0.665, which equals 1.33
        // halved, and Primary4 falls to the chain table (1.6). DualKnives keeps Primary4 at 1.
        // Sledge changes only Primary3, to 1.169, and any category not named gets 1 for every
        // role.
        return category switch
        {
            WeaponCategory.TwoHandedAxe => role switch
            {
                AttackRole.Primary1 or AttackRole.Primary2 => 1.33f,
                AttackRole.Primary3 => 0.665f,
                _ => DefaultGooPrimaryChainDamageMultiplier(role, AttackRole.Primary3)
            },
            WeaponCategory.TwoHandedSword or WeaponCategory.SledgeAlt or WeaponCategory.Atgeir or
            WeaponCategory.OneHandedSword or WeaponCategory.OneHandedAxe or WeaponCategory.Club or
            WeaponCategory.Knife => DefaultGooPrimaryChainDamageMultiplier(role, AttackRole.Primary3),
            WeaponCategory.DualKnives => role == AttackRole.Primary4
                ? 1f
                : DefaultGooPrimaryChainDamageMultiplier(role, AttackRole.Primary3),
            WeaponCategory.DualAxes => DefaultGooPrimaryChainDamageMultiplier(role, AttackRole.Primary4),
            WeaponCategory.Sledge when role == AttackRole.Primary3 => 1.169f,
            _ => 1f
        };
    }

    /// <summary>
    /// These five categories share the jump-attack damage value below and no other default.
    /// </summary>
    private static bool DefaultJumpAttackUsesVanillaTwoXPrimaryFinisher(WeaponCategory category)
    {
        return category == WeaponCategory.TwoHandedSword ||
               category == WeaponCategory.TwoHandedAxe ||
               category == WeaponCategory.Atgeir ||
               category == WeaponCategory.OneHandedSword ||
               category == WeaponCategory.Club;
    }

    /// <summary>
    /// Goo jump-attack stagger in three tiers: 2.8 for TwoHandedSword, TwoHandedAxe and Atgeir; 1.4
    /// for OneHandedSword, Club and Knife; 1 for any other category.
    /// </summary>
    private static float DefaultGooJumpAttackStaggerMultiplier(WeaponCategory category)
    {
        if (category == WeaponCategory.TwoHandedSword ||
            category == WeaponCategory.TwoHandedAxe ||
            category == WeaponCategory.Atgeir)
        {
            return 2.8f;
        }

        if (category == WeaponCategory.OneHandedSword ||
            category == WeaponCategory.Club ||
            category == WeaponCategory.Knife)
        {
            return 1.4f;
        }

        return 1f;
    }

    /// <summary>
    /// Categories that pass DefaultJumpAttackUsesVanillaTwoXPrimaryFinisher get
    /// AtgeirGripFromButtMeters. DualAxes gets 0.45 and every other category gets 1.
    /// </summary>
    private static float DefaultGooJumpAttackDamageMultiplier(WeaponCategory category)
    {
        if (DefaultJumpAttackUsesVanillaTwoXPrimaryFinisher(category))
        {
            return AtgeirGripFromButtMeters;
        }

        return category == WeaponCategory.DualAxes ? 0.45f : 1f;
    }

    /// <summary>
    /// Running-attack stagger rises to 1.9 only for TwoHandedSword, TwoHandedAxe, SledgeAlt and
    /// Atgeir; any other category stays at 1.
    /// </summary>
    private static float DefaultGooRunningAttackStaggerMultiplier(WeaponCategory category)
    {
        return category == WeaponCategory.TwoHandedSword ||
               category == WeaponCategory.TwoHandedAxe ||
               category == WeaponCategory.SledgeAlt ||
               category == WeaponCategory.Atgeir
            ? 1.9f
            : 1f;
    }

    /// <summary>
    /// Jump-attack rotation default is the same per-category scale that
    /// GooWeaponAttackRotationScale gives.
    /// </summary>
    private static float DefaultGooJumpAttackRotationFactor(WeaponCategory category) => GooWeaponAttackRotationScale(category);

    /// <summary>
    /// The category is ignored; the hit-ray feature defaults to on for every category.
    /// </summary>
    private static bool DefaultGooHitRayFeatureEnabled(WeaponCategory category) => true;

    /// <summary>
    /// Vanilla backstab multiplier. The explicit cases win before the list check: Knife and
    /// DualKnives give 6, Sledge 2, SledgeAlt 3. Any other listed category gives 3, and a category
    /// outside IsBackstabConfigCategory, such as Magic, gives 1.
    /// </summary>
    private static float DefaultVanillaBackstabDamageMultiplier(WeaponCategory category)
    {
        switch (category)
        {
            case WeaponCategory.Knife:
            case WeaponCategory.DualKnives:
                return 6f;
            case WeaponCategory.Sledge:
                return 2f;
            case WeaponCategory.SledgeAlt:
                return 3f;
            default:
                return IsBackstabConfigCategory(category) ? 3f : 1f;
        }
    }

    /// <summary>
    /// Goo backstab default: 2 for Knife, DualKnives and DualWieldDaggers, GcoEnabledParryBaseBonus
    /// for Unarmed, and 1 for any other category.
    /// </summary>
    private static float DefaultGooBackstabDamageMultiplier(WeaponCategory category)
    {
        return category switch
        {
            WeaponCategory.Knife or WeaponCategory.DualKnives or WeaponCategory.DualWieldDaggers => 2f,
            WeaponCategory.Unarmed => GcoEnabledParryBaseBonus,
            _ => 1f
        };
    }

    /// <summary>
    /// Builds the config section name for one feature of a weapon. The alternate sledge section
    /// already contains " - ", so the feature is joined with a space only: "Sledge - Alt Moveset
    /// Backstab" against "Knife - Backstab". The match ignores case.
    /// </summary>
    private static string WeaponFeatureSection(string weaponSection, string feature)
    {
        return weaponSection.Equals("Sledge - Alt Moveset", StringComparison.OrdinalIgnoreCase)
            ? weaponSection + " " + feature
            : weaponSection + " - " + feature;
    }

    /// <summary>
    /// When expose is false no config entry is created; the Setting only wraps the default, so
    /// callers can read Value either way.
    /// </summary>
    private Setting<T> BindCategorySetting<T>(bool expose, string section, string key, T defaultValue, string description)
    {
        return expose
            ? new Setting<T>(BindConfig(section, key, defaultValue, description))
            : new Setting<T>(defaultValue);
    }

    /// <summary>
    /// Gives Primary1 to Primary3 the same default and turns the primary chain on.
    /// </summary>
    private RoleSettings<T> BindRoleSettings<T>(
        bool expose,
        string section,
        string suffix,
        T primaryDefault,
        T secondaryDefault,
        string description,
        bool exposeSecondary = true)
    {
        return BindRoleSettings(expose, true, section, suffix, primaryDefault, secondaryDefault, description, exposeSecondary);
    }

    /// <summary>
    /// Gives Primary2 and Primary3 the default of Primary1.
    /// </summary>
    private RoleSettings<T> BindRoleSettings<T>(
        bool expose,
        bool exposePrimaryChain,
        string section,
        string suffix,
        T primaryDefault,
        T secondaryDefault,
        string description,
        bool exposeSecondary = true)
    {
        return BindRoleSettings(expose, exposePrimaryChain, section, suffix, primaryDefault, primaryDefault, primaryDefault, secondaryDefault, description, exposeSecondary);
    }

    /// <summary>
    /// Keeps the three separate primary defaults and turns the primary chain on.
    /// </summary>
    private RoleSettings<T> BindRoleSettings<T>(
        bool expose,
        string section,
        string suffix,
        T primary1Default,
        T primary2Default,
        T primary3Default,
        T secondaryDefault,
        string description,
        bool exposeSecondary = true)
    {
        return BindRoleSettings(expose, true, section, suffix, primary1Default, primary2Default, primary3Default, secondaryDefault, description, exposeSecondary);
    }

    /// <summary>
    /// Reuses primary3Default as the Primary4 default, so a fourth hit starts out like the third.
    /// </summary>
    private RoleSettings<T> BindRoleSettings<T>(
        bool expose,
        bool exposePrimaryChain,
        string section,
        string suffix,
        T primary1Default,
        T primary2Default,
        T primary3Default,
        T secondaryDefault,
        string description,
        bool exposeSecondary = true)
    {
        return BindRoleSettings(expose, exposePrimaryChain, section, suffix, primary1Default, primary2Default, primary3Default, primary3Default, secondaryDefault, description, exposeSecondary);
    }

    /// <summary>
    /// Every overload ends here. Each of the five roles starts as an unbound Setting holding its
    /// default. The local function swaps in a config-bound Setting for each role whose exposure
    /// flag holds, and the result carries whichever object each role ended with.
    /// </summary>
    private RoleSettings<T> BindRoleSettings<T>(
        bool expose,
        bool exposePrimaryChain,
        string section,
        string suffix,
        T primary1Default,
        T primary2Default,
        T primary3Default,
        T primary4Default,
        T secondaryDefault,
        string description,
        bool exposeSecondary = true,
        Func<T, string> describe = null)
    {
        // Exposure cascades down the chain: Primary3 needs Primary2 exposed plus the current
        // category's Primary3 flag, and Primary4 needs Primary3 exposed plus its own flag. Turning
        // off the chain hides all three later hits.
        var exposePrimary2 = expose & exposePrimaryChain;
        var exposePrimary3 = exposePrimary2 && _bindPrimary3ForCurrentCategory;
        var exposePrimary4 = exposePrimary3 && _bindPrimary4ForCurrentCategory;
        var bindSecondary = expose & exposeSecondary;
        // Captured once, so every key and description in this call uses the category set before
        // the call.
        var category = _bindCategoryForCurrentCategory;

        var primary1 = new Setting<T>(primary1Default);
        var primary2 = new Setting<T>(primary2Default);
        var primary3 = new Setting<T>(primary3Default);
        var primary4 = new Setting<T>(primary4Default);
        var secondary = new Setting<T>(secondaryDefault);

        // Reassigns the captured outer locals; a C# closure shares those variables, so the bound
        // Setting is what the return statement picks up.
        void BindRoleSetting(AttackRole role, bool bind, T defaultValue)
        {
            if (!bind)
            {
                return;
            }

            // RoleConfigKeyPrefix as shown never returns an empty string, so keys take the
            // "Primary2 - suffix" or "ModdedPrimary4 - suffix" shape. For a Spear, Primary2 is not
            // a vanilla role, which gives "ModdedPrimary2 - suffix".
            var rolePrefix = RoleConfigKeyPrefix(category, role);
            var key = string.IsNullOrEmpty(rolePrefix)
                ? suffix
                : rolePrefix + AttackRoleConfigSuffix(role) + " - " + suffix;
            var roleDescription = string.IsNullOrEmpty(rolePrefix)
                ? description
                : AttackRoleDescription(category, role) + " secondary attack if this category has a vanilla {ROLE}. " +
                  (describe != null ? "Vanilla default: {DEFAULT}." : description);
            // describe, when given, formats the default shown in the description. Otherwise
            // ToString is used, and a null default shows as "null".
            var roleDefault = describe != null
                ? describe(defaultValue)
                : defaultValue?.ToString() ?? "null";
            // Only {DEFAULT} is filled in here. The caller's description may hold that placeholder
            // too, because it is used whenever describe is null.
            var fullDescription = roleDescription.Replace("{DEFAULT}", roleDefault);
            var boundValue = new Setting<T>(BindConfig(section, key, defaultValue, fullDescription));
            switch (role)
            {
                case AttackRole.Primary1:
                    primary1 = boundValue;
                    break;
                case AttackRole.Primary2:
                    primary2 = boundValue;
                    break;
                case AttackRole.Primary3:
                    primary3 = boundValue;
                    break;
                case AttackRole.Primary4:
                    primary4 = boundValue;
                    break;
                case AttackRole.Secondary:
                    secondary = boundValue;
                    break;
                default:
                    // Unreachable for the five roles passed in below; it guards against a new role
                    // added to the list without a case here.
                    throw new ArgumentOutOfRangeException(nameof(role), role, null);
            }
        }

        // Primary1 is gated by expose alone; no category or chain flag can hide it.
        BindRoleSetting(AttackRole.Primary1, expose, primary1Default);

        var orderedRoles = new List<(AttackRole Role, bool Bindable, T DefaultValue)>
        {
            (AttackRole.Primary2, exposePrimary2, primary2Default),
            (AttackRole.Primary3, exposePrimary3, primary3Default),
            (AttackRole.Primary4, exposePrimary4, primary4Default),
            (AttackRole.Secondary, bindSecondary, secondaryDefault)
        };
        // The list is already in RoleConfigSortIndex order and the indices differ, so the sort
        // keeps Primary2, Primary3, Primary4, Secondary as the binding order after Primary1.
        orderedRoles.Sort((a, b) => RoleConfigSortIndex(a.Role).CompareTo(RoleConfigSortIndex(b.Role)));
        foreach (var entry in orderedRoles)
        {
            BindRoleSetting(entry.Role, entry.Bindable, entry.DefaultValue);
        }

        // The constructor takes secondary before primary4, which is not the order the roles were
        // bound in.
        return new RoleSettings<T>(primary1, primary2, primary3, secondary, primary4);
    }

    /// <summary>
    /// Roles not listed share index 1 with Primary1.
    /// </summary>
    private static int RoleConfigSortIndex(AttackRole role) => role switch
    {
        AttackRole.Primary1 => 1,
        AttackRole.Primary2 => 2,
        AttackRole.Primary3 => 3,
        AttackRole.Primary4 => 4,
        AttackRole.Secondary => 5,
        _ => 1
    };

    /// <summary>
    /// Nothing follows the role prefix, so keys keep the "Primary1 - Suffix" shape that
    /// TryStripAttackSlotPrefix and the layout's ParseSlot read back.
    /// </summary>
    private static string AttackRoleConfigSuffix(AttackRole role)
    {
        return string.Empty;
    }

    /// <summary>
    /// Opens an entry's description with the attack it tunes; a role this category has no vanilla
    /// attack for is named as a modded attack.
    /// </summary>
    private static string AttackRoleDescription(WeaponCategory category, AttackRole role)
    {
        // Readable role name used at the start of the description; any other role falls back to
        // its enum name.
        string name = role switch
        {
            AttackRole.Primary1 => "Primary 1",
            AttackRole.Primary2 => "Primary 2",
            AttackRole.Primary3 => "Primary 3",
            AttackRole.Primary4 => "Primary 4",
            AttackRole.Secondary => "Secondary",
            _ => role.ToString()
        };
        // A role without a vanilla attack in this category gets the "Modded ..." wording, which
        // uses the lower-cased name, for example "Modded primary 4 attack".
        return IsVanillaAttackRole(category, role)
            ? name + " attack. Also applies to a modded"
            : "Modded " + name.ToLowerInvariant() + " attack, for weapons that add one. Also applies to a modded";
    }

    /// <summary>
    /// Same vanilla test as the description, so key and wording agree; for example a non-vanilla
    /// Primary4 becomes "ModdedPrimary4".
    /// </summary>
    private static string RoleConfigKeyPrefix(WeaponCategory category, AttackRole role)
    {
        return IsVanillaAttackRole(category, role) ? role.ToString() : "Modded" + role;
    }

    /// <summary>
    /// Traced by case: Primary1 is vanilla for every category. Sledge and Pickaxe have only
    /// Primary1. Spear adds Secondary, and Unarmed adds Primary2 and Secondary. DualAxes has all
    /// five roles, and any other category has all roles except Primary4.
    /// </summary>
    private static bool IsVanillaAttackRole(WeaponCategory category, AttackRole role)
    {
        if (role == AttackRole.Primary1) return true;

        switch (category)
        {
            case WeaponCategory.Sledge:
            case WeaponCategory.Pickaxe:
                return false;
            case WeaponCategory.Spear:
                return role == AttackRole.Secondary;
            case WeaponCategory.Unarmed:
                return role == AttackRole.Primary2 || role == AttackRole.Secondary;
            case WeaponCategory.DualAxes:
                return true;
            default:
                return role != AttackRole.Primary4;
        }
    }

    /// <summary>
    /// Turns off every custom-movement toggle, then resets armor multipliers to 1 and every percent
    /// to 0. The fields are used without null checks, so this must run only after they are bound.
    /// </summary>
    private static void ResetMovementModifierOverridesToVanilla()
    {
        foreach (var entry in GetUseCustomMovementModifierEntries())
        {
            entry.Value = false;
        }

        LightArmorBaseArmorMultiplier.Value = 1f;
        MediumArmorBaseArmorMultiplier.Value = 1f;
        HeavyArmorBaseArmorMultiplier.Value = 1f;
        LightArmorKnockbackResistancePercent.Value = 0f;
        MediumArmorKnockbackResistancePercent.Value = 0f;
        HeavyArmorKnockbackResistancePercent.Value = 0f;
        LightArmorStaggerResistancePercent.Value = 0f;
        MediumArmorStaggerResistancePercent.Value = 0f;
        HeavyArmorStaggerResistancePercent.Value = 0f;
        LightArmorMovementModifierPercent.Value = 0f;
        MediumArmorMovementModifierPercent.Value = 0f;
        HeavyArmorMovementModifierPercent.Value = 0f;
        OneHandedSwordMovementModifierPercent.Value = 0f;
        OneHandedAxeMovementModifierPercent.Value = 0f;
        ClubMovementModifierPercent.Value = 0f;
        KnifeMovementModifierPercent.Value = 0f;
        DualKnivesMovementModifierPercent.Value = 0f;
        SpearMovementModifierPercent.Value = 0f;
        AtgeirMovementModifierPercent.Value = 0f;
        TwoHandedSwordMovementModifierPercent.Value = 0f;
        TwoHandedAxeMovementModifierPercent.Value = 0f;
        SledgeMovementModifierPercent.Value = 0f;
        DualAxesMovementModifierPercent.Value = 0f;
        BowMovementModifierPercent.Value = 0f;
        CrossbowMovementModifierPercent.Value = 0f;
        ToolMovementModifierPercent.Value = 0f;
        OtherEquipmentMovementModifierPercent.Value = 0f;
    }

    /// <summary>
    /// Starts from the vanilla state, so any toggle or percent not named below stays off or zero.
    /// The armor overrides are switched on at 0% movement, and knockback and stagger resistance
    /// scale 5, 10, 15 from light to heavy. Only four weapon types get a movement penalty: -3% for
    /// one-handed sword and club, -8% for two-handed axe and sledge.
    /// </summary>
    private static void SetGooMovementModifierOverrides()
    {
        ResetMovementModifierOverridesToVanilla();

        UseCustomLightArmorMovementModifier.Value = true;
        LightArmorMovementModifierPercent.Value = 0f;
        UseCustomMediumArmorMovementModifier.Value = true;
        MediumArmorMovementModifierPercent.Value = 0f;
        UseCustomHeavyArmorMovementModifier.Value = true;
        HeavyArmorMovementModifierPercent.Value = 0f;
        LightArmorKnockbackResistancePercent.Value = 5f;
        MediumArmorKnockbackResistancePercent.Value = 10f;
        HeavyArmorKnockbackResistancePercent.Value = 15f;
        LightArmorStaggerResistancePercent.Value = 5f;
        MediumArmorStaggerResistancePercent.Value = 10f;
        HeavyArmorStaggerResistancePercent.Value = 15f;

        UseCustomOneHandedSwordMovementModifier.Value = true;
        OneHandedSwordMovementModifierPercent.Value = -3f;
        UseCustomClubMovementModifier.Value = true;
        ClubMovementModifierPercent.Value = -3f;
        UseCustomTwoHandedAxeMovementModifier.Value = true;
        TwoHandedAxeMovementModifierPercent.Value = -8f;
        UseCustomSledgeMovementModifier.Value = true;
        SledgeMovementModifierPercent.Value = -8f;
    }

    /// <summary>
    /// Sets building damage to 1 only on each category's vanilla roles. Modded roles and
    /// alternate-moveset categories keep whatever they held.
    /// </summary>
    private static void ResetBuildingDamageMultipliersToVanilla()
    {
        foreach (var pair in AttackBuildingDamageMultipliers)
        {
            if (IsAlternateMovesetCategory(pair.Key)) continue;
            SetVanillaAttackRoleValues(pair.Key, pair.Value, 1f, 1f);
        }
    }

    /// <summary>
    /// The Goo preset uses the same building-damage values as vanilla.
    /// </summary>
    private static void ResetBuildingDamageMultipliersToGoo()
    {
        ResetBuildingDamageMultipliersToVanilla();
    }

    /// <summary>
    /// Flanking and its ding are switched off and global multipliers go to 1. The PvP rear angle is
    /// 90 degrees and the PvE angle comes from ConditionalSyncTimeoutSeconds.
    /// </summary>
    private static void ResetFlankingDamageMultipliersToVanilla()
    {
        if (EnableFlankingDamage != null) EnableFlankingDamage.Value = false;
        if (FlankingDamageStackableWithOtherBonuses != null) FlankingDamageStackableWithOtherBonuses.Value = false;
        if (SuccessfulFlankDing != null) SuccessfulFlankDing.Value = false;
        if (FlankingPveRearAngleDegrees != null) FlankingPveRearAngleDegrees.Value = ConditionalSyncTimeoutSeconds;
        if (FlankingPvpRearAngleDegrees != null) FlankingPvpRearAngleDegrees.Value = 90f;
        if (GlobalBackstabDamageMultiplier != null) GlobalBackstabDamageMultiplier.Value = 1f;
        if (GlobalPvpBackstabDamageMultiplier != null) GlobalPvpBackstabDamageMultiplier.Value = 1f;
        if (GlobalFlankStaggerMultiplier != null) GlobalFlankStaggerMultiplier.Value = 1f;

        // Every per-category flank stagger entry is reset, alternate-moveset categories included.
        foreach (var pair in FlankingStaggerMultipliers)
        {
            pair.Value.Value = 1f;
        }

        // The per-attack flanking tables are reset only on vanilla roles of categories that are
        // not alternate movesets.
        foreach (var pair in AttackFlankingDamageEnabled)
        {
            if (IsAlternateMovesetCategory(pair.Key)) continue;
            SetVanillaAttackRoleValues(pair.Key, pair.Value, false, false);
        }

        foreach (var pair in AttackFlankingDingEnabled)
        {
            if (IsAlternateMovesetCategory(pair.Key)) continue;
            SetVanillaAttackRoleValues(pair.Key, pair.Value, false, false);
        }

        foreach (var pair in AttackFlankingDamageMultipliers)
        {
            if (IsAlternateMovesetCategory(pair.Key)) continue;
            SetVanillaAttackRoleValues(pair.Key, pair.Value, 1f, 1f);
        }

        foreach (var pair in AttackPvpFlankingDamageMultipliers)
        {
            if (IsAlternateMovesetCategory(pair.Key)) continue;
            SetVanillaAttackRoleValues(pair.Key, pair.Value, 1f, 1f);
        }
    }

    /// <summary>
    /// Same rear angles and backstab globals as vanilla, but flanking, stacking and the ding are
    /// switched on and global flank stagger doubles to 2.
    /// </summary>
    private static void ResetFlankingDamageMultipliersToGoo()
    {
        if (EnableFlankingDamage != null) EnableFlankingDamage.Value = true;
        if (FlankingDamageStackableWithOtherBonuses != null) FlankingDamageStackableWithOtherBonuses.Value = true;
        if (SuccessfulFlankDing != null) SuccessfulFlankDing.Value = true;
        if (FlankingPveRearAngleDegrees != null) FlankingPveRearAngleDegrees.Value = ConditionalSyncTimeoutSeconds;
        if (FlankingPvpRearAngleDegrees != null) FlankingPvpRearAngleDegrees.Value = 90f;
        if (GlobalBackstabDamageMultiplier != null) GlobalBackstabDamageMultiplier.Value = 1f;
        if (GlobalPvpBackstabDamageMultiplier != null) GlobalPvpBackstabDamageMultiplier.Value = 1f;
        if (GlobalFlankStaggerMultiplier != null) GlobalFlankStaggerMultiplier.Value = 2f;

        foreach (var pair in FlankingStaggerMultipliers)
        {
            pair.Value.Value = 1f;
        }

        // Unlike the vanilla reset, these loops write all five roles of every category, alternate
        // movesets included.
        foreach (var pair in AttackFlankingDamageEnabled)
        {
            SetRoleSettingsByRole(pair.Value, role => DefaultGooFlankingDamageEnabled(pair.Key, role));
        }

        foreach (var pair in AttackFlankingDingEnabled)
        {
            SetRoleSettingsByRole(pair.Value, role => DefaultGooFlankingDamageEnabled(pair.Key, role));
        }

        // The role argument is ignored: each category's five roles get one value, the PvE value
        // here and the PvP value in the next loop.
        foreach (var pair in AttackFlankingDamageMultipliers)
        {
            SetRoleSettingsByRole(pair.Value, role => DefaultGooFlankingDamageMultiplier(pair.Key, false));
        }

        foreach (var pair in AttackPvpFlankingDamageMultipliers)
        {
            SetRoleSettingsByRole(pair.Value, role => DefaultGooFlankingDamageMultiplier(pair.Key, true));
        }
    }

    /// <summary>
    /// Writes all five roles unconditionally; a null settings object or a null function leaves
    /// nothing changed.
    /// </summary>
    private static void SetRoleSettingsByRole<T>(RoleSettings<T> settings, Func<AttackRole, T> valueForRole)
    {
        if (settings == null || valueForRole == null)
        {
            return;
        }

        settings.Primary1.Value = valueForRole(AttackRole.Primary1);
        settings.Primary2.Value = valueForRole(AttackRole.Primary2);
        settings.Primary3.Value = valueForRole(AttackRole.Primary3);
        settings.Primary4.Value = valueForRole(AttackRole.Primary4);
        settings.Secondary.Value = valueForRole(AttackRole.Secondary);
    }

    /// <summary>
    /// Writes only roles that are in ConfigurableAttackRoles and are vanilla for the category. For
    /// a Sledge only Primary1 changes, and modded roles keep their values.
    /// </summary>
    private static void SetVanillaAttackRoleValues<T>(WeaponCategory category, RoleSettings<T> settings, Func<AttackRole, T> valueForRole)
    {
        if (settings == null || valueForRole == null)
        {
            return;
        }

        foreach (var role in ConfigurableAttackRoles)
        {
            if (IsVanillaAttackRole(category, role))
            {
                settings.Get(role).Value = valueForRole(role);
            }
        }
    }

    /// <summary>
    /// Example: for a Spear with values 1 and 1, only Primary1 and Secondary are written, provided
    /// both are in ConfigurableAttackRoles.
    /// </summary>
    private static void SetVanillaAttackRoleValues<T>(WeaponCategory category, RoleSettings<T> settings, T primaryValue, T secondaryValue)
    {
        SetVanillaAttackRoleValues(category, settings, role => role == AttackRole.Secondary ? secondaryValue : primaryValue);
    }

    /// <summary>
    /// Global, per-weapon, shield and staff block-angle multipliers all return to 1; the two loops
    /// visit the dictionary values, which are the settings themselves.
    /// </summary>
    private static void ResetEffectiveBlockAngleMultipliersToVanilla()
    {
        if (GlobalEffectiveBlockAngleMultiplier != null) GlobalEffectiveBlockAngleMultiplier.Value = 1f;
        foreach (var pair in WeaponEffectiveBlockAngleMultipliers.Values)
        {
            pair.Value = 1f;
        }

        if (ShieldBucklerEffectiveBlockAngleMultiplier != null) ShieldBucklerEffectiveBlockAngleMultiplier.Value = 1f;
        if (ShieldMediumEffectiveBlockAngleMultiplier != null) ShieldMediumEffectiveBlockAngleMultiplier.Value = 1f;
        if (ShieldTowerEffectiveBlockAngleMultiplier != null) ShieldTowerEffectiveBlockAngleMultiplier.Value = 1f;

        foreach (var pair in StaffEffectiveBlockAngleMultipliers.Values)
        {
            pair.Value = 1f;
        }
    }

    /// <summary>
    /// Goo keeps vanilla block angles except the tower shield, widened to 1.2.
    /// </summary>
    private static void ResetEffectiveBlockAngleMultipliersToGoo()
    {
        ResetEffectiveBlockAngleMultipliersToVanilla();
        if (ShieldTowerEffectiveBlockAngleMultiplier != null) ShieldTowerEffectiveBlockAngleMultiplier.Value = 1.2f;
    }

    /// <summary>
    /// Vanilla here means damage to staggered enemies is doubled and stacks, backstab stacks, and
    /// counter damage neither stacks nor dings.
    /// </summary>
    private static void ResetStaggeredEnemyDamageMultipliersToVanilla()
    {
        if (GlobalDamageToStaggeredEnemiesMultiplier != null) GlobalDamageToStaggeredEnemiesMultiplier.Value = 2f;
        if (StaggeredEnemyDamageStackableWithOtherBonuses != null) StaggeredEnemyDamageStackableWithOtherBonuses.Value = true;
        if (BackstabDamageStackableWithOtherBonuses != null) BackstabDamageStackableWithOtherBonuses.Value = true;
        if (CounterDamageStackableWithOtherBonuses != null) CounterDamageStackableWithOtherBonuses.Value = false;
        if (CounterDamageDing != null) CounterDamageDing.Value = false;

        foreach (var pair in AttackStaggeredEnemyDamageMultipliers)
        {
            if (IsAlternateMovesetCategory(pair.Key)) continue;
            SetVanillaAttackRoleValues(pair.Key, pair.Value, 1f, 1f);
        }
    }

    /// <summary>
    /// Runs the vanilla reset first, then changes only staggered-enemy stacking (off) and the
    /// counter ding (on); the other globals are written back with the same values.
    /// </summary>
    private static void ResetStaggeredEnemyDamageMultipliersToGoo()
    {
        ResetStaggeredEnemyDamageMultipliersToVanilla();
        if (StaggeredEnemyDamageStackableWithOtherBonuses != null) StaggeredEnemyDamageStackableWithOtherBonuses.Value = false;
        if (BackstabDamageStackableWithOtherBonuses != null) BackstabDamageStackableWithOtherBonuses.Value = true;
        if (CounterDamageStackableWithOtherBonuses != null) CounterDamageStackableWithOtherBonuses.Value = false;
        if (CounterDamageDing != null) CounterDamageDing.Value = true;
        if (GlobalDamageToStaggeredEnemiesMultiplier != null) GlobalDamageToStaggeredEnemiesMultiplier.Value = 2f;

        // Overrides the vanilla reset's per-attack values for all five roles of every category,
        // including alternate movesets that the vanilla reset skipped.
        foreach (var pair in AttackStaggeredEnemyDamageMultipliers)
        {
            pair.Value.Primary1.Value = DefaultGooDamageToStaggeredEnemyMultiplier(pair.Key, AttackRole.Primary1);
            pair.Value.Primary2.Value = DefaultGooDamageToStaggeredEnemyMultiplier(pair.Key, AttackRole.Primary2);
            pair.Value.Primary3.Value = DefaultGooDamageToStaggeredEnemyMultiplier(pair.Key, AttackRole.Primary3);
            pair.Value.Primary4.Value = DefaultGooDamageToStaggeredEnemyMultiplier(pair.Key, AttackRole.Primary4);
            pair.Value.Secondary.Value = DefaultGooDamageToStaggeredEnemyMultiplier(pair.Key, AttackRole.Secondary);
        }

        // Running and jump attacks both take the per-category execution multiplier.
        foreach (var pair in RunningAttackStaggeredEnemyDamageMultipliers)
        {
            pair.Value.Value = DefaultGooExecutionLocalMultiplier(pair.Key);
        }

        foreach (var pair in JumpAttackStaggeredEnemyDamageMultipliers)
        {
            pair.Value.Value = DefaultGooExecutionLocalMultiplier(pair.Key);
        }
    }

    /// <summary>
    /// Sneak damage becomes a flat 1 with no per-level scaling.
    /// </summary>
    private static void ResetBackstabDamageMultipliersToVanilla()
    {
        if (GlobalSneakDamageMultiplier != null) GlobalSneakDamageMultiplier.Value = 1f;
        if (SneakDamageScalesWithSneakLevel != null) SneakDamageScalesWithSneakLevel.Value = false;
        if (SneakDamageScaleBaseMultiplier != null) SneakDamageScaleBaseMultiplier.Value = 1f;
        if (SneakDamageMultiplierPerSneakLevel != null) SneakDamageMultiplierPerSneakLevel.Value = 0f;

        // Alternate-moveset categories are skipped and keep their current backstab values.
        foreach (var pair in BackstabDamageMultipliers)
        {
            if (IsAlternateMovesetCategory(pair.Key)) continue;

            var category = pair.Key;
            // Primary and secondary get the same value, for example 6 on every vanilla role of a
            // Knife or 2 on a Sledge's Primary1.
            var vanillaValue = DefaultVanillaBackstabLocalMultiplier(category);
            SetVanillaAttackRoleValues(category, pair.Value, vanillaValue, vanillaValue);
        }
    }
}
