/*
 * Resets each SdwCategories category's per-category settings in one pass, and switches a spear's
 * primary attack to an atgeir moveset at runtime. Most values are reset to neutral (multipliers 1,
 * extras off, parry on), while gooDefaults selects the feature toggles, the running attack enable,
 * and the hitbox, multi-target penalty and multi-hit values taken from each category's base. A
 * final pass writes the SdwGooDefaultValues table over everything. For spears, eligibility and
 * enablement checks gate TryApplyAlternateMovesetToSpearAttack, which copies fields from a cached
 * atgeir template. ApplySpearAlternateStance and RefreshSpearAlternateMoveset keep animation state
 * and GcoSpearSeat components in step with the config, and OnSpearSeatTrigger forwards animation
 * triggers to seats found in SpearSeats.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;
using Color = UnityEngine.Color;
using Debug = UnityEngine.Debug;

namespace ZendeTra
{
    public sealed partial class ZendeTraPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Writes straight into the live config entries, so nothing is staged or rolled back. A
        /// category missing from any of the dictionaries is skipped for that setting by its
        /// TryGetValue guard. With gooDefaults false, every feature toggle for these categories is
        /// switched off, and hitbox type and multi-target penalty come from the vanilla defaults of
        /// the base category. With it true, the goo defaults are used, and the SdwGooDefaultValues
        /// table is applied after the loop.
        /// </summary>
        private static void ApplySmoothbrainDualWieldCompatibilityPreset(bool gooDefaults)
        {
            UseGcoDualWieldSkillScaling.Value = gooDefaults;
            UseGcoDualWieldConfigOverwrite.Value = gooDefaults;
            // Runs before the per-category loop, so anything it sets can still be overwritten by
            // the SdwGooDefaultValues pass at the end when gooDefaults is true.
            SetSdwAlternateStaminaFormulaDefaults(gooDefaults);
            foreach (SdwCategoryDefinition definition in SdwCategories)
            {
                WeaponCategory category = definition.Category;
                // Hitbox type, multi-target penalty and multi-hit are looked up by BaseCategory,
                // not by category itself. Stagger duration and running attack velocity are looked
                // up by category.
                WeaponCategory structuralBase = definition.BaseCategory;
                // Indices 0 to FeatureCount - 1 are cast straight to ModFeature, so this relies on
                // the enum values running contiguously from zero. A feature with no toggle for
                // this category makes TryGetFeatureWeaponToggle return false and is left
                // unchanged.
                for (int featureIndex = 0; featureIndex < FeatureCount; featureIndex++)
                {
                    ConfigEntry<bool> toggle;
                    if (TryGetFeatureWeaponToggle((ModFeature)featureIndex, category, out toggle))
                        toggle.Value = gooDefaults;
                }
                CategoryConfig categoryConfig;
                if (CategoryConfigs.TryGetValue(category, out categoryConfig))
                {
                    categoryConfig.BaseDamageMultiplier.Value = 1f;
                    // Every SetAll call in this block passes the same value for both of its
                    // arguments, so each setting ends up uniform whatever the two arguments
                    // distinguish.
                    categoryConfig.StaggerMode.SetAll(StaggerApplicationMode.MultiplyVanilla, StaggerApplicationMode.MultiplyVanilla);
                    categoryConfig.StaggerPowerValue.SetAll(1f, 1f);
                    categoryConfig.DamageToStaggeredEnemyMultiplier.SetAll(1f, 1f);
                    categoryConfig.HyperArmorMode.SetAll(HyperArmorMode.Off, HyperArmorMode.Off);
                    categoryConfig.DamageTakenMultiplier.SetAll(1f, 1f);
                    categoryConfig.StaggerTakenMultiplier.SetAll(1f, 1f);
                    categoryConfig.KnockbackTakenMultiplier.SetAll(1f, 1f);
                    categoryConfig.PvpDamageTakenMultiplierDuringHyperArmor.SetAll(1f, 1f);
                    categoryConfig.PvpStaggerTakenMultiplierDuringHyperArmor.SetAll(1f, 1f);
                    categoryConfig.PvpKnockbackTakenMultiplierDuringHyperArmor.SetAll(1f, 1f);
                    categoryConfig.HitStopDurationMultiplier.SetAll(1f, 1f);
                    categoryConfig.PvpHitStopDurationMultiplier.SetAll(1f, 1f);
                    categoryConfig.CounterDamageEnabled.SetAll(false, false);
                    categoryConfig.CounterDamageMultiplier.SetAll(1f, 1f);
                    categoryConfig.PvpCounterDamageMultiplier.SetAll(1f, 1f);
                    categoryConfig.DamageRateMultiplier.SetAll(1f, 1f);
                    categoryConfig.ChopDamageMultiplier.SetAll(1f, 1f);
                    categoryConfig.PickaxeDamageMultiplier.SetAll(1f, 1f);
                    categoryConfig.AirborneDamageMultiplier.SetAll(1f, 1f);
                    categoryConfig.AirborneStaggerMultiplier.SetAll(1f, 1f);
                    categoryConfig.AirborneRotationFactor.SetAll(1f, 1f);
                    categoryConfig.StaminaRateMultiplier.SetAll(1f, 1f);
                    categoryConfig.EitrRateMultiplier.SetAll(1f, 1f);
                    categoryConfig.AttackMovementModifier.SetAll(1f, 1f);
                    categoryConfig.AttackMovementApplicationMode.SetAll(AttackMovementApplicationMode.FullAnimation, AttackMovementApplicationMode.FullAnimation);
                    categoryConfig.LungeDistanceMultiplier.SetAll(1f, 1f);
                    categoryConfig.LungeApplicationMode.SetAll(LungeApplicationMode.BeforeHitbox, LungeApplicationMode.BeforeHitbox);
                    categoryConfig.AttackAnimationSpeedMultiplier.SetAll(1f, 1f);
                    categoryConfig.RecoveryAnimationSpeedMultiplier.SetAll(1f, 1f);
                    categoryConfig.AttackRotationFactor.SetAll(1f, 1f);
                    categoryConfig.LockRotationAfterAttackTrigger.SetAll(false, false);
                    categoryConfig.AdrenalineMultiplier.SetAll(1f, 1f);
                    categoryConfig.PvpDamageMultiplier.SetAll(1f, 1f);
                    categoryConfig.PvpStaggerMultiplier.SetAll(1f, 1f);
                    categoryConfig.PvpCanBeParried.SetAll(true, true);
                    // The only setting in this block written role by role. The lambda runs
                    // DefaultPvpStaggerDuration for each role, keyed on the category itself rather
                    // than on structuralBase.
                    SetRoleSettingsByRole(categoryConfig.PvpStaggerDurationSeconds, role => DefaultPvpStaggerDuration(category, role));
                    categoryConfig.PvpKnockbackForceMultiplier.SetAll(1f, 1f);
                    categoryConfig.KnockbackForceMultiplier.SetAll(1f, 1f);
                    // These block settings are single ConfigEntry values rather than role
                    // settings, so they are assigned through Value instead of SetAll.
                    categoryConfig.PvpBlockArmorMultiplier.Value = 1f;
                    categoryConfig.BlockArmorMultiplier.Value = 1f;
                    categoryConfig.BlockForceMultiplier.Value = 1f;
                    categoryConfig.BlockStaminaConsumptionRate.Value = 1f;
                    categoryConfig.BlockingStaminaRegenMultiplier.Value = 1f;
                    categoryConfig.BlockBreakThresholdMultiplier.Value = 1f;
                    categoryConfig.BlockCancelMode.SetAll(BlockCancelMode.Disabled, BlockCancelMode.Disabled);
                    categoryConfig.BlockCancelAnimationSpeedMultiplier.SetAll(1f, 1f);
                }
                RoleSettings<float> roleSettings;
                // One roleSettings local is reused for eight dictionaries. Each TryGetValue
                // overwrites it, and SetAll runs only when that lookup succeeds, so a leftover
                // value from an earlier lookup is never written to.
                if (AttackStartNoiseMultipliers.TryGetValue(category, out roleSettings)) roleSettings.SetAll(1f, 1f);
                if (AttackHitNoiseMultipliers.TryGetValue(category, out roleSettings)) roleSettings.SetAll(1f, 1f);
                if (BackstabDamageMultipliers.TryGetValue(category, out roleSettings)) roleSettings.SetAll(1f, 1f);
                if (AttackRangeMultipliers.TryGetValue(category, out roleSettings)) roleSettings.SetAll(1f, 1f);
                if (AttackRayWidthMultipliers.TryGetValue(category, out roleSettings)) roleSettings.SetAll(1f, 1f);
                if (AttackHitboxHeightMultipliers.TryGetValue(category, out roleSettings)) roleSettings.SetAll(1f, 1f);
                if (AttackOffsetMultipliers.TryGetValue(category, out roleSettings)) roleSettings.SetAll(1f, 1f);
                if (AttackAngleMultipliers.TryGetValue(category, out roleSettings)) roleSettings.SetAll(1f, 1f);
                RoleSettings<AttackHitboxType> hitboxTypes;
                if (AttackHitboxTypes.TryGetValue(category, out hitboxTypes))
                    SetRoleSettingsByRole(hitboxTypes, role => SdwHitboxType(structuralBase, role, gooDefaults));
                RoleSettings<AttackMultiTargetDamagePenaltyMode> multiTargetModes;
                if (AttackMultiTargetDamagePenaltyModes.TryGetValue(category, out multiTargetModes))
                    SetRoleSettingsByRole(multiTargetModes, role => SdwMultiTargetDamagePenaltyMode(structuralBase, role, gooDefaults));
                RoleSettings<bool> multiHitSettings;
                if (AttackMultiHitEnabled.TryGetValue(category, out multiHitSettings))
                    SetRoleSettingsByRole(multiHitSettings, role => SdwMultiHitEnabled(structuralBase, role, gooDefaults));
                RoleSettings<bool> hitThroughTargetsSettings;
                if (AttackHitThroughTargetsEnabled.TryGetValue(category, out hitThroughTargetsSettings)) hitThroughTargetsSettings.SetAll(false, false);
                RoleSettings<bool> hitThroughWallsSettings;
                if (AttackHitThroughWallsEnabled.TryGetValue(category, out hitThroughWallsSettings)) hitThroughWallsSettings.SetAll(false, false);
                RoleSettings<float> buildingDamageMultipliers;
                if (AttackBuildingDamageMultipliers.TryGetValue(category, out buildingDamageMultipliers)) buildingDamageMultipliers.SetAll(1f, 1f);
                RoleSettings<float> staggeredEnemyDamageMultipliers;
                if (AttackStaggeredEnemyDamageMultipliers.TryGetValue(category, out staggeredEnemyDamageMultipliers)) staggeredEnemyDamageMultipliers.SetAll(1f, 1f);
                RoleSettings<bool> flankingEnabled;
                if (AttackFlankingDamageEnabled.TryGetValue(category, out flankingEnabled)) flankingEnabled.SetAll(false, false);
                RoleSettings<float> flankingDamageMultipliers;
                if (AttackFlankingDamageMultipliers.TryGetValue(category, out flankingDamageMultipliers)) flankingDamageMultipliers.SetAll(1f, 1f);
                RoleSettings<float> pvpFlankingDamageMultipliers;
                if (AttackPvpFlankingDamageMultipliers.TryGetValue(category, out pvpFlankingDamageMultipliers)) pvpFlankingDamageMultipliers.SetAll(1f, 1f);
                ConfigEntry<float> flankingStagger;
                if (FlankingStaggerMultipliers.TryGetValue(category, out flankingStagger)) flankingStagger.Value = 1f;
                RoleSettings<bool> flankingDing;
                if (AttackFlankingDingEnabled.TryGetValue(category, out flankingDing)) flankingDing.SetAll(false, false);
                ConfigEntry<float> blockAngle;
                if (WeaponEffectiveBlockAngleMultipliers.TryGetValue(category, out blockAngle)) blockAngle.Value = 1f;
                BlockedHitDamageTakenConfig blockedHitDamageTaken;
                if (WeaponDamageTakenOnBlockedHitConfigs.TryGetValue(category, out blockedHitDamageTaken))
                    SetBlockedHitDamageTakenConfig(blockedHitDamageTaken, 1f, 1f, 1f);
                WeaponBlockExtraConfig blockExtra;
                if (WeaponBlockExtras.TryGetValue(category, out blockExtra))
                {
                    blockExtra.CanParry.Value = true;
                    blockExtra.ParryBonusMultiplier.Value = 1f;
                    blockExtra.ParryWindowTimeMultiplier.Value = 1f;
                    blockExtra.PvpParryBonusMultiplier.Value = 1f;
                    blockExtra.PvpBlockForceMultiplier.Value = 1f;
                    blockExtra.PvpBlockBreakThresholdMultiplier.Value = 1f;
                    blockExtra.SoulsLikeBlockBreak.Value = false;
                    blockExtra.SoulsLikeBlockStaminaMode.Value = false;
                    // The one block value here that is not 1 or a boolean. It is written the same
                    // way for both presets.
                    blockExtra.SoulsLikeBlockStaminaBaseRate.Value = 0.7f;
                    blockExtra.KnockbackTakenWhileBlockingMultiplier.Value = 1f;
                    blockExtra.BlockingMovementSpeedMultiplier.Value = 1f;
                    blockExtra.EnableRunningWhileBlocking.Value = false;
                    blockExtra.RunningWhileBlockingMovementSpeedMultiplier.Value = 1f;
                }
                RunningAttackConfig runningAttackConfig;
                if (RunningAttackConfigs.TryGetValue(category, out runningAttackConfig))
                {
                    // The running attack is the only attack config whose Enabled flag follows
                    // gooDefaults. The jump attack below is always written as disabled.
                    runningAttackConfig.Enabled.Value = gooDefaults;
                    // Uses the goo minimum velocity for the category even when gooDefaults is
                    // false, so both presets share this threshold.
                    runningAttackConfig.MinimumVelocity.Value = GooRunningAttackMinimumVelocity(category);
                    runningAttackConfig.UsedAttack.Value = RunningAttackUsed.Primary1;
                    runningAttackConfig.DamageMultiplier.Value = 1f;
                    runningAttackConfig.StaggerMultiplier.Value = 1f;
                    runningAttackConfig.StaminaRateMultiplier.Value = 1f;
                    runningAttackConfig.AnimationSpeedMultiplier.Value = 1f;
                    runningAttackConfig.RecoveryAnimationSpeedMultiplier.Value = 1f;
                    runningAttackConfig.BlockCancelMode.Value = BlockCancelMode.Disabled;
                    runningAttackConfig.BlockCancelAnimationSpeedMultiplier.Value = 1f;
                    runningAttackConfig.HyperArmorMode.Value = HyperArmorMode.Off;
                    runningAttackConfig.DamageTakenMultiplier.Value = 1f;
                    runningAttackConfig.StaggerTakenMultiplier.Value = 1f;
                    runningAttackConfig.KnockbackTakenMultiplier.Value = 1f;
                    runningAttackConfig.PvpDamageTakenMultiplier.Value = 1f;
                    runningAttackConfig.PvpStaggerTakenMultiplier.Value = 1f;
                    runningAttackConfig.PvpKnockbackTakenMultiplier.Value = 1f;
                    runningAttackConfig.CounterDamageEnabled.Value = false;
                    runningAttackConfig.CounterDamageMultiplier.Value = 1f;
                    runningAttackConfig.PvpCounterDamageMultiplier.Value = 1f;
                    runningAttackConfig.HitStopDurationMultiplier.Value = 1f;
                    runningAttackConfig.PvpHitStopDurationMultiplier.Value = 1f;
                    runningAttackConfig.ChopDamageMultiplier.Value = 1f;
                    runningAttackConfig.PickaxeDamageMultiplier.Value = 1f;
                    runningAttackConfig.BackstabDamageMultiplier.Value = 1f;
                    runningAttackConfig.MovementSpeedMultiplier.Value = 1f;
                    // Running attacks use BeforeHitbox here, while the category (FullAnimation
                    // above) and the jump attack (FullAnimation below) do not.
                    runningAttackConfig.MovementApplicationMode.Value = AttackMovementApplicationMode.BeforeHitbox;
                    runningAttackConfig.RotationFactor.Value = 1f;
                    runningAttackConfig.LockRotationAfterAttackTrigger.Value = false;
                    runningAttackConfig.PvpDamageMultiplier.Value = 1f;
                    runningAttackConfig.PvpStaggerMultiplier.Value = 1f;
                    runningAttackConfig.PvpCanBeParried.Value = true;
                    // The running attack is treated as the Primary1 role for stagger duration,
                    // hitbox type, multi-target penalty and multi-hit. This matches UsedAttack
                    // being set to Primary1 above.
                    runningAttackConfig.PvpStaggerDurationSeconds.Value = DefaultPvpStaggerDuration(category, AttackRole.Primary1);
                    runningAttackConfig.PvpKnockbackForceMultiplier.Value = 1f;
                    runningAttackConfig.KnockbackForceMultiplier.Value = 1f;
                    runningAttackConfig.AdrenalineMultiplier.Value = 1f;
                    runningAttackConfig.LungeDistanceMultiplier.Value = 1f;
                    runningAttackConfig.LungeApplicationMode.Value = LungeApplicationMode.BeforeHitbox;
                    runningAttackConfig.StartNoiseMultiplier.Value = 1f;
                    runningAttackConfig.HitNoiseMultiplier.Value = 1f;
                    runningAttackConfig.RangeMultiplier.Value = 1f;
                    runningAttackConfig.RayWidthMultiplier.Value = 1f;
                    runningAttackConfig.HitboxHeightMultiplier.Value = 1f;
                    runningAttackConfig.OffsetMultiplier.Value = 1f;
                    runningAttackConfig.HitboxType.Value = SdwHitboxType(structuralBase, AttackRole.Primary1, gooDefaults);
                    runningAttackConfig.AngleMultiplier.Value = 1f;
                    runningAttackConfig.MultiTargetDamagePenalty.Value = SdwMultiTargetDamagePenaltyMode(structuralBase, AttackRole.Primary1, gooDefaults);
                }
                ConfigEntry<bool> runningMultiHit;
                // Kept in its own dictionary outside RunningAttackConfigs, so it is written even
                // for a category that has no RunningAttackConfig.
                if (RunningAttackMultiHitEnabled.TryGetValue(category, out runningMultiHit)) runningMultiHit.Value = SdwMultiHitEnabled(structuralBase, AttackRole.Primary1, gooDefaults);
                ConfigEntry<bool> runningHitThroughTargets;
                if (RunningAttackHitThroughTargetsEnabled.TryGetValue(category, out runningHitThroughTargets)) runningHitThroughTargets.Value = false;
                ConfigEntry<bool> runningHitThroughWalls;
                if (RunningAttackHitThroughWallsEnabled.TryGetValue(category, out runningHitThroughWalls)) runningHitThroughWalls.Value = false;
                ConfigEntry<float> runningBuildingDamageMultiplier;
                if (RunningAttackBuildingDamageMultipliers.TryGetValue(category, out runningBuildingDamageMultiplier)) runningBuildingDamageMultiplier.Value = 1f;
                ConfigEntry<float> runningStaggeredEnemyDamageMultiplier;
                if (RunningAttackStaggeredEnemyDamageMultipliers.TryGetValue(category, out runningStaggeredEnemyDamageMultiplier)) runningStaggeredEnemyDamageMultiplier.Value = 1f;
                JumpAttackConfig gooJumpAttack;
                if (JumpAttackConfigs.TryGetValue(category, out gooJumpAttack))
                {
                    // Written as disabled for both presets. Only the SdwGooDefaultValues pass
                    // after the loop could turn it back on.
                    gooJumpAttack.Enabled.Value = false;
                    gooJumpAttack.UsedAttack.Value = DefaultJumpAttackUsed(category);
                    // The role is read back from the entry just written, so the hitbox, penalty
                    // and multi-hit choices below match the stored UsedAttack value.
                    AttackRole gooJumpRole = RoleFromJumpAttackUsed(gooJumpAttack.UsedAttack.Value);
                    gooJumpAttack.DamageMultiplier.Value = 1f;
                    gooJumpAttack.StaggerMultiplier.Value = 1f;
                    gooJumpAttack.StaminaRateMultiplier.Value = 1f;
                    gooJumpAttack.AnimationSpeedMultiplier.Value = 1f;
                    gooJumpAttack.RecoveryAnimationSpeedMultiplier.Value = 1f;
                    gooJumpAttack.BlockCancelMode.Value = BlockCancelMode.Disabled;
                    gooJumpAttack.BlockCancelAnimationSpeedMultiplier.Value = 1f;
                    gooJumpAttack.HyperArmorMode.Value = HyperArmorMode.Off;
                    gooJumpAttack.DamageTakenMultiplier.Value = 1f;
                    gooJumpAttack.StaggerTakenMultiplier.Value = 1f;
                    gooJumpAttack.KnockbackTakenMultiplier.Value = 1f;
                    gooJumpAttack.PvpDamageTakenMultiplier.Value = 1f;
                    gooJumpAttack.PvpStaggerTakenMultiplier.Value = 1f;
                    gooJumpAttack.PvpKnockbackTakenMultiplier.Value = 1f;
                    gooJumpAttack.CounterDamageEnabled.Value = false;
                    gooJumpAttack.CounterDamageMultiplier.Value = 1f;
                    gooJumpAttack.PvpCounterDamageMultiplier.Value = 1f;
                    gooJumpAttack.HitStopDurationMultiplier.Value = 1f;
                    gooJumpAttack.PvpHitStopDurationMultiplier.Value = 1f;
                    gooJumpAttack.ChopDamageMultiplier.Value = 1f;
                    gooJumpAttack.PickaxeDamageMultiplier.Value = 1f;
                    gooJumpAttack.BackstabDamageMultiplier.Value = 1f;
                    gooJumpAttack.MovementSpeedMultiplier.Value = 1f;
                    gooJumpAttack.MovementApplicationMode.Value = AttackMovementApplicationMode.FullAnimation;
                    gooJumpAttack.RotationFactor.Value = 1f;
                    gooJumpAttack.LockRotationAfterAttackTrigger.Value = false;
                    gooJumpAttack.PvpDamageMultiplier.Value = 1f;
                    gooJumpAttack.PvpStaggerMultiplier.Value = 1f;
                    gooJumpAttack.PvpCanBeParried.Value = true;
                    gooJumpAttack.PvpStaggerDurationSeconds.Value = DefaultGooJumpAttackPvpStaggerDuration(category);
                    gooJumpAttack.PvpKnockbackForceMultiplier.Value = 1f;
                    gooJumpAttack.KnockbackForceMultiplier.Value = 1f;
                    gooJumpAttack.AdrenalineMultiplier.Value = 1f;
                    gooJumpAttack.LungeDistanceMultiplier.Value = 1f;
                    gooJumpAttack.LungeApplicationMode.Value = LungeApplicationMode.BeforeHitbox;
                    gooJumpAttack.StartNoiseMultiplier.Value = 1f;
                    gooJumpAttack.HitNoiseMultiplier.Value = 1f;
                    gooJumpAttack.RangeMultiplier.Value = 1f;
                    gooJumpAttack.RayWidthMultiplier.Value = 1f;
                    // The only multiplier in this block whose number depends on the preset. Goo
                    // takes DefaultGooJumpAttackHitRayStartHeight, and vanilla stays at 1.
                    gooJumpAttack.HitboxHeightMultiplier.Value = gooDefaults
                        ? DefaultGooJumpAttackHitRayStartHeight()
                        : 1f;
                    gooJumpAttack.OffsetMultiplier.Value = 1f;
                    gooJumpAttack.HitboxType.Value = SdwHitboxType(structuralBase, gooJumpRole, gooDefaults);
                    gooJumpAttack.AngleMultiplier.Value = 1f;
                    gooJumpAttack.MultiTargetDamagePenalty.Value = SdwMultiTargetDamagePenaltyMode(structuralBase, gooJumpRole, gooDefaults);
                    // Nested inside the JumpAttackConfigs check, unlike the running multi-hit
                    // entry. A category with no JumpAttackConfig keeps its jump multi-hit value
                    // unchanged.
                    ConfigEntry<bool> gooJumpMultiHit;
                    if (JumpAttackMultiHitEnabled.TryGetValue(category, out gooJumpMultiHit))
                        gooJumpMultiHit.Value = SdwMultiHitEnabled(structuralBase, gooJumpRole, gooDefaults);
                }
                // These four jump entries sit outside the JumpAttackConfigs block, so they are
                // reset even when the category has no jump attack config.
                ConfigEntry<bool> jumpAttackHitThroughTargets;
                if (JumpAttackHitThroughTargetsEnabled.TryGetValue(category, out jumpAttackHitThroughTargets)) jumpAttackHitThroughTargets.Value = false;
                ConfigEntry<bool> jumpAttackHitThroughWalls;
                if (JumpAttackHitThroughWallsEnabled.TryGetValue(category, out jumpAttackHitThroughWalls)) jumpAttackHitThroughWalls.Value = false;
                ConfigEntry<float> jumpAttackBuildingDamageMultiplier;
                if (JumpAttackBuildingDamageMultipliers.TryGetValue(category, out jumpAttackBuildingDamageMultiplier)) jumpAttackBuildingDamageMultiplier.Value = 1f;
                ConfigEntry<float> jumpAttackStaggeredEnemyDamageMultiplier;
                if (JumpAttackStaggeredEnemyDamageMultipliers.TryGetValue(category, out jumpAttackStaggeredEnemyDamageMultiplier)) jumpAttackStaggeredEnemyDamageMultiplier.Value = 1f;
            }
            // Runs after every category has been written, so any entry in SdwGooDefaultValues wins
            // over the value the loop just set.
            if (gooDefaults)
            {
                // BoxedValue sets each entry without knowing its type, which lets one table hold
                // entries of mixed value types.
                foreach (KeyValuePair<ConfigEntryBase, object> defaultValue in SdwGooDefaultValues)
                    defaultValue.Key.BoxedValue = defaultValue.Value;
            }
        }

        /// <summary>
        /// Chooses between the goo and vanilla hitbox default for the base category and role.
        /// </summary>
        private static AttackHitboxType SdwHitboxType(WeaponCategory structuralBase, AttackRole role, bool gooDefaults)
        {
            return gooDefaults ? DefaultGooBaseHitboxType(structuralBase, role) : DefaultVanillaHitboxType(structuralBase, role);
        }

        /// <summary>
        /// Same choice as SdwHitboxType, for the multi-target damage penalty mode.
        /// </summary>
        private static AttackMultiTargetDamagePenaltyMode SdwMultiTargetDamagePenaltyMode(WeaponCategory structuralBase, AttackRole role, bool gooDefaults)
        {
            return gooDefaults ? DefaultGooBaseMultiTargetDamagePenaltyMode(structuralBase, role) : DefaultVanillaMultiTargetDamagePenaltyMode(structuralBase, role);
        }

        /// <summary>
        /// Not symmetric with the two helpers above. When gooDefaults is false it returns true
        /// without consulting any default, and only the goo branch asks
        /// DefaultGooBaseMultiHitEnabled.
        /// </summary>
        private static bool SdwMultiHitEnabled(WeaponCategory structuralBase, AttackRole role, bool gooDefaults)
        {
            return !gooDefaults || DefaultGooBaseMultiHitEnabled(structuralBase, role);
        }

        /// <summary>
        /// Returns true unconditionally.
        /// </summary>
        private static bool DefaultSpearUseAlternateMoveset()
        {
            return true;
        }

        /// <summary>
        /// A spear qualifies only if it has a primary attack with a non-empty animation that is not
        /// a projectile. A null weapon, null shared data or null attack all give false through the
        /// null-conditional chain before ClassifyWeapon runs. For example, a spear whose primary
        /// attack is a Projectile throw is not eligible.
        /// </summary>
        private static bool IsSpearEligibleForAlternateMoveset(ItemDrop.ItemData weapon)
        {
            Attack attack = weapon?.m_shared?.m_attack;
            return attack != null
                && !string.IsNullOrEmpty(attack.m_attackAnimation)
                && attack.m_attackType != Attack.AttackType.Projectile
                && ClassifyWeapon(weapon) == WeaponCategory.Spear;
        }

        /// <summary>
        /// Returns false before SpearUseAlternateMoveset is bound, for ineligible weapons and for
        /// ignored weapons. The profile scope wraps both reads, so the toggle value and the
        /// Animation feature check are resolved under this weapon's profile. The using disposes the
        /// scope after the return value is computed.
        /// </summary>
        private static bool IsSpearAlternateMovesetEnabledForWeapon(ItemDrop.ItemData weapon)
        {
            if (SpearUseAlternateMoveset == null || !IsSpearEligibleForAlternateMoveset(weapon) || IsWeaponIgnored(weapon)) return false;
            using (EnterWeaponProfileConfigScope(weapon))
                return SpearUseAlternateMoveset.Value && IsWeaponFeatureEnabled(WeaponCategory.Spear, ModFeature.Animation);
        }

        /// <summary>
        /// Also requires the character to follow player combat rules and to have nothing in the
        /// left hand. Any left-hand item turns the swap off even when the config enables it.
        /// </summary>
        private static bool IsSpearAlternateMovesetActive(Humanoid character, ItemDrop.ItemData weapon)
        {
            return character != null && UsesPlayerCombatRules(character) && HumanoidLeftItemRef.Invoke(character) == null && IsSpearAlternateMovesetEnabledForWeapon(weapon);
        }

        /// <summary>
        /// An atgeir attack counts as a template only if it chains more than one level. For
        /// example, m_attackChainLevels 3 passes and 1 fails; it also needs an animation name and
        /// must not be a projectile.
        /// </summary>
        private static bool IsAtgeirPrimaryTemplate(Attack attack)
        {
            return attack != null
                && attack.m_attackChainLevels > 1
                && !string.IsNullOrEmpty(attack.m_attackAnimation)
                && attack.m_attackType != Attack.AttackType.Projectile;
        }

        /// <summary>
        /// Returns the cached template when there is one. Otherwise it searches at most once: the
        /// three named prefabs in order, then every ObjectDB item classified as Atgeir. Nothing in
        /// this method clears AtgeirPrimaryAttackTemplateLookupAttempted, so after one failed
        /// search every later call returns false without searching again.
        /// </summary>
        private static bool TryGetAtgeirPrimaryAttackTemplate(out Attack attack)
        {
            attack = CachedAtgeirPrimaryAttackTemplate;
            if (attack != null) return true;
            // The flag is set only after ObjectDB exists and has items. Calls made before items
            // are loaded return false without using up the single search attempt.
            if (AtgeirPrimaryAttackTemplateLookupAttempted || ObjectDB.instance == null || ObjectDB.instance.m_items.Count == 0) return false;
            AtgeirPrimaryAttackTemplateLookupAttempted = true;
            string[] canonicalPrefabs = { "AtgeirBronze", "AtgeirIron", "AtgeirBlackmetal" };
            for (int i = 0; i < canonicalPrefabs.Length; i++)
            {
                if (TryGetPrimaryAttackFromItemPrefab(canonicalPrefabs[i], out attack) && IsAtgeirPrimaryTemplate(attack))
                {
                    CachedAtgeirPrimaryAttackTemplate = attack;
                    return true;
                }
            }
            // Fallback scan in ObjectDB order, so the first qualifying atgeir wins when none of
            // the named prefabs qualifies.
            foreach (GameObject prefab in ObjectDB.instance.m_items)
            {
                ItemDrop.ItemData data = prefab != null ? prefab.GetComponent<ItemDrop>()?.m_itemData : null;
                // Classifies with ClassifyWeaponIgnoringProfile rather than ClassifyWeapon, and
                // only accepts items whose primary attack passes IsAtgeirPrimaryTemplate.
                if (data?.m_shared != null && ClassifyWeaponIgnoringProfile(data) == WeaponCategory.Atgeir && IsAtgeirPrimaryTemplate(data.m_shared.m_attack))
                {
                    // Caches the prefab's own Attack object, so later copies read whatever that
                    // shared instance currently holds.
                    attack = CachedAtgeirPrimaryAttackTemplate = data.m_shared.m_attack;
                    return true;
                }
            }
            // Reset because a rejected candidate from TryGetPrimaryAttackFromItemPrefab may have
            // left the out parameter pointing at a non-template attack.
            attack = null;
            return false;
        }

        /// <summary>
        /// Refuses projectile attacks, players with a pending weapon profile attack, and inactive
        /// movesets. It then overwrites the attack's animation, chain, speed, noise, damage, hitbox
        /// and effect fields with the atgeir template's values. Finally it tags the attack and
        /// records its weapon. It returns true only when the swap happened.
        /// </summary>
        private static bool TryApplyAlternateMovesetToSpearAttack(Attack attack, Humanoid player, ItemDrop.ItemData weapon)
        {
            if (attack.m_attackType == Attack.AttackType.Projectile || PendingWeaponProfileAttacks.ContainsKey(player) || !IsSpearAlternateMovesetActive(player, weapon)) return false;
            // Fails quietly when no atgeir template could be found, and leaves the attack
            // untouched.
            if (!TryGetAtgeirPrimaryAttackTemplate(out Attack template) || template == null) return false;

            // Fields are written into the given attack object itself. Nothing in this method
            // restores the spear's previous values.
            attack.m_attackType = template.m_attackType;
            attack.m_attackAnimation = template.m_attackAnimation;
            attack.m_attackRandomAnimations = template.m_attackRandomAnimations;
            attack.m_attackChainLevels = template.m_attackChainLevels;
            attack.m_loopingAttack = template.m_loopingAttack;
            // Deliberately not m_attackStamina: stamina belongs to the spear.
            attack.m_attackAdrenaline = template.m_attackAdrenaline;
            attack.m_speedFactor = template.m_speedFactor;
            attack.m_speedFactorRotation = template.m_speedFactorRotation;
            attack.m_attackStartNoise = template.m_attackStartNoise;
            attack.m_attackHitNoise = template.m_attackHitNoise;
            attack.m_damageMultiplier = template.m_damageMultiplier;
            attack.m_forceMultiplier = template.m_forceMultiplier;
            attack.m_staggerMultiplier = template.m_staggerMultiplier;
            attack.m_attackOriginJoint = template.m_attackOriginJoint;
            attack.m_attackRange = template.m_attackRange;
            attack.m_attackHeight = template.m_attackHeight;
            attack.m_attackHeightChar1 = template.m_attackHeightChar1;
            attack.m_attackHeightChar2 = template.m_attackHeightChar2;
            attack.m_attackOffset = template.m_attackOffset;
            attack.m_attackAngle = template.m_attackAngle;
            attack.m_attackRayWidth = template.m_attackRayWidth;
            attack.m_attackRayWidthCharExtra = template.m_attackRayWidthCharExtra;
            attack.m_maxYAngle = template.m_maxYAngle;
            attack.m_lowerDamagePerHit = template.m_lowerDamagePerHit;
            attack.m_hitPointtype = template.m_hitPointtype;
            attack.m_hitThroughWalls = template.m_hitThroughWalls;
            attack.m_multiHit = template.m_multiHit;
            attack.m_lastChainDamageMultiplier = template.m_lastChainDamageMultiplier;
            attack.m_startEffect = template.m_startEffect;
            attack.m_triggerEffect = template.m_triggerEffect;
            attack.m_trailStartEffect = template.m_trailStartEffect;
            // The SpearAlternate flag is added only after every field copy, so a flagged attack
            // always carries the full template values.
            AddAttackFlag(attack, AttackRuntimeFlags.SpearAlternate);
            // Skipped for a null weapon, in which case no weapon is recorded against the attack.
            if (weapon != null) SetAttackWeapon(attack, weapon);

            // Logs only when ShouldLogDebug allows this channel and key. The message reports the
            // template's animation and chain count next to the stamina that stayed with the spear.
            if (ShouldLogDebug("SpearAlternateMoveset", "attack-swap", 0.5f))
                WriteDebugEvent("SpearAlternateMoveset", $"{SafeName(player)}'s {weapon?.m_shared?.m_name} primary uses the atgeir moveset ({template.m_attackAnimation} x{template.m_attackChainLevels}); stamina {attack.m_attackStamina}, its own hit and on-hit effects kept.");
            return true;
        }

        /// <summary>
        /// Only for players for whom IsGcoPlayerCombatOwner is true and whose moveset is active. It
        /// calls Humanoid.SetAnimationState through a cached reflected method with the Atgeir
        /// state. A missing method is skipped by the null-conditional, and any exception is
        /// swallowed, so a failure leaves the current animation state in place.
        /// </summary>
        private static void ApplySpearAlternateStance(Humanoid player, ItemDrop.ItemData weapon)
        {
            if (!IsGcoPlayerCombatOwner(player) || !IsSpearAlternateMovesetActive(player, weapon)) return;
            try
            {
                MethodInfo setAnimationState = GetCachedMethod(typeof(Humanoid), "SetAnimationState", typeof(ItemDrop.ItemData.AnimationState));
                setAnimationState?.Invoke(player, new[] { (object)ItemDrop.ItemData.AnimationState.Atgeir });
            }
            catch { }
        }

        /// <summary>
        /// Gated on eligibility rather than enablement, so SetupAnimationState is re-run for the
        /// local player both when the moveset is switched on and when it is switched off. The loop
        /// then reconciles each equipped right-hand item: an existing seat is released when it no
        /// longer applies, and a missing one is attached when TryAttachSpearSeat's checks pass.
        /// </summary>
        private static void RefreshSpearAlternateMoveset()
        {
            Player localPlayer = Player.m_localPlayer;
            if (localPlayer != null && IsSpearEligibleForAlternateMoveset(GetCurrentWeapon(localPlayer)))
            {
                try
                {
                    MethodInfo setupAnimationState = GetCachedMethod(typeof(Humanoid), "SetupAnimationState", Type.EmptyTypes);
                    setupAnimationState?.Invoke(localPlayer, null);
                }
                catch { }
            }
            // Iterates a snapshot, so the loop is not disturbed if VisEquipment.Instances changes
            // while seats are released or attached.
            IMonoUpdater[] instances = VisEquipment.Instances.ToArray();
            foreach (IMonoUpdater update in instances)
            {
                // The explicit null comparison after the type test uses Unity's overloaded
                // equality, which also skips VisEquipment components that have been destroyed.
                if (!(update is VisEquipment vis) || vis == null) continue;
                GameObject rightInstance = VisEquipmentRightItemInstanceRef.Invoke(vis);
                if (rightInstance == null) continue;
                if (rightInstance.TryGetComponent(out GcoSpearSeat seat))
                {
                    // A hash of 0 gives null prefab data, which fails the enablement check and
                    // releases the seat. Unequipping or switching to a non-spear therefore drops
                    // the seat on the next refresh.
                    if (!UsesPlayerCombatRules(seat._owner)
                        || !IsSpearAlternateMovesetEnabledForWeapon(GetItemPrefabData(VisEquipmentCurrentRightItemHashRef.Invoke(vis))))
                    {
                        seat.Release();
                    }
                }
                else TryAttachSpearSeat(vis, VisEquipmentCurrentRightItemHashRef.Invoke(vis));
            }
        }

        /// <summary>
        /// Returns null for hash 0, before ObjectDB exists, and for prefabs with no ItemDrop
        /// component.
        /// </summary>
        private static ItemDrop.ItemData GetItemPrefabData(int hash)
        {
            GameObject prefab = hash != 0 && ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(hash) : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            return drop != null ? drop.m_itemData : null;
        }

        /// <summary>
        /// Attaches only when all of these hold: the item instance is a direct child of the right
        /// hand, the VisEquipment object carries a Humanoid under player combat rules, and the item
        /// has no seat yet, which keeps one seat per instance. It also needs the prefab to have the
        /// moveset enabled and the owner to have both a ZSyncAnimation and its Animator. The seat
        /// gets the secondary attack animation name, or an empty string when there is none, plus
        /// the buttward shift fraction.
        /// </summary>
        private static void TryAttachSpearSeat(VisEquipment vis, int hash)
        {
            GameObject instance = VisEquipmentRightItemInstanceRef.Invoke(vis);
            if (instance == null || instance.transform.parent != vis.m_rightHand || !vis.TryGetComponent(out Humanoid owner)
                || !UsesPlayerCombatRules(owner) || instance.TryGetComponent<GcoSpearSeat>(out _)) return;
            ItemDrop.ItemData data = GetItemPrefabData(hash);
            if (data == null || !IsSpearAlternateMovesetEnabledForWeapon(data)) return;
            ZSyncAnimation zanim = owner.GetZAnim();
            Animator animator = zanim != null ? ZSyncAnimationAnimatorRef.Invoke(zanim) : null;
            if (zanim == null || animator == null) return;
            instance.AddComponent<GcoSpearSeat>().Init(
                owner,
                zanim,
                animator,
                data.m_shared.m_secondaryAttack?.m_attackAnimation ?? string.Empty,
                GetSpearSeatButtwardShiftFraction(GetGearIdentity(data).PrefabName));
        }

        /// <summary>
        /// Exact, case-sensitive name match. The three SpearGold prefab names get 0.15, and every
        /// other prefab gets 0.
        /// </summary>
        private static float GetSpearSeatButtwardShiftFraction(string prefabName)
        {
            return prefabName == "SpearGold"
                || prefabName == "SpearGold_BloodLightning"
                || prefabName == "SpearGold_FrostFire"
                    ? 0.15f
                    : 0f;
        }

        /// <summary>
        /// The Count check avoids a dictionary lookup when no seats exist. The null test uses
        /// Unity's overloaded equality, so a destroyed seat still present in SpearSeats is ignored
        /// instead of receiving the trigger.
        /// </summary>
        private static void OnSpearSeatTrigger(ZSyncAnimation zanim, string name)
        {
            if (SpearSeats.Count != 0 && SpearSeats.TryGetValue(zanim, out GcoSpearSeat seat) && seat != null)
                seat.OnTrigger(name);
        }
    }
}
