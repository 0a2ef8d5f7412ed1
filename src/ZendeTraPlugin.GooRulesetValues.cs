/*
 * Writes one complete preset into the plugin's static configuration entries. It starts from the
 * vanilla preset and a set of reset helpers, then overwrites global combat, stamina, food, enemy
 * and movement entries. After that it fills per-category tables, using loops over all
 * CategoryConfigs or over a fixed twelve-category list, and tunes running and jump attacks per
 * weapon. Individual categories are then tuned one by one. Order matters throughout: a later write
 * to an entry replaces an earlier one, so each block below wins over anything the helpers called
 * before it wrote to the same entry.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ZendeTra;

public sealed partial class ZendeTraPlugin
{
    /// <summary>
    /// Takes no input and returns nothing; its whole effect is the values left in the shared static
    /// config entries. Entries guarded with a null check are assigned only when bound. Unguarded
    /// entries such as PlayerBaseStamina or EnableCounterDamage must already be bound, because a
    /// null one throws NullReferenceException and leaves the preset half applied.
    /// </summary>
    private static void SetToGooRulesetValues()
    {
        // Runs before every other write, so any vanilla value it sets that this method also sets
        // ends up replaced by the value written further down.
        ApplyVanillaPresetValues();
        // The reset helpers in this method take true here and at the other Reset calls below, so
        // each one runs with the same flag for this preset.
        ResetSpecialAttackGlobals(true);

        ResetWeaponEffectConditions(true);

        // The value comes from DefaultNoReimmobilizeWhileImmobilized rather than a literal, so
        // changing that helper changes what this preset writes.
        if (NoReimmobilizeWhileImmobilized is not null)
        {
            NoReimmobilizeWhileImmobilized.Value = DefaultNoReimmobilizeWhileImmobilized();
        }

        // These three row resets run before UseYamlConfigs and the feature toggles are set; the
        // toggles below are written after them.
        ResetAttackEffectChanceRows(true);
        ResetDualWieldEffectRows(true);
        ResetStatusMeterRows(true);
        if (UseYamlConfigs is not null) UseYamlConfigs.Value = true;
        SetFeatureWeaponToggles(true);
        ApplyGooHitRayFeatureToggles();
        ApplyCanonicalAnimationFeatureToggles();

        // The crossbow and lightning staff recoil multipliers get different literals here, 1 and
        // 0, instead of sharing a value.
        if (CrossbowRecoilStrengthMultiplier is not null) CrossbowRecoilStrengthMultiplier.Value = 1f;
        if (StaffLightningRecoilStrengthMultiplier is not null) StaffLightningRecoilStrengthMultiplier.Value = 0f;

        if (BowDrawRotationFactor is not null) BowDrawRotationFactor.Value = MaxBlockBreakThresholdMultiplier;
        if (RollDistanceMultiplier is not null) RollDistanceMultiplier.Value = 1f;
        if (BlockEmoteCanceling is not null) BlockEmoteCanceling.Value = true;
        // The action gating defaults come from helpers, and the two roll preset calls below take
        // false, unlike the reset helpers above, which take true.
        if (OneActionAtATime is not null) OneActionAtATime.Value = DefaultOneActionAtATime();
        if (AttackCancelsRollRecovery is not null) AttackCancelsRollRecovery.Value = DefaultAttackCancelsRollRecovery();
        ApplyRollActionPresetValues(false);
        ApplyRollAttackPermissionPresetValues(false);
        // One helper serves both weapons: false yields the crossbow value and true yields the
        // Dundr value, so the two entries can differ while sharing one source.
        if (CrossbowContinueReloadWhileRolling is not null) CrossbowContinueReloadWhileRolling.Value = DefaultContinueReloadWhileRolling(false);
        if (DundrContinueReloadWhileRolling is not null) DundrContinueReloadWhileRolling.Value = DefaultContinueReloadWhileRolling(true);
        if (BowContinueChargingWhileRolling is not null) BowContinueChargingWhileRolling.Value = DefaultContinueChargingWhileRolling();

        // All three jump invincibility settings, counted in frames, in seconds and as a stamina
        // cost, are taken from their default helpers, not from literals.
        if (JumpInvincibilityFrames is not null) JumpInvincibilityFrames.Value = DefaultJumpInvincibilityFrames();
        if (JumpInvincibilitySeconds is not null) JumpInvincibilitySeconds.Value = DefaultJumpInvincibilitySeconds();
        if (JumpInvincibilityStaminaCost is not null) JumpInvincibilityStaminaCost.Value = DefaultJumpInvincibilityStaminaCost();

        // The localization helper takes false for the PvE entry and true for the PvP entry, so PvE
        // and PvP can get different values from one source.
        if (LocalizeDodgeAndParryCalculationPve is not null) LocalizeDodgeAndParryCalculationPve.Value = DefaultLocalizeDodgeAndParryCalculation(false);
        if (LocalizeDodgeAndParryCalculationPvp is not null) LocalizeDodgeAndParryCalculationPvp.Value = DefaultLocalizeDodgeAndParryCalculation(true);
        if (LocalizationPingCap is not null) LocalizationPingCap.Value = DefaultLocalizationPingCap();
        if (LagCompensation is not null) LagCompensation.Value = DefaultLagCompensation();

        ResetRangedSpreadPenalties(true);

        // The dual-wield scaling and overwrite flags and the base stamina are unguarded and must
        // be bound before this method runs.
        UseGcoDualWieldSkillScaling.Value = true;
        UseGcoDualWieldConfigOverwrite.Value = true;

        PlayerBaseStamina.Value = 50f;



        EnableCounterDamage.Value = true;
        OnlyPlayersCanDealCounterDamage.Value = true;
        // Hyper armor mitigation uses the RawHitData mode, and damage from an unknown attacker is
        // also mitigated during hyper armor.
        HyperArmorMitigationMode.Value = HyperArmorDamageMitigationMode.RawHitData;
        MitigateUnknownAttackerDamageDuringHyperArmor.Value = true;
        EnablePvpDamageModifiers.Value = true;
        // Max damage is off in general but on in PvP, so PvP hits use the separate
        // AlwaysDoMaxDamageInPvp entry.
        AlwaysDoMaxDamage.Value = false;
        AlwaysDoMaxDamageInPvp.Value = true;
        GlobalAdrenalineRate.Value = 1f;
        GlobalHitStopEnabled.Value = true;
        // Player knockback is halved in general, while the PvP knockback multiplier stays at 1.
        GlobalPlayerKnockbackMultiplier.Value = 0.5f;
        GlobalPvpKnockbackMultiplier.Value = 1f;
        // The PvE and PvP damage curves are written with the same base raw damage (100), exponent
        // (0.5) and minimum multiplier (0). They differ only in the maximum multiplier: 1 for PvE
        // and 2 for PvP.
        if (UseDamageCurveInPve is not null) UseDamageCurveInPve.Value = true;
        if (PveAlternateDamageCurveBaseRawDamage is not null) PveAlternateDamageCurveBaseRawDamage.Value = 100f;
        if (PveAlternateDamageCurveExponent is not null) PveAlternateDamageCurveExponent.Value = 0.5f;
        if (PveAlternateDamageCurveMinimumMultiplier is not null) PveAlternateDamageCurveMinimumMultiplier.Value = 0f;
        if (PveAlternateDamageCurveMaximumMultiplier is not null) PveAlternateDamageCurveMaximumMultiplier.Value = 1f;
        if (UseDamageCurveInPvp is not null) UseDamageCurveInPvp.Value = true;
        if (PvpAlternateDamageCurveBaseRawDamage is not null) PvpAlternateDamageCurveBaseRawDamage.Value = 100f;
        if (PvpAlternateDamageCurveExponent is not null) PvpAlternateDamageCurveExponent.Value = 0.5f;
        if (PvpAlternateDamageCurveMinimumMultiplier is not null) PvpAlternateDamageCurveMinimumMultiplier.Value = 0f;
        if (PvpAlternateDamageCurveMaximumMultiplier is not null) PvpAlternateDamageCurveMaximumMultiplier.Value = 2f;
        GlobalKnockbackTakenWhileBlockingMultiplier.Value = 1f;
        if (GlobalSoulsLikeBlockStaminaBaseRateMultiplier is not null) GlobalSoulsLikeBlockStaminaBaseRateMultiplier.Value = 1f;
        // Blocked-hit damage entries are reset through a vanilla helper in the middle of the
        // preset values. Only lines after this call can override what it writes.
        ResetBlockedHitDamageTakenConfigsToVanilla();
        // All five player hit ray multipliers are set to 1. Their enemy counterparts are set to 1
        // separately further down.
        GlobalHitRayRangeMultiplier.Value = 1f;
        GlobalHitRayThicknessMultiplier.Value = 1f;
        GlobalHitRayStartHeightMultiplier.Value = 1f;
        GlobalHitRayOffsetMultiplier.Value = 1f;
        GlobalHitRayAngleMultiplier.Value = 1f;
        // The close range hit ray takes its value from DefaultCloseRangeHitRay, while the
        // alternate environment hit ray is switched on directly.
        if (AlternateEnvironmentHitRay is not null)
            AlternateEnvironmentHitRay.Value = true;
        if (CloseRangeHitRay is not null)
            CloseRangeHitRay.Value = DefaultCloseRangeHitRay();
        GlobalAttackStartNoiseMultiplier.Value = 1f;
        GlobalAttackHitNoiseMultiplier.Value = 1f;
        // Landing alerts use the Suspicious mode. The radius helper takes false for straight
        // projectiles and true for explosive ones.
        if (ProjectileLandingAlertModeConfig is not null) ProjectileLandingAlertModeConfig.Value = ProjectileLandingAlertMode.Suspicious;
        if (StraightProjectileAlertRadiusMeters is not null) StraightProjectileAlertRadiusMeters.Value = DefaultProjectileLandingAlertRadiusMeters(false);
        if (ExplosiveProjectileAlertRadiusMeters is not null) ExplosiveProjectileAlertRadiusMeters.Value = DefaultProjectileLandingAlertRadiusMeters(true);
        // Sneak damage starts from a global multiplier of 2, scales with sneak level from a base
        // of 1, and grants sneak XP on a successful sneak attack from a base amount of 1. That XP
        // scales with the damage multiplier, and ranged sneak attacks get a 0.5 XP multiplier.
        if (GlobalSneakDamageMultiplier is not null) GlobalSneakDamageMultiplier.Value = 2f;
        if (SneakDamageScalesWithSneakLevel is not null) SneakDamageScalesWithSneakLevel.Value = true;
        if (SneakDamageScaleBaseMultiplier is not null) SneakDamageScaleBaseMultiplier.Value = 1f;
        if (SneakDamageMultiplierPerSneakLevel is not null) SneakDamageMultiplierPerSneakLevel.Value = CloseRangeMinimumRadius;
        if (SneakXpOnSuccessfulSneakAttack is not null) SneakXpOnSuccessfulSneakAttack.Value = true;
        if (SneakXpOnSuccessfulSneakAttackBaseAmount is not null) SneakXpOnSuccessfulSneakAttackBaseAmount.Value = 1f;
        if (SneakXpScalesWithSneakDamageMultiplier is not null) SneakXpScalesWithSneakDamageMultiplier.Value = true;
        if (SneakXpRangedAttackMultiplier is not null) SneakXpRangedAttackMultiplier.Value = .5f;
        // The global attack movement and lunge distance multipliers are all set to 1. The
        // per-category lunge and movement tables are filled later in their own loops.
        GlobalAttackMovementMultiplier.Value = 1f;
        GlobalLungeDistanceMultiplier.Value = 1f;
        GlobalRunningAttackLungeDistanceMultiplier.Value = 1f;
        GlobalJumpAttackLungeDistanceMultiplier.Value = 1f;
        // The gliding, airborne, ice and target-stop lunge rules are all switched on, and running
        // attacks on ice are disabled.
        if (DisableLungeMultipliersWhileGliding is not null) DisableLungeMultipliersWhileGliding.Value = true;
        if (NormalizeLungeWhileAirborne is not null) NormalizeLungeWhileAirborne.Value = true;
        if (NormalizeLungeOnIce is not null) NormalizeLungeOnIce.Value = true;
        if (LungesStopAtTargets is not null) LungesStopAtTargets.Value = true;
        if (DisableRunningAttacksOnIce is not null) DisableRunningAttacksOnIce.Value = true;
        // Gives running attacks a grace period of 0.3 seconds after leaving the ground.
        if (RunningAttackAirborneGraceSeconds is not null) RunningAttackAirborneGraceSeconds.Value = 0.3f;
        // The global attack rotation multiplier is set to 4, unlike the neighbouring global
        // multipliers, which are set to 1.
        GlobalAttackRotationMultiplier.Value = 4f;
        // The lock-on reset runs here, between the rotation multiplier and the PvP hit stop
        // multiplier, and takes true like the other reset helpers.
        ResetLockOnDefaults(true);
        GlobalPvpHitStopDurationMultiplier.Value = 1f;
        GlobalAttackAnimationSpeedMultiplier.Value = 1f;
        GlobalRecoveryAnimationSpeedMultiplier.Value = 1f;

        // The PvE and PvP lightning chain chances are separate entries. The PvP pair is written
        // with its own values rather than copied from the PvE pair.
        if (HimminAflLightningChainChance is not null) HimminAflLightningChainChance.Value = 0.25f;
        if (DundrLightningChainChancePerPellet is not null) DundrLightningChainChancePerPellet.Value = 0.02f;
        if (PvpHimminAflLightningChainChance is not null) PvpHimminAflLightningChainChance.Value = -2f;
        if (PvpDundrLightningChainChancePerPellet is not null) PvpDundrLightningChainChancePerPellet.Value = -2f;

        if (ClearStaggerMeterWhenStaggered is not null)
            ClearStaggerMeterWhenStaggered.Value = true;
        // The enemy stagger meter entry is unguarded, while the general one is guarded, so only
        // the enemy entry must be bound.
        ClearEnemyStaggerMeterWhenStaggered.Value = true;

        if (MobMaintainDirectionWhenStaggered is not null)
            MobMaintainDirectionWhenStaggered.Value = true;
        if (PlayerMaintainDirectionWhenStaggered is not null)
            PlayerMaintainDirectionWhenStaggered.Value = true;
        // The PvP stagger facing entry comes from DefaultStaggerFacingProtection(true), while the
        // mob and player entries are switched on directly.
        if (PvpPlayerMaintainDirectionWhenStaggered is not null)
            PvpPlayerMaintainDirectionWhenStaggered.Value = DefaultStaggerFacingProtection(true);

        // Unique food is required, and the food health, stamina, eitr and healing multipliers stay
        // at 1. Permanent food, mead and rested buffs and no-consumption are all turned off.
        MustEatUniqueFood.Value = true;
        FoodHealthMultiplier.Value = 1f;
        FoodStaminaMultiplier.Value = 1f;
        FoodEitrMultiplier.Value = 1f;
        if (FoodHealingRateMultiplier is not null) FoodHealingRateMultiplier.Value = 1f;
        if (PermanentFoodBuffs is not null) PermanentFoodBuffs.Value = false;
        if (PermanentMeadBuffs is not null) PermanentMeadBuffs.Value = false;
        if (PermanentRestedBuff is not null) PermanentRestedBuff.Value = false;
        if (NoConsumption is not null) NoConsumption.Value = false;
        // Config change broadcasting is switched off as part of this preset.
        if (BroadcastConfigChanges is not null) BroadcastConfigChanges.Value = false;
        // Of the four parry stagger permissions, only PvP ranged attacks can be staggered with a
        // parry; the PvE ranged case and both AoE cases are off.
        if (CanStaggerRangedAttacksWithParryPve is not null) CanStaggerRangedAttacksWithParryPve.Value = false;
        if (CanStaggerRangedAttacksWithParryPvp is not null) CanStaggerRangedAttacksWithParryPvp.Value = true;
        if (CanStaggerAoeAttacksWithParryPve is not null) CanStaggerAoeAttacksWithParryPve.Value = false;
        if (CanStaggerAoeAttacksWithParryPvp is not null) CanStaggerAoeAttacksWithParryPvp.Value = false;
        // Parry windows go back to vanilla values, while the stagger permissions above keep their
        // preset values.
        ResetParryWindowMultipliersToVanilla();

        // The general building damage multipliers are set to 1 before
        // ResetBuildingDamageMultipliersToGoo runs. If that helper writes these same entries, its
        // values are the ones that stay.
        if (PlayerDamageToBuildingsMultiplier != null) PlayerDamageToBuildingsMultiplier.Value = 1f;
        if (EnemyDamageToBuildingsMultiplier != null) EnemyDamageToBuildingsMultiplier.Value = 1f;
        ResetBuildingDamageMultipliersToGoo();
        ResetStaggeredEnemyDamageMultipliersToGoo();
        ResetBackstabDamageMultipliersToGoo();
        ResetFlankingDamageMultipliersToGoo();
        ResetEffectiveBlockAngleMultipliersToGoo();

        // All three mead recovery bonus multipliers are reset to 1.
        if (MeadStaminaRecoveryBonusMultiplier is not null) MeadStaminaRecoveryBonusMultiplier.Value = 1f;
        if (MeadEitrRecoveryBonusMultiplier is not null) MeadEitrRecoveryBonusMultiplier.Value = 1f;
        if (MeadHealthRegenBonusMultiplier is not null) MeadHealthRegenBonusMultiplier.Value = 1f;

        // Durability is reset at two levels: the four global entries first, then the per-gear
        // entries through ResetGearDurabilityConfigsToVanilla.
        if (GlobalUnbreakableGear is not null) GlobalUnbreakableGear.Value = false;
        if (GlobalDurabilityConsumptionMultiplier is not null) GlobalDurabilityConsumptionMultiplier.Value = 1f;
        if (GlobalBaseDurabilityMultiplier is not null) GlobalBaseDurabilityMultiplier.Value = 1f;
        if (GlobalDurabilityMultiplier is not null) GlobalDurabilityMultiplier.Value = 1f;
        ResetGearDurabilityConfigsToVanilla();


        // Visits every category in CategoryConfigs, so each one's PvP block armor multiplier comes
        // from DefaultGooPvpBlockArmorMultiplier keyed by that category.
        foreach (KeyValuePair<WeaponCategory, CategoryConfig> pair in CategoryConfigs)
            pair.Value.PvpBlockArmorMultiplier.Value = DefaultGooPvpBlockArmorMultiplier(pair.Key);

        SetGooBlockForceDefaults();

        // Both shield configs are guarded and get a parry bonus multiplier of 1 when present.
        if (ShieldBucklerBlockConfig is not null)
            ShieldBucklerBlockConfig.ParryBonusMultiplier.Value = 1f;

        if (ShieldMediumBlockConfig is not null)
            ShieldMediumBlockConfig.ParryBonusMultiplier.Value = 1f;
        if (GlobalBlockingMovementSpeedMultiplier is not null)
            GlobalBlockingMovementSpeedMultiplier.Value = 1f;

        SetGooPvpBlockBreakDefaults();

        // Iterates only the values of WeaponBlockExtras, so an empty collection writes nothing.
        // Every entry gets the same four values, and the staff loop below writes those same four
        // values to each staff block config.
        foreach (WeaponBlockExtraConfig block in WeaponBlockExtras.Values)
        {
            block.SoulsLikeBlockBreak.Value = false;
            block.SoulsLikeBlockStaminaMode.Value = false;
            block.SoulsLikeBlockStaminaBaseRate.Value = 0.7f;
            block.KnockbackTakenWhileBlockingMultiplier.Value = 1f;
        }

        SetGooRunningWhileBlockingDefaults();

        // Runs after SetGooRunningWhileBlockingDefaults, so for any of these four staff entries
        // that helper also sets, the values written in this loop are the ones that stay.
        foreach (StaffBlockConfig staff in StaffBlockConfigs.Values)
        {
            staff.SoulsLikeBlockBreak.Value = false;
            staff.SoulsLikeBlockStaminaMode.Value = false;
            staff.SoulsLikeBlockStaminaBaseRate.Value = 0.7f;
            staff.KnockbackTakenWhileBlockingMultiplier.Value = 1f;
        }

        HitStopDurationMultiplier.Value = 1f;
        HitStopDurationOverrideSeconds.Value = -1f;

        // Attack movement is grounded only, and enemy stagger damage is left at 1.
        AttackMovementGroundingModeConfig.Value = AttackMovementGroundingMode.GroundOnly;
        EnemyStaggerDamageDealtMultiplier.Value = 1f;
        // Enemy knockback dealt is set to 0.7, while the enemy projectile knockback, projectile
        // speed and speed multipliers stay at 1.
        if (EnemyKnockbackDealtMultiplier is not null) EnemyKnockbackDealtMultiplier.Value = 0.7f;
        if (EnemyProjectileKnockbackMultiplier is not null) EnemyProjectileKnockbackMultiplier.Value = 1f;
        if (EnemyProjectileSpeedMultiplier is not null) EnemyProjectileSpeedMultiplier.Value = 1f;
        if (EnemySpeedMultiplier is not null) EnemySpeedMultiplier.Value = 1f;
        EnemyAttackAnimationSpeedMultiplier.Value = 1f;
        EnemyMovementAnimationSpeedMultiplier.Value = 1f;
        EnemySizeMultiplier.Value = 1f;
        // The enemy hit ray range, size, height and offset multipliers are all set to 1, and
        // rotation locks after the hit ray.
        if (EnemyAttackHitRayRangeMultiplier is not null) EnemyAttackHitRayRangeMultiplier.Value = 1f;
        if (EnemyAttackHitRaySizeMultiplier is not null) EnemyAttackHitRaySizeMultiplier.Value = 1f;
        if (EnemyAttackHitRayHeightMultiplier is not null) EnemyAttackHitRayHeightMultiplier.Value = 1f;
        if (EnemyAttackHitRayOffsetMultiplier is not null) EnemyAttackHitRayOffsetMultiplier.Value = 1f;
        EnemyBaseRotationFactor.Value = 1f;
        EnemyAttackRotationFactor.Value = 1f;
        if (EnemyLockRotationAfterHitRay is not null) EnemyLockRotationAfterHitRay.Value = true;
        EnemyPoiseMultiplier.Value = 1f;
        EnemyStaggerDecaySpeedMultiplier.Value = 1f;
        // Enemies and players take their stagger decay cooldown from the same helper,
        // DefaultStaggerDecayCooldownSeconds. PvP has its own helper, so all three can differ only
        // through those two helpers.
        EnemyStaggerDecayCooldownSeconds.Value = DefaultStaggerDecayCooldownSeconds();
        // The sprint rotation factor is set to 2, while the jog, walk and airborne factors stay at
        // 1. Weapons can be equipped while running, but armor cannot.
        if (SprintRotationFactor is not null)
            SprintRotationFactor.Value = 2f;
        if (EquipUnequipWeaponWhileRunning is not null)
            EquipUnequipWeaponWhileRunning.Value = true;
        if (EquipUnequipArmorWhileRunning is not null)
            EquipUnequipArmorWhileRunning.Value = false;
        if (JogRotationFactor is not null)
            JogRotationFactor.Value = 1f;
        if (WalkRotationFactor is not null)
            WalkRotationFactor.Value = 1f;
        if (AirborneRotationFactor is not null)
            AirborneRotationFactor.Value = 1f;
        if (AirborneMovementMultiplier is not null)
            AirborneMovementMultiplier.Value = 1f;
        if (AirborneNaturalDecelerationRateMultiplier is not null)
            AirborneNaturalDecelerationRateMultiplier.Value = 1f;
        // The airborne horizontal deceleration floor is set to 0, while the other airborne
        // multipliers are set to 1.
        if (AirborneHorizontalDecelerationFloor is not null)
            AirborneHorizontalDecelerationFloor.Value = 0f;

        PlayerSizeMultiplier.Value = 1f;
        PlayerPoiseMultiplier.Value = 1f;
        PlayerStaggerDecaySpeedMultiplier.Value = 1f;
        PlayerStaggerDecayCooldownSeconds.Value = DefaultStaggerDecayCooldownSeconds();
        if (PvpStaggerDecayCooldownSeconds is not null)
            PvpStaggerDecayCooldownSeconds.Value = DefaultPvpStaggerDecayCooldownSeconds();
        // The general and PvP no-build-up entries both call the helper with true, so they receive
        // the same value.
        if (NoStaggerBuildUpWhileStaggered is not null)
            NoStaggerBuildUpWhileStaggered.Value = DefaultNoStaggerBuildUpWhileStaggered(true);
        if (PvpNoStaggerBuildUpWhileStaggered is not null)
            PvpNoStaggerBuildUpWhileStaggered.Value = DefaultNoStaggerBuildUpWhileStaggered(true);

        // Negative stamina is enabled with a floor of -50, the negative of the base stamina of 50
        // set earlier. Under the RequireCostWithinFloor gate the check is tied to that floor.
        EnableNegativeStamina.Value = true;
        NegativeStaminaFloor.Value = -50f;
        if (NegativeStaminaActionGate is not null)
            NegativeStaminaActionGate.Value = NegativeStaminaActionGateMode.RequireCostWithinFloor;
        // Running stamina does not drain during attacks or while airborne, and stamina does not
        // regenerate while airborne.
        DrainRunStaminaDuringAttacksAndAirborne.Value = false;
        NoStaminaRegenerationWhileAirborne.Value = true;

        // Base eitr is 0, and carry weight is copied from VanillaPlayerBaseCarryWeight rather than
        // given as a literal.
        PlayerBaseEitr.Value = 0f;
        PlayerBaseEitrRegenRate.Value = 1f;
        PlayerBaseCarryWeight.Value = VanillaPlayerBaseCarryWeight;
        JumpStaminaConsumptionRate.Value = 1f;
        // Crouching is set to consume no stamina, while the jump stamina rate stays at 1.
        CrouchStaminaConsumptionRate.Value = 0f;

        StaminaRecoveryRate.Value = GcoEnabledParryBaseBonus;
        PlayerHealingRate.Value = 1f;
        // Regeneration uses the vanilla curve. The movement modifier overrides are applied
        // immediately afterwards.
        StaminaRegenCurve.Value = StaminaRegenCurveMode.Vanilla;
        SetGooMovementModifierOverrides();

        // Fall damage starts at 4, and the start height gains 0.04 per jump level because scaling
        // with jump level is switched on.
        FallDamageBaseStartHeight.Value = 4f;
        FallDamageScalesWithJumpLevel.Value = true;
        FallDamageStartHeightGainPerJumpLevel.Value = 0.04f;

        // A fixed list of twelve categories; the same list appears again in the two loops below.
        // Sledge, SledgeAlt, Pickaxe, Bow and Crossbow are not in it, and the first three get
        // rotation presets separately.
        foreach (WeaponCategory category in new[]
        {
            WeaponCategory.TwoHandedSword,
            WeaponCategory.TwoHandedAxe,
            WeaponCategory.DualAxes,
            WeaponCategory.Atgeir,
            WeaponCategory.OneHandedSword,
            WeaponCategory.OneHandedAxe,
            WeaponCategory.Club,
            WeaponCategory.Knife,
            WeaponCategory.DualKnives,
            WeaponCategory.Spear,
            WeaponCategory.Unarmed,
            WeaponCategory.Other
        })
        {
            float primaryRotation = DefaultGooPrimaryAttackRotationFactor(category);
            // The primary and secondary rotation factors come from separate Goo helpers for each
            // category, and both trailing flags are true.
            SetRotationPreset(GetConfig(category), primaryRotation, DefaultGooSecondaryAttackRotationFactor(category), true, true);
        }

        // Comes after the loop, so these three writes replace whatever SetRotationPreset left in
        // the atgeir's Primary1 to Primary3 rotation. Primary4 and Secondary keep their loop
        // values.
        CategoryConfig atgeir = GetConfig(WeaponCategory.Atgeir);
        atgeir.AttackRotationFactor.Primary1.Value = 1.2f;
        atgeir.AttackRotationFactor.Primary2.Value = 1.2f;
        atgeir.AttackRotationFactor.Primary3.Value = 1.2f;

        // The sledge, alternate sledge and pickaxe get flat rotation factors of 1 for both primary
        // and secondary, with the same flags as the loop above.
        SetRotationPreset(GetConfig(WeaponCategory.Sledge), 1f, 1f, true, true);
        SetRotationPreset(GetConfig(WeaponCategory.SledgeAlt), 1f, 1f, true, true);
        SetRotationPreset(GetConfig(WeaponCategory.Pickaxe), 1f, 1f, true, true);

        foreach (WeaponCategory category in new[]
        {
            WeaponCategory.TwoHandedSword,
            WeaponCategory.TwoHandedAxe,
            WeaponCategory.DualAxes,
            WeaponCategory.Atgeir,
            WeaponCategory.OneHandedSword,
            WeaponCategory.OneHandedAxe,
            WeaponCategory.Club,
            WeaponCategory.Knife,
            WeaponCategory.DualKnives,
            WeaponCategory.Spear,
            WeaponCategory.Unarmed,
            WeaponCategory.Other
        })
        {
            CategoryConfig config = GetConfig(category);
            // The lambda captures category. Because a foreach variable is a fresh variable on each
            // pass in C# 5 and later, each lambda sees its own category even if
            // SetRoleSettingsByRole stores it and calls it later.
            SetRoleSettingsByRole(config.AttackMovementModifier, role => DefaultGooAttackMovementModifier(category, role));
            // The same FullAnimation value is passed for both arguments, so no role is treated
            // differently.
            config.AttackMovementApplicationMode.SetAll(
                AttackMovementApplicationMode.FullAnimation,
                AttackMovementApplicationMode.FullAnimation);
        }

        // Covers every category in CategoryConfigs, not just the twelve-category list. If Unarmed
        // is in the table, its recovery speed is replaced again further down.
        foreach (KeyValuePair<WeaponCategory, CategoryConfig> pair in CategoryConfigs)
            SetRoleSettingsByRole(pair.Value.RecoveryAnimationSpeedMultiplier, role => DefaultGooRecoveryAnimationSpeedMultiplier(pair.Key, role));

        // The five chop roles are written one by one, each from DefaultGooChopDamageMultiplier.
        // The pickaxe damage passes the same category value to both SetAll arguments.
        foreach (KeyValuePair<WeaponCategory, CategoryConfig> pair in CategoryConfigs)
        {
            RoleSettings<float> roles = pair.Value.ChopDamageMultiplier;
            roles.Primary1.Value = DefaultGooChopDamageMultiplier(pair.Key, AttackRole.Primary1);
            roles.Primary2.Value = DefaultGooChopDamageMultiplier(pair.Key, AttackRole.Primary2);
            roles.Primary3.Value = DefaultGooChopDamageMultiplier(pair.Key, AttackRole.Primary3);
            roles.Primary4.Value = DefaultGooChopDamageMultiplier(pair.Key, AttackRole.Primary4);
            roles.Secondary.Value = DefaultGooChopDamageMultiplier(pair.Key, AttackRole.Secondary);
            pair.Value.PickaxeDamageMultiplier.SetAll(
                DefaultPickaxeDamageMultiplier(pair.Key),
                DefaultPickaxeDamageMultiplier(pair.Key));
        }
        foreach (KeyValuePair<WeaponCategory, CategoryConfig> pair in CategoryConfigs)
        {
            CategoryConfig config = pair.Value;
            // Airborne damage comes from a helper for each category, while the airborne stagger
            // and rotation tables are set flat to 1 for every category.
            config.AirborneDamageMultiplier.SetAll(DefaultGooAirborneDamageMultiplier(pair.Key), DefaultGooAirborneDamageMultiplier(pair.Key));
            config.AirborneStaggerMultiplier.SetAll(1f, 1f);
            config.AirborneRotationFactor.SetAll(1f, 1f);
        }

        foreach (WeaponCategory category in new[]
        {
            WeaponCategory.TwoHandedSword,
            WeaponCategory.TwoHandedAxe,
            WeaponCategory.DualAxes,
            WeaponCategory.Atgeir,
            WeaponCategory.OneHandedSword,
            WeaponCategory.OneHandedAxe,
            WeaponCategory.Club,
            WeaponCategory.Knife,
            WeaponCategory.DualKnives,
            WeaponCategory.Spear,
            WeaponCategory.Unarmed,
            WeaponCategory.Other
        })
        {
            CategoryConfig config = GetConfig(category);
            // The lunge distance is set per role from the Goo helper, and lunges are applied
            // BeforeHitbox for both arguments, with the same per-iteration capture of category as
            // above.
            SetRoleSettingsByRole(config.LungeDistanceMultiplier, role => DefaultGooLungeDistanceMultiplier(category, role));
            config.LungeApplicationMode.SetAll(
                LungeApplicationMode.BeforeHitbox,
                LungeApplicationMode.BeforeHitbox);
        }

        // Unarmed gets its animation speed per role, and its recovery speed is set to 1. This
        // comes after the loop over all CategoryConfigs, so it replaces the value that loop gave
        // Unarmed.
        SetGooMeleeHitboxDefaults();
        SetRoleSettingsByRole(GetConfig(WeaponCategory.Unarmed).AttackAnimationSpeedMultiplier, role => DefaultGooAttackAnimationSpeedMultiplier(WeaponCategory.Unarmed, role));
        GetConfig(WeaponCategory.Unarmed).RecoveryAnimationSpeedMultiplier.SetAll(1f, 1f);

        // The running attack preset is applied first, so the per-weapon blocks below change only
        // the fields they name and leave the rest at the preset's values.
        SetRunningAttackPreset(true, 1f);

        // TryGetValue skips a weapon that has no running attack config, so a missing entry is
        // ignored instead of throwing.
        if (RunningAttackConfigs.TryGetValue(WeaponCategory.TwoHandedSword, out RunningAttackConfig twoHandedSwordRunningAttack))
        {
            twoHandedSwordRunningAttack.UsedAttack.Value = RunningAttackUsed.Primary2;
            twoHandedSwordRunningAttack.DamageMultiplier.Value = 1.15f;
            twoHandedSwordRunningAttack.MinimumVelocity.Value = 3.5f;
            twoHandedSwordRunningAttack.AnimationSpeedMultiplier.Value = 1.2f;
            twoHandedSwordRunningAttack.MovementSpeedMultiplier.Value = DefaultGooRunningAttackMovementSpeedMultiplier(WeaponCategory.TwoHandedSword);
            twoHandedSwordRunningAttack.PvpDamageMultiplier.Value = 1f;
        }

        if (RunningAttackConfigs.TryGetValue(WeaponCategory.TwoHandedAxe, out RunningAttackConfig twoHandedAxeRunningAttack))
        {
            twoHandedAxeRunningAttack.UsedAttack.Value = RunningAttackUsed.Primary2;
            twoHandedAxeRunningAttack.DamageMultiplier.Value = 1.15f;
            twoHandedAxeRunningAttack.MovementSpeedMultiplier.Value = 1f;
        }

        // The one-handed axe, one-handed sword and club blocks write the same three values: attack
        // Primary3, damage 0.575 and movement 3.
        if (RunningAttackConfigs.TryGetValue(WeaponCategory.OneHandedAxe, out RunningAttackConfig oneHandedAxeRunningAttack))
        {
            oneHandedAxeRunningAttack.UsedAttack.Value = RunningAttackUsed.Primary3;
            oneHandedAxeRunningAttack.DamageMultiplier.Value = 0.575f;
            oneHandedAxeRunningAttack.MovementSpeedMultiplier.Value = 3f;
        }

        if (RunningAttackConfigs.TryGetValue(WeaponCategory.OneHandedSword, out RunningAttackConfig oneHandedSwordRunningAttack))
        {
            oneHandedSwordRunningAttack.UsedAttack.Value = RunningAttackUsed.Primary3;
            oneHandedSwordRunningAttack.DamageMultiplier.Value = 0.575f;
            oneHandedSwordRunningAttack.MovementSpeedMultiplier.Value = 3f;
        }

        if (RunningAttackConfigs.TryGetValue(WeaponCategory.Club, out RunningAttackConfig clubRunningAttack))
        {
            clubRunningAttack.UsedAttack.Value = RunningAttackUsed.Primary3;
            clubRunningAttack.DamageMultiplier.Value = 0.575f;
            clubRunningAttack.MovementSpeedMultiplier.Value = 3f;
        }

        // The atgeir uses Primary2 with damage 1.15, like the two-handed weapons, but also sets an
        // animation speed of 1.1 and a movement of 2.
        if (RunningAttackConfigs.TryGetValue(WeaponCategory.Atgeir, out RunningAttackConfig atgeirRunningAttack))
        {
            atgeirRunningAttack.UsedAttack.Value = RunningAttackUsed.Primary2;
            atgeirRunningAttack.DamageMultiplier.Value = 1.15f;
            atgeirRunningAttack.AnimationSpeedMultiplier.Value = 1.1f;
            atgeirRunningAttack.MovementSpeedMultiplier.Value = 2f;
        }

        if (RunningAttackConfigs.TryGetValue(WeaponCategory.Knife, out RunningAttackConfig knifeRunningAttack))
        {
            // For the knife, dual knives and unarmed, whether the running attack is on comes from
            // DefaultGooRunningAttackEnabled. The spear and dual axes are switched off directly.
            knifeRunningAttack.Enabled.Value = DefaultGooRunningAttackEnabled(WeaponCategory.Knife);
            knifeRunningAttack.UsedAttack.Value = RunningAttackUsed.Primary3;
            knifeRunningAttack.DamageMultiplier.Value = 0.575f;
            knifeRunningAttack.MovementSpeedMultiplier.Value = DefaultGooRunningAttackMovementSpeedMultiplier(WeaponCategory.Knife);
        }

        if (RunningAttackConfigs.TryGetValue(WeaponCategory.DualKnives, out RunningAttackConfig dualKnivesRunningAttack))
        {
            dualKnivesRunningAttack.Enabled.Value = DefaultGooRunningAttackEnabled(WeaponCategory.DualKnives);
            dualKnivesRunningAttack.UsedAttack.Value = RunningAttackUsed.Primary3;
            dualKnivesRunningAttack.DamageMultiplier.Value = 0.575f;
            dualKnivesRunningAttack.MovementSpeedMultiplier.Value = DefaultGooRunningAttackMovementSpeedMultiplier(WeaponCategory.DualKnives);
        }

        if (RunningAttackConfigs.TryGetValue(WeaponCategory.Spear, out RunningAttackConfig spearRunningAttack))
        {
            spearRunningAttack.Enabled.Value = false;
        }

        // The unarmed block needs a higher minimum velocity (6 rather than the 3.5 set for the
        // two-handed sword) and sets a movement of 2.5. It leaves UsedAttack as the preset set it.
        if (RunningAttackConfigs.TryGetValue(WeaponCategory.Unarmed, out RunningAttackConfig unarmedRunningAttack))
        {
            unarmedRunningAttack.Enabled.Value = DefaultGooRunningAttackEnabled(WeaponCategory.Unarmed);
            unarmedRunningAttack.DamageMultiplier.Value = 0.575f;
            unarmedRunningAttack.MinimumVelocity.Value = 6f;
            unarmedRunningAttack.AnimationSpeedMultiplier.Value = 1f;
            unarmedRunningAttack.MovementSpeedMultiplier.Value = 2.5f;
        }

        // Dual axes are disabled, yet their attack and damage are still written, so the entry
        // holds these values while the attack is off.
        if (RunningAttackConfigs.TryGetValue(WeaponCategory.DualAxes, out RunningAttackConfig dualAxesRunningAttack))
        {
            dualAxesRunningAttack.Enabled.Value = false;
            dualAxesRunningAttack.UsedAttack.Value = RunningAttackUsed.Primary2;
            dualAxesRunningAttack.DamageMultiplier.Value = 1.15f;
        }

        // Like the running attack preset, the jump attack preset runs first, and the blocks below
        // change only the PvP damage and recovery fields they name.
        SetJumpAttackPreset(true);

        if (JumpAttackConfigs.TryGetValue(WeaponCategory.TwoHandedSword, out JumpAttackConfig twoHandedSwordJumpAttack))
        {
            twoHandedSwordJumpAttack.PvpDamageMultiplier.Value = 1f;
        }

        if (JumpAttackConfigs.TryGetValue(WeaponCategory.TwoHandedAxe, out JumpAttackConfig twoHandedAxeJumpAttack))
        {
            twoHandedAxeJumpAttack.PvpDamageMultiplier.Value = 1f;
            twoHandedAxeJumpAttack.RecoveryAnimationSpeedMultiplier.Value = 1f;
        }

        if (JumpAttackConfigs.TryGetValue(WeaponCategory.DualAxes, out JumpAttackConfig dualAxesJumpAttack))
        {
            dualAxesJumpAttack.PvpDamageMultiplier.Value = 1f;
        }

        // The hitbox shape and attack defense helpers run before the per-category stagger and
        // damage blocks below.
        SetGooHitboxShapeDefaults();
        SetGooAttackDefenseDefaults();

        CategoryConfig tws = GetConfig(WeaponCategory.TwoHandedSword);
        SetStagger(tws, 2f, GooTwoHandedSwordSecondaryStaggerMultiplier);
        tws.BaseDamageMultiplier.Value = 1.4f;
        // SetAll receives the Primary1 and Secondary defaults. Primary2 to Primary4 are written
        // afterwards, so those three end with their own role defaults whatever SetAll put in them.
        tws.DamageRateMultiplier.SetAll(DefaultGooDamageRateMultiplier(WeaponCategory.TwoHandedSword, AttackRole.Primary1), DefaultGooDamageRateMultiplier(WeaponCategory.TwoHandedSword, AttackRole.Secondary));
        tws.DamageRateMultiplier.Primary2.Value = DefaultGooDamageRateMultiplier(WeaponCategory.TwoHandedSword, AttackRole.Primary2);
        tws.DamageRateMultiplier.Primary3.Value = DefaultGooDamageRateMultiplier(WeaponCategory.TwoHandedSword, AttackRole.Primary3);
        tws.DamageRateMultiplier.Primary4.Value = DefaultGooDamageRateMultiplier(WeaponCategory.TwoHandedSword, AttackRole.Primary4);
        // Stamina rates are left at 1 for both SetAll arguments on this and the other heavy
        // weapons below.
        tws.StaminaRateMultiplier.SetAll(1f,1f);

        CategoryConfig twa = GetConfig(WeaponCategory.TwoHandedAxe);
        SetStagger(twa, 2f, 1f);
        twa.BaseDamageMultiplier.Value = 1.4f;
        // Primary1 is passed to SetAll and then written again with the same helper value on the
        // line that follows the stamina reset.
        twa.DamageRateMultiplier.SetAll(DefaultGooDamageRateMultiplier(WeaponCategory.TwoHandedAxe, AttackRole.Primary1), DefaultGooDamageRateMultiplier(WeaponCategory.TwoHandedAxe, AttackRole.Secondary));
        twa.StaminaRateMultiplier.SetAll(1f, 1f);
        twa.DamageRateMultiplier.Primary1.Value = DefaultGooDamageRateMultiplier(WeaponCategory.TwoHandedAxe, AttackRole.Primary1);
        twa.DamageRateMultiplier.Primary2.Value = DefaultGooDamageRateMultiplier(WeaponCategory.TwoHandedAxe, AttackRole.Primary2);
        twa.DamageRateMultiplier.Primary3.Value = DefaultGooDamageRateMultiplier(WeaponCategory.TwoHandedAxe, AttackRole.Primary3);
        twa.DamageRateMultiplier.Primary4.Value = DefaultGooDamageRateMultiplier(WeaponCategory.TwoHandedAxe, AttackRole.Primary4);
        // Only the two-handed axe's Primary1 animation speed is set here; its other roles keep
        // what earlier lines wrote.
        twa.AttackAnimationSpeedMultiplier.Primary1.Value = DefaultGooAttackAnimationSpeedMultiplier(WeaponCategory.TwoHandedAxe, AttackRole.Primary1);

        // Only the spear's secondary animation speed is set here, through the spear's separate
        // secondary entry.
        GetConfig(WeaponCategory.Spear).SecondaryAttackAnimationSpeedMultiplier.Value =
            DefaultGooAttackAnimationSpeedMultiplier(WeaponCategory.Spear, AttackRole.Secondary);


        // The alternate sledge gets the same stagger arguments, 2 and 1, and the same base damage
        // of 1.4 as the two-handed axe.
        CategoryConfig sla = GetConfig(WeaponCategory.SledgeAlt);
        SetStagger(sla, 2f, 1f);
        sla.BaseDamageMultiplier.Value = 1.4f;
        sla.StaminaRateMultiplier.SetAll(1f, 1f);

        CategoryConfig sl = GetConfig(WeaponCategory.Sledge);
        // A single stagger power value is passed for both SetStagger arguments. The sledge keeps a
        // base damage of 1, unlike the 1.4 given to the other heavy weapons.
        float sledgeStaggerPower = DefaultGooSledgeStaggerPower();
        SetStagger(sl, sledgeStaggerPower, sledgeStaggerPower);
        sl.DamageRateMultiplier.Primary3.Value = DefaultGooDamageRateMultiplier(WeaponCategory.Sledge, AttackRole.Primary3);
        sl.BaseDamageMultiplier.Value = 1f;
        sl.StaminaRateMultiplier.SetAll(1f, 1f);
        SetRoleSettingsByRole(sl.AttackAnimationSpeedMultiplier, role => DefaultGooAttackAnimationSpeedMultiplier(WeaponCategory.Sledge, role));
        // One sledge knockback value from the helper is used for both SetAll arguments.
        sl.KnockbackForceMultiplier.SetAll(DefaultGooKnockbackForceMultiplier(WeaponCategory.Sledge), DefaultGooKnockbackForceMultiplier(WeaponCategory.Sledge));

        CategoryConfig pick = GetConfig(WeaponCategory.Pickaxe);

        SetRoleSettingsByRole(pick.AttackAnimationSpeedMultiplier, role => DefaultGooAttackAnimationSpeedMultiplier(WeaponCategory.Pickaxe, role));
        pick.PvpDamageMultiplier.SetAll(1f, 1f);
        // The pickaxe uses SetPrimary, so only the primary knockback is written here and the
        // secondary keeps whatever earlier code set.
        pick.KnockbackForceMultiplier.SetPrimary(DefaultGooKnockbackForceMultiplier(WeaponCategory.Pickaxe));

        CategoryConfig da = GetConfig(WeaponCategory.DualAxes);
        SetStagger(da, 1f, GcoEnabledParryBaseBonus);
        da.SecondaryAttackAnimationSpeedMultiplier.Value =
            DefaultGooAttackAnimationSpeedMultiplier(WeaponCategory.DualAxes, AttackRole.Secondary);
        // The dual axes get their Primary1 to Primary4 damage rates from the helper one role at a
        // time; their secondary damage rate is not written here.
        da.DamageRateMultiplier.Primary1.Value = DefaultGooDamageRateMultiplier(WeaponCategory.DualAxes, AttackRole.Primary1);
        da.DamageRateMultiplier.Primary2.Value = DefaultGooDamageRateMultiplier(WeaponCategory.DualAxes, AttackRole.Primary2);
        da.DamageRateMultiplier.Primary3.Value = DefaultGooDamageRateMultiplier(WeaponCategory.DualAxes, AttackRole.Primary3);
        da.DamageRateMultiplier.Primary4.Value = DefaultGooDamageRateMultiplier(WeaponCategory.DualAxes, AttackRole.Primary4);

        CategoryConfig oha = GetConfig(WeaponCategory.OneHandedAxe);

        oha.DamageRateMultiplier.Primary1.Value = DefaultGooDamageRateMultiplier(WeaponCategory.OneHandedAxe, AttackRole.Primary1);
        oha.DamageRateMultiplier.Primary2.Value = DefaultGooDamageRateMultiplier(WeaponCategory.OneHandedAxe, AttackRole.Primary2);
        oha.DamageRateMultiplier.Primary3.Value = DefaultGooDamageRateMultiplier(WeaponCategory.OneHandedAxe, AttackRole.Primary3);
        oha.DamageRateMultiplier.Primary4.Value = DefaultGooDamageRateMultiplier(WeaponCategory.OneHandedAxe, AttackRole.Primary4);
        // Only Primary3 of the one-handed axe's PvP damage is set here. The axe's stagger and
        // animation speed are set later, further down.
        oha.PvpDamageMultiplier.Primary3.Value = 1f;

        // The unarmed Primary1 and Primary2 PvP damage are set to 1; Secondary gets a separate
        // value.
        GetConfig(WeaponCategory.Unarmed).PvpDamageMultiplier.Primary1.Value = 1f;
        GetConfig(WeaponCategory.Unarmed).PvpDamageMultiplier.Primary2.Value = 1f;
        GetConfig(WeaponCategory.Unarmed).PvpDamageMultiplier.Secondary.Value = SledgeAltDirectHitRayStartHeightDefaultMeters;

        CategoryConfig kn = GetConfig(WeaponCategory.Knife);
        kn.PvpDamageMultiplier.Primary3.Value = 1f;
        kn.DamageRateMultiplier.Primary1.Value = DefaultGooDamageRateMultiplier(WeaponCategory.Knife, AttackRole.Primary1);
        kn.DamageRateMultiplier.Primary2.Value = DefaultGooDamageRateMultiplier(WeaponCategory.Knife, AttackRole.Primary2);
        kn.DamageRateMultiplier.Primary3.Value = DefaultGooDamageRateMultiplier(WeaponCategory.Knife, AttackRole.Primary3);
        kn.DamageRateMultiplier.Primary4.Value = DefaultGooDamageRateMultiplier(WeaponCategory.Knife, AttackRole.Primary4);

        // The dual knives get PvP Primary3 set to 1, and their damage rate is filled for every
        // role through SetRoleSettingsByRole instead of line by line.
        GetConfig(WeaponCategory.DualKnives).PvpDamageMultiplier.Primary3.Value = 1f;
        SetRoleSettingsByRole(GetConfig(WeaponCategory.DualKnives).DamageRateMultiplier, role => DefaultGooDamageRateMultiplier(WeaponCategory.DualKnives, role));
        CategoryConfig atg = GetConfig(WeaponCategory.Atgeir);
        SetStagger(atg, 2f, 1f);
        // The atgeir's base damage is 1.15, between the sledge's 1 and the 1.4 of the two-handed
        // weapons, and its PvP secondary damage is 1.
        atg.BaseDamageMultiplier.Value = 1.15f;
        atg.DamageRateMultiplier.Primary1.Value = DefaultGooDamageRateMultiplier(WeaponCategory.Atgeir, AttackRole.Primary1);
        atg.DamageRateMultiplier.Primary2.Value = DefaultGooDamageRateMultiplier(WeaponCategory.Atgeir, AttackRole.Primary2);
        atg.DamageRateMultiplier.Primary3.Value = DefaultGooDamageRateMultiplier(WeaponCategory.Atgeir, AttackRole.Primary3);
        atg.DamageRateMultiplier.Primary4.Value = DefaultGooDamageRateMultiplier(WeaponCategory.Atgeir, AttackRole.Primary4);
        atg.PvpDamageMultiplier.Secondary.Value = 1f;

        CategoryConfig osw = GetConfig(WeaponCategory.OneHandedSword);
        SetStagger(osw, 1f, 1.6f);
        osw.DamageRateMultiplier.Primary1.Value = DefaultGooDamageRateMultiplier(WeaponCategory.OneHandedSword, AttackRole.Primary1);
        osw.DamageRateMultiplier.Primary2.Value = DefaultGooDamageRateMultiplier(WeaponCategory.OneHandedSword, AttackRole.Primary2);
        osw.DamageRateMultiplier.Primary3.Value = DefaultGooDamageRateMultiplier(WeaponCategory.OneHandedSword, AttackRole.Primary3);
        osw.DamageRateMultiplier.Primary4.Value = DefaultGooDamageRateMultiplier(WeaponCategory.OneHandedSword, AttackRole.Primary4);
        // The one-handed sword and the club write their secondary damage and animation speed
        // through separate secondary entries, not through a role table.
        osw.SecondaryDamageRateMultiplier.Value = DefaultGooDamageRateMultiplier(WeaponCategory.OneHandedSword, AttackRole.Secondary);
        osw.SecondaryAttackAnimationSpeedMultiplier.Value =
            DefaultGooAttackAnimationSpeedMultiplier(WeaponCategory.OneHandedSword, AttackRole.Secondary);

        // Uses the same one-handed axe config as the earlier block, so both blocks write the one
        // entry. This one adds stagger and every animation speed role.
        CategoryConfig oha2 = GetConfig(WeaponCategory.OneHandedAxe);
        SetStagger(oha2, GcoEnabledParryBaseBonus, 1.6f);
        SetRoleSettingsByRole(oha2.AttackAnimationSpeedMultiplier, role => DefaultGooAttackAnimationSpeedMultiplier(WeaponCategory.OneHandedAxe, role));

        CategoryConfig cl = GetConfig(WeaponCategory.Club);
        SetStagger(cl, GcoEnabledParryBaseBonus, 1.6f);
        cl.DamageRateMultiplier.Primary1.Value = DefaultGooDamageRateMultiplier(WeaponCategory.Club, AttackRole.Primary1);
        cl.DamageRateMultiplier.Primary2.Value = DefaultGooDamageRateMultiplier(WeaponCategory.Club, AttackRole.Primary2);
        cl.DamageRateMultiplier.Primary3.Value = DefaultGooDamageRateMultiplier(WeaponCategory.Club, AttackRole.Primary3);
        cl.DamageRateMultiplier.Primary4.Value = DefaultGooDamageRateMultiplier(WeaponCategory.Club, AttackRole.Primary4);
        cl.SecondaryDamageRateMultiplier.Value = DefaultGooDamageRateMultiplier(WeaponCategory.Club, AttackRole.Secondary);
        cl.SecondaryAttackAnimationSpeedMultiplier.Value =
            DefaultGooAttackAnimationSpeedMultiplier(WeaponCategory.Club, AttackRole.Secondary);
        // The club's knockback uses one helper value for both SetAll arguments, as the sledge's
        // does.
        cl.KnockbackForceMultiplier.SetAll(DefaultGooKnockbackForceMultiplier(WeaponCategory.Club), DefaultGooKnockbackForceMultiplier(WeaponCategory.Club));

        // The spear's stagger is set here, together with its projectile speed and loyalty mode.
        // The general throwable and harpoon multipliers next to it are set to 1.
        SetStagger(GetConfig(WeaponCategory.Spear), 1f, 2f);
        SpearProjectileSpeedMultiplier.Value = GcoEnabledParryBaseBonus;
        if (SpearLoyaltyMode is not null) SpearLoyaltyMode.Value = false;
        if (ThrowableStaminaConsumptionRate is not null) ThrowableStaminaConsumptionRate.Value = 1f;
        if (ThrowableDamageMultiplier is not null) ThrowableDamageMultiplier.Value = 1f;
        if (ThrowableProjectileSpeedMultiplier is not null) ThrowableProjectileSpeedMultiplier.Value = 1f;
        if (ThrowableThrowAnimationSpeedMultiplier is not null) ThrowableThrowAnimationSpeedMultiplier.Value = 1f;
        if (HarpoonRopeStrengthMultiplier is not null) HarpoonRopeStrengthMultiplier.Value = 1f;

        // For the bow and crossbow this method writes only PvP damage and the bow projectile speed
        // directly; anything else for them comes from the helpers.
        CategoryConfig bow = GetConfig(WeaponCategory.Bow);

        bow.PvpDamageMultiplier.SetAll(1f, 1f);
        BowProjectileSpeedMultiplier.Value = 1f;

        CategoryConfig xbow = GetConfig(WeaponCategory.Crossbow);

        xbow.PvpDamageMultiplier.SetAll(1f, 1f);

        // These helpers run after all the per-category writes above, so any entry they share with
        // those writes ends with the helper's value.
        SetGooPvpDefaults();
        SetGooDualAxesJumpAttackDefaults();
        SetGoo120HitStopDefaults();
        SetGooMeleeBlockCancelAndAttackAdrenalineDefaults();

        // The staff defaults run before the base attack stamina costs and stamina rates, which
        // both take true.
        SetGooStaffDefaults();
        SetBaseAttackStaminaCosts(true);
        ResetBaseStaminaRates(true);
        if (FallenWarriorsFollowPvpRules is not null) FallenWarriorsFollowPvpRules.Value = false;
        ResetSparringPartnerSettings();
        // The spear and sledge alternate moveset helpers run before the moveset flags are set,
        // which switch the sledge off and take the spear's from DefaultSpearUseAlternateMoveset.
        ApplyDesignedAlternateSpearPresetValues();
        ApplyGooAlternateSledgeDirectHitRayDefaults();
        ApplyAlternateSledgeInstallationDefaults();
        if (SledgeUseAlternateMoveset is not null) SledgeUseAlternateMoveset.Value = false;
        if (SpearUseAlternateMoveset is not null) SpearUseAlternateMoveset.Value = DefaultSpearUseAlternateMoveset();
        if (SledgeSlamAoeRadiusMultiplier is not null) SledgeSlamAoeRadiusMultiplier.Value = 1f;
        // Dual-wield compatibility is applied near the end, after the dual-wield flags set near
        // the top, and then the modded slot installation defaults follow.
        ApplySmoothbrainDualWieldCompatibilityPreset(true);

        ApplyModdedSlotInstallationDefaults();

        // Roll attack values are applied here at the end, well after the roll action and roll
        // permission presets called near the top with false.
        ApplyRollAttackRecommendedValues();
        ResetPvpParryStaggerPermissions(true);
        ResetBlockStaminaCosts(true);
        ResetDundrPvpStaggerDuration(true);
        ResetFlankFacingControls(true);
        ResetEquipmentActionControls(true);
        // Runs last, after every other write in this method, so it works on the final values the
        // preset leaves behind.
        StageBalancedStartRowsBesideModeRows();
    }
}
