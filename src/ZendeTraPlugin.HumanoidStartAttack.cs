/*
 * Harmony prefix, postfix and finalizer hooks around Humanoid.StartAttack, plus postfixes that
 * rescale the stamina, eitr and health costs of an Attack. The prefix can refuse a start. It
 * records the requested role in PendingAttackRoles and arms the previous-attack record. For the
 * alternate sledge moveset it swaps the two-handed-axe secondary template into the weapon and
 * hands the swap to the postfix and finalizer through __state. The postfix and finalizer put the
 * template back and settle the previous attack; on success the postfix stamps owner, weapon, role
 * and category onto the new attack. A Humanoid update postfix expires deferred recovery attacks,
 * and the cost postfixes multiply costs by per-category and per-role configuration.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace ZendeTra
{
    public sealed partial class ZendeTraPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Settles the attack stored in StartAttackPreviousAttacks for this character once
        /// StartAttack has finished. Only an attack whose done flag reads true is acted on. If a
        /// replacement started, the old instance is cleaned up. If not, it is kept in
        /// DeferredRecoveryAttacks while the character is still attacking, alive and not
        /// staggering, and cleaned up otherwise.
        /// </summary>
        private static void FinalizeStartAttackPreviousAttack(Character character, bool replacementStarted)
        {
            if (character == null ||
                !StartAttackPreviousAttacks.TryGetValue(character, out var previousAttack))
            {
                return;
            }

            // Both entries are removed before any check, so every return below leaves no stale
            // record, even when the attack turns out not to be done.
            StartAttackPreviousAttacks.Remove(character);
            StartAttackDeferredStopCleanup.Remove(previousAttack);
            var previousAttackDone = false;
            try
            {
                // Only a real Attack can count as done. A throw from AttackDoneRef is swallowed
                // and treated as not done.
                previousAttackDone = previousAttack is Attack nativeAttack &&
                                     AttackDoneRef(nativeAttack);
            }
            catch
            {
            }

            // An attack that is still running is neither cleaned up nor deferred.
            if (!previousAttackDone)
            {
                return;
            }

            // replacementStarted is the native StartAttack result, so a new attack has taken over
            // and the old one cannot be resumed.
            if (replacementStarted)
            {
                DeferredRecoveryAttacks.Remove(character);
                // Cleanup runs only while an owner is still registered for the instance.
                if (TryGetAttackOwner(previousAttack, out _))
                {
                    CleanupAttackInstance(previousAttack, character);
                }

                return;
            }

            // The replacement failed but the character still reports being in an attack. The
            // finished instance is kept, and TryGetDeferredRecoveryAttack re-checks it later.
            if (CharacterReportsInAttack(character) &&
                !IsCharacterDead(character) &&
                !character.IsStaggering())
            {
                DeferredRecoveryAttacks[character] = previousAttack;
                // The log key combines the character id and the attack's identity hash, so one
                // character/attack pair shares one throttled key.
                if (Debug(DebugAttackLifecycle) &&
                    TryBeginDebugLog($"deferred-recovery:{character.GetInstanceID()}:{RuntimeHelpers.GetHashCode(previousAttack)}",
                        0.1f))
                {
                    Log.LogInfo($"Preserved recovery context for {SafeName(character)} after a replacement attack failed validation while the native attack animation was still active.");
                }
            }
            else
            {
                // With nothing left to recover (not attacking, dead or staggering), the instance
                // is dropped and cleaned up.
                DeferredRecoveryAttacks.Remove(character);
                CleanupAttackInstance(previousAttack, character);
            }
        }

        /// <summary>
        /// Returns the deferred recovery attack only while it is still valid. Every failed check
        /// removes and cleans up the entry, so calling this also expires it. Example: with Y
        /// deferred, the character starts attack X; current is X, which is not Y, so Y is cleaned
        /// up and false is returned.
        /// </summary>
        private static bool TryGetDeferredRecoveryAttack(Character character, out object? attackInstance)
        {
            attackInstance = null;
            if (character == null ||
                !DeferredRecoveryAttacks.TryGetValue(character, out var candidate) ||
                candidate is null)
            {
                return false;
            }

            var current = GetCurrentAttackInstance(character);
            // A null current attack does not invalidate the candidate; only a different instance
            // does.
            if (current is not null && !ReferenceEquals(current, candidate))
            {
                DeferredRecoveryAttacks.Remove(character);
                CleanupAttackInstance(candidate, character);
                return false;
            }

            if (IsCharacterDead(character) ||
                character.IsStaggering() ||
                !CharacterReportsInAttack(character))
            {
                DeferredRecoveryAttacks.Remove(character);
                CleanupAttackInstance(candidate, character);
                return false;
            }

            attackInstance = candidate;
            return true;
        }

        public static void HumanoidUpdateAttackPostfix(Humanoid __instance)
        {
            if (!WeaponModifiersActive || __instance == null)
            {
                return;
            }

            // The result is discarded. The call is made only so stale deferred entries are expired
            // on each update.
            TryGetDeferredRecoveryAttack(__instance, out _);
        }

        /// <summary>
        /// Prefix for StartAttack. Returning false skips the native method, and __result then
        /// becomes the call's result. __state starts null so the postfix and finalizer restore a
        /// template only when this prefix actually swapped one.
        /// </summary>
        public static bool HumanoidStartAttackPrefix(Humanoid __instance, Character? target, ref bool secondaryAttack, ref bool __result, ref AlternateSledgeSecondarySwapState? __state, bool __runOriginal)
        {
            __state = null;

            // A previous prefix already cancelled the original, so this one does nothing and
            // leaves __result as that prefix set it.
            if (!__runOriginal)
            {
                return false;
            }

            // With modifiers inactive, the native method runs untouched and no pending role is
            // recorded.
            if (!WeaponModifiersActive || __instance == null)
            {
                return true;
            }

            var character = __instance;
            // BlockAttackUntilLanding writes __result itself when it blocks; returning false then
            // skips the native start.
            if (BlockAttackUntilLanding(character, __instance.GetCurrentWeapon(), ref __result))
            {
                return false;
            }

            // While a player-rules character is in a running or jump special attack, a new request
            // is refused. Its pending role and queued input are also cleared, so the refused
            // request is not left queued.
            if (UsesPlayerCombatRules(character) &&
                CharacterReportsInAttack(character) &&
                CharacterIsInGcoSpecialAttack(character))
            {
                __result = false;
                PendingAttackRoles.Remove(character);
                ClearHumanoidActionQueueIfPossible(character);
                if (Debug(DebugAttackLifecycle) &&
                    TryBeginDebugLog($"special-attack-chain-block:{character.GetInstanceID()}", 0.25f))
                {
                    Log.LogInfo($"Blocked queued/chained attack during active GCO jump/running attack for {SafeName(character)}.");
                }

                return false;
            }

            var requestedSecondary = secondaryAttack;
            // A pending weapon-profile role wins. Otherwise the secondary flag maps to Secondary
            // and anything else to Primary1; the chain position is corrected in the postfix.
            var pendingRole = TryGetPendingWeaponProfileAttackRole(character, requestedSecondary, out var profileRole)
                ? profileRole
                : requestedSecondary
                    ? AttackRole.Secondary
                    : AttackRole.Primary1;

            // Diagnostics only. A stamina of -1 and grounded false stand for reads that threw.
            if (character is Player sledgeDebugPlayer &&
                IsSledgeAlternateMovesetActiveForWeapon(GetCurrentWeapon(character)))
            {
                var stamina = -1f;
                var grounded = false;
                try { stamina = sledgeDebugPlayer.GetStamina(); }
                catch { }
                try { grounded = sledgeDebugPlayer.IsOnGround(); }
                catch { }

                if (DebugSledgeAlternate() &&
                    TryBeginDebugLog($"sledge-alt:{$"humanoid-request:{character.GetInstanceID()}"}", 0.02f))
                {
                    Log.LogInfo($"[GCO SledgeAlt] " +
                        $"Humanoid.StartAttack request received: requestedSecondary={requestedSecondary}, grounded={grounded}, stamina={stamina.ToString(CultureInfo.InvariantCulture)}, inAttack={CharacterReportsInAttack(character)}, currentAttack={DescribeAttackForSledgeDebug(GetCurrentAttackInstance(character))}.");
                }
            }

            // The template swap happens only when a secondary is requested, the character passes
            // TryGetPlayerCombatHumanoid, no weapon-profile swap is active, and the alternate
            // sledge moveset is active for the held weapon.
            if (requestedSecondary &&
                TryGetPlayerCombatHumanoid(character, out var playerHumanoid) &&
                !IsWeaponProfileAttackSwapActive(character) &&
                IsSledgeAlternateMovesetActiveForWeapon(GetCurrentWeapon(character)))
            {
                var requestWeapon = GetCurrentWeapon(character);
                // Without a resolvable axe template the request is refused outright. The sledge's
                // own secondary is not run in its place.
                if (requestWeapon?.m_shared is null ||
                    !TryGetTwoHandedAxeSecondaryAttackTemplate(out var axeSecondaryAttack) ||
                    axeSecondaryAttack is null)
                {
                    __result = false;
                    PendingAttackRoles.Remove(character);
                    AlternateSledgeSecondaryRequests.Remove(character);
                    if (DebugSledgeAlternate() &&
                        TryBeginDebugLog($"sledge-alt:{$"secondary-template-missing:{character.GetInstanceID()}"}", 0.25f))
                    {
                        Log.LogInfo("[GCO SledgeAlt] Blocked alternate-sledge Secondary because the real two-handed-axe secondary Attack template could not be resolved. No primary/AOE fallback was used.");
                    }

                    return false;
                }

                // The weapon's shared secondary attack is replaced before the native method runs.
                // The original is kept in __state so Restore can put it back in the postfix or
                // finalizer.
                var originalSecondaryAttack = requestWeapon.m_shared.m_secondaryAttack;
                requestWeapon.m_shared.m_secondaryAttack = axeSecondaryAttack;
                __state = new AlternateSledgeSecondarySwapState(character, requestWeapon, originalSecondaryAttack, axeSecondaryAttack);
                // This marker tells the postfix to force the Secondary role and the
                // SledgeAlternate flag on the resulting attack.
                AlternateSledgeSecondaryRequests.Add(character);

                var profileName = axeSecondaryAttack.m_attackAnimation ?? string.Empty;
                var attackType = axeSecondaryAttack.m_attackType.ToString();
                if (DebugSledgeAlternate() &&
                    TryBeginDebugLog($"sledge-alt:{$"secondary-template-swap:{playerHumanoid.GetInstanceID()}"}", 0.02f))
                {
                    Log.LogInfo("[GCO SledgeAlt] " +
                        $"Temporarily supplied the real two-handed-axe secondary template before native Humanoid.StartAttack clones it. requestMarkerNow={AlternateSledgeSecondaryRequests.Contains(character)}, pendingBeforeAssignment={IsPendingSecondaryAttack(character)}, animation={profileName}, attackType={attackType}, speedFactor={axeSecondaryAttack.m_speedFactor.ToString(CultureInfo.InvariantCulture)}, range={axeSecondaryAttack.m_attackRange.ToString(CultureInfo.InvariantCulture)}, rayWidth={axeSecondaryAttack.m_attackRayWidth.ToString(CultureInfo.InvariantCulture)}, template={DescribeAttackForSledgeDebug(axeSecondaryAttack)}.");
                }
            }

            // The previous attack is armed and the pending role recorded only on the path that
            // lets the native StartAttack run.
            ArmStartAttackPreviousAttack(character);
            PendingAttackRoles[character] = new PendingAttackRoleState(
                pendingRole,
                Time.time + AtgeirGripFromButtMeters);
            return true;
        }

        public static void HumanoidStartAttackPostfix(Humanoid __instance, Character? target, bool secondaryAttack, bool __result, AlternateSledgeSecondarySwapState? __state)
        {
            // Restore runs before the inactive check, so a swapped template is undone even if
            // modifiers were switched off during the call.
            __state?.Restore(false);

            if (!WeaponModifiersActive || __instance == null)
            {
                return;
            }

            var character = __instance;
            // The native result decides whether the previous attack was replaced.
            FinalizeStartAttackPreviousAttack(character, __result);
            // On a failed start, the pending role and the sledge marker are cleared and no
            // fallback attack is tried.
            if (!__result)
            {
                if ((AlternateSledgeSecondaryRequests.Contains(character) ||
                     IsSledgeAlternateMovesetActiveForWeapon(GetCurrentWeapon(character))) &&
                    DebugSledgeAlternate() &&
                    TryBeginDebugLog("sledge-alt:" + $"humanoid-result-false:{character.GetInstanceID()}", 0.02f))
                {
                    Log.LogInfo("[GCO SledgeAlt] " +
                        $"Native Humanoid.StartAttack returned false. requestMarker={AlternateSledgeSecondaryRequests.Contains(character)}, pendingSecondary={IsPendingSecondaryAttack(character)}, currentAttack={DescribeAttackForSledgeDebug(GetCurrentAttackInstance(character))}. Cleaning request state without fallback.");
                }

                PendingAttackRoles.Remove(character);
                AlternateSledgeSecondaryRequests.Remove(character);
                return;
            }

            // A successful start with no readable attack instance gets the same cleanup, since
            // there is nothing to tag.
            var attackInstance = GetCurrentAttackInstance(character);
            if (attackInstance is null)
            {
                PendingAttackRoles.Remove(character);
                AlternateSledgeSecondaryRequests.Remove(character);
                return;
            }

            var weapon = GetCurrentWeapon(character);
            var weaponCategory = ClassifyWeaponForAttackContext(character, weapon, attackInstance);
            SetAttackCategory(attackInstance, weaponCategory);
            // The native secondary flag is read as an object. Anything other than a boxed true
            // counts as not secondary.
            object? currentAttackSecondary = GetCurrentAttackIsSecondary(character);
            var hadEarlyCurrentAttackSecondary = currentAttackSecondary is bool currentAttackIsSecondary && currentAttackIsSecondary;
            // Role priority is applied in order, and each later step overrides the earlier ones:
            // native flag or primary chain, then weapon-profile role, then the consumed sledge
            // request, then an explicit role on running, jump or roll attacks. Example: a consumed
            // sledge request sets Secondary, but a Running-flagged attack with a stored role keeps
            // that stored role.
            var role = hadEarlyCurrentAttackSecondary
                ? AttackRole.Secondary
                : ResolvePrimaryChainRole(attackInstance);

            if (TryGetWeaponProfileAttackRole(attackInstance, out var authoritativeRole))
            {
                role = authoritativeRole;
            }

            // Remove both reports whether the marker existed and consumes it, so it cannot carry
            // over to a later attack.
            var hasQueuedAlternateSledgeRequest = AlternateSledgeSecondaryRequests.Remove(character);

            // The request forces Secondary only if the attack still classifies as Sledge with the
            // moveset active. Otherwise the marker is consumed without effect.
            if (hasQueuedAlternateSledgeRequest &&
                weaponCategory == WeaponCategory.Sledge &&
                IsSledgeAlternateMovesetActiveForWeapon(weapon))
            {
                role = AttackRole.Secondary;
                AddAttackFlag(attackInstance, AttackRuntimeFlags.SledgeAlternate);
            }

            if (HasAttackFlag(attackInstance, AttackRuntimeFlags.Running | AttackRuntimeFlags.Jump | AttackRuntimeFlags.Roll) &&
                TryGetAttackRole(attackInstance, out var explicitRole))
            {
                role = explicitRole;
            }

            // The role stored before this overwrite is captured so the reapply step and the logs
            // can tell whether it was corrected.
            var hadAttackRole = TryGetAttackRole(attackInstance, out var earlyRole);

            // Owner, weapon and final role are written onto the instance before SetAttackState and
            // the reapply step read it.
            SetAttackOwner(attackInstance, character);
            if (weapon != null)
            {
                SetAttackWeapon(attackInstance, weapon);
            }
            SetAttackRole(attackInstance, role);

            // The settings category can differ from the weapon category once the role is known,
            // and it is what SetAttackState receives.
            var settingsCategory = ResolveAttackSettingsCategory(attackInstance, weaponCategory, role);
            SetAttackState(character, settingsCategory, role, attackInstance);
            ReapplyAuthoritativeAttackTweaksAfterRoleCorrection(
                attackInstance,
                character,
                weapon,
                weaponCategory,
                role,
                hadAttackRole,
                earlyRole);
            // The pending role is consumed now that the instance carries its authoritative role.
            PendingAttackRoles.Remove(character);

            if (weaponCategory == WeaponCategory.Sledge &&
                IsSledgeAlternateMovesetActiveForWeapon(weapon) &&
                DebugSledgeAlternate() &&
                TryBeginDebugLog($"sledge-alt:{$"humanoid-authoritative:{character.GetInstanceID()}:{RuntimeHelpers.GetHashCode(attackInstance)}"}", 0.02f))
            {
                Log.LogInfo($"[GCO SledgeAlt] " +
                    $"Humanoid.StartAttack completed: nativeResult={__result}, consumedAltSecondaryRequest={hasQueuedAlternateSledgeRequest}, nativeSecondaryFlag={currentAttackSecondary}, authoritativeRole={role}, previousEarlyRole={(hadAttackRole ? earlyRole.ToString() : "<none>")}, settingsCategory={settingsCategory}, attack={DescribeAttackForSledgeDebug(attackInstance)}.");
            }

            if (Debug(DebugAttackLifecycle))
            {
                // A correction is reported only when an early role existed and differs from the
                // final one.
                var correctedRoleText = hadAttackRole && earlyRole != role
                    ? $" corrected from early {earlyRole}"
                    : string.Empty;
                var attackHash = RuntimeHelpers.GetHashCode(attackInstance);
                if (TryBeginDebugLog($"humanoid-authoritative-role:{character.GetInstanceID()}:{attackHash}", 0.05f))
                {
                    Log.LogInfo($"Authoritative Humanoid.StartAttack role for {SafeName(character)} set to {weaponCategory} {role}{correctedRoleText}; attackHash={attackHash}.");
                }
            }

        }

        /// <summary>
        /// The finalizer runs after the call whether or not it threw. Returning __exception
        /// unchanged keeps any exception propagating; the hook only restores state, it never
        /// swallows the error.
        /// </summary>
        public static Exception? HumanoidStartAttackFinalizer(Humanoid __instance, Exception? __exception, AlternateSledgeSecondarySwapState? __state)
        {
            // Restore is told whether StartAttack threw.
            __state?.Restore(__exception is not null);
            if (__exception is not null)
            {
                var exceptionCharacter = __instance as Character;
                if (exceptionCharacter is not null)
                {
                    // After a throw, the previous attack is settled as if no replacement started,
                    // and both request markers are cleared.
                    FinalizeStartAttackPreviousAttack(exceptionCharacter, false);
                    PendingAttackRoles.Remove(exceptionCharacter);
                    AlternateSledgeSecondaryRequests.Remove(exceptionCharacter);
                }

                if (DebugSledgeAlternate() &&
                    TryBeginDebugLog("sledge-alt:" + "humanoid-exception", 0.02f))
                {
                    Log.LogInfo("[GCO SledgeAlt] " +
                        $"Humanoid.StartAttack threw {__exception.GetType().Name}: {__exception.Message}. Restored temporary attack state and cleared pending request markers.");
                }
            }

            return __exception;
        }

        /// <summary>
        /// True when either the current attack instance or the attack held in AttackStates carries
        /// the Running or Jump flag; Roll does not count. Checking both still catches a special
        /// attack when the current instance reads null.
        /// </summary>
        private static bool CharacterIsInGcoSpecialAttack(Character character)
        {
            if (character == null)
            {
                return false;
            }

            var attackInstance = GetCurrentAttackInstance(character);
            if (attackInstance is not null &&
                (HasAttackFlag(attackInstance, AttackRuntimeFlags.Running) ||
                 HasAttackFlag(attackInstance, AttackRuntimeFlags.Jump)))
            {
                return true;
            }

            if (AttackStates.TryGetValue(character, out var state) &&
                state.AttackInstance is not null &&
                (HasAttackFlag(state.AttackInstance, AttackRuntimeFlags.Running) ||
                 HasAttackFlag(state.AttackInstance, AttackRuntimeFlags.Jump)))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Calls ClearActionQueue through cached reflection, looking on the runtime type first and
        /// then on Humanoid. If neither lookup finds the method, nothing is reset. If it is found,
        /// the four attack-input and queue-timer fields are zeroed afterwards, even when the invoke
        /// threw.
        /// </summary>
        private static void ClearHumanoidActionQueueIfPossible(Character character)
        {
            if (character == null)
            {
                return;
            }

            try
            {
                var method = GetCachedMethod(character.GetType(), "ClearActionQueue") ??
                             GetCachedMethod(typeof(Humanoid), "ClearActionQueue");
                if (method is null)
                {
                    return;
                }

                method.Invoke(character, Array.Empty<object>());
            }
            catch
            {
            }

            SetFieldValueRaw(character, "m_attack", false);
            SetFieldValueRaw(character, "m_secondaryAttack", false);
            SetFieldValueRaw(character, "m_queuedAttackTimer", 0f);
            SetFieldValueRaw(character, "m_queuedSecondAttackTimer", 0f);
        }

        /// <summary>
        /// Stamina cost postfix. An SDW override, when present, replaces the native cost first and
        /// stays even if a later check returns early. The multiplier is taken from the jump, roll
        /// or running config (player-rules only, checked in that order), is 1 for Magic, or else
        /// comes from the category's per-role rate. Each of these is clamped to 0–10, then scaled
        /// by the base stamina rate and, for throwables, a 0–20 rate. Example: role 1.5 × base 0.8
        /// × throwable 2 = 2.4, so a cost of 10 becomes 24.
        /// </summary>
        public static void AttackStaminaCostPostfix(Attack __instance, ref float __result)
        {
            if (!WeaponModifiersActive)
            {
                return;
            }

            var incomingResult = __result;
            var sdwAttackStaminaCostOverridden = TryGetSdwAttackStaminaCost(__instance, out var sdwAttackStaminaCost);
            if (sdwAttackStaminaCostOverridden)
            {
                __result = sdwAttackStaminaCost;
            }

            // A zero cost, including one set by the override, stays free; multipliers cannot
            // change it.
            if (Mathf.Approximately(__result, 0f))
            {
                return;
            }

            if (!TryGetAttackContext(__instance, out var character, out var weapon))
            {
                return;
            }

            if (weapon == null)
            {
                return;
            }

            var weaponCategory = ClassifyWeaponForAttackContext(character, weapon, __instance);
            if (!IsWeaponFeatureEnabled(weaponCategory, ModFeature.Resources))
            {
                return;
            }

            var role = DetermineAttackRole(character, __instance, weapon);
            // Later config lookups use the settings category resolved with the role, not the raw
            // weapon category.
            weaponCategory = ResolveAttackSettingsCategory(__instance, weaponCategory, role);
            float multiplier;
            // Jump is checked first, so an attack flagged both Jump and Running uses the jump
            // config.
            if (UsesPlayerCombatRules(character) && __instance is not null && HasAttackFlag(__instance, AttackRuntimeFlags.Jump) &&
                TryGetJumpAttackConfig(weaponCategory, out var jumpConfig))
            {
                multiplier = Mathf.Clamp(jumpConfig.StaminaRateMultiplier.Value, 0f, 10f) *
                             SpecialAttackFactor(JumpAttackGlobals?.StaminaRate);
            }
            else if (UsesPlayerCombatRules(character) && __instance is not null && HasAttackFlag(__instance, AttackRuntimeFlags.Roll) &&
                     TryGetRollAttackConfig(weaponCategory, out var rollConfig))
            {
                multiplier = Mathf.Clamp(rollConfig.StaminaRateMultiplier.Value, 0f, 10f) *
                             SpecialAttackFactor(RollAttackGlobals?.StaminaRate);
            }
            else if (UsesPlayerCombatRules(character) && __instance is not null && HasAttackFlag(__instance, AttackRuntimeFlags.Running) &&
                     TryGetRunningAttackConfig(weaponCategory, out var runningConfig))
            {
                multiplier = Mathf.Clamp(runningConfig.StaminaRateMultiplier.Value, 0f, 10f) *
                             SpecialAttackFactor(RunningAttackGlobals?.StaminaRate);
            }
            else if (weaponCategory == WeaponCategory.Magic)
            {
                multiplier = 1f;
            }
            else
            {
                multiplier = Mathf.Clamp(GetConfig(weaponCategory).GetStaminaRateMultiplier(role), 0f, 10f);
            }

            multiplier *= GetBaseStaminaRate(BaseStaminaCategory(character, weapon, weaponCategory));

            if (IsThrowableAttack(__instance, weapon))
            {
                // When the throwable rate setting is absent, the rate is 1 and the cost is
                // unchanged.
                var throwableRate = ThrowableStaminaConsumptionRate != null ?
                    Mathf.Clamp(ThrowableStaminaConsumptionRate.Value, 0f, 20f) : 1f;
                multiplier *= throwableRate;
                if (Debug(DebugRanged) &&
                    TryBeginDebugLog($"throwable-stamina:{RuntimeHelpers.GetHashCode(__instance)}", 0.25f))
                {
                    Log.LogInfo($"Throwable stamina multiplier resolved: category/role multiplier x throwable {throwableRate.ToString(CultureInfo.InvariantCulture)} = {multiplier.ToString(CultureInfo.InvariantCulture)}.");
                }
            }

            // Both logs print __result × multiplier before the multiply is applied. It matches the
            // returned value except when the multiplier is about 1 and is skipped.
            if (IsDebugLogChannelEnabled("StaminaCosts"))
            {
                WriteDebugEvent("StaminaCosts",
                    $"attack={RuntimeHelpers.GetHashCode(__instance)} final cost {weaponCategory}/{role}: incoming={incomingResult}, replacedSdw={sdwAttackStaminaCostOverridden}, afterBonuses={__result}, GCOFactor={multiplier}, returned={__result * multiplier}; running={HasAttackFlag(__instance, AttackRuntimeFlags.Running)}, jump={HasAttackFlag(__instance, AttackRuntimeFlags.Jump)}, roll={HasAttackFlag(__instance, AttackRuntimeFlags.Roll)}.");
            }

            if (ShouldLogDebug("PlayerSystems", "attack-cost", 0.50f))
            {
                WriteDebugEvent("PlayerSystems",
                    $"Attack stamina {weaponCategory}/{role}: inputAfterNativeBonuses={__result}, GCOFactor={multiplier}, output={__result * multiplier}; running={HasAttackFlag(__instance, AttackRuntimeFlags.Running)}, jump={HasAttackFlag(__instance, AttackRuntimeFlags.Jump)}, roll={HasAttackFlag(__instance, AttackRuntimeFlags.Roll)}.");
            }

            // A multiplier approximately equal to 1 leaves the cost untouched.
            if (!Mathf.Approximately(multiplier, 1f))
            {
                __result *= multiplier;
            }
        }

        /// <summary>
        /// Eitr cost postfix. The category's per-role eitr rate, clamped to 0–10, is multiplied by
        /// the staff's own eitr rate when the weapon has a staff config. Example: 1.2 × 0.5 = 0.6,
        /// so 20 eitr becomes 12.
        /// </summary>
        public static void AttackEitrCostPostfix(Attack __instance, ref float __result)
        {
            if (!WeaponModifiersActive || Mathf.Approximately(__result, 0f))
            {
                return;
            }

            if (!TryGetAttackContext(__instance, out var character, out var weapon))
            {
                return;
            }

            if (weapon == null)
            {
                return;
            }

            var weaponCategory = ClassifyWeaponForAttackContext(character, weapon, __instance);
            if (!IsWeaponFeatureEnabled(weaponCategory, ModFeature.Resources))
            {
                return;
            }

            var role = DetermineAttackRole(character, __instance, weapon);
            var multiplier = Mathf.Clamp(GetConfig(weaponCategory).GetEitrRateMultiplier(role), 0f, 10f);
            if (TryGetStaffConfig(weapon, out var staffConfig))
            {
                multiplier *= Mathf.Clamp(staffConfig.EitrRateMultiplier.Value, 0f, 10f);
            }

            if (!Mathf.Approximately(multiplier, 1f))
            {
                __result *= multiplier;
            }
        }

        /// <summary>
        /// Health cost postfix, only for weapons with a staff config and the Resources feature
        /// enabled. The rate comes from the shield config for the staff's prefab name, or else its
        /// summon config, clamped to 0–10. Staffs with neither config keep their native cost, and
        /// role and category play no part.
        /// </summary>
        public static void AttackHealthCostPostfix(Attack __instance, ref float __result)
        {
            if (!WeaponModifiersActive || Mathf.Approximately(__result, 0f))
            {
                return;
            }

            if (!TryGetAttackContext(__instance, out _, out var weapon))
            {
                return;
            }

            if (weapon == null || !TryGetStaffConfig(weapon, out var staffConfig))
            {
                return;
            }

            if (!IsItemFeatureEnabled(weapon, ModFeature.Resources))
            {
                return;
            }

            var multiplier = 1f;
            if (StaffShieldActiveConfigs.TryGetValue(staffConfig.PrefabName, out var shieldConfig))
            {
                multiplier = Mathf.Clamp(shieldConfig.HealthConsumptionRate.Value, 0f, 10f);
            }
            else if (StaffSummonConfigs.TryGetValue(staffConfig.PrefabName, out var summonConfig))
            {
                multiplier = Mathf.Clamp(summonConfig.HealthConsumptionRate.Value, 0f, 10f);
            }
            else
            {
                return;
            }

            if (!Mathf.Approximately(multiplier, 1f))
            {
                __result *= multiplier;
            }
        }
    }
}
