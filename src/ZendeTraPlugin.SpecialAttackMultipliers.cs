// ==========================================================================
// Valheim BepInEx combat-animation speed, damage, and derivative combat-stat multiplier mod
// ==========================================================================

using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System.Linq;
using System.Reflection.Emit;
using UnityEngine;
using UnityEngine.UI;

namespace ZendeTra
{
    public sealed partial class ZendeTraPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Gives the default PvP stagger power multiplier for a weapon category and attack role
        /// from a fixed table that reads no configuration. Bow, Crossbow, Spear and Other give one
        /// value for every role. In each role switch, the discard arm covers Primary1 and every
        /// role without its own arm. So TwoHandedSword with Primary4 gives 75, and DualAxes with
        /// Primary2 gives 23.5.
        /// </summary>
        private static float DefaultPvpStaggerPowerMultiplier(WeaponCategory category, AttackRole role)
        {
            // The outer switch picks the category and the inner switch picks the role. Club with
            // Primary3 gives 7, while Club with Primary4 has no arm of its own and gives 9.
            // Unlisted categories such as Magic reach the final arm: Secondary gives
            // GooHighPvpStaggerMultiplier; other roles give 0 when DefaultPvpStaggerDuration is 0
            // or less for that pair, and 10 otherwise.
            return category switch
            {
                // attacks 1, 2, 3, and repeatable kick, respectively
                WeaponCategory.TwoHandedSword => role switch
                {
                    AttackRole.Primary2 => 62f,
                    AttackRole.Primary3 => 52f,
                    AttackRole.Secondary => 380f,
                    _ => 75f
                },

                // attacks 1, 2, 3, and repeatable kick, respectively
                WeaponCategory.TwoHandedAxe => role switch
                {
                    AttackRole.Primary2 => 63f,
                    AttackRole.Primary3 => 53f,
                    AttackRole.Secondary => 7f,
                    _ => 76f
                },

                // will just be a single primary, and single secondary
                WeaponCategory.Sledge => role switch
                {
                    AttackRole.Secondary => GooHighPvpStaggerMultiplier,
                    _ => 120f
                },

                // Bows and crossbows
                WeaponCategory.Bow => 1f,
                WeaponCategory.Crossbow => 5f,

                WeaponCategory.SledgeAlt => role switch
                {
                    AttackRole.Primary2 => 42f,
                    AttackRole.Secondary => 53f,
                    _ => 50f
                },
                // primary 1, 2, 3, and aoe, respectively
                WeaponCategory.Atgeir => role switch
                {
                    AttackRole.Primary2 => 5.5f,
                    AttackRole.Primary3 => 5f,
                    AttackRole.Secondary => 375f,
                    _ => 6.5f
                },

                WeaponCategory.SpearAlt => role switch
                {
                    AttackRole.Primary2 => 5f,
                    AttackRole.Primary3 => 4f,
                    _ => 5.5f
                },

                // Swords
                // primary 1, 2, 3, and Skeleton Summon, respectively
                WeaponCategory.OneHandedSword => role switch
                {
                    AttackRole.Primary2 => 12f,
                    AttackRole.Primary3 => 10f,
                    AttackRole.Secondary => 1000f,
                    _ => 14f
                },

                // Axes
                // primary 1, 2, 3, and dwarven battle axe skeleton summon, respectively
                WeaponCategory.OneHandedAxe => role switch
                {
                    AttackRole.Primary2 => 12f,
                    AttackRole.Primary3 => 10f,
                    AttackRole.Secondary => 1500f,
                    _ => 14f
                },

                // Clubs
                // primary 1, 2, 3, and ooze, respectively
                WeaponCategory.Club => role switch
                {
                    AttackRole.Primary2 => 8f,
                    AttackRole.Primary3 => 7f,
                    AttackRole.Secondary => 600f,
                    _ => 9f
                },

                WeaponCategory.Spear => 12f,

                WeaponCategory.Knife => role switch
                {
                    AttackRole.Primary2 => 7f,
                    AttackRole.Primary3 => 12f,
                    AttackRole.Secondary => 1350f,
                    _ => 8f
                },

                WeaponCategory.DualKnives => role switch
                {
                    AttackRole.Primary3 => 10f,
                    AttackRole.Secondary => 1500f,
                    _ => 9.5f
                },

                WeaponCategory.DualAxes => role switch
                {
                    AttackRole.Primary4 => 12f,
                    AttackRole.Secondary => 2200f,
                    _ => 23.5f
                },

                // Fists and cestus
                WeaponCategory.Unarmed => role switch
                {
                    AttackRole.Primary2 => 10f,
                    AttackRole.Secondary => 490f,
                    _ => 20f
                },

                // Tools currently purposefully have no stagger behavior
                // either for PvP or PvE - there is no vanilla output to use for it.
                WeaponCategory.Other => 0f,

                // Dual-wield support for a lot of other weapons
                WeaponCategory.DualWieldSwords => role switch
                {
                    AttackRole.Primary2 => 7f,
                    AttackRole.Primary3 => 6f,
                    AttackRole.Secondary => 1075f,
                    _ => 8.5f
                },

                WeaponCategory.DualWieldAxes => role switch
                {
                    AttackRole.Primary2 => 10f,
                    AttackRole.Primary3 => 8.5f,
                    AttackRole.Secondary => 1050f,
                    _ => 12f
                },

                WeaponCategory.DualWieldClubs => role switch
                {
                    AttackRole.Primary2 => 7f,
                    AttackRole.Primary3 => 5.5f,
                    AttackRole.Secondary => 625f,
                    _ => 8f
                },

                WeaponCategory.DualWieldDaggers => role switch
                {
                    AttackRole.Primary2 => 4f,
                    AttackRole.Primary3 => 7f,
                    AttackRole.Secondary => 6.5f,
                    _ => 5f
                },

                _ => role == AttackRole.Secondary
                    ? GooHighPvpStaggerMultiplier // render it high enough that it should never trigger unless somehow hit with Knockback somehow
                    : (DefaultPvpStaggerDuration(category, role) <= 0f ? 0f : 10f)
            };
        }

        /// <summary>
        /// Returns the neutral multiplier 1 for every category, so PvP block armor keeps its
        /// unscaled value wherever this default is taken.
        /// </summary>
        private static float DefaultGooPvpBlockArmorMultiplier(WeaponCategory category)
        {
            return 1f;
        }

        /// <summary>
        /// Maps a forced primary combo level to a role: 0 or below gives Primary1, 1 gives
        /// Primary2, 2 gives Primary3, and 3 or above gives Primary4. For example, -1 gives
        /// Primary1 and 7 gives Primary4, so no level is out of range.
        /// </summary>
        private static AttackRole RoleForForcedPrimaryChainLevel(int forcedChainLevel)
        {
            // Negative levels are folded into the first hit rather than rejected.
            if (forcedChainLevel <= 0)
            {
                return AttackRole.Primary1;
            }

            if (forcedChainLevel == 1)
            {
                return AttackRole.Primary2;
            }

            if (forcedChainLevel == 2)
            {
                return AttackRole.Primary3;
            }

            // Every level from 3 upward shares Primary4.
            return AttackRole.Primary4;
        }

        /// <summary>
        /// Finds the running-attack config for the attack a player is making with a category. It
        /// first asks for the context of the hit being resolved. If that context has an instance
        /// flagged Running, its answer decides the result, with no fallback even when no config
        /// exists. Otherwise the player's AttackStates entry must be live, hold an instance, match
        /// the category through SamePublicWeaponCategory and carry the Running flag.
        /// </summary>
        private static bool TryGetRunningAttackConfigForPlayer(
            Character player,
            WeaponCategory category,
            out RunningAttackConfig cfg)
        {
            // cfg is preset to null so every early false return leaves it null.
            cfg = null;

            if (player == null)
            {
                return false;
            }

            AttackRuntimeState hitState;

            // If the hit context exists but lacks an instance or the Running flag, control drops
            // to the stored per-player state below instead of returning.
            if (TryGetCurrentHitAttackContext(player, category, out hitState) &&
                hitState.AttackInstance != null &&
                HasAttackFlag(hitState.AttackInstance, AttackRuntimeFlags.Running))
            {
                // The config is looked up by the context's own Category, not by the category
                // argument.
                return TryGetRunningAttackConfig(hitState.Category, out cfg);
            }

            AttackRuntimeState playerState;

            // The && chain short-circuits, so the config dictionary is only queried after every
            // state check passes, and cfg keeps its null when any earlier check fails.
            return AttackStates.TryGetValue(player, out playerState) &&
                   playerState.AttackInstance != null &&
                   IsAttackRuntimeStateLive(player, playerState) &&
                   SamePublicWeaponCategory(playerState.Category, category) &&
                   HasAttackFlag(playerState.AttackInstance, AttackRuntimeFlags.Running) &&
                   TryGetRunningAttackConfig(playerState.Category, out cfg);
        }

        /// <summary>
        /// Yields a jump-attack config only when three checks pass in order: the JumpAttacks
        /// feature is enabled for the category, IsSdwConfigOverwriteEnabled holds for it, and
        /// JumpAttackConfigs has an entry. The chain stops at the first failure and leaves config
        /// null.
        /// </summary>
        private static bool TryGetJumpAttackConfig(
            WeaponCategory category,
            out JumpAttackConfig config)
        {
            config = null;

            return IsWeaponFeatureEnabled(
                       category,
                       ModFeature.JumpAttacks) &&
                   IsSdwConfigOverwriteEnabled(category) &&
                   JumpAttackConfigs.TryGetValue(
                       category,
                       out config);
        }

        /// <summary>
        /// Jump-attack twin of TryGetRunningAttackConfigForPlayer. It uses the same two-step
        /// lookup, current hit context first and then the live AttackStates entry. It tests the
        /// Jump flag and reads configs through TryGetJumpAttackConfig, so the feature and overwrite
        /// checks also apply.
        /// </summary>
        private static bool TryGetJumpAttackConfigForPlayer(
            Character player,
            WeaponCategory category,
            out JumpAttackConfig cfg)
        {
            cfg = null;

            if (player == null)
            {
                return false;
            }

            AttackRuntimeState hitState;

            // A hit context whose instance lacks the Jump flag does not end the search; the stored
            // player state is still checked.
            if (TryGetCurrentHitAttackContext(
                    player,
                    category,
                    out hitState) &&
                hitState.AttackInstance != null &&
                HasAttackFlag(
                    hitState.AttackInstance,
                    AttackRuntimeFlags.Jump))
            {
                return TryGetJumpAttackConfig(
                    hitState.Category,
                    out cfg);
            }

            AttackRuntimeState playerState;

            // Requires a live state of the same public category that carries the Jump flag before
            // any config is read.
            return AttackStates.TryGetValue(
                       player,
                       out playerState) &&
                   playerState.AttackInstance != null &&
                   IsAttackRuntimeStateLive(
                       player,
                       playerState) &&
                   SamePublicWeaponCategory(
                       playerState.Category,
                       category) &&
                   HasAttackFlag(
                       playerState.AttackInstance,
                       AttackRuntimeFlags.Jump) &&
                   TryGetJumpAttackConfig(
                       playerState.Category,
                       out cfg);
        }

        /// <summary>
        /// Jump-attack damage multiplier. It needs the Damage feature for the category and a jump
        /// config for the player's current attack. The per-weapon value is clamped to 0–10, then
        /// scaled by SpecialAttackFactor of the global jump damage setting. For example, a
        /// configured 12 clamps to 10, and if that factor is 1.5 the result is 15.
        /// </summary>
        private static bool TryGetJumpAttackDamageMultiplier(
            Character player,
            WeaponCategory category,
            out float multiplier)
        {
            // Preset to 1 so a false return still hands the caller a neutral multiplier.
            multiplier = 1f;

            if (!IsFeatureApplied(
                    category,
                    ModFeature.Damage) ||
                !TryGetJumpAttackConfigForPlayer(
                    player,
                    category,
                    out JumpAttackConfig cfg))
            {
                return false;
            }

            // JumpAttackGlobals may be null; the ?. then passes null into SpecialAttackFactor, and
            // the second argument matches the clamp's lower bound.
            multiplier =
                Mathf.Clamp(
                    cfg.DamageMultiplier.Value,
                    0f,
                    10f) *
                SpecialAttackFactor(
                    JumpAttackGlobals?.Damage,
                    0f);

            return true;
        }

        /// <summary>
        /// Chop-damage multiplier for jump attacks, gated like the damage multiplier. It is clamped
        /// to 0–10 and no global factor is applied, so a configured 2.5 is returned as 2.5.
        /// </summary>
        private static bool TryGetJumpAttackChopDamageMultiplier(
            Character player,
            WeaponCategory category,
            out float multiplier)
        {
            multiplier = 1f;

            if (!IsFeatureApplied(
                    category,
                    ModFeature.Damage) ||
                !TryGetJumpAttackConfigForPlayer(
                    player,
                    category,
                    out JumpAttackConfig cfg))
            {
                return false;
            }

            multiplier =
                Mathf.Clamp(
                    cfg.ChopDamageMultiplier.Value,
                    0f,
                    10f);

            return true;
        }

        /// <summary>
        /// Pickaxe-damage counterpart of the chop multiplier, with the same gates, the same 0–10
        /// clamp and no global factor.
        /// </summary>
        private static bool TryGetJumpAttackPickaxeDamageMultiplier(
            Character player,
            WeaponCategory category,
            out float multiplier)
        {
            multiplier = 1f;

            if (!IsFeatureApplied(
                    category,
                    ModFeature.Damage) ||
                !TryGetJumpAttackConfigForPlayer(
                    player,
                    category,
                    out JumpAttackConfig cfg))
            {
                return false;
            }

            multiplier =
                Mathf.Clamp(
                    cfg.PickaxeDamageMultiplier.Value,
                    0f,
                    10f);

            return true;
        }

        /// <summary>
        /// Backstab multiplier for jump attacks. Unlike the other getters, the fallback rate is the
        /// category's vanilla backstab value from DefaultVanillaBackstabDamageMultiplier rather
        /// than 1, so rate is meaningful even when this returns false.
        /// </summary>
        private static bool TryGetJumpAttackBackstabDamageMultiplier(
            Character player,
            WeaponCategory category,
            out float rate)
        {
            rate = DefaultVanillaBackstabDamageMultiplier(category);

            if (!IsFeatureApplied(
                    category,
                    ModFeature.Damage) ||
                !TryGetJumpAttackConfigForPlayer(
                    player,
                    category,
                    out JumpAttackConfig cfg))
            {
                return false;
            }

            // The lower bound of 1 keeps the configured rate from going below 1: 0.5 becomes 1 and
            // 30 becomes 20. No global factor is applied.
            rate =
                Mathf.Clamp(
                    cfg.BackstabDamageMultiplier.Value,
                    1f,
                    20f);

            return true;
        }

        /// <summary>
        /// Stagger multiplier for jump attacks, gated on the Staggering feature. The upper clamp is
        /// MaxBlockBreakThresholdMultiplier rather than 10, and the global jump stagger factor is
        /// applied after the clamp.
        /// </summary>
        private static bool TryGetJumpAttackStaggerMultiplier(
            Character player,
            WeaponCategory category,
            out float multiplier)
        {
            multiplier = 1f;

            if (!IsFeatureApplied(
                    category,
                    ModFeature.Staggering) ||
                !TryGetJumpAttackConfigForPlayer(
                    player,
                    category,
                    out JumpAttackConfig cfg))
            {
                return false;
            }

            multiplier =
                Mathf.Clamp(
                    cfg.StaggerMultiplier.Value,
                    0f,
                    MaxBlockBreakThresholdMultiplier) *
                SpecialAttackFactor(
                    JumpAttackGlobals?.Stagger,
                    0f);

            return true;
        }

        /// <summary>
        /// Animation speed for jump attacks needs only a jump config for the player's attack; no
        /// IsFeatureApplied gate is checked here.
        /// </summary>
        private static bool TryGetJumpAttackAnimationSpeedMultiplier(
            Character player,
            WeaponCategory category,
            out float multiplier)
        {
            multiplier = 1f;

            if (!TryGetJumpAttackConfigForPlayer(
                    player,
                    category,
                    out JumpAttackConfig cfg))
            {
                return false;
            }

            // The 0.05 floor keeps the speed positive: a configured 0 becomes 0.05, and 8 becomes
            // 5 before the global factor is applied.
            multiplier =
                Mathf.Clamp(
                    cfg.AnimationSpeedMultiplier.Value,
                    0.05f,
                    5f) *
                SpecialAttackFactor(
                    JumpAttackGlobals?.AnimationSpeed,
                    0.05f);

            return true;
        }

        /// <summary>
        /// Recovery-phase animation speed for jump attacks. It uses the same config-only gate and
        /// the same 0.05–5 clamp as the main animation speed, scaled by its own global factor.
        /// </summary>
        private static bool TryGetJumpAttackRecoveryAnimationSpeedMultiplier(
            Character player,
            WeaponCategory category,
            out float multiplier)
        {
            multiplier = 1f;

            if (!TryGetJumpAttackConfigForPlayer(
                    player,
                    category,
                    out JumpAttackConfig cfg))
            {
                return false;
            }

            multiplier =
                Mathf.Clamp(
                    cfg.RecoveryAnimationSpeedMultiplier.Value,
                    0.05f,
                    5f) *
                SpecialAttackFactor(
                    JumpAttackGlobals?.RecoveryAnimationSpeed,
                    0.05f);

            return true;
        }

        /// <summary>
        /// Rotation factor for jump attacks, gated on AttackRotation. The fallback is -1 rather
        /// than 1. On success the value is clamped to 0–MaxBlockBreakThresholdMultiplier and
        /// scaled, and the method returns true whatever the product.
        /// </summary>
        private static bool TryGetJumpAttackRotationFactor(
            Character player,
            WeaponCategory category,
            out float factor)
        {
            factor = -1f;

            if (!IsFeatureApplied(
                    category,
                    ModFeature.AttackRotation) ||
                !TryGetJumpAttackConfigForPlayer(
                    player,
                    category,
                    out JumpAttackConfig cfg))
            {
                return false;
            }

            factor =
                Mathf.Clamp(
                    cfg.RotationFactor.Value,
                    0f,
                    MaxBlockBreakThresholdMultiplier) *
                SpecialAttackFactor(
                    JumpAttackGlobals?.Rotation,
                    0f);

            return true;
        }

        /// <summary>
        /// PvP damage multiplier for jump attacks, gated on the Pvp feature, clamped to 0–10 and
        /// scaled by the global PvP damage factor.
        /// </summary>
        private static bool TryGetJumpAttackPvpDamageMultiplier(
            Character player,
            WeaponCategory category,
            out float multiplier)
        {
            multiplier = 1f;

            if (!IsFeatureApplied(
                    category,
                    ModFeature.Pvp) ||
                !TryGetJumpAttackConfigForPlayer(
                    player,
                    category,
                    out JumpAttackConfig cfg))
            {
                return false;
            }

            multiplier =
                Mathf.Clamp(
                    cfg.PvpDamageMultiplier.Value,
                    0f,
                    10f) *
                SpecialAttackFactor(
                    JumpAttackGlobals?.PvpDamage,
                    0f);

            return true;
        }

        /// <summary>
        /// PvP stagger multiplier for jump attacks. Its clamp ceiling is 9999 rather than 10, which
        /// leaves room for values the size of those in DefaultPvpStaggerPowerMultiplier, such as
        /// 1500.
        /// </summary>
        private static bool TryGetJumpAttackPvpStaggerMultiplier(
            Character player,
            WeaponCategory category,
            out float multiplier)
        {
            multiplier = 1f;

            if (!IsFeatureApplied(
                    category,
                    ModFeature.Pvp) ||
                !TryGetJumpAttackConfigForPlayer(
                    player,
                    category,
                    out JumpAttackConfig cfg))
            {
                return false;
            }

            multiplier =
                Mathf.Clamp(
                    cfg.PvpStaggerMultiplier.Value,
                    0f,
                    9999f) *
                SpecialAttackFactor(
                    JumpAttackGlobals?.PvpStagger,
                    0f);

            return true;
        }

        /// <summary>
        /// Whether a jump attack can be parried in PvP. The fallback is true; on success the
        /// configured boolean is returned as is, with no global setting involved.
        /// </summary>
        private static bool TryGetJumpAttackPvpCanBeParried(
            Character player,
            WeaponCategory category,
            out bool canBeParried)
        {
            canBeParried = true;

            if (!IsFeatureApplied(
                    category,
                    ModFeature.Pvp) ||
                !TryGetJumpAttackConfigForPlayer(
                    player,
                    category,
                    out JumpAttackConfig cfg))
            {
                return false;
            }

            canBeParried = cfg.PvpCanBeParried.Value;
            return true;
        }

        /// <summary>
        /// PvP knockback multiplier for jump attacks, gated on Pvp, clamped to 0–10 and scaled by
        /// the global PvP knockback factor.
        /// </summary>
        private static bool TryGetJumpAttackPvpKnockbackForceMultiplier(
            Character player,
            WeaponCategory category,
            out float multiplier)
        {
            multiplier = 1f;

            if (!IsFeatureApplied(
                    category,
                    ModFeature.Pvp) ||
                !TryGetJumpAttackConfigForPlayer(
                    player,
                    category,
                    out JumpAttackConfig cfg))
            {
                return false;
            }

            multiplier =
                Mathf.Clamp(
                    cfg.PvpKnockbackForceMultiplier.Value,
                    0f,
                    10f) *
                SpecialAttackFactor(
                    JumpAttackGlobals?.PvpKnockbackForce,
                    0f);

            return true;
        }

        /// <summary>
        /// PvP stagger duration for jump attacks. The fallback comes from
        /// DefaultGooJumpAttackPvpStaggerDuration for the category. On success the configured
        /// seconds are clamped to 0–10 with no global factor, so 12 becomes 10.
        /// </summary>
        private static bool TryGetJumpAttackPvpStaggerDuration(
            Character player,
            WeaponCategory category,
            out float duration)
        {
            duration = DefaultGooJumpAttackPvpStaggerDuration(category);

            if (!IsFeatureApplied(
                    category,
                    ModFeature.Pvp) ||
                !TryGetJumpAttackConfigForPlayer(
                    player,
                    category,
                    out JumpAttackConfig cfg))
            {
                return false;
            }

            duration =
                Mathf.Clamp(
                    cfg.PvpStaggerDurationSeconds.Value,
                    0f,
                    10f);

            return true;
        }

        /// <summary>
        /// Non-PvP knockback multiplier for jump attacks. Like the animation speeds, it checks no
        /// feature flag, only that a jump config exists for the player's attack.
        /// </summary>
        private static bool TryGetJumpAttackKnockbackForceMultiplier(
            Character player,
            WeaponCategory category,
            out float multiplier)
        {
            multiplier = 1f;

            if (!TryGetJumpAttackConfigForPlayer(
                    player,
                    category,
                    out JumpAttackConfig cfg))
            {
                return false;
            }

            multiplier =
                Mathf.Clamp(
                    cfg.KnockbackForceMultiplier.Value,
                    0f,
                    10f) *
                SpecialAttackFactor(
                    JumpAttackGlobals?.KnockbackForce,
                    0f);

            return true;
        }

        /// <summary>
        /// Adrenaline multiplier for jump attacks, gated on the Resources feature, clamped to 0–10
        /// and scaled by the global adrenaline factor.
        /// </summary>
        private static bool TryGetJumpAttackAdrenalineMultiplier(
            Character player,
            WeaponCategory category,
            out float multiplier)
        {
            multiplier = 1f;

            if (!IsFeatureApplied(
                    category,
                    ModFeature.Resources) ||
                !TryGetJumpAttackConfigForPlayer(
                    player,
                    category,
                    out JumpAttackConfig cfg))
            {
                return false;
            }

            multiplier =
                Mathf.Clamp(
                    cfg.AdrenalineMultiplier.Value,
                    0f,
                    10f) *
                SpecialAttackFactor(
                    JumpAttackGlobals?.Adrenaline,
                    0f);

            return true;
        }

        /// <summary>
        /// Lunge distance and timing for a jump attack, read from the attack instance passed in
        /// rather than from a player lookup. It needs player combat rules for the character, a
        /// non-null instance with the Jump flag, the AttackMovement feature and a jump config for
        /// the category. Any failure returns false with multiplier 1 and mode BeforeHitbox.
        /// </summary>
        private static bool TryGetJumpAttackLungeSettings(
            Character character,
            WeaponCategory category,
            object attackInstance,
            out float multiplier,
            out LungeApplicationMode mode)
        {
            multiplier = 1f;
            mode = LungeApplicationMode.BeforeHitbox;

            if (!UsesPlayerCombatRules(character) ||
                attackInstance == null)
            {
                return false;
            }

            if (!HasAttackFlag(
                    attackInstance,
                    AttackRuntimeFlags.Jump))
            {
                return false;
            }

            if (!IsFeatureApplied(
                    category,
                    ModFeature.AttackMovement))
            {
                return false;
            }

            // Goes through TryGetJumpAttackConfig, so the JumpAttacks feature and the overwrite
            // check must also pass.
            if (!TryGetJumpAttackConfig(
                    category,
                    out JumpAttackConfig cfg))
            {
                return false;
            }

            // Clamped to 0–5 and not scaled by any global factor; a configured 7 becomes 5.
            multiplier =
                Mathf.Clamp(
                    cfg.LungeDistanceMultiplier.Value,
                    0f,
                    5f);

            // The mode is passed through as configured, with no further check.
            mode =
                cfg.LungeApplicationMode.Value;

            return true;
        }

        /// <summary>
        /// Running-attack damage multiplier. It is calculated like the jump version, but the config
        /// comes through TryGetRunningAttackConfigForPlayer and the scaling uses
        /// RunningAttackGlobals.
        /// </summary>
        private static bool TryGetRunningAttackDamageMultiplier(
            Character player,
            WeaponCategory category,
            out float multiplier)
        {
            multiplier = 1f;

            if (!IsFeatureApplied(
                    category,
                    ModFeature.Damage) ||
                !TryGetRunningAttackConfigForPlayer(
                    player,
                    category,
                    out RunningAttackConfig cfg))
            {
                return false;
            }

            multiplier =
                Mathf.Clamp(
                    cfg.DamageMultiplier.Value,
                    0f,
                    10f) *
                SpecialAttackFactor(
                    RunningAttackGlobals?.Damage,
                    0f);

            return true;
        }

        /// <summary>
        /// Running chop multiplier, with the Damage feature gate, a 0–10 clamp and no global
        /// factor.
        /// </summary>
        private static bool TryGetRunningAttackChopDamageMultiplier(
            Character player,
            WeaponCategory category,
            out float multiplier)
        {
            multiplier = 1f;

            if (!IsFeatureApplied(
                    category,
                    ModFeature.Damage) ||
                !TryGetRunningAttackConfigForPlayer(
                    player,
                    category,
                    out RunningAttackConfig cfg))
            {
                return false;
            }

            multiplier =
                Mathf.Clamp(
                    cfg.ChopDamageMultiplier.Value,
                    0f,
                    10f);

            return true;
        }

        /// <summary>
        /// Running pickaxe multiplier, identical in shape to the running chop multiplier.
        /// </summary>
        private static bool TryGetRunningAttackPickaxeDamageMultiplier(
            Character player,
            WeaponCategory category,
            out float multiplier)
        {
            multiplier = 1f;

            if (!IsFeatureApplied(
                    category,
                    ModFeature.Damage) ||
                !TryGetRunningAttackConfigForPlayer(
                    player,
                    category,
                    out RunningAttackConfig cfg))
            {
                return false;
            }

            multiplier =
                Mathf.Clamp(
                    cfg.PickaxeDamageMultiplier.Value,
                    0f,
                    10f);

            return true;
        }

        /// <summary>
        /// Running backstab multiplier. It falls back to the category's vanilla backstab value, and
        /// clamps the configured rate to 1–20 with no global factor.
        /// </summary>
        private static bool TryGetRunningAttackBackstabDamageMultiplier(
            Character player,
            WeaponCategory category,
            out float rate)
        {
            rate = DefaultVanillaBackstabDamageMultiplier(category);

            if (!IsFeatureApplied(
                    category,
                    ModFeature.Damage) ||
                !TryGetRunningAttackConfigForPlayer(
                    player,
                    category,
                    out RunningAttackConfig cfg))
            {
                return false;
            }

            rate =
                Mathf.Clamp(
                    cfg.BackstabDamageMultiplier.Value,
                    1f,
                    20f);

            return true;
        }

        /// <summary>
        /// Running stagger multiplier, gated on Staggering and capped at
        /// MaxBlockBreakThresholdMultiplier before the global running stagger factor is applied.
        /// </summary>
        private static bool TryGetRunningAttackStaggerMultiplier(
            Character player,
            WeaponCategory category,
            out float multiplier)
        {
            multiplier = 1f;

            if (!IsFeatureApplied(
                    category,
                    ModFeature.Staggering) ||
                !TryGetRunningAttackConfigForPlayer(
                    player,
                    category,
                    out RunningAttackConfig cfg))
            {
                return false;
            }

            multiplier =
                Mathf.Clamp(
                    cfg.StaggerMultiplier.Value,
                    0f,
                    MaxBlockBreakThresholdMultiplier) *
                SpecialAttackFactor(
                    RunningAttackGlobals?.Stagger,
                    0f);

            return true;
        }

        /// <summary>
        /// Running animation speed. It needs only a running config, is clamped to 0.05–5 and is
        /// then scaled by the global factor.
        /// </summary>
        private static bool TryGetRunningAttackAnimationSpeedMultiplier(
            Character player,
            WeaponCategory category,
            out float multiplier)
        {
            multiplier = 1f;

            if (!TryGetRunningAttackConfigForPlayer(
                    player,
                    category,
                    out RunningAttackConfig cfg))
            {
                return false;
            }

            multiplier =
                Mathf.Clamp(
                    cfg.AnimationSpeedMultiplier.Value,
                    0.05f,
                    5f) *
                SpecialAttackFactor(
                    RunningAttackGlobals?.AnimationSpeed,
                    0.05f);

            return true;
        }

        /// <summary>
        /// Running recovery animation speed, with the same rules as the running animation speed and
        /// its own global factor.
        /// </summary>
        private static bool TryGetRunningAttackRecoveryAnimationSpeedMultiplier(
            Character player,
            WeaponCategory category,
            out float multiplier)
        {
            multiplier = 1f;

            if (!TryGetRunningAttackConfigForPlayer(
                    player,
                    category,
                    out RunningAttackConfig cfg))
            {
                return false;
            }

            multiplier =
                Mathf.Clamp(
                    cfg.RecoveryAnimationSpeedMultiplier.Value,
                    0.05f,
                    5f) *
                SpecialAttackFactor(
                    RunningAttackGlobals?.RecoveryAnimationSpeed,
                    0.05f);

            return true;
        }

        /// <summary>
        /// Running rotation factor. Unlike the jump version, the clamp floor is -1, and the method
        /// returns true only when the scaled result is not negative.
        /// </summary>
        private static bool TryGetRunningAttackRotationFactor(
            Character player,
            WeaponCategory category,
            out float factor)
        {
            factor = -1f;

            if (!IsFeatureApplied(
                    category,
                    ModFeature.AttackRotation) ||
                !TryGetRunningAttackConfigForPlayer(
                    player,
                    category,
                    out RunningAttackConfig cfg))
            {
                return false;
            }

            factor =
                Mathf.Clamp(
                    cfg.RotationFactor.Value,
                    -1f,
                    MaxBlockBreakThresholdMultiplier) *
                SpecialAttackFactor(
                    RunningAttackGlobals?.Rotation,
                    0f);

            // factor stays set even when this returns false. A configured -1 with a global factor
            // of 2 gives -2 and a false return. With a global factor of 0 the product is -0, which
            // compares equal to 0, so the method returns true.
            return factor >= 0f;
        }

        /// <summary>
        /// Running PvP damage multiplier, with the Pvp feature gate, a 0–10 clamp and the global
        /// running PvP damage factor.
        /// </summary>
        private static bool TryGetRunningAttackPvpDamageMultiplier(
            Character player,
            WeaponCategory category,
            out float multiplier)
        {
            multiplier = 1f;

            if (!IsFeatureApplied(
                    category,
                    ModFeature.Pvp) ||
                !TryGetRunningAttackConfigForPlayer(
                    player,
                    category,
                    out RunningAttackConfig cfg))
            {
                return false;
            }

            multiplier =
                Mathf.Clamp(
                    cfg.PvpDamageMultiplier.Value,
                    0f,
                    10f) *
                SpecialAttackFactor(
                    RunningAttackGlobals?.PvpDamage,
                    0f);

            return true;
        }

        /// <summary>
        /// Running PvP stagger multiplier, with the same 9999 ceiling as the jump version.
        /// </summary>
        private static bool TryGetRunningAttackPvpStaggerMultiplier(
            Character player,
            WeaponCategory category,
            out float multiplier)
        {
            multiplier = 1f;

            if (!IsFeatureApplied(
                    category,
                    ModFeature.Pvp) ||
                !TryGetRunningAttackConfigForPlayer(
                    player,
                    category,
                    out RunningAttackConfig cfg))
            {
                return false;
            }

            multiplier =
                Mathf.Clamp(
                    cfg.PvpStaggerMultiplier.Value,
                    0f,
                    9999f) *
                SpecialAttackFactor(
                    RunningAttackGlobals?.PvpStagger,
                    0f);

            return true;
        }

        /// <summary>
        /// Running PvP parry flag. It defaults to true and otherwise returns the configured boolean
        /// unchanged.
        /// </summary>
        private static bool TryGetRunningAttackPvpCanBeParried(
            Character player,
            WeaponCategory category,
            out bool canBeParried)
        {
            canBeParried = true;

            if (!IsFeatureApplied(
                    category,
                    ModFeature.Pvp) ||
                !TryGetRunningAttackConfigForPlayer(
                    player,
                    category,
                    out RunningAttackConfig cfg))
            {
                return false;
            }

            canBeParried = cfg.PvpCanBeParried.Value;
            return true;
        }

        /// <summary>
        /// Running PvP knockback multiplier, clamped to 0–10 and then scaled by the global factor.
        /// </summary>
        private static bool TryGetRunningAttackPvpKnockbackForceMultiplier(
            Character player,
            WeaponCategory category,
            out float multiplier)
        {
            multiplier = 1f;

            if (!IsFeatureApplied(
                    category,
                    ModFeature.Pvp) ||
                !TryGetRunningAttackConfigForPlayer(
                    player,
                    category,
                    out RunningAttackConfig cfg))
            {
                return false;
            }

            multiplier =
                Mathf.Clamp(
                    cfg.PvpKnockbackForceMultiplier.Value,
                    0f,
                    10f) *
                SpecialAttackFactor(
                    RunningAttackGlobals?.PvpKnockbackForce,
                    0f);

            return true;
        }

        /// <summary>
        /// Running PvP stagger duration. The fallback is DefaultPvpStaggerDuration for the
        /// category's Primary1 role, and configured seconds are clamped to 0–10.
        /// </summary>
        private static bool TryGetRunningAttackPvpStaggerDuration(
            Character player,
            WeaponCategory category,
            out float duration)
        {
            duration = DefaultPvpStaggerDuration(category, AttackRole.Primary1);

            if (!IsFeatureApplied(
                    category,
                    ModFeature.Pvp) ||
                !TryGetRunningAttackConfigForPlayer(
                    player,
                    category,
                    out RunningAttackConfig cfg))
            {
                return false;
            }

            duration =
                Mathf.Clamp(
                    cfg.PvpStaggerDurationSeconds.Value,
                    0f,
                    10f);

            return true;
        }

        /// <summary>
        /// Running knockback multiplier. It has no feature gate; only a running config for the
        /// player's attack is needed.
        /// </summary>
        private static bool TryGetRunningAttackKnockbackForceMultiplier(
            Character player,
            WeaponCategory category,
            out float multiplier)
        {
            multiplier = 1f;

            if (!TryGetRunningAttackConfigForPlayer(
                    player,
                    category,
                    out RunningAttackConfig cfg))
            {
                return false;
            }

            multiplier =
                Mathf.Clamp(
                    cfg.KnockbackForceMultiplier.Value,
                    0f,
                    10f) *
                SpecialAttackFactor(
                    RunningAttackGlobals?.KnockbackForce,
                    0f);

            return true;
        }

        /// <summary>
        /// Running adrenaline multiplier, gated on Resources, clamped to 0–10 and scaled by the
        /// global factor.
        /// </summary>
        private static bool TryGetRunningAttackAdrenalineMultiplier(
            Character player,
            WeaponCategory category,
            out float multiplier)
        {
            multiplier = 1f;

            if (!IsFeatureApplied(
                    category,
                    ModFeature.Resources) ||
                !TryGetRunningAttackConfigForPlayer(
                    player,
                    category,
                    out RunningAttackConfig cfg))
            {
                return false;
            }

            multiplier =
                Mathf.Clamp(
                    cfg.AdrenalineMultiplier.Value,
                    0f,
                    10f) *
                SpecialAttackFactor(
                    RunningAttackGlobals?.Adrenaline,
                    0f);

            return true;
        }

        /// <summary>
        /// Running counterpart of TryGetJumpAttackLungeSettings. It checks the Running flag on the
        /// given instance and reads the running config directly by category, with the same defaults
        /// and the same 0–5 clamp.
        /// </summary>
        private static bool TryGetRunningAttackLungeSettings(
            Character character,
            WeaponCategory category,
            object attackInstance,
            out float multiplier,
            out LungeApplicationMode mode)
        {
            multiplier = 1f;
            mode = LungeApplicationMode.BeforeHitbox;

            if (!UsesPlayerCombatRules(character) ||
                attackInstance == null)
            {
                return false;
            }

            if (!HasAttackFlag(
                    attackInstance,
                    AttackRuntimeFlags.Running))
            {
                return false;
            }

            if (!IsFeatureApplied(
                    category,
                    ModFeature.AttackMovement))
            {
                return false;
            }

            if (!TryGetRunningAttackConfig(
                    category,
                    out RunningAttackConfig cfg))
            {
                return false;
            }

            multiplier =
                Mathf.Clamp(
                    cfg.LungeDistanceMultiplier.Value,
                    0f,
                    5f);

            mode =
                cfg.LungeApplicationMode.Value;

            return true;
        }

        /// <summary>
        /// Sets the HitboxTriggered flag on an attack instance; a null instance is ignored and
        /// nothing is recorded.
        /// </summary>
        private static void MarkLungeHitboxTriggered(object attackInstance)
        {
            if (attackInstance != null)
            {
                AddAttackFlag(
                    attackInstance,
                    AttackRuntimeFlags.HitboxTriggered);
            }
        }

        /// <summary>
        /// Asks the game whether the character is running. Any exception from IsRunning is treated
        /// as not running, and a null player gives false.
        /// </summary>
        private static bool PlayerIsActuallyRunning(Character player)
        {
            if (player == null)
            {
                return false;
            }

            try
            {
                return player.IsRunning();
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Horizontal speed of the character: the vertical component is zeroed before taking the
        /// magnitude, so falling or jumping adds nothing. A velocity of (3, -9, 4) gives 5. A null
        /// player or an exception from GetVelocity gives 0.
        /// </summary>
        private static float GetPlayerVelocityMagnitude(Character player)
        {
            if (player == null)
            {
                return 0f;
            }

            Vector3 velocity;

            try
            {
                velocity = player.GetVelocity();
            }
            catch
            {
                velocity = Vector3.zero;
            }

            velocity.y = 0f;
            return velocity.magnitude;
        }

        /// <summary>
        /// Tests whether horizontal speed reaches a minimum. A negative minimum is raised to 0, and
        /// a minimum of 0 passes at once without reading velocity, so any non-null player
        /// qualifies.
        /// </summary>
        private static bool PlayerMeetsRunningAttackVelocity(
            Character player,
            float minimumVelocity)
        {
            if (player == null)
            {
                return false;
            }

            minimumVelocity = Mathf.Max(0f, minimumVelocity);

            if (minimumVelocity <= 0f)
            {
                return true;
            }

            Vector3 velocity;

            try
            {
                velocity = player.GetVelocity();
            }
            catch
            {
                velocity = Vector3.zero;
            }

            // The comparison is inclusive: a velocity of (3, 2, 4) against a minimum of 5 gives a
            // magnitude of exactly 5 and passes.
            velocity.y = 0f;

            return velocity.magnitude >= minimumVelocity;
        }

        /// <summary>
        /// Treats every category except Bow, Crossbow and Magic as melee, including Other and any
        /// enum value not named here.
        /// </summary>
        private static bool IsMeleeWeaponCategory(WeaponCategory category)
        {
            return category != WeaponCategory.Bow &&
                   category != WeaponCategory.Crossbow &&
                   !(category == WeaponCategory.Magic);
        }

        /// <summary>
        /// Melee categories minus Other, so Bow, Crossbow, Magic and Other are all excluded from
        /// the airborne bonus.
        /// </summary>
        private static bool IsAirborneBonusWeaponCategory(WeaponCategory category)
        {
            return IsMeleeWeaponCategory(category) &&
                   (category != WeaponCategory.Other);
        }

        /// <summary>
        /// The short-circuit keeps IsSwimming from being called on a null player.
        /// </summary>
        private static bool PlayerIsSwimming(Character player)
        {
            return player != null && player.IsSwimming();
        }

        /// <summary>
        /// Estimates how long the character has been off the ground, returning 0 for a null or
        /// swimming character. One physics step is subtracted from the ground-touch reading, and
        /// the result is capped by the jump timer from CharacterJumpTimerRef.
        /// </summary>
        private static float GetPlayerPhysicalAirborneTime(Character player)
        {
            if (player == null || PlayerIsSwimming(player))
            {
                return 0f;
            }

            // A negative reading is raised to 0, which then falls under the grounded check below.
            float lastGroundTouch = Mathf.Max(
                0f,
                CharacterLastGroundTouchRef(player));

            // The 0.0001 floor keeps the step positive if fixedDeltaTime is zero or negative.
            float fixedDelta = Mathf.Max(
                0.0001f,
                Time.fixedDeltaTime);

            // Readings no larger than one physics step plus 0.0005 count as grounded. With
            // fixedDeltaTime 0.02, a reading of 0.0203 is below 0.0205 and returns 0.
            if (lastGroundTouch <= fixedDelta + 0.0005f)
            {
                return 0f;
            }

            float cleanAirborneTime =
                Mathf.Max(0f, lastGroundTouch - fixedDelta);

            // Example: fixedDeltaTime 0.02 and a ground-touch reading of 0.3 give 0.28. With a
            // jump timer of 0.25 the result is 0.25, and a negative jump timer gives 0.
            return Mathf.Min(
                cleanAirborneTime,
                Mathf.Max(
                    0f,
                    CharacterJumpTimerRef(player)));
        }
    }
}
