/*
 * Makes Fallen Warrior NPCs, and sparring partners while fallen combat is enabled, follow the
 * player combat rules. Identity predicates decide which characters count. Harmony patches on
 * InDodge, IsDodgeInvincible, UpdateBlock and StartAttack, plus transpilers on damage and target
 * filters, route native player and PvP checks through those predicates. The owning peer writes
 * dodge and jump invincibility into the character's ZDO, which non-owners read back instead of
 * computing it. Per-actor state lives in the static FallenDodgePublications, FallenJumpStates,
 * FallenBlockInputs and FallenDefenses dictionaries, and the non-owner branch of
 * UpdateFallenWarriorDodge drops that state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using ZendeTra.Sparring;

namespace ZendeTra;

public sealed partial class ZendeTraPlugin : BaseUnityPlugin
{
    /// <summary>
    /// Players defer to IsRollAttackStart. Any other character must be a Fallen Warrior that is the
    /// current FallenRollCancelActor, is not already attacking, has no pending secondary attack,
    /// and is on the ground without swimming.
    /// </summary>
    private static bool IsCombatRollAttackStart(Humanoid actor, bool alreadyAttacking) =>
        actor is Player player ? IsRollAttackStart(player, alreadyAttacking) :
            IsGcoFallenWarrior(actor) && FallenRollCancelActor == actor && !alreadyAttacking && !IsPendingSecondaryAttack(actor) &&
                actor.IsOnGround() && !actor.IsSwimming();

    /// <summary>
    /// Reads layer 0 of the action animator. During a transition, the incoming state wins. Leaving
    /// a Dodge-tagged state for another tag returns false even though the current state is still
    /// the roll. Entering a Dodge state returns the target's info, so normalizedTime measures the
    /// new roll.
    /// </summary>
    private static bool TryGetFallenRollState(Character actor, out AnimatorStateInfo state)
    {
        // Gives callers a defined state when this returns false.
        state = default;
        if (!IsGcoFallenWarrior(actor)) return false;
        var animator = GetActionAnimator(actor);
        if (animator == null) return false;
        state = animator.GetCurrentAnimatorStateInfo(0);
        if (animator.IsInTransition(0))
        {
            var target = animator.GetNextAnimatorStateInfo(0);
            if (state.tagHash == DodgeHash && target.tagHash != DodgeHash) return false;
            if (target.tagHash == DodgeHash) state = target;
        }
        return state.tagHash == DodgeHash;
    }

    /// <summary>
    /// True while an attack flagged FallenRollCanceled is unfinished and the animator still shows
    /// the roll. The dodge postfixes use this to hide that overlap.
    /// </summary>
    private static bool IsFallenRollRecoveryTransition(Character actor)
    {
        if (!IsGcoFallenWarrior(actor)) return false;
        var attack = GetCurrentAttackInstance(actor);
        return attack != null &&
            HasAttackFlag(attack, AttackRuntimeFlags.FallenRollCanceled) &&
            !AttackDoneRef(attack) &&
            TryGetFallenRollState(actor, out _);
    }

    private static void FallenWarriorInDodgePostfix(Character __instance, ref bool __result)
    {
        if (!IsGcoFallenWarrior(__instance)) return;
        // Forces false even when native InDodge returned true. This makes a cancelled roll or its
        // recovery stop counting as a dodge.
        if (FallenRollCancelActor == __instance || IsFallenRollRecoveryTransition(__instance))
        {
            __result = false;
            return;
        }
        // Otherwise a reactive dodge or a Dodge-tagged animator state also counts as dodging.
        __result = __result || InFallenReactiveDodge(__instance) || TryGetFallenRollState(__instance, out _);
    }

    private static void FallenWarriorDodgeInvincibilityPostfix(Character __instance, ref bool __result)
    {
        // Only ever turns a false native result into true, never the reverse.
        if (!IsGcoFallenWarrior(__instance) || __result) return;
        if (!__instance.IsOwner())
        {
            // Non-owners cannot see the owner's roll timing, so they trust the s_dodgeinv bool
            // that UpdateFallenWarriorDodge publishes.
            __result = CharacterNViewRef(__instance)?.GetZDO()?.GetBool(ZDOVars.s_dodgeinv, false) ?? false;
            return;
        }
        // The roll grants invincibility only before RollInvincibilityEndNormalized of its
        // animation. Example: with an end of 0.5, a roll at normalizedTime 0.3 is invincible and
        // one at 0.6 is not.
        __result = HasFallenJumpInvincibility(__instance) || FallenReactiveDodgeInvincible(__instance) ||
            (!IsFallenRollRecoveryTransition(__instance) && !__instance.IsStaggering() &&
            TryGetFallenRollState(__instance, out var state) && state.normalizedTime < RollInvincibilityEndNormalized);
    }

    /// <summary>
    /// The shared lunge helpers read the static LungeStopAttack and LungeStopAimedTarget. These are
    /// swapped to this warrior's attack and stored target for the call. The finally block restores
    /// them, even after an exception, so another actor's lunge state is not clobbered.
    /// </summary>
    private static void ApplyFallenLungeStop(Character actor, ref Vector3 velocity)
    {
        if (LungesStopAtTargets?.Value != true || !WeaponModifiersActive) return;

        var previousAttack = LungeStopAttack;
        var previousTarget = LungeStopAimedTarget;
        var currentAttack = GetCurrentAttackInstance(actor);
        var data = currentAttack != null &&
            AttackRuntimeDataByAttack.TryGetValue(currentAttack, out var currentData) ? currentData : null;
        if (data == null) return;

        try
        {
            LungeStopAttack = currentAttack as Attack;
            LungeStopAimedTarget = data.LungeStopTarget;
            if (TryGetLungeStopAttack(actor, out var attack))
                velocity = LimitLungeForwardTravel(actor, attack, velocity, Time.fixedDeltaTime);
            // Saves any target the helpers picked back into the per-attack data, so the next
            // physics step keeps limiting toward it.
            data.LungeStopTarget = LungeStopAimedTarget;
        }
        finally
        {
            LungeStopAttack = previousAttack;
            LungeStopAimedTarget = previousTarget;
        }
    }

    private static void FallenWarriorUpdateBlockPrefix(Humanoid __instance)
    {
        if (!IsGcoFallenWarrior(__instance) || !__instance.IsOwner()) return;
        var blocking = CharacterBlockingRef(__instance);
        // FallenBlockInputs remembers last frame's block input, so only the press edge is acted
        // on.
        var wasBlocking = FallenBlockInputs.TryGetValue(__instance, out var previous) && previous;
        if (blocking) FallenBlockInputs[__instance] = true;
        else FallenBlockInputs.Remove(__instance);
        // Continues only on a new press: blocking now but not on the previous call, with the mod
        // active and the weapon not ignored.
        if (!blocking || wasBlocking || !ModActive ||
            IsWeaponIgnored(GetCurrentWeapon(__instance)))
            return;

        var attack = GetCurrentAttackInstance(__instance);
        if (attack != null && (CharacterReportsInAttack(__instance) || IsInAttackState(__instance)))
        {
            // Requests a block cancel once; an attack already marked BlockCanceled is left alone.
            if (!HasAttackFlag(attack, AttackRuntimeFlags.BlockCanceled))
                AddAttackFlag(attack, AttackRuntimeFlags.BlockCancelRequested);
        }
    }

    private static void ReleaseFallenDodgePublication(Character actor, bool lastWritten)
    {
        RestoreDodgeAnimationSpeedTweaks(actor);
        var nview = CharacterNViewRef(actor);
        // Clears the published flag only if this code last wrote it, the peer owns the view and
        // the flag is still set.
        if (lastWritten && nview != null && nview.IsValid() && nview.IsOwner() &&
            nview.GetZDO().GetBool(ZDOVars.s_dodgeinv, false))
            nview.GetZDO().Set(ZDOVars.s_dodgeinv, false);
    }

    private static void UpdateFallenWarriorDodge(Character actor)
    {
        if (!IsGcoFallenWarrior(actor)) return;
        UpdateFallenReactiveDodge(actor);
        // Ownership moved away, so this peer drops its animation speed tweak, publication and
        // block tracking. Any jump state is removed before it is released.
        if (!actor.IsOwner())
        {
            RestoreDodgeAnimationSpeedTweaks(actor);
            FallenDodgePublications.Remove(actor);
            if (FallenJumpStates.TryGetValue(actor, out var previous))
            {
                FallenJumpStates.Remove(actor);
                ReleaseFallenJumpState(actor, previous);
            }
            FallenBlockInputs.Remove(actor);
            return;
        }
        var rolling = actor.InDodge();
        if (rolling && !IsFallenRollRecoveryTransition(actor))
        {
            // The configured speed is clamped to 0.05–5; a setting of 10 plays at 5. A speed of
            // about 1 needs no tweak, so any earlier tweak is undone.
            var speed = Mathf.Clamp(RollAnimationSpeed.Value, 0.05f, 5f);
            if (!Mathf.Approximately(speed, 1f)) ApplyDodgeAnimationSpeedIfConfigured(actor, speed);
            else RestoreDodgeAnimationSpeedTweaks(actor);
        }
        else RestoreDodgeAnimationSpeedTweaks(actor);

        var inJump = HasFallenJumpInvincibility(actor);
        if (FallenJumpStates.TryGetValue(actor, out var state))
        {
            // Rolling, stagger, death or teleport ends jump invincibility at once. Setting Until
            // to negative infinity makes the Time.fixedTime < Until test in
            // HasFallenJumpInvincibility fail.
            if (rolling || actor.IsStaggering() || actor.IsDead() || actor.IsTeleporting())
            {
                state.Until = float.NegativeInfinity;
                inJump = false;
            }
            var jumpNview = CharacterNViewRef(actor);
            // Writes the jump flag only when it differs from the value already stored in the ZDO.
            if (jumpNview != null && jumpNview.IsValid() && jumpNview.GetZDO().GetBool(JumpIFramesZdoKey, false) != inJump)
                jumpNview.GetZDO().Set(JumpIFramesZdoKey, inJump);
        }
        var invulnerable = actor.IsDodgeInvincible();
        // An actor enters FallenDodgePublications once invincible and stays there while rolling.
        // This way the false value is still written when invincibility ends mid-roll. It is
        // removed only after a false write with no roll.
        if (invulnerable || FallenDodgePublications.ContainsKey(actor))
        {
            var nview = CharacterNViewRef(actor);
            if (nview != null && nview.IsValid() && nview.GetZDO().GetBool(ZDOVars.s_dodgeinv, false) != invulnerable)
                nview.GetZDO().Set(ZDOVars.s_dodgeinv, invulnerable);
            FallenDodgePublications[actor] = invulnerable;
            if (!rolling && !invulnerable) FallenDodgePublications.Remove(actor);
        }
    }

    private static void OnFallenWarriorActionTrigger(ZSyncAnimation animation, string name)
    {
        // A fresh dodge trigger clears FallenRollCanceled, so the new roll is not treated as a
        // cancelled roll's recovery by IsFallenRollRecoveryTransition.
        if (!FallenCombatEnabled || name != "dodge") return;
        var actor = animation.GetComponent<Character>();
        if (!IsGcoFallenWarrior(actor)) return;
        var attack = GetCurrentAttackInstance(actor);
        if (attack != null) RemoveAttackFlag(attack, AttackRuntimeFlags.FallenRollCanceled);
    }

    private void PatchFallenWarriorActions()
    {
        PatchFallenWarriorNativeCombat();
        PatchFallenWarriorJump();
        PatchFallenWarriorMovement();
        PatchExactMethod(typeof(Humanoid), "UpdateBlock", new[] { typeof(float) },
            prefix: nameof(FallenWarriorUpdateBlockPrefix));
        PatchExactMethod(typeof(Character), nameof(Character.InDodge), Type.EmptyTypes,
            postfix: nameof(FallenWarriorInDodgePostfix));
        PatchExactMethod(typeof(Character), nameof(Character.IsDodgeInvincible), Type.EmptyTypes,
            postfix: nameof(FallenWarriorDodgeInvincibilityPostfix));
        // StartAttack gets a prefix and a finalizer from FallenWarriorRollStartPatches.
        PatchExactMethod(typeof(Humanoid), nameof(Humanoid.StartAttack), new[] { typeof(Character), typeof(bool) },
            "Prefix", null, null, "Finalizer", typeof(FallenWarriorRollStartPatches));
    }

    private void BindFallenWarriorCombat()
    {
        FallenWarriorsFollowPvpRules = this.BindConfig(MiscSection, "FallenWarriorsFollowPvpRules", false,
            "On: Fallen Warriors use GCO's player combat rules, including weapon attacks, animations, movement, damage, effects, blocking, parries, stagger and hyperarmor. They can dodge incoming attacks when idle; GCO does not make them block. Hits with players or other Fallen Warriors use PvP settings even with friendly fire Off. Uses the warrior's own stats and equipment, including values supplied by another mod; does not add player resource pools. Off: no Fallen Warrior processing or behavior changes. Not set by weapon YAML. Server-authoritative when Sync config is On; recommended and vanilla Off.");
    }

    private static bool FallenCombatEnabled =>
        GcoGameplayEnabled && ((FallenWarriorsFollowPvpRules?.Value ?? false) || DebugSparringActive);

    /// <summary>
    /// Sparring partners count whenever fallen combat is enabled, including debug sparring alone.
    /// Other warriors also need the setting on and must be a non-player Humanoid with the
    /// $enemy_fallenwarrior name.
    /// </summary>
    private static bool IsGcoFallenWarrior(Character character) =>
        FallenCombatEnabled && (IsGcoSparringPartner(character) || ((FallenWarriorsFollowPvpRules?.Value ?? false) &&
            character is Humanoid && character is not Player && character.m_name == "$enemy_fallenwarrior"));

    private static bool UsesPlayerCombatRules(Character character) =>
        character is Player || IsGcoFallenWarrior(character);

    /// <summary>
    /// Only the local player owns player combat for players. A warrior's combat is owned by the
    /// peer that owns its character.
    /// </summary>
    private static bool IsGcoPlayerCombatOwner(Character character) =>
        character is Player player ? player == Player.m_localPlayer : IsGcoFallenWarrior(character) && character.IsOwner();

    private static bool TryGetPlayerCombatant(Character character, out Character combatant)
    {
        // The combatant is always the character itself; only the returned flag varies.
        combatant = character;
        return UsesPlayerCombatRules(character);
    }

    private static bool TryGetPlayerCombatHumanoid(Character character, out Humanoid humanoid)
        => (humanoid = character as Humanoid) != null && UsesPlayerCombatRules(humanoid);

    /// <summary>
    /// Players are keyed by player id with a zero second part, warriors by their own ZDOID, and
    /// anything else by ZDOID.None.
    /// </summary>
    private static ZDOID GetCombatOwnerKey(Character actor) => actor is Player player
        ? new ZDOID(player.GetPlayerID(), 0)
        : IsGcoFallenWarrior(actor) ? actor.GetZDOID() : ZDOID.None;

    private static void RefreshFallenWarriorStances()
    {
        foreach (var candidate in Character.GetAllCharacters())
        {
            if (FallenWarriorsFollowPvpRules.Value && GcoGameplayEnabled) TryRestorePersistedStaffSpawnOrigin(candidate);
            // The stance rebuild runs on every owned warrior whether the setting is on or off, so
            // SetupAnimationState matches the current setting either way.
            if (candidate is Humanoid humanoid && candidate is not Player &&
                candidate.m_name == "$enemy_fallenwarrior" && candidate.IsOwner())
                GetCachedMethod(typeof(Humanoid), "SetupAnimationState", Type.EmptyTypes)?.Invoke(humanoid, null);
        }
    }

    private static bool IsPlayerDamageSource(Character character) => character.IsPlayer() || IsGcoFallenWarrior(character);

    private static bool IsPvpEnabledForDamageReceiver(Character character) =>
        IsGcoFallenWarrior(character) || character.IsPVPEnabled();

    /// <summary>
    /// A hit also counts as PvP when its attacker is a Fallen Warrior, even if the receiver has PvP
    /// off.
    /// </summary>
    private static bool IsPvpEnabledForIncomingHit(Character character, HitData hit) =>
        IsGcoFallenWarrior(character) || character.IsPVPEnabled() ||
            (FallenCombatEnabled && IsGcoFallenWarrior(hit.GetAttacker()));

    /// <summary>
    /// Adds hostility both ways between a Fallen Warrior and any character on player rules, never
    /// against itself, on top of native BaseAI enemies.
    /// </summary>
    private static bool IsEnemyForCombatHit(Character source, Character target) =>
        BaseAI.IsEnemy(source, target) || (FallenCombatEnabled && source != target && (
            (IsGcoFallenWarrior(source) && UsesPlayerCombatRules(target)) ||
            (IsGcoFallenWarrior(target) && UsesPlayerCombatRules(source))));

    private static float GetCombatSkillMaximum(Character character, Skills.SkillType skill)
    {
        // A sparring override wins. Next comes the maximum of the skill's random range, then the
        // ZDO's random skill factor, with 1 as the last default.
        if (TryGetSparringSkillMaximum(character, skill, out var sparringMaximum)) return sparringMaximum;
        var skills = character.GetSkills();
        if (skills != null)
        {
            skills.GetRandomSkillRange(out _, out var regularMaximum, skill);
            return regularMaximum;
        }
        return CharacterNViewRef(character)?.GetZDO()?.GetFloat(ZDOVars.s_randomSkillFactor, 1f) ?? 1f;
    }

    /// <summary>
    /// Priority.Last lets this postfix record the roll after other postfixes have changed __result.
    /// </summary>
    [HarmonyPriority(Priority.Last)]
    public static void FallenWarriorSkillRollPostfix(Character __instance, Skills.SkillType skill, float __result)
    {
        if (IsGcoFallenWarrior(__instance)) RecordSkillRoll(__instance, __result, skill);
    }

    private static IEnumerable<CodeInstruction> ApplyFallenWarriorDamageSemantics(List<CodeInstruction> codes)
    {
        var playerCheck = AccessTools.Method(typeof(Character), nameof(Character.IsPlayer), Type.EmptyTypes);
        var pvpCheck = AccessTools.Method(typeof(Character), nameof(Character.IsPVPEnabled), Type.EmptyTypes);
        var sourceCheck = AccessTools.Method(typeof(ZendeTraPlugin), nameof(IsPlayerDamageSource));
        var receiverPvp = AccessTools.Method(typeof(ZendeTraPlugin), nameof(IsPvpEnabledForIncomingHit));
        // Each rewrite depends on an exact call-site count. If the counts differ, the method is
        // returned untouched instead of being partly rewritten.
        var playerSites = codes.Count(code => code.Calls(playerCheck));
        var pvpSites = codes.Count(code => code.Calls(pvpCheck));
        if (playerSites != 3 || pvpSites != 1)
        {
            ReportTranspilerMismatch($"Fallen Warrior RPC_Damage expected three attacker and one PvP identity calls, found {playerSites}/{pvpSites}; native source semantics retained.");
            return codes;
        }
        for (var index = 0; index < codes.Count; index++)
        {
            var code = codes[index];
            if (code.Calls(playerCheck))
            {
                // The static IsPlayerDamageSource takes the Character already on the stack, so the
                // replacement keeps the stack shape.
                code.opcode = OpCodes.Call;
                code.operand = sourceCheck;
            }
            else if (code.Calls(pvpCheck))
            {
                // Pushes argument 2, which the replacement takes as its HitData. The call's labels
                // and blocks move onto it, so branches that targeted the call now run the load
                // first.
                var hit = new CodeInstruction(OpCodes.Ldarg_2);
                hit.labels.AddRange(code.labels); hit.blocks.AddRange(code.blocks); code.labels.Clear(); code.blocks.Clear();
                // index++ skips past the inserted load so the loop lands on the rewritten call
                // itself.
                codes.Insert(index++, hit);
                code.opcode = OpCodes.Call;
                code.operand = receiverPvp;
            }
        }
        return codes;
    }

    private static void ReleaseFallenDefense(Humanoid actor, FallenDefenseState state)
    {
        // The Unity null test also skips actors that have been destroyed.
        if (!actor) return;
        state.Dodge.Stop(actor);
    }

    private static bool InFallenReactiveDodge(Character actor)
        => (FallenWarriorsFollowPvpRules?.Value ?? false) && FallenDefenses.Count != 0 &&
            actor is Humanoid humanoid && FallenDefenses.TryGetValue(humanoid, out var state) && state.Dodge.Rolling;

    private static void ReactFallenWarriorToHit(Character actor, HitData hit)
    {
        // Only warriors enabled by the setting, not sparring partners, react to hits, and only
        // while on the ground.
        if (FallenWarriorsFollowPvpRules?.Value != true || !GcoGameplayEnabled || actor is not Humanoid humanoid ||
            actor is Player || actor.m_name != "$enemy_fallenwarrior" || IsGcoSparringPartner(actor) ||
            !actor.IsOnGround()) return;
        FallenDefenses.TryGetValue(humanoid, out var existing);
        bool rolling = existing?.Dodge.Rolling ?? false;
        if (!DodgeMotion.CanReact(humanoid, hit, rolling) || !hit.m_dodgeable) return;

        if (existing == null)
        {
            // Defense state is created on first use, with the base dodge stamina cost taken from
            // the Player prefab.
            var prefab = ZNetScene.instance?.GetPrefab("Player")?.GetComponent<Player>();
            if (!prefab) return;
            FallenDefenses[humanoid] = existing = new FallenDefenseState { BaseCost = prefab.m_dodgeStaminaUsage };
        }
        // Example: a movement modifier of -0.1 and a dodge stamina modifier of 0 scale the cost by
        // 1.1. Status effects can then change it, and full Dodge skill halves the result.
        var cost = SparringBridge.DodgeCost(existing.BaseCost) * (1f - actor.GetEquipmentMovementModifier() + actor.GetEquipmentDodgeStaminaModifier());
        actor.GetSEMan().ModifyDodgeStaminaUsage(cost, ref cost, true);
        cost *= Mathf.Lerp(1f, 0.5f, actor.GetSkillFactor(Skills.SkillType.Dodge));
        // A non-finite or negative cost, or too little stamina, cancels the dodge before any
        // stamina is spent.
        if (!DefenseRules.Finite(cost) || cost < 0f || !actor.HaveStamina(cost)) return;
        existing.Dodge.Begin(humanoid, hit);
        actor.UseStamina(cost);
    }

    private static void UpdateFallenReactiveDodge(Character actor)
    {
        if (FallenDefenses.Count == 0 || actor is not Humanoid humanoid ||
            !FallenDefenses.TryGetValue(humanoid, out var state) || !state.Dodge.Rolling) return;
        // Only the owner advances the dodge; a non-owner stops it.
        if (!actor.IsOwner()) state.Dodge.Stop(humanoid);
        else state.Dodge.Update(humanoid);
    }

    private static bool FallenReactiveDodgeInvincible(Character actor) =>
        actor is Humanoid humanoid && FallenDefenses.TryGetValue(humanoid, out var state) &&
            !state.Dodge.SeenAnimation && state.Dodge.IsInvulnerable(humanoid);

    private static void EndFallenReactiveInvincibility(Character actor)
    {
        if (FallenDefenses.Count != 0 && actor is Humanoid humanoid &&
            FallenDefenses.TryGetValue(humanoid, out var state)) state.Dodge.Invulnerable = false;
    }

    private static void ReleaseFallenJumpState(Character actor, FallenJumpState state)
    {
        var nview = state.View;
        // With no valid view there is nothing to unregister or publish.
        if (nview == null || !nview.IsValid()) return;
        nview.Unregister(JumpDodgeFeedbackRpc);
        if (nview.IsOwner())
        {
            nview.GetZDO().Set(JumpIFramesZdoKey, false);
            // Republishes s_dodgeinv from the current state, so an active roll keeps its published
            // invincibility after the jump flag clears.
            nview.GetZDO().Set(ZDOVars.s_dodgeinv, actor.IsDodgeInvincible());
        }
    }

    private static bool HasFallenJumpInvincibility(Character actor) => IsGcoFallenWarrior(actor) &&
        (JumpInvincibilityFrames?.Value ?? false) &&
        FallenJumpStates.TryGetValue(actor, out var state) && Time.fixedTime < state.Until &&
        !actor.IsDead() && !actor.IsStaggering() && !actor.IsTeleporting();

    private static void ShowFallenJumpFeedback(Character actor)
    {
        // Feedback shows at most once per jump state, within 1 second after Until. It is skipped
        // while rolling, dead or staggered.
        if (!IsGcoFallenWarrior(actor) || !FallenJumpStates.TryGetValue(actor, out var state) ||
            state.FeedbackShown || Time.fixedTime >= state.Until + 1f || actor.IsDead() || actor.IsStaggering() ||
            TryGetFallenRollState(actor, out _)) return;
        var nview = state.View;
        if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;
        // The perfect dodge effects come from the Player prefab, or from the local player when no
        // prefab is found.
        var template = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Player")?.GetComponent<Player>() : null;
        template ??= Player.m_localPlayer;
        if (template == null) return;
        state.FeedbackShown = true;
        template.m_perfectDodgeEffects.Create(
            actor.transform.position, Quaternion.identity, actor.transform, 1f, -1, actor.GetZDOID());
    }

    /// <summary>
    /// Always returns native dodge invincibility unchanged. On the owner it also shows jump
    /// feedback; a non-owner that reads the jump flag sends JumpDodgeFeedbackRpc instead.
    /// </summary>
    private static bool IsFallenAwareDodgeHit(Character actor)
    {
        var invulnerable = actor.IsDodgeInvincible();
        if (!invulnerable || !IsGcoFallenWarrior(actor)) return invulnerable;
        var nview = CharacterNViewRef(actor);
        if (nview == null || !nview.IsValid()) return invulnerable;
        if (nview.IsOwner()) { if (HasFallenJumpInvincibility(actor)) ShowFallenJumpFeedback(actor); }
        else if (nview.GetZDO().GetBool(JumpIFramesZdoKey, false))
            nview.InvokeRPC(JumpDodgeFeedbackRpc);
        return invulnerable;
    }

    private void PatchFallenWarriorJump()
    {
        PatchExactMethod(typeof(Character), nameof(Character.Jump), new[] { typeof(bool) },
            "Prefix", null, null, "Finalizer", typeof(FallenJumpPatches));
    }

    private void PatchFallenWarriorMovement()
    {
        PatchExactMethod(typeof(Character), "UpdateWalking", new[] { typeof(float) },
            "Prefix", null, null, "Finalizer", typeof(FallenMovementPatches));
        // Character.Jump is patched twice, once by FallenJumpPatches and once here by
        // FallenJumpTuningPatches.
        PatchExactMethod(typeof(Character), nameof(Character.Jump), new[] { typeof(bool) },
            "Prefix", null, null, "Finalizer", typeof(FallenJumpTuningPatches));
    }

    private static IEnumerable<CodeInstruction> FallenAttackFilterTranspiler(
        IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
    {
        // Passes 1 for DoAreaAttack, 4 for DoMeleeAttack and 3 for any other patched method. The
        // second number is 0 for DoAreaAttack and 1 otherwise.
        return ReplaceFallenSourceIdentity(instructions, AccessTools.Field(typeof(Attack), "m_character"),
            __originalMethod.Name == "DoAreaAttack" ? 1 : __originalMethod.Name == "DoMeleeAttack" ? 4 : 3,
            __originalMethod.Name == "DoAreaAttack" ? 0 : 1, __originalMethod.Name);
    }

    private static IEnumerable<CodeInstruction> FallenProjectileFilterTranspiler(
        IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
    {
        // Passes 3 and 1 for IsValidTarget, and 1 and 0 for any other patched method.
        return ReplaceFallenSourceIdentity(instructions, AccessTools.Field(typeof(Projectile), "m_owner"),
            __originalMethod.Name == "IsValidTarget" ? 3 : 1,
            __originalMethod.Name == "IsValidTarget" ? 1 : 0, __originalMethod.Name);
    }

    private static IEnumerable<CodeInstruction> FallenAoeHostilityTranspiler(IEnumerable<CodeInstruction> instructions)
    {
        var codes = instructions.ToList();
        var native = AccessTools.Method(typeof(BaseAI), nameof(BaseAI.IsEnemy), new[] { typeof(Character), typeof(Character) });
        if (codes.Count(code => code.Calls(native)) != 1)
        {
            ReportTranspilerMismatch("Fallen Warrior Aoe.ShouldHit expected one hostility test; native filtering retained.");
            return codes;
        }
        // IsEnemyForCombatHit takes the same two Characters and returns bool, so only the call
        // target changes.
        foreach (var code in codes) if (code.Calls(native))
        {
            code.opcode = OpCodes.Call;
            code.operand = AccessTools.Method(typeof(ZendeTraPlugin), nameof(IsEnemyForCombatHit));
        }
        return codes;
    }
}
