/*
 * Works out the per-attack tuning values (movement mode, rotation speed, noise, hit-ray shape,
 * hitbox type, multi-target penalty) for an attack object. Almost every getter resolves the
 * settings category first. It then uses the jump, roll and running configs in that order, falling
 * back to the per-category, per-role settings, and the numeric ones multiply by a clamped global
 * multiplier. Rotation is written into the attack's m_speedFactorRotation twice: at attack start
 * by ApplyAttackRotationOverrideIfConfigured, then possibly zeroed after the trigger by
 * ApplyAttackRotationLockAfterTriggerIfConfigured. Both writes go through SetAttackRotationFactor,
 * which keeps the pre-tweak value in AttackRotationContexts so the restore methods can put it
 * back.
 */
using System.Collections.Generic;
using System.Globalization;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using BepInEx.Bootstrap;

namespace ZendeTra
{
    
    public sealed partial class ZendeTraPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Checks the jump, roll and running flags in that order. A flag whose config lookup fails
        /// falls through to the next check rather than stopping, and with no matching flag the
        /// category config decides per role.
        /// </summary>
        private static AttackMovementApplicationMode GetEffectiveAttackMovementApplicationMode(object attackInstance, WeaponCategory category, AttackRole role)
        {
            category = ResolveAttackSettingsCategory(attackInstance, category, role);
            if (attackInstance != null && HasAttackFlag(attackInstance, AttackRuntimeFlags.Jump) && TryGetJumpAttackConfig(category, out JumpAttackConfig jumpConfig))
            {
                return jumpConfig.MovementApplicationMode.Value;
            }

            if (attackInstance != null && HasAttackFlag(attackInstance, AttackRuntimeFlags.Roll) && TryGetRollAttackConfig(category, out RollAttackConfig config))
            {
                return config.MovementApplicationMode.Value;
            }

            if (attackInstance != null && HasAttackFlag(attackInstance, AttackRuntimeFlags.Running) && TryGetRunningAttackConfig(category, out RunningAttackConfig runningConfig))
            {
                return runningConfig.MovementApplicationMode.Value;
            }

            return GetConfig(category).GetAttackMovementApplicationMode(role);
        }

        /// <summary>
        /// Returns true only for TwoHandedAxe and SledgeAlt. Here roll is tested before jump, so an
        /// attack flagged both roll and jump returns true.
        /// </summary>
        private static bool UsesConfiguredAttackMovementBaseFactor(object attackInstance, WeaponCategory category, AttackRole role)
        {
            category = ResolveAttackSettingsCategory(attackInstance, category, role);
            switch (category)
            {
                case WeaponCategory.TwoHandedAxe:
                case WeaponCategory.SledgeAlt:
                    if (attackInstance != null && HasAttackFlag(attackInstance, AttackRuntimeFlags.Roll))
                    {
                        return true;
                    }

                    if (attackInstance != null && HasAttackFlag(attackInstance, AttackRuntimeFlags.Running))
                    {
                        return true;
                    }

                    if (attackInstance != null && HasAttackFlag(attackInstance, AttackRuntimeFlags.Jump))
                    {
                        return false;
                    }

                    // Example: an unflagged Secondary attack gives true for TwoHandedAxe but false
                    // for SledgeAlt. Secondary roles that are not Primary1 to Primary4 always give
                    // false.
                    return role == AttackRole.Primary1 || role == AttackRole.Primary2 || role == AttackRole.Primary3 || role == AttackRole.Primary4 || (role == AttackRole.Secondary && category == WeaponCategory.TwoHandedAxe);
                default:
                    return false;
            }
        }

        /// <summary>
        /// Sets the attack-start rotation speed as baseline × (effective factor × airborne
        /// multiplier × global multiplier), with each stage clamped to [0,
        /// MaxBlockBreakThresholdMultiplier]. The baseline is usually the attack's current
        /// m_speedFactorRotation, but a primary-attack baseline can replace it. Staff-block weapons
        /// take their factor from the staff config and skip the player jump, roll, running and
        /// airborne adjustments.
        /// </summary>
        private static void ApplyAttackRotationOverrideIfConfigured(object attackInstance, ItemDrop.ItemData weapon, WeaponCategory category, AttackRole role)
        {
            if (attackInstance == null)
            {
                return;
            }

            category = ResolveAttackSettingsCategory(attackInstance, category, role);
            if (!IsWeaponFeatureEnabled(category, ModFeature.AttackRotation))
            {
                return;
            }

            // This runs before the staff and melee eligibility checks, so a negative roll factor
            // leaves staff and spear-throw roll attacks untouched as well.
            if (HasAttackFlag(attackInstance, AttackRuntimeFlags.Roll) &&
                TryGetRollAttackConfig(category, out RollAttackConfig rollRotationConfig) &&
                rollRotationConfig.RotationFactor.Value < 0f)
            {
                // -1 = vanilla rotation (leave whatever the game set).
                return;
            }

            StaffBlockConfig staffConfig = null;
            // With no weapon there is no staff config, and staffConfig stays null.
            bool hasStaffConfig = weapon != null && TryGetStaffBlockConfig(weapon, out staffConfig);
            bool isSpearThrowForRotation = IsSpearThrowForRotation(attackInstance, category, role);

            // A staff config or a spear throw skips the melee requirement. Everything else must be
            // a melee category using a Horizontal, Vertical or Area attack.
            if (!hasStaffConfig && !isSpearThrowForRotation)
            {
                if (!IsMeleeWeaponCategory(category) || !IsMeleeOrAreaAttackInstance(attackInstance))
                {
                    return;
                }
            }

            // Only the staff path skips the IsFeatureApplied gate, so spear throws still need the
            // feature applied.
            if (!hasStaffConfig && !IsFeatureApplied(category, ModFeature.AttackRotation))
            {
                return;
            }

            float rotationFactor = hasStaffConfig && staffConfig != null ? staffConfig.AttackRotationFactor.Value : GetConfig(category).GetAttackRotationFactor(role);
            // A negative configured factor means "no change", so it becomes 1 and the baseline is
            // kept as is.
            if (rotationFactor < 0f)
            {
                rotationFactor = 1f;
            }

            // The upper bound reuses MaxBlockBreakThresholdMultiplier, the same ceiling used by
            // every rotation clamp in this file.
            rotationFactor = Mathf.Clamp(rotationFactor, 0f, MaxBlockBreakThresholdMultiplier);
            float effectiveRotationFactor = rotationFactor;
            float airborneAttackMultiplier = 1f;
            // Only player attackers get these overrides. At most one of the jump, roll or running
            // factors replaces the configured factor, with jump taking priority. The airborne
            // multiplier is applied on top of it, independently.
            if (!hasStaffConfig &&
                TryGetAttackOwner(attackInstance, out Character rotationAttackOwner) &&
                TryGetPlayerCombatant(rotationAttackOwner, out Character rotationOwner))
            {
                if (TryGetJumpAttackRotationFactor(rotationOwner, category, out float jumpRotationFactor))
                {
                    effectiveRotationFactor = jumpRotationFactor;
                }
                else if (TryGetRollAttackRotationFactor(rotationOwner, category, out float rollRotationFactor))
                {
                    effectiveRotationFactor = rollRotationFactor;
                }
                else if (TryGetRunningAttackRotationFactor(rotationOwner, category, out float runningRotationFactor))
                {
                    effectiveRotationFactor = runningRotationFactor;
                }

                if (TryGetAirborneMeleeRotationMultiplier(rotationOwner, category, role, out float airborneRotationMultiplier))
                {
                    airborneAttackMultiplier = airborneRotationMultiplier;
                }
            }

            // A missing global setting counts as 1. The global value is clamped before it is
            // multiplied in.
            float globalAttackRotationMultiplier = GlobalAttackRotationMultiplier != null
                ? Mathf.Clamp(GlobalAttackRotationMultiplier.Value, 0f, MaxBlockBreakThresholdMultiplier)
                : 1f;
            // Example: effective 0.5 × airborne 2 × global 1.5 gives 1.5, and the clamp only
            // matters if the product exceeds the ceiling.
            float moveRotationMultiplier = Mathf.Clamp(effectiveRotationFactor * airborneAttackMultiplier * globalAttackRotationMultiplier, 0f, MaxBlockBreakThresholdMultiplier);
            // Only the game's Attack type carries m_speedFactorRotation, so other instances stop
            // here after the multiplier has been computed.
            if (!(attackInstance is Attack attack))
            {
                return;
            }

            float activeRotationFactor = attack.m_speedFactorRotation;
            float baselineRotationFactor = activeRotationFactor;
            // A spear throw without an explicit profile override borrows the Spear primary
            // attack's rotation. The Spear category sends the baseline lookup to the weapon's own
            // primary template.
            if (isSpearThrowForRotation && !HasExplicitWeaponProfileAttackRotationOverride(attackInstance, weapon, role) &&
                TryGetPrimaryAttackRotationBaseline(attackInstance, weapon, WeaponCategory.Spear, out float vanillaSpearPrimaryRotationFactor))
            {
                baselineRotationFactor = vanillaSpearPrimaryRotationFactor;
            }
            else if (!hasStaffConfig && UsesSwordPrimaryRotationBaseline(category, role) &&
                !HasExplicitWeaponProfileAttackRotationOverride(attackInstance, weapon, role) &&
                TryGetSwordPrimaryRotationBaseline(out float vanillaSwordPrimaryRotationFactor))
            {
                baselineRotationFactor = vanillaSwordPrimaryRotationFactor;
            }
            else if (!hasStaffConfig && (!IsSdwCategory(category) || (role == AttackRole.Secondary && category == WeaponCategory.DualWieldSwords)))
            {
                // A current rotation of 0 would make any multiplier useless, so when a positive
                // factor is wanted the primary baseline is used instead. Example: current 0,
                // baseline 0.2, multiplier 1.5 gives 0.3. This path applies to non-SDW categories
                // and to DualWieldSwords Secondary.
                if (effectiveRotationFactor > 0f &&
                    Mathf.Approximately(activeRotationFactor, 0f) &&
                    !HasExplicitWeaponProfileAttackRotationOverride(attackInstance, weapon, role) &&
                    TryGetPrimaryAttackRotationBaseline(attackInstance, weapon, category, out float vanillaPrimaryRotationFactor))
                {
                    baselineRotationFactor = vanillaPrimaryRotationFactor;
                }
            }

            // The log reason says "Primary1 rotation baseline" whenever the baseline differs from
            // the value the attack already had.
            SetAttackRotationFactor(
                attackInstance,
                Mathf.Clamp(baselineRotationFactor * moveRotationMultiplier, 0f, MaxBlockBreakThresholdMultiplier),
                category,
                role,
                Mathf.Approximately(baselineRotationFactor, activeRotationFactor) ? "attack start rotation multiplier" : "Primary1 rotation baseline");
        }

        /// <summary>
        /// Searches three sources in order: the active profile runtime keyed by the attack, the
        /// pending profile entry keyed by the owner, then a template attack. A runtime or pending
        /// entry that has a baseline ends the search even if that baseline clamps to 0, which gives
        /// false. Returns true only for a baseline above 0 after clamping.
        /// </summary>
        private static bool TryGetPrimaryAttackRotationBaseline(object attackInstance, ItemDrop.ItemData weapon, WeaponCategory category, out float baseline)
        {
            baseline = 0f;
            if (WeaponProfileAttackRuntimes.TryGetValue(attackInstance, out WeaponProfileAttackRuntime activeRuntime) &&
                activeRuntime != null &&
                activeRuntime.HasVanillaPrimaryRotationBaseline)
            {
                baseline = Mathf.Clamp(activeRuntime.VanillaPrimaryRotationBaseline, 0f, MaxBlockBreakThresholdMultiplier);
                return baseline > 0f;
            }

            if (TryGetAttackOwner(attackInstance, out Character owner) &&
                PendingWeaponProfileAttacks.TryGetValue(owner, out PendingWeaponProfileAttack pendingRuntime) &&
                pendingRuntime != null &&
                pendingRuntime.HasVanillaPrimaryRotationBaseline)
            {
                baseline = Mathf.Clamp(pendingRuntime.VanillaPrimaryRotationBaseline, 0f, MaxBlockBreakThresholdMultiplier);
                return baseline > 0f;
            }

            Attack primaryTemplate = null;
            // SledgeAlt takes its baseline from the two-handed axe primary template and SpearAlt
            // from the atgeir primary template. Every other category uses the weapon's own primary
            // attack, which is null when the weapon or its shared data is null.
            if (category == WeaponCategory.SledgeAlt)
            {
                if (!TryGetTwoHandedAxePrimaryAttackTemplate(out primaryTemplate) || primaryTemplate == null)
                {
                    return false;
                }
            }
            else if (category == WeaponCategory.SpearAlt)
            {
                if (!TryGetAtgeirPrimaryAttackTemplate(out primaryTemplate) || primaryTemplate == null)
                {
                    return false;
                }
            }
            else
            {
                primaryTemplate = weapon?.m_shared?.m_attack;
            }

            // Fails when no pre-profile rotation factor can be read from the template. Otherwise
            // the value is clamped like the runtime baselines.
            if (!TryGetPreProfileAttackRotationFactor(primaryTemplate, out baseline))
            {
                return false;
            }

            baseline = Mathf.Clamp(baseline, 0f, MaxBlockBreakThresholdMultiplier);
            return baseline > 0f;
        }

        /// <summary>
        /// Zeroes the rotation after the attack triggers when a lock is configured. Spear throws
        /// need the rotation feature applied, while other attacks need a melee category and a melee
        /// or area attack. Unlike the start-of-attack override, this path does not check the
        /// feature on melee attacks.
        /// </summary>
        private static void ApplyAttackRotationLockAfterTriggerIfConfigured(object attackInstance, ItemDrop.ItemData weapon, WeaponCategory category, AttackRole role)
        {
            if (attackInstance == null)
            {
                return;
            }

            category = ResolveAttackSettingsCategory(attackInstance, category, role);
            bool isSpearThrow = IsSpearThrowForRotation(attackInstance, category, role);
            if (isSpearThrow
                ? !IsFeatureApplied(category, ModFeature.AttackRotation)
                : (!IsMeleeWeaponCategory(category) || !IsMeleeOrAreaAttackInstance(attackInstance)))
            {
                return;
            }

            // Jump/roll/running configs' rotation lock
            if (TryGetAttackOwner(attackInstance, out Character attackOwner) &&
                TryGetPlayerCombatant(attackOwner, out Character attackingPlayer))
            {
                // For players, the first matching jump, roll or running config decides. It returns
                // even when its lock flag is false, so the category lock below is never consulted
                // for that attack.
                if (TryGetJumpAttackConfigForPlayer(attackingPlayer, category, out JumpAttackConfig jumpRotationConfig))
                {
                    if (jumpRotationConfig.LockRotationAfterAttackTrigger.Value)
                    {
                        SetAttackRotationFactor(attackInstance, 0f, category, role, "jump attack post-trigger recovery rotation lock");
                    }
                    return;
                }
                if (TryGetRollAttackConfigForPlayer(attackingPlayer, category, out RollAttackConfig rotationRollConfig))
                {
                    if (rotationRollConfig.LockRotationAfterAttackTrigger.Value)
                    {
                        SetAttackRotationFactor(attackInstance, 0f, category, role, "roll attack post-trigger recovery rotation lock");
                    }
                    return;
                }

                if (TryGetRunningAttackConfigForPlayer(attackingPlayer, category, out RunningAttackConfig rotationRunningConfig))
                {
                    if (rotationRunningConfig.LockRotationAfterAttackTrigger.Value)
                    {
                        SetAttackRotationFactor(attackInstance, 0f, category, role, "running attack post-trigger recovery rotation lock");
                    }
                    return;
                }
            }

            // Non-player attackers, and players with none of the jump, roll or running configs,
            // use the per-category, per-role lock setting.
            if (!GetConfig(category).GetLockRotationAfterAttackTrigger(role))
            {
                return;
            }

            SetAttackRotationFactor(attackInstance, 0f, category, role, "post-trigger recovery rotation lock");
        }

        /// <summary>
        /// True only for a Spear or SpearAlt Secondary attack whose attack type is Projectile.
        /// Non-Attack instances give false.
        /// </summary>
        private static bool IsSpearThrowForRotation(object attackInstance, WeaponCategory category, AttackRole role)
        {
            if (category != WeaponCategory.Spear &&
                category != WeaponCategory.SpearAlt)
            {
                return false;
            }

            if (role != AttackRole.Secondary)
            {
                return false;
            }

            return attackInstance is Attack attack && attack.m_attackType == Attack.AttackType.Projectile;
        }

        /// <summary>
        /// Accepts Horizontal, Vertical and Area attack types. Projectile and any other type, or a
        /// non-Attack instance, give false.
        /// </summary>
        private static bool IsMeleeOrAreaAttackInstance(object attackInstance)
        {
            return attackInstance is Attack attack &&
                   (attack.m_attackType == Attack.AttackType.Horizontal ||
                    attack.m_attackType == Attack.AttackType.Vertical ||
                    attack.m_attackType == Attack.AttackType.Area);
        }

        /// <summary>
        /// Records the attack's rotation only on the first write. A later post-trigger lock
        /// therefore keeps the true pre-tweak value for the restore methods, not the
        /// start-of-attack override.
        /// </summary>
        private static void SetAttackRotationFactor(object attackInstance, float factor, WeaponCategory category, AttackRole role, string reason)
        {
            if (!(attackInstance is Attack attack))
            {
                return;
            }

            if (!AttackRotationContexts.ContainsKey(attack))
            {
                AttackRotationContexts.Add(attack, attack.m_speedFactorRotation);
            }

            attack.m_speedFactorRotation = factor;

            // The factor is formatted with the invariant culture so the log always uses a dot as
            // the decimal separator.
            if (ShouldLogDebug("AttackRotation", "factor", 0.5f))
            {
                Log.LogInfo($"Attack rotation factor set to {factor.ToString(CultureInfo.InvariantCulture)} for {category} {role} ({reason}).");
            }
        }

        /// <summary>
        /// Writes every recorded original back, then clears the map so later attacks start fresh.
        /// </summary>
        private static void RestoreAllAttackRotationTweaks()
        {
            foreach (KeyValuePair<Attack, float> entry in AttackRotationContexts)
            {
                entry.Key.m_speedFactorRotation = entry.Value;
            }

            AttackRotationContexts.Clear();
        }

        /// <summary>
        /// Removing the entry before restoring lets the next SetAttackRotationFactor on the same
        /// attack record a new original.
        /// </summary>
        private static void RestoreAttackRotationTweaks(object attackInstance)
        {
            if (!(attackInstance is Attack attack) || !AttackRotationContexts.TryGetValue(attack, out float originalRotationFactor))
            {
                return;
            }

            AttackRotationContexts.Remove(attack);

            attack.m_speedFactorRotation = originalRotationFactor;
        }

        /// <summary>
        /// Returns the fallback when SDW config overwrite is disabled for the category or the map
        /// has no entry for it. Otherwise it returns the role's configured value unclamped.
        /// </summary>
        private static float GetRoleMultiplier(Dictionary<WeaponCategory, RoleSettings<float>> map, WeaponCategory category, AttackRole role, float fallback = 1f)
        {
            if (!IsSdwConfigOverwriteEnabled(category) || !map.TryGetValue(category, out RoleSettings<float> settings))
            {
                return fallback;
            }

            return settings.Get(role).Value;
        }

        /// <summary>
        /// Uses the same jump, roll, running, then per-role priority. Each result is multiplied by
        /// the global start-noise setting clamped to [0, 20], or by 1 when that setting is missing.
        /// Example: running start noise 1.5 × global 2 gives 3. The per-attack value itself is not
        /// clamped here.
        /// </summary>
        private static float GetEffectiveAttackStartNoiseMultiplier(object attackInstance, WeaponCategory category, AttackRole role)
        {
            category = ResolveAttackSettingsCategory(attackInstance, category, role);
            if (attackInstance != null && HasAttackFlag(attackInstance, AttackRuntimeFlags.Jump) && TryGetJumpAttackConfig(category, out JumpAttackConfig jumpConfig))
            {
                return jumpConfig.StartNoiseMultiplier.Value * (GlobalAttackStartNoiseMultiplier != null ? Mathf.Clamp(GlobalAttackStartNoiseMultiplier.Value, 0f, 20f) : 1f);
            }

            if (attackInstance != null && HasAttackFlag(attackInstance, AttackRuntimeFlags.Roll) && TryGetRollAttackConfig(category, out RollAttackConfig config))
            {
                return config.StartNoiseMultiplier.Value * (GlobalAttackStartNoiseMultiplier != null ? Mathf.Clamp(GlobalAttackStartNoiseMultiplier.Value, 0f, 20f) : 1f);
            }

            if (attackInstance != null && HasAttackFlag(attackInstance, AttackRuntimeFlags.Running) && TryGetRunningAttackConfig(category, out RunningAttackConfig runningConfig))
            {
                return runningConfig.StartNoiseMultiplier.Value * (GlobalAttackStartNoiseMultiplier != null ? Mathf.Clamp(GlobalAttackStartNoiseMultiplier.Value, 0f, 20f) : 1f);
            }

            return GetRoleMultiplier(AttackStartNoiseMultipliers, category, role, 1f) * (GlobalAttackStartNoiseMultiplier != null ? Mathf.Clamp(GlobalAttackStartNoiseMultiplier.Value, 0f, 20f) : 1f);
        }

        /// <summary>
        /// Same priority and global-clamp pattern as start noise, but using the hit-noise settings.
        /// </summary>
        private static float GetEffectiveAttackHitNoiseMultiplier(object attackInstance, WeaponCategory category, AttackRole role)
        {
            category = ResolveAttackSettingsCategory(attackInstance, category, role);
            if (attackInstance != null && HasAttackFlag(attackInstance, AttackRuntimeFlags.Jump) && TryGetJumpAttackConfig(category, out JumpAttackConfig jumpConfig))
            {
                return jumpConfig.HitNoiseMultiplier.Value * (GlobalAttackHitNoiseMultiplier != null ? Mathf.Clamp(GlobalAttackHitNoiseMultiplier.Value, 0f, 20f) : 1f);
            }

            if (attackInstance != null && HasAttackFlag(attackInstance, AttackRuntimeFlags.Roll) && TryGetRollAttackConfig(category, out RollAttackConfig config))
            {
                return config.HitNoiseMultiplier.Value * (GlobalAttackHitNoiseMultiplier != null ? Mathf.Clamp(GlobalAttackHitNoiseMultiplier.Value, 0f, 20f) : 1f);
            }

            if (attackInstance != null && HasAttackFlag(attackInstance, AttackRuntimeFlags.Running) && TryGetRunningAttackConfig(category, out RunningAttackConfig runningConfig))
            {
                return runningConfig.HitNoiseMultiplier.Value * (GlobalAttackHitNoiseMultiplier != null ? Mathf.Clamp(GlobalAttackHitNoiseMultiplier.Value, 0f, 20f) : 1f);
            }

            return GetRoleMultiplier(AttackHitNoiseMultipliers, category, role, 1f) * (GlobalAttackHitNoiseMultiplier != null ? Mathf.Clamp(GlobalAttackHitNoiseMultiplier.Value, 0f, 20f) : 1f);
        }

        /// <summary>
        /// Same pattern, with the global hit-ray range multiplier as the shared scale.
        /// </summary>
        private static float GetEffectiveAttackRangeMultiplier(object attackInstance, WeaponCategory category, AttackRole role)
        {
            category = ResolveAttackSettingsCategory(attackInstance, category, role);
            if (attackInstance != null && HasAttackFlag(attackInstance, AttackRuntimeFlags.Jump) && TryGetJumpAttackConfig(category, out JumpAttackConfig jumpConfig))
            {
                return jumpConfig.RangeMultiplier.Value * (GlobalHitRayRangeMultiplier != null ? Mathf.Clamp(GlobalHitRayRangeMultiplier.Value, 0f, 20f) : 1f);
            }

            if (attackInstance != null && HasAttackFlag(attackInstance, AttackRuntimeFlags.Roll) && TryGetRollAttackConfig(category, out RollAttackConfig config))
            {
                return config.RangeMultiplier.Value * (GlobalHitRayRangeMultiplier != null ? Mathf.Clamp(GlobalHitRayRangeMultiplier.Value, 0f, 20f) : 1f);
            }

            if (attackInstance != null && HasAttackFlag(attackInstance, AttackRuntimeFlags.Running) && TryGetRunningAttackConfig(category, out RunningAttackConfig runningConfig))
            {
                return runningConfig.RangeMultiplier.Value * (GlobalHitRayRangeMultiplier != null ? Mathf.Clamp(GlobalHitRayRangeMultiplier.Value, 0f, 20f) : 1f);
            }

            return GetRoleMultiplier(AttackRangeMultipliers, category, role, 1f) * (GlobalHitRayRangeMultiplier != null ? Mathf.Clamp(GlobalHitRayRangeMultiplier.Value, 0f, 20f) : 1f);
        }

        /// <summary>
        /// Same pattern, with the global hit-ray thickness multiplier scaling the ray width.
        /// </summary>
        private static float GetEffectiveAttackRayWidthMultiplier(object attackInstance, WeaponCategory category, AttackRole role)
        {
            category = ResolveAttackSettingsCategory(attackInstance, category, role);
            if (attackInstance != null && HasAttackFlag(attackInstance, AttackRuntimeFlags.Jump) && TryGetJumpAttackConfig(category, out JumpAttackConfig jumpConfig))
            {
                return jumpConfig.RayWidthMultiplier.Value * (GlobalHitRayThicknessMultiplier != null ? Mathf.Clamp(GlobalHitRayThicknessMultiplier.Value, 0f, 20f) : 1f);
            }

            if (attackInstance != null && HasAttackFlag(attackInstance, AttackRuntimeFlags.Roll) && TryGetRollAttackConfig(category, out RollAttackConfig config))
            {
                return config.RayWidthMultiplier.Value * (GlobalHitRayThicknessMultiplier != null ? Mathf.Clamp(GlobalHitRayThicknessMultiplier.Value, 0f, 20f) : 1f);
            }

            if (attackInstance != null && HasAttackFlag(attackInstance, AttackRuntimeFlags.Running) && TryGetRunningAttackConfig(category, out RunningAttackConfig runningConfig))
            {
                return runningConfig.RayWidthMultiplier.Value * (GlobalHitRayThicknessMultiplier != null ? Mathf.Clamp(GlobalHitRayThicknessMultiplier.Value, 0f, 20f) : 1f);
            }

            return GetRoleMultiplier(AttackRayWidthMultipliers, category, role, 1f) * (GlobalHitRayThicknessMultiplier != null ? Mathf.Clamp(GlobalHitRayThicknessMultiplier.Value, 0f, 20f) : 1f);
        }

        /// <summary>
        /// Extra hit-ray thickness exists only for OneHandedAxe. Jump attacks use the jump setting
        /// regardless of role, running attacks get 0, and any other non-Secondary role gets 0. Roll
        /// is not special-cased, so a roll Secondary gets the Secondary thickness. Settings are
        /// clamped to [0, 5], and a missing setting gives 0.
        /// </summary>
        private static float GetEffectiveAttackRayWidthAddedThicknessMeters(object attackInstance, WeaponCategory category, AttackRole role)
        {
            category = ResolveAttackSettingsCategory(attackInstance, category, role);
            if (category != WeaponCategory.OneHandedAxe)
            {
                return 0f;
            }

            if (attackInstance != null && HasAttackFlag(attackInstance, AttackRuntimeFlags.Jump))
            {
                return OneHandedAxeJumpAttackHitRayAddedThicknessMeters == null ? 0f : Mathf.Clamp(OneHandedAxeJumpAttackHitRayAddedThicknessMeters.Value, 0f, 5f);
            }

            if (attackInstance != null && HasAttackFlag(attackInstance, AttackRuntimeFlags.Running))
            {
                return 0f;
            }

            if (role != AttackRole.Secondary)
            {
                return 0f;
            }

            return OneHandedAxeSecondaryHitRayAddedThicknessMeters == null ? 0f : Mathf.Clamp(OneHandedAxeSecondaryHitRayAddedThicknessMeters.Value, 0f, 5f);
        }

        /// <summary>
        /// Same pattern, with the global hit-ray start-height multiplier as the shared scale.
        /// </summary>
        private static float GetEffectiveAttackHitboxHeightMultiplier(object attackInstance, WeaponCategory category, AttackRole role)
        {
            category = ResolveAttackSettingsCategory(attackInstance, category, role);
            if (attackInstance != null && HasAttackFlag(attackInstance, AttackRuntimeFlags.Jump) && TryGetJumpAttackConfig(category, out JumpAttackConfig jumpConfig))
            {
                return jumpConfig.HitboxHeightMultiplier.Value * (GlobalHitRayStartHeightMultiplier != null ? Mathf.Clamp(GlobalHitRayStartHeightMultiplier.Value, 0f, 20f) : 1f);
            }

            if (attackInstance != null && HasAttackFlag(attackInstance, AttackRuntimeFlags.Roll) && TryGetRollAttackConfig(category, out RollAttackConfig config))
            {
                return config.HitboxHeightMultiplier.Value * (GlobalHitRayStartHeightMultiplier != null ? Mathf.Clamp(GlobalHitRayStartHeightMultiplier.Value, 0f, 20f) : 1f);
            }

            if (attackInstance != null && HasAttackFlag(attackInstance, AttackRuntimeFlags.Running) && TryGetRunningAttackConfig(category, out RunningAttackConfig runningConfig))
            {
                return runningConfig.HitboxHeightMultiplier.Value * (GlobalHitRayStartHeightMultiplier != null ? Mathf.Clamp(GlobalHitRayStartHeightMultiplier.Value, 0f, 20f) : 1f);
            }

            return GetRoleMultiplier(AttackHitboxHeightMultipliers, category, role, 1f) * (GlobalHitRayStartHeightMultiplier != null ? Mathf.Clamp(GlobalHitRayStartHeightMultiplier.Value, 0f, 20f) : 1f);
        }

        /// <summary>
        /// Same pattern, with the global hit-ray offset multiplier as the shared scale.
        /// </summary>
        private static float GetEffectiveAttackOffsetMultiplier(object attackInstance, WeaponCategory category, AttackRole role)
        {
            category = ResolveAttackSettingsCategory(attackInstance, category, role);
            if (attackInstance != null && HasAttackFlag(attackInstance, AttackRuntimeFlags.Jump) && TryGetJumpAttackConfig(category, out JumpAttackConfig jumpConfig))
            {
                return jumpConfig.OffsetMultiplier.Value * (GlobalHitRayOffsetMultiplier != null ? Mathf.Clamp(GlobalHitRayOffsetMultiplier.Value, 0f, 20f) : 1f);
            }

            if (attackInstance != null && HasAttackFlag(attackInstance, AttackRuntimeFlags.Roll) && TryGetRollAttackConfig(category, out RollAttackConfig config))
            {
                return config.OffsetMultiplier.Value * (GlobalHitRayOffsetMultiplier != null ? Mathf.Clamp(GlobalHitRayOffsetMultiplier.Value, 0f, 20f) : 1f);
            }

            if (attackInstance != null && HasAttackFlag(attackInstance, AttackRuntimeFlags.Running) && TryGetRunningAttackConfig(category, out RunningAttackConfig runningConfig))
            {
                return runningConfig.OffsetMultiplier.Value * (GlobalHitRayOffsetMultiplier != null ? Mathf.Clamp(GlobalHitRayOffsetMultiplier.Value, 0f, 20f) : 1f);
            }

            return GetRoleMultiplier(AttackOffsetMultipliers, category, role, 1f) * (GlobalHitRayOffsetMultiplier != null ? Mathf.Clamp(GlobalHitRayOffsetMultiplier.Value, 0f, 20f) : 1f);
        }

        /// <summary>
        /// Like the other multipliers, except that DualWieldAxes roll and running attacks ignore
        /// their config's angle and use the per-role angle map. Jump attacks always use the jump
        /// config angle.
        /// </summary>
        private static float GetEffectiveAttackAngleMultiplier(object attackInstance, WeaponCategory category, AttackRole role)
        {
            category = ResolveAttackSettingsCategory(attackInstance, category, role);
            if (attackInstance != null && HasAttackFlag(attackInstance, AttackRuntimeFlags.Jump) && TryGetJumpAttackConfig(category, out JumpAttackConfig jumpConfig))
            {
                return jumpConfig.AngleMultiplier.Value * (GlobalHitRayAngleMultiplier != null ? Mathf.Clamp(GlobalHitRayAngleMultiplier.Value, 0f, 20f) : 1f);
            }

            if (attackInstance != null && HasAttackFlag(attackInstance, AttackRuntimeFlags.Roll) && TryGetRollAttackConfig(category, out RollAttackConfig config))
            {
                return (category == WeaponCategory.DualWieldAxes
                    ? GetRoleMultiplier(AttackAngleMultipliers, category, role, 1f)
                    : config.AngleMultiplier.Value) *
                       (GlobalHitRayAngleMultiplier != null ? Mathf.Clamp(GlobalHitRayAngleMultiplier.Value, 0f, 20f) : 1f);
            }

            if (attackInstance != null && HasAttackFlag(attackInstance, AttackRuntimeFlags.Running) && TryGetRunningAttackConfig(category, out RunningAttackConfig runningConfig))
            {
                return (category == WeaponCategory.DualWieldAxes
                    ? GetRoleMultiplier(AttackAngleMultipliers, category, role, 1f)
                    : runningConfig.AngleMultiplier.Value) *
                       (GlobalHitRayAngleMultiplier != null ? Mathf.Clamp(GlobalHitRayAngleMultiplier.Value, 0f, 20f) : 1f);
            }

            return GetRoleMultiplier(AttackAngleMultipliers, category, role, 1f) * (GlobalHitRayAngleMultiplier != null ? Mathf.Clamp(GlobalHitRayAngleMultiplier.Value, 0f, 20f) : 1f);
        }

        /// <summary>
        /// A missing category entry falls back to the game-default hitbox type for that role.
        /// Unlike GetRoleMultiplier, there is no SDW overwrite check here.
        /// </summary>
        private static AttackHitboxType GetRoleHitboxType(Dictionary<WeaponCategory, RoleSettings<AttackHitboxType>> map, WeaponCategory category, AttackRole role)
        {
            if (!map.TryGetValue(category, out RoleSettings<AttackHitboxType> settings))
            {
                return DefaultVanillaHitboxType(category, role);
            }

            return settings.Get(role).Value;
        }

        /// <summary>
        /// Uses the jump, roll and running hitbox types first, then the per-category, per-role map.
        /// </summary>
        private static AttackHitboxType GetEffectiveAttackHitboxType(object attackInstance, WeaponCategory category, AttackRole role)
        {
            category = ResolveAttackSettingsCategory(attackInstance, category, role);
            if (attackInstance != null && HasAttackFlag(attackInstance, AttackRuntimeFlags.Jump) && TryGetJumpAttackConfig(category, out JumpAttackConfig jumpConfig))
            {
                return jumpConfig.HitboxType.Value;
            }

            if (attackInstance != null && HasAttackFlag(attackInstance, AttackRuntimeFlags.Roll) && TryGetRollAttackConfig(category, out RollAttackConfig config))
            {
                return config.HitboxType.Value;
            }

            if (attackInstance != null && HasAttackFlag(attackInstance, AttackRuntimeFlags.Running) && TryGetRunningAttackConfig(category, out RunningAttackConfig runningConfig))
            {
                return runningConfig.HitboxType.Value;
            }

            return GetRoleHitboxType(AttackHitboxTypes, category, role);
        }

        /// <summary>
        /// Sledge is forced to Enabled before any flag is checked. A category with no penalty
        /// settings also defaults to Enabled.
        /// </summary>
        private static AttackMultiTargetDamagePenaltyMode GetEffectiveMultiTargetDamagePenaltyMode(object attackInstance, WeaponCategory category, AttackRole role)
        {
            category = ResolveAttackSettingsCategory(attackInstance, category, role);
            if (category == WeaponCategory.Sledge)
            {
                return AttackMultiTargetDamagePenaltyMode.Enabled;
            }

            if (attackInstance != null && HasAttackFlag(attackInstance, AttackRuntimeFlags.Jump) && TryGetJumpAttackConfig(category, out JumpAttackConfig jumpConfig))
            {
                return jumpConfig.MultiTargetDamagePenalty.Value;
            }

            if (attackInstance != null && HasAttackFlag(attackInstance, AttackRuntimeFlags.Roll) && TryGetRollAttackConfig(category, out RollAttackConfig config))
            {
                return config.MultiTargetDamagePenalty.Value;
            }

            if (attackInstance != null && HasAttackFlag(attackInstance, AttackRuntimeFlags.Running) && TryGetRunningAttackConfig(category, out RunningAttackConfig runningConfig))
            {
                return runningConfig.MultiTargetDamagePenalty.Value;
            }

            if (!AttackMultiTargetDamagePenaltyModes.TryGetValue(category, out RoleSettings<AttackMultiTargetDamagePenaltyMode> settings))
            {
                return AttackMultiTargetDamagePenaltyMode.Enabled;
            }

            return settings.Get(role).Value;
        }

    }
}
