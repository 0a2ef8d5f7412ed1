/*
 * Resets the plugin's shared static configuration entries to one fixed baseline preset in a single
 * pass of direct assignments. Most scalar settings are written inline. Grouped settings are handed
 * to reset and preset helpers, and per-weapon settings are reset by loops over the category
 * dictionaries. Entries compared against null are written only when they are bound. The others are
 * dereferenced directly, so they must already exist before this runs. The method ends by calling
 * StageBalancedStartRowsBesideModeRows, after every preset value is in place.
 */
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ZendeTra {
    public sealed partial class ZendeTraPlugin : BaseUnityPlugin {
        /// <summary>
        /// Takes no input and returns nothing; its whole effect is writes to static config entries
        /// and to the config objects held in the plugin's dictionaries. The order of writes
        /// matters, because a later write to the same entry replaces an earlier one. Unguarded
        /// entries such as EnableCounterDamage must be created before this runs. If one of them is
        /// null, a NullReferenceException stops the method partway, and every value written before
        /// that point stays changed.
        /// </summary>
        private static void ApplyVanillaPresetValues() {
            // SyncConfig is switched on first, before any other setting in the preset is touched.
            if (SyncConfig != null) {
                SyncConfig.Value = true;
            }
            // Most grouped reset helpers receive false here. The meaning of that flag lives inside
            // each helper; this method only keeps the same argument across those calls.
            ResetSpecialAttackGlobals(false);
            ResetWeaponEffectMultipliers();
            ResetWeaponEffectConditions(false);
            if (NoReimmobilizeWhileImmobilized != null) {
                NoReimmobilizeWhileImmobilized.Value = false;
            }
            ResetAttackEffectChanceRows(false);
            ResetDualWieldEffectRows(false);
            ResetStatusMeterRows(false);
            // The preset turns LockConfiguration on and sets the stacking fallback to Retreat,
            // whatever values they held before.
            if (LockConfiguration != null) {
                LockConfiguration.Value = true;
            }
            if (WhenStackingFails != null) {
                WhenStackingFails.Value = ModConflictFallback.Retreat;
            }
            if (LocalizeDodgeAndParryCalculationPve != null) {
                LocalizeDodgeAndParryCalculationPve.Value = false;
            }
            if (LocalizeDodgeAndParryCalculationPvp != null) {
                LocalizeDodgeAndParryCalculationPvp.Value = false;
            }
            if (LocalizationPingCap != null) {
                // The ping cap comes from the VanillaLocalizationPingCap constant rather than a
                // literal, so any change to that constant changes this preset as well.
                LocalizationPingCap.Value = VanillaLocalizationPingCap;
            }
            if (LagCompensation != null) {
                LagCompensation.Value = LagCompensationMode.NoCompensation;
            }
            // SetFeatureWeaponToggles runs first, then ApplyCanonicalAnimationFeatureToggles. If
            // the two touch the same toggles, the second call's values are the ones that remain.
            SetFeatureWeaponToggles(false);
            ApplyCanonicalAnimationFeatureToggles();
            // From here on, entries written without a null check are assumed to be bound; a
            // missing one throws at its own line.
            EnableCounterDamage.Value = true;
            OnlyPlayersCanDealCounterDamage.Value = true;
            // Hyper-armor mitigation is set to the RawHitData mode, with unknown-attacker
            // mitigation left on.
            HyperArmorMitigationMode.Value = HyperArmorDamageMitigationMode.RawHitData;
            MitigateUnknownAttackerDamageDuringHyperArmor.Value = true;
            EnablePvpDamageModifiers.Value = true;
            AlwaysDoMaxDamage.Value = false;
            AlwaysDoMaxDamageInPvp.Value = false;
            GlobalAdrenalineRate.Value = 1f;
            GlobalDamageMultiplier.Value = 1f;
            GlobalHyperArmorDamageTakenMultiplier.Value = 1f;
            GlobalHyperArmorKnockbackTakenMultiplier.Value = 1f;
            GlobalPvpDamageMultiplier.Value = 1f;
            GlobalPvpDamageTakenMultiplier.Value = 1f;
            if (UseDamageCurveInPve != null) {
                UseDamageCurveInPve.Value = false;
            }
            // The PvE curve parameters are written even though UseDamageCurveInPve was just set to
            // false. The stored curve is therefore reset too, and turning the curve back on later
            // starts from base 100, exponent 0.5, minimum 0 and maximum 1.
            if (PveAlternateDamageCurveBaseRawDamage != null) {
                PveAlternateDamageCurveBaseRawDamage.Value = 100f;
            }
            if (PveAlternateDamageCurveExponent != null) {
                PveAlternateDamageCurveExponent.Value = 0.5f;
            }
            if (PveAlternateDamageCurveMinimumMultiplier != null) {
                PveAlternateDamageCurveMinimumMultiplier.Value = 0f;
            }
            if (PveAlternateDamageCurveMaximumMultiplier != null) {
                PveAlternateDamageCurveMaximumMultiplier.Value = 1f;
            }
            if (UseDamageCurveInPvp != null) {
                UseDamageCurveInPvp.Value = false;
            }
            if (PvpAlternateDamageCurveBaseRawDamage != null) {
                PvpAlternateDamageCurveBaseRawDamage.Value = 100f;
            }
            if (PvpAlternateDamageCurveExponent != null) {
                PvpAlternateDamageCurveExponent.Value = 0.5f;
            }
            if (PvpAlternateDamageCurveMinimumMultiplier != null) {
                PvpAlternateDamageCurveMinimumMultiplier.Value = 0f;
            }
            if (PvpAlternateDamageCurveMaximumMultiplier != null) {
                // The PvP curve uses the same base (100), exponent (0.5) and minimum (0) as the
                // PvE curve above, but its maximum multiplier is 2 where the PvE maximum is 1.
                PvpAlternateDamageCurveMaximumMultiplier.Value = 2f;
            }
            GlobalPlayerKnockbackMultiplier.Value = 1f;
            GlobalPvpKnockbackMultiplier.Value = 1f;
            GlobalPlayerStaggerPowerMultiplier.Value = 1f;
            if (ClearStaggerMeterWhenStaggered != null) {
                ClearStaggerMeterWhenStaggered.Value = false;
            }
            // ClearEnemyStaggerMeterWhenStaggered is written without a null check, unlike the
            // player-side ClearStaggerMeterWhenStaggered above it, so it must be bound.
            ClearEnemyStaggerMeterWhenStaggered.Value = false;
            if (MobMaintainDirectionWhenStaggered != null) {
                MobMaintainDirectionWhenStaggered.Value = false;
            }
            if (PlayerMaintainDirectionWhenStaggered != null) {
                PlayerMaintainDirectionWhenStaggered.Value = false;
            }
            if (PvpPlayerMaintainDirectionWhenStaggered != null) {
                // The PvP facing setting takes its value from
                // DefaultStaggerFacingProtection(false) instead of a literal, unlike the PvE
                // player and mob settings beside it.
                PvpPlayerMaintainDirectionWhenStaggered.Value = DefaultStaggerFacingProtection(false);
            }
            GlobalPlayerDamageTakenMultiplier.Value = 1f;
            if (PlayerDamageToBuildingsMultiplier != null) {
                PlayerDamageToBuildingsMultiplier.Value = 1f;
            }
            if (EnemyDamageToBuildingsMultiplier != null) {
                EnemyDamageToBuildingsMultiplier.Value = 1f;
            }
            // These four resets follow the two building multipliers set just above. Any entries
            // they share with those writes end up with the helpers' values.
            ResetBuildingDamageMultipliersToVanilla();
            ResetStaggeredEnemyDamageMultipliersToVanilla();
            ResetFlankingDamageMultipliersToVanilla();
            ResetEffectiveBlockAngleMultipliersToVanilla();
            GlobalCounterDamageMultiplier.Value = 1f;
            GlobalPvpCounterDamageMultiplier.Value = 1f;
            GlobalHitStopEnabled.Value = true;
            GlobalBlockingStaminaRegenMultiplier.Value = 1f;
            GlobalBlockArmorMultiplier.Value = 1f;
            GlobalBlockForceMultiplier.Value = 1f;
            GlobalParryBonusMultiplier.Value = 1f;
            GlobalParryWindowTimeMultiplier.Value = 1f;
            GlobalParryAdrenalineMultiplier.Value = 1f;
            if (CanStaggerRangedAttacksWithParryPve != null) {
                CanStaggerRangedAttacksWithParryPve.Value = true;
            }
            if (CanStaggerRangedAttacksWithParryPvp != null) {
                CanStaggerRangedAttacksWithParryPvp.Value = true;
            }
            if (CanStaggerAoeAttacksWithParryPve != null) {
                CanStaggerAoeAttacksWithParryPve.Value = true;
            }
            if (CanStaggerAoeAttacksWithParryPvp != null) {
                CanStaggerAoeAttacksWithParryPvp.Value = true;
            }
            GlobalBlockStaminaConsumptionRate.Value = 1f;
            GlobalBlockBreakThresholdMultiplier.Value = 1f;
            GlobalPvpBlockArmorMultiplier.Value = 1f;
            GlobalPvpBlockForceMultiplier.Value = 1f;
            GlobalPvpParryBonusMultiplier.Value = 1f;
            GlobalPvpBlockBreakThresholdMultiplier.Value = 1f;
            GlobalBlockingMovementSpeedMultiplier.Value = 1f;
            GlobalKnockbackTakenWhileBlockingMultiplier.Value = 1f;
            if (GlobalSoulsLikeBlockStaminaBaseRateMultiplier != null) {
                GlobalSoulsLikeBlockStaminaBaseRateMultiplier.Value = 1f;
            }
            // Blocked-hit damage-taken configs are reset by a helper only after every global block
            // and parry multiplier has been set to 1.
            ResetBlockedHitDamageTakenConfigsToVanilla();
            GlobalHitRayRangeMultiplier.Value = 1f;
            GlobalHitRayThicknessMultiplier.Value = 1f;
            GlobalHitRayStartHeightMultiplier.Value = 1f;
            GlobalHitRayOffsetMultiplier.Value = 1f;
            GlobalHitRayAngleMultiplier.Value = 1f;
            // Both alternate hit-ray options are turned off, and the one-handed axe's added
            // secondary ray thickness goes back to 0 meters.
            if (AlternateEnvironmentHitRay != null) {
                AlternateEnvironmentHitRay.Value = false;
            }
            if (CloseRangeHitRay != null) {
                CloseRangeHitRay.Value = false;
            }
            if (OneHandedAxeSecondaryHitRayAddedThicknessMeters != null) {
                OneHandedAxeSecondaryHitRayAddedThicknessMeters.Value = 0f;
            }
            GlobalAttackStartNoiseMultiplier.Value = 1f;
            GlobalAttackHitNoiseMultiplier.Value = 1f;
            if (ProjectileLandingAlertModeConfig != null) {
                // The alert mode is set to NoEffect, yet both alert radii are still written. The
                // straight radius comes from DefaultProjectileLandingAlertRadiusMeters(false) and
                // the explosive radius from the same method with true.
                ProjectileLandingAlertModeConfig.Value = ProjectileLandingAlertMode.NoEffect;
            }
            if (StraightProjectileAlertRadiusMeters != null) {
                StraightProjectileAlertRadiusMeters.Value = DefaultProjectileLandingAlertRadiusMeters(false);
            }
            if (ExplosiveProjectileAlertRadiusMeters != null) {
                ExplosiveProjectileAlertRadiusMeters.Value = DefaultProjectileLandingAlertRadiusMeters(true);
            }
            if (GlobalSneakDamageMultiplier != null) {
                GlobalSneakDamageMultiplier.Value = 1f;
            }
            if (SneakDamageScalesWithSneakLevel != null) {
                SneakDamageScalesWithSneakLevel.Value = false;
            }
            if (SneakDamageScaleBaseMultiplier != null) {
                SneakDamageScaleBaseMultiplier.Value = 1f;
            }
            // With scaling off and a per-level gain of 0, the sneak multiplier gets no per-level
            // term. The base multiplier of 1 is kept for when scaling is switched back on.
            if (SneakDamageMultiplierPerSneakLevel != null) {
                SneakDamageMultiplierPerSneakLevel.Value = 0f;
            }
            if (SneakXpOnSuccessfulSneakAttack != null) {
                SneakXpOnSuccessfulSneakAttack.Value = false;
            }
            // The sneak XP base amount stays at 1 while SneakXpOnSuccessfulSneakAttack itself is
            // turned off.
            if (SneakXpOnSuccessfulSneakAttackBaseAmount != null) {
                SneakXpOnSuccessfulSneakAttackBaseAmount.Value = 1f;
            }
            if (SneakXpScalesWithSneakDamageMultiplier != null) {
                SneakXpScalesWithSneakDamageMultiplier.Value = false;
            }
            if (SneakXpRangedAttackMultiplier != null) {
                SneakXpRangedAttackMultiplier.Value = 1f;
            }
            GlobalAttackMovementMultiplier.Value = 1f;
            GlobalLungeDistanceMultiplier.Value = 1f;
            GlobalRunningAttackLungeDistanceMultiplier.Value = 1f;
            GlobalJumpAttackLungeDistanceMultiplier.Value = 1f;
            // All airborne, ice and target-stop lunge adjustments are switched off, and the
            // running-attack airborne grace time goes to 0 seconds.
            if (DisableLungeMultipliersWhileGliding != null) {
                DisableLungeMultipliersWhileGliding.Value = false;
            }
            if (NormalizeLungeWhileAirborne != null) {
                NormalizeLungeWhileAirborne.Value = false;
            }
            if (NormalizeLungeOnIce != null) {
                NormalizeLungeOnIce.Value = false;
            }
            if (LungesStopAtTargets != null) {
                LungesStopAtTargets.Value = false;
            }
            if (DisableRunningAttacksOnIce != null) {
                DisableRunningAttacksOnIce.Value = false;
            }
            if (RunningAttackAirborneGraceSeconds != null) {
                RunningAttackAirborneGraceSeconds.Value = 0f;
            }
            GlobalAttackRotationMultiplier.Value = 1f;
            // Lock-on settings are reset through a helper using the same false flag as the other
            // group resets.
            ResetLockOnDefaults(false);
            GlobalPvpHitStopDurationMultiplier.Value = 1f;
            GlobalAttackAnimationSpeedMultiplier.Value = 1f;
            GlobalRecoveryAnimationSpeedMultiplier.Value = 1f;
            // The PvE chain chances are set to 0, while the PvP counterparts below get -2. The
            // same -2 value is used for PvpStaggerDecayCooldownSeconds further down, where the PvE
            // counterpart is 0.
            if (HimminAflLightningChainChance != null) {
                HimminAflLightningChainChance.Value = 0f;
            }
            if (DundrLightningChainChancePerPellet != null) {
                DundrLightningChainChancePerPellet.Value = 0f;
            }
            if (PvpHimminAflLightningChainChance != null) {
                PvpHimminAflLightningChainChance.Value = -2f;
            }
            if (PvpDundrLightningChainChancePerPellet != null) {
                PvpDundrLightningChainChancePerPellet.Value = -2f;
            }
            MustEatUniqueFood.Value = true;
            FoodHealthMultiplier.Value = 1f;
            FoodStaminaMultiplier.Value = 1f;
            FoodEitrMultiplier.Value = 1f;
            if (FoodHealingRateMultiplier != null) {
                FoodHealingRateMultiplier.Value = 1f;
            }
            if (PermanentFoodBuffs != null) {
                PermanentFoodBuffs.Value = false;
            }
            if (PermanentMeadBuffs != null) {
                PermanentMeadBuffs.Value = false;
            }
            if (PermanentRestedBuff != null) {
                PermanentRestedBuff.Value = false;
            }
            if (NoConsumption != null) {
                NoConsumption.Value = false;
            }
            // BroadcastConfigChanges is turned off here, among the food and mead settings.
            if (BroadcastConfigChanges != null) {
                BroadcastConfigChanges.Value = false;
            }
            if (MeadStaminaRecoveryBonusMultiplier != null) {
                MeadStaminaRecoveryBonusMultiplier.Value = 1f;
            }
            if (MeadEitrRecoveryBonusMultiplier != null) {
                MeadEitrRecoveryBonusMultiplier.Value = 1f;
            }
            if (MeadHealthRegenBonusMultiplier != null) {
                MeadHealthRegenBonusMultiplier.Value = 1f;
            }
            // Global durability settings are written one by one first.
            // ResetGearDurabilityConfigsToVanilla then resets the per-gear entries.
            if (GlobalUnbreakableGear != null) {
                GlobalUnbreakableGear.Value = false;
            }
            if (GlobalDurabilityConsumptionMultiplier != null) {
                GlobalDurabilityConsumptionMultiplier.Value = 1f;
            }
            if (GlobalBaseDurabilityMultiplier != null) {
                GlobalBaseDurabilityMultiplier.Value = 1f;
            }
            if (GlobalDurabilityMultiplier != null) {
                GlobalDurabilityMultiplier.Value = 1f;
            }
            ResetGearDurabilityConfigsToVanilla();
            HitStopDurationMultiplier.Value = 1f;
            // The hit-stop override is set to -1 seconds while the duration multiplier is set to
            // 1.
            HitStopDurationOverrideSeconds.Value = -1f;
            // Attack movement grounding is set to Always.
            AttackMovementGroundingModeConfig.Value = AttackMovementGroundingMode.Always;
            // UseYamlConfigs is turned off as part of this preset.
            if (UseYamlConfigs != null) {
                UseYamlConfigs.Value = false;
            }
            EnemyStaggerDamageDealtMultiplier.Value = 1f;
            EnemyKnockbackDealtMultiplier.Value = 1f;
            if (EnemyProjectileKnockbackMultiplier != null) {
                EnemyProjectileKnockbackMultiplier.Value = 1f;
            }
            if (EnemyProjectileSpeedMultiplier != null) {
                EnemyProjectileSpeedMultiplier.Value = 1f;
            }
            if (EnemySpeedMultiplier != null) {
                EnemySpeedMultiplier.Value = 1f;
            }
            EnemyAttackAnimationSpeedMultiplier.Value = 1f;
            EnemyMovementAnimationSpeedMultiplier.Value = 1f;
            EnemySizeMultiplier.Value = 1f;
            if (EnemyAttackHitRayRangeMultiplier != null) {
                EnemyAttackHitRayRangeMultiplier.Value = 1f;
            }
            if (EnemyAttackHitRaySizeMultiplier != null) {
                EnemyAttackHitRaySizeMultiplier.Value = 1f;
            }
            if (EnemyAttackHitRayHeightMultiplier != null) {
                EnemyAttackHitRayHeightMultiplier.Value = 1f;
            }
            if (EnemyAttackHitRayOffsetMultiplier != null) {
                EnemyAttackHitRayOffsetMultiplier.Value = 1f;
            }
            // Both enemy rotation factors go to 1, and locking rotation after the hit ray is
            // turned off.
            EnemyBaseRotationFactor.Value = 1f;
            EnemyAttackRotationFactor.Value = 1f;
            if (EnemyLockRotationAfterHitRay != null) {
                EnemyLockRotationAfterHitRay.Value = false;
            }
            EnemyPoiseMultiplier.Value = 1f;
            EnemyStaggerDecaySpeedMultiplier.Value = 1f;
            EnemyStaggerDecayCooldownSeconds.Value = 0f;
            // Negative stamina is disabled with a floor of 0, and the action gate is set to
            // PositiveOnlyLegacy.
            EnableNegativeStamina.Value = false;
            NegativeStaminaFloor.Value = 0f;
            if (NegativeStaminaActionGate != null) {
                NegativeStaminaActionGate.Value = NegativeStaminaActionGateMode.PositiveOnlyLegacy;
            }
            // Base health and carry weight come from named constants. Base stamina is the literal
            // 75, and base eitr and armor are 0.
            PlayerBaseHealth.Value = VanillaPlayerBaseHealth;
            PlayerBaseStamina.Value = 75f;
            StaminaRegenerationDelaySeconds.Value = 1f;
            PlayerBaseEitr.Value = 0f;
            PlayerBaseEitrRegenRate.Value = 1f;
            PlayerBaseArmor.Value = 0f;
            PlayerBaseCarryWeight.Value = VanillaPlayerBaseCarryWeight;
            PlayerJumpForceMultiplier.Value = 1f;
            PlayerRunSpeedMultiplier.Value = 1f;
            PlayerJogSpeedMultiplier.Value = 1f;
            PlayerWalkSpeedMultiplier.Value = 1f;
            PlayerCrouchSpeedMultiplier.Value = 1f;
            if (SprintRotationFactor != null) {
                // Equipping weapons or armor while running is turned off, and every movement-state
                // rotation factor goes to 1.
                SprintRotationFactor.Value = 1f;
            }
            if (EquipUnequipWeaponWhileRunning != null) {
                EquipUnequipWeaponWhileRunning.Value = false;
            }
            if (EquipUnequipArmorWhileRunning != null) {
                EquipUnequipArmorWhileRunning.Value = false;
            }
            if (JogRotationFactor != null) {
                JogRotationFactor.Value = 1f;
            }
            if (WalkRotationFactor != null) {
                WalkRotationFactor.Value = 1f;
            }
            if (AirborneRotationFactor != null) {
                AirborneRotationFactor.Value = 1f;
            }
            if (AirborneMovementMultiplier != null) {
                AirborneMovementMultiplier.Value = 1f;
            }
            if (AirborneNaturalDecelerationRateMultiplier != null) {
                AirborneNaturalDecelerationRateMultiplier.Value = 1f;
            }
            // The airborne horizontal deceleration floor is set to 0, while the other airborne
            // factors go to 1.
            if (AirborneHorizontalDecelerationFloor != null) {
                AirborneHorizontalDecelerationFloor.Value = 0f;
            }
            PlayerSizeMultiplier.Value = 1f;
            PlayerPoiseMultiplier.Value = 1f;
            PlayerStaggerDecaySpeedMultiplier.Value = 1f;
            PlayerStaggerDecayCooldownSeconds.Value = 0f;
            if (PvpStaggerDecayCooldownSeconds != null) {
                PvpStaggerDecayCooldownSeconds.Value = -2f;
            }
            if (NoStaggerBuildUpWhileStaggered != null) {
                NoStaggerBuildUpWhileStaggered.Value = false;
            }
            if (PvpNoStaggerBuildUpWhileStaggered != null) {
                PvpNoStaggerBuildUpWhileStaggered.Value = false;
            }
            JumpStaminaConsumptionRate.Value = 1f;
            RunStaminaConsumptionRate.Value = 1f;
            DrainRunStaminaDuringAttacksAndAirborne.Value = true;
            NoStaminaRegenerationWhileAirborne.Value = false;
            // Swing stamina defaults are applied through a helper that takes no flag. Separate run
            // and jump out-of-combat exemptions are then turned off.
            SetSwingStaminaDefaults();
            NoRunStaminaConsumptionOutOfCombat.Value = false;
            NoJumpStaminaConsumptionOutOfCombat.Value = false;
            RollStaminaConsumptionRate.Value = 1f;
            CrouchStaminaConsumptionRate.Value = 1f;
            RollAnimationSpeed.Value = 1f;
            if (RollDistanceMultiplier != null) {
                RollDistanceMultiplier.Value = 1f;
            }
            if (BlockEmoteCanceling != null) {
                BlockEmoteCanceling.Value = false;
            }
            if (OneActionAtATime != null) {
                OneActionAtATime.Value = false;
            }
            // Attack-cancel of roll recovery is turned off first. Then ApplyRollActionPresetValues
            // and ApplyRollAttackPermissionPresetValues are called with true, where most group
            // reset helpers in this method receive false.
            if (AttackCancelsRollRecovery != null) {
                AttackCancelsRollRecovery.Value = false;
            }
            ApplyRollActionPresetValues(true);
            ApplyRollAttackPermissionPresetValues(true);
            // Reloading or charging ranged weapons while rolling is disabled for the crossbow, the
            // Dundr and the bow.
            if (CrossbowContinueReloadWhileRolling != null) {
                CrossbowContinueReloadWhileRolling.Value = false;
            }
            if (DundrContinueReloadWhileRolling != null) {
                DundrContinueReloadWhileRolling.Value = false;
            }
            if (BowContinueChargingWhileRolling != null) {
                BowContinueChargingWhileRolling.Value = false;
            }
            // This block of helper calls resets the input buffer, PvP parry stagger permissions,
            // block stamina costs, the Dundr PvP stagger duration, flank facing controls and
            // equipment action controls.
            ResetInputBufferSettings();
            ResetPvpParryStaggerPermissions(false);
            ResetBlockStaminaCosts(false);
            ResetDundrPvpStaggerDuration(false);
            ResetFlankFacingControls(false);
            ResetEquipmentActionControls(false);
            if (JumpInvincibilityFrames != null) {
                JumpInvincibilityFrames.Value = false;
            }
            // Jump invincibility is turned off, but its duration is still stored as 0.25 seconds
            // with a stamina cost of 0, so re-enabling it starts from those values.
            if (JumpInvincibilitySeconds != null) {
                JumpInvincibilitySeconds.Value = 0.25f;
            }
            if (JumpInvincibilityStaminaCost != null) {
                JumpInvincibilityStaminaCost.Value = 0f;
            }
            StaminaRecoveryRate.Value = 1f;
            StaminaRegenCurve.Value = StaminaRegenCurveMode.Vanilla;
            ResetMovementModifierOverridesToVanilla();
            PlayerHealingRate.Value = 1f;
            // Fall damage starts at 4 meters and is capped at 100. The per-jump-level gain of 0.04
            // is stored even though level scaling is off, and damage per meter comes from
            // VanillaFallDamagePerMeter.
            FallDamageBaseStartHeight.Value = 4f;
            FallDamageScalesWithJumpLevel.Value = false;
            FallDamageStartHeightGainPerJumpLevel.Value = 0.04f;
            FallDamagePerMeter.Value = VanillaFallDamagePerMeter;
            FallDamageCap.Value = 100f;
            BowDrawSpeedMultiplier.Value = 1f;
            if (BowDrawRotationFactor != null) {
                BowDrawRotationFactor.Value = 1f;
            }
            BowSpreadMultiplier.Value = 1f;
            BowProjectileSpeedMultiplier.Value = 1f;
            BowBaseSpreadMultiplier.Value = 1f;
            CrossbowReloadTimeMultiplier.Value = 1f;
            CrossbowProjectileSpeedMultiplier.Value = 1f;
            if (CrossbowRecoilStrengthMultiplier != null) {
                CrossbowRecoilStrengthMultiplier.Value = 1f;
            }
            // SetBaseAttackStaminaCosts and ResetBaseStaminaRates receive false, matching the
            // other group resets.
            SetBaseAttackStaminaCosts(false);
            ResetBaseStaminaRates(false);
            if (FallenWarriorsFollowPvpRules != null) {
                FallenWarriorsFollowPvpRules.Value = false;
            }
            // Sparring partner settings are reset by a helper that takes no flag.
            ResetSparringPartnerSettings();
            if (GrapplingHookReloadSpeedMultiplier != null) {
                GrapplingHookReloadSpeedMultiplier.Value = 1f;
            }
            if (GrapplingHookProjectileSpeedMultiplier != null) {
                GrapplingHookProjectileSpeedMultiplier.Value = 1f;
            }
            if (GrapplingHookRangeMultiplier != null) {
                GrapplingHookRangeMultiplier.Value = 1f;
            }
            if (GrapplingHookFlySpeedMultiplier != null) {
                GrapplingHookFlySpeedMultiplier.Value = 1f;
            }
            if (GrapplingHookDurabilityBurnRateMultiplier != null) {
                GrapplingHookDurabilityBurnRateMultiplier.Value = 1f;
            }
            if (GrapplingHookBlockForceMultiplier != null) {
                GrapplingHookBlockForceMultiplier.Value = 1f;
            }
            if (GrapplingHookBlockArmorMultiplier != null) {
                GrapplingHookBlockArmorMultiplier.Value = 1f;
            }
            if (GrapplingHookParryAdrenalineMultiplier != null) {
                GrapplingHookParryAdrenalineMultiplier.Value = 1f;
            }
            if (GrapplingHookParryWindowTimeMultiplier != null) {
                GrapplingHookParryWindowTimeMultiplier.Value = 1f;
            }
            if (GrapplingHookParryBonusMultiplier != null) {
                GrapplingHookParryBonusMultiplier.Value = 1f;
            }
            if (GrapplingHookSneakDamageMultiplier != null) {
                GrapplingHookSneakDamageMultiplier.Value = 1f;
            }
            if (GrapplingHookKnockbackMultiplier != null) {
                GrapplingHookKnockbackMultiplier.Value = 1f;
            }
            // Spear projectile speed is written unguarded, while the loyalty mode and the
            // throwable settings after it are null-checked.
            SpearProjectileSpeedMultiplier.Value = 1f;
            if (SpearLoyaltyMode != null) {
                SpearLoyaltyMode.Value = false;
            }
            if (ThrowableStaminaConsumptionRate != null) {
                ThrowableStaminaConsumptionRate.Value = 1f;
            }
            if (ThrowableDamageMultiplier != null) {
                ThrowableDamageMultiplier.Value = 1f;
            }
            if (ThrowableProjectileSpeedMultiplier != null) {
                ThrowableProjectileSpeedMultiplier.Value = 1f;
            }
            if (ThrowableThrowAnimationSpeedMultiplier != null) {
                ThrowableThrowAnimationSpeedMultiplier.Value = 1f;
            }
            // Both alternate movesets are turned off and the sledge slam radius multiplier goes to
            // 1. Categories flagged by IsAlternateMovesetCategory are also skipped by the category
            // loops below.
            if (SledgeUseAlternateMoveset != null) {
                SledgeUseAlternateMoveset.Value = false;
            }
            if (SpearUseAlternateMoveset != null) {
                SpearUseAlternateMoveset.Value = false;
            }
            if (SledgeSlamAoeRadiusMultiplier != null) {
                SledgeSlamAoeRadiusMultiplier.Value = 1f;
            }
            // Every running, jump and roll attack config in the three dictionaries is disabled and
            // marked parryable in PvP. The loops only assign into existing config objects, so they
            // never add or remove dictionary entries while enumerating. An empty dictionary leaves
            // its loop with no effect.
            foreach (RunningAttackConfig runningConfig in RunningAttackConfigs.Values) {
                runningConfig.Enabled.Value = false;
                runningConfig.PvpCanBeParried.Value = true;
            }
            foreach (JumpAttackConfig jumpConfig in JumpAttackConfigs.Values) {
                jumpConfig.Enabled.Value = false;
                jumpConfig.PvpCanBeParried.Value = true;
            }
            foreach (RollAttackConfig rollConfig in RollAttackConfigs.Values) {
                rollConfig.Enabled.Value = false;
                rollConfig.PvpCanBeParried.Value = true;
            }
            // After the jump loop, the one-handed axe jump config, when present, gets its PvP
            // stagger duration from GooLevel3JumpPvpStaggerDuration. If that key is missing,
            // TryGetValue returns false and the write is skipped without error.
            JumpAttackConfig oneHandedAxeJumpConfig;
            if (JumpAttackConfigs.TryGetValue(WeaponCategory.OneHandedAxe, out oneHandedAxeJumpConfig)) {
                oneHandedAxeJumpConfig.PvpStaggerDurationSeconds.Value = GooLevel3JumpPvpStaggerDuration;
            }
            if (HarpoonRopeStrengthMultiplier != null) {
                HarpoonRopeStrengthMultiplier.Value = 1f;
            }
            CrossbowBaseSpreadMultiplier.Value = 1f;
            // Ranged spread penalties are reset with the false flag, after the crossbow base
            // spread is set to 1.
            ResetRangedSpreadPenalties(false);
            StaffLightningReloadSpeedMultiplier.Value = 1f;
            // Lightning staff recoil is null-checked, while its reload and projectile count
            // multipliers and the green roots vine settings are written directly.
            if (StaffLightningRecoilStrengthMultiplier != null) {
                StaffLightningRecoilStrengthMultiplier.Value = 1f;
            }
            StaffLightningProjectileCountMultiplier.Value = 1f;
            StaffGreenRootsVineDamageMultiplier.Value = 1f;
            StaffGreenRootsVineSizeMultiplier.Value = 1f;
            StaffGreenRootsVineAttackSpeedMultiplier.Value = 1f;
            // Each category not flagged as an alternate moveset is reset in order: the category
            // itself first, then its four stealth and hitbox values (all 1), then its backstab,
            // chop and pickaxe multipliers. Alternate-moveset categories keep their current values
            // in this loop.
            foreach (KeyValuePair<WeaponCategory, CategoryConfig> pair in CategoryConfigs) {
                if (IsAlternateMovesetCategory(pair.Key)) {
                    continue;
                }
                SetCategoryToVanilla(pair.Value);
                SetVanillaStealthAndHitboxPreset(pair.Key, 1f, 1f, 1f, 1f);
                RoleSettings<float> backstabConfig;
                // The backstab multiplier is written only for categories that have a
                // BackstabDamageMultipliers entry. The same derived value is passed twice, so both
                // values of the role pair end up equal.
                if (BackstabDamageMultipliers.TryGetValue(pair.Key, out backstabConfig)) {
                    float backstabDamageMultiplier = DefaultVanillaBackstabLocalMultiplier(pair.Key);
                    SetVanillaAttackRoleValues(pair.Key, backstabConfig, backstabDamageMultiplier, backstabDamageMultiplier);
                }
                // Chop and pickaxe multipliers are looked up per category by helpers, then stored
                // the same way as backstab, with one value for both roles. For example, a category
                // whose chop default is 1 ends up with both chop roles at 1.
                float chopDamageMultiplier = DefaultChopDamageMultiplier(pair.Key);
                SetVanillaAttackRoleValues(pair.Key, pair.Value.ChopDamageMultiplier, chopDamageMultiplier, chopDamageMultiplier);
                float pickaxeDamageMultiplier = VanillaPickaxeDamageMultiplier(pair.Key);
                SetVanillaAttackRoleValues(pair.Key, pair.Value.PickaxeDamageMultiplier, pickaxeDamageMultiplier, pickaxeDamageMultiplier);
            }
            // This loop has no alternate-moveset check, so every category, including those skipped
            // above, has PvpCanBeParried set to true for both values of its pair.
            foreach (CategoryConfig categoryConfig in CategoryConfigs.Values) {
                categoryConfig.PvpCanBeParried.SetAll(true, true);
            }
            // Native attack rotation defaults are applied after both category loops have finished.
            SetVanillaZeroNativeAttackRotationDefaults();
            // Block and parry extras are reset only for categories not flagged as an alternate
            // moveset. The skipped ones keep their current parry, blocking-speed and
            // running-while-blocking settings.
            foreach (KeyValuePair<WeaponCategory, WeaponBlockExtraConfig> entry in WeaponBlockExtras) {
                if (IsAlternateMovesetCategory(entry.Key)) {
                    continue;
                }
                WeaponBlockExtraConfig config = entry.Value;
                config.CanParry.Value = true;
                config.ParryBonusMultiplier.Value = 1f;
                config.ParryWindowTimeMultiplier.Value = 1f;
                config.PvpParryBonusMultiplier.Value = 1f;
                config.PvpBlockForceMultiplier.Value = 1f;
                config.PvpBlockBreakThresholdMultiplier.Value = 1f;
                config.SoulsLikeBlockBreak.Value = false;
                config.SoulsLikeBlockStaminaMode.Value = false;
                // The souls-like stamina base rate is stored as 0.7 while the souls-like stamina
                // mode itself is turned off.
                config.SoulsLikeBlockStaminaBaseRate.Value = 0.7f;
                config.KnockbackTakenWhileBlockingMultiplier.Value = 1f;
                config.BlockingMovementSpeedMultiplier.Value = 1f;
                config.EnableRunningWhileBlocking.Value = false;
                config.RunningWhileBlockingMovementSpeedMultiplier.Value = 1f;
            }
            // The buckler, medium and tower shield block configs are each reset by the same
            // helper.
            ResetShieldTypeBlockConfig(ShieldBucklerBlockConfig);
            ResetShieldTypeBlockConfig(ShieldMediumBlockConfig);
            ResetShieldTypeBlockConfig(ShieldTowerBlockConfig);
            // This runs after the category loop's backstab writes, so for any entry both touch,
            // the value written here is the one that remains.
            ResetBackstabDamageMultipliersToVanilla();
            SetStaffConfigsToVanilla();
            // Staff configs are set to their baseline values first. The dual-wield compatibility
            // preset is then applied with false.
            ApplySmoothbrainDualWieldCompatibilityPreset(false);
            // The balanced-start rows are staged last, once every other value in this preset has
            // been written.
            StageBalancedStartRowsBesideModeRows();
        }
    }
}
