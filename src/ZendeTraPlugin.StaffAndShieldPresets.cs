/*
 * Resets and rebuilds configuration values for shields, staves, summons, weapon categories and
 * sledge direct-hit rays. It also batches runtime refreshes after config changes and creates the
 * config sync groups. Preset helpers write straight into BepInEx config entries; most null-check
 * optional entries before writing. Batch helpers share a depth counter and an entry set: nested
 * Begin/End pairs postpone saving and refreshing until the outermost End, which hands all
 * collected entries to the refresh dispatcher in one call. The dispatcher turns those entries into
 * flags and then calls only the matching reset and refresh routines.
 */
using BepInEx;
using BepInEx.Configuration;
using ConditionalConfigSync;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using UnityEngine;

namespace ZendeTra
{
    public sealed partial class ZendeTraPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Fills in install-time values for modded slot entries, but only while a staged preset is
        /// being built. It never overwrites a value already staged for an entry, so only entries
        /// with nothing staged take their declared DefaultValue.
        /// </summary>
        private static void ApplyModdedSlotInstallationDefaults()
        {
            // Outside staging there is nothing to merge into, so the method does nothing.
            if (!PresetValueStagingActive)
            {
                return;
            }

            foreach (var entry in ModdedSlotConfigEntries)
            {
                if (!StagedPresetValues.ContainsKey(entry))
                {
                    StagedPresetValues[entry] = entry.DefaultValue;
                }
            }
        }

        /// <summary>
        /// Writes the same four alternate start-height, range, angle and thickness defaults to all
        /// three sledge rays (Primary1, Primary2 and Running), skipping any entry that is null.
        /// </summary>
        private static void ApplyGooAlternateSledgeDirectHitRayDefaults()
        {
            if (SledgePrimary1DirectHitRayStartHeightMeters != null)
            {
                SledgePrimary1DirectHitRayStartHeightMeters.Value = SledgeAltDirectHitRayStartHeightDefaultMeters;
            }

            if (SledgePrimary1DirectHitRayRangeMeters != null)
            {
                SledgePrimary1DirectHitRayRangeMeters.Value = SledgeAltDirectHitRayRangeDefaultMeters;
            }

            if (SledgePrimary1DirectHitRayAngleDegrees != null)
            {
                SledgePrimary1DirectHitRayAngleDegrees.Value = SledgeAltDirectHitRayAngleDefaultDegrees;
            }

            if (SledgePrimary1DirectHitRayThicknessMeters != null)
            {
                SledgePrimary1DirectHitRayThicknessMeters.Value = SledgeAltDirectHitRayThicknessDefaultMeters;
            }

            if (SledgePrimary2DirectHitRayStartHeightMeters != null)
            {
                SledgePrimary2DirectHitRayStartHeightMeters.Value = SledgeAltDirectHitRayStartHeightDefaultMeters;
            }

            if (SledgePrimary2DirectHitRayRangeMeters != null)
            {
                SledgePrimary2DirectHitRayRangeMeters.Value = SledgeAltDirectHitRayRangeDefaultMeters;
            }

            if (SledgePrimary2DirectHitRayAngleDegrees != null)
            {
                SledgePrimary2DirectHitRayAngleDegrees.Value = SledgeAltDirectHitRayAngleDefaultDegrees;
            }

            if (SledgePrimary2DirectHitRayThicknessMeters != null)
            {
                SledgePrimary2DirectHitRayThicknessMeters.Value = SledgeAltDirectHitRayThicknessDefaultMeters;
            }

            if (SledgeRunningDirectHitRayStartHeightMeters != null)
            {
                SledgeRunningDirectHitRayStartHeightMeters.Value = SledgeAltDirectHitRayStartHeightDefaultMeters;
            }

            if (SledgeRunningDirectHitRayRangeMeters != null)
            {
                SledgeRunningDirectHitRayRangeMeters.Value = SledgeAltDirectHitRayRangeDefaultMeters;
            }

            if (SledgeRunningDirectHitRayAngleDegrees != null)
            {
                SledgeRunningDirectHitRayAngleDegrees.Value = SledgeAltDirectHitRayAngleDefaultDegrees;
            }

            if (SledgeRunningDirectHitRayThicknessMeters != null)
            {
                SledgeRunningDirectHitRayThicknessMeters.Value = SledgeAltDirectHitRayThicknessDefaultMeters;
            }
        }

        /// <summary>
        /// Returns every field of one shield type's block config to its baseline. Multipliers
        /// become 1, which leaves the value they scale unchanged; the movement modifier percent
        /// becomes 0 and the souls-like switches are turned off.
        /// </summary>
        private static void ResetShieldTypeBlockConfig(ShieldTypeBlockConfig cfg)
        {
            if (cfg == null)
            {
                return;
            }

            // Whether parrying is allowed is not a constant; it is computed per shield type from
            // this config, so different shield types can end up with different values.
            cfg.CanParry.Value = VanillaShieldCanParry(cfg);
            cfg.BlockArmorMultiplier.Value = 1f;
            cfg.BlockForceMultiplier.Value = 1f;
            cfg.ParryBonusMultiplier.Value = 1f;
            cfg.ParryWindowTimeMultiplier.Value = 1f;
            cfg.ParryAdrenalineMultiplier.Value = 1f;
            cfg.BlockStaminaConsumptionRate.Value = 1f;
            cfg.BlockingStaminaRegenMultiplier.Value = 1f;
            cfg.BlockBreakThresholdMultiplier.Value = 1f;
            cfg.PvpBlockArmorMultiplier.Value = 1f;
            cfg.PvpBlockForceMultiplier.Value = 1f;
            cfg.PvpParryBonusMultiplier.Value = 1f;
            cfg.PvpParryStaggerTakenMultiplier.Value = 1f;
            cfg.PvpBlockBreakThresholdMultiplier.Value = 1f;
            cfg.SoulsLikeBlockBreak.Value = false;
            cfg.SoulsLikeBlockStaminaMode.Value = false;
            // The souls-like base stamina rate is reset to 0.7 rather than 1, even though the mode
            // that uses it has just been turned off.
            cfg.SoulsLikeBlockStaminaBaseRate.Value = 0.7f;
            cfg.KnockbackTakenWhileBlockingMultiplier.Value = 1f;
            cfg.MovementModifierPercent.Value = 0f;
            cfg.BlockingMovementSpeedMultiplier.Value = 1f;
            cfg.EnableRunningWhileBlocking.Value = false;
            cfg.RunningWhileBlockingMovementSpeedMultiplier.Value = 1f;
        }

        /// <summary>
        /// Staff counterpart of the shield reset. Parrying is always allowed here, and the staff
        /// config also resets attack movement and rotation factors. It has no PvP parry-stagger or
        /// blocking movement fields to reset.
        /// </summary>
        private static void ResetStaffBlockConfig(StaffBlockConfig cfg)
        {
            if (cfg == null)
            {
                return;
            }

            cfg.CanParry.Value = true;
            cfg.BlockArmorMultiplier.Value = 1f;
            cfg.BlockForceMultiplier.Value = 1f;
            cfg.ParryBonusMultiplier.Value = 1f;
            cfg.ParryWindowTimeMultiplier.Value = 1f;
            cfg.ParryAdrenalineMultiplier.Value = 1f;
            cfg.BlockStaminaConsumptionRate.Value = 1f;
            cfg.BlockingStaminaRegenMultiplier.Value = 1f;
            cfg.BlockBreakThresholdMultiplier.Value = 1f;
            cfg.PvpBlockArmorMultiplier.Value = 1f;
            cfg.PvpBlockForceMultiplier.Value = 1f;
            cfg.PvpParryBonusMultiplier.Value = 1f;
            cfg.PvpBlockBreakThresholdMultiplier.Value = 1f;
            cfg.SoulsLikeBlockBreak.Value = false;
            cfg.SoulsLikeBlockStaminaMode.Value = false;
            cfg.SoulsLikeBlockStaminaBaseRate.Value = 0.7f;
            cfg.KnockbackTakenWhileBlockingMultiplier.Value = 1f;
            cfg.EnableRunningWhileBlocking.Value = false;
            cfg.RunningWhileBlockingMovementSpeedMultiplier.Value = 1f;
            cfg.AttackMovementModifier.Value = 1f;
            cfg.AttackRotationFactor.Value = 1f;
        }

        /// <summary>
        /// Sets every health-drain and mitigation multiplier of an active staff shield back to 1,
        /// so nothing is scaled.
        /// </summary>
        private static void ResetStaffShieldActiveConfig(StaffShieldActiveConfig cfg)
        {
            if (cfg == null)
            {
                return;
            }

            cfg.HealthConsumptionRate.Value = 1f;
            cfg.StaggerMitigationMultiplier.Value = 1f;
            cfg.PvpStaggerMitigationMultiplier.Value = 1f;
            cfg.KnockbackMitigationMultiplier.Value = 1f;
            cfg.PvpKnockbackMitigationMultiplier.Value = 1f;
            cfg.ActiveParryBonusMultiplier.Value = 1f;
        }

        /// <summary>
        /// Resets a summon config. HealthMultiplier is the only field null-checked, so every other
        /// entry must exist.
        /// </summary>
        private static void ResetStaffSummonConfig(StaffSummonConfig cfg)
        {
            if (cfg == null)
            {
                return;
            }

            cfg.AttackPlayersInPvp.Value = false;
            cfg.SizeMultiplier.Value = 1f;
            cfg.AttackSpeedMultiplier.Value = 1f;
            cfg.Level.Value = 0;
            if (cfg.HealthMultiplier != null)
            {
                cfg.HealthMultiplier.Value = 1f;
            }
            cfg.HealthConsumptionRate.Value = 1f;
            // DefaultValue is typed object, so this cast unboxes it; it succeeds only if the entry
            // was bound with an int default.
            cfg.BaseSummonCap.Value = (int)cfg.BaseSummonCap.DefaultValue;
            cfg.SummonCapPerItemLevel.Value = (int)cfg.SummonCapPerItemLevel.DefaultValue;
        }

        /// <summary>
        /// Vanilla preset for every staff: per-staff multipliers are set to 1 and PvP parry is
        /// allowed. Block, active-shield and summon configs go through their reset helpers, and
        /// summon PvP multipliers go back to 1.
        /// </summary>
        private static void SetStaffConfigsToVanilla()
        {
            foreach (StaffConfig cfg in StaffConfigs.Values)
            {
                if (cfg.DamageMultiplier != null)
                {
                    cfg.DamageMultiplier.Value = 1f;
                }
                if (cfg.StaggerMultiplier != null)
                {
                    cfg.StaggerMultiplier.Value = 1f;
                }

                cfg.AttackAnimationSpeedMultiplier.Value = 1f;
                cfg.EitrRateMultiplier.Value = 1f;
                cfg.AttackStartNoiseMultiplier.Value = 1f;
                cfg.AttackHitNoiseMultiplier.Value = 1f;
                cfg.BackstabDamageMultiplier.Value = 1f;
                if (cfg.PvpDamageMultiplier != null)
                {
                    cfg.PvpDamageMultiplier.Value = 1f;
                }
                if (cfg.PvpStaggerMultiplier != null)
                {
                    cfg.PvpStaggerMultiplier.Value = 1f;
                }
                if (cfg.PvpCanBeParried != null)
                {
                    cfg.PvpCanBeParried.Value = true;
                }
                if (cfg.PvpKnockbackForceMultiplier != null)
                {
                    cfg.PvpKnockbackForceMultiplier.Value = 1f;
                }
                if (cfg.ProjectileSpeedMultiplier != null)
                {
                    cfg.ProjectileSpeedMultiplier.Value = 1f;
                }
                if (cfg.AoeRadiusMultiplier != null)
                {
                    cfg.AoeRadiusMultiplier.Value = 1f;
                }
                if (cfg.SpreadMultiplier != null)
                {
                    cfg.SpreadMultiplier.Value = 1f;
                }
                if (cfg.ShieldHealthMultiplier != null)
                {
                    cfg.ShieldHealthMultiplier.Value = 1f;
                }
                if (cfg.DamageTakenFromPlayersMultiplier != null)
                {
                    cfg.DamageTakenFromPlayersMultiplier.Value = 1f;
                }
            }

            foreach (StaffBlockConfig cfg in StaffBlockConfigs.Values)
            {
                ResetStaffBlockConfig(cfg);
            }

            foreach (StaffShieldActiveConfig cfg in StaffShieldActiveConfigs.Values)
            {
                ResetStaffShieldActiveConfig(cfg);
            }

            if (StaffGreenRootsVineLevel != null)
            {
                StaffGreenRootsVineLevel.Value = 0;
            }
            if (StaffGreenRootsAttackPlayersInPvp != null)
            {
                StaffGreenRootsAttackPlayersInPvp.Value = false;
            }
            if (StaffGreenRootsBaseSummonCap != null)
            {
                // The root staff's base summon cap is set to a fixed 10 and its per-level cap
                // growth to 0, so the cap stays at 10 at any item level.
                StaffGreenRootsBaseSummonCap.Value = 10;
            }
            if (StaffGreenRootsSummonCapPerItemLevel != null)
            {
                StaffGreenRootsSummonCapPerItemLevel.Value = 0;
            }

            foreach (StaffSummonConfig cfg in StaffSummonConfigs.Values)
            {
                ResetStaffSummonConfig(cfg);
            }
            foreach (StaffSummonPvpConfig cfg in StaffSummonPvpConfigs.Values)
            {
                cfg.DamageMultiplier.Value = 1f;
                cfg.DamageTakenMultiplier.Value = 1f;
                cfg.StaggerMultiplier.Value = 1f;
            }
        }

        /// <summary>
        /// Preset tuned for staves. It runs in three passes, and later passes overwrite values set
        /// by earlier ones, so the order of the passes decides the final values.
        /// </summary>
        private static void SetGooStaffDefaults()
        {
            foreach (StaffConfig cfg in StaffConfigs.Values)
            {
                if (cfg.DamageMultiplier != null)
                {
                    cfg.DamageMultiplier.Value = 1f;
                }
                if (cfg.StaggerMultiplier != null)
                {
                    cfg.StaggerMultiplier.Value = DefaultGooStaffStaggerMultiplier(cfg.PrefabName);
                }

                cfg.AttackAnimationSpeedMultiplier.Value = 1f;
                cfg.EitrRateMultiplier.Value = 1f;
                cfg.AttackStartNoiseMultiplier.Value = 1f;
                cfg.AttackHitNoiseMultiplier.Value = 1f;
                cfg.BackstabDamageMultiplier.Value = 1f;
                if (cfg.PvpDamageMultiplier != null)
                {
                    // Staves that attack directly take a per-prefab PvP damage multiplier; all
                    // others use the shared summon PvP damage value.
                    cfg.PvpDamageMultiplier.Value = cfg.DirectAttack ? DefaultGooStaffPvpDamageMultiplier(cfg.PrefabName) : DefaultGooSummonPvpDamageMultiplier();
                }
                if (cfg.PvpStaggerMultiplier != null)
                {
                    cfg.PvpStaggerMultiplier.Value = DefaultGooStaffPvpStaggerMultiplier(cfg.PrefabName);
                }
                if (cfg.PvpCanBeParried != null)
                {
                    // Every staff asks the helper about the Magic category with role Primary1, so
                    // all staves get the same PvP parry setting.
                    cfg.PvpCanBeParried.Value = DefaultGooPvpCanBeParried(WeaponCategory.Magic, AttackRole.Primary1);
                }
                if (cfg.PvpKnockbackForceMultiplier != null)
                {
                    // The first pass sets PvP knockback to 0 for every staff. The four staves
                    // named below are set back to 1 by the next loop.
                    cfg.PvpKnockbackForceMultiplier.Value = 0f;
                }
                if (cfg.ProjectileSpeedMultiplier != null)
                {
                    cfg.ProjectileSpeedMultiplier.Value = 1f;
                }
                if (cfg.AoeRadiusMultiplier != null)
                {
                    cfg.AoeRadiusMultiplier.Value = 1f;
                }
                if (cfg.SpreadMultiplier != null)
                {
                    cfg.SpreadMultiplier.Value = DefaultGooStaffSpreadMultiplier(cfg.PrefabName);
                }
                if (cfg.ShieldHealthMultiplier != null)
                {
                    cfg.ShieldHealthMultiplier.Value = 1f;
                }
                if (cfg.DamageTakenFromPlayersMultiplier != null)
                {
                    cfg.DamageTakenFromPlayersMultiplier.Value = 1f;
                }
            }

            if (StaffLightningReloadSpeedMultiplier != null)
            {
                StaffLightningReloadSpeedMultiplier.Value = 1f;
            }
            if (StaffLightningProjectileCountMultiplier != null)
            {
                StaffLightningProjectileCountMultiplier.Value = 1f;
            }
            if (StaffGreenRootsVineDamageMultiplier != null)
            {
                StaffGreenRootsVineDamageMultiplier.Value = 1f;
            }
            if (StaffGreenRootsVineSizeMultiplier != null)
            {
                StaffGreenRootsVineSizeMultiplier.Value = 1f;
            }
            if (StaffGreenRootsVineAttackSpeedMultiplier != null)
            {
                StaffGreenRootsVineAttackSpeedMultiplier.Value = 1f;
            }
            // Second pass for four named staves. For example, a staff in this list that has a
            // knockback entry ends at 1 rather than the 0 from the first pass. A name missing from
            // a dictionary simply skips that part.
            foreach (string staffName in new[] { "StaffOrbofAhri", "StaffSpiritCaller", "StaffFrostOrbs", "StaffThunderBlood" })
            {
                if (StaffConfigs.TryGetValue(staffName, out StaffConfig cfg))
                {
                    if (cfg.PvpKnockbackForceMultiplier != null)
                    {
                        cfg.PvpKnockbackForceMultiplier.Value = 1f;
                    }
                    if (cfg.ProjectileSpeedMultiplier != null)
                    {
                        cfg.ProjectileSpeedMultiplier.Value = 1f;
                    }
                    if (cfg.AoeRadiusMultiplier != null)
                    {
                        cfg.AoeRadiusMultiplier.Value = 1f;
                    }
                    if (cfg.ShieldHealthMultiplier != null)
                    {
                        cfg.ShieldHealthMultiplier.Value = 1f;
                    }
                    if (cfg.DamageTakenFromPlayersMultiplier != null)
                    {
                        cfg.DamageTakenFromPlayersMultiplier.Value = 1f;
                    }
                }
                if (StaffBlockConfigs.TryGetValue(staffName, out StaffBlockConfig blockCfg))
                {
                    // The full reset sets the PvP block-break threshold to 1; the next line then
                    // replaces it with the Magic category default.
                    ResetStaffBlockConfig(blockCfg);
                    blockCfg.PvpBlockBreakThresholdMultiplier.Value = DefaultGooPvpBlockBreakThresholdMultiplier(WeaponCategory.Magic);
                }
                if (StaffShieldActiveConfigs.TryGetValue(staffName, out StaffShieldActiveConfig activeCfg))
                {
                    ResetStaffShieldActiveConfig(activeCfg);
                }
                if (StaffSummonConfigs.TryGetValue(staffName, out StaffSummonConfig cfgSummon))
                {
                    ResetStaffSummonConfig(cfgSummon);
                }
            }

            // Third pass, run after the per-staff resets so it wins. Every staff block config's
            // AttackRotationFactor is set to GcoEnabledParryBaseBonus, replacing the 1 that
            // ResetStaffBlockConfig wrote.
            foreach (StaffBlockConfig cfg in StaffBlockConfigs.Values)
            {
                cfg.AttackRotationFactor.Value = GcoEnabledParryBaseBonus;
            }
            foreach (StaffSummonConfig cfg in StaffSummonConfigs.Values)
            {
                // Also runs after ResetStaffSummonConfig, which had set AttackPlayersInPvp to
                // false; here the preset's value replaces it.
                cfg.AttackPlayersInPvp.Value = DefaultGooSummonAttackPlayersInPvp();
            }
            if (StaffGreenRootsAttackPlayersInPvp != null)
            {
                StaffGreenRootsAttackPlayersInPvp.Value = DefaultGooSummonAttackPlayersInPvp();
            }
            // Replaces the damage and damage-taken values of summon PvP configs. Their
            // StaggerMultiplier is not set in this method.
            foreach (StaffSummonPvpConfig cfg in StaffSummonPvpConfigs.Values)
            {
                cfg.DamageMultiplier.Value = DefaultGooSummonPvpDamageMultiplier();
                cfg.DamageTakenMultiplier.Value = DefaultGooSummonPvpDamageTakenMultiplier();
            }
        }

        /// <summary>
        /// Sets a category's base damage to 1 and makes both attack roles multiply the vanilla
        /// stagger. SetAll takes the primary value first and the secondary value second.
        /// </summary>
        private static void SetStagger(CategoryConfig cfg, float primary, float secondary)
        {
            cfg.BaseDamageMultiplier.Value = 1f;
            cfg.StaggerMode.SetAll(StaggerApplicationMode.MultiplyVanilla, StaggerApplicationMode.MultiplyVanilla);
            cfg.StaggerPowerValue.SetAll(primary, secondary);
        }

        /// <summary>
        /// Copies the per-category hyper-armor rows into each category config for both attack
        /// roles.
        /// </summary>
        private static void SetGooAttackDefenseDefaults()
        {
            foreach (KeyValuePair<WeaponCategory, CategoryConfig> entry in CategoryConfigs)
            {
                // SpearAlt and the dual-wield categories are skipped, so their defense values keep
                // whatever they already held.
                if (entry.Key == WeaponCategory.SpearAlt || IsSmoothbrainDualWieldCategory(entry.Key))
                {
                    continue;
                }

                CategoryConfig cfg = entry.Value;
                GooAttackDefenseRow primary = GooAttackDefense(entry.Key, AttackRole.Primary1);
                GooAttackDefenseRow secondary = GooAttackDefense(entry.Key, AttackRole.Secondary);
                cfg.HyperArmorMode.SetAll(primary.Mode, secondary.Mode);
                cfg.DamageTakenMultiplier.SetAll(primary.DamageTaken, secondary.DamageTaken);
                cfg.StaggerTakenMultiplier.SetAll(primary.StaggerTaken, secondary.StaggerTaken);
                cfg.KnockbackTakenMultiplier.SetAll(primary.KnockbackTaken, secondary.KnockbackTaken);
                // In PvP, hyper-armor damage and knockback taken use the same values as outside
                // PvP. Stagger taken is passed through a slot helper that receives the non-PvP
                // value as input.
                cfg.PvpDamageTakenMultiplierDuringHyperArmor.SetAll(primary.DamageTaken, secondary.DamageTaken);
                cfg.PvpStaggerTakenMultiplierDuringHyperArmor.SetAll(
                    DefaultSlotPvpHyperArmorStaggerTakenMultiplier(entry.Key, AttackRole.Primary1, primary.StaggerTaken),
                    DefaultSlotPvpHyperArmorStaggerTakenMultiplier(entry.Key, AttackRole.Secondary, secondary.StaggerTaken));
                cfg.PvpKnockbackTakenMultiplierDuringHyperArmor.SetAll(primary.KnockbackTaken, secondary.KnockbackTaken);
                cfg.CounterDamageEnabled.SetAll(primary.Counter, secondary.Counter);
                // Both roles use one counter multiplier per category; the PvP counter multiplier
                // is fixed at 1.15 for every category handled here.
                cfg.CounterDamageMultiplier.SetAll(DefaultGooCounterDamageMultiplier(entry.Key), DefaultGooCounterDamageMultiplier(entry.Key));
                cfg.PvpCounterDamageMultiplier.SetAll(1.15f, 1.15f);
            }
        }

        /// <summary>
        /// Scales both role factors by the category's rotation scale before storing them. For
        /// example, Unarmed with primaryFactor 2 stores 2 × 1 = 2, while a category not exempted
        /// stores 2 × GcoEnabledParryBaseBonus.
        /// </summary>
        private static void SetRotationPreset(
            CategoryConfig cfg,
            float primaryFactor,
            float secondaryFactor,
            bool primaryLock,
            bool secondaryLock)
        {
            cfg.AttackRotationFactor.SetAll(
                primaryFactor * GooWeaponAttackRotationScale(cfg.Category),
                secondaryFactor * GooWeaponAttackRotationScale(cfg.Category));
            cfg.LockRotationAfterAttackTrigger.SetAll(primaryLock, secondaryLock);
        }

        /// <summary>
        /// Unarmed, pickaxe, dual axes and dual knives keep a scale of 1; every other category is
        /// scaled by GcoEnabledParryBaseBonus.
        /// </summary>
        private static float GooWeaponAttackRotationScale(WeaponCategory category)
        {
            return category == WeaponCategory.Unarmed ||
                   category == WeaponCategory.Pickaxe ||
                   category == WeaponCategory.DualAxes ||
                   category == WeaponCategory.DualKnives
                ? 1f
                : GcoEnabledParryBaseBonus;
        }

        private static float DefaultGooPrimaryAttackRotationFactor(WeaponCategory category)
        {
            return IsDaggerRotationCategory(category) ? GcoEnabledParryBaseBonus : 1f;
        }

        /// <summary>
        /// Two-handed axes get a secondary factor of 4 and two-handed swords get
        /// GcoEnabledParryBaseBonus; every other category gets 1.
        /// </summary>
        private static float DefaultGooSecondaryAttackRotationFactor(WeaponCategory category)
        {
            switch (category)
            {
                case WeaponCategory.TwoHandedAxe:
                    return 4f;
                case WeaponCategory.TwoHandedSword:
                    return GcoEnabledParryBaseBonus;
                default:
                    return 1f;
            }
        }

        /// <summary>
        /// Sets the secondary rotation factor to 0 for one-handed and two-handed swords only.
        /// </summary>
        private static void SetVanillaZeroNativeAttackRotationDefaults()
        {
            GetConfig(WeaponCategory.OneHandedSword).SecondaryAttackRotationFactor.Value = 0f;
            GetConfig(WeaponCategory.TwoHandedSword).SecondaryAttackRotationFactor.Value = 0f;
        }

        /// <summary>
        /// Opens a batch that can be nested. Only the outermost call, where the depth was 0 before
        /// the increment, clears collected entries and captures and disables SaveOnConfigSet. Inner
        /// calls only raise the depth.
        /// </summary>
        private static void BeginConfigRuntimeRefreshBatch()
        {
            if (_configRuntimeRefreshBatchDepth++ > 0)
            {
                return;
            }

            ConfigRuntimeRefreshBatchEntries.Clear();
            // If there is no instance or config file, nothing is captured, and End will skip
            // restoring the save flag.
            _configRuntimeRefreshBatchFile = Instance?.Config;
            if (_configRuntimeRefreshBatchFile != null)
            {
                _configRuntimeRefreshBatchSaveOnSet = _configRuntimeRefreshBatchFile.SaveOnConfigSet;
                _configRuntimeRefreshBatchFile.SaveOnConfigSet = false;
            }
        }

        /// <summary>
        /// Closes one batch level. Begin, Begin, End, End goes depth 0→1→2→1→0, and only the last
        /// End restores saving and triggers the refresh.
        /// </summary>
        private static void EndConfigRuntimeRefreshBatch()
        {
            // An End without a matching Begin leaves the depth at 0 instead of letting it go
            // negative.
            if (_configRuntimeRefreshBatchDepth == 0)
            {
                return;
            }

            if (--_configRuntimeRefreshBatchDepth > 0)
            {
                return;
            }

            // The captured file is cleared before the flag is restored, so the next outermost
            // Begin captures the file afresh.
            ConfigFile configFile = _configRuntimeRefreshBatchFile;
            _configRuntimeRefreshBatchFile = null;
            if (configFile != null)
            {
                configFile.SaveOnConfigSet = _configRuntimeRefreshBatchSaveOnSet;
            }
            if (ConfigRuntimeRefreshBatchEntries.Count == 0)
            {
                return;
            }

            // Takes a snapshot of the collected entries and clears the set, so the refresh works
            // from a fixed list and the set is empty for the next batch.
            ConfigEntryBase[] entries = ConfigRuntimeRefreshBatchEntries.ToArray();
            ConfigRuntimeRefreshBatchEntries.Clear();
            RefreshRuntimeAfterConfigChanges(entries);
        }

        /// <summary>
        /// Merges each changed entry's refresh flags and checks for a few specific entries, then
        /// runs each matching refresh once no matter how many entries asked for it.
        /// </summary>
        private static void RefreshRuntimeAfterConfigChanges(IEnumerable<ConfigEntryBase> changedEntries)
        {
            if (changedEntries == null)
            {
                return;
            }

            RuntimeRefreshFlags flags = RuntimeRefreshFlags.None;
            bool refreshSledgeStance = false;
            bool refreshSpearMoveset = false;
            bool refreshFallenWarriors = false;
            // If no control is registered, the out value is null. ReferenceEquals against null is
            // false for any real entry, so that check never matches.
            WeaponFeatureControls.TryGetValue((ModFeature.Animation, WeaponCategory.Sledge), out ConfigEntry<bool> sledgeAlternateFlagConfig);
            WeaponFeatureControls.TryGetValue((ModFeature.Animation, WeaponCategory.Spear), out ConfigEntry<bool> spearAlternateFlagConfig);

            foreach (ConfigEntryBase changedEntry in changedEntries)
            {
                flags |= GetRuntimeRefreshFlags(changedEntry);
                refreshFallenWarriors |= ReferenceEquals(changedEntry, FallenWarriorsFollowPvpRules);
                refreshSledgeStance |= ReferenceEquals(changedEntry, SledgeUseAlternateMoveset) ||
                                       ReferenceEquals(changedEntry, sledgeAlternateFlagConfig);
                refreshSpearMoveset |= ReferenceEquals(changedEntry, SpearUseAlternateMoveset) ||
                                       ReferenceEquals(changedEntry, spearAlternateFlagConfig);
            }

            if (ShouldLogDebug("Configuration", "runtime-refresh", 0.5f))
            {
                WriteDebugEvent("Configuration", $"Requested refresh flags={flags}, sledgeStance={refreshSledgeStance}, spearMoveset={refreshSpearMoveset}.");
            }

            if (refreshSledgeStance)
            {
                RefreshSledgeAnimationStates();
            }

            // A fallen-warrior PvP change also refreshes the spear moveset, and it does so before
            // the fallen-warrior stances are refreshed.
            if (refreshSpearMoveset || refreshFallenWarriors)
            {
                RefreshSpearAlternateMoveset();
            }
            if (refreshFallenWarriors)
            {
                RefreshFallenWarriorStances();
            }

            if ((flags & RuntimeRefreshFlags.Attack) != 0)
            {
                ResetTransientAttackRuntimeAfterConfigChange();
            }

            if ((flags & RuntimeRefreshFlags.Blocking) != 0)
            {
                ResetTransientBlockingRuntimeAfterConfigChange();
            }

            if ((flags & RuntimeRefreshFlags.Staff) != 0)
            {
                RefreshKnownStaffSpawnRuntimeTweaks();
            }

            if ((flags & RuntimeRefreshFlags.Character) != 0)
            {
                RefreshAllCharacterRuntimeTweaks();
            }

            if ((flags & RuntimeRefreshFlags.Player) != 0)
            {
                RefreshAllPlayerRuntimeTweaks();
            }

            if ((flags & RuntimeRefreshFlags.EquipmentVisual) != 0)
            {
                RefreshAllWeaponVisualSuppression();
            }

            if ((flags & RuntimeRefreshFlags.AlertedCreatures) != 0)
            {
                ResetOutOfCombatStaminaTracking();
            }
        }

        /// <summary>
        /// Drops all in-flight attack state and per-character attack state, and clears the current
        /// staff AoE source.
        /// </summary>
        private static void ResetTransientAttackRuntimeAfterConfigChange()
        {
            ReleaseAllAttackState();
            ResetCharacterStates(StateReset.AttackConfigReset);
            CurrentStaffAoeSource = null;
        }

        private static void ResetTransientBlockingRuntimeAfterConfigChange()
        {
            ResetCharacterStates(StateReset.BlockingConfigReset);
            ResetPvpBlockArmorContext();
        }

        /// <summary>
        /// Tears down one player's combat state in order: stop the current attack, clean it up,
        /// then clear the humanoid's reference to it. After that it clears queued actions, removes
        /// attack contexts the player owns, and forgets the character's personal state.
        /// </summary>
        private static void ResetPlayerCombatRuntime(Player player)
        {
            Attack currentAttack = HumanoidCurrentAttackRef(player);
            if (currentAttack != null)
            {
                currentAttack.Stop();
                CleanupAttackInstance(currentAttack, player);
                // Assigning here writes through the ref returned by HumanoidCurrentAttackRef, so
                // the player's own field is cleared.
                HumanoidCurrentAttackRef(player) = null;
            }

            ClearHumanoidActionQueueIfPossible(player);
            CleanupOwnedAttackContexts(player, null);
            ForgetCharacter(player, StateReset.PersonalReset);
        }

        /// <summary>
        /// Unlike the flag-driven path, this runs the attack, blocking, player, visual, staff,
        /// sledge and spear refreshes every time. It does not run the character-wide refresh, the
        /// fallen-warrior stance refresh or the stamina tracking reset.
        /// </summary>
        private static void RefreshRuntimeAfterWeaponProfilesChanged()
        {
            ResetTransientAttackRuntimeAfterConfigChange();
            ResetTransientBlockingRuntimeAfterConfigChange();
            RefreshAllPlayerRuntimeTweaks();
            RefreshAllWeaponVisualSuppression();
            RefreshKnownStaffSpawnRuntimeTweaks();
            RefreshSledgeAnimationStates();
            RefreshSpearAlternateMoveset();
        }

        /// <summary>
        /// A null entry gives empty section and key, so the path is just the separator.
        /// </summary>
        private static string BuildConfigSyncPath(ConfigEntryBase entry)
        {
            return BuildConfigSyncPath(entry?.Definition.Section ?? string.Empty, entry?.Definition.Key ?? string.Empty);
        }

        private static string BuildConfigSyncPath(string section, string key)
        {
            return (section ?? string.Empty) + "\u001F" + (key ?? string.Empty);
        }

        /// <summary>
        /// Creates a sync group and keeps its ConfigSync as ConditionalSync. The group's index is
        /// the number of groups that existed before this call.
        /// </summary>
        private void InitializeConditionalConfigSync()
        {
            ConditionalSync = CreateConditionalConfigGroup().Sync;
            ConditionalSyncInitialized = true;
        }

        /// <summary>
        /// Each call creates one more sync group. Index 0 uses ModGuid and ModName; a later index n
        /// gets an id ending in n and a display name numbered n + 1, so index 1 is shown as group
        /// 2.
        /// </summary>
        private static ConditionalConfigGroup CreateConditionalConfigGroup()
        {
            int groupIndex = ConditionalSyncGroups.Count;
            ConfigSync sync = new ConfigSync(
                groupIndex == 0
                    ? ModGuid
                    : "goo.valheim.gooscombatoverhaul.config." + groupIndex.ToString(CultureInfo.InvariantCulture))
            {
                DisplayName = groupIndex == 0 ? ModName : "Goo's Combat Overhaul (config group " + (groupIndex + 1).ToString(CultureInfo.InvariantCulture) + ")",
                CurrentVersion = "2.3.0",
                MinimumRequiredVersion = "2.3.0",
                ModRequired = true,
                AllowClientConfigUpdatesWhenUnlocked = false
            };

            sync.InitialSyncCompleted += ConditionalSyncInitialSyncCompleted;
            sync.SourceOfTruthChanged += ConditionalSyncSourceOfTruthChanged;
            sync.SyncRejected += ConditionalSyncRejected;
            sync.LockStateChanged += ConditionalSyncLockStateChanged;
            // Only the first group listens for server connection resets, so a reset is handled
            // once rather than once per group.
            if (groupIndex == 0)
            {
                sync.ServerConnectionReset += ConditionalSyncServerConnectionReset;
            }

            ConditionalConfigGroup group = new ConditionalConfigGroup(sync);
            // The group is recorded in both lists; the next call relies on
            // ConditionalSyncGroups.Count to pick its index.
            ConditionalSyncGroups.Add(group);
            GcoSyncOwners.Add(sync);
            return group;
        }
    }
}
