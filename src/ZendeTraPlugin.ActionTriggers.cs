using BepInEx;
using UnityEngine;

namespace ZendeTra
{
    public sealed partial class ZendeTraPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Harmony postfix on ZSyncAnimation.RPC_SetTrigger(long, string). Every animation trigger
        /// that reaches an animator on this game passes through here, local or remote. The trigger
        /// name is bound by position, as the second argument.
        /// </summary>
        public static void ZSyncAnimationRpcSetTriggerPostfix(ZSyncAnimation __instance, string __1)
        {
            if (__instance == null || string.IsNullOrEmpty(__1))
            {
                return;
            }
            OnActionTrigger(__instance, __1);
            // A roll, attack or stagger that begins drops an emote still queued on a player, so the
            // animator cannot cut to the emote afterwards.
            if (EmoteCancelingBlocked && (__1 == "dodge" || __1 == "stagger" || IsAttackTriggerName(__1)))
            {
                DropQueuedEmote(__instance);
            }
        }

        /// <summary>
        /// The rules' view of the local player for this step. Fails for anyone the rules do not
        /// arbitrate and for a player without an animator, so callers then leave the game's own
        /// code alone.
        /// </summary>
        private static bool TryGetActionRuleState(Character character, out Player player, out Animator animator,
            out ActionState state)
        {
            player = null;
            animator = null;
            state = default(ActionState);
            if (!ActionRulesInForce(character))
            {
                return false;
            }
            // ActionRulesInForce only passes the local player, so the cast cannot fail.
            player = (Player)character;
            animator = GetActionAnimator(player);
            if (animator == null)
            {
                return false;
            }
            EnsureActionRulePlayer(player);
            state = EvaluateActionState(player, animator);
            return true;
        }

        /// <summary>
        /// A trigger on the local player's animator means that action really started, so the
        /// stored actions are wiped; FireStoredJump and FireStoredEat judge their success by this
        /// wipe. Only runs while the rules are in force.
        /// </summary>
        private static void HandleActionTrigger(Player local, Animator animator, string name, bool fromAttackStart)
        {
            if (fromAttackStart)
            {
                _rolledSinceAttack = false;
                // The second trigger of the same start (hash B set) is part of the same attack and
                // does not wipe again.
                if (_attackTriggerHashB == 0)
                {
                    WipeActionBuffers(local, "attack started");
                }
                return;
            }
            switch (name)
            {
                case "dodge":
                    _rolledSinceAttack = true;
                    WipeActionBuffers(local, "roll started");
                    break;
                case "jump":
                    WipeActionBuffers(local, "jump started");
                    break;
                case "eat":
                    WipeActionBuffers(local, "meal started");
                    break;
                case "interact":
                    // The interact window of EvaluateActionState counts from this trigger.
                    _interactTriggerTime = Time.time;
                    WipeActionBuffers(local, "interaction started");
                    break;
                case "gpower":
                    WipeActionBuffers(local, "Guardian Power started");
                    break;
                case "stagger":
                    // The stagger's input window counts from this trigger; stored actions wait for
                    // the stagger's end.
                    _staggerStartTime = Time.time;
                    break;
            }
        }

        /// <summary>
        /// The local player's stagger lands: the attack it stops is remembered, so its later hit
        /// events are skipped as ghosts, and the attack triggers recorded at its start are reset,
        /// so the stopped attack cannot play once the stagger ends. Runs even with the rules off.
        /// </summary>
        private static void OnLocalStaggerLanded(Player local, Animator animator)
        {
            Attack attack = HumanoidCurrentAttackRef(local);
            if (attack != null && !AttackDoneRef(attack))
            {
                _staggerStoppedAttack = attack;
            }
            if (_attackTriggerHashA != 0)
            {
                animator.ResetTrigger(_attackTriggerHashA);
            }
            if (_attackTriggerHashB != 0)
            {
                animator.ResetTrigger(_attackTriggerHashB);
            }
            _attackTriggerHashA = _attackTriggerHashB = 0;
            if (ShouldLogDebug("Movement", "stagger-landed", 0.5f))
            {
                WriteDebugEvent("Movement", SafeName(local) + ": stagger landed"
                    + (_staggerStoppedAttack != null ? "; the running attack is stopped." : "."));
            }
        }

        /// <summary>
        /// Records the first two triggers of an owned creature's attack start, so a stagger that
        /// lands right after can reset them.
        /// </summary>
        private static void RecordCreatureAttackTrigger(Humanoid creature, string name)
        {
            CreatureStaggerRecords.TryGetValue(creature, out CreatureStaggerRecord record);
            int hash = Animator.StringToHash(name);
            if (record.AttackTriggerHashA == 0)
            {
                record.AttackTriggerHashA = hash;
            }
            else
            {
                record.AttackTriggerHashB = hash;
            }
            CreatureStaggerRecords[creature] = record;
        }

        /// <summary>
        /// The creature counterpart of OnLocalStaggerLanded, for creatures this game owns: the
        /// recorded attack triggers are reset and the stopped attack is kept, so its hits are
        /// skipped.
        /// </summary>
        private static void OnCreatureStaggerTrigger(Humanoid creature, ZSyncAnimation zanim)
        {
            Animator animator = GetOwnedCreatureStaggerAnimator(creature);
            if (animator == null)
            {
                return;
            }
            CreatureStaggerRecords.TryGetValue(creature, out CreatureStaggerRecord record);
            if (record.AttackTriggerHashA != 0)
            {
                animator.ResetTrigger(record.AttackTriggerHashA);
            }
            if (record.AttackTriggerHashB != 0)
            {
                animator.ResetTrigger(record.AttackTriggerHashB);
            }
            Attack attack = HumanoidCurrentAttackRef(creature);
            record.AttackTriggerHashA = record.AttackTriggerHashB = 0;
            record.StaggerStoppedAttack = attack != null && !AttackDoneRef(attack) ? attack : null;
            CreatureStaggerRecords[creature] = record;
            if (ShouldLogDebug("Movement", "creature-stagger", 0.5f))
            {
                WriteDebugEvent("Movement", SafeName(creature) + ": stagger landed"
                    + (record.StaggerStoppedAttack != null ? "; its running attack is stopped." : "."));
            }
        }

        /// <summary>
        /// Another player's triggers as this game sees them. Attack triggers are recorded per
        /// animation sync in the fixed pool of eight; a stagger then resets them, but only for a
        /// player whose own game publishes that its stagger has priority, so both screens agree.
        /// </summary>
        private static void OnRemotePlayerActionTrigger(ZSyncAnimation zanim, string name)
        {
            Player remote;
            if (!zanim.TryGetComponent(out remote))
            {
                return;
            }
            int index = FindRemoteAttackTriggers(zanim);
            if (name == "stagger")
            {
                if (index < 0)
                {
                    return;
                }
                RemoteAttackTriggers record = RemoteAttackTriggerRecords[index];
                RemoteAttackTriggerRecords[index] = default(RemoteAttackTriggers);
                Animator animator = ZSyncAnimationAnimatorRef(zanim);
                if (animator == null || !RemoteStaggerHasPriority(remote))
                {
                    return;
                }
                if (record.HashA != 0)
                {
                    animator.ResetTrigger(record.HashA);
                }
                if (record.HashB != 0)
                {
                    animator.ResetTrigger(record.HashB);
                }
                return;
            }
            if (!IsAttackTriggerName(name))
            {
                return;
            }
            if (index < 0)
            {
                // The pool is reused round-robin; the oldest record gives way.
                index = _remoteAttackTriggerNext;
                _remoteAttackTriggerNext = (_remoteAttackTriggerNext + 1) % RemoteAttackTriggerRecords.Length;
                RemoteAttackTriggerRecords[index] = default(RemoteAttackTriggers);
                RemoteAttackTriggerRecords[index].Zanim = zanim;
            }
            // The two latest attack triggers are kept.
            RemoteAttackTriggerRecords[index].HashB = RemoteAttackTriggerRecords[index].HashA;
            RemoteAttackTriggerRecords[index].HashA = Animator.StringToHash(name);
        }

        private static int FindRemoteAttackTriggers(ZSyncAnimation zanim)
        {
            for (int i = 0; i < RemoteAttackTriggerRecords.Length; i++)
            {
                // Cast to object compares by reference.
                if ((object)RemoteAttackTriggerRecords[i].Zanim == zanim)
                {
                    return i;
                }
            }
            return -1;
        }

        private static bool RemoteStaggerHasPriority(Player remote)
        {
            ZNetView nview = CharacterNViewRef(remote);
            return nview != null && nview.IsValid() && nview.GetZDO().GetBool(StaggerPriorityZdoKey, false);
        }

        /// <summary>
        /// A trigger counts as an attack trigger when, without its trailing chain digits, it is the
        /// attack animation of some item in the ObjectDB. The stems are rebuilt when the ObjectDB
        /// or its item count changes.
        /// </summary>
        private static bool IsAttackTriggerName(string name)
        {
            ObjectDB objectDb = ObjectDB.instance;
            if (objectDb == null || objectDb.m_items == null)
            {
                return false;
            }
            if (!ReferenceEquals(objectDb, AttackTriggerStemsSource) || objectDb.m_items.Count != AttackTriggerStemsItemCount)
            {
                AttackTriggerStems.Clear();
                AttackTriggerStemsSource = objectDb;
                AttackTriggerStemsItemCount = objectDb.m_items.Count;
                foreach (GameObject prefab in objectDb.m_items)
                {
                    ItemDrop.ItemData.SharedData shared = prefab != null
                        ? prefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared
                        : null;
                    if (shared == null)
                    {
                        continue;
                    }
                    AddAttackTriggerStem(shared.m_attack);
                    AddAttackTriggerStem(shared.m_secondaryAttack);
                }
            }
            return AttackTriggerStems.Contains(Animator.StringToHash(TrimChainDigits(name)));
        }

        private static void AddAttackTriggerStem(Attack attack)
        {
            if (attack != null && !string.IsNullOrEmpty(attack.m_attackAnimation))
            {
                AttackTriggerStems.Add(Animator.StringToHash(TrimChainDigits(attack.m_attackAnimation)));
            }
        }

        private static string TrimChainDigits(string name)
        {
            int end = name.Length;
            while (end > 0 && char.IsDigit(name[end - 1]))
            {
                end--;
            }
            return end == name.Length ? name : name.Substring(0, end);
        }

        /// <summary>
        /// Marks the local player's own RPC_Stagger while it runs, so attack starts and hit events
        /// during the landing are refused. Each true result must be matched by one
        /// EndOwnStaggerLanding.
        /// </summary>
        private static bool BeginOwnStaggerLanding(Character character)
        {
            if (!GcoRunning || character == null || (object)character != Player.m_localPlayer)
            {
                return false;
            }
            _ownStaggerLandingDepth++;
            return true;
        }

        private static void EndOwnStaggerLanding()
        {
            // Never lowered below zero, so an unmatched end cannot unlock a later landing.
            if (_ownStaggerLandingDepth > 0)
            {
                _ownStaggerLandingDepth--;
            }
        }

        /// <summary>
        /// The local player's stagger is about to start: it is landing, or its trigger is set and
        /// not yet taken by the animator.
        /// </summary>
        private static bool IsOwnStaggerWaiting(Character character)
        {
            return GcoRunning && character != null && (object)character == Player.m_localPlayer
                && (_ownStaggerLandingDepth > 0 || IsTriggerPending(GetActionAnimator(character), StaggerTriggerHash));
        }

        /// <summary>
        /// An owned creature's stagger trigger is set and not yet taken by the animator.
        /// </summary>
        private static bool IsCreatureStaggerWaiting(Humanoid creature)
        {
            Animator animator = GetOwnedCreatureStaggerAnimator(creature);
            return animator != null && IsTriggerPending(animator, StaggerTriggerHash);
        }

        /// <summary>
        /// The animator of a creature this game owns, when its controller has a stagger trigger;
        /// null otherwise. Players are never creatures here.
        /// </summary>
        private static Animator GetOwnedCreatureStaggerAnimator(Character character)
        {
            if (!GcoRunning || character == null || character is Player || !character.IsOwner())
            {
                return null;
            }
            Animator animator = GetActionAnimator(character);
            RuntimeAnimatorController controller = animator != null ? animator.runtimeAnimatorController : null;
            if (controller == null)
            {
                return null;
            }
            bool hasStagger;
            if (!StaggerTriggerControllers.TryGetValue(controller, out hasStagger))
            {
                hasStagger = false;
                foreach (var parameter in animator.parameters)
                {
                    if (parameter.type == AnimatorControllerParameterType.Trigger && parameter.nameHash == StaggerTriggerHash)
                    {
                        hasStagger = true;
                        break;
                    }
                }
                StaggerTriggerControllers[controller] = hasStagger;
            }
            return hasStagger ? animator : null;
        }

        /// <summary>
        /// Publishes on the local player's ZDO that this game gives its stagger priority over
        /// attack triggers, so other games reset the same triggers. Written only when the value or
        /// the player changes, and only by the owner; a failed write is tried again next frame.
        /// </summary>
        private static void UpdateStaggerPriorityFlag()
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                _staggerPriorityPublishedPlayer = null;
                return;
            }
            // The published player doubles as the published value: set means true was written for
            // that player.
            bool priority = GcoRunning;
            if (priority == ((object)_staggerPriorityPublishedPlayer == player))
            {
                return;
            }
            ZNetView nview = CharacterNViewRef(player);
            if (nview == null || !nview.IsValid() || !nview.IsOwner())
            {
                return;
            }
            nview.GetZDO().Set(StaggerPriorityZdoKey, priority);
            _staggerPriorityPublishedPlayer = priority ? player : null;
        }

        /// <summary>
        /// Names the action that refuses an emote now, or null when an emote may start. The checks
        /// follow Block emote canceling's description.
        /// </summary>
        private static string GetEmoteBlockingAction(Player player)
        {
            Animator animator = GetActionAnimator(player);
            if (IsAttackCommitted(player) || player.InAttack())
            {
                return "attack";
            }
            if (player.InDodge() || IsTriggerPending(animator, DodgeHash))
            {
                return "roll";
            }
            if (player.IsStaggering() || IsTriggerPending(animator, StaggerTriggerHash))
            {
                return "stagger";
            }
            if (animator != null && TryGetEatProgress(animator, out _))
            {
                return "meal";
            }
            if (IsTriggerPending(animator, InteractTriggerHash))
            {
                return "interaction";
            }
            if (IsTriggerPending(animator, EquipHipTriggerHash) || IsTriggerPending(animator, EquipHeadTriggerHash)
                || IsInMinorAction(animator))
            {
                return "weapon draw";
            }
            if (IsTriggerPending(animator, GpowerTriggerHash))
            {
                return "Guardian Power";
            }
            if (player.IsBlocking())
            {
                return "guard";
            }
            if (!player.IsOnGround() && !PlayerIsSwimming(player) && !player.IsAttached())
            {
                return "jump";
            }
            return null;
        }

        private static bool IsInMinorAction(Animator animator)
        {
            if (animator == null)
            {
                return false;
            }
            for (int layer = 0; layer < animator.layerCount; layer++)
            {
                if (animator.GetCurrentAnimatorStateInfo(layer).tagHash == MinorActionTagHash
                    || animator.IsInTransition(layer) && animator.GetNextAnimatorStateInfo(layer).tagHash == MinorActionTagHash)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
