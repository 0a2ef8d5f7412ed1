/*
 * Supplies the built-in default tuning for weapon attacks, keyed by weapon category and often by
 * attack role, and writes those defaults into BepInEx config entries. Small lookup functions
 * return floats, modes or defense rows. The preset routines loop over the per-category config
 * dictionaries and assign those lookups to every field. Running-attack hyper armor is found by
 * mapping the alternate movesets onto their base categories, then reading the defense row for the
 * role that the category's running attack uses. Alternate spear entries come from an override
 * table or are copied from the matching Atgeir entry. While PresetValueStagingActive is set,
 * values are recorded in StagedPresetValues instead of being written to the live entries.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using WearNTear = global::WearNTear;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ZendeTra
{
    public sealed partial class ZendeTraPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Writes the preset's sneak and backstab values. The scalar entries are null-checked, but
        /// the three per-category dictionaries are iterated without any check. Jump attacks use
        /// their own lookup, so their backstab values can differ from the running-attack values for
        /// the same category.
        /// </summary>
        private static void ResetBackstabDamageMultipliersToGoo()
        {
            // Each scalar entry is written only when it is non-null, so an unbound entry is
            // skipped instead of throwing a NullReferenceException.
            if (BackstabDamageStackableWithOtherBonuses != null)
                BackstabDamageStackableWithOtherBonuses.Value = true;
            if (GlobalSneakDamageMultiplier != null)
                GlobalSneakDamageMultiplier.Value = 2f;
            if (SneakDamageScalesWithSneakLevel != null)
                SneakDamageScalesWithSneakLevel.Value = true;
            if (SneakDamageScaleBaseMultiplier != null)
                SneakDamageScaleBaseMultiplier.Value = 1f;
            if (SneakDamageMultiplierPerSneakLevel != null)
                SneakDamageMultiplierPerSneakLevel.Value = CloseRangeMinimumRadius;

            // SetAll receives the same per-category value for both of its arguments.
            foreach (KeyValuePair<WeaponCategory, RoleSettings<float>> row in BackstabDamageMultipliers)
                row.Value.SetAll(DefaultGooBackstabDamageMultiplier(row.Key), DefaultGooBackstabDamageMultiplier(row.Key));
            foreach (KeyValuePair<WeaponCategory, RunningAttackConfig> row in RunningAttackConfigs)
                row.Value.BackstabDamageMultiplier.Value = DefaultGooBackstabDamageMultiplier(row.Key);
            // Jump attacks read DefaultGooJumpAttackSneakDamageMultiplier, not the backstab lookup
            // used by the two loops above.
            foreach (KeyValuePair<WeaponCategory, JumpAttackConfig> row in JumpAttackConfigs)
                row.Value.BackstabDamageMultiplier.Value = DefaultGooJumpAttackSneakDamageMultiplier(row.Key);
        }

        /// <summary>
        /// Knife and DualKnives return the shared constant GcoEnabledParryBaseBonus. Every other
        /// category returns 1, which leaves the damage unchanged.
        /// </summary>
        private static float DefaultGooExecutionLocalMultiplier(WeaponCategory category)
        {
            switch (category)
            {
                case WeaponCategory.Knife:
                case WeaponCategory.DualKnives:
                    return GcoEnabledParryBaseBonus;
                default:
                    return 1f;
            }
        }

        /// <summary>
        /// The role argument is ignored, so every role of a category gets the same value as the
        /// execution multiplier that SetRunningAttackPreset writes into
        /// RunningAttackStaggeredEnemyDamageMultipliers.
        /// </summary>
        private static float DefaultGooDamageToStaggeredEnemyMultiplier(WeaponCategory category, AttackRole role)
        {
            return DefaultGooExecutionLocalMultiplier(category);
        }

        /// <summary>
        /// Does nothing unless staging is active. For each synced entry whose section starts with
        /// "Sledge - Alt Moveset" (case-insensitive), it stages the entry's declared DefaultValue.
        /// An entry that already has a staged value keeps it, so values staged earlier in the same
        /// pass win.
        /// </summary>
        private static void ApplyAlternateSledgeInstallationDefaults()
        {
            if (!PresetValueStagingActive)
                return;

            // Distinct() removes repeated references, so an entry stored under several keys is
            // visited only once.
            foreach (ConfigEntryBase entry in GcoConfigSyncEntries.Values.Distinct())
            {
                // Null entries are skipped, and so are entries that IsRunnableCommandEntry
                // reports.
                if (entry == null || IsRunnableCommandEntry(entry))
                    continue;

                // A null section becomes an empty string, which then fails the prefix test instead
                // of throwing.
                string section = entry.Definition.Section ?? string.Empty;
                if (!section.StartsWith("Sledge - Alt Moveset", StringComparison.OrdinalIgnoreCase) ||
                    StagedPresetValues.ContainsKey(entry))
                    continue;

                // The declared default is staged, not the entry's current value, so the alternate
                // sledge moveset returns to its bound defaults.
                StagedPresetValues[entry] = entry.DefaultValue;
            }
        }

        private static bool TryGetAlternateSpearGooOverride(string section, string key, out object value)
        {
            value = null;
            const string prefix = "Spear - Alt Moveset - ";
            return section.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) &&
                AlternateSpearGooOverrides.TryGetValue(section.Substring(prefix.Length) + "\0" + key, out value);
        }

        /// <summary>
        /// For each alternate spear entry, picks a source value. The first choice is an override
        /// whose runtime type equals the entry's SettingType. Failing that, it copies the entry
        /// with the same key in the "Atgeirs - " section that has the same suffix. The result is
        /// staged or written live, depending on PresetValueStagingActive.
        /// </summary>
        private static void ApplyDesignedAlternateSpearPresetValues()
        {
            foreach (ConfigEntryBase target in GcoConfigSyncEntries.Values.Distinct())
            {
                string section = target?.Definition.Section ?? string.Empty;
                const string prefix = "Spear - Alt Moveset - ";
                if (target == null || IsRunnableCommandEntry(target) ||
                    !section.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    continue;

                object sourceValue;
                // For example, "Spear - Alt Moveset - Running Attack" maps to "Atgeirs - Running
                // Attack".
                string localSection = "Atgeirs - " + section.Substring(prefix.Length);
                // An override with a different boxed type, or a null override, fails this check
                // and falls through to the Atgeir copy. This keeps a mismatched object from being
                // assigned to BoxedValue.
                if (!TryGetAlternateSpearGooOverride(section, target.Definition.Key ?? string.Empty, out sourceValue) ||
                    sourceValue?.GetType() != target.SettingType)
                {
                    ConfigEntryBase source;
                    // If no Atgeir entry exists under that path, or its setting type differs, the
                    // target is left unchanged.
                    if (!GcoConfigSyncEntries.TryGetValue(BuildConfigSyncPath(localSection, target.Definition.Key ?? string.Empty), out source) ||
                        source.SettingType != target.SettingType)
                        continue;
                    // During staging, a value already staged for the Atgeir entry is preferred
                    // over its raw local value, so the spear copy follows what the preset is about
                    // to apply.
                    sourceValue = PresetValueStagingActive && StagedPresetValues.TryGetValue(source, out object staged)
                        ? staged
                        : GetRawLocalConfigValue(source);
                }

                // Staging only records the value. Otherwise BoxedValue is assigned right away.
                if (PresetValueStagingActive)
                    StagedPresetValues[target] = sourceValue;
                else
                    target.BoxedValue = sourceValue;
            }
        }

        /// <summary>
        /// Returns 1 for every category; the argument is not used.
        /// </summary>
        private static float DefaultRunningAttackStaminaRateMultiplier(WeaponCategory category)
        {
            return 1f;
        }

        /// <summary>
        /// Returns 1 for every category; the argument is not used.
        /// </summary>
        private static float DefaultJumpAttackStaminaRateMultiplier(WeaponCategory category)
        {
            return 1f;
        }

        /// <summary>
        /// Writes every field of every running-attack config. When enabled, a field gets its Goo
        /// per-category default; when disabled, it mostly gets a neutral value: 1, 0, Off, Disabled
        /// or FullAnimation. damageMultiplier is used only in the disabled case. Some fields are
        /// written the same way in both states: UsedAttack, the counter multipliers,
        /// PvpDamageMultiplier, PvP stagger duration, lunge mode, the noise values, building damage
        /// and the hit-ray geometry.
        /// </summary>
        private static void SetRunningAttackPreset(bool enabled, float damageMultiplier)
        {
            foreach (KeyValuePair<WeaponCategory, RunningAttackConfig> row in RunningAttackConfigs)
            {
                RunningAttackConfig pair = row.Value;
                RunningAttackUsed usedAttack = DefaultRunningAttackUsed(row.Key);
                // The three hyper-armor values are computed once and reused for the PvE fields and
                // for the PvP damage and knockback fields, so those pairs always match.
                float hyperArmorDamageTaken = enabled ? DefaultRunningAttackHyperArmorDamageTakenMultiplier(row.Key) : 1f;
                float hyperArmorStaggerTaken = enabled ? DefaultRunningAttackHyperArmorStaggerTakenMultiplier(row.Key) : 1f;
                float hyperArmorKnockbackTaken = enabled ? DefaultRunningAttackHyperArmorKnockbackTakenMultiplier(row.Key) : 1f;

                pair.Enabled.Value = enabled;
                // Disabled configs get a minimum velocity of 0.
                pair.MinimumVelocity.Value = enabled ? GooRunningAttackMinimumVelocity(row.Key) : 0f;
                pair.UsedAttack.Value = usedAttack;
                pair.DamageMultiplier.Value = enabled ? DefaultRunningAttackDamageMultiplier(row.Key) : damageMultiplier;
                pair.StaggerMultiplier.Value = enabled ? DefaultGooRunningAttackStaggerMultiplier(row.Key) : 1f;
                pair.StaminaRateMultiplier.Value = enabled ? DefaultRunningAttackStaminaRateMultiplier(row.Key) : 1f;
                pair.AnimationSpeedMultiplier.Value = enabled ? DefaultGooRunningAttackAnimationSpeedMultiplier(row.Key) : 1f;
                pair.RecoveryAnimationSpeedMultiplier.Value = enabled ? DefaultRunningAttackRecoveryAnimationSpeedMultiplier(row.Key) : 1f;
                pair.BlockCancelMode.Value = enabled ? BlockCancelMode.AfterHitbox : BlockCancelMode.Disabled;
                pair.BlockCancelAnimationSpeedMultiplier.Value = enabled ? DefaultBlockCancelAnimationSpeedMultiplier(row.Key) : 1f;
                pair.HyperArmorMode.Value = enabled ? DefaultRunningAttackHyperArmorMode(row.Key) : HyperArmorMode.Off;
                pair.DamageTakenMultiplier.Value = hyperArmorDamageTaken;
                pair.StaggerTakenMultiplier.Value = hyperArmorStaggerTaken;
                pair.KnockbackTakenMultiplier.Value = hyperArmorKnockbackTaken;
                pair.PvpDamageTakenMultiplier.Value = hyperArmorDamageTaken;
                // The PvP stagger value is derived from the PvE value just computed. Within this
                // method's inputs, that value is passed through for every category except
                // TwoHandedSword, TwoHandedAxe, SledgeAlt and Atgeir.
                pair.PvpStaggerTakenMultiplier.Value = enabled
                    ? DefaultRunningAttackPvpHyperArmorStaggerTakenMultiplier(row.Key, hyperArmorStaggerTaken)
                    : 1f;
                pair.PvpKnockbackTakenMultiplier.Value = hyperArmorKnockbackTaken;
                // Counter damage is on only when the preset is enabled and the category's
                // running-attack defense row has its Counter flag set.
                pair.CounterDamageEnabled.Value = enabled && DefaultRunningAttackCounterDamageEnabled(row.Key);
                // The counter multiplier is written even when counter damage is off, so it is
                // already in place if the flag is later turned on.
                pair.CounterDamageMultiplier.Value = DefaultRunningAttackCounterDamageMultiplier(row.Key);
                pair.PvpCounterDamageMultiplier.Value = 1.15f;
                pair.HitStopDurationMultiplier.Value = enabled ? DefaultRunningAttackHitStopDurationMultiplier(row.Key) : 1f;
                pair.PvpHitStopDurationMultiplier.Value = enabled ? DefaultRunningAttackPvpHitStopDurationMultiplier(row.Key) : 1f;
                // Enabled running attacks halve chop damage and remove pickaxe damage.
                pair.ChopDamageMultiplier.Value = enabled ? 0.5f : 1f;
                pair.PickaxeDamageMultiplier.Value = enabled ? 0f : 1f;
                // The building-damage and staggered-enemy dictionaries may lack a category;
                // TryGetValue skips those categories instead of throwing.
                if (RunningAttackBuildingDamageMultipliers.TryGetValue(row.Key, out ConfigEntry<float> buildingEntry))
                    buildingEntry.Value = 1f;
                if (RunningAttackStaggeredEnemyDamageMultipliers.TryGetValue(row.Key, out ConfigEntry<float> executionEntry))
                    executionEntry.Value = enabled ? DefaultGooExecutionLocalMultiplier(row.Key) : 1f;
                pair.BackstabDamageMultiplier.Value = enabled
                    ? DefaultGooBackstabDamageMultiplier(row.Key)
                    : DefaultVanillaBackstabLocalMultiplier(row.Key);
                pair.MovementSpeedMultiplier.Value = enabled ? DefaultGooRunningAttackMovementSpeedMultiplier(row.Key) : 1f;
                pair.MovementApplicationMode.Value = enabled ? AttackMovementApplicationMode.BeforeHitbox : AttackMovementApplicationMode.FullAnimation;
                pair.RotationFactor.Value = enabled ? GooWeaponAttackRotationScale(row.Key) : 1f;
                pair.LockRotationAfterAttackTrigger.Value = enabled;
                pair.PvpDamageMultiplier.Value = 1f;
                pair.PvpStaggerMultiplier.Value = enabled ? DefaultGooRunningAttackPvpStaggerMultiplier(row.Key) : 1f;
                pair.PvpStaggerDurationSeconds.Value = DefaultGooRunningAttackPvpStaggerDuration(row.Key);
                pair.PvpKnockbackForceMultiplier.Value = enabled ? 0.1f : 1f;
                pair.KnockbackForceMultiplier.Value = enabled ? DefaultGooKnockbackForceMultiplier(row.Key) : 1f;
                pair.AdrenalineMultiplier.Value = enabled ? DefaultGooAttackAdrenalineMultiplier(row.Key) : 1f;
                pair.LungeDistanceMultiplier.Value = enabled ? DefaultGooRunningAttackLungeDistanceMultiplier(row.Key) : 1f;
                pair.LungeApplicationMode.Value = LungeApplicationMode.BeforeHitbox;
                pair.StartNoiseMultiplier.Value = 1f;
                pair.HitNoiseMultiplier.Value = 1f;
                // SpearAlt borrows Atgeir's hit-ray geometry. Every other category, SledgeAlt
                // included, uses its own.
                WeaponCategory hitRayCategory = row.Key == WeaponCategory.SpearAlt ? WeaponCategory.Atgeir : row.Key;
                pair.RangeMultiplier.Value = DefaultGooRunningAttackHitRayRangeMultiplier(hitRayCategory);
                pair.RayWidthMultiplier.Value = DefaultGooRunningAttackHitRayThicknessMultiplier(hitRayCategory);
                pair.HitboxHeightMultiplier.Value = DefaultGooRunningAttackHitRayStartHeightMultiplier(hitRayCategory);
                pair.OffsetMultiplier.Value = 1f;
                pair.HitboxType.Value = DefaultGooRunningAttackHitboxType(hitRayCategory);
                pair.AngleMultiplier.Value = DefaultGooRunningAttackHitRayAngleMultiplier(hitRayCategory);
                pair.MultiTargetDamagePenalty.Value = DefaultGooRunningAttackMultiTargetDamagePenaltyMode(hitRayCategory);
            }
        }

        /// <summary>
        /// SpearAlt reads its value from the override table. Unboxing throws if that key is missing
        /// or the stored object is not a float. OneHandedSword and Club return the shared constant
        /// SledgeAltDirectHitRayStartHeightDefaultMeters. Categories not listed return 2.5.
        /// </summary>
        private static float DefaultGooRunningAttackLungeDistanceMultiplier(WeaponCategory category)
        {
            switch (category)
            {
                case WeaponCategory.TwoHandedSword: return 5f;
                case WeaponCategory.TwoHandedAxe: return 0f;
                case WeaponCategory.SpearAlt:
                    return (float)AlternateSpearGooOverrides["Running Attack\0Running attack lunge distance multiplier"];
                case WeaponCategory.Atgeir:
                case WeaponCategory.OneHandedAxe: return 3f;
                case WeaponCategory.OneHandedSword:
                case WeaponCategory.Club: return SledgeAltDirectHitRayStartHeightDefaultMeters;
                case WeaponCategory.Unarmed: return 1f;
                default: return 2.5f;
            }
        }

        private static float DefaultBlockCancelAnimationSpeedMultiplier(WeaponCategory category)
        {
            return 1f;
        }

        /// <summary>
        /// Every category except Unarmed has the running attack enabled by default.
        /// </summary>
        private static bool DefaultGooRunningAttackEnabled(WeaponCategory category)
        {
            return category != WeaponCategory.Unarmed;
        }

        /// <summary>
        /// The six listed categories get 0.575, exactly half of the 1.15 that all other categories
        /// get.
        /// </summary>
        private static float DefaultRunningAttackDamageMultiplier(WeaponCategory category)
        {
            switch (category)
            {
                case WeaponCategory.SledgeAlt:
                case WeaponCategory.OneHandedAxe:
                case WeaponCategory.Atgeir:
                case WeaponCategory.OneHandedSword:
                case WeaponCategory.Club:
                case WeaponCategory.Unarmed:
                    return 0.575f;
                default:
                    return 1.15f;
            }
        }


        /// <summary>
        /// Categories not listed, including Sledge and Spear, return 1.
        /// </summary>
        private static float DefaultGooRunningAttackMovementSpeedMultiplier(WeaponCategory category)
        {
            switch (category)
            {
                case WeaponCategory.TwoHandedSword: return 2f;
                case WeaponCategory.TwoHandedAxe: return 1f;
                case WeaponCategory.SledgeAlt: return 1f;
                case WeaponCategory.OneHandedAxe: return 3f;
                case WeaponCategory.Atgeir: return 2f;
                case WeaponCategory.OneHandedSword: return 3f;
                case WeaponCategory.Club: return 3f;
                case WeaponCategory.Unarmed: return 2.5f;
                case WeaponCategory.Knife:
                case WeaponCategory.DualKnives: return 2f;
                default: return 1f;
            }
        }

        /// <summary>
        /// Unarmed is listed explicitly but returns the same 1 as the default branch.
        /// </summary>
        private static float DefaultGooRunningAttackAnimationSpeedMultiplier(WeaponCategory category)
        {
            switch (category)
            {
                case WeaponCategory.OneHandedAxe:
                    return 1.4f;
                case WeaponCategory.TwoHandedSword:
                    return 1.2f;
                case WeaponCategory.Atgeir:
                    return 1.1f;
                case WeaponCategory.Unarmed:
                    return 1f;
                default:
                    return 1f;
            }
        }

        /// <summary>
        /// The Secondary role and the other roles have separate tables. For Secondary,
        /// OneHandedSword and Club give 0.8 and TwoHandedSword gives 1.25. For any other role, only
        /// OneHandedAxe differs, at 0.8. So OneHandedAxe with Secondary returns 1.
        /// </summary>
        private static float DefaultGooRecoveryAnimationSpeedMultiplier(WeaponCategory category, AttackRole role)
        {
            bool secondary = role == AttackRole.Secondary;
            if (secondary)
            {
                switch (category)
                {
                    case WeaponCategory.OneHandedSword:
                    case WeaponCategory.Club:
                        return 0.8f;
                    case WeaponCategory.TwoHandedSword:
                        return 1.25f;
                }

                return 1f;
            }

            switch (category)
            {
                case WeaponCategory.OneHandedAxe:
                    return 0.8f;
                default:
                    return 1f;
            }
        }

        /// <summary>
        /// Most listed categories return 1 for every role. Three categories depend on the role:
        /// TwoHandedAxe gives 0.2 for Secondary and 0 otherwise, Sledge gives 1 only for Primary1,
        /// and Unarmed gives 0 only for Secondary. Categories not listed return 0.
        /// </summary>
        private static float DefaultGooAttackMovementModifier(WeaponCategory category, AttackRole role)
        {
            switch (category)
            {
                case WeaponCategory.Pickaxe:
                case WeaponCategory.DualWieldAxes:
                case WeaponCategory.DualWieldSwords:
                case WeaponCategory.DualWieldDaggers:
                case WeaponCategory.DualWieldClubs:
                case WeaponCategory.Atgeir:
                case WeaponCategory.OneHandedAxe:
                case WeaponCategory.Knife:
                case WeaponCategory.DualKnives:
                case WeaponCategory.SpearAlt:
                    return 1f;
                case WeaponCategory.TwoHandedAxe:
                    return role == AttackRole.Secondary ? 0.2f : 0f;
                case WeaponCategory.Sledge:
                    return role == AttackRole.Primary1 ? 1f : 0f;
                case WeaponCategory.Unarmed:
                    return role == AttackRole.Secondary ? 0f : 1f;
                default:
                    return 0f;
            }
        }

        /// <summary>
        /// Lunge distance per category and role. For example, TwoHandedSword gives 2.8, 3 and 2.5
        /// for Primary1 to Primary3, and 2 for anything else. OneHandedSword and Club give 2 for
        /// Secondary, 1.8 for Primary2 and Primary4, and the shared constant for the rest. Sledge
        /// gives 1 for Primary1 and Secondary and 2 otherwise.
        /// </summary>
        private static float DefaultGooLungeDistanceMultiplier(WeaponCategory category, AttackRole role)
        {
            bool secondary = role == AttackRole.Secondary;
            switch (category)
            {
                case WeaponCategory.TwoHandedSword:
                    switch (role)
                    {
                        case AttackRole.Primary3: return 2.5f;
                        case AttackRole.Primary2: return 3f;
                        case AttackRole.Primary1: return 2.8f;
                        default: return 2f;
                    }
                case WeaponCategory.TwoHandedAxe:
                case WeaponCategory.SledgeAlt:
                case WeaponCategory.Other:
                    return 2f;
                case WeaponCategory.DualAxes:
                    // The DualAxes Secondary value is the shared constant
                    // GooRollAttackPrimary1Share.
                    return secondary ? GooRollAttackPrimary1Share : 2f;
                case WeaponCategory.Atgeir:
                case WeaponCategory.SpearAlt:
                    return secondary ? 1f : 2f;
                case WeaponCategory.OneHandedSword:
                case WeaponCategory.Club:
                    return secondary ? 2f : (role == AttackRole.Primary2 || role == AttackRole.Primary4 ? 1.8f : GcoEnabledParryBaseBonus);
                case WeaponCategory.OneHandedAxe:
                    return secondary ? 2f : 2.5f;
                case WeaponCategory.Knife:
                case WeaponCategory.DualKnives:
                    return secondary ? GcoEnabledParryBaseBonus : 2f;
                case WeaponCategory.Spear:
                    return role == AttackRole.Primary1 ? 1f : 2f;
                case WeaponCategory.Unarmed:
                    switch (role)
                    {
                        case AttackRole.Primary1: return GcoEnabledParryBaseBonus;
                        case AttackRole.Primary2: return 1f;
                        default: return 2f;
                    }
                case WeaponCategory.Sledge:
                    return role == AttackRole.Primary1 || secondary ? 1f : 2f;
                default:
                    return 1f;
            }
        }

        /// <summary>
        /// Secondary attacks of OneHandedAxe and DualAxes use GcoEnabledParryBaseBonus.
        /// OneHandedSword and Club use SledgeAltDirectHitRayStartHeightDefaultMeters. TwoHandedAxe
        /// speeds up only Primary1, to 1.1. Categories not listed return 1.
        /// </summary>
        private static float DefaultGooAttackAnimationSpeedMultiplier(WeaponCategory category, AttackRole role)
        {
            bool secondary = role == AttackRole.Secondary;
            switch (category)
            {
                case WeaponCategory.OneHandedAxe:
                    return secondary ? GcoEnabledParryBaseBonus : 1.2f;
                case WeaponCategory.DualAxes:
                    return secondary ? GcoEnabledParryBaseBonus : 1f;
                case WeaponCategory.Sledge:
                case WeaponCategory.Unarmed:
                    return 1.2f;
                case WeaponCategory.OneHandedSword:
                case WeaponCategory.Club:
                    return secondary ? SledgeAltDirectHitRayStartHeightDefaultMeters : 1f;
                case WeaponCategory.TwoHandedAxe:
                    return role == AttackRole.Primary1 ? 1.1f : 1f;
                case WeaponCategory.Spear:
                    return secondary ? 1.2f : 1f;
                default:
                    return 1f;
            }
        }

        /// <summary>
        /// OneHandedAxe Secondary gets 0.7. Primary attacks of the one-handed and two-handed axes
        /// get 0.8. Everything else falls back to the per-category chop value.
        /// </summary>
        private static float DefaultGooChopDamageMultiplier(WeaponCategory category, AttackRole role)
        {
            if (category == WeaponCategory.OneHandedAxe && role == AttackRole.Secondary)
                return 0.7f;
            // The <= test depends on the declared order of AttackRole: any role whose value is at
            // most Primary4 counts as a primary here.
            bool oneHandedAxePrimary = category == WeaponCategory.OneHandedAxe && role <= AttackRole.Primary4;
            bool twoHandedAxePrimary = category == WeaponCategory.TwoHandedAxe && role <= AttackRole.Primary4;
            return oneHandedAxePrimary || twoHandedAxePrimary ? 0.8f : DefaultChopDamageMultiplier(category);
        }

        /// <summary>
        /// Only the four axe categories can chop by default; all others return 0.
        /// </summary>
        private static float DefaultChopDamageMultiplier(WeaponCategory category)
        {
            switch (category)
            {
                case WeaponCategory.OneHandedAxe:
                case WeaponCategory.TwoHandedAxe:
                case WeaponCategory.DualAxes:
                case WeaponCategory.DualWieldAxes:
                    return 1f;
                default:
                    return 0f;
            }
        }

        /// <summary>
        /// Forwards to the vanilla table, so the Goo and vanilla pickaxe defaults are the same: 1
        /// for Pickaxe and Other, 0 for everything else.
        /// </summary>
        private static float DefaultPickaxeDamageMultiplier(WeaponCategory category)
        {
            return VanillaPickaxeDamageMultiplier(category);
        }

        private static float VanillaPickaxeDamageMultiplier(WeaponCategory category)
        {
            switch (category)
            {
                case WeaponCategory.Pickaxe:
                case WeaponCategory.Other:
                    return 1f;
                default:
                return 0f;
            }
        }

        /// <summary>
        /// Both sword categories return GooTowerShieldSoulsLikeBlockStaminaBaseRate, and
        /// TwoHandedAxe returns GooRollAttackPrimary1Share. Categories not listed return 1.
        /// </summary>
        private static float DefaultGooHitStopDurationMultiplier(WeaponCategory category)
        {
            switch (category)
            {
                case WeaponCategory.TwoHandedSword:
                case WeaponCategory.OneHandedSword:
                    return GooTowerShieldSoulsLikeBlockStaminaBaseRate;
                case WeaponCategory.TwoHandedAxe: return GooRollAttackPrimary1Share;
                case WeaponCategory.DualAxes: return 0.7f;
                case WeaponCategory.Atgeir:
                case WeaponCategory.OneHandedAxe:
                case WeaponCategory.Spear:
                case WeaponCategory.Unarmed:
                    return 0.8f;
                default:
                    return 1f;
            }
        }

        /// <summary>
        /// Only TwoHandedAxe Primary3 differs from the per-category value, with 5.
        /// </summary>
        private static float DefaultGooHitStopDurationMultiplier(WeaponCategory category, AttackRole role)
        {
            return category == WeaponCategory.TwoHandedAxe && role == AttackRole.Primary3
                ? 5f
                : DefaultGooHitStopDurationMultiplier(category);
        }

        /// <summary>
        /// Converts the category's default running attack into the role whose defense and tuning
        /// rows it uses.
        /// </summary>
        private static AttackRole DefaultRunningAttackRole(WeaponCategory category)
        {
            return RoleFromRunningAttackUsed(DefaultRunningAttackUsed(category));
        }

        /// <summary>
        /// Returns the defense row for a category and role. The row supplies Mode, DamageTaken,
        /// StaggerTaken, KnockbackTaken and Counter to the running-attack helpers. Spear Secondary,
        /// the primaries of OneHandedSword and OneHandedAxe, and any category not listed get
        /// NoGooAttackDefense.
        /// </summary>
        private static GooAttackDefenseRow GooAttackDefense(WeaponCategory category, AttackRole role)
        {
            bool secondary = role == AttackRole.Secondary;
            switch (category)
            {
                case WeaponCategory.TwoHandedSword:
                    return secondary
                        ? new GooAttackDefenseRow(HyperArmorMode.BeforeHitRayEnd, 0.8f, 0.55f, 0f, true)
                        : new GooAttackDefenseRow(HyperArmorMode.BeforeHitRayEnd, 0.8f, 0.55f, 0f, false);
                case WeaponCategory.TwoHandedAxe:
                case WeaponCategory.Sledge:
                case WeaponCategory.SledgeAlt:
                    return secondary
                        ? new GooAttackDefenseRow(HyperArmorMode.DuringHitRay, 0.8f, 0f, 0f, false)
                        : new GooAttackDefenseRow(HyperArmorMode.BeforeHitRayEnd, 0.8f, 0.55f, 0f, false);
                case WeaponCategory.Atgeir:
                    return secondary
                        ? new GooAttackDefenseRow(HyperArmorMode.BeforeHitRayEnd, GooRollAttackPrimary1Share, 1f, 1f, false)
                        : new GooAttackDefenseRow(HyperArmorMode.BeforeHitRayEnd, GooRollAttackPrimary1Share, SledgeAltDirectHitRayThicknessDefaultMeters, 1f, true);
                case WeaponCategory.OneHandedSword:
                    return secondary ? new GooAttackDefenseRow(HyperArmorMode.BeforeHitRayEnd, 1f, 1f, 0f, true) : NoGooAttackDefense;
                case WeaponCategory.OneHandedAxe:
                    return secondary ? new GooAttackDefenseRow(HyperArmorMode.BeforeHitRayEnd, 1f, 1f, 0f, false) : NoGooAttackDefense;
                case WeaponCategory.Club:
                    return secondary
                        ? new GooAttackDefenseRow(HyperArmorMode.BeforeHitRayEnd, 1f, 1f, 0f, false)
                        : new GooAttackDefenseRow(HyperArmorMode.DuringHitRay, GooRollAttackPrimary1Share, SledgeAltDirectHitRayThicknessDefaultMeters, 1f, false);
                case WeaponCategory.Spear:
                    return secondary ? NoGooAttackDefense : new GooAttackDefenseRow(HyperArmorMode.Off, 1f, 1f, 1f, true);
                default:
                    return NoGooAttackDefense;
            }
        }

        // SpearAlt mirrors Atgeir and SledgeAlt mirrors TwoHandedAxe.
        private static WeaponCategory SpecialAttackDesignCategory(WeaponCategory category)
        {
            switch (category)
            {
                case WeaponCategory.SledgeAlt: return WeaponCategory.TwoHandedAxe;
                case WeaponCategory.SpearAlt: return WeaponCategory.Atgeir;
                default: return category;
            }
        }
        /// <summary>
        /// The two two-handed categories take the fixed, weaker running hyper-armor values instead
        /// of their defense row.
        /// </summary>
        private static bool UsesWeakerRunningHyperArmor(WeaponCategory category)
        {
            return category == WeaponCategory.TwoHandedSword || category == WeaponCategory.TwoHandedAxe;
        }
        /// <summary>
        /// Only TwoHandedAxe. Callers check this before the weaker-armor test, so TwoHandedAxe
        /// never reaches that path.
        /// </summary>
        private static bool HasHitRayRunningAttackHyperArmor(WeaponCategory category)
        {
            return category == WeaponCategory.TwoHandedAxe;
        }

        /// <summary>
        /// Maps the alternate movesets onto their base categories, then reads the row for the base
        /// category's running-attack role. Club always gets NoGooAttackDefense here, even though
        /// GooAttackDefense has Club rows.
        /// </summary>
        private static GooAttackDefenseRow RunningAttackDefense(WeaponCategory category)
        {
            category = SpecialAttackDesignCategory(category);
            return category != WeaponCategory.Club
                ? GooAttackDefense(category, DefaultRunningAttackRole(category))
                : NoGooAttackDefense;
        }

        /// <summary>
        /// The checks run in order. TwoHandedAxe gets DuringHitRay. TwoHandedSword gets
        /// BeforeHitRayEnd, and so does SledgeAlt, because the first test sees SledgeAlt itself but
        /// the second sees its mapping, TwoHandedAxe. All other categories use their row's mode.
        /// </summary>
        private static HyperArmorMode DefaultRunningAttackHyperArmorMode(WeaponCategory category)
        {
            if (HasHitRayRunningAttackHyperArmor(category))
                return HyperArmorMode.DuringHitRay;
            return UsesWeakerRunningHyperArmor(SpecialAttackDesignCategory(category))
                ? HyperArmorMode.BeforeHitRayEnd
                : RunningAttackDefense(category).Mode;
        }

        /// <summary>
        /// TwoHandedAxe reads its own Primary1 row no matter which role its running attack uses.
        /// The weaker categories get 0.8. The rest read their row.
        /// </summary>
        private static float DefaultRunningAttackHyperArmorDamageTakenMultiplier(WeaponCategory category)
        {
            if (HasHitRayRunningAttackHyperArmor(category))
                return GooAttackDefense(WeaponCategory.TwoHandedAxe, AttackRole.Primary1).DamageTaken;
            return UsesWeakerRunningHyperArmor(SpecialAttackDesignCategory(category)) ? 0.8f : RunningAttackDefense(category).DamageTaken;
        }

        /// <summary>
        /// TwoHandedAxe reads its Primary1 row. After mapping, TwoHandedSword, TwoHandedAxe
        /// (reached from SledgeAlt) and Atgeir (reached from SpearAlt) reuse the jump-attack table.
        /// For example, SledgeAlt maps to TwoHandedAxe, which gives 0.55.
        /// </summary>
        private static float DefaultRunningAttackHyperArmorStaggerTakenMultiplier(WeaponCategory category)
        {
            if (HasHitRayRunningAttackHyperArmor(category))
                return GooAttackDefense(WeaponCategory.TwoHandedAxe, AttackRole.Primary1).StaggerTaken;
            category = SpecialAttackDesignCategory(category);
            return category == WeaponCategory.TwoHandedSword || category == WeaponCategory.TwoHandedAxe || category == WeaponCategory.Atgeir
                ? DefaultJumpAttackHyperArmorStaggerTakenMultiplier(category)
                : RunningAttackDefense(category).StaggerTaken;
        }

        /// <summary>
        /// The two two-handed categories get 0.1. Every other category passes the PvE value
        /// through, and 1 is used when no value is given.
        /// </summary>
        private static float DefaultPvpHyperArmorStaggerTakenMultiplier(WeaponCategory category, float pveMultiplier = 1f)
        {
            return category == WeaponCategory.TwoHandedSword || category == WeaponCategory.TwoHandedAxe
                ? 0.1f
                : pveMultiplier;
        }

        /// <summary>
        /// Both alternate movesets get 0.2. Atgeir and Club get 0.1 for their primaries. For
        /// Secondary they fall to the general rule, which returns the PvE value for them.
        /// </summary>
        private static float DefaultSlotPvpHyperArmorStaggerTakenMultiplier(WeaponCategory category, AttackRole role, float pveMultiplier)
        {
            switch (category)
            {
                case WeaponCategory.SpearAlt:
                case WeaponCategory.SledgeAlt:
                    return 0.2f;
                case WeaponCategory.Atgeir:
                case WeaponCategory.Club:
                    return role == AttackRole.Secondary
                        ? DefaultPvpHyperArmorStaggerTakenMultiplier(category, pveMultiplier)
                        : 0.1f;
                default:
                    return DefaultPvpHyperArmorStaggerTakenMultiplier(category, pveMultiplier);
            }
        }

        /// <summary>
        /// SledgeAlt gives 0.2 and Atgeir gives 0.1. TwoHandedAxe gives 1, TwoHandedSword gives 0.1
        /// through the general rule, and every other category, SpearAlt included since it is not
        /// mapped here, passes the PvE value through.
        /// </summary>
        private static float DefaultRunningAttackPvpHyperArmorStaggerTakenMultiplier(WeaponCategory category, float pveMultiplier)
        {
            switch (category)
            {
                case WeaponCategory.SledgeAlt:
                    return 0.2f;
                case WeaponCategory.Atgeir:
                    return 0.1f;
                default:
                    return HasHitRayRunningAttackHyperArmor(category) ? 1f : DefaultPvpHyperArmorStaggerTakenMultiplier(category, pveMultiplier);
            }
        }

        /// <summary>
        /// Atgeir returns the shared constant SledgeAltDirectHitRayThicknessDefaultMeters, and
        /// categories not listed return 1.
        /// </summary>
        private static float DefaultJumpAttackHyperArmorStaggerTakenMultiplier(WeaponCategory category)
        {
            switch (category)
            {
                case WeaponCategory.TwoHandedSword:
                case WeaponCategory.TwoHandedAxe:
                    return 0.55f;
                case WeaponCategory.Atgeir:
                    return SledgeAltDirectHitRayThicknessDefaultMeters;
                default:
                    return 1f;
            }
        }
        /// <summary>
        /// TwoHandedAxe reads its Primary1 row. TwoHandedSword and SledgeAlt take 1. The rest read
        /// their mapped running-attack row.
        /// </summary>
        private static float DefaultRunningAttackHyperArmorKnockbackTakenMultiplier(WeaponCategory category)
        {
            if (HasHitRayRunningAttackHyperArmor(category))
                return GooAttackDefense(WeaponCategory.TwoHandedAxe, AttackRole.Primary1).KnockbackTaken;
            return UsesWeakerRunningHyperArmor(SpecialAttackDesignCategory(category)) ? 1f : RunningAttackDefense(category).KnockbackTaken;
        }

        /// <summary>
        /// Club always receives NoGooAttackDefense's flag, because RunningAttackDefense gives Club
        /// no row of its own.
        /// </summary>
        private static bool DefaultRunningAttackCounterDamageEnabled(WeaponCategory category)
        {
            return RunningAttackDefense(category).Counter;
        }

        /// <summary>
        /// Spear uses GcoEnabledParryBaseBonus, and every other category uses
        /// SledgeAltDirectHitRayStartHeightDefaultMeters.
        /// </summary>
        private static float DefaultGooCounterDamageMultiplier(WeaponCategory category)
        {
            return category == WeaponCategory.Spear
                ? GcoEnabledParryBaseBonus
                : SledgeAltDirectHitRayStartHeightDefaultMeters;
        }

        /// <summary>
        /// SpearAlt reads the override table, and unboxing throws if the entry is missing or not a
        /// float. Other categories are mapped first, so SledgeAlt resolves through TwoHandedAxe.
        /// </summary>
        private static float DefaultRunningAttackCounterDamageMultiplier(WeaponCategory category)
        {
            return category == WeaponCategory.SpearAlt
                ? (float)AlternateSpearGooOverrides["Running Attack\0Running attack counter damage multiplier"]
                : DefaultGooCounterDamageMultiplier(SpecialAttackDesignCategory(category));
        }

        /// <summary>
        /// Sledge and SledgeAlt share TwoHandedAxe's hit-stop. This calls the overload without a
        /// role, so TwoHandedAxe's Primary3 value of 5 never applies to running attacks.
        /// </summary>
        private static float DefaultRunningAttackHitStopDurationMultiplier(WeaponCategory category)
        {
            if (category == WeaponCategory.SledgeAlt || category == WeaponCategory.Sledge)
                category = WeaponCategory.TwoHandedAxe;
            return DefaultGooHitStopDurationMultiplier(category);
        }

        /// <summary>
        /// The two-handed weapons, Pickaxe and OneHandedAxe get the shortest PvP hit-stop, 0.3.
        /// Categories not listed return 1.
        /// </summary>
        private static float DefaultGooPvpHitStopDurationMultiplier(WeaponCategory category)
        {
            switch (category)
            {
                case WeaponCategory.DualAxes:
                case WeaponCategory.Knife:
                case WeaponCategory.DualKnives:
                    return 1f;
                case WeaponCategory.Atgeir:
                case WeaponCategory.OneHandedSword:
                case WeaponCategory.Club:
                case WeaponCategory.Spear:
                case WeaponCategory.Unarmed:
                    return 0.8f;
                case WeaponCategory.TwoHandedSword:
                case WeaponCategory.TwoHandedAxe:
                case WeaponCategory.Pickaxe:
                case WeaponCategory.OneHandedAxe:
                    return 0.3f;
                default:
                    return 1f;
            }
        }

        /// <summary>
        /// Keeps the same TwoHandedAxe Primary3 exception as the PvE overload, also with 5.
        /// </summary>
        private static float DefaultGooPvpHitStopDurationMultiplier(WeaponCategory category, AttackRole role)
        {
            return category == WeaponCategory.TwoHandedAxe && role == AttackRole.Primary3
                ? 5f
                : DefaultGooPvpHitStopDurationMultiplier(category);
        }
    }
}
