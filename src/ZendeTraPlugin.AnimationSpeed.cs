using System.Collections.Generic;
using System.Globalization;
using BepInEx;
using UnityEngine;

namespace ZendeTra
{
    public sealed partial class ZendeTraPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// The attack animation speed for one attack. Jump, roll and running attacks use their own
        /// configs, in that order, as the other special-attack lookups do; other attacks use the
        /// category's per-role value. A staff's and a throwable's own multipliers and the global
        /// multiplier stack on top. The result is clamped to 0.05..5.
        /// </summary>
        private static float GetResolvedAttackAnimationSpeedMultiplierForContext(
            object attackInstance,
            Character character,
            ItemDrop.ItemData weapon,
            WeaponCategory category,
            AttackRole role)
        {
            category = ResolveAttackSettingsCategory(attackInstance, category, role);
            float multiplier;
            if (attackInstance != null && HasAttackFlag(attackInstance, AttackRuntimeFlags.Jump) &&
                TryGetJumpAttackConfig(category, out JumpAttackConfig jumpConfig))
            {
                multiplier = Mathf.Clamp(jumpConfig.AnimationSpeedMultiplier.Value, 0.05f, 5f) *
                             SpecialAttackFactor(JumpAttackGlobals?.AnimationSpeed, 0.05f);
            }
            else if (attackInstance != null && HasAttackFlag(attackInstance, AttackRuntimeFlags.Roll) &&
                     TryGetRollAttackConfig(category, out RollAttackConfig rollConfig))
            {
                multiplier = Mathf.Clamp(rollConfig.AnimationSpeedMultiplier.Value, 0.05f, 5f) *
                             SpecialAttackFactor(RollAttackGlobals?.AnimationSpeed, 0.05f);
            }
            else if (attackInstance != null && HasAttackFlag(attackInstance, AttackRuntimeFlags.Running) &&
                     TryGetRunningAttackConfig(category, out RunningAttackConfig runningConfig))
            {
                multiplier = Mathf.Clamp(runningConfig.AnimationSpeedMultiplier.Value, 0.05f, 5f) *
                             SpecialAttackFactor(RunningAttackGlobals?.AnimationSpeed, 0.05f);
            }
            else
            {
                multiplier = Mathf.Clamp(GetConfig(category).GetAttackAnimationSpeedMultiplier(role), 0.05f, 5f);
            }

            if (TryGetStaffConfig(weapon, out StaffConfig staffConfig) &&
                IsWeaponFeatureEnabled(WeaponCategory.Magic, ModFeature.Animation))
            {
                multiplier *= Mathf.Clamp(staffConfig.AttackAnimationSpeedMultiplier.Value, 0.05f, 5f);
            }

            if (ThrowableThrowAnimationSpeedMultiplier != null && IsThrowableAttack(attackInstance, weapon))
            {
                multiplier *= Mathf.Clamp(ThrowableThrowAnimationSpeedMultiplier.Value, 0.05f, 5f);
            }

            if (GlobalAttackAnimationSpeedMultiplier != null)
            {
                multiplier *= Mathf.Clamp(GlobalAttackAnimationSpeedMultiplier.Value, 0.05f, 5f);
            }

            return Mathf.Clamp(multiplier, 0.05f, 5f);
        }

        /// <summary>
        /// The speed after the animation's final hit event. A jump, roll or running attack
        /// uses its own recovery config and does not inherit the attack slot's; the global
        /// recovery multiplier stacks on top. The result is clamped to 0.05..5.
        /// </summary>
        private static float GetResolvedRecoveryAnimationSpeedMultiplier(
            Character player,
            WeaponCategory category,
            AttackRole role)
        {
            float multiplier;
            if (!TryGetJumpAttackRecoveryAnimationSpeedMultiplier(player, category, out multiplier) &&
                !TryGetRollAttackRecoveryAnimationSpeedMultiplier(player, category, out multiplier) &&
                !TryGetRunningAttackRecoveryAnimationSpeedMultiplier(player, category, out multiplier))
            {
                multiplier = Mathf.Clamp(GetConfig(category).GetRecoveryAnimationSpeedMultiplier(role), 0.05f, 5f);
            }

            if (GlobalRecoveryAnimationSpeedMultiplier != null)
            {
                multiplier *= Mathf.Clamp(GlobalRecoveryAnimationSpeedMultiplier.Value, 0.05f, 5f);
            }

            return Mathf.Clamp(multiplier, 0.05f, 5f);
        }

        /// <summary>
        /// Enemy attacks: the enemy speed and enemy attack animation speed multipliers stack, and a
        /// staff summon's attack speed joins them. A neutral x1 on an attack with no speed state
        /// does nothing.
        /// </summary>
        private static void ApplyEnemyAttackAnimationSpeedIfConfigured(object attackInstance, Character character)
        {
            if (attackInstance == null || character == null || UsesPlayerCombatRules(character))
            {
                return;
            }

            float multiplier = Mathf.Clamp(
                (EnemySpeedMultiplier != null ? EnemySpeedMultiplier.Value : 1f)
                * (EnemyAttackAnimationSpeedMultiplier != null ? EnemyAttackAnimationSpeedMultiplier.Value : 1f)
                * GetStaffSpawnAttackAnimationSpeedMultiplier(character),
                0.05f,
                5f);
            if (Mathf.Approximately(multiplier, 1f) && !AttackAnimationSpeedContexts.ContainsKey(attackInstance))
            {
                return;
            }

            ApplyAttackAnimationSpeedDirect(
                attackInstance,
                character,
                multiplier,
                IsDebugLogChannelEnabled("Enemies")
                    ? $"Enemy attack animation speed x{multiplier.ToString(CultureInfo.InvariantCulture)} applied for {SafeName(character)}."
                    : string.Empty);
        }

        /// <summary>
        /// Speeds up the roll on the character's animation sync. The entry speed is captured once
        /// per roll, so calling this every update never compounds the multiplier; the tweak stays
        /// until RestoreDodgeAnimationSpeedTweaks.
        /// </summary>
        private static void ApplyDodgeAnimationSpeedIfConfigured(Character character, float multiplier)
        {
            if (character == null || DodgeAnimationSpeedContexts.ContainsKey(character))
            {
                return;
            }

            List<AnimatorSpeedValue> originals = new List<AnimatorSpeedValue>(1);
            AddZSyncAnimatorSpeedTarget(CharacterZAnimRef(character), Mathf.Clamp(multiplier, 0.05f, 5f), originals);
            if (originals.Count == 0)
            {
                return;
            }

            DodgeAnimationSpeedContexts[character] = originals;
            if (ShouldLogDebug("AttackAnimation", "dodge-speed", 0.5f))
            {
                WriteDebugEvent("AttackAnimation", $"Roll animation speed x{multiplier.ToString(CultureInfo.InvariantCulture)} applied for {SafeName(character)}.");
            }
        }

        private static void RestoreDodgeAnimationSpeedTweaks(Character character)
        {
            if (character == null || !DodgeAnimationSpeedContexts.TryGetValue(character, out List<AnimatorSpeedValue> originals))
            {
                return;
            }

            // The entry is removed before restoring, so a failing restore is not retried forever.
            DodgeAnimationSpeedContexts.Remove(character);
            RestoreDodgeAnimationSpeeds(character, originals);
        }

        /// <summary>
        /// Puts back the animator speeds captured when the roll speed was applied. Also the release
        /// callback of DodgeAnimationSpeedContexts.
        /// </summary>
        private static void RestoreDodgeAnimationSpeeds(Character character, List<AnimatorSpeedValue> originals)
        {
            if (originals == null)
            {
                return;
            }

            foreach (AnimatorSpeedValue original in originals)
            {
                original.Restore();
            }
        }

        /// <summary>
        /// Harmony prefix on CharacterAnimEvent.Speed(float): a clip's speed event sets a new
        /// native speed. While the owner's attack runs under a GCO speed state, the state that
        /// drives this event takes the event speed as its native speed and the composed speed is
        /// written instead, so the event does not wipe the multiplier. A tweaked roll keeps its
        /// roll speed the same way. The speed is bound by position.
        /// </summary>
        public static void CharacterAnimEventSpeedPrefix(CharacterAnimEvent __instance, ref float __0)
        {
            if (__instance == null || AttackSpeedRetreats)
            {
                return;
            }

            Character character = CharacterAnimEventOwnerRef(__instance);
            if (character == null)
            {
                return;
            }

            object attack = GetCurrentAttackInstance(character);
            if (attack != null &&
                AttackAnimationSpeedContexts.TryGetValue(attack, out List<AttackAnimatorSpeedState> states) &&
                !IsAttackAnimationInterrupted(attack, character))
            {
                Animator animator = CharacterAnimEventAnimatorRef(__instance);
                foreach (AttackAnimatorSpeedState state in states)
                {
                    if (state.IsFor(animator))
                    {
                        __0 = state.ApplyNativeSpeed(__0, state.Multiplier);
                        return;
                    }
                }

                return;
            }

            if (ModActive && DodgeAnimationSpeedContexts.ContainsKey(character) && character.InDodge())
            {
                __0 *= Mathf.Clamp(RollAnimationSpeed.Value, 0.05f, 5f);
            }
        }

        /// <summary>
        /// Harmony postfix on CharacterAnimEvent.CustomFixedUpdate(float). A pause (hit-stop)
        /// ending here puts the animator back to the speed saved for the pause; the attack's speed
        /// target is enforced again at once, instead of one update later.
        /// </summary>
        public static void CharacterAnimEventCustomFixedUpdatePostfix(CharacterAnimEvent __instance)
        {
            if (__instance == null)
            {
                return;
            }

            Character character = CharacterAnimEventOwnerRef(__instance);
            if (character == null)
            {
                return;
            }

            object attack = GetCurrentAttackInstance(character);
            if (attack != null && AttackAnimationSpeedContexts.ContainsKey(attack))
            {
                ReapplyAttackAnimationSpeedTweaksIfConfigured(attack);
            }
        }
    }
}
