/*
 * Supplies default values for per-weapon-category attack, blocking and PvP settings and writes
 * preset values into BepInEx config entries. Small static helpers map a WeaponCategory, an
 * AttackRole, a shield section name or a staff prefab name to a number or flag. Most of them use a
 * switch expression with a fallback. The Set and Apply methods loop over the shared config
 * dictionaries and shield config fields and assign those helper results; in the jump-attack preset
 * an enabled flag chooses between the preset value and DefaultUnchangedMultiplier. Shield configs
 * may be null and are checked before each write. SetGooBlockForceDefaults must finish by applying
 * blocked-hit defaults, because that step first resets every blocked-hit config before overriding
 * tower shields.
 */
using System;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ZendeTra;

public sealed partial class ZendeTraPlugin : BaseUnityPlugin
{
    /// <summary>
    /// Sledge borrows the TwoHandedAxe PvP hit-stop default; every other category, SledgeAlt
    /// included, is passed through unchanged to DefaultGooPvpHitStopDurationMultiplier.
    /// </summary>
    private static float DefaultRunningAttackPvpHitStopDurationMultiplier(WeaponCategory category)
    {
        return DefaultGooPvpHitStopDurationMultiplier(category == WeaponCategory.Sledge ? WeaponCategory.TwoHandedAxe : category);
    }

    /// <summary>
    /// Maps the category to its special-attack design category, picks that design category's
    /// jump-attack role, and returns the Counter flag of the defense settings for that pair.
    /// </summary>
    private static bool DefaultJumpAttackCounterDamageEnabled(WeaponCategory category)
    {
        var designCategory = SpecialAttackDesignCategory(category);
        return GooAttackDefense(designCategory, DefaultJumpAttackRole(designCategory)).Counter;
    }

    /// <summary>
    /// DualAxes is fixed at 1. SpearAlt reads a boxed entry from AlternateSpearGooOverrides under a
    /// composite key and casts it, so that key must exist and hold a float or the lookup or the
    /// cast throws. All other categories use the counter multiplier of their design category.
    /// </summary>
    private static float DefaultJumpAttackCounterDamageMultiplier(WeaponCategory category)
    {
        return category switch
        {
            WeaponCategory.DualAxes => 1f,
            WeaponCategory.SpearAlt => (float)AlternateSpearGooOverrides["Jump Attack\0Jump attack counter damage multiplier"],
            _ => DefaultGooCounterDamageMultiplier(SpecialAttackDesignCategory(category))
        };
    }

    /// <summary>
    /// TwoHandedAxe gets a 5x hit stop and DualAxes stays at 1; every other category falls through
    /// to the general Goo hit-stop default.
    /// </summary>
    private static float DefaultJumpAttackHitStopDurationMultiplier(WeaponCategory category)
    {
        return category switch
        {
            WeaponCategory.TwoHandedAxe => 5f,
            WeaponCategory.DualAxes => 1f,
            _ => DefaultGooHitStopDurationMultiplier(category)
        };
    }

    /// <summary>
    /// Only DualAxes keeps full chop damage; every other category halves it, e.g. a 30 chop value
    /// becomes 15 when the preset is enabled.
    /// </summary>
    private static float DefaultGooJumpAttackChopDamageMultiplier(WeaponCategory category)
    {
        return category == WeaponCategory.DualAxes ? 1f : 0.5f;
    }

    /// <summary>
    /// Pickaxe damage is zeroed for every category except DualAxes, which keeps 1.
    /// </summary>
    private static float DefaultGooJumpAttackPickaxeDamageMultiplier(WeaponCategory category)
    {
        return category == WeaponCategory.DualAxes ? 1f : 0f;
    }

    /// <summary>
    /// DualAxes keeps the vanilla backstab multiplier; all other categories take the Goo backstab
    /// default.
    /// </summary>
    private static float DefaultGooJumpAttackSneakDamageMultiplier(WeaponCategory category)
    {
        return category == WeaponCategory.DualAxes ? DefaultVanillaBackstabLocalMultiplier(category) : DefaultGooBackstabDamageMultiplier(category);
    }

    /// <summary>
    /// One-handed axes and dual axes keep full movement during a jump attack; every other category
    /// moves at half speed.
    /// </summary>
    private static float DefaultGooJumpAttackMovementModifier(WeaponCategory category)
    {
        return category is WeaponCategory.OneHandedAxe or WeaponCategory.DualAxes ? 1f : 0.5f;
    }

    /// <summary>
    /// True for every category except DualAxes; the preset additionally ANDs this with its enabled
    /// flag.
    /// </summary>
    private static bool DefaultGooJumpAttackLockRotationAfterAttackTrigger(WeaponCategory category)
    {
        return category != WeaponCategory.DualAxes;
    }

    /// <summary>
    /// PvP counterpart of the jump-attack hit stop: TwoHandedAxe is 5, but DualAxes is not
    /// special-cased here, so it takes the general PvP default.
    /// </summary>
    private static float DefaultJumpAttackPvpHitStopDurationMultiplier(WeaponCategory category)
    {
        return category == WeaponCategory.TwoHandedAxe ? 5f : DefaultGooPvpHitStopDurationMultiplier(category);
    }

    /// <summary>
    /// Only OneHandedAxe recovers slower, at 0.8x; every other category returns 1. The jump-attack
    /// preset also uses this value.
    /// </summary>
    private static float DefaultRunningAttackRecoveryAnimationSpeedMultiplier(WeaponCategory category)
    {
        return category == WeaponCategory.OneHandedAxe ? 0.8f : 1f;
    }

    /// <summary>
    /// Per-category minimum velocity for running attacks, e.g. 3 for OneHandedAxe and 6 for
    /// Unarmed; any category not listed gets 5.
    /// </summary>
    private static float GooRunningAttackMinimumVelocity(WeaponCategory category)
    {
        return category switch
        {
            WeaponCategory.OneHandedAxe => 3f,
            WeaponCategory.TwoHandedSword => 3.5f,
            WeaponCategory.Unarmed => 6f,
            _ => 5f
        };
    }

    /// <summary>
    /// The category is ignored, so every category gets DefaultUnchangedMultiplier.
    /// </summary>
    private static float DefaultGooAirborneDamageMultiplier(WeaponCategory category)
    {
        return DefaultUnchangedMultiplier;
    }

    /// <summary>
    /// Writes a full jump-attack preset into each entry of JumpAttackConfigs. With enabled false
    /// most fields fall back to DefaultUnchangedMultiplier, off or Disabled. Several fields are
    /// written the same either way, including damage, used attack, animation and recovery speeds,
    /// counter and PvP counter multipliers, rotation factor, ray width, hitbox type, multi-target
    /// penalty, PvP stagger duration, PvP damage and lunge, so disabling does not return those to
    /// unchanged values.
    /// </summary>
    private static void SetJumpAttackPreset(bool enabled)
    {
        foreach (var kv in JumpAttackConfigs)
        {
            var cfg = kv.Value;
            // These starting values are overridden per category below; e.g. OneHandedAxe ends with
            // damage 1 and animation speed 1.7 instead of its default damage and 1.
            var baseDamage = DefaultGooJumpAttackDamageMultiplier(kv.Key);
            var main1AnimationSpeed = 1f;
            var pvpDamage = 1f;
            if (kv.Key == WeaponCategory.OneHandedAxe)
            {
                baseDamage = 1f;
                main1AnimationSpeed = 1.7f;
            }
            else if (kv.Key == WeaponCategory.TwoHandedSword)
            {
                // TwoHandedSword and TwoHandedAxe take their PvP damage from
                // GooTowerShieldSoulsLikeBlockStaminaBaseRate; every other category keeps the PvP
                // damage of 1 set above.
                pvpDamage = GooTowerShieldSoulsLikeBlockStaminaBaseRate;
            }
            else if (kv.Key == WeaponCategory.TwoHandedAxe)
            {
                pvpDamage = GooTowerShieldSoulsLikeBlockStaminaBaseRate;
            }
            else if (kv.Key == WeaponCategory.DualAxes)
            {
                main1AnimationSpeed = 1f;
                pvpDamage = 1f;
            }

            cfg.Enabled.Value = enabled;
            cfg.UsedAttack.Value = DefaultJumpAttackUsed(kv.Key);
            cfg.DamageMultiplier.Value = baseDamage;
            cfg.StaggerMultiplier.Value = enabled ? DefaultGooJumpAttackStaggerMultiplier(kv.Key) : DefaultUnchangedMultiplier;
            cfg.StaminaRateMultiplier.Value = enabled ? DefaultJumpAttackStaminaRateMultiplier(kv.Key) : DefaultUnchangedMultiplier;
            cfg.AnimationSpeedMultiplier.Value = main1AnimationSpeed;
            // Recovery speed reuses the running-attack helper, so OneHandedAxe jump attacks also
            // recover at 0.8x.
            cfg.RecoveryAnimationSpeedMultiplier.Value = DefaultRunningAttackRecoveryAnimationSpeedMultiplier(kv.Key);
            // Jump attacks can be cancelled into a block after the hitbox only while the preset is
            // enabled.
            cfg.BlockCancelMode.Value = enabled ? BlockCancelMode.AfterHitbox : BlockCancelMode.Disabled;
            cfg.BlockCancelAnimationSpeedMultiplier.Value = enabled ? DefaultBlockCancelAnimationSpeedMultiplier(kv.Key) : DefaultUnchangedMultiplier;
            // SpearAlt is treated as Atgeir for the hyper-armor, ray thickness, hitbox type and
            // multi-target penalty lookups; every other field still uses the raw key.
            var effectiveCategory = kv.Key == WeaponCategory.SpearAlt ? WeaponCategory.Atgeir : kv.Key;
            // Computed once so that the PvP stagger-taken value below is derived from this same
            // PvE value.
            var hyperArmorStaggerTakenMultiplier = enabled ? DefaultJumpAttackHyperArmorStaggerTakenMultiplier(effectiveCategory) : DefaultUnchangedMultiplier;
            // Hyper armor mode is set to Off in both states, even though the stagger-taken
            // multipliers are set below.
            cfg.HyperArmorMode.Value = HyperArmorMode.Off;
            cfg.DamageTakenMultiplier.Value = DefaultUnchangedMultiplier;
            cfg.StaggerTakenMultiplier.Value = hyperArmorStaggerTakenMultiplier;
            cfg.KnockbackTakenMultiplier.Value = DefaultUnchangedMultiplier;
            cfg.PvpDamageTakenMultiplier.Value = DefaultUnchangedMultiplier;
            cfg.PvpStaggerTakenMultiplier.Value = enabled ? DefaultPvpHyperArmorStaggerTakenMultiplier(effectiveCategory, hyperArmorStaggerTakenMultiplier) : DefaultUnchangedMultiplier;
            cfg.PvpKnockbackTakenMultiplier.Value = DefaultUnchangedMultiplier;
            // Counter damage is on only when the preset is enabled and the category's design
            // default allows it.
            cfg.CounterDamageEnabled.Value = enabled && DefaultJumpAttackCounterDamageEnabled(kv.Key);
            cfg.CounterDamageMultiplier.Value = DefaultJumpAttackCounterDamageMultiplier(kv.Key);
            // PvP counter damage is fixed at 1.15 for every category, whether or not the preset is
            // enabled.
            cfg.PvpCounterDamageMultiplier.Value = 1.15f;
            cfg.HitStopDurationMultiplier.Value = enabled ? DefaultJumpAttackHitStopDurationMultiplier(kv.Key) : DefaultUnchangedMultiplier;
            cfg.PvpHitStopDurationMultiplier.Value = enabled ? DefaultJumpAttackPvpHitStopDurationMultiplier(kv.Key) : DefaultUnchangedMultiplier;
            cfg.ChopDamageMultiplier.Value = enabled ? DefaultGooJumpAttackChopDamageMultiplier(kv.Key) : DefaultUnchangedMultiplier;
            cfg.PickaxeDamageMultiplier.Value = enabled ? DefaultGooJumpAttackPickaxeDamageMultiplier(kv.Key) : DefaultUnchangedMultiplier;
            // The building and staggered-enemy multipliers live in separate dictionaries that are
            // not required to hold every category; TryGetValue skips categories that have no
            // entry.
            if (JumpAttackBuildingDamageMultipliers.TryGetValue(kv.Key, out var buildingCfg))
            {
                buildingCfg.Value = DefaultUnchangedMultiplier;
            }
            if (JumpAttackStaggeredEnemyDamageMultipliers.TryGetValue(kv.Key, out var staggeredCfg))
            {
                // When enabled, damage against staggered enemies uses the category's execution
                // multiplier.
                staggeredCfg.Value = enabled ? DefaultGooExecutionLocalMultiplier(kv.Key) : DefaultUnchangedMultiplier;
            }

            // The disabled state restores the vanilla backstab multiplier, not
            // DefaultUnchangedMultiplier.
            cfg.BackstabDamageMultiplier.Value = enabled ? DefaultGooJumpAttackSneakDamageMultiplier(kv.Key) : DefaultVanillaBackstabLocalMultiplier(kv.Key);
            cfg.MovementSpeedMultiplier.Value = enabled ? DefaultGooJumpAttackMovementModifier(kv.Key) : DefaultUnchangedMultiplier;
            cfg.MovementApplicationMode.Value = enabled ? AttackMovementApplicationMode.FullAnimation : AttackMovementApplicationMode.FullAnimation;
            cfg.RotationFactor.Value = DefaultGooJumpAttackRotationFactor(kv.Key);
            cfg.LockRotationAfterAttackTrigger.Value = enabled && DefaultGooJumpAttackLockRotationAfterAttackTrigger(kv.Key);
            cfg.PvpDamageMultiplier.Value = pvpDamage;
            cfg.PvpStaggerMultiplier.Value = enabled ? DefaultGooJumpAttackPvpStaggerMultiplier(kv.Key) : DefaultUnchangedMultiplier;
            // Written regardless of enabled; DualAxes gets 0 seconds and every other category gets
            // the Goo jump-attack duration.
            cfg.PvpStaggerDurationSeconds.Value = DefaultGooJumpAttackPvpStaggerDurationSeconds(kv.Key);
            cfg.PvpKnockbackForceMultiplier.Value = DefaultUnchangedMultiplier;
            cfg.KnockbackForceMultiplier.Value = enabled ? DefaultGooKnockbackForceMultiplier(kv.Key) : DefaultUnchangedMultiplier;
            cfg.AdrenalineMultiplier.Value = enabled ? DefaultGooAttackAdrenalineMultiplier(kv.Key) : DefaultUnchangedMultiplier;
            // Lunge distance is 0 in both states.
            cfg.LungeDistanceMultiplier.Value = 0f;
            cfg.LungeApplicationMode.Value = LungeApplicationMode.BeforeHitbox;
            cfg.StartNoiseMultiplier.Value = DefaultUnchangedMultiplier;
            cfg.HitNoiseMultiplier.Value = DefaultUnchangedMultiplier;
            cfg.RangeMultiplier.Value = DefaultUnchangedMultiplier;
            cfg.RayWidthMultiplier.Value = DefaultGooJumpAttackHitRayThicknessMultiplier(effectiveCategory);
            // Hitbox start height takes no category, so every category shares one value when
            // enabled.
            cfg.HitboxHeightMultiplier.Value = enabled ? DefaultGooJumpAttackHitRayStartHeight() : DefaultUnchangedMultiplier;
            cfg.OffsetMultiplier.Value = DefaultUnchangedMultiplier;
            cfg.HitboxType.Value = DefaultGooJumpAttackHitboxType(effectiveCategory);
            cfg.AngleMultiplier.Value = DefaultUnchangedMultiplier;
            cfg.MultiTargetDamagePenalty.Value = DefaultGooJumpAttackMultiTargetDamagePenaltyMode(effectiveCategory);
        }
    }

    /// <summary>
    /// Writes one physical value to the five physical types (blunt, slash, pierce, chop, pickaxe)
    /// and one elemental value to the five elemental types (fire, frost, lightning, poison,
    /// spirit). Generic is set on its own and defaults to 1. A null config returns early, so
    /// callers can pass the optional shield entries without checking them.
    /// </summary>
    private static void SetBlockedHitDamageTakenConfig(BlockedHitDamageTakenConfig? cfg, float physical, float elemental, float generic = 1f)
    {
        if (cfg == null)
        {
            return;
        }

        cfg.Generic.Value = generic;
        cfg.Blunt.Value = physical;
        cfg.Slash.Value = physical;
        cfg.Pierce.Value = physical;
        cfg.Chop.Value = physical;
        cfg.Pickaxe.Value = physical;
        cfg.Fire.Value = elemental;
        cfg.Frost.Value = elemental;
        cfg.Lightning.Value = elemental;
        cfg.Poison.Value = elemental;
        cfg.Spirit.Value = elemental;
    }

    /// <summary>
    /// Sets every blocked-hit damage-taken config to 1 for all damage types. That covers the global
    /// entry, the three shield classes, each weapon entry and each staff entry.
    /// </summary>
    private static void ResetBlockedHitDamageTakenConfigsToVanilla()
    {
        const float vanillaPhysicalDamageTakenMultiplier = 1f;
        const float vanillaElementalDamageTakenMultiplier = 1f;
        const float vanillaGenericDamageTakenMultiplier = 1f;
        SetBlockedHitDamageTakenConfig(GlobalDamageTakenOnBlockedHit, vanillaPhysicalDamageTakenMultiplier, vanillaElementalDamageTakenMultiplier, vanillaGenericDamageTakenMultiplier);
        SetBlockedHitDamageTakenConfig(ShieldBucklerDamageTakenOnBlockedHit, vanillaPhysicalDamageTakenMultiplier, vanillaElementalDamageTakenMultiplier, vanillaGenericDamageTakenMultiplier);
        SetBlockedHitDamageTakenConfig(ShieldMediumDamageTakenOnBlockedHit, vanillaPhysicalDamageTakenMultiplier, vanillaElementalDamageTakenMultiplier, vanillaGenericDamageTakenMultiplier);
        SetBlockedHitDamageTakenConfig(ShieldTowerDamageTakenOnBlockedHit, vanillaPhysicalDamageTakenMultiplier, vanillaElementalDamageTakenMultiplier, vanillaGenericDamageTakenMultiplier);
        foreach (var cfg in WeaponDamageTakenOnBlockedHitConfigs.Values)
        {
            SetBlockedHitDamageTakenConfig(cfg, vanillaPhysicalDamageTakenMultiplier, vanillaElementalDamageTakenMultiplier, vanillaGenericDamageTakenMultiplier);
        }

        foreach (var cfg in StaffDamageTakenOnBlockedHitConfigs.Values)
        {
            SetBlockedHitDamageTakenConfig(cfg, vanillaPhysicalDamageTakenMultiplier, vanillaElementalDamageTakenMultiplier, vanillaGenericDamageTakenMultiplier);
        }
    }

    /// <summary>
    /// The reset has to run first so values from earlier presets are cleared. Afterwards only the
    /// tower shield's physical types are lowered to 0.5; e.g. tower Slash becomes 0.5 while tower
    /// Fire and Generic stay at 1.
    /// </summary>
    private static void ApplyGooBlockedHitDamageTakenDefaults()
    {
        ResetBlockedHitDamageTakenConfigsToVanilla();
        const float towerShieldPhysicalDamageTakenMultiplier = 0.5f;
        const float elementalDamageTakenMultiplier = 1f;
        const float genericDamageTakenMultiplier = 1f;
        SetBlockedHitDamageTakenConfig(ShieldTowerDamageTakenOnBlockedHit, towerShieldPhysicalDamageTakenMultiplier, elementalDamageTakenMultiplier, genericDamageTakenMultiplier);
    }

    /// <summary>
    /// Two-handed swords, two-handed axes and sledges get 220; every other category, including
    /// staves mapped to Magic, gets 30.
    /// </summary>
    private static float DefaultGooPvpBlockBreakThresholdMultiplier(WeaponCategory category)
    {
        return category switch
        {
            WeaponCategory.TwoHandedSword => 220f,
            WeaponCategory.TwoHandedAxe => 220f,
            WeaponCategory.Sledge => 220f,
            _ => 30f
        };
    }

    /// <summary>
    /// The pattern binds before &amp;&amp;, so block cancel is disabled only for the Primary1
    /// attack of a sledge or pickaxe; every other attack of those weapons, and every attack of
    /// other categories, cancels after the hitbox.
    /// </summary>
    private static BlockCancelMode DefaultGooBlockCancelMode(WeaponCategory category, AttackRole role)
    {
        return (category is WeaponCategory.Sledge or WeaponCategory.Pickaxe && role == AttackRole.Primary1) ? BlockCancelMode.Disabled : BlockCancelMode.AfterHitbox;
    }

    /// <summary>
    /// Matches exact, case-sensitive section strings: tower shields 600, medium shields 160, and
    /// anything else, bucklers included, 20.
    /// </summary>
    private static float DefaultGooShieldPvpBlockBreakThresholdMultiplier(string section)
    {
        return section switch
        {
            "Shields - Tower Shields" => 600f,
            "Shields - Medium Shields" => 160f,
            _ => 20f
        };
    }

    /// <summary>
    /// Only tower shields get GcoEnabledParryBaseBonus as their PvP block armor multiplier.
    /// </summary>
    private static float DefaultGooShieldPvpBlockArmorMultiplier(string section)
    {
        return section == "Shields - Tower Shields" ? GcoEnabledParryBaseBonus : DefaultUnchangedMultiplier;
    }

    /// <summary>
    /// Bucklers get 0, medium shields GcoEnabledParryBaseBonus, and any other section, tower
    /// shields included, the unchanged multiplier.
    /// </summary>
    private static float DefaultGooPvpParryStaggerTakenMultiplier(string section)
    {
        return section switch
        {
            "Shields - Bucklers" => 0f,
            "Shields - Medium Shields" => GcoEnabledParryBaseBonus,
            _ => DefaultUnchangedMultiplier
        };
    }

    /// <summary>
    /// Staves recognised by IsValheim10NewStaffPrefabName keep the unchanged block force; every
    /// other staff gets 0.
    /// </summary>
    private static float DefaultGooStaffBlockForceMultiplier(string prefabName)
    {
        return IsValheim10NewStaffPrefabName(prefabName) ? DefaultUnchangedMultiplier : 0f;
    }

    /// <summary>
    /// Turns on running while blocking at 0.7x speed for each weapon, for bucklers, for medium
    /// shields and for each staff. Tower shields are the exception: running is disabled and the
    /// speed is left at the unchanged multiplier. Missing shield configs are skipped.
    /// </summary>
    private static void SetGooRunningWhileBlockingDefaults()
    {
        foreach (var cfg in WeaponBlockExtras.Values)
        {
            // Ordinary blocking speed for weapons is reset to unchanged; only the
            // running-while-blocking speed is reduced.
            cfg.BlockingMovementSpeedMultiplier.Value = DefaultUnchangedMultiplier;
            cfg.EnableRunningWhileBlocking.Value = true;
            cfg.RunningWhileBlockingMovementSpeedMultiplier.Value = 0.7f;
        }

        if (ShieldBucklerBlockConfig != null)
        {
            ShieldBucklerBlockConfig.EnableRunningWhileBlocking.Value = true;
            ShieldBucklerBlockConfig.RunningWhileBlockingMovementSpeedMultiplier.Value = 0.7f;
        }

        if (ShieldMediumBlockConfig != null)
        {
            ShieldMediumBlockConfig.EnableRunningWhileBlocking.Value = true;
            ShieldMediumBlockConfig.RunningWhileBlockingMovementSpeedMultiplier.Value = 0.7f;
        }

        if (ShieldTowerBlockConfig != null)
        {
            ShieldTowerBlockConfig.EnableRunningWhileBlocking.Value = false;
            ShieldTowerBlockConfig.RunningWhileBlockingMovementSpeedMultiplier.Value = DefaultUnchangedMultiplier;
        }

        foreach (var cfg in StaffBlockConfigs.Values)
        {
            cfg.EnableRunningWhileBlocking.Value = true;
            cfg.RunningWhileBlockingMovementSpeedMultiplier.Value = 0.7f;
        }
    }

    /// <summary>
    /// Zeros block force for each category config and for all three shield classes, sets staff
    /// block force by prefab, then sets per-shield movement, block-break and stamina options. It
    /// ends by applying the blocked-hit damage-taken defaults.
    /// </summary>
    private static void SetGooBlockForceDefaults()
    {
        foreach (var cfg in CategoryConfigs.Values)
        {
            cfg.BlockForceMultiplier.Value = 0f;
        }

        // The global block-break threshold is set to 1.1, separately from the per-shield
        // thresholds below.
        if (GlobalBlockBreakThresholdMultiplier != null)
        {
            GlobalBlockBreakThresholdMultiplier.Value = 1.1f;
        }

        if (ShieldBucklerBlockConfig != null)
        {
            ShieldBucklerBlockConfig.BlockForceMultiplier.Value = 0f;
            ShieldBucklerBlockConfig.BlockBreakThresholdMultiplier.Value = DefaultUnchangedMultiplier;
        }

        if (ShieldMediumBlockConfig != null)
        {
            ShieldMediumBlockConfig.BlockForceMultiplier.Value = 0f;
            ShieldMediumBlockConfig.BlockBreakThresholdMultiplier.Value = DefaultUnchangedMultiplier;
        }

        if (ShieldTowerBlockConfig != null)
        {
            ShieldTowerBlockConfig.BlockArmorMultiplier.Value = DefaultUnchangedMultiplier;
            ShieldTowerBlockConfig.BlockForceMultiplier.Value = 0f;
            ShieldTowerBlockConfig.BlockBreakThresholdMultiplier.Value = GcoEnabledParryBaseBonus;
        }

        // Staff configs are keyed by prefab name, which is passed straight to
        // DefaultGooStaffBlockForceMultiplier.
        foreach (var kv in StaffBlockConfigs)
        {
            kv.Value.BlockForceMultiplier.Value = DefaultGooStaffBlockForceMultiplier(kv.Key);
        }

        if (ShieldBucklerBlockConfig != null)
        {
            // Movement modifiers are percents: bucklers and medium shields get -3, tower shields
            // -8.
            ShieldBucklerBlockConfig.MovementModifierPercent.Value = -3f;
            ShieldBucklerBlockConfig.SoulsLikeBlockBreak.Value = false;
            ShieldBucklerBlockConfig.SoulsLikeBlockStaminaMode.Value = false;
            ShieldBucklerBlockConfig.SoulsLikeBlockStaminaBaseRate.Value = 0.7f;
            ShieldBucklerBlockConfig.KnockbackTakenWhileBlockingMultiplier.Value = DefaultUnchangedMultiplier;
        }

        if (ShieldMediumBlockConfig != null)
        {
            ShieldMediumBlockConfig.MovementModifierPercent.Value = -3f;
            ShieldMediumBlockConfig.SoulsLikeBlockBreak.Value = false;
            ShieldMediumBlockConfig.SoulsLikeBlockStaminaMode.Value = false;
            ShieldMediumBlockConfig.SoulsLikeBlockStaminaBaseRate.Value = 0.7f;
            ShieldMediumBlockConfig.KnockbackTakenWhileBlockingMultiplier.Value = DefaultUnchangedMultiplier;
        }

        if (ShieldTowerBlockConfig != null)
        {
            // Only tower shields get souls-like block break and stamina mode, a consumption rate
            // of 1 and zero knockback taken while blocking.
            ShieldTowerBlockConfig.MovementModifierPercent.Value = -8f;
            ShieldTowerBlockConfig.SoulsLikeBlockBreak.Value = true;
            ShieldTowerBlockConfig.BlockStaminaConsumptionRate.Value = 1f;
            ShieldTowerBlockConfig.SoulsLikeBlockStaminaMode.Value = true;
            ShieldTowerBlockConfig.SoulsLikeBlockStaminaBaseRate.Value = GooTowerShieldSoulsLikeBlockStaminaBaseRate;
            ShieldTowerBlockConfig.BlockArmorMultiplier.Value = DefaultUnchangedMultiplier;
            ShieldTowerBlockConfig.BlockBreakThresholdMultiplier.Value = GcoEnabledParryBaseBonus;
            ShieldTowerBlockConfig.KnockbackTakenWhileBlockingMultiplier.Value = 0f;
        }

        // Runs last, so each call also resets all blocked-hit configs and reapplies the tower
        // shield override.
        ApplyGooBlockedHitDamageTakenDefaults();
    }

    /// <summary>
    /// Weapon thresholds come from the category switch, e.g. Sledge 220 and Knife 30. Shields pass
    /// section-name literals, which must match the strings in the shield helpers exactly or those
    /// helpers fall back to their defaults. Every staff is treated as Magic and so gets 30.
    /// </summary>
    private static void SetGooPvpBlockBreakDefaults()
    {
        foreach (var kv in WeaponBlockExtras)
        {
            kv.Value.PvpBlockBreakThresholdMultiplier.Value = DefaultGooPvpBlockBreakThresholdMultiplier(kv.Key);
        }

        if (ShieldBucklerBlockConfig != null)
        {
            ShieldBucklerBlockConfig.PvpBlockBreakThresholdMultiplier.Value = DefaultGooShieldPvpBlockBreakThresholdMultiplier("Shields - Bucklers");
            ShieldBucklerBlockConfig.PvpParryStaggerTakenMultiplier.Value = DefaultGooPvpParryStaggerTakenMultiplier("Shields - Bucklers");
            ShieldBucklerBlockConfig.PvpBlockArmorMultiplier.Value = DefaultGooShieldPvpBlockArmorMultiplier("Shields - Bucklers");
        }

        if (ShieldMediumBlockConfig != null)
        {
            ShieldMediumBlockConfig.PvpBlockBreakThresholdMultiplier.Value = DefaultGooShieldPvpBlockBreakThresholdMultiplier("Shields - Medium Shields");
            ShieldMediumBlockConfig.PvpParryStaggerTakenMultiplier.Value = DefaultGooPvpParryStaggerTakenMultiplier("Shields - Medium Shields");
            ShieldMediumBlockConfig.PvpBlockArmorMultiplier.Value = DefaultGooShieldPvpBlockArmorMultiplier("Shields - Medium Shields");
        }

        if (ShieldTowerBlockConfig != null)
        {
            ShieldTowerBlockConfig.PvpBlockBreakThresholdMultiplier.Value = DefaultGooShieldPvpBlockBreakThresholdMultiplier("Shields - Tower Shields");
            ShieldTowerBlockConfig.PvpParryStaggerTakenMultiplier.Value = DefaultGooPvpParryStaggerTakenMultiplier("Shields - Tower Shields");
            ShieldTowerBlockConfig.PvpBlockArmorMultiplier.Value = DefaultGooShieldPvpBlockArmorMultiplier("Shields - Tower Shields");
        }

        foreach (var kv in StaffBlockConfigs)
        {
            kv.Value.PvpBlockBreakThresholdMultiplier.Value = DefaultGooPvpBlockBreakThresholdMultiplier(WeaponCategory.Magic);
        }
    }

    /// <summary>
    /// Sledge uses GooRollAttackPrimary1Share, Club 0.7, and every other category the unchanged
    /// multiplier.
    /// </summary>
    private static float DefaultGooKnockbackForceMultiplier(WeaponCategory category)
    {
        if (category == WeaponCategory.Sledge) return GooRollAttackPrimary1Share;
        if (category == WeaponCategory.Club) return 0.7f;
        return DefaultUnchangedMultiplier;
    }

    /// <summary>
    /// The listed melee categories get 0.1 PvP knockback. Unarmed gets GcoEnabledParryBaseBonus for
    /// its secondary attack and 0.7 for its other roles, and bows and crossbows get 0. Anything
    /// unlisted, such as Magic, SledgeAlt or the dual-wield categories, keeps the unchanged
    /// multiplier.
    /// </summary>
    private static float DefaultGooPvpKnockbackForceMultiplier(WeaponCategory category, AttackRole role)
    {
        return category switch
        {
            WeaponCategory.TwoHandedSword or WeaponCategory.TwoHandedAxe or WeaponCategory.Sledge or WeaponCategory.Pickaxe or WeaponCategory.DualAxes or WeaponCategory.Atgeir or WeaponCategory.OneHandedSword or WeaponCategory.OneHandedAxe or WeaponCategory.Club or WeaponCategory.Knife or WeaponCategory.DualKnives or WeaponCategory.Spear or WeaponCategory.SpearAlt => 0.1f,
            WeaponCategory.Unarmed => role == AttackRole.Secondary ? GcoEnabledParryBaseBonus : 0.7f,
            WeaponCategory.Bow or WeaponCategory.Crossbow => 0f,
            _ => DefaultUnchangedMultiplier
        };
    }

    /// <summary>
    /// The listed melee and unarmed categories double adrenaline. Unlisted ones such as Sledge,
    /// Pickaxe, Bow, Crossbow and Magic keep the unchanged multiplier.
    /// </summary>
    private static float DefaultGooAttackAdrenalineMultiplier(WeaponCategory category)
    {
        return category switch
        {
            WeaponCategory.TwoHandedSword or WeaponCategory.TwoHandedAxe or WeaponCategory.DualAxes or WeaponCategory.DualWieldAxes or WeaponCategory.DualWieldSwords or WeaponCategory.DualWieldDaggers or WeaponCategory.DualWieldClubs or WeaponCategory.Atgeir or WeaponCategory.OneHandedSword or WeaponCategory.OneHandedAxe or WeaponCategory.Club or WeaponCategory.Knife or WeaponCategory.DualKnives or WeaponCategory.Spear or WeaponCategory.Unarmed or WeaponCategory.Other or WeaponCategory.SpearAlt => 2f,
            _ => DefaultUnchangedMultiplier
        };
    }

    /// <summary>
    /// Explicit PvP stagger values for running attacks; OneHandedSword, Club and Spear share
    /// LockOnCameraTurnRate, and Other is 0. Unlisted categories such as Sledge fall back to
    /// DefaultPvpStaggerPowerMultiplier with their running-attack role.
    /// </summary>
    private static float DefaultGooRunningAttackPvpStaggerMultiplier(WeaponCategory category)
    {
        return category switch
        {
            WeaponCategory.TwoHandedSword => 68f,
            WeaponCategory.TwoHandedAxe => 3.5f,
            WeaponCategory.SledgeAlt => 46f,
            WeaponCategory.Atgeir => 6f,
            WeaponCategory.SpearAlt => 5f,
            WeaponCategory.OneHandedSword => LockOnCameraTurnRate,
            WeaponCategory.OneHandedAxe => 16f,
            WeaponCategory.Club => LockOnCameraTurnRate,
            WeaponCategory.Spear => LockOnCameraTurnRate,
            WeaponCategory.Knife => 16f,
            WeaponCategory.DualKnives => 19f,
            WeaponCategory.DualAxes => 11.5f,
            WeaponCategory.Unarmed => 18f,
            WeaponCategory.Other => 0f,
            WeaponCategory.DualWieldSwords => 8.5f,
            WeaponCategory.DualWieldAxes => 10f,
            WeaponCategory.DualWieldClubs => 8f,
            WeaponCategory.DualWieldDaggers => 10f,
            _ => DefaultPvpStaggerPowerMultiplier(category, DefaultRunningAttackRole(category))
        };
    }

    /// <summary>
    /// Unlisted categories such as Sledge, DualAxes, Knife or Unarmed all get
    /// GooHighPvpStaggerMultiplier.
    /// </summary>
    private static float DefaultGooJumpAttackPvpStaggerMultiplier(WeaponCategory category)
    {
        return category switch
        {
            WeaponCategory.TwoHandedSword => 370f,
            WeaponCategory.TwoHandedAxe => 390f,
            WeaponCategory.Atgeir => 675f,
            WeaponCategory.SpearAlt => 575f,
            WeaponCategory.OneHandedSword => 1350f,
            WeaponCategory.OneHandedAxe => 1600f,
            WeaponCategory.Club => 1350f,
            WeaponCategory.DualWieldSwords => 1100f,
            WeaponCategory.DualWieldAxes => 1350f,
            WeaponCategory.DualWieldClubs => 1100f,
            WeaponCategory.DualWieldDaggers => 1550f,
            _ => GooHighPvpStaggerMultiplier
        };
    }

    /// <summary>
    /// TwoHandedSword attacks are never parryable in PvP. TwoHandedAxe is parryable only on its
    /// secondary attack, and Unarmed on every role except the secondary. All other categories are
    /// always parryable.
    /// </summary>
    private static bool DefaultGooPvpCanBeParried(WeaponCategory category, AttackRole role)
    {
        return category switch
        {
            WeaponCategory.TwoHandedSword => false,
            WeaponCategory.TwoHandedAxe => role == AttackRole.Secondary,
            WeaponCategory.Unarmed => role != AttackRole.Secondary,
            _ => true
        };
    }

    /// <summary>
    /// Special attacks of two-handed swords and two-handed axes cannot be parried; all other
    /// categories can.
    /// </summary>
    private static bool DefaultGooSpecialAttackPvpCanBeParried(WeaponCategory category)
    {
        return category != WeaponCategory.TwoHandedSword && category != WeaponCategory.TwoHandedAxe;
    }

    /// <summary>
    /// Running attacks are unparryable only for TwoHandedSword.
    /// </summary>
    private static bool DefaultGooRunningAttackPvpCanBeParried(WeaponCategory category)
    {
        return category != WeaponCategory.TwoHandedSword;
    }

    /// <summary>
    /// TwoHandedAxe, OneHandedSword and Club share GooTowerShieldSoulsLikeBlockStaminaBaseRate and
    /// DualAxes gets 0.5. Every other category derives its duration from its running-attack role.
    /// </summary>
    private static float DefaultGooRunningAttackPvpStaggerDuration(WeaponCategory category)
    {
        return category switch
        {
            WeaponCategory.TwoHandedAxe => GooTowerShieldSoulsLikeBlockStaminaBaseRate,
            WeaponCategory.OneHandedSword or WeaponCategory.Club => GooTowerShieldSoulsLikeBlockStaminaBaseRate,
            WeaponCategory.DualAxes => 0.5f,
            _ => DefaultPvpStaggerDuration(category, DefaultRunningAttackRole(category))
        };
    }

    /// <summary>
    /// DualAxes gets no PvP stagger duration; every other category takes the Goo jump-attack
    /// duration.
    /// </summary>
    private static float DefaultGooJumpAttackPvpStaggerDurationSeconds(WeaponCategory category)
    {
        return category == WeaponCategory.DualAxes ? 0f : DefaultGooJumpAttackPvpStaggerDuration(category);
    }

    /// <summary>
    /// Prefab comparisons ignore case, so "stafflightning" also matches; only that staff gets 2.
    /// </summary>
    private static float DefaultGooStaffStaggerMultiplier(string prefabName)
    {
        return string.Equals(prefabName, "StaffLightning", StringComparison.OrdinalIgnoreCase) ? 2f : 1f;
    }

    /// <summary>
    /// Ice shards get 0.7 and lightning 0.4; every other staff prefab gets
    /// GooRollAttackPrimary1Share.
    /// </summary>
    private static float DefaultGooStaffPvpDamageMultiplier(string prefabName)
    {
        if (string.Equals(prefabName, "StaffIceShards", StringComparison.OrdinalIgnoreCase))
        {
            return 0.7f;
        }

        return string.Equals(prefabName, "StaffLightning", StringComparison.OrdinalIgnoreCase) ? 0.4f : GooRollAttackPrimary1Share;
    }

    /// <summary>
    /// Only the lightning staff keeps PvP stagger; every other staff gets 0.
    /// </summary>
    private static float DefaultGooStaffPvpStaggerMultiplier(string prefabName)
    {
        return string.Equals(prefabName, "StaffLightning", StringComparison.OrdinalIgnoreCase) ? 1f : 0f;
    }

    /// <summary>
    /// The summon defaults are fixed and take no input: summons attack players, deal 1x PvP damage
    /// and take 2x PvP damage.
    /// </summary>
    private static bool DefaultGooSummonAttackPlayersInPvp()
    {
        return true;
    }

    private static float DefaultGooSummonPvpDamageMultiplier()
    {
        return 1f;
    }

    private static float DefaultGooSummonPvpDamageTakenMultiplier()
    {
        return 2f;
    }

    /// <summary>
    /// Staves accepted by IsStaffIceShardsPrefabName get 0.5 spread, the lightning staff 0.3, and
    /// every other staff 1.
    /// </summary>
    private static float DefaultGooStaffSpreadMultiplier(string prefabName)
    {
        if (IsStaffIceShardsPrefabName(prefabName))
        {
            return 0.5f;
        }

        return string.Equals(prefabName, "StaffLightning", StringComparison.OrdinalIgnoreCase) ? 0.3f : 1f;
    }

    /// <summary>
    /// Crossbows cost 10. Magic costs 10 unless IsStaffIceShardsPrefabName accepts the staff name.
    /// Every other category costs 0.
    /// </summary>
    private static float DefaultGooBaseAttackStaminaCost(WeaponCategory category, string staffPrefabName = "")
    {
        if (category == WeaponCategory.Crossbow)
        {
            return 10f;
        }

        return category == WeaponCategory.Magic && !IsStaffIceShardsPrefabName(staffPrefabName) ? 10f : 0f;
    }

    /// <summary>
    /// True for the listed melee and unarmed categories. Sledge, Pickaxe, SpearAlt, the dual-wield
    /// categories, ranged weapons and Magic get false.
    /// </summary>
    private static bool UsesGooHorizontalHitRayThicknessBonus(WeaponCategory category)
    {
        return category switch
        {
            WeaponCategory.TwoHandedSword or WeaponCategory.TwoHandedAxe or WeaponCategory.DualAxes or WeaponCategory.Atgeir or WeaponCategory.OneHandedSword or WeaponCategory.OneHandedAxe or WeaponCategory.Club or WeaponCategory.Knife or WeaponCategory.DualKnives or WeaponCategory.Spear or WeaponCategory.Unarmed or WeaponCategory.Other => true,
            _ => false
        };
    }

    /// <summary>
    /// TwoHandedAxe gets 1.1 range on Primary1 and Secondary, and Atgeir gets 1.2 on those same two
    /// roles. Every other category and role returns 1.
    /// </summary>
    private static float DefaultGooHitRayRangeMultiplier(WeaponCategory category, AttackRole role)
    {
        if (category == WeaponCategory.TwoHandedAxe && (role == AttackRole.Primary1 || role == AttackRole.Secondary))
        {
            return 1.1f;
        }

        if (category == WeaponCategory.Atgeir && role == AttackRole.Primary1)
        {
            return 1.2f;
        }

        return category == WeaponCategory.Atgeir && role == AttackRole.Secondary ? 1.2f : 1f;
    }
}
