/*
 * Enforces a one-action-at-a-time rule for the local player. It binds the option, resolves private
 * game fields and methods by name, and installs Harmony prefixes, postfixes, transpilers and
 * finalizers on attack, jump, dodge, item use, interact, blocking, guardian power, emote and
 * stamina-flash methods. EvaluateActionState sorts what the player is committed to (stagger, roll,
 * attack, eat or interact), IsActionInputOpen decides whether a new press counts yet, and
 * RunActionArbiter picks which stored request fires, using a priority order chosen by
 * GetActionExitOrder. Stored jump and eat requests are replayed with _actionRuleBypass raised.
 * Animator trigger events reach OnActionTrigger, which routes them to local, creature or
 * remote-player handling. All state is static and bound to one player by EnsureActionRulePlayer.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace ZendeTra
{
    public sealed partial class ZendeTraPlugin : BaseUnityPlugin
    {
        private static bool DefaultOneActionAtATime()
        {
            return true;
        }

        private void BindActionRulesConfig()
        {
            OneActionAtATime = BindConfig(
                "Animation", "OneActionAtATime", DefaultOneActionAtATime(),
                "Elden Ring's rules: an attack runs to its exit unless a stagger or death ends it; no roll, jump or meal starts during it. Presses before an attack's first hit or early in a roll, stagger or meal are dropped, as are attack presses in a jump's first 0.2 s; later ones wait; the first that fits fires as the action ends, so a roll still cancels recovery. No hits from stopped attacks, no guard in the air after a jump; equipping stays vanilla. Also for vanilla Vikings and with Enable mod Off. Not set by weapon YAML. Server-authoritative when Sync config is On; recommended On, vanilla Off.");
        }

        /// <summary>
        /// The rules apply only to the local player, and only when the patches are available,
        /// GcoRunning is true and the option is bound and on. Creatures and remote players always
        /// get false here.
        /// </summary>
        private static bool ActionRulesInForce(Character character)
        {
            return ActionRulesAvailable && character != null && character == Player.m_localPlayer
                && GcoRunning && OneActionAtATime != null && OneActionAtATime.Value;
        }

        /// <summary>
        /// Resets the per-player arbitration state to neutral. Times go to -1000 so any "time
        /// since" test reads as long ago: Time.time - (-1000) is at least 1000, so the 0.25 s
        /// interact window can never match. The fresh-dodge player survives only while it is still
        /// the live local player.
        /// </summary>
        private static void ClearActionRuleState()
        {
            _actionRulePlayer = null;
            _rollKeptBowDrawPlayer = null;
            _bowRollHeldPlayer = null;
            if (Player.m_localPlayer == null || _inputFreshDodgePlayer != Player.m_localPlayer)
            {
                _inputFreshDodgePlayer = null;
            }
            _lastKind = CommittedAction.None;
            _lastAttackHasNextStep = false;
            _committedAttack = null;
            _w1CheckedAttack = null;
            _w1Attack = null;
            _staggerStartTime = _interactTriggerTime = -1000f;
            _storedJump = false;
            _inputStoredJumpAt = _inputStoredItemAt = -1000f;
            _storedEatInventory = null;
            _storedEatItem = null;
            _storedEatFromGui = false;
            _stepWinner = ActionClass.None;
            _stepWinnerTime = -1000f;
            _actionRuleBypass = false;
            _rolledSinceAttack = false;
            _attackTriggerHashA = _attackTriggerHashB = 0;
            _refusedStartAttackDepth = _jumpRefusedDepth = 0;
        }

        /// <summary>
        /// Turns every feature flag off before tearing down the roll-cancel and jump-invincibility
        /// parts. It then clears both the per-player state and the cross-entity state: remote
        /// trigger records and their write index, creature stagger controllers and the double-jump
        /// field accessor.
        /// </summary>
        private static void ShutdownActionRules()
        {
            ActionRulesAvailable = false;
            RollReloadAvailable = false;
            InputAttackSeedsAvailable = InputDodgeSeedAvailable = false;
            _inputFreshDodgePlayer = null;
            ShutdownRollCancel();
            ShutdownJumpInvincibility();
            ClearActionRuleState();
            _localAttackStartDepth = 0;
            _staggerStoppedAttack = null;
            _ownStaggerLandingDepth = 0;
            // Zeroes every slot and resets the write index, so no record from before shutdown is
            // read again.
            System.Array.Clear(RemoteAttackTriggerRecords, 0, RemoteAttackTriggerRecords.Length);
            _remoteAttackTriggerNext = 0;
            _staggerPriorityPublishedPlayer = null;
            _creatureAttackStarting = null;
            StaggerTriggerControllers.Clear();
            EpicLootMultiJumpComboRef = null;
        }

        /// <summary>
        /// The cast to object makes this a plain reference comparison, bypassing Unity's overloaded
        /// equality. A new or first player discards all stored state from the previous one before
        /// being adopted.
        /// </summary>
        private static void EnsureActionRulePlayer(Player player)
        {
            if ((object)_actionRulePlayer == player)
            {
                return;
            }
            ClearActionRuleState();
            _actionRulePlayer = player;
        }

        private static bool ResolveActionRuleMembers()
        {
            // Resolves the fields that the arbiter and the parking code read and write. It also
            // looks up each patched method by exact signature; those lookups keep no result. The
            // outcome decides whether PatchActionRules installs the remaining patches.
            return TryResolveFeature("One action at a time", () =>
            {
                ActionQueuedAttackTimerRef =
                    NativeMemberLookup.FieldRef<Player, float>("m_queuedAttackTimer");
                ActionQueuedDodgeTimerRef =
                    NativeMemberLookup.FieldRef<Player, float>("m_queuedDodgeTimer");
                ActionAttackPressRef = NativeMemberLookup.FieldRef<Character, bool>("m_attack");
                ActionSecondaryPressRef =
                    NativeMemberLookup.FieldRef<Character, bool>("m_secondaryAttack");
                ActionAttackHoldRef = NativeMemberLookup.FieldRef<Character, bool>("m_attackHold");
                ActionAttackDrawTimeRef =
                    NativeMemberLookup.FieldRef<Humanoid, float>("m_attackDrawTime");
                // AttackTimeRef may already be resolved elsewhere, so it is only looked up while
                // still null.
                if (AttackTimeRef == null)
                {
                    AttackTimeRef = NativeMemberLookup.FieldRef<Attack, float>("m_time");
                }
                NativeMemberLookup.Method(typeof(Player), "PlayerAttackInput", new[] { typeof(float) });
                NativeMemberLookup.Method(typeof(Player), "UpdateDodge", new[] { typeof(float) });
                NativeMemberLookup.Method(typeof(Player), "Dodge", new[] { typeof(Vector3) });
                NativeMemberLookup.Method(
                    typeof(Humanoid), "StartAttack", new[] { typeof(Character), typeof(bool) });
                NativeMemberLookup.Method(typeof(Character), "Jump", new[] { typeof(bool) });
                NativeMemberLookup.Method(typeof(Character), "ForceJump", new[] { typeof(Vector3), typeof(bool) });
                NativeMemberLookup.Method(typeof(Humanoid), "UseItem",
                    new[] { typeof(Inventory), typeof(ItemDrop.ItemData), typeof(bool) });
                NativeMemberLookup.Method(
                    typeof(Player), "Interact", new[] { typeof(GameObject), typeof(bool), typeof(bool) });
                NativeMemberLookup.Method(typeof(Humanoid), "OnAttackTrigger", System.Type.EmptyTypes);
                NativeMemberLookup.Method(typeof(Humanoid), "IsBlocking", System.Type.EmptyTypes);
                NativeMemberLookup.Method(typeof(Player), "StartGuardianPower", System.Type.EmptyTypes);
                NativeMemberLookup.Method(typeof(Player), "StartEmote", new[] { typeof(string), typeof(bool) });
                NativeMemberLookup.Method(typeof(Hud), "StaminaBarEmptyFlash", System.Type.EmptyTypes);
            });
        }

        /// <summary>
        /// The string arguments to PatchExactMethod are prefix, postfix, transpiler and finalizer,
        /// in that order. The Attack.Start patch does not count toward availability. The next four
        /// results are joined with &amp;=, so one failure leaves patched false while the others are
        /// still tried. Jump invincibility and the roll ranged charge are patched on their own.
        /// </summary>
        private void PatchActionRules()
        {
            PatchExactMethod(
                typeof(Attack), "Start",
                new[]
                {
                    typeof(Humanoid), typeof(Rigidbody), typeof(ZSyncAnimation),
                    typeof(CharacterAnimEvent), typeof(VisEquipment), typeof(ItemDrop.ItemData),
                    typeof(Attack), typeof(float), typeof(float)
                },
                "AttackStartPrefix", null, null, "AttackStartFinalizer",
                typeof(ActionRulePatches));

            bool patched = PatchExactMethod(
                typeof(Humanoid), "StartAttack", new[] { typeof(Character), typeof(bool) },
                "StartAttackPrefix", null, null, "StartAttackFinalizer", typeof(ActionRulePatches));
            patched &= PatchExactMethod(
                typeof(Character), "Jump", new[] { typeof(bool) },
                "JumpPrefix", null, null, "JumpFinalizer", typeof(ActionRulePatches));
            patched &= PatchExactMethod(
                typeof(Character), "ForceJump", new[] { typeof(Vector3), typeof(bool) },
                "ForceJumpPrefix", null, null, null, typeof(ActionRulePatches));
            patched &= PatchExactMethod(
                typeof(Humanoid), "OnAttackTrigger", System.Type.EmptyTypes,
                "OnAttackTriggerPrefix", null, null, null, typeof(ActionRulePatches));
            PatchJumpInvincibility();
            PatchRollRangedCharge();

            // If member resolution fails, the input patches below are skipped and neither
            // availability flag is assigned here.
            if (!ResolveActionRuleMembers())
            {
                return;
            }
            // The non-short-circuit & tries every patch even after one fails. ActionRulesAvailable
            // is true only if all of them and the four earlier ones succeeded.
            // ResolveRollCancelMembers runs only when that is true, and RollCancelAvailable needs
            // it as well.
            RollCancelAvailable = (ActionRulesAvailable = patched
                & PatchExactMethod(
                    typeof(Player), "PlayerAttackInput", new[] { typeof(float) },
                    "PlayerAttackInputPrefix", "PlayerAttackInputPostfix",
                    "AttackInputBufferTranspiler", null, typeof(ActionRulePatches))
                & PatchExactMethod(
                    typeof(Player), "UpdateDodge", new[] { typeof(float) },
                    "UpdateDodgePrefix", "UpdateDodgePostfix", null, null, typeof(ActionRulePatches))
                & PatchExactMethod(
                    typeof(Player), "Dodge", new[] { typeof(Vector3) },
                    "DodgePrefix", null, "DodgeInputBufferTranspiler", null, typeof(ActionRulePatches))
                & PatchExactMethod(
                    typeof(Humanoid), "UseItem",
                    new[] { typeof(Inventory), typeof(ItemDrop.ItemData), typeof(bool) },
                    "UseItemPrefix", null, null, null, typeof(ActionRulePatches))
                & PatchExactMethod(
                    typeof(Player), "Interact", new[] { typeof(GameObject), typeof(bool), typeof(bool) },
                    "InteractPrefix", null, null, null, typeof(ActionRulePatches))
                & PatchExactMethod(
                    typeof(Humanoid), "IsBlocking", System.Type.EmptyTypes,
                    null, "IsBlockingPostfix", null, null, typeof(ActionRulePatches))
                & PatchExactMethod(
                    typeof(Player), "StartGuardianPower", System.Type.EmptyTypes,
                    "StartGuardianPowerPrefix", null, null, null, typeof(ActionRulePatches))
                & PatchExactMethod(
                    typeof(Player), "StartEmote", new[] { typeof(string), typeof(bool) },
                    null, "StartEmotePostfix", null, null, typeof(ActionRulePatches))
                & PatchExactMethod(
                    typeof(Hud), "StaminaBarEmptyFlash", System.Type.EmptyTypes,
                    null, "StaminaBarEmptyFlashPostfix", null, null, typeof(ActionRulePatches)))
                && ResolveRollCancelMembers();
        }

        /// <summary>
        /// An attack counts as pending between its start and its first in-attack frame: not done,
        /// not yet marked as in attack, and its timer under 0.5 s. For example, an attack started
        /// 0.3 s ago that has not entered its animation is pending; at 0.5 s it is not. The result
        /// is false if AttackTimeRef is unresolved.
        /// </summary>
        private static bool IsAttackPending(Humanoid character)
        {
            Attack attack = HumanoidCurrentAttackRef(character);
            return attack != null && AttackTimeRef != null && !AttackDoneRef(attack)
                && !AttackWasInAttackRef(attack) && AttackTimeRef(attack) < 0.5f;
        }

        /// <summary>
        /// &amp;&amp; binds tighter than ||. A committed attack is either pending, or has already
        /// entered the attack state while the player still reports InAttack. A done attack is never
        /// committed.
        /// </summary>
        private static bool IsAttackCommitted(Player player)
        {
            Attack attack = HumanoidCurrentAttackRef(player);
            return attack != null && !AttackDoneRef(attack)
                && (IsAttackPending(player) || AttackWasInAttackRef(attack) && player.InAttack());
        }

        /// <summary>
        /// Reading a trigger parameter with GetBool shows a trigger that is set but not yet
        /// consumed. This lets checks see an action requested this frame before its animation
        /// starts. A null animator reads as no trigger.
        /// </summary>
        private static bool IsTriggerPending(Animator animator, int hash)
        {
            return animator != null && animator.GetBool(hash);
        }

        private static Animator GetActionAnimator(Character character)
        {
            ZSyncAnimation zanim = CharacterZAnimRef(character);
            return zanim != null ? ZSyncAnimationAnimatorRef(zanim) : null;
        }

        /// <summary>
        /// Only a jump counts as airborne here. Falling, swimming or being attached fails, and
        /// PlayerJumpedSinceGroundContact must also hold.
        /// </summary>
        private static bool PlayerInAirAfterJump(Player player)
        {
            return !player.IsOnGround() && !PlayerIsSwimming(player) && !player.IsAttached()
                && PlayerJumpedSinceGroundContact(player);
        }

        /// <summary>
        /// Sets the commitment by fixed priority: stagger, roll, committed attack, lingering
        /// attack, eat, then a recent interact; otherwise Kind keeps its default value. The jump
        /// flags are filled first, so they are set whatever the kind. Progress is measured in
        /// seconds for a stagger and in normalized animation time for a roll or a meal.
        /// </summary>
        private static ActionState EvaluateActionState(Player player, Animator animator)
        {
            ActionState state = default(ActionState);
            state.InAirAfterJump = PlayerInAirAfterJump(player);
            // A jump timer of 0.15 s sets EarlyInJump; 0.25 s does not.
            state.EarlyInJump = state.InAirAfterJump
                && CharacterJumpTimerRef(player) < 0.2f;
            if (player.IsStaggering() || IsTriggerPending(animator, StaggerTriggerHash))
            {
                state.Kind = CommittedAction.Stagger;
                // An unrecorded stagger start (-1000) gives float.MaxValue, so IsActionInputOpen
                // treats the stagger as open rather than blocking input forever.
                state.Progress = _staggerStartTime > -1000f
                    ? Time.time - _staggerStartTime : float.MaxValue;
                return state;
            }
            // A dodge being cancelled into a starting attack is not counted as a roll, which lets
            // the attack branch below take it. A pending dodge trigger counts as a roll even
            // before InDodge is true.
            if ((player.InDodge()
                        && !IsRollCancelAttackStarting(HumanoidCurrentAttackRef(player)))
                    || IsTriggerPending(animator, DodgeHash))
            {
                state.Kind = CommittedAction.Roll;
                state.Progress = GetRollProgress(animator);
                return state;
            }
            Attack attack = HumanoidCurrentAttackRef(player);
            if (attack != null && IsAttackCommitted(player))
            {
                state.Kind = CommittedAction.Attack;
                _committedAttack = attack;
                // The clip check runs at most once per attack, on the first evaluation after it
                // enters the attack state. An attack whose current clips carry no attack trigger
                // times is stored in _w1Attack.
                if (_w1Attack != attack && _w1CheckedAttack != attack && AttackWasInAttackRef(attack))
                {
                    _w1CheckedAttack = attack;
                    if (!AttackClipsHaveHitEvents(animator))
                    {
                        _w1Attack = attack;
                    }
                }
                // AttackHitSeen holds only for the attack stored in _w1Attack, which is what opens
                // input in IsActionInputOpen.
                state.AttackHitSeen = _w1Attack == attack;
                // Records whether another combo step can follow: the next chain level is above
                // zero, and the attack is neither a jump attack nor a running attack.
                _lastAttackHasNextStep = AttackNextChainLevelRef(attack) > 0
                    && !HasAttackFlag(attack, AttackRuntimeFlags.Jump)
                    && !HasAttackFlag(attack, AttackRuntimeFlags.Running);
                return state;
            }
            // Covers an attack that no longer counts as committed (for example, once done) while
            // the player is still InAttack. If the last kind was Attack, the kind stays Attack so
            // recovery stays blocked, and no next step is offered.
            if (_lastKind == CommittedAction.Attack && player.InAttack())
            {
                state.Kind = CommittedAction.Attack;
                state.AttackHitSeen = _committedAttack != null && _w1Attack == _committedAttack;
                _lastAttackHasNextStep = false;
                return state;
            }
            float eatProgress;
            if (TryGetEatProgress(animator, out eatProgress))
            {
                state.Kind = CommittedAction.Eat;
                state.Progress = eatProgress;
                return state;
            }
            // An interact within the last 0.25 s counts as a commitment of its own.
            if (Time.time - _interactTriggerTime < 0.25f)
            {
                state.Kind = CommittedAction.Interact;
            }
            return state;
        }

        /// <summary>
        /// Reads the base layer. During a transition into the dodge the incoming state is used, so
        /// progress appears from the first blended frame. A crouched roll is divided by 0.7:
        /// normalized time 0.35 reports 0.5, while standing it reports 0.35. The result is 0 when
        /// neither state carries the dodge tag.
        /// </summary>
        private static float GetRollProgress(Animator animator)
        {
            AnimatorStateInfo info = animator.GetCurrentAnimatorStateInfo(0);
            if (info.tagHash != DodgeHash && animator.IsInTransition(0))
            {
                info = animator.GetNextAnimatorStateInfo(0);
            }
            if (info.tagHash != DodgeHash)
            {
                return 0f;
            }
            return info.normalizedTime / (animator.GetBool(CrouchingBoolHash) ? 0.7f : 1f);
        }

        /// <summary>
        /// Looks for eating on layer 1 by state short name, in the current or incoming state. If
        /// the meal is not playing, an eat trigger that is still pending counts as eating with
        /// progress 0.
        /// </summary>
        private static bool TryGetEatProgress(Animator animator, out float progress)
        {
            progress = 0f;
            if (animator.layerCount > 1)
            {
                AnimatorStateInfo info = animator.GetCurrentAnimatorStateInfo(1);
                if (info.shortNameHash != EatHash && animator.IsInTransition(1))
                {
                    info = animator.GetNextAnimatorStateInfo(1);
                }
                if (info.shortNameHash == EatHash)
                {
                    progress = info.normalizedTime;
                    return true;
                }
            }
            return IsTriggerPending(animator, EatHash);
        }

        /// <summary>
        /// Scans the base layer and every other layer with weight above zero, in current and
        /// incoming states tagged as attacks. It returns true at the first clip with at least one
        /// attack trigger time. One list is kept and cleared after each state, so repeated calls
        /// share it.
        /// </summary>
        private static bool AttackClipsHaveHitEvents(Animator animator)
        {
            List<AnimatorClipInfo> clips = ActionRuleClipBuffer ?? (ActionRuleClipBuffer =
                new List<AnimatorClipInfo>(4));
            for (int layer = 0; layer < animator.layerCount; layer++)
            {
                if (layer > 0 && animator.GetLayerWeight(layer) <= 0f)
                {
                    continue;
                }
                for (int incoming = 0; incoming < 2; incoming++)
                {
                    bool nextState = incoming == 1;
                    // An incoming state exists only while the layer is in transition; otherwise
                    // the second pass stops.
                    if (nextState && !animator.IsInTransition(layer))
                    {
                        break;
                    }
                    AnimatorStateInfo info = nextState
                        ? animator.GetNextAnimatorStateInfo(layer)
                        : animator.GetCurrentAnimatorStateInfo(layer);
                    if (info.tagHash != AttackTagHash)
                    {
                        continue;
                    }
                    if (nextState)
                    {
                        animator.GetNextAnimatorClipInfo(layer, clips);
                    }
                    else
                    {
                        animator.GetCurrentAnimatorClipInfo(layer, clips);
                    }
                    bool found = false;
                    int count = clips.Count;
                    for (int i = 0; i < count; i++)
                    {
                        AnimationClip clip = clips[i].clip;
                        if (clip != null && GetAttackTriggerTimes(clip).Length > 0)
                        {
                            found = true;
                            break;
                        }
                    }
                    clips.Clear();
                    if (found)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Decides whether a press made now is stored rather than dropped. An attack opens once
        /// AttackHitSeen is set. A roll opens at a normalized threshold chosen by the requested
        /// action: eat, roll, or attack and jump. A stagger opens after a number of seconds and a
        /// meal at a normalized threshold. Interact and no commitment are always open.
        /// </summary>
        private static bool IsActionInputOpen(in ActionState state, ActionClass action)
        {
            switch (state.Kind)
            {
                case CommittedAction.Attack: return state.AttackHitSeen;
                case CommittedAction.Roll:
                    return state.Progress >= (action == ActionClass.Eat
                        ? RollInputOpenEat
                        : action == ActionClass.Roll
                            ? RollInputOpenRoll
                            : RollInputOpenAttackJump);
                case CommittedAction.Stagger: return state.Progress >= StaggerInputOpenSeconds;
                case CommittedAction.Eat: return state.Progress >= EatInputOpenNormalized;
                default: return true;
            }
        }

        /// <summary>
        /// Returns the priority list used when an action ends. An attack with a further combo step
        /// uses the chain-step order, a final attack uses its own, eat and interact share one, and
        /// no ended action uses the free-tick order.
        /// </summary>
        private static ActionClass[] GetActionExitOrder(CommittedAction ended, bool chainStepNotLast)
        {
            switch (ended)
            {
                case CommittedAction.Attack:
                    return chainStepNotLast ? ChainStepExitOrder : AttackExitOrder;
                case CommittedAction.Roll: return RollExitOrder;
                case CommittedAction.Stagger: return StaggerExitOrder;
                case CommittedAction.Eat:
                case CommittedAction.Interact: return EatOrInteractExitOrder;
                default: return FreeTickOrder;
            }
        }

        /// <summary>
        /// Returns the first class in order whose ready flag is set. Classes other than the four
        /// mapped ones are never ready. With order {Roll, Attack} and both ready, Roll wins; with
        /// nothing ready, the result is None.
        /// </summary>
        private static ActionClass PickActionWinner(ActionClass[] order,
            bool attackReady, bool rollReady, bool jumpReady, bool eatReady)
        {
            for (int i = 0; i < order.Length; i++)
            {
                ActionClass candidate = order[i];
                bool ready = candidate == ActionClass.Attack ? attackReady
                    : candidate == ActionClass.Roll ? rollReady
                    : candidate == ActionClass.Jump ? jumpReady
                    : candidate == ActionClass.Eat ? eatReady
                    : false;
                if (ready)
                {
                    return candidate;
                }
            }
            return ActionClass.None;
        }

        /// <summary>
        /// Refuses an attack start in these cases: another attack is pending; a stagger, dodge,
        /// jump, guardian power, eat or interact trigger is unconsumed; a different non-None winner
        /// was chosen at this same fixed step; or the jump is early and the weapon is not a bow
        /// draw. The equality test against Time.fixedTime ties the arbiter's winner to a single
        /// physics step.
        /// </summary>
        private static bool ShouldRefuseAttackStart(Player player, Animator animator, in ActionState state,
            bool bowDraw)
        {
            return IsAttackPending(player) || IsTriggerPending(animator, StaggerTriggerHash)
                || IsTriggerPending(animator, DodgeHash) || IsTriggerPending(animator, JumpTriggerHash)
                || IsTriggerPending(animator, GpowerTriggerHash)
                || IsTriggerPending(animator, EatHash)
                || IsTriggerPending(animator, InteractTriggerHash)
                || _stepWinnerTime == Time.fixedTime && _stepWinner != ActionClass.Attack
                    && _stepWinner != ActionClass.None
                || state.EarlyInJump && !bowDraw;
        }

        private static bool IsBowDrawWeapon(ItemDrop.ItemData weapon)
        {
            return weapon?.m_shared?.m_attack != null && weapon.m_shared.m_attack.m_bowDraw;
        }

        /// <summary>
        /// Orders request strength: a press this frame is 3, a queued timer 2, a held button 1,
        /// nothing 0.
        /// </summary>
        private static int AttackRequestRank(bool press, float timer, bool hold)
        {
            return press ? 3 : timer > 0f ? 2 : hold ? 1 : 0;
        }

        /// <summary>
        /// The secondary side wins when its request is stronger, or when both are fresh presses.
        /// Primary queued (2) against secondary held (1) keeps primary; two presses (3, 3) keep
        /// secondary.
        /// </summary>
        private static bool KeepSecondaryAttackSide(int primaryRank, int secondaryRank)
        {
            return secondaryRank > primaryRank || primaryRank == 3 && secondaryRank == 3;
        }

        /// <summary>
        /// Clears every stored request: the player's queued attack, queued secondary and queued
        /// dodge timers, plus the stored jump, item and item context. Raising _wipeCount is how the
        /// replay methods detect that a wipe happened during their call.
        /// </summary>
        private static void WipeActionBuffers(Player player, string reason)
        {
            ActionQueuedAttackTimerRef(player) = 0f;
            ProfileQueuedSecondaryRef(player) = 0f;
            ActionQueuedDodgeTimerRef(player) = 0f;
            _storedJump = false;
            _inputStoredJumpAt = _inputStoredItemAt = -1000f;
            _storedEatInventory = null;
            _storedEatItem = null;
            _storedEatFromGui = false;
            _wipeCount++;
            if (ShouldLogDebug("Movement", "action-wiped", 0.5f))
            {
                WriteDebugEvent("Movement", SafeName(player)
                    + ": stored actions wiped (" + reason + "; One action at a time).");
            }
        }

        /// <summary>
        /// Attack readiness needs no bow draw, no early jump, no place mode, and a press, queued
        /// timer or hold on either side. A roll needs a queued dodge, ground contact and no
        /// encumbrance. Eating waits until the player is out of the air after a jump.
        /// </summary>
        private static bool RunActionArbiter(Player player, in ActionState state, ActionClass[] order, bool bowDraw)
        {
            bool attackReady = !bowDraw && !state.EarlyInJump && !player.InPlaceMode()
                && (ActionAttackPressRef(player) || ActionSecondaryPressRef(player)
                    || ActionQueuedAttackTimerRef(player) > 0f
                    || ProfileQueuedSecondaryRef(player) > 0f || ActionAttackHoldRef(player)
                    || ProfileSecondaryHoldRef(player));
            bool rollReady = ActionQueuedDodgeTimerRef(player) > 0f && player.IsOnGround()
                && !player.IsEncumbered();
            bool jumpReady = _storedJump;
            bool eatReady = _storedEatItem != null && !state.InAirAfterJump;
            while (true)
            {
                ActionClass winner = PickActionWinner(order, attackReady, rollReady, jumpReady, eatReady);
                if (winner == ActionClass.None)
                {
                    return false;
                }
                // Attack and roll are not fired here. The winner and Time.fixedTime are only
                // recorded, which ShouldRefuseAttackStart compares against, and the method returns
                // false.
                if (winner == ActionClass.Attack || winner == ActionClass.Roll)
                {
                    _stepWinner = winner;
                    _stepWinnerTime = Time.fixedTime;
                    if (ShouldLogDebug("Movement", "action-fired", 0.5f))
                    {
                        WriteDebugEvent("Movement", string.Format(
                            "{0}: stored {1} fires (One action at a time).", SafeName(player), winner));
                    }
                    return false;
                }
                // Jump and eat are replayed here, each at most once. A candidate whose replay
                // caused no wipe is marked not ready and the next in order is tried, so the loop
                // always ends.
                bool fired = winner == ActionClass.Jump
                    ? FireStoredJump(player)
                    : FireStoredEat(player);
                if (winner == ActionClass.Jump)
                {
                    jumpReady = false;
                }
                else
                {
                    eatReady = false;
                }
                if (!fired)
                {
                    continue;
                }
                if (ShouldLogDebug("Movement", "action-fired", 0.5f))
                {
                    WriteDebugEvent("Movement", string.Format(
                        "{0}: stored {1} fires (One action at a time).", SafeName(player), winner));
                }
                return true;
            }
        }

        /// <summary>
        /// The stored jump is cleared before the call, so a refused jump is not retried. The bypass
        /// flag is up only for the duration of Jump, and finally lowers it even if Jump throws. The
        /// result is true only if a wipe happened during the call.
        /// </summary>
        private static bool FireStoredJump(Player player)
        {
            _storedJump = false;
            int wipes = _wipeCount;
            _actionRuleBypass = true;
            try
            {
                player.Jump(false);
            }
            finally
            {
                _actionRuleBypass = false;
            }
            return _wipeCount != wipes;
        }

        /// <summary>
        /// All three stored fields are taken and cleared before use, so the request is consumed
        /// whether or not it fires. Otherwise it matches FireStoredJump, with UseItem as the
        /// replayed call.
        /// </summary>
        private static bool FireStoredEat(Player player)
        {
            Inventory inventory = _storedEatInventory;
            ItemDrop.ItemData item = _storedEatItem;
            bool fromGui = _storedEatFromGui;
            _storedEatInventory = null;
            _storedEatItem = null;
            _storedEatFromGui = false;
            if (item == null)
            {
                return false;
            }
            int wipes = _wipeCount;
            _actionRuleBypass = true;
            try
            {
                player.UseItem(inventory, item, fromGui);
            }
            finally
            {
                _actionRuleBypass = false;
            }
            return _wipeCount != wipes;
        }

        /// <summary>
        /// Looks through the Harmony prefixes already on Character.Jump(bool) for one whose
        /// declaring type is nested in a class named DoubleJump with a static int field
        /// MultiJumpCombo. When found, a static ref accessor to that field is kept. No patch info,
        /// no match or an exception leaves the accessor null; an exception is also logged as a
        /// warning.
        /// </summary>
        private static void DetectEpicLootDoubleJump()
        {
            EpicLootMultiJumpComboRef = null;
            try
            {
                MethodInfo jump = AccessTools.DeclaredMethod(
                    typeof(Character), "Jump", new[] { typeof(bool) });
                Patches epicLoot = jump != null ? Harmony.GetPatchInfo(jump) : null;
                if (epicLoot == null)
                {
                    return;
                }
                for (int i = 0; i < epicLoot.Prefixes.Count; i++)
                {
                    // The patch method sits in a nested type, so the outer declaring type is the
                    // one checked.
                    System.Type owner = epicLoot.Prefixes[i].PatchMethod.DeclaringType?.DeclaringType;
                    FieldInfo jumpCombo = owner?.Name == "DoubleJump"
                        ? AccessTools.DeclaredField(owner, "MultiJumpCombo") : null;
                    if (jumpCombo != null && jumpCombo.IsStatic && jumpCombo.FieldType == typeof(int))
                    {
                        EpicLootMultiJumpComboRef = AccessTools.StaticFieldRefAccess<int>(jumpCombo);
                        Log.LogInfo("Epic Loot compatibility: a jump One action at a time refuses in the air"
                            + " spends none of Double Jump's air jumps.");
                        return;
                    }
                }
            }
            catch (System.Exception ex)
            {
                Log.LogWarning("Could not check for Epic Loot's Double Jump; a jump One action at a time"
                    + " refuses in the air may spend one of its air jumps. " + ex.Message);
            }
        }

        /// <summary>
        /// Moves one side's attack request from the player's fields into state, leaving those
        /// fields cleared. The queued timer is always taken and zeroed, and a press is taken
        /// together with the accept flag. A hold is taken only when it is not sustaining an
        /// unfinished looping attack on that same side, so such an attack keeps playing.
        /// </summary>
        private static void ParkAttackSide(Player player, bool secondary, bool accept, ref ActionInputState state)
        {
            Attack current = HumanoidCurrentAttackRef(player);
            bool blending = current != null && current.m_loopingAttack && !AttackDoneRef(current)
                && HumanoidCurrentAttackIsSecondaryRef(player) == secondary;
            if (secondary)
            {
                state.ParkedSecondary = true;
                state.SecondaryTimer = ProfileQueuedSecondaryRef(player);
                ProfileQueuedSecondaryRef(player) = 0f;
                if (ActionSecondaryPressRef(player))
                {
                    state.ParkedSecondaryPress = true;
                    state.AcceptSecondary = accept;
                    ActionSecondaryPressRef(player) = false;
                }
                if (!blending && ProfileSecondaryHoldRef(player))
                {
                    state.ParkedSecondaryHold = true;
                    ProfileSecondaryHoldRef(player) = false;
                }
                return;
            }
            state.Parked = true;
            state.Timer = ActionQueuedAttackTimerRef(player);
            ActionQueuedAttackTimerRef(player) = 0f;
            if (ActionAttackPressRef(player))
            {
                state.ParkedPress = true;
                state.Accept = accept;
                ActionAttackPressRef(player) = false;
            }
            if (!blending && ActionAttackHoldRef(player))
            {
                state.ParkedHold = true;
                ActionAttackHoldRef(player) = false;
            }
        }

        /// <summary>
        /// Acts only for a bow-draw weapon with a draw time of zero or more. Setting -1 falls under
        /// the negative guard, so a second call does nothing. The draw animation bool is cleared
        /// when the attack names one.
        /// </summary>
        private static void EndBowDraw(Player player)
        {
            Attack attack = player.GetCurrentWeapon()?.m_shared?.m_attack;
            if (attack == null || !attack.m_bowDraw || ActionAttackDrawTimeRef == null
                || ActionAttackDrawTimeRef(player) < 0f)
            {
                return;
            }
            ActionAttackDrawTimeRef(player) = -1f;
            if (!string.IsNullOrEmpty(attack.m_drawAnimationState))
            {
                CharacterZAnimRef(player)?.SetBool(attack.m_drawAnimationState, false);
            }
        }

        /// <summary>
        /// Routes a trigger by owner: the local player's animation first, then a creature whose
        /// attack is starting (except stagger), then a stagger on a non-player humanoid. Anything
        /// else goes to remote-player handling, and only while a local player exists. Nothing runs
        /// unless GcoRunning.
        /// </summary>
        private static void OnActionTrigger(ZSyncAnimation zanim, string name)
        {
            if (!GcoRunning)
            {
                return;
            }
            Player local = Player.m_localPlayer;
            if (local != null && (object)CharacterZAnimRef(local) == zanim)
            {
                OnLocalActionTrigger(local, zanim, name);
                return;
            }
            if (_creatureAttackStarting != null && name != "stagger"
                && (object)CharacterZAnimRef(_creatureAttackStarting) == zanim)
            {
                RecordCreatureAttackTrigger(_creatureAttackStarting, name);
                return;
            }
            Humanoid creature;
            if (name == "stagger" && zanim.TryGetComponent(out creature) && !(creature is Player))
            {
                OnCreatureStaggerTrigger(creature, zanim);
                return;
            }
            if (local != null)
            {
                OnRemotePlayerActionTrigger(zanim, name);
            }
        }

        /// <summary>
        /// Trigger tracking runs whether or not the rules are in force: the roll-attack note,
        /// attack trigger hashes, jump resets and stagger landing. Only HandleActionTrigger
        /// requires them in force.
        /// </summary>
        private static void OnLocalActionTrigger(Player local, ZSyncAnimation zanim, string name)
        {
            Animator animator = ZSyncAnimationAnimatorRef(zanim);
            if (animator == null)
            {
                return;
            }
            NoteRollAttackTrigger(local, name);
            bool inForce = ActionRulesInForce(local);
            if (inForce)
            {
                EnsureActionRulePlayer(local);
            }
            // While an attack start is running (depth above zero), non-stagger triggers belong to
            // that attack. The first hash goes to A and later ones overwrite B; with three
            // triggers, A keeps the first and B the third. A jump trigger left pending is reset so
            // the attack plays.
            bool fromAttackStart = _localAttackStartDepth > 0 && name != "stagger";
            if (fromAttackStart)
            {
                if (_attackTriggerHashA == 0)
                {
                    _attackTriggerHashA = Animator.StringToHash(name);
                }
                else
                {
                    _attackTriggerHashB = Animator.StringToHash(name);
                }
                if (IsTriggerPending(animator, JumpTriggerHash))
                {
                    ResetJumpTriggerForAttack(local, animator, "jump before the attack");
                }
            }
            else
            {
                // Outside an attack start, a jump fired while an attack is pending is cancelled,
                // and the event goes no further, not even to HandleActionTrigger.
                if (name == "jump" && IsAttackPending(local))
                {
                    ResetJumpTriggerForAttack(local, animator, "jump while the attack starts");
                    return;
                }
                if (name == "stagger")
                {
                    OnLocalStaggerLanded(local, animator);
                }
            }
            if (inForce)
            {
                HandleActionTrigger(local, animator, name, fromAttackStart);
            }
        }

        /// <summary>
        /// Consumes the pending jump trigger on the animator so the attack animation goes ahead.
        /// Debug output is rate-limited through ShouldLogDebug.
        /// </summary>
        private static void ResetJumpTriggerForAttack(Character character, Animator animator, string when)
        {
            animator.ResetTrigger(JumpTriggerHash);
            if (ShouldLogDebug("Movement", "jump-trigger-reset", 0.5f))
            {
                WriteDebugEvent("Movement", SafeName(character)
                    + ": jump trigger reset (" + when + "); the attack plays.");
            }
        }
    }
}
