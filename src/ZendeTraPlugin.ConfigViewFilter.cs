/*
 * Supplies per-weapon, per-attack defaults for hit-ray thickness, start height, angle, hitbox type
 * and multi-target penalty, writes preset defaults into jump, running and PvP config entries, and
 * filters the Configuration Manager (F1) setting list. BindConfigView binds four local view
 * settings; InitializeConfigViewScopes precomputes a ConfigViewScope for each owned entry from its
 * layout placement, and MatchesConfigView tests that scope against the current view settings. The
 * prefix, whose parameter names follow Harmony's injection convention, swaps the manager's
 * _allSettings list for a filtered copy and keeps the real list in __state; the finalizer writes
 * it back. Changing a view setting queues a coroutine that calls the remembered rebuild method one
 * frame later, using the shared fields _configurationManagerView, _configurationManagerRebuild and
 * _configurationViewRefreshQueued.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using ConditionalConfigSync;
using HarmonyLib;
using UnityEngine;
using Behaviour = UnityEngine.Behaviour;

namespace ZendeTra
{
    public sealed partial class ZendeTraPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Builds the hit-ray thickness default in three stages: an Atgeir override, a per-category
        /// table applied only to vanilla roles, and a final horizontal bonus. Non-vanilla roles
        /// skip the table and start at 1.
        /// </summary>
        private static float DefaultGooHitRayThicknessMultiplier(
            WeaponCategory category,
            AttackRole role)
        {
            // Atgeir returns 2 for every role before the vanilla-role check, so it never reaches
            // the table or the horizontal bonus.
            if (category == WeaponCategory.Atgeir)
            {
                return 2f;
            }

            var vanilla = IsVanillaAttackRole(category, role);
            var multiplier = 1f;
            if (vanilla)
            {
                var secondary = role == AttackRole.Secondary;
                // Worked cases: TwoHandedAxe gives 1.4 for Primary3, 1 for Secondary and 1.25 for
                // the other primaries; Club gives 1.4 for Primary1 and Primary2, and 1.67 for
                // Primary3, Primary4 and Secondary.
                multiplier = category switch
                {
                    WeaponCategory.DualAxes => secondary ? 0.55f : 2.2f,
                    WeaponCategory.OneHandedAxe => secondary ? 1f : 1.67f,
                    WeaponCategory.Spear => role == AttackRole.Primary1 ? 1.2f : 1f,
                    WeaponCategory.TwoHandedAxe =>
                        role == AttackRole.Primary3 ? 1.4f :
                        secondary ? 1f :
                        1.25f,
                    WeaponCategory.TwoHandedSword =>
                        role == AttackRole.Primary3 ? 2f : 1f,
                    WeaponCategory.Club => role == AttackRole.Primary1 || role == AttackRole.Primary2 ? 1.4f : 1.67f,
                    WeaponCategory.Knife => secondary ? 3f : 2f,
                    WeaponCategory.DualKnives => 2f,
                    WeaponCategory.Unarmed => secondary ? 1f : 2.5f,
                    _ => 1f
                };
            }

            // The bonus applies only when the multiplier is still exactly 1, which covers
            // non-vanilla roles and table entries of 1. For example, Spear Primary2 keeps 1 from
            // the table and becomes 1.15 only if its category takes the bonus and its default
            // hitbox is Horizontal. Spear Primary1 stays at 1.2.
            return multiplier == 1f &&
                   UsesGooHorizontalHitRayThicknessBonus(category) &&
                   DefaultGooHitboxType(category, role) == AttackHitboxType.Horizontal
                ? 1.15f
                : multiplier;
        }

        /// <summary>
        /// Non-vanilla roles always get 1. Vanilla roles read a per-category table, and some cells
        /// reuse named constants rather than literals.
        /// </summary>
        private static float DefaultGooHitRayStartHeightMultiplier(
            WeaponCategory category,
            AttackRole role)
        {
            if (!IsVanillaAttackRole(category, role))
            {
                return 1f;
            }

            var secondary = role == AttackRole.Secondary;
            // OneHandedSword and TwoHandedSword share one arm: Primary3 gives 1.6 and every other
            // role gives 1. Knife and DualKnives give 2 for Secondary.
            return category switch
            {
                WeaponCategory.DualAxes => secondary ? 1.8f : SledgeAltDirectHitRayStartHeightDefaultMeters,
                WeaponCategory.TwoHandedAxe =>
                    role == AttackRole.Primary3 ? GcoEnabledParryBaseBonus :
                    secondary ? 1f :
                    SledgeAltDirectHitRayStartHeightDefaultMeters,
                WeaponCategory.TwoHandedSword or WeaponCategory.OneHandedSword =>
                    role == AttackRole.Primary3 ? 1.6f :
                    1f,
                WeaponCategory.OneHandedAxe => secondary ? 1f : GcoEnabledParryBaseBonus,
                WeaponCategory.Club => role == AttackRole.Primary1 || role == AttackRole.Primary2 ? 1.25f : 2f,
                WeaponCategory.Knife or WeaponCategory.DualKnives => secondary ? 2f : GcoEnabledParryBaseBonus,
                _ => 1f
            };
        }

        /// <summary>
        /// Angle default. Non-vanilla roles get 1. For example, TwoHandedSword gives 0.5 for
        /// Primary3, 1 for Secondary and 1.4 for the remaining primaries.
        /// </summary>
        private static float DefaultGooHitRayAngleMultiplier(WeaponCategory category, AttackRole role)
        {
            if (!IsVanillaAttackRole(category, role))
            {
                return 1f;
            }

            return category switch
            {
                WeaponCategory.TwoHandedAxe =>
                    role == AttackRole.Primary1 || role == AttackRole.Primary2
                        ? GcoEnabledParryBaseBonus
                        : 1f,
                WeaponCategory.TwoHandedSword => role switch
                {
                    AttackRole.Secondary => 1f,
                    AttackRole.Primary3 => 0.5f,
                    _ => 1.4f
                },
                WeaponCategory.OneHandedSword => role switch
                {
                    AttackRole.Secondary => 1f,
                    AttackRole.Primary3 => 0.7f,
                    _ => 1.2f
                },
                WeaponCategory.Club => role switch
                {
                    AttackRole.Secondary => 2f,
                    AttackRole.Primary3 => 0.7f,
                    _ => 1f
                },
                WeaponCategory.Atgeir =>
                    role == AttackRole.Primary1 ? 0.8f : 1f,
                _ => 1f
            };
        }

        /// <summary>
        /// Non-vanilla roles go straight to DefaultGooBaseHitboxType. For vanilla roles, the pairs
        /// picked out by the switch return Vertical and every other pair falls back to the base
        /// type. For example, Spear Primary1 returns Vertical, while Spear Primary2 returns the
        /// base value.
        /// </summary>
        private static AttackHitboxType DefaultGooHitboxType(WeaponCategory category, AttackRole role)
        {
            if (!IsVanillaAttackRole(category, role))
            {
                return DefaultGooBaseHitboxType(category, role);
            }

            var horizontal = category switch
            {
                WeaponCategory.TwoHandedSword or WeaponCategory.TwoHandedAxe or WeaponCategory.OneHandedSword =>
                    role == AttackRole.Primary3,
                WeaponCategory.Spear => role == AttackRole.Primary1,
                WeaponCategory.Club =>
                    role == AttackRole.Primary3 || role == AttackRole.Secondary,
                _ => false
            };

            return horizontal ? AttackHitboxType.Vertical : DefaultGooBaseHitboxType(category, role);
        }

        private static AttackMultiTargetDamagePenaltyMode DefaultGooAttackMultiTargetDamagePenaltyMode(
            WeaponCategory category,
            AttackRole role)
        {
            // SledgeAlt is remapped before both the vanilla check and the lookup, so it always
            // gets the same penalty mode as TwoHandedAxe for the same role.
            if (category == WeaponCategory.SledgeAlt)
            {
                category = WeaponCategory.TwoHandedAxe;
            }

            return IsVanillaAttackRole(category, role)
                ? DefaultGooMultiTargetDamagePenaltyModeForHitThrough(category, role)
                : DefaultGooBaseMultiTargetDamagePenaltyMode(category, role);
        }

        /// <summary>
        /// Each running-attack helper resolves the running role through DefaultRunningAttackRole
        /// and then delegates to the matching per-role default.
        /// </summary>
        private static float DefaultGooRunningAttackHitRayRangeMultiplier(WeaponCategory category)
        {
            return DefaultGooHitRayRangeMultiplier(category, DefaultRunningAttackRole(category));
        }

        private static float DefaultGooRunningAttackHitRayThicknessMultiplier(WeaponCategory category)
        {
            var role = DefaultRunningAttackRole(category);
            // The extra vanilla check makes non-vanilla running roles return exactly 1. Without
            // it, they would still pick up the Atgeir value of 2 or the 1.15 horizontal bonus
            // inside the per-role method.
            return IsVanillaAttackRole(category, role)
                ? DefaultGooHitRayThicknessMultiplier(category, role)
                : 1f;
        }

        private static float DefaultGooRunningAttackHitRayStartHeightMultiplier(WeaponCategory category)
        {
            return DefaultGooHitRayStartHeightMultiplier(category, DefaultRunningAttackRole(category));
        }

        private static float DefaultGooRunningAttackHitRayAngleMultiplier(WeaponCategory category)
        {
            return DefaultGooHitRayAngleMultiplier(category, DefaultRunningAttackRole(category));
        }

        private static AttackHitboxType DefaultGooRunningAttackHitboxType(WeaponCategory category)
        {
            return DefaultGooHitboxType(category, DefaultRunningAttackRole(category));
        }

        private static AttackMultiTargetDamagePenaltyMode DefaultGooRunningAttackMultiTargetDamagePenaltyMode(
            WeaponCategory category)
        {
            return DefaultGooAttackMultiTargetDamagePenaltyMode(category, DefaultRunningAttackRole(category));
        }

        private static float DefaultGooJumpAttackHitRayThicknessMultiplier(WeaponCategory category)
        {
            // Jump thickness depends only on the category; no role is involved.
            return category switch
            {
                WeaponCategory.TwoHandedSword or WeaponCategory.Atgeir => 2f,
                WeaponCategory.Club => 1.67f,
                _ => 1f
            };
        }

        private static AttackHitboxType DefaultGooJumpAttackHitboxType(WeaponCategory category)
        {
            // The range test depends on the declaration order of WeaponCategory: every member
            // whose value lies between TwoHandedSword and DualKnives gets Vertical. Reordering the
            // enum changes which categories match.
            return category is WeaponCategory.SledgeAlt or
                       WeaponCategory.Club or WeaponCategory.Atgeir or WeaponCategory.Spear ||
                   category is >= WeaponCategory.TwoHandedSword and <= WeaponCategory.DualKnives
                ? AttackHitboxType.Vertical
                : AttackHitboxType.Horizontal;
        }

        /// <summary>
        /// Rewrites every DualAxes jump-attack setting to its preset value, leaving the attack
        /// disabled. The method does nothing if no DualAxes jump config exists.
        /// </summary>
        private static void SetGooDualAxesJumpAttackDefaults()
        {
            if (!JumpAttackConfigs.TryGetValue(WeaponCategory.DualAxes, out var jumpConfig))
            {
                return;
            }

            // Only Enabled is switched off. The other fields are still written, so turning the
            // attack on later starts from these presets.
            jumpConfig.Enabled.Value = false;
            jumpConfig.UsedAttack.Value = DefaultJumpAttackUsed(WeaponCategory.DualAxes);
            jumpConfig.DamageMultiplier.Value = 1f;
            jumpConfig.StaggerMultiplier.Value = 1f;
            jumpConfig.StaminaRateMultiplier.Value = 1f;
            jumpConfig.AnimationSpeedMultiplier.Value = 1f;
            jumpConfig.RecoveryAnimationSpeedMultiplier.Value = 1f;
            jumpConfig.BlockCancelMode.Value = BlockCancelMode.AfterHitbox;
            jumpConfig.BlockCancelAnimationSpeedMultiplier.Value =
                DefaultBlockCancelAnimationSpeedMultiplier(WeaponCategory.DualAxes);
            jumpConfig.HyperArmorMode.Value = HyperArmorMode.Off;
            jumpConfig.DamageTakenMultiplier.Value = 1f;
            jumpConfig.StaggerTakenMultiplier.Value = 1f;
            jumpConfig.KnockbackTakenMultiplier.Value = 1f;
            jumpConfig.PvpDamageTakenMultiplier.Value = 1f;
            jumpConfig.PvpStaggerTakenMultiplier.Value = 1f;
            jumpConfig.PvpKnockbackTakenMultiplier.Value = 1f;
            jumpConfig.CounterDamageEnabled.Value = false;
            jumpConfig.CounterDamageMultiplier.Value =
                DefaultJumpAttackCounterDamageMultiplier(WeaponCategory.DualAxes);
            jumpConfig.PvpCounterDamageMultiplier.Value = 1.15f;
            jumpConfig.HitStopDurationMultiplier.Value =
                DefaultJumpAttackHitStopDurationMultiplier(WeaponCategory.DualAxes);
            jumpConfig.PvpHitStopDurationMultiplier.Value = 1f;
            jumpConfig.ChopDamageMultiplier.Value =
                DefaultGooJumpAttackChopDamageMultiplier(WeaponCategory.DualAxes);
            jumpConfig.PickaxeDamageMultiplier.Value = DefaultGooJumpAttackPickaxeDamageMultiplier(WeaponCategory.DualAxes);
            // The building and staggered-enemy multipliers live in separate dictionaries that may
            // lack a DualAxes entry, so each one is written only when found.
            if (JumpAttackBuildingDamageMultipliers.TryGetValue(WeaponCategory.DualAxes, out var jumpStructureMultiplier))
            {
                jumpStructureMultiplier.Value = 1f;
            }

            if (JumpAttackStaggeredEnemyDamageMultipliers.TryGetValue(WeaponCategory.DualAxes, out var jumpStaggeredEnemyMultiplier))
            {
                jumpStaggeredEnemyMultiplier.Value = 1f;
            }

            jumpConfig.BackstabDamageMultiplier.Value = DefaultGooJumpAttackSneakDamageMultiplier(WeaponCategory.DualAxes);
            jumpConfig.MovementSpeedMultiplier.Value = DefaultGooJumpAttackMovementModifier(WeaponCategory.DualAxes);
            jumpConfig.MovementApplicationMode.Value = AttackMovementApplicationMode.FullAnimation;
            jumpConfig.RotationFactor.Value =
                GooWeaponAttackRotationScale(WeaponCategory.DualAxes);
            jumpConfig.LockRotationAfterAttackTrigger.Value =
                DefaultGooJumpAttackLockRotationAfterAttackTrigger(WeaponCategory.DualAxes);
            jumpConfig.PvpDamageMultiplier.Value = 1f;
            jumpConfig.PvpStaggerMultiplier.Value = DefaultGooJumpAttackPvpStaggerMultiplier(WeaponCategory.DualAxes);
            jumpConfig.PvpCanBeParried.Value = DefaultGooSpecialAttackPvpCanBeParried(WeaponCategory.DualAxes);
            jumpConfig.PvpStaggerDurationSeconds.Value =
                DefaultGooJumpAttackPvpStaggerDurationSeconds(WeaponCategory.DualAxes);
            jumpConfig.PvpKnockbackForceMultiplier.Value = 1f;
            jumpConfig.KnockbackForceMultiplier.Value = 1f;
            jumpConfig.AdrenalineMultiplier.Value = DefaultGooAttackAdrenalineMultiplier(WeaponCategory.DualAxes);
            // A lunge multiplier of 0 leaves this preset with no lunge distance, whatever mode is
            // set on the next line.
            jumpConfig.LungeDistanceMultiplier.Value = 0f;
            jumpConfig.LungeApplicationMode.Value = LungeApplicationMode.BeforeHitbox;
            jumpConfig.StartNoiseMultiplier.Value = 1f;
            jumpConfig.HitNoiseMultiplier.Value = 1f;
            jumpConfig.RangeMultiplier.Value = 1f;
            jumpConfig.RayWidthMultiplier.Value = DefaultGooJumpAttackHitRayThicknessMultiplier(WeaponCategory.DualAxes);
            jumpConfig.HitboxHeightMultiplier.Value = DefaultGooJumpAttackHitRayStartHeight();
            jumpConfig.OffsetMultiplier.Value = 1f;
            jumpConfig.HitboxType.Value = DefaultGooJumpAttackHitboxType(WeaponCategory.DualAxes);
            jumpConfig.AngleMultiplier.Value = 1f;
            jumpConfig.MultiTargetDamagePenalty.Value = DefaultGooJumpAttackMultiTargetDamagePenaltyMode(WeaponCategory.DualAxes);
            // Multi-hit and both hit-through flags are optional per-category entries, looked up
            // the same way as the multipliers above.
            if (JumpAttackMultiHitEnabled.TryGetValue(WeaponCategory.DualAxes, out var jumpMultiHit))
            {
                jumpMultiHit.Value = DefaultGooJumpAttackMultiHitEnabled(WeaponCategory.DualAxes);
            }

            if (JumpAttackHitThroughTargetsEnabled.TryGetValue(WeaponCategory.DualAxes, out var jumpHitThrough))
            {
                jumpHitThrough.Value = DefaultGooJumpAttackHitThroughMobsEnabled(WeaponCategory.DualAxes);
            }

            if (JumpAttackHitThroughWallsEnabled.TryGetValue(WeaponCategory.DualAxes, out var jumpHitThroughWalls))
            {
                jumpHitThroughWalls.Value = DefaultGooJumpAttackHitThroughWallsEnabled(WeaponCategory.DualAxes);
            }
        }

        /// <summary>
        /// Writes PvP defaults in a fixed order: every category's five attack roles, then
        /// per-category overrides, then block-break defaults, then every running and jump config.
        /// The overrides must follow the loop, or the loop would overwrite them.
        /// </summary>
        private static void SetGooPvpDefaults()
        {
            foreach (var pair in CategoryConfigs)
            {
                var config = pair.Value;
                // SetAll(1f, 1f) resets the damage multiplier; stagger, parry, stagger duration
                // and knockback are then filled role by role from the per-role default helpers.
                config.PvpDamageMultiplier.SetAll(1f, 1f);
                config.PvpStaggerMultiplier.Primary1.Value =
                    DefaultPvpStaggerPowerMultiplier(pair.Key, AttackRole.Primary1);
                config.PvpStaggerMultiplier.Primary2.Value =
                    DefaultPvpStaggerPowerMultiplier(pair.Key, AttackRole.Primary2);
                config.PvpStaggerMultiplier.Primary3.Value =
                    DefaultPvpStaggerPowerMultiplier(pair.Key, AttackRole.Primary3);
                config.PvpStaggerMultiplier.Primary4.Value =
                    DefaultPvpStaggerPowerMultiplier(pair.Key, AttackRole.Primary4);
                config.PvpStaggerMultiplier.Secondary.Value =
                    DefaultPvpStaggerPowerMultiplier(pair.Key, AttackRole.Secondary);
                config.PvpCanBeParried.Primary1.Value =
                    DefaultGooPvpCanBeParried(pair.Key, AttackRole.Primary1);
                config.PvpCanBeParried.Primary2.Value =
                    DefaultGooPvpCanBeParried(pair.Key, AttackRole.Primary2);
                config.PvpCanBeParried.Primary3.Value =
                    DefaultGooPvpCanBeParried(pair.Key, AttackRole.Primary3);
                config.PvpCanBeParried.Primary4.Value =
                    DefaultGooPvpCanBeParried(pair.Key, AttackRole.Primary4);
                config.PvpCanBeParried.Secondary.Value =
                    DefaultGooPvpCanBeParried(pair.Key, AttackRole.Secondary);
                config.PvpStaggerDurationSeconds.Primary1.Value =
                    DefaultPvpStaggerDuration(pair.Key, AttackRole.Primary1);
                config.PvpStaggerDurationSeconds.Primary2.Value =
                    DefaultPvpStaggerDuration(pair.Key, AttackRole.Primary2);
                config.PvpStaggerDurationSeconds.Primary3.Value =
                    DefaultPvpStaggerDuration(pair.Key, AttackRole.Primary3);
                config.PvpStaggerDurationSeconds.Primary4.Value =
                    DefaultPvpStaggerDuration(pair.Key, AttackRole.Primary4);
                config.PvpStaggerDurationSeconds.Secondary.Value =
                    DefaultPvpStaggerDuration(pair.Key, AttackRole.Secondary);
                config.PvpKnockbackForceMultiplier.Primary1.Value =
                    DefaultGooPvpKnockbackForceMultiplier(pair.Key, AttackRole.Primary1);
                config.PvpKnockbackForceMultiplier.Primary2.Value =
                    DefaultGooPvpKnockbackForceMultiplier(pair.Key, AttackRole.Primary2);
                config.PvpKnockbackForceMultiplier.Primary3.Value =
                    DefaultGooPvpKnockbackForceMultiplier(pair.Key, AttackRole.Primary3);
                config.PvpKnockbackForceMultiplier.Primary4.Value =
                    DefaultGooPvpKnockbackForceMultiplier(pair.Key, AttackRole.Primary4);
                config.PvpKnockbackForceMultiplier.Secondary.Value =
                    DefaultGooPvpKnockbackForceMultiplier(pair.Key, AttackRole.Secondary);
            }

            // These category overrides replace values the loop just wrote, for example Crossbow
            // damage at 0.8. Bow's line repeats the loop's value.
            var unarmedConfig = GetConfig(WeaponCategory.Unarmed);
            unarmedConfig.PvpDamageMultiplier.Secondary.Value = SledgeAltDirectHitRayStartHeightDefaultMeters;
            GetConfig(WeaponCategory.Atgeir).PvpDamageMultiplier.Secondary.Value = 1f;
            GetConfig(WeaponCategory.Bow).PvpDamageMultiplier.SetAll(1f, 1f);
            GetConfig(WeaponCategory.Crossbow).PvpDamageMultiplier.SetAll(0.8f, 0.8f);
            SetGooPvpBlockBreakDefaults();

            // Running attacks get a flat PvP knockback of 0.1, while jump attacks below get 1.
            foreach (var pair in RunningAttackConfigs)
            {
                var config = pair.Value;
                config.PvpDamageMultiplier.Value = 1f;
                config.PvpStaggerMultiplier.Value = DefaultGooRunningAttackPvpStaggerMultiplier(pair.Key);
                config.PvpCanBeParried.Value = DefaultGooRunningAttackPvpCanBeParried(pair.Key);
                config.PvpStaggerDurationSeconds.Value = DefaultGooRunningAttackPvpStaggerDuration(pair.Key);
                config.PvpKnockbackForceMultiplier.Value = 0.1f;
            }

            foreach (var pair in JumpAttackConfigs)
            {
                var config = pair.Value;
                config.PvpDamageMultiplier.Value = 1f;
                config.PvpStaggerMultiplier.Value = DefaultGooJumpAttackPvpStaggerMultiplier(pair.Key);
                config.PvpCanBeParried.Value = DefaultGooSpecialAttackPvpCanBeParried(pair.Key);
                config.PvpStaggerDurationSeconds.Value = DefaultGooJumpAttackPvpStaggerDurationSeconds(pair.Key);
                config.PvpKnockbackForceMultiplier.Value = 1f;
            }

            // Resets recovery animation speed for the TwoHandedAxe jump attack, which is not a PvP
            // field, only when that config exists.
            if (JumpAttackConfigs.TryGetValue(WeaponCategory.TwoHandedAxe, out var vanillaAxeJumpConfig))
            {
                vanillaAxeJumpConfig.RecoveryAnimationSpeedMultiplier.Value = 1f;
            }
        }

        /// <summary>
        /// The sequence is lazy, so each field is read when enumeration reaches it, not when this
        /// method is called. Enumerating it before those entries are bound yields null items.
        /// </summary>
        private static IEnumerable<ConfigEntry<bool>> GetUseCustomMovementModifierEntries()
        {
            yield return UseCustomLightArmorMovementModifier;
            yield return UseCustomMediumArmorMovementModifier;
            yield return UseCustomHeavyArmorMovementModifier;
            yield return UseCustomOneHandedSwordMovementModifier;
            yield return UseCustomOneHandedAxeMovementModifier;
            yield return UseCustomClubMovementModifier;
            yield return UseCustomKnifeMovementModifier;
            yield return UseCustomDualKnivesMovementModifier;
            yield return UseCustomSpearMovementModifier;
            yield return UseCustomAtgeirMovementModifier;
            yield return UseCustomTwoHandedSwordMovementModifier;
            yield return UseCustomTwoHandedAxeMovementModifier;
            yield return UseCustomSledgeMovementModifier;
            yield return UseCustomDualAxesMovementModifier;
            yield return UseCustomBowMovementModifier;
            yield return UseCustomCrossbowMovementModifier;
            yield return UseCustomToolMovementModifier;
            yield return UseCustomOtherEquipmentMovementModifier;
        }

        /// <summary>
        /// Binds the F1-menu display-filter settings.
        /// </summary>
        private void BindConfigView()
        {
            // Options are All, then each weapon filter name, then "Shields & Armor". Distinct with
            // ordinal comparison keeps the first occurrence, so two weapon items that share a
            // filter name appear once.
            var weaponNames = new[] { AllCommandBranch }
                .Concat(GcoConfigLayout.WeaponItems.Select(GcoConfigLayout.WeaponFilterName))
                .Concat(new[] { "Shields & Armor" })
                .Distinct(StringComparer.Ordinal)
                .ToArray();
            // System names are used as given, with All first and no de-duplication.
            var systemNames = new[] { AllCommandBranch }
                .Concat(GcoConfigLayout.SystemNames)
                .ToArray();
            // Each view setting defaults to All. The AcceptableValueList limits the stored value
            // to these names, and MatchesConfigView compares against the same strings.
            ShowConfigWeapon = BindConfig(
                ConfigViewSection,
                "ShowWeapon",
                AllCommandBranch,
                "Configuration Manager (F1) display filter only; hidden settings still apply. "
                + "All clears the weapon, system and context filters. Shared settings stay beside the chosen weapon, "
                + "and General and YAML always show; a system shows its tab and the matching page of every weapon. "
                + "F1's search ignores these filters; beta settings still need Show beta content. "
                + "Local preference; rulesets, YAML and sync never change it.",
                new AcceptableValueList<string>(weaponNames));
            ShowConfigSystem = BindConfig(
                ConfigViewSection,
                "ShowSystem",
                AllCommandBranch,
                "Configuration Manager (F1) display filter only; hidden settings still apply. "
                + "All clears the weapon, system and context filters. Shared settings stay beside the chosen weapon, "
                + "and General and YAML always show; a system shows its tab and the matching page of every weapon. "
                + "F1's search ignores these filters; beta settings still need Show beta content. "
                + "Local preference; rulesets, YAML and sync never change it.",
                new AcceptableValueList<string>(systemNames));
            // The context values other than All must match the cases in MatchesConfigView's final
            // switch. "PvP" falls to the default case there and so never hides an entry.
            ShowConfigContext = BindConfig(
                ConfigViewSection,
                "ShowContext",
                AllCommandBranch,
                "Configuration Manager (F1) display filter only; hidden settings still apply. "
                + "All clears the weapon, system and context filters. Shared settings stay beside the chosen weapon, "
                + "and General and YAML always show; a system shows its tab and the matching page of every weapon. "
                + "F1's search ignores these filters; beta settings still need Show beta content. "
                + "Ordinary means primary and secondary attacks; shared values show in every context, "
                + "and PvP includes the base values it inherits. "
                + "Local preference; rulesets, YAML and sync never change it.",
                new AcceptableValueList<string>(AllCommandBranch, "Ordinary", "Running", "Jump", "PvP"));
            // Beta content defaults to hidden. MatchesConfigView applies this even while an F1
            // search is active.
            ShowBetaContent = BindConfig(
                ConfigViewSection,
                "ShowBetaContent",
                false,
                "Show settings labeled [Beta], including beta tabs, groups and pages, in "
                + "Configuration Manager (F1) and the GCO menu. Off hides them from both lists "
                + "and their search results. Display only: hidden settings retain their values "
                + "and enabled features still run. Commands and YAML remain available. Local "
                + "preference, Off for fresh installs; rulesets and server sync do not change it.");
        }

        private static bool IsConfigViewEntry(ConfigEntryBase entry)
        {
            // Section names are compared with ordinal comparison, so a difference in case is a
            // different section.
            return entry.Definition.Section.Equals(ConfigViewSection, StringComparison.Ordinal);
        }

        /// <summary>
        /// Rebuilds every scope from scratch. Entries added to GcoOwnedConfigEntries after this
        /// runs have no scope, and MatchesConfigView shows such entries.
        /// </summary>
        private static void InitializeConfigViewScopes()
        {
            ConfigViewScopes.Clear();
            foreach (var entry in GcoOwnedConfigEntries)
            {
                ConfigViewScopes[entry] = BuildConfigViewScope(entry);
            }
        }

        /// <summary>
        /// Turns an entry's layout placement into the flags the filter checks. An entry with no
        /// placement gets a new scope with no fields set.
        /// </summary>
        private static ConfigViewScope BuildConfigViewScope(ConfigEntryBase entry)
        {
            var scope = new ConfigViewScope();
            var placement = GetConfigLayout(entry);
            if (placement == null)
            {
                return scope;
            }

            scope.Beta = placement.AnyBeta;
            scope.Systems = placement.Systems;
            // General and YAML tabs bypass the weapon, system and context filters but not the beta
            // filter.
            scope.AlwaysVisible = placement.Tab is GcoLayoutTab.General or GcoLayoutTab.Yaml;
            var item = GcoConfigLayout.ItemById(placement.ItemId);
            if (item != null)
            {
                // The weapon name comes from the placement's item when it has one; otherwise only
                // the Shields & Armor tab gets a weapon name.
                scope.Weapon = GcoConfigLayout.WeaponFilterName(item);
            }
            else if (placement.Tab == GcoLayoutTab.ShieldsArmor)
            {
                scope.Weapon = "Shields & Armor";
            }

            // The key is normalized before the substring checks, which catch running and jump
            // entries placed outside the running and jump pages and groups.
            var key = NormalizeCommandKey(entry.Definition.Key);
            var running = placement.Page == "Running Attack" ||
                          (placement.Tab == GcoLayoutTab.Attacks && placement.Group == RunningAttackSection) ||
                          key.StartsWith("runningdirecthitray", StringComparison.Ordinal);
            var jump = placement.Page == "Jump Attack" ||
                       (placement.Tab == GcoLayoutTab.Attacks && placement.Group == JumpAttackSection) ||
                       key.Contains("airborne");
            var slot = placement.Slot.Length > 0;
            // Worked cases: with no slot and not PvP, an entry that is neither running nor jump
            // gets Ordinary, Running and Jump all true, so it shows in every context. A
            // running-page entry gets only Running. An entry with a non-empty Slot that is neither
            // running nor jump gets only Ordinary. A PvP entry with neither flag gets all three
            // false and shows only under All or PvP.
            scope.Ordinary = !running && !jump && !placement.Pvp;
            scope.Running = running || (!jump && !slot && !placement.Pvp);
            scope.Jump = jump || (!running && !slot && !placement.Pvp);
            return scope;
        }

        /// <summary>
        /// Checks run in order: view settings always pass, then unscoped entries pass, then the
        /// beta filter, then the weapon, system and context filters. When applySelectionFilters is
        /// false, only the beta filter can hide an entry.
        /// </summary>
        private static bool MatchesConfigView(ConfigEntryBase entry, bool applySelectionFilters = true)
        {
            if (IsConfigViewEntry(entry))
            {
                return true;
            }

            if (!ConfigViewScopes.TryGetValue(entry, out var scope) || scope == null)
            {
                return true;
            }

            // A null ShowBetaContent counts as off, so beta entries stay hidden before binding.
            if (scope.Beta && ShowBetaContent?.Value != true)
            {
                return false;
            }

            if (!applySelectionFilters || scope.AlwaysVisible)
            {
                return true;
            }

            // An entry with an empty Weapon name passes any weapon choice.
            if (ShowConfigWeapon.Value != AllCommandBranch && scope.Weapon.Length > 0 &&
                ShowConfigWeapon.Value != scope.Weapon)
            {
                return false;
            }

            // The entry must list the chosen system in its Systems array.
            if (ShowConfigSystem.Value != AllCommandBranch && Array.IndexOf(scope.Systems, ShowConfigSystem.Value) < 0)
            {
                return false;
            }

            // All and PvP reach the default case and pass.
            return ShowConfigContext.Value switch
            {
                "Ordinary" => scope.Ordinary,
                "Running" => scope.Running,
                "Jump" => scope.Jump,
                _ => true
            };
        }

        // Filters the Configuration Manager's setting list down to the F1 menu view for the duration
        // of the rebuild; the finalizer puts the real list back afterwards.
        private static void ConfigurationManagerViewPrefix(
            object __instance,
            MethodBase __originalMethod,
            out object __state)
        {
            // Starts with no saved list, so the finalizer does nothing unless the swap below
            // completes. A weak reference keeps the manager without holding it in memory.
            __state = null;
            _configurationManagerView = new WeakReference(__instance);
            // Remembers a parameterless BuildFilteredSettingList on the manager for queued
            // refreshes, falling back to the patched method itself when none is found.
            _configurationManagerRebuild =
                __instance.GetType().GetMethod(
                    "BuildFilteredSettingList",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                    null,
                    Type.EmptyTypes,
                    null) ??
                __originalMethod as MethodInfo;
            // Display names are refreshed on every rebuild, before any of the early returns below.
            RefreshConfigurationManagerEffectNames(__instance);
            // Until all four view settings are bound, the list is left unfiltered.
            if (ShowConfigWeapon == null || ShowConfigSystem == null ||
                ShowConfigContext == null || ShowBetaContent == null)
            {
                return;
            }

            var search = GetConfigurationManagerMemberValue(__instance, "SearchString") as string;
            // A non-blank search string turns hasView off, so searches ignore the weapon, system
            // and context filters and only the beta filter still applies.
            var hasView =
                string.IsNullOrWhiteSpace(search) &&
                (ShowConfigWeapon.Value != AllCommandBranch ||
                 ShowConfigSystem.Value != AllCommandBranch ||
                 ShowConfigContext.Value != AllCommandBranch);
            // With beta shown and no active view, nothing can be hidden, so the list is left as
            // is.
            if (ShowBetaContent.Value && !hasView)
            {
                return;
            }

            try
            {
                if (!(GetConfigurationManagerMemberValue(__instance, "_allSettings") is IList all))
                {
                    return;
                }

                // The filtered list is a new instance of the original list's runtime type, so the
                // same field can hold it.
                if (!(Activator.CreateInstance(all.GetType()) is IList visible))
                {
                    return;
                }

                foreach (var setting in all)
                {
                    // Config-view settings always show; an entry with no recorded scope is unknown,
                    // and an unknown entry is never hidden.
                    var entry = GetConfigurationManagerMemberValue(setting, "Entry") as ConfigEntryBase;
                    // Settings without an entry and entries not owned here are always kept.
                    if ((entry == null || !GcoOwnedConfigEntries.Contains(entry) || MatchesConfigView(entry, hasView)))
                    {
                        visible.Add(setting);
                    }
                }

                // The original list is stored before the swap. If writing the field throws, the
                // catch block can still restore it.
                __state = all;
                SetConfigurationManagerMemberValue(__instance, "_allSettings", visible);
            }
            catch
            {
                // Leave the manager untouched rather than guess at a different member shape.
                ConfigurationManagerViewFinalizer(__instance, __state);
                // After the catch block restores the list itself, __state is cleared so the real
                // finalizer does not write it a second time.
                __state = null;
            }
        }

        private static void ConfigurationManagerViewFinalizer(object __instance, object __state)
        {
            // The list is restored only when the prefix actually swapped it.
            if (__state != null)
            {
                SetConfigurationManagerMemberValue(__instance, "_allSettings", __state);
            }
        }

        /// <summary>
        /// Queues a refresh of the Configuration Manager's list when the entry is a view-filter
        /// setting. Returns true when the entry was a view-filter setting.
        /// </summary>
        private bool HandleConfigViewChange(ConfigEntryBase entry)
        {
            // Non-view entries return false without queuing anything.
            if (!IsConfigViewEntry(entry))
            {
                return false;
            }

            QueueConfigurationViewRefresh();
            return true;
        }

        private static void QueueConfigurationViewRefresh()
        {
            // Coalesces changes into one pending refresh. A refresh needs a manager seen by the
            // prefix that is still alive, and a plugin instance to run the coroutine on.
            if (!_configurationViewRefreshQueued && _configurationManagerView?.Target != null && Instance != null)
            {
                _configurationViewRefreshQueued = true;
                Instance.StartCoroutine(RefreshConfigurationView());
            }
        }

        /// <summary>
        /// Waits one frame so every view setting changed together is in place, then asks the
        /// manager to rebuild its list through the builder remembered by the view prefix.
        /// </summary>
        private static IEnumerator RefreshConfigurationView()
        {
            yield return null;
            // The flag is cleared after the wait, so any change from here on queues a new refresh.
            _configurationViewRefreshQueued = false;
            object manager = _configurationManagerView?.Target;
            if (manager == null || _configurationManagerRebuild == null)
            {
                yield break;
            }

            try
            {
                // Calls the method remembered by the prefix with no arguments. Any exception it
                // throws is discarded and the coroutine simply ends.
                _configurationManagerRebuild.Invoke(manager, null);
            }
            catch { }
        }

        /// <summary>
        /// For owned entries whose placement has a RandomChanceLabel, rewrites the manager's
        /// DispName from CurrentEffectLabel, so the shown name follows the current effect label on
        /// each rebuild. All other settings keep their names.
        /// </summary>
        private static void RefreshConfigurationManagerEffectNames(object manager)
        {
            if (!(GetConfigurationManagerMemberValue(manager, "_allSettings") is IList all))
            {
                return;
            }

            foreach (var setting in all)
            {
                if (!(GetConfigurationManagerMemberValue(setting, "Entry") is ConfigEntryBase entry) ||
                    !GcoOwnedConfigEntries.Contains(entry))
                {
                    continue;
                }

                var placement = GetConfigLayout(entry);
                if (placement == null || placement.RandomChanceLabel.Length == 0)
                {
                    continue;
                }

                SetConfigurationManagerMemberValue(
                    setting,
                    "DispName",
                    placement.DisplayNameForLabel(CurrentEffectLabel(placement)));
            }
        }
    }
}
