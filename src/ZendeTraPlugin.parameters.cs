/*
 * Writes preset values into the plugin's weapon configuration entries, as either a
 * vanilla-matching set or the Goo defaults. Each setter walks a list or dictionary of weapon
 * categories and looks up that category's per-role settings. It then fills every attack role with
 * a fixed value or with the result of a small rule function of category and role. The rule
 * functions are switches on category and role that keep no state; the only shared state is the
 * static config dictionaries and entries they write into. SetGooHitboxShapeDefaults ends by
 * running SetGooMultiHitDefaults, while SetGooMeleeHitboxDefaults leaves the multi-hit and
 * hit-through flags alone.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace ZendeTra
{
    public sealed partial class ZendeTraPlugin
    {
        /// <summary>
        /// Returns the general tunables of one category to neutral values: multipliers to 1,
        /// toggles to false, and chop, pickaxe and PvP stagger duration to 0. Role-based settings
        /// go through SetVanillaAttackRoleValues with the category. Stealth and hitbox settings
        /// live in separate dictionaries and are not touched here; SetVanillaStealthAndHitboxPreset
        /// covers them.
        /// </summary>
        private static void SetCategoryToVanilla(CategoryConfig cfg)
        {
            cfg.BaseDamageMultiplier.Value = 1f;

            SetVanillaAttackRoleValues(cfg.Category, cfg.StaggerMode, StaggerApplicationMode.MultiplyVanilla, StaggerApplicationMode.MultiplyVanilla);
            SetVanillaAttackRoleValues(cfg.Category, cfg.StaggerPowerValue, 1f, 1f);
            SetVanillaAttackRoleValues(cfg.Category, cfg.DamageToStaggeredEnemyMultiplier, 1f, 1f);
            SetVanillaAttackRoleValues(cfg.Category, cfg.HyperArmorMode, HyperArmorMode.Off, HyperArmorMode.Off);
            SetVanillaAttackRoleValues(cfg.Category, cfg.DamageTakenMultiplier, 1f, 1f);
            SetVanillaAttackRoleValues(cfg.Category, cfg.StaggerTakenMultiplier, 1f, 1f);
            SetVanillaAttackRoleValues(cfg.Category, cfg.KnockbackTakenMultiplier, 1f, 1f);
            SetVanillaAttackRoleValues(cfg.Category, cfg.PvpDamageTakenMultiplierDuringHyperArmor, 1f, 1f);
            SetVanillaAttackRoleValues(cfg.Category, cfg.PvpStaggerTakenMultiplierDuringHyperArmor, 1f, 1f);
            SetVanillaAttackRoleValues(cfg.Category, cfg.PvpKnockbackTakenMultiplierDuringHyperArmor, 1f, 1f);
            SetVanillaAttackRoleValues(cfg.Category, cfg.HitStopDurationMultiplier, 1f, 1f);
            SetVanillaAttackRoleValues(cfg.Category, cfg.PvpHitStopDurationMultiplier, 1f, 1f);
            SetVanillaAttackRoleValues(cfg.Category, cfg.CounterDamageEnabled, false, false);
            SetVanillaAttackRoleValues(cfg.Category, cfg.CounterDamageMultiplier, SledgeAltDirectHitRayStartHeightDefaultMeters, SledgeAltDirectHitRayStartHeightDefaultMeters);
            SetVanillaAttackRoleValues(cfg.Category, cfg.PvpCounterDamageMultiplier, 1f, 1f);
            SetVanillaAttackRoleValues(cfg.Category, cfg.DamageRateMultiplier, 1f, 1f);
            SetVanillaAttackRoleValues(cfg.Category, cfg.ChopDamageMultiplier, 0f, 0f);
            SetVanillaAttackRoleValues(cfg.Category, cfg.PickaxeDamageMultiplier, 0f, 0f);
            SetVanillaAttackRoleValues(cfg.Category, cfg.AirborneDamageMultiplier, 1f, 1f);
            SetVanillaAttackRoleValues(cfg.Category, cfg.AirborneStaggerMultiplier, 1f, 1f);
            SetVanillaAttackRoleValues(cfg.Category, cfg.AirborneRotationFactor, 1f, 1f);

            SetVanillaAttackRoleValues(cfg.Category, cfg.StaminaRateMultiplier, 1f, 1f);
            SetVanillaAttackRoleValues(cfg.Category, cfg.EitrRateMultiplier, 1f, 1f);

            SetVanillaAttackRoleValues(cfg.Category, cfg.AttackMovementModifier, 1f, 1f);
            SetVanillaAttackRoleValues(cfg.Category, cfg.AttackMovementApplicationMode, AttackMovementApplicationMode.FullAnimation, AttackMovementApplicationMode.FullAnimation);
            SetVanillaAttackRoleValues(cfg.Category, cfg.LungeDistanceMultiplier, 1f, 1f);
            SetVanillaAttackRoleValues(cfg.Category, cfg.LungeApplicationMode, LungeApplicationMode.BeforeHitbox, LungeApplicationMode.BeforeHitbox);

            SetVanillaAttackRoleValues(cfg.Category, cfg.AttackAnimationSpeedMultiplier, 1f, 1f);
            SetVanillaAttackRoleValues(cfg.Category, cfg.RecoveryAnimationSpeedMultiplier, 1f, 1f);

            SetVanillaAttackRoleValues(cfg.Category, cfg.AttackRotationFactor, 1f, 1f);
            SetVanillaAttackRoleValues(cfg.Category, cfg.LockRotationAfterAttackTrigger, false, false);

            SetVanillaAttackRoleValues(cfg.Category, cfg.AdrenalineMultiplier, 1f, 1f);

            SetVanillaAttackRoleValues(cfg.Category, cfg.PvpDamageMultiplier, 1f, 1f);
            SetVanillaAttackRoleValues(cfg.Category, cfg.PvpStaggerMultiplier, 1f, 1f);
            SetVanillaAttackRoleValues(cfg.Category, cfg.PvpStaggerDurationSeconds, 0f, 0f);
            SetVanillaAttackRoleValues(cfg.Category, cfg.PvpKnockbackForceMultiplier, 1f, 1f);

            SetVanillaAttackRoleValues(cfg.Category, cfg.KnockbackForceMultiplier, 1f, 1f);

            // These six block entries are assigned through Value directly instead of per role.
            cfg.PvpBlockArmorMultiplier.Value = 1f;
            cfg.BlockArmorMultiplier.Value = 1f;
            cfg.BlockForceMultiplier.Value = 1f;
            cfg.BlockStaminaConsumptionRate.Value = 1f;
            cfg.BlockingStaminaRegenMultiplier.Value = 1f;
            cfg.BlockBreakThresholdMultiplier.Value = 1f;

            // Block-cancel settings, unlike the block entries above, are set per role again.
            SetVanillaAttackRoleValues(cfg.Category, cfg.BlockCancelMode, BlockCancelMode.Disabled, BlockCancelMode.Disabled);
            SetVanillaAttackRoleValues(cfg.Category, cfg.BlockCancelAnimationSpeedMultiplier, 1f, 1f);
        }

        /// <summary>
        /// Applies the Goo stealth and hitbox preset to one category. Only the two noise arguments
        /// come from the caller. Range, ray width, hitbox height, angle, hitbox type and
        /// multi-target penalty are filled per role from the DefaultGoo rules, and offset is forced
        /// to 1. A category missing from one dictionary is skipped for that setting only. Multi-hit
        /// and hit-through flags are not written here.
        /// </summary>
        private static void SetStealthAndHitboxPreset(WeaponCategory category, float startNoise, float hitNoise)
        {
            if (AttackStartNoiseMultipliers.TryGetValue(category, out var startRoles)) startRoles.SetAll(startNoise, startNoise);
            if (AttackHitNoiseMultipliers.TryGetValue(category, out var hitRoles)) hitRoles.SetAll(hitNoise, hitNoise);
            // The lambda maps each attack role to its value, so the range for a Secondary attack
            // is DefaultGooHitRayRangeMultiplier(category, AttackRole.Secondary).
            if (AttackRangeMultipliers.TryGetValue(category, out var rangeRoles)) SetRoleSettingsByRole(rangeRoles, role => DefaultGooHitRayRangeMultiplier(category, role));
            if (AttackRayWidthMultipliers.TryGetValue(category, out var widthRoles)) SetRoleSettingsByRole(widthRoles, role => DefaultGooHitRayThicknessMultiplier(category, role));
            if (AttackHitboxHeightMultipliers.TryGetValue(category, out var heightRoles)) SetRoleSettingsByRole(heightRoles, role => DefaultGooHitRayStartHeightMultiplier(category, role));
            if (AttackOffsetMultipliers.TryGetValue(category, out var offsetRoles)) offsetRoles.SetAll(1f, 1f);
            if (AttackAngleMultipliers.TryGetValue(category, out var angleRoles)) SetRoleSettingsByRole(angleRoles, role => DefaultGooHitRayAngleMultiplier(category, role));
            if (AttackHitboxTypes.TryGetValue(category, out var typeRoles)) SetRoleSettingsByRole(typeRoles, role => DefaultGooHitboxType(category, role));
            if (AttackMultiTargetDamagePenaltyModes.TryGetValue(category, out var multiTargetDamagePenaltyRoles)) SetRoleSettingsByRole(multiTargetDamagePenaltyRoles, role => DefaultGooAttackMultiTargetDamagePenaltyMode(category, role));
        }

        /// <summary>
        /// Vanilla counterpart of SetStealthAndHitboxPreset. Range and hitbox height come from the
        /// caller as flat values for every role. Ray thickness, hitbox type, multi-target penalty,
        /// multi-hit and both hit-through flags come from the DefaultVanilla rules below. Unlike
        /// the Goo preset, it also writes the multi-hit and hit-through dictionaries.
        /// </summary>
        private static void SetVanillaStealthAndHitboxPreset(WeaponCategory category, float startNoise, float hitNoise, float range, float hitboxHeight)
        {
            if (AttackStartNoiseMultipliers.TryGetValue(category, out var startRoles)) SetVanillaAttackRoleValues(category, startRoles, startNoise, startNoise);
            if (AttackHitNoiseMultipliers.TryGetValue(category, out var hitRoles)) SetVanillaAttackRoleValues(category, hitRoles, hitNoise, hitNoise);
            if (AttackRangeMultipliers.TryGetValue(category, out var rangeRoles)) SetVanillaAttackRoleValues(category, rangeRoles, range, range);
            if (AttackRayWidthMultipliers.TryGetValue(category, out var widthRoles)) SetRoleHitRayThicknessToVanillaDefaults(category, widthRoles);
            if (AttackHitboxHeightMultipliers.TryGetValue(category, out var heightRoles)) SetVanillaAttackRoleValues(category, heightRoles, hitboxHeight, hitboxHeight);
            if (AttackOffsetMultipliers.TryGetValue(category, out var offsetRoles)) SetVanillaAttackRoleValues(category, offsetRoles, 1f, 1f);
            if (AttackAngleMultipliers.TryGetValue(category, out var angleRoles)) SetVanillaAttackRoleValues(category, angleRoles, 1f, 1f);
            if (AttackHitboxTypes.TryGetValue(category, out var typeRoles)) SetRoleHitboxTypesToVanillaDefaults(category, typeRoles);
            if (AttackMultiTargetDamagePenaltyModes.TryGetValue(category, out var multiTargetDamagePenaltyRoles)) SetRoleMultiTargetDamagePenaltyToVanillaDefaults(category, multiTargetDamagePenaltyRoles);
            if (AttackMultiHitEnabled.TryGetValue(category, out var multiHitRoles)) SetRoleMultiHitToVanillaDefaults(category, multiHitRoles);
            if (AttackHitThroughTargetsEnabled.TryGetValue(category, out var hitThroughTargetRoles)) SetVanillaAttackRoleValues(category, hitThroughTargetRoles, role => DefaultVanillaHitThroughWallsEnabled(category, role));
            if (AttackHitThroughWallsEnabled.TryGetValue(category, out var hitThroughWallRoles)) SetVanillaAttackRoleValues(category, hitThroughWallRoles, role => DefaultVanillaHitThroughWallsEnabled(category, role));
        }

        /// <summary>
        /// Routes ray thickness through the per-role vanilla rule, whose only non-1 result is 0 for
        /// the DualAxes Secondary attack.
        /// </summary>
        private static void SetRoleHitRayThicknessToVanillaDefaults(WeaponCategory category, RoleSettings<float> settings)
        {
            SetVanillaAttackRoleValues(category, settings, role => DefaultVanillaHitRayThicknessMultiplier(category, role));
        }

        /// <summary>
        /// Example: (DualAxes, Secondary) gives 0, while (DualAxes, Primary1) and (Club, Secondary)
        /// both give 1.
        /// </summary>
        private static float DefaultVanillaHitRayThicknessMultiplier(WeaponCategory category, AttackRole role)
        {
            if (role == AttackRole.Secondary && category == WeaponCategory.DualAxes) return 0f;

            return 1f;
        }

        private static void SetRoleMultiTargetDamagePenaltyToVanillaDefaults(WeaponCategory category, RoleSettings<AttackMultiTargetDamagePenaltyMode> settings)
        {
            SetVanillaAttackRoleValues(category, settings, role => DefaultVanillaMultiTargetDamagePenaltyMode(category, role));
        }

        /// <summary>
        /// Vanilla multi-target damage penalty per role. OneHandedSword and Spear penalise only the
        /// Secondary attack, while DualAxes, Atgeir and OneHandedAxe penalise every role except
        /// Secondary. Every other category is penalised on all roles. Example: (Spear, Primary2)
        /// gives Disabled and (Atgeir, Primary2) gives Enabled.
        /// </summary>
        private static AttackMultiTargetDamagePenaltyMode DefaultVanillaMultiTargetDamagePenaltyMode(WeaponCategory category, AttackRole role)
        {
            // primaryOnlyPenalty is true only for the Secondary role, and the two case groups
            // below read it with opposite polarity.
            bool primaryOnlyPenalty = role == AttackRole.Secondary;
            switch (category)
            {
                case WeaponCategory.OneHandedSword:
                case WeaponCategory.Spear:
                    return primaryOnlyPenalty ? AttackMultiTargetDamagePenaltyMode.Enabled : AttackMultiTargetDamagePenaltyMode.Disabled;
                case WeaponCategory.DualAxes:
                case WeaponCategory.Atgeir:
                case WeaponCategory.OneHandedAxe:
                    return !primaryOnlyPenalty ? AttackMultiTargetDamagePenaltyMode.Enabled : AttackMultiTargetDamagePenaltyMode.Disabled;
                default:
                    return AttackMultiTargetDamagePenaltyMode.Enabled;
            }
        }

        /// <summary>
        /// True for TwoHandedAxe on any role but Secondary, and for Atgeir on Secondary only.
        /// Because &amp;&amp; binds tighter than ||, the expression is two separate
        /// category-and-role pairs. Example: (TwoHandedAxe, Primary3) gives true and (Atgeir,
        /// Primary1) gives false.
        /// </summary>
        private static bool DefaultVanillaHitThroughWallsEnabled(WeaponCategory category, AttackRole role)
        {
            return category == WeaponCategory.TwoHandedAxe && role != AttackRole.Secondary
                || category == WeaponCategory.Atgeir && role == AttackRole.Secondary;
        }

        /// <summary>
        /// Vanilla multi-hit is on for every role of every category; the category argument is only
        /// forwarded.
        /// </summary>
        private static void SetRoleMultiHitToVanillaDefaults(WeaponCategory category, RoleSettings<bool> settings)
        {
            SetVanillaAttackRoleValues(category, settings, true, true);
        }

        private static void SetRoleHitboxTypesToVanillaDefaults(WeaponCategory category, RoleSettings<AttackHitboxType> settings)
        {
            SetVanillaAttackRoleValues(category, settings, role => DefaultVanillaHitboxType(category, role));
        }

        /// <summary>
        /// Vertical only for the Secondary attack of OneHandedAxe and of Club; every other pair is
        /// Horizontal.
        /// </summary>
        private static AttackHitboxType DefaultVanillaHitboxType(WeaponCategory category, AttackRole role)
        {
            return category == WeaponCategory.OneHandedAxe && role == AttackRole.Secondary || category == WeaponCategory.Club && role == AttackRole.Secondary
                ? AttackHitboxType.Vertical
                : AttackHitboxType.Horizontal;
        }

        /// <summary>
        /// Base Goo penalty rule. It gives Disabled for all roles of OneHandedSword, Spear and
        /// DualAxes, for TwoHandedAxe on every role except Secondary, and for Atgeir on Secondary;
        /// everything else is Enabled. Checks run in order and the first match returns.
        /// </summary>
        private static AttackMultiTargetDamagePenaltyMode DefaultGooBaseMultiTargetDamagePenaltyMode(WeaponCategory category, AttackRole role)
        {
            if (category == WeaponCategory.OneHandedSword || category == WeaponCategory.Spear) return AttackMultiTargetDamagePenaltyMode.Disabled;
            if (category == WeaponCategory.TwoHandedAxe && role != AttackRole.Secondary) return AttackMultiTargetDamagePenaltyMode.Disabled;
            if (category == WeaponCategory.DualAxes) return AttackMultiTargetDamagePenaltyMode.Disabled;
            if (category == WeaponCategory.Atgeir && role == AttackRole.Secondary) return AttackMultiTargetDamagePenaltyMode.Disabled;
            return AttackMultiTargetDamagePenaltyMode.Enabled;
        }

        /// <summary>
        /// Multi-hit is on exactly where the base penalty is Disabled, so (Atgeir, Secondary) gives
        /// true and (Atgeir, Primary1) gives false.
        /// </summary>
        private static bool DefaultGooBaseMultiHitEnabled(WeaponCategory category, AttackRole role)
        {
            return DefaultGooBaseMultiTargetDamagePenaltyMode(category, role) == AttackMultiTargetDamagePenaltyMode.Disabled;
        }

        /// <summary>
        /// Same as the vanilla hitbox rule but without the Club case, so only the OneHandedAxe
        /// Secondary attack is Vertical.
        /// </summary>
        private static AttackHitboxType DefaultGooBaseHitboxType(WeaponCategory category, AttackRole role)
        {
            return category == WeaponCategory.OneHandedAxe && role == AttackRole.Secondary
                ? AttackHitboxType.Vertical
                : AttackHitboxType.Horizontal;
        }

        /// <summary>
        /// Applies the Goo stealth and hitbox preset with neutral noise (1, 1) to the twelve listed
        /// melee categories. Sledge, Pickaxe and SledgeAlt are not in the list, so this call leaves
        /// their hitbox settings as they were.
        /// </summary>
        private static void SetGooMeleeHitboxDefaults()
        {
            WeaponCategory[] categories =
            {
                WeaponCategory.TwoHandedSword, WeaponCategory.TwoHandedAxe, WeaponCategory.DualAxes, WeaponCategory.Atgeir,
                WeaponCategory.OneHandedSword, WeaponCategory.OneHandedAxe, WeaponCategory.Club, WeaponCategory.Knife, WeaponCategory.DualKnives, WeaponCategory.Spear,
                WeaponCategory.Unarmed, WeaponCategory.Other
            };

            foreach (WeaponCategory category in categories)
            {
                SetStealthAndHitboxPreset(category, 1f, 1f);
            }
        }

        /// <summary>
        /// Sets the added ray thickness of the OneHandedAxe Secondary and jump attacks to 0.4
        /// metres, then rewrites every multi-hit and hit-through flag.
        /// </summary>
        private static void SetGooHitboxShapeDefaults()
        {
            // Each entry is null-checked on its own, so an unbound entry is skipped without
            // stopping the rest.
            if (OneHandedAxeSecondaryHitRayAddedThicknessMeters != null) OneHandedAxeSecondaryHitRayAddedThicknessMeters.Value = 0.4f;
            if (OneHandedAxeJumpAttackHitRayAddedThicknessMeters != null) OneHandedAxeJumpAttackHitRayAddedThicknessMeters.Value = 0.4f;
            SetGooMultiHitDefaults();
        }

        /// <summary>
        /// Resets every gear durability config so it is breakable again and all three durability
        /// multipliers are 1.
        /// </summary>
        private static void ResetGearDurabilityConfigsToVanilla()
        {
            // Collecting the values into a HashSet drops repeated entries, so a config shared by
            // several keys is reset only once.
            HashSet<GearDurabilityConfig> uniqueConfigs = new HashSet<GearDurabilityConfig>(GearDurabilityConfigs.Values);
            foreach (GearDurabilityConfig config in uniqueConfigs)
            {
                config.Unbreakable.Value = false;
                config.DurabilityConsumptionMultiplier.Value = 1f;
                config.BaseDurabilityMultiplier.Value = 1f;
                config.DurabilityMultiplier.Value = 1f;
            }
        }

        /// <summary>
        /// Goo multi-hit is on everywhere except the Spear's Primary1 attack; for example, (Spear,
        /// Primary2) gives true.
        /// </summary>
        private static bool DefaultGooMultiHitEnabled(WeaponCategory category, AttackRole role)
        {
            return category != WeaponCategory.Spear || role != AttackRole.Primary1;
        }

        /// <summary>
        /// Running attacks have multi-hit on for every category; the result does not depend on the
        /// category.
        /// </summary>
        private static bool DefaultGooRunningAttackMultiHitEnabled(WeaponCategory category)
        {
            return true;
        }

        /// <summary>
        /// Jump attacks have multi-hit on for every category except DualAxes.
        /// </summary>
        private static bool DefaultGooJumpAttackMultiHitEnabled(WeaponCategory category)
        {
            return category != WeaponCategory.DualAxes;
        }

        /// <summary>
        /// A role hits through mobs exactly when the hit-through penalty rule below returns
        /// Disabled.
        /// </summary>
        private static bool DefaultGooHitThroughMobsEnabled(WeaponCategory category, AttackRole role)
        {
            return DefaultGooMultiTargetDamagePenaltyModeForHitThrough(category, role) == AttackMultiTargetDamagePenaltyMode.Disabled;
        }

        /// <summary>
        /// The seven categories whose running and jump attacks pass through mobs under the Goo
        /// defaults; this list includes SledgeAlt.
        /// </summary>
        private static bool GooSpecialAttacksHitThroughMobs(WeaponCategory category)
        {
            return category == WeaponCategory.TwoHandedSword || category == WeaponCategory.TwoHandedAxe
                || category == WeaponCategory.DualAxes || category == WeaponCategory.OneHandedSword
                || category == WeaponCategory.OneHandedAxe || category == WeaponCategory.Club
                || category == WeaponCategory.SledgeAlt;
        }

        /// <summary>
        /// The jump-attack penalty follows the same set: Disabled for those seven categories and
        /// Enabled for the rest, such as Spear or Knife.
        /// </summary>
        private static AttackMultiTargetDamagePenaltyMode DefaultGooJumpAttackMultiTargetDamagePenaltyMode(WeaponCategory category)
        {
            return GooSpecialAttacksHitThroughMobs(category)
                ? AttackMultiTargetDamagePenaltyMode.Disabled
                : AttackMultiTargetDamagePenaltyMode.Enabled;
        }

        private static bool DefaultGooRunningAttackHitThroughMobsEnabled(WeaponCategory category)
        {
            return GooSpecialAttacksHitThroughMobs(category);
        }

        /// <summary>
        /// Uses the same seven categories minus DualAxes, in line with DualAxes jump attacks also
        /// losing multi-hit and wall hit-through.
        /// </summary>
        private static bool DefaultGooJumpAttackHitThroughMobsEnabled(WeaponCategory category)
        {
            return category != WeaponCategory.DualAxes && GooSpecialAttacksHitThroughMobs(category);
        }

        /// <summary>
        /// A role hits through walls when it hits through mobs or when its Goo hitbox is Vertical.
        /// A role whose penalty is Enabled can therefore still pass walls through the second test.
        /// </summary>
        private static bool DefaultGooHitThroughWallsEnabled(WeaponCategory category, AttackRole role)
        {
            return DefaultGooMultiTargetDamagePenaltyModeForHitThrough(category, role) == AttackMultiTargetDamagePenaltyMode.Disabled
                || DefaultGooHitboxType(category, role) == AttackHitboxType.Vertical;
        }

        /// <summary>
        /// Hit-through variant of the penalty rule. It adds OneHandedAxe, which is Disabled on all
        /// roles, and Club, which is Disabled only on Secondary, to the base rule's cases.
        /// </summary>
        private static AttackMultiTargetDamagePenaltyMode DefaultGooMultiTargetDamagePenaltyModeForHitThrough(WeaponCategory category, AttackRole role)
        {
            if (category == WeaponCategory.OneHandedSword || category == WeaponCategory.Spear || category == WeaponCategory.OneHandedAxe)
                return AttackMultiTargetDamagePenaltyMode.Disabled;
            if (category == WeaponCategory.DualAxes)
                return AttackMultiTargetDamagePenaltyMode.Disabled;
            if (category == WeaponCategory.TwoHandedAxe && role != AttackRole.Secondary)
                return AttackMultiTargetDamagePenaltyMode.Disabled;
            if (category == WeaponCategory.Atgeir && role == AttackRole.Secondary)
                return AttackMultiTargetDamagePenaltyMode.Disabled;
            // Club returns here on both branches: Primary1 gives Enabled and Secondary gives
            // Disabled.
            if (category == WeaponCategory.Club)
                return role != AttackRole.Secondary ? AttackMultiTargetDamagePenaltyMode.Enabled : AttackMultiTargetDamagePenaltyMode.Disabled;
            // Every Disabled case of the base rule has already returned above, so categories that
            // reach this call, such as TwoHandedSword or an Atgeir primary, get Enabled.
            return DefaultGooBaseMultiTargetDamagePenaltyMode(category, role);
        }

        /// <summary>
        /// Running attacks pass through walls for every category.
        /// </summary>
        private static bool DefaultGooRunningAttackHitThroughWallsEnabled(WeaponCategory category)
        {
            return true;
        }

        /// <summary>
        /// Jump attacks pass through walls for every category except DualAxes.
        /// </summary>
        private static bool DefaultGooJumpAttackHitThroughWallsEnabled(WeaponCategory category)
        {
            return category != WeaponCategory.DualAxes;
        }

        /// <summary>
        /// Writes the Goo hit-stop duration per role for the fourteen listed categories, then the
        /// PvP hit-stop per role for every feature category that has a config. The first list
        /// includes Sledge and Pickaxe, which the melee lists leave out.
        /// </summary>
        private static void SetGoo120HitStopDefaults()
        {
            WeaponCategory[] durabilityWeaponCategories =
            {
                WeaponCategory.TwoHandedSword, WeaponCategory.TwoHandedAxe, WeaponCategory.Sledge, WeaponCategory.Pickaxe, WeaponCategory.DualAxes, WeaponCategory.Atgeir,
                WeaponCategory.OneHandedSword, WeaponCategory.OneHandedAxe, WeaponCategory.Club,
                WeaponCategory.Knife, WeaponCategory.DualKnives, WeaponCategory.Spear, WeaponCategory.Unarmed, WeaponCategory.Other
            };

            foreach (WeaponCategory category in durabilityWeaponCategories)
            {
                SetRoleSettingsByRole(GetConfig(category).HitStopDurationMultiplier, role => DefaultGooHitStopDurationMultiplier(category, role));
            }

            foreach (WeaponCategory category in AllFeatureWeaponCategories)
            {
                // PvP values are looked up with TryGetValue, so a feature category without an
                // entry in CategoryConfigs is skipped instead of being fetched through GetConfig.
                if (CategoryConfigs.TryGetValue(category, out CategoryConfig cfg))
                {
                    SetRoleSettingsByRole(cfg.PvpHitStopDurationMultiplier, role => DefaultGooPvpHitStopDurationMultiplier(category, role));
                }
            }
        }

        /// <summary>
        /// Rewrites every multi-hit and hit-through flag from the Goo rules, first for per-role
        /// attacks and then for running and jump attacks. Each loop walks its own dictionary, so
        /// only categories present in that dictionary are set.
        /// </summary>
        private static void SetGooMultiHitDefaults()
        {
            foreach (KeyValuePair<WeaponCategory, RoleSettings<bool>> entry in AttackMultiHitEnabled)
            {
                WeaponCategory category = entry.Key;
                RoleSettings<bool> roles = entry.Value;
                // The five roles Primary1 to Primary4 and Secondary are written one by one; for
                // example, Spear gets false on Primary1 and true on the other four.
                roles.Primary1.Value = DefaultGooMultiHitEnabled(category, AttackRole.Primary1);
                roles.Primary2.Value = DefaultGooMultiHitEnabled(category, AttackRole.Primary2);
                roles.Primary3.Value = DefaultGooMultiHitEnabled(category, AttackRole.Primary3);
                roles.Primary4.Value = DefaultGooMultiHitEnabled(category, AttackRole.Primary4);
                roles.Secondary.Value = DefaultGooMultiHitEnabled(category, AttackRole.Secondary);
            }

            // Example: OneHandedAxe is Disabled on every role in the hit-through penalty rule, so
            // all five of its roles hit through mobs.
            foreach (KeyValuePair<WeaponCategory, RoleSettings<bool>> entry in AttackHitThroughTargetsEnabled)
            {
                WeaponCategory category = entry.Key;
                RoleSettings<bool> roles = entry.Value;
                roles.Primary1.Value = DefaultGooHitThroughMobsEnabled(category, AttackRole.Primary1);
                roles.Primary2.Value = DefaultGooHitThroughMobsEnabled(category, AttackRole.Primary2);
                roles.Primary3.Value = DefaultGooHitThroughMobsEnabled(category, AttackRole.Primary3);
                roles.Primary4.Value = DefaultGooHitThroughMobsEnabled(category, AttackRole.Primary4);
                roles.Secondary.Value = DefaultGooHitThroughMobsEnabled(category, AttackRole.Secondary);
            }

            foreach (KeyValuePair<WeaponCategory, RoleSettings<bool>> entry in AttackHitThroughWallsEnabled)
            {
                WeaponCategory category = entry.Key;
                RoleSettings<bool> roles = entry.Value;
                roles.Primary1.Value = DefaultGooHitThroughWallsEnabled(category, AttackRole.Primary1);
                roles.Primary2.Value = DefaultGooHitThroughWallsEnabled(category, AttackRole.Primary2);
                roles.Primary3.Value = DefaultGooHitThroughWallsEnabled(category, AttackRole.Primary3);
                roles.Primary4.Value = DefaultGooHitThroughWallsEnabled(category, AttackRole.Primary4);
                roles.Secondary.Value = DefaultGooHitThroughWallsEnabled(category, AttackRole.Secondary);
            }

            // Running and jump attacks have one ConfigEntry per category, so each gets a single
            // value from the category-only rules.
            foreach (KeyValuePair<WeaponCategory, ConfigEntry<bool>> entry in RunningAttackMultiHitEnabled)
            {
                entry.Value.Value = DefaultGooRunningAttackMultiHitEnabled(entry.Key);
            }

            foreach (KeyValuePair<WeaponCategory, ConfigEntry<bool>> entry in RunningAttackHitThroughTargetsEnabled)
            {
                entry.Value.Value = DefaultGooRunningAttackHitThroughMobsEnabled(entry.Key);
            }

            foreach (KeyValuePair<WeaponCategory, ConfigEntry<bool>> entry in RunningAttackHitThroughWallsEnabled)
            {
                entry.Value.Value = DefaultGooRunningAttackHitThroughWallsEnabled(entry.Key);
            }

            foreach (KeyValuePair<WeaponCategory, ConfigEntry<bool>> entry in JumpAttackMultiHitEnabled)
            {
                entry.Value.Value = DefaultGooJumpAttackMultiHitEnabled(entry.Key);
            }

            foreach (KeyValuePair<WeaponCategory, ConfigEntry<bool>> entry in JumpAttackHitThroughTargetsEnabled)
            {
                entry.Value.Value = DefaultGooJumpAttackHitThroughMobsEnabled(entry.Key);
            }

            foreach (KeyValuePair<WeaponCategory, ConfigEntry<bool>> entry in JumpAttackHitThroughWallsEnabled)
            {
                entry.Value.Value = DefaultGooJumpAttackHitThroughWallsEnabled(entry.Key);
            }
        }

        /// <summary>
        /// Sets Goo block-cancel and adrenaline defaults for the twelve melee categories, including
        /// their running and jump attacks when those configs exist. Sledge is handled after the
        /// loop and gets only block-cancel mode and speed. Its adrenaline and any running or jump
        /// config stay as they were.
        /// </summary>
        private static void SetGooMeleeBlockCancelAndAttackAdrenalineDefaults()
        {
            WeaponCategory[] meleeCategories =
            {
                WeaponCategory.TwoHandedSword, WeaponCategory.TwoHandedAxe, WeaponCategory.DualAxes, WeaponCategory.Atgeir,
                WeaponCategory.OneHandedSword, WeaponCategory.OneHandedAxe, WeaponCategory.Club,
                WeaponCategory.Knife, WeaponCategory.DualKnives, WeaponCategory.Spear, WeaponCategory.Unarmed, WeaponCategory.Other
            };

            foreach (WeaponCategory category in meleeCategories)
            {
                CategoryConfig cfg = GetConfig(category);
                // Adrenaline and block-cancel speed are computed once per category and shared by
                // the per-role settings and the running and jump configs, so all attack kinds of a
                // category get the same numbers.
                float adrenaline = DefaultGooAttackAdrenalineMultiplier(category);
                float blockCancelSpeed = DefaultBlockCancelAnimationSpeedMultiplier(category);

                SetRoleSettingsByRole(cfg.BlockCancelMode, role => DefaultGooBlockCancelMode(category, role));
                cfg.BlockCancelAnimationSpeedMultiplier.SetAll(blockCancelSpeed, blockCancelSpeed);
                cfg.AdrenalineMultiplier.SetAll(adrenaline, adrenaline);

                if (RunningAttackConfigs.TryGetValue(category, out RunningAttackConfig running))
                {
                    // Running and jump attacks are always set to AfterHitbox, whatever the
                    // per-role rule gives for the normal attacks.
                    running.BlockCancelMode.Value = BlockCancelMode.AfterHitbox;
                    running.BlockCancelAnimationSpeedMultiplier.Value = blockCancelSpeed;
                    running.AdrenalineMultiplier.Value = adrenaline;
                }

                if (JumpAttackConfigs.TryGetValue(category, out JumpAttackConfig jump))
                {
                    jump.BlockCancelMode.Value = BlockCancelMode.AfterHitbox;
                    jump.BlockCancelAnimationSpeedMultiplier.Value = blockCancelSpeed;
                    jump.AdrenalineMultiplier.Value = adrenaline;
                }
            }

            CategoryConfig sledge = GetConfig(WeaponCategory.Sledge);
            float sledgeBlockCancelSpeed = DefaultBlockCancelAnimationSpeedMultiplier(WeaponCategory.Sledge);
            SetRoleSettingsByRole(sledge.BlockCancelMode, role => DefaultGooBlockCancelMode(WeaponCategory.Sledge, role));
            sledge.BlockCancelAnimationSpeedMultiplier.SetAll(sledgeBlockCancelSpeed, sledgeBlockCancelSpeed);
        }
    }
}
