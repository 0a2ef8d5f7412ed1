/*
 * Resolves per-attack combat settings (PvP hyperarmor stagger and knockback, counter damage, hit
 * stop) by testing an attack's jump, roll and running flags in that order before falling back to
 * the category's per-role config. It also tracks each character's current attack and
 * counter-vulnerability window in shared dictionaries keyed by Character. SetAttackState fills
 * AttackStates and tags the attack instance with owner, role, airborne and weapon data. The role
 * and state readers then prefer those tags, and they clean up entries whose attack has ended.
 * TryGetCounterVulnerable checks CounterVulnerableStates against AttackStates and drops entries
 * that disagree. Config saves for this plugin's file are intercepted and can be deferred into a
 * timed flush.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

namespace ZendeTra
{
    public sealed partial class ZendeTraPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Reads the orphaned-entries dictionary from Config through the reflected property. Yields
        /// null when that property is unavailable or its value is not an IDictionary.
        /// </summary>
        private IDictionary OrphanedConfigEntries()
        {
            return OrphanedEntriesProperty?.GetValue(Config, null) as IDictionary;
        }

        /// <summary>
        /// The category is resolved first, and every later check uses the resolved one. If PvP is
        /// off for that category, the non-PvP hyperarmor value applies instead. If hyperarmor is
        /// off, 1 leaves stagger unchanged. Otherwise jump beats roll beats running. An attack
        /// flagged as jump whose category has no jump config falls through to the roll and running
        /// checks, then to the role default.
        /// </summary>
        private static float GetEffectivePvpHyperArmorStaggerTakenMultiplier(object attackInstance, WeaponCategory category, AttackRole role) { category = ResolveAttackSettingsCategory(attackInstance, category, role); if (!IsWeaponFeatureEnabled(category, ModFeature.Pvp)) return GetEffectiveHyperArmorStaggerTakenMultiplier(attackInstance, category, role); if (!IsFeatureApplied(category, ModFeature.HyperArmor)) return 1f; JumpAttackConfig jump; if (attackInstance != null && HasAttackFlag(attackInstance, AttackRuntimeFlags.Jump) && TryGetJumpAttackConfig(category, out jump)) return jump.PvpStaggerTakenMultiplier.Value; RollAttackConfig roll; if (attackInstance != null && HasAttackFlag(attackInstance, AttackRuntimeFlags.Roll) && TryGetRollAttackConfig(category, out roll)) return roll.PvpStaggerTakenMultiplier.Value; RunningAttackConfig running; if (attackInstance != null && HasAttackFlag(attackInstance, AttackRuntimeFlags.Running) && TryGetRunningAttackConfig(category, out running)) return running.PvpStaggerTakenMultiplier.Value; return GetConfig(category).GetPvpStaggerTakenMultiplierDuringHyperArmor(role); }

        /// <summary>
        /// Knockback counterpart of the stagger lookup above, with the same fallbacks and the same
        /// jump, roll, running priority.
        /// </summary>
        private static float GetEffectivePvpHyperArmorKnockbackTakenMultiplier(object attackInstance, WeaponCategory category, AttackRole role) { category = ResolveAttackSettingsCategory(attackInstance, category, role); if (!IsWeaponFeatureEnabled(category, ModFeature.Pvp)) return GetEffectiveHyperArmorKnockbackTakenMultiplier(attackInstance, category, role); if (!IsFeatureApplied(category, ModFeature.HyperArmor)) return 1f; JumpAttackConfig jump; if (attackInstance != null && HasAttackFlag(attackInstance, AttackRuntimeFlags.Jump) && TryGetJumpAttackConfig(category, out jump)) return jump.PvpKnockbackTakenMultiplier.Value; RollAttackConfig roll; if (attackInstance != null && HasAttackFlag(attackInstance, AttackRuntimeFlags.Roll) && TryGetRollAttackConfig(category, out roll)) return roll.PvpKnockbackTakenMultiplier.Value; RunningAttackConfig running; if (attackInstance != null && HasAttackFlag(attackInstance, AttackRuntimeFlags.Running) && TryGetRunningAttackConfig(category, out running)) return running.PvpKnockbackTakenMultiplier.Value; return GetConfig(category).GetPvpKnockbackTakenMultiplierDuringHyperArmor(role); }
        /// <summary>
        /// Counter damage is off whenever the CounterDamage feature is not applied to the resolved
        /// category. Otherwise the first matching special-attack config decides, then the role
        /// setting.
        /// </summary>
        private static bool GetEffectiveCounterDamageEnabled(object attackInstance, WeaponCategory category, AttackRole role) { category = ResolveAttackSettingsCategory(attackInstance, category, role); if (!IsFeatureApplied(category, ModFeature.CounterDamage)) return false; JumpAttackConfig jump; if (attackInstance != null && HasAttackFlag(attackInstance, AttackRuntimeFlags.Jump) && TryGetJumpAttackConfig(category, out jump)) return jump.CounterDamageEnabled.Value; RollAttackConfig roll; if (attackInstance != null && HasAttackFlag(attackInstance, AttackRuntimeFlags.Roll) && TryGetRollAttackConfig(category, out roll)) return roll.CounterDamageEnabled.Value; RunningAttackConfig running; if (attackInstance != null && HasAttackFlag(attackInstance, AttackRuntimeFlags.Running) && TryGetRunningAttackConfig(category, out running)) return running.CounterDamageEnabled.Value; return GetConfig(category).GetCounterDamageEnabled(role); }
        /// <summary>
        /// A result of 1 is neutral. TryGetOutgoingCounterMultiplier treats a final multiplier of
        /// about 1 as no counter at all.
        /// </summary>
        private static float GetEffectiveCounterDamageMultiplier(object attackInstance, WeaponCategory category, AttackRole role) { category = ResolveAttackSettingsCategory(attackInstance, category, role); if (!IsFeatureApplied(category, ModFeature.CounterDamage)) return 1f; JumpAttackConfig jump; if (attackInstance != null && HasAttackFlag(attackInstance, AttackRuntimeFlags.Jump) && TryGetJumpAttackConfig(category, out jump)) return jump.CounterDamageMultiplier.Value; RollAttackConfig roll; if (attackInstance != null && HasAttackFlag(attackInstance, AttackRuntimeFlags.Roll) && TryGetRollAttackConfig(category, out roll)) return roll.CounterDamageMultiplier.Value; RunningAttackConfig running; if (attackInstance != null && HasAttackFlag(attackInstance, AttackRuntimeFlags.Running) && TryGetRunningAttackConfig(category, out running)) return running.CounterDamageMultiplier.Value; return GetConfig(category).GetCounterDamageMultiplier(role); }

        /// <summary>
        /// Here the PvP gate tests the category as passed in, before ResolveAttackSettingsCategory
        /// runs. The CounterDamage gate and the config lookups use the resolved category.
        /// </summary>
        private static float GetEffectivePvpCounterDamageMultiplier(object attackInstance, WeaponCategory category, AttackRole role) { if (!IsWeaponFeatureEnabled(category, ModFeature.Pvp)) return 1f; category = ResolveAttackSettingsCategory(attackInstance, category, role); if (!IsFeatureApplied(category, ModFeature.CounterDamage)) return 1f; JumpAttackConfig jump; if (attackInstance != null && HasAttackFlag(attackInstance, AttackRuntimeFlags.Jump) && TryGetJumpAttackConfig(category, out jump)) return jump.PvpCounterDamageMultiplier.Value; RollAttackConfig roll; if (attackInstance != null && HasAttackFlag(attackInstance, AttackRuntimeFlags.Roll) && TryGetRollAttackConfig(category, out roll)) return roll.PvpCounterDamageMultiplier.Value; RunningAttackConfig running; if (attackInstance != null && HasAttackFlag(attackInstance, AttackRuntimeFlags.Running) && TryGetRunningAttackConfig(category, out running)) return running.PvpCounterDamageMultiplier.Value; return GetConfig(category).GetPvpCounterDamageMultiplier(role); }
        /// <summary>
        /// Hit stop happens only when the feature is applied to the passed category and the
        /// effective duration multiplier is above zero. A configured multiplier of 0 therefore
        /// disables hit stop for that attack.
        /// </summary>
        private static bool GetEffectiveHitStopOnHit(object attackInstance, WeaponCategory category, AttackRole role) { return IsFeatureApplied(category, ModFeature.HitStop) && GetEffectiveHitStopDurationMultiplier(attackInstance, category, role) > 0f; }
        /// <summary>
        /// Special attacks multiply their own config value by SpecialAttackFactor of the matching
        /// global HitStopDuration setting, with 0 passed as the second argument. The plain role
        /// path has no global factor. No feature gate is applied here; GetEffectiveHitStopOnHit
        /// does that.
        /// </summary>
        private static float GetEffectiveHitStopDurationMultiplier(object attackInstance, WeaponCategory category, AttackRole role) { category = ResolveAttackSettingsCategory(attackInstance, category, role); JumpAttackConfig jump; if (attackInstance != null && HasAttackFlag(attackInstance, AttackRuntimeFlags.Jump) && TryGetJumpAttackConfig(category, out jump)) return jump.HitStopDurationMultiplier.Value * SpecialAttackFactor(JumpAttackGlobals?.HitStopDuration, 0f); RollAttackConfig roll; if (attackInstance != null && HasAttackFlag(attackInstance, AttackRuntimeFlags.Roll) && TryGetRollAttackConfig(category, out roll)) return roll.HitStopDurationMultiplier.Value * SpecialAttackFactor(RollAttackGlobals?.HitStopDuration, 0f); RunningAttackConfig running; if (attackInstance != null && HasAttackFlag(attackInstance, AttackRuntimeFlags.Running) && TryGetRunningAttackConfig(category, out running)) return running.HitStopDurationMultiplier.Value * SpecialAttackFactor(RunningAttackGlobals?.HitStopDuration, 0f); return GetConfig(category).GetHitStopDurationMultiplier(role); }
        /// <summary>
        /// PvP counterpart of the hit-stop duration lookup, using the PvP config values and the
        /// PvpHitStopDuration globals.
        /// </summary>
        private static float GetEffectivePvpHitStopDurationMultiplier(object attackInstance, WeaponCategory category, AttackRole role) { category = ResolveAttackSettingsCategory(attackInstance, category, role); JumpAttackConfig jump; if (attackInstance != null && HasAttackFlag(attackInstance, AttackRuntimeFlags.Jump) && TryGetJumpAttackConfig(category, out jump)) return jump.PvpHitStopDurationMultiplier.Value * SpecialAttackFactor(JumpAttackGlobals?.PvpHitStopDuration, 0f); RollAttackConfig roll; if (attackInstance != null && HasAttackFlag(attackInstance, AttackRuntimeFlags.Roll) && TryGetRollAttackConfig(category, out roll)) return roll.PvpHitStopDurationMultiplier.Value * SpecialAttackFactor(RollAttackGlobals?.PvpHitStopDuration, 0f); RunningAttackConfig running; if (attackInstance != null && HasAttackFlag(attackInstance, AttackRuntimeFlags.Running) && TryGetRunningAttackConfig(category, out running)) return running.PvpHitStopDurationMultiplier.Value * SpecialAttackFactor(RunningAttackGlobals?.PvpHitStopDuration, 0f); return GetConfig(category).GetPvpHitStopDurationMultiplier(role); }
        private static bool IsHitRayEndHyperArmorCompleted(object attackInstance) { return attackInstance != null && HasAttackFlag(attackInstance, AttackRuntimeFlags.HitRayEndHyperArmorCompleted); }

        /// <summary>
        /// Sets the completion flag so later Attack.Update calls will not restart hit-ray-end
        /// hyperarmor. The Balanced window moves to Done unless it is HitRayOnly, which is left as
        /// is. The debug log is throttled by a key that includes the attack's identity hash.
        /// </summary>
        private static void MarkHitRayEndHyperArmorCompleted(object attackInstance) { if (attackInstance == null) return; AddAttackFlag(attackInstance, AttackRuntimeFlags.HitRayEndHyperArmorCompleted); AttackRuntimeData data = GetOrCreateAttackRuntimeData(attackInstance); if (data.Balanced != BalancedWindow.HitRayOnly) data.Balanced = BalancedWindow.Done; if (Debug(DebugHyperArmorLifecycle) && TryBeginDebugLog("hit-ray-end-complete:" + RuntimeHelpers.GetHashCode(attackInstance).ToString(), 1f)) Log.LogInfo("Hyperarmor to the hit ray's end marked complete for current attack; later recovery-frame Attack.Update calls will not restart it."); }
        private static void ClearHitRayEndHyperArmorCompleted(object attackInstance) { if (attackInstance != null) RemoveAttackFlag(attackInstance, AttackRuntimeFlags.HitRayEndHyperArmorCompleted); }
        /// <summary>
        /// Skips the rewrite when the stored entry already has the same category, role and
        /// instance. This avoids re-tagging the instance and re-logging on every call. The stored
        /// category is the resolved one, so the match is against that value.
        /// </summary>
        private static void SetAttackStateIfChanged(Character character, WeaponCategory category, AttackRole role, object attackInstance) { if (character == null) return; AttackRuntimeState current; if (AttackStates.TryGetValue(character, out current) && current.Category == category && current.Role == role && current.AttackInstance == attackInstance) return; SetAttackState(character, category, role, attackInstance); }

        /// <summary>
        /// Precedence is the flag tagged on the attack instance, then the stored state, then a live
        /// player check. The stored state counts when either instance is null or both are the same
        /// object. Characters not using player combat rules default to false.
        /// </summary>
        private static bool GetAttackStartedAirborne(Character character, object attackInstance)
        {
            if (character == null) return false;
            bool flag;
            if (attackInstance != null && TryGetAttackStartedAirborne(attackInstance, out flag)) return flag;
            AttackRuntimeState state;
            // A null instance on either side is treated as compatible, so a state stored without
            // an instance still supplies its airborne value.
            if (AttackStates.TryGetValue(character, out state) && (state.AttackInstance == null || attackInstance == null || state.AttackInstance == attackInstance)) return state.StartedAirborne;
            return UsesPlayerCombatRules(character) && PlayerStartedAttackAirborne(character);
        }

        /// <summary>
        /// The airborne value is read before AttackStates is overwritten, so a re-set for the same
        /// instance keeps the earlier value. The instance is then tagged with owner, role, airborne
        /// and the current weapon, so lookups by instance alone work later. The debug key includes
        /// category and role, so each new combination logs.
        /// </summary>
        private static void SetAttackState(Character character, WeaponCategory category, AttackRole role, object attackInstance) { if (character == null) return; category = ResolveAttackSettingsCategory(attackInstance, category, role); bool startedAirborne = GetAttackStartedAirborne(character, attackInstance); AttackStates[character] = new AttackRuntimeState(category, role, attackInstance, startedAirborne); if (attackInstance != null) { SetAttackOwner(attackInstance, character); SetAttackRole(attackInstance, role); SetAttackStartedAirborne(attackInstance, startedAirborne); ItemDrop.ItemData weapon = GetCurrentWeapon(character); if (weapon != null) SetAttackWeapon(attackInstance, weapon); } if (Debug(DebugAttackLifecycle)) { int id = attackInstance != null ? RuntimeHelpers.GetHashCode(attackInstance) : 0; if (TryBeginDebugLog($"attack-state:{character.GetInstanceID()}:{id}:{category}:{role}", 0.05f)) Log.LogInfo($"Attack state: {SafeName(character)} {category} {role}; attackHash={id}; startedAirborne={startedAirborne}."); } }
        /// <summary>
        /// Removes the entry only when the instances match or either is null. A late end from an
        /// earlier attack therefore cannot clear the state of a newer one.
        /// </summary>
        private static void EndAttackStateForAttack(Character character, object attackInstance) { AttackRuntimeState current; if (character == null || !AttackStates.TryGetValue(character, out current)) return; if (current.AttackInstance != null && attackInstance != null && current.AttackInstance != attackInstance) return; AttackStates.Remove(character); }
        /// <summary>
        /// A state is live when the character exists and is alive, and its instance is not an
        /// Attack or that Attack is not done.
        /// </summary>
        private static bool IsAttackRuntimeStateLive(Character character, AttackRuntimeState state) { if (character == null || IsCharacterDead(character)) return false; Attack attack = state.AttackInstance as Attack; return attack == null || !AttackDoneRef(attack); }

        /// <summary>
        /// Checks the active hit context first, then stored state. Stale or mismatched states are
        /// cleaned up and read as Primary1. A category mismatch also yields Primary1.
        /// </summary>
        private static AttackRole GetCurrentAttackRole(Character character, WeaponCategory category)
        {
            if (character == null) return AttackRole.Primary1;
            AttackRuntimeState activeHit;
            if (TryGetCurrentHitAttackContext(character, category, out activeHit)) return activeHit.Role;
            AttackRuntimeState state;
            if (!AttackStates.TryGetValue(character, out state)) return AttackRole.Primary1;
            object currentInstance = GetCurrentAttackInstance(character);
            if (!IsAttackRuntimeStateLive(character, state) || state.AttackInstance != null && currentInstance != null && state.AttackInstance != currentInstance) { CleanupAttackInstance(state.AttackInstance, character); return AttackRole.Primary1; }
            if (!SamePublicWeaponCategory(state.Category, category)) return AttackRole.Primary1;
            // For a plain attack that is still the current one, the role is re-derived from the
            // live secondary flag and chain level. For example, chain level 2 gives Primary3.
            // Running, jump and roll attacks keep their stored role.
            if (state.AttackInstance != null && currentInstance != null && state.AttackInstance == currentInstance && !HasAttackFlag(state.AttackInstance, AttackRuntimeFlags.Running | AttackRuntimeFlags.Jump | AttackRuntimeFlags.Roll)) return !GetCurrentAttackIsSecondary(character) ? ResolvePrimaryChainRole(state.AttackInstance) : AttackRole.Secondary;
            return state.Role;
        }

        /// <summary>
        /// A stale entry found here is cleaned up and reported as not attacking, so later callers
        /// no longer see it.
        /// </summary>
        private static bool IsInAttackState(Character character) { AttackRuntimeState state; if (character == null || !AttackStates.TryGetValue(character, out state)) return false; if (!IsAttackRuntimeStateLive(character, state)) { CleanupAttackInstance(state.AttackInstance, character); return false; } return true; }
        /// <summary>
        /// Precedence runs as follows. First, a sledge-alternate attack tagged Secondary. Next, any
        /// role tagged on a running, jump or roll attack. Then the live current attack's bool
        /// secondary flag, whose derived role is written back to the instance. Then a pending role
        /// that has not yet expired; expired entries are removed and the search continues. After
        /// that comes the role tagged on the instance, then the stored state's role for the same
        /// instance, and finally the chain level.
        /// </summary>
        private static AttackRole DetermineAttackRole(Character character, object attackInstance, ItemDrop.ItemData weapon) { AttackRole sledgeRole; if (attackInstance != null && HasAttackFlag(attackInstance, AttackRuntimeFlags.SledgeAlternate) && TryGetAttackRole(attackInstance, out sledgeRole) && sledgeRole == AttackRole.Secondary) return AttackRole.Secondary; AttackRole scopedRole; if (attackInstance != null && HasAttackFlag(attackInstance, AttackRuntimeFlags.Running | AttackRuntimeFlags.Jump | AttackRuntimeFlags.Roll) && TryGetAttackRole(attackInstance, out scopedRole)) return scopedRole; if (character != null && attackInstance != null) { object currentInstance = GetCurrentAttackInstance(character); object currentFlag = GetCurrentAttackIsSecondary(character); if (currentInstance != null && ReferenceEquals(currentInstance, attackInstance) && currentFlag is bool) { bool currentSecondary = (bool)currentFlag; AttackRole currentRole = currentSecondary ? AttackRole.Secondary : ResolvePrimaryChainRole(attackInstance); SetAttackRole(attackInstance, currentRole); return currentRole; } } PendingAttackRoleState pending; if (character != null && attackInstance != null && PendingAttackRoles.TryGetValue(character, out pending)) { if (Time.time > pending.EndTime) { PendingAttackRoles.Remove(character); } else return pending.Role == AttackRole.Secondary ? AttackRole.Secondary : ResolvePrimaryChainRole(attackInstance); } AttackRole marked; if (attackInstance != null && TryGetAttackRole(attackInstance, out marked)) return marked; AttackRuntimeState state; if (character != null && AttackStates.TryGetValue(character, out state) && state.AttackInstance != null && attackInstance != null && ReferenceEquals(state.AttackInstance, attackInstance)) return state.Role; return ResolvePrimaryChainRole(attackInstance); }
        /// <summary>
        /// Maps chain level to role: 1 gives Primary2, 2 gives Primary3, 3 gives Primary4. Any
        /// other value, including 0, a negative value, a null instance or an unreadable field,
        /// gives Primary1. An object that is not an Attack has the field read by name and accepted
        /// as an int or an invariant-culture integer string.
        /// </summary>
        private static AttackRole ResolvePrimaryChainRole(object attackInstance) { int chain = 0; Attack attack = attackInstance as Attack; if (attack != null) chain = AttackCurrentChainLevelRef(attack); else { object value = GetFieldValueRaw(attackInstance, "m_currentAttackCainLevel"); if (value is int) chain = (int)value; else if (value != null && int.TryParse(value.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed)) chain = parsed; } switch (chain) { case 1: return AttackRole.Primary2; case 2: return AttackRole.Primary3; case 3: return AttackRole.Primary4; default: return AttackRole.Primary1; } }

        /// <summary>
        /// Keeps one record per character. Re-marking with the same instance leaves the existing
        /// record alone, while a different instance replaces it.
        /// </summary>
        private static void MarkCounterVulnerableDuringAttackAnimation(Character character, WeaponCategory category, AttackRole role, object attackInstance) { if (character == null) return; CounterVulnerableState existing; if (CounterVulnerableStates.TryGetValue(character, out existing) && existing.AttackInstance == attackInstance) return; CounterVulnerableStates[character] = new CounterVulnerableState(attackInstance); if (Debug(DebugCounterDamage) && TryBeginDebugLog($"counter-begin:{character.GetInstanceID()}", 1f)) Log.LogInfo($"Counter vulnerability began for {SafeName(character)} using {category} {role}; ends when Valheim's real InAttack() state ends."); }
        /// <summary>
        /// Uses the same instance guard as EndAttackStateForAttack, so an end call for an older
        /// attack leaves a newer window open.
        /// </summary>
        private static void EndCounterVulnerableForAttack(Character character, object attackInstance) { CounterVulnerableState current; if (character == null || !CounterVulnerableStates.TryGetValue(character, out current)) return; if (current.AttackInstance != null && attackInstance != null && current.AttackInstance != attackInstance) return; CounterVulnerableStates.Remove(character); if (Debug(DebugCounterDamage) && TryBeginDebugLog($"counter-end:{character.GetInstanceID()}", 1f)) Log.LogInfo($"Counter vulnerability ended for {SafeName(character)}."); }
        /// <summary>
        /// A lag-based answer, when one is available, takes precedence. The remaining checks run in
        /// order: the victim must not be null, must have a tracked window and a tracked attack with
        /// the same instance, must be alive, and must still report InAttack(). After the first
        /// lookup, each failure removes the stale window so later hits fail sooner. The reject
        /// reason is set for debug logging.
        /// </summary>
        private static bool TryGetCounterVulnerable(Character target, out string rejectReason) { if (TryGetLagCounterVulnerable(target, out bool lagVulnerable, out rejectReason)) return lagVulnerable; rejectReason = string.Empty; if (target == null) { rejectReason = "victim is null"; return false; } CounterVulnerableState state; if (!CounterVulnerableStates.TryGetValue(target, out state)) { rejectReason = "victim is not in a tracked attack animation"; return false; } AttackRuntimeState attacker; if (!AttackStates.TryGetValue(target, out attacker)) { CounterVulnerableStates.Remove(target); rejectReason = "victim has counter state but no tracked Attack runtime state"; return false; } if (state.AttackInstance != null && attacker.AttackInstance != null && state.AttackInstance != attacker.AttackInstance) { CounterVulnerableStates.Remove(target); rejectReason = "victim counter state does not match current tracked attack instance"; return false; } if (IsCharacterDead(target)) { CounterVulnerableStates.Remove(target); rejectReason = "victim is dead"; return false; } if (!CharacterReportsInAttack(target)) { CounterVulnerableStates.Remove(target); rejectReason = "victim's real Valheim InAttack() state has ended"; return false; } return true; }
        /// <summary>
        /// An exception from InAttack() counts as still attacking, so a failing call does not end
        /// the counter window.
        /// </summary>
        private static bool CharacterReportsInAttack(Character target) { if (target == null) return false; try { return target.InAttack(); } catch { return true; } }

        /// <summary>
        /// Returns true only when a multiplier other than about 1 applies. The attack instance
        /// falls back to the stored state's instance when there is no current one. PvP clamps both
        /// the per-attack and the global factor to 0..10. Non-PvP only floors the per-attack factor
        /// at 0. The product is then clamped to 0..100. For example, 1.5 × 2 gives 3 and returns
        /// true, while 0.5 × 2 gives 1 and returns false. With PvP off for the category it returns
        /// false without a debug log.
        /// </summary>
        private static bool TryGetOutgoingCounterMultiplier(Character victim, Character attacker, bool pvp, out float multiplier) { multiplier = 1f; if (EnableCounterDamage == null || !EnableCounterDamage.Value) return false; if (OnlyPlayersCanDealCounterDamage != null && OnlyPlayersCanDealCounterDamage.Value && !UsesPlayerCombatRules(attacker)) return false; bool debugCounter = Debug(DebugCounterDamage) && attacker is Player; ItemDrop.ItemData weapon = GetCurrentWeapon(attacker); if (weapon == null) { if (debugCounter) DebugCounterDamageReject(attacker, victim, "attacker has no current weapon"); return false; } WeaponCategory category = ResolveActiveAttackCategory(attacker, weapon); if (!IsMeleeWeaponCategory(category)) { if (debugCounter) DebugCounterDamageReject(attacker, victim, $"attacker weapon category {category} is not melee"); return false; } AttackRole role = GetCurrentAttackRole(attacker, category); object attackInstance = GetCurrentAttackInstance(attacker); AttackRuntimeState action; if (attackInstance == null && AttackStates.TryGetValue(attacker, out action)) attackInstance = action.AttackInstance; if (!GetEffectiveCounterDamageEnabled(attackInstance, category, role)) { if (debugCounter) DebugCounterDamageReject(attacker, victim, $"counter damage disabled for {category} {role}"); return false; } if (UsesPlayerCombatRules(attacker) && pvp) { if (!IsWeaponFeatureEnabled(category, ModFeature.Pvp)) return false; multiplier = Mathf.Clamp(GetEffectivePvpCounterDamageMultiplier(attackInstance, category, role), 0f, 10f) * Mathf.Clamp(GlobalPvpCounterDamageMultiplier != null ? GlobalPvpCounterDamageMultiplier.Value : 1f, 0f, 10f); } else { multiplier = Mathf.Max(0f, GetEffectiveCounterDamageMultiplier(attackInstance, category, role)) * Mathf.Clamp(GlobalCounterDamageMultiplier != null ? GlobalCounterDamageMultiplier.Value : 1f, 0f, 10f); } multiplier = Mathf.Clamp(multiplier, 0f, 100f); if (Mathf.Approximately(multiplier, 1f)) { if (debugCounter) DebugCounterDamageReject(attacker, victim, $"counter multiplier for {category} {role} is 1"); multiplier = 1f; return false; } if (debugCounter && TryBeginDebugLog("counter-sent", 0.25f)) Log.LogInfo($"Counter-damage multiplier sent x{multiplier.ToString(CultureInfo.InvariantCulture)}: {SafeName(attacker)} -> {SafeName(victim)} with {category} {role}."); return true; }

        /// <summary>
        /// Plays the victim's crit-hit effect only when a flank or counter ding was planned for
        /// this hit. It does nothing when the victim has no such effect list.
        /// </summary>
        private static void PlayPlannedHitDing(Character victim, Character attacker, HitData hit, HitMetadataRecord record) {
            if (!record.FlankDingPlanned && !record.CounterDingPlanned) return;
            EffectList effect = victim.m_critHitEffects;
            if (effect == null) return;
            Vector3 point = hit.m_point;
            // A NaN or infinite hit point, or one within 0.01 of the origin, is replaced with the
            // victim's center point. If getting the center point throws, the victim's transform
            // position is used instead.
            if (float.IsNaN(point.x) || float.IsNaN(point.y) || float.IsNaN(point.z) || float.IsInfinity(point.x) || float.IsInfinity(point.y) || float.IsInfinity(point.z) || point.sqrMagnitude < 0.0001f) {
                try { point = victim.GetCenterPoint(); } catch { point = victim.transform.position; }
            }
            // The flag is raised only while Create runs, and the finally block clears it even when
            // Create throws.
            PlannedHitDingPlaying = true;
            try {
                // The effect is parented to the victim and attributed to the attacker's ZDOID, or
                // to ZDOID.None when there is no attacker.
                effect.Create(point, Quaternion.identity, victim.transform, 1f, -1, attacker != null ? attacker.GetZDOID() : ZDOID.None);
            } catch (Exception exception) {
                // Creation failures are swallowed and only logged, with throttling, when
                // attack-lifecycle debugging is on.
                if (Debug(DebugAttackLifecycle) && TryBeginDebugLog("conditional-ding-failed", 2f)) Log.LogInfo("GCO conditional ding effect failed: " + exception.GetType().Name + ": " + exception.Message);
            } finally { PlannedHitDingPlaying = false; }
        }

        /// <summary>
        /// The throttle key includes both names and the reason, so different reasons for the same
        /// pair are logged separately.
        /// </summary>
        private static void DebugCounterDamageReject(Character attacker, Character victim, string reason) { if (!Debug(DebugCounterDamage) || !(attacker is Player)) return; if (TryBeginDebugLog("counter-reject:" + SafeName(attacker) + ":" + SafeName(victim) + ":" + reason, 1.5f)) Log.LogInfo("Counter-damage rejected: " + reason + ". attacker=" + SafeName(attacker) + ", victim=" + SafeName(victim) + "."); }
        /// <summary>
        /// After this is set, saves of the plugin's own config are queued by
        /// GcoConfigFileSavePrefix instead of written at once. Nothing in this code clears the
        /// flag.
        /// </summary>
        private static void DeferConfigSaves() { _configSaveDeferred = true; }

        /// <summary>
        /// Returning true lets the original Save run; that happens for the bypass flag, a missing
        /// Instance, or any other ConfigFile. A deferred save marks pending, counts the request and
        /// moves the due time to half a second from now in Stopwatch ticks, so a burst of saves
        /// collapses into one. For example, a Frequency of 10,000,000 puts it 5,000,000 ticks
        /// ahead. Otherwise the file is written directly, and the original Save is always
        /// suppressed.
        /// </summary>
        public static bool GcoConfigFileSavePrefix(ConfigFile __instance) { if (_configSaveBypass || Instance == null || !ReferenceEquals(__instance, Instance.Config)) return true; if (_configSaveDeferred) { _configSavePending = true; _configSaveRequests++; _configSaveDueAt = Stopwatch.GetTimestamp() + (long)(Stopwatch.Frequency * 0.5); _configSaveTimerArmed = true; return false; } Instance.WriteGcoConfigFile(true); return false; }
        /// <summary>
        /// Flushes once the current tick count reaches the due time. It does not itself check
        /// whether a save is pending or the timer is armed.
        /// </summary>
        private static void FlushGcoConfigSaveIfDue() { if (Stopwatch.GetTimestamp() >= _configSaveDueAt) FlushGcoConfigSave(false); }
    }
}
