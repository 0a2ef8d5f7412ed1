/*
 * Harmony patches around the game's attack lifecycle: a prefix, postfix and finalizer on
 * Attack.Start, and postfixes on Attack.Update and Attack.Stop. The Start prefix picks a route
 * before the native start runs: it can block the attack, normalize an alternate-sledge secondary,
 * or set up a jump, roll or running attack by rewriting previousAttack and timeSinceLastAttack.
 * Once the start succeeds, the postfix records role and state and applies per-attack tweaks. The
 * update postfix keeps that state and hyper armor current each frame. Per-attack contexts and
 * per-character maps such as PendingAttackRoles are shared across these stages, and every exit
 * path ends in CleanupAttackInstance or ReleaseAttackInstanceState, which restore the tweaks and
 * drop the attack's runtime data.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using TMPro;
using UnityEngine.UI;

namespace ZendeTra
{
    public sealed partial class ZendeTraPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Harmony prefix. Returning true lets the native Attack.Start run, possibly after this
        /// code has changed __instance and the two ref arguments. Returning false skips the native
        /// start, and __result becomes its return value. The checks run in order, and the first
        /// route that returns decides the outcome.
        /// </summary>
        public static bool AttackStartPrefix(
            Attack __instance,
            Humanoid character,
            ItemDrop.ItemData weapon,
            ref Attack previousAttack,
            ref float timeSinceLastAttack,
            ref bool __result,
            bool __runOriginal)
        {
            // An earlier prefix has already cancelled the native start, so nothing is set up and
            // the start stays cancelled.
            if (!__runOriginal)
                return false;

            // With modifiers off, or with no instance, the native start runs unchanged.
            if (!WeaponModifiersActive || __instance == null)
                return true;

            // When the block applies, BlockAttackUntilLanding has already set __result, and
            // returning false keeps the native start from running.
            if (BlockAttackUntilLanding(character, weapon, ref __result))
                return false;

            // Restores any tweaks still recorded for this Attack object and removes its runtime
            // data, so the settings applied below start from restored values. This also runs for
            // non-player characters, which return on the next check.
            ResetAttackInstanceForFreshStart(__instance);

            // Only characters that pass TryGetPlayerCombatHumanoid get category, stamina and
            // routing logic. All others go to the native start.
            if (!TryGetPlayerCombatHumanoid(character, out Humanoid playerHumanoid))
                return true;

            // This can rewrite previousAttack, which the native start then receives.
            ResetPrimaryChainAfterJump(__instance, playerHumanoid, IsPendingSecondaryAttack(playerHumanoid), ref previousAttack);
            WeaponCategory category = ClassifyWeaponForAttackContext(playerHumanoid, weapon);
            SetAttackCategory(__instance, category);
            ApplyBaseAttackStaminaCost(__instance, playerHumanoid, weapon, category);

            // Captured before any rerouting. It later rules out running attacks while chaining,
            // and it is passed to the roll-attack check.
            bool alreadyInAttack = CharacterReportsInAttack(playerHumanoid) || IsInAttackState(playerHumanoid);
            bool startedAirborne = PlayerStartedAttackAirborne(playerHumanoid);
            bool alternateSledgeRequestMarker = AlternateSledgeSecondaryRequests.Contains(playerHumanoid);
            bool pendingSecondary = IsPendingSecondaryAttack(playerHumanoid);
            // Either signal is enough. For example, a sledge with the alternate moveset active,
            // the request marker set and no pending secondary still resolves to true.
            bool retainedSledgeSecondary = category == WeaponCategory.Sledge &&
                                           IsSledgeAlternateMovesetActiveForWeapon(weapon) &&
                                           (alternateSledgeRequestMarker || pendingSecondary);
            SetAttackStartedAirborne(__instance, startedAirborne);

            // Debug-only logging. The stamina and grounded reads are each wrapped so a failure
            // cannot abort the start, and -1 in the log means the stamina read failed.
            if (category == WeaponCategory.Sledge && IsSledgeAlternateMovesetActiveForWeapon(weapon))
            {
                float preStartStamina = -1f;
                bool groundedPreStart = false;
                try { preStartStamina = playerHumanoid.GetMaxStamina() * playerHumanoid.GetStaminaPercentage(); } catch { }
                try { groundedPreStart = playerHumanoid.IsOnGround(); } catch { }
                if (DebugSledgeAlternate() && TryBeginDebugLog("sledge-alt:" + $"attack-start-entry:{playerHumanoid.GetInstanceID()}:{RuntimeHelpers.GetHashCode(__instance)}", 0.02f))
                    Log.LogInfo("[GCO SledgeAlt] " + $"Attack.Start entry: requestMarker={alternateSledgeRequestMarker}, pendingSecondary={pendingSecondary}, resolvedAltSecondary={retainedSledgeSecondary}, grounded={groundedPreStart}, startedAirborne={startedAirborne}, stamina={preStartStamina.ToString(CultureInfo.InvariantCulture)}, alreadyInAttack={alreadyInAttack}, attack={DescribeAttackForSledgeDebug(__instance)}.");
            }

            // A retained secondary must normalize successfully. There is no fallback to a primary
            // or area attack.
            if (retainedSledgeSecondary)
            {
                string altSecondaryDiagnostics = DescribeAttackForSledgeDebug(__instance);
                if (!TryNormalizeAlternateSledgeSecondaryAttack(__instance, out string altSecondaryResult))
                {
                    // The start is cancelled with __result false. The per-character request state
                    // and the per-attack flag, role and weapon are cleared so the next press
                    // starts clean, and the postfix then sees false and runs
                    // CleanupAttackInstance.
                    __result = false;
                    PendingAttackRoles.Remove(playerHumanoid);
                    AlternateSledgeSecondaryRequests.Remove(playerHumanoid);
                    RemoveAttackFlag(__instance, AttackRuntimeFlags.SledgeAlternate);
                    ClearAttackRole(__instance);
                    ClearAttackWeapon(__instance);
                    if (DebugSledgeAlternate() && TryBeginDebugLog("sledge-alt:" + $"secondary-normalization-blocked:{playerHumanoid.GetInstanceID()}:{RuntimeHelpers.GetHashCode(__instance)}", 0.02f))
                        Log.LogInfo("[GCO SledgeAlt] " + $"Blocked alternate-sledge Secondary before native Attack.Start because the real two-handed-axe secondary could not be normalized safely. reason={altSecondaryResult}; before={altSecondaryDiagnostics}; after={DescribeAttackForSledgeDebug(__instance)}. No sledge primary or Area fallback was allowed.");
                    return false;
                }

                // The SledgeAlternate flag and the Secondary role are what later stages read.
                // Among them are the running-attack checks below and role resolution in the
                // postfix.
                AddAttackFlag(__instance, AttackRuntimeFlags.SledgeAlternate);
                SetAttackRole(__instance, AttackRole.Secondary);
                if (weapon != null)
                    SetAttackWeapon(__instance, weapon);
                if (DebugSledgeAlternate() && TryBeginDebugLog("sledge-alt:" + $"secondary-normalized:{playerHumanoid.GetInstanceID()}:{RuntimeHelpers.GetHashCode(__instance)}", 0.02f))
                    Log.LogInfo("[GCO SledgeAlt] " + $"Alternate-sledge Secondary is normalized to the real two-handed-axe secondary before native Attack.Start. marker={alternateSledgeRequestMarker}, pending={pendingSecondary}; before={altSecondaryDiagnostics}; after={DescribeAttackForSledgeDebug(__instance)}.");
            }

            // Runs for every category. The change is undone by RestoreLightningChainAttackSpawn
            // during release.
            TryApplyLightningChainToAttack(__instance, weapon);

            if (category == WeaponCategory.Sledge)
            {
                // A sledge attack counts as a jump attack only if it began airborne and the jump
                // allowance for this weapon is not yet spent. The alternate primary chain is
                // applied only when the attack is neither a jump attack nor a retained secondary.
                bool jumpAttack = startedAirborne && !IsJumpAttackAllowanceSpent(playerHumanoid, weapon);
                if (!jumpAttack && !retainedSledgeSecondary && TryApplyAlternateMovesetToSledgeAttack(__instance, weapon))
                {
                    if (DebugSledgeAlternate() && TryBeginDebugLog("sledge-alt:" + $"primary-chain-selected:{playerHumanoid.GetInstanceID()}:{RuntimeHelpers.GetHashCode(__instance)}", 0.05f))
                        Log.LogInfo("[GCO SledgeAlt] " + $"Selected alternate-sledge primary-chain route because no authoritative Secondary request was active. requestMarker={alternateSledgeRequestMarker}, pendingSecondary={pendingSecondary}, attack={DescribeAttackForSledgeDebug(__instance)}.");
                    if (Debug(DebugAttackLifecycle) && TryBeginDebugLog(
                        $"sledge-alternate-moveset:{playerHumanoid.GetInstanceID()}:{RuntimeHelpers.GetHashCode(__instance)}",
                        0.5f))
                    {
                        Log.LogInfo(
                            "Sledge primary-chain attack for " + SafeName(playerHumanoid) +
                            " is using the experimental alternate moveset; Primary1/Primary2/running use direct hit rays; Secondary uses the real two-handed-axe secondary attack with native hit rays and dedicated SledgeAlt tuning; Primary3 keeps normal Sledge AOE settings.");
                    }
                }
            }

            // On success, the jump and roll checks below receive SpearAlt instead of Spear.
            bool appliedSpearAlternateMoveset = category == WeaponCategory.Spear && TryApplyAlternateMovesetToSpearAttack(
                __instance,
                playerHumanoid,
                weapon);

            // Non-melee weapons stop here and get no jump, roll or running routing.
            if (!IsMeleeWeaponCategory(category))
                return true;

            // Secondaries skip jump, roll and running routing. The pending check is read again
            // because the calls above may have changed it.
            if (retainedSledgeSecondary ||
                IsPendingSecondaryAttack(playerHumanoid))
                return true;

            // The jump attack is tried before the roll attack, and the first one that applies
            // wins. Both still return true so the native start runs with the rewritten references.
            if (TryStartJumpAttack(__instance, ref previousAttack, ref timeSinceLastAttack, playerHumanoid, appliedSpearAlternateMoveset ? WeaponCategory.SpearAlt : category, weapon))
                return true;

            // alreadyInAttack is passed in so the roll check can tell a chained attack from a
            // fresh one.
            if (TryStartRollAttack(__instance, ref previousAttack, ref timeSinceLastAttack, playerHumanoid, appliedSpearAlternateMoveset ? WeaponCategory.SpearAlt : category, weapon, alreadyInAttack))
                return true;

            // A missing config falls back to 0.3 s of grace, and a configured value is clamped to
            // at least 0.
            float physicalAirborneTime = GetPlayerPhysicalAirborneTime(playerHumanoid);
            float airborneGrace = RunningAttackAirborneGraceSeconds != null
                ? Mathf.Max(0f, RunningAttackAirborneGraceSeconds.Value)
                : 0.3f;

            if (ShouldLogDebug("RunningAttacks", "eligibility"))
                WriteDebugEvent("RunningAttacks", $"Running attack eligibility for {category}: globallyEnabled={RunningAttackGlobals?.Enabled.Value}, chained={alreadyInAttack}, airborneTime={physicalAirborneTime}, airborneGrace={airborneGrace}.");

            // Running attacks are rejected when any of these holds. Running attacks are globally
            // disabled (a null global config does not reject, because null == false is false). The
            // attack is chaining. Airborne time exceeds the grace, for example 0.4 s against 0.3
            // s. Or the grace is 0 while the player is neither grounded nor swimming; && binds
            // tighter than ||, so that last test is a single term.
            if (RunningAttackGlobals?.Enabled.Value == false ||
                alreadyInAttack ||
                physicalAirborneTime > airborneGrace ||
                airborneGrace <= 0f && !playerHumanoid.IsOnGround() && !PlayerIsSwimming(playerHumanoid))
                return true;

            // A sledge gets a running attack only on the alternate moveset, so a plain sledge
            // attack keeps the native start.
            if (category == WeaponCategory.Sledge && !HasAttackFlag(__instance, AttackRuntimeFlags.SledgeAlternate))
            {
                if (DebugSledgeAlternate() && TryBeginDebugLog("sledge-alt:" + $"running-reject-notalt:{playerHumanoid.GetInstanceID()}:{RuntimeHelpers.GetHashCode(__instance)}", 0.25f))
                    Log.LogInfo("[GCO SledgeAlt] " + $"Sledge running attack rejected because attack was not marked as alternate. altToggle={SledgeUseAlternateMoveset?.Value}, weaponEligible={IsSledgeEligibleForAlternateMoveset(weapon)}, startedAirborne={startedAirborne}, requestMarker={alternateSledgeRequestMarker}, secondaryPending={pendingSecondary}.");
                return true;
            }

            // DualAxes never get running attacks.
            if (category == WeaponCategory.DualAxes)
                return true;

            // The running config is looked up by the resolved settings category, which depends on
            // the role and may differ from the raw category.
            WeaponCategory attackCategory = ResolveAttackSettingsCategory(
                __instance,
                category,
                DetermineAttackRole(playerHumanoid, __instance, weapon));

            // A missing or disabled per-category config leaves the native start unchanged.
            if (!TryGetRunningAttackConfig(
                    attackCategory,
                    out RunningAttackConfig runningAttackConfig) ||
                !runningAttackConfig.Enabled.Value)
                return true;

            if (ShouldLogDebug("RunningAttacks", "speed-gate"))
                WriteDebugEvent("RunningAttacks", $"Running attack {attackCategory}: running={PlayerIsActuallyRunning(playerHumanoid)}, speed={GetPlayerVelocityMagnitude(playerHumanoid)}, requiredSpeed={runningAttackConfig.MinimumVelocity.Value}; iceRestriction={DisableRunningAttacksOnIce?.Value}.");

            // The ice rule applies only when its config exists and is on, and the player stands on
            // a surface IsPlayerOnNativeSlipperySurface reports as slippery.
            if (DisableRunningAttacksOnIce != null &&
                DisableRunningAttacksOnIce.Value &&
                IsPlayerOnNativeSlipperySurface(playerHumanoid))
                return true;

            // The alternate-sledge path differs from the general path below. If the running
            // selection fails, the attack still goes ahead as Primary1 with the Running flag. The
            // general path instead returns without the flag.
            if (category == WeaponCategory.Sledge && HasAttackFlag(__instance, AttackRuntimeFlags.SledgeAlternate))
            {
                // Speed gates are checked in order: the player must be running first, and only
                // then meet the configured minimum velocity.
                if (!PlayerIsActuallyRunning(playerHumanoid))
                {
                    if (DebugSledgeAlternate() && TryBeginDebugLog("sledge-alt:" + $"running-reject-notrunning:{playerHumanoid.GetInstanceID()}:{RuntimeHelpers.GetHashCode(__instance)}", 0.25f))
                        Log.LogInfo("[GCO SledgeAlt] " + $"Sledge running attack rejected because PlayerIsActuallyRunning=false; velocity={GetPlayerVelocityMagnitude(playerHumanoid).ToString(CultureInfo.InvariantCulture)}, min={runningAttackConfig.MinimumVelocity.Value.ToString(CultureInfo.InvariantCulture)}.");
                    return true;
                }

                if (!PlayerMeetsRunningAttackVelocity(playerHumanoid, runningAttackConfig.MinimumVelocity.Value))
                {
                    if (DebugSledgeAlternate() && TryBeginDebugLog("sledge-alt:" + $"running-reject-velocity:{playerHumanoid.GetInstanceID()}:{RuntimeHelpers.GetHashCode(__instance)}", 0.25f))
                        Log.LogInfo("[GCO SledgeAlt] " + $"Sledge running attack rejected by velocity; velocity={GetPlayerVelocityMagnitude(playerHumanoid).ToString(CultureInfo.InvariantCulture)}, min={runningAttackConfig.MinimumVelocity.Value.ToString(CultureInfo.InvariantCulture)}.");
                    return true;
                }

                if (!TryApplyRunningAttackSelection(
                        __instance,
                        ref previousAttack,
                        ref timeSinceLastAttack,
                        attackCategory,
                        weapon,
                        runningAttackConfig,
                        out string sledgeRunningResult))
                {
                    // Fallback when the configured running moveset cannot be applied. The attack
                    // proceeds as Primary1, and the message is reused in the logs below.
                    SetAttackRole(__instance, AttackRole.Primary1);
                    sledgeRunningResult = "failed to force configured running moveset; falling back to Primary1 direct hit-ray";
                }

                // The Running flag stays on the attack instance and can be read later, for example
                // in the postfix debug output and the cleanup log.
                AddAttackFlag(__instance, AttackRuntimeFlags.Running);
                if (DebugSledgeAlternate() && TryBeginDebugLog("sledge-alt:" + $"running-accepted:{playerHumanoid.GetInstanceID()}:{RuntimeHelpers.GetHashCode(__instance)}", 0.05f))
                    Log.LogInfo("[GCO SledgeAlt] " + $"Sledge running attack accepted; {sledgeRunningResult}; role={DetermineAttackRole(playerHumanoid, __instance, weapon)}, velocity={GetPlayerVelocityMagnitude(playerHumanoid).ToString(CultureInfo.InvariantCulture)}; running modifiers: damage={runningAttackConfig.DamageMultiplier.Value.ToString(CultureInfo.InvariantCulture)}, stagger={runningAttackConfig.StaggerMultiplier.Value.ToString(CultureInfo.InvariantCulture)}, stamina={runningAttackConfig.StaminaRateMultiplier.Value.ToString(CultureInfo.InvariantCulture)}, animation={runningAttackConfig.AnimationSpeedMultiplier.Value.ToString(CultureInfo.InvariantCulture)}, recovery={runningAttackConfig.RecoveryAnimationSpeedMultiplier.Value.ToString(CultureInfo.InvariantCulture)}, movement={runningAttackConfig.MovementSpeedMultiplier.Value.ToString(CultureInfo.InvariantCulture)}, rotation={runningAttackConfig.RotationFactor.Value.ToString(CultureInfo.InvariantCulture)}, lunge={runningAttackConfig.LungeDistanceMultiplier.Value.ToString(CultureInfo.InvariantCulture)}.");

                if (Debug(DebugAttackLifecycle) &&
                    TryBeginDebugLog(
                        $"running-attack:{playerHumanoid.GetInstanceID()}:{category}",
                        0.5f))
                {
                    Log.LogInfo(
                        "Running attack detected for " +
                        SafeName(playerHumanoid) +
                        " using alternate sledge direct hit ray; " +
                        sledgeRunningResult + ".");
                }

                return true;
            }

            // General path: the player must be running, fast enough, and the selection must
            // succeed. Otherwise the native start runs without the Running flag.
            if (!PlayerIsActuallyRunning(playerHumanoid))
                return true;

            if (!PlayerMeetsRunningAttackVelocity(playerHumanoid, runningAttackConfig.MinimumVelocity.Value))
                return true;

            if (!TryApplyRunningAttackSelection(
                    __instance,
                    ref previousAttack,
                    ref timeSinceLastAttack,
                    attackCategory,
                    weapon,
                    runningAttackConfig,
                    out string runningAttackResult))
                return true;

            AddAttackFlag(__instance, AttackRuntimeFlags.Running);

            if (Debug(DebugAttackLifecycle) &&
                TryBeginDebugLog(
                    $"running-attack:{playerHumanoid.GetInstanceID()}:{category}",
                    0.5f))
            {
                Log.LogInfo(
                    $"Running attack detected for {SafeName(playerHumanoid)} using {category}; {runningAttackResult}.");
            }

            return true;
        }

        /// <summary>
        /// Harmony postfix. It runs after the native start, and also when a prefix cancelled it, so
        /// __result reports whichever outcome happened.
        /// </summary>
        public static void AttackStartPostfix(
            Attack __instance,
            Humanoid character,
            ItemDrop.ItemData weapon,
            bool __result)
        {
            if (!WeaponModifiersActive)
                return;

            // A failed or cancelled start releases everything recorded for this instance. Passing
            // null makes cleanup look up the recorded owner.
            if (!__result)
            {
                CleanupAttackInstance(__instance, null);
                return;
            }

            // Runs before SetAttackState, so the new attack's state is recorded only after the
            // character's earlier attack contexts are handled.
            CleanupPreviousAttackContextsForCharacter(character, __instance);
            RecordSuccessfulAttackForJumpRestriction(__instance, character);

            WeaponCategory category = ClassifyWeaponForAttackContext(character, weapon, __instance);
            // Forced-chain adjustments are made before the role is determined, so the role and
            // settings below reflect them.
            ApplyForcedChainPostStart(__instance);
            if (UsesPlayerCombatRules(character) && TryGetAttackRollForcedChainLevel(__instance, out int chainStartRollLevel))
            {
                // At chain level 0, the snap happens only for characters IsGcoFallenWarrior
                // accepts. Any positive level snaps for every player-rules character.
                if (chainStartRollLevel > 0 || IsGcoFallenWarrior(character))
                    SnapRollAttackLikeChainStart(__instance, character);
            }

            AttackRole role = DetermineAttackRole(character, __instance, weapon);
            WeaponCategory settingsCategory = ResolveAttackSettingsCategory(
                __instance,
                category,
                role);

            SetAttackState(character, settingsCategory, role, __instance);
            // The pending role is consumed once an attack has actually started with it.
            PendingAttackRoles.Remove(character);
            // Resets the completion marker that the update postfix checks, so the hit-ray-end
            // hyper armor modes can apply to this attack.
            ClearHitRayEndHyperArmorCompleted(__instance);

            if (category == WeaponCategory.Sledge &&
                character is Player &&
                IsSledgeAlternateMovesetActiveForWeapon(weapon) &&
                DebugSledgeAlternate() &&
                TryBeginDebugLog("sledge-alt:" + $"attack-start-result:{character.GetInstanceID()}:{RuntimeHelpers.GetHashCode(__instance)}", 0.02f))
                Log.LogInfo("[GCO SledgeAlt] " + $"Attack.Start returned true: resolvedRole={role}, settingsCategory={settingsCategory}, alternateMarked={HasAttackFlag(__instance, AttackRuntimeFlags.SledgeAlternate)}, running={HasAttackFlag(__instance, AttackRuntimeFlags.Running)}, jump={HasAttackFlag(__instance, AttackRuntimeFlags.Jump)}, attack={DescribeAttackForSledgeDebug(__instance)}.");

            // The same tweak calls run in the same order in
            // ReapplyAuthoritativeAttackTweaksAfterRoleCorrection, so changes here should be
            // mirrored there.
            if (UsesPlayerCombatRules(character))
            {
                if (weapon != null)
                    ApplyRangedAttackTweaksIfConfigured(
                        __instance,
                        character,
                        weapon,
                        settingsCategory,
                        role);

                ApplyMeleeStealthAndHitboxIfConfigured(
                    __instance,
                    character,
                    settingsCategory,
                    role);

                ApplyPlayerSizeAttackRangeIfConfigured(
                    __instance,
                    character,
                    settingsCategory);

                ApplyAlternateSledgeTriggerShapeIfNeeded(
                    __instance,
                    character,
                    weapon,
                    category,
                    role);

                ApplyAttackAnimationSpeedIfConfigured(
                    __instance,
                    character,
                    weapon,
                    settingsCategory,
                    role);

                CaptureSdwSecondaryMovementBaseline(
                    __instance,
                    weapon,
                    settingsCategory,
                    role);

                ApplyAttackRotationOverrideIfConfigured(
                    __instance,
                    weapon,
                    settingsCategory,
                    role);
            }
            else
            {
                // For non-player rules, a recorded animation speed for the character is reset to
                // 1.0 before the enemy tweaks apply.
                if (CharacterAnimationSpeedByCharacter.ContainsKey(character))
                    TrySetCharacterAnimationSpeed(
                        character,
                        1.0f);

                ApplyEnemyAttackHitRayIfConfigured(
                    __instance,
                    character);

                ApplyEnemyAttackAnimationSpeedIfConfigured(
                    __instance,
                    character);
            }

            // Runs for every started attack, whatever rules or weapon apply.
            PrepareSwingStaminaAttack(__instance, character, weapon);

            // Everything after this applies only to player-rules characters holding a weapon.
            if (!UsesPlayerCombatRules(character) || weapon == null)
                return;

            if (ReferenceEquals(character, FallenRollCancelActor))
                AddAttackFlag(__instance, AttackRuntimeFlags.FallenRollCanceled);

            CaptureAttackStartAnimatorState(__instance, character);

            HyperArmorMode effectiveMode = GetEffectiveHyperArmorMode(
                __instance,
                settingsCategory,
                role);

            // Only full-animation hyper armor is set at start. The hit-ray-end modes are handled
            // frame by frame in AttackUpdatePostfix.
            if (effectiveMode != HyperArmorMode.FullAttackAnimation)
                return;

            SetHyperArmor(character, settingsCategory, role, HyperArmorMode.FullAttackAnimation, __instance);
        }

        /// <summary>
        /// Harmony finalizer. Returning the received exception lets it propagate unchanged, and
        /// returning null would swallow it. When Start did not throw, __exception is null, and
        /// returning it keeps normal flow.
        /// </summary>
        public static Exception AttackStartFinalizer(
            Attack __instance,
            Humanoid character,
            ItemDrop.ItemData weapon,
            Exception __exception)
        {
            if (__exception == null || __instance == null)
                return __exception;

            // Falls back to the owner recorded for the attack when the call had no character.
            Character owner = character;
            if (owner == null)
                TryGetAttackOwner(__instance, out owner);

            try
            {
                CleanupAttackInstance(__instance, owner);
            }
            catch
            {
                // Never replace the original exception.
            }

            // Request state is keyed by character, so it is cleared only for the passed character
            // and not for the fallback owner.
            if (character != null)
            {
                PendingAttackRoles.Remove(character);
                AlternateSledgeSecondaryRequests.Remove(character);
            }

            if (Debug(DebugAttackLifecycle) &&
                TryBeginDebugLog(
                    $"attack-start-exception:{RuntimeHelpers.GetHashCode(__instance)}",
                    0.05f))
            {
                Log.LogInfo(
                    "Attack.Start threw " +
                    __exception.GetType().Name +
                    ": " +
                    __exception.Message +
                    ". Cleared GCO state/tweaks for the failed attack instance.");
            }

            return __exception;
        }

        /// <summary>
        /// Called once an attack's role has been settled after start. It restores the rotation,
        /// ranged-field and alternate-sledge hit-ray tweaks, clears the recovery-animation flag,
        /// records the role, owner and weapon again, and then reruns the postfix's tweak chain
        /// under the new role. Hyper armor from the provisional role is also dropped.
        /// </summary>
        private static void ReapplyAuthoritativeAttackTweaksAfterRoleCorrection(
            Attack attackInstance,
            Character character,
            ItemDrop.ItemData weapon,
            WeaponCategory category,
            AttackRole authoritativeRole,
            bool hadPreviousRole,
            AttackRole previousRole)
        {
            if (attackInstance == null || character == null)
                return;

            // A change counts only when a previous role was known. Primary1 to Secondary is a
            // change. With no previous role, the method goes on only if tweak contexts exist.
            bool roleChanged = hadPreviousRole && previousRole != authoritativeRole;
            bool hadRotationContext = AttackRotationContexts.ContainsKey(attackInstance);
            bool hadRangedContext = AttackRangedFieldContexts.ContainsKey((object)attackInstance);
            bool hadAnimationContext = AttackAnimationSpeedContexts.ContainsKey((object)attackInstance);
            bool hadSledgeHitRayContext = AlternateSledgeHitRayContexts.ContainsKey((object)attackInstance);
            // Tweaks applied under the provisional role must be replaced even when the role itself
            // did not change.
            bool needsReplay = hadRotationContext || hadRangedContext ||
                               hadAnimationContext || hadSledgeHitRayContext;
            if (!roleChanged && !needsReplay)
                return;

            RestoreAttackRotationTweaks(attackInstance);
            RestoreAttackRangedFieldTweaks(attackInstance);
            RestoreAlternateSledgeHitRayTweaks(attackInstance);
            RemoveAttackFlag(
                attackInstance,
                AttackRuntimeFlags.RecoveryAnimationSpeedApplied);

            // Restorers also remove the old attack-keyed contexts. This makes
            // reentrant child-attack lifecycles idempotent when the authoritative
            // role changes.
            SetAttackRole(attackInstance, authoritativeRole);
            SetAttackOwner(attackInstance, character);
            if (weapon != null)
                SetAttackWeapon(attackInstance, weapon);

            WeaponCategory settingsCategory = ResolveAttackSettingsCategory(
                attackInstance,
                category,
                authoritativeRole);

            if (UsesPlayerCombatRules(character))
            {
                // Clears hyper armor and the balanced window set up under the old role.
                // Full-animation armor is set again below if the new role calls for it.
                EndHyperArmorForAttack(character, attackInstance);
                ResetBalancedHyperArmorWindow(attackInstance);

                if (weapon != null)
                    ApplyRangedAttackTweaksIfConfigured(
                        attackInstance,
                        character,
                        weapon,
                        settingsCategory,
                        authoritativeRole);

                ApplyMeleeStealthAndHitboxIfConfigured(
                    attackInstance,
                    character,
                    settingsCategory,
                    authoritativeRole);

                ApplyPlayerSizeAttackRangeIfConfigured(
                    attackInstance,
                    character,
                    settingsCategory);

                ApplyAlternateSledgeTriggerShapeIfNeeded(
                    attackInstance,
                    character,
                    weapon,
                    category,
                    authoritativeRole);

                ApplyAttackAnimationSpeedIfConfigured(
                    attackInstance,
                    character,
                    weapon,
                    settingsCategory,
                    authoritativeRole);

                CaptureSdwSecondaryMovementBaseline(
                    attackInstance,
                    weapon,
                    settingsCategory,
                    authoritativeRole);

                ApplyAttackRotationOverrideIfConfigured(
                    attackInstance,
                    weapon,
                    settingsCategory,
                    authoritativeRole);

                if (GetEffectiveHyperArmorMode(
                        attackInstance,
                        settingsCategory,
                        authoritativeRole) == HyperArmorMode.FullAttackAnimation)
                {
                    SetHyperArmor(
                        character,
                        settingsCategory,
                        authoritativeRole,
                        HyperArmorMode.FullAttackAnimation,
                        attackInstance);
                }
            }
            else
            {
                if (CharacterAnimationSpeedByCharacter.ContainsKey(character))
                    TrySetCharacterAnimationSpeed(character, 1.0f);

                ApplyEnemyAttackHitRayIfConfigured(attackInstance, character);
                ApplyEnemyAttackAnimationSpeedIfConfigured(attackInstance, character);
            }

            if (Debug(DebugAttackLifecycle) && roleChanged &&
                TryBeginDebugLog(
                    $"authoritative-reapply:{RuntimeHelpers.GetHashCode(attackInstance)}:{previousRole}->{authoritativeRole}",
                    0.05f))
            {
                Log.LogInfo(
                    $"Authoritative attack correction for {SafeName(character)} {category}: provisional {previousRole} -> {authoritativeRole}; restored rotation={hadRotationContext}, ranged={hadRangedContext}, recomposed animation={hadAnimationContext}; attackHash={RuntimeHelpers.GetHashCode(attackInstance)}.");
            }
        }

        /// <summary>
        /// Harmony postfix, run each Attack.Update with the frame delta dt. The steps are: exit
        /// early, handle interruption, clean up a finished attack, then refresh state and hyper
        /// armor.
        /// </summary>
        public static void AttackUpdatePostfix(Attack __instance, float dt)
        {
            if (!WeaponModifiersActive)
                return;

            if (!TryGetAttackContext(__instance, out Character character, out ItemDrop.ItemData weapon))
                return;

            bool reportsInAttack = CharacterReportsInAttack(character);

            // Attacks that the character does not report and that have no runtime data are
            // ignored.
            if (!reportsInAttack && !AttackRuntimeDataByAttack.ContainsKey(__instance))
                return;

            // An interrupted attack still reported in progress is retired, unless it is the attack
            // a stagger stopped. Otherwise it is cleaned up.
            if (IsAttackAnimationInterrupted(__instance, character))
            {
                if (reportsInAttack && !ReferenceEquals(__instance, _staggerStoppedAttack))
                {
                    RetireInterruptedAttackAnimation(__instance, character, false);
                    return;
                }

                CleanupAttackInstance(__instance, character);
                return;
            }

            // The character no longer reports the attack. Cleanup waits until the attack's own
            // state shows it was in progress, done or aborted, and until then this frame does
            // nothing.
            if (!reportsInAttack)
            {
                bool inAttackRef = AttackWasInAttackRef(__instance);
                bool doneRef = AttackDoneRef(__instance);
                bool abortRef = AttackAbortRef(__instance);

                if (!inAttackRef && !doneRef && !abortRef)
                    return;

                // Counter vulnerability and both hit-ray-end armor modes are ended explicitly
                // before the general cleanup.
                EndCounterVulnerableForAttack(character, __instance);

                if (UsesPlayerCombatRules(character))
                {
                    EndHyperArmorForAttack(
                        character,
                        __instance,
                        HyperArmorMode.BeforeHitRayEnd);

                    EndHyperArmorForAttack(
                        character,
                        __instance,
                        HyperArmorMode.PercentToHitRayEnd);
                }

                CleanupAttackInstance(__instance, character);
                return;
            }

            WeaponCategory rawCategory = ClassifyWeaponForAttackContext(character, weapon, __instance);
            AttackRole role = DetermineAttackRole(character, __instance, weapon);
            WeaponCategory settingsCategory = ResolveAttackSettingsCategory(
                __instance,
                rawCategory,
                role);

            // Updates the recorded state only when category, role or attack differ from what is
            // stored.
            SetAttackStateIfChanged(
                character,
                settingsCategory,
                role,
                __instance);

            if (TryGetPlayerCombatHumanoid(character, out Humanoid playerHumanoid) &&
                weapon != null)
            {
                TryHandleBlockCancelDuringAttack(
                    playerHumanoid,
                    __instance,
                    weapon,
                    settingsCategory,
                    role);
            }

            MarkCounterVulnerableDuringAttackAnimation(
                character,
                settingsCategory,
                role,
                __instance);

            // Equivalent to "weapon != null or not a Player". An unarmed player gets no animation
            // speed reapply.
            if ((character is Player && weapon != null) ||
                !(character is Player))
                ReapplyAttackAnimationSpeedTweaksIfConfigured(__instance);

            if (!UsesPlayerCombatRules(character) || weapon == null)
                return;

            HyperArmorMode effectiveMode = GetEffectiveHyperArmorMode(
                __instance,
                settingsCategory,
                role);

            // Per-frame armor applies only to the two hit-ray-end modes, and stops once this
            // attack is marked completed. The start postfix clears that mark.
            if ((effectiveMode != HyperArmorMode.BeforeHitRayEnd &&
                 effectiveMode != HyperArmorMode.PercentToHitRayEnd) ||
                IsHitRayEndHyperArmorCompleted(__instance))
            {
                return;
            }

            if (effectiveMode == HyperArmorMode.BeforeHitRayEnd)
            {
                SetHyperArmorIfChanged(
                    character,
                    settingsCategory,
                    role,
                    HyperArmorMode.BeforeHitRayEnd,
                    __instance);

                return;
            }

            // PercentToHitRayEnd advances a balanced window using dt.
            UpdateBalancedHyperArmorWindow(
                character,
                __instance,
                settingsCategory,
                role,
                dt);
        }

        /// <summary>
        /// Harmony postfix on Attack.Stop. It is gated on ModActive instead of
        /// WeaponModifiersActive, so stopped attacks are still cleaned up while weapon modifiers
        /// are off.
        /// </summary>
        public static void AttackStopPostfix(Attack __instance)
        {
            if (!ModActive || __instance == null)
                return;

            // Attacks in StartAttackDeferredStopCleanup are skipped here. ReleaseAllAttackState
            // clears that set.
            if (StartAttackDeferredStopCleanup.Contains(__instance))
                return;

            if (!TryGetAttackContext(__instance, out Character character, out ItemDrop.ItemData weapon))
                return;

            // Removes the character's deferred recovery entry whatever attack it points to. Inside
            // CleanupAttackInstance, the entry is removed only when it matches.
            DeferredRecoveryAttacks.Remove(character);
            CleanupAttackInstance(__instance, character);
        }

        /// <summary>
        /// Per-attack cleanup shared by the start, update, stop and finalizer paths.
        /// Character-keyed state is ended only when a character is passed or recorded. The attack's
        /// own tweaks and data are always released.
        /// </summary>
        private static void CleanupAttackInstance(object attackInstance, Character character)
        {
            if (attackInstance == null)
                return;

            if (character == null && TryGetAttackOwner(attackInstance, out Character owner))
                character = owner;

            if (character != null)
            {
                // Removed only when the entry points to this attack, so a deferred entry for a
                // different attack stays.
                if (DeferredRecoveryAttacks.TryGetValue(character, out object deferredAttack) &&
                    deferredAttack == attackInstance)
                    DeferredRecoveryAttacks.Remove(character);

                EndCounterVulnerableForAttack(character, attackInstance);
                EndAttackStateForAttack(character, attackInstance);
                EndMeleeHitStopContextForCharacter(character, attackInstance);
                PendingAttackRoles.Remove(character);
                EndHyperArmorForAttack(character, attackInstance);
            }

            if (character is Player player &&
                DebugSledgeAlternate() &&
                HasAttackFlag(attackInstance, AttackRuntimeFlags.SledgeAlternate) &&
                TryBeginDebugLog("sledge-alt:" + $"cleanup:{player.GetInstanceID()}:{RuntimeHelpers.GetHashCode(attackInstance)}", 0.1f))
                Log.LogInfo("[GCO SledgeAlt] " + $"Cleaning alternate-sledge attack: inAttack={CharacterReportsInAttack(player)}, running={HasAttackFlag(attackInstance, AttackRuntimeFlags.Running)}, role={(TryGetAttackRole(attackInstance, out AttackRole cleanupRole) ? cleanupRole.ToString() : "<none>")}. Retained Humanoid.m_currentAttack will be ignored once native InAttack() becomes false.");

            // Runs even without a known character, so the tweaks on the attack object are restored
            // either way.
            ReleaseAttackInstanceState(attackInstance);
        }

        /// <summary>
        /// ReleaseAttackInstanceState has no null guard, so this wrapper provides it for the start
        /// prefix.
        /// </summary>
        private static void ResetAttackInstanceForFreshStart(object attackInstance)
        {
            if (attackInstance == null)
                return;

            ReleaseAttackInstanceState(attackInstance);
        }

        /// <summary>
        /// Each tweak family is restored for this instance, and runtime data is removed last, after
        /// every restorer has run.
        /// </summary>
        private static void ReleaseAttackInstanceState(object attackInstance)
        {
            RestoreAlternateSledgeHitRayTweaks(attackInstance);
            RestoreAttackRotationTweaks(attackInstance);
            RestoreAttackRangedFieldTweaks(attackInstance);
            RestoreAttackAnimationSpeedTweaks(attackInstance);
            RestoreLightningChainAttackSpawn(attackInstance);
            RestoreBaseAttackStaminaCost(attackInstance);
            RemoveAttackRuntimeData(attackInstance);
        }

        /// <summary>
        /// Global release for every attack at once. Each restorer runs in its own guarded step, so
        /// one failure is logged and the rest still run. Then runtime data and the two remaining
        /// collections are cleared.
        /// </summary>
        private static void ReleaseAllAttackState()
        {
            RunAttackReleaseStep("alternate-sledge hit rays", RestoreAllAlternateSledgeHitRayTweaks);
            RunAttackReleaseStep("attack rotation", RestoreAllAttackRotationTweaks);
            RunAttackReleaseStep("ranged attack fields", RestoreAllAttackRangedFieldTweaks);
            RunAttackReleaseStep("attack animation speed", RestoreAllAttackAnimationSpeedTweaks);
            RunAttackReleaseStep("lightning chain spawns", RestoreAllLightningChainAttackSpawns);
            RunAttackReleaseStep("base attack stamina", RestoreAllBaseAttackStaminaCosts);
            ClearAttackRuntimeData();
            StartAttackDeferredStopCleanup.Clear();
            SpearLoyaltyConsumeItemOriginals.Clear();
        }

        /// <summary>
        /// Exceptions from a step are logged as warnings and not rethrown. The inner catch keeps a
        /// logging failure from escaping as well.
        /// </summary>
        private static void RunAttackReleaseStep(string name, Action step)
        {
            try
            {
                step();
            }
            catch (Exception ex)
            {
                try
                {
                    Log.LogWarning("GCO could not restore " + name + ": " + ex.GetType().Name + ": " + ex.Message);
                }
                catch
                {
                }
            }
        }
    }
}
