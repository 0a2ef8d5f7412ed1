/*
 * Keeps a staggered character's facing depending on where the stagger came from, and carries that
 * source across the network for parries. A transpiler on Humanoid.BlockAttack sends the parry's
 * stagger through StaggerFromParryWithFacing, which sets CurrentStaggerFacing around the call.
 * Inside Character.Stagger, a second transpiler sends the stagger RPC through
 * InvokeStaggerRpcWithFacing, which adds the parrying defender's ZDOID as an extra argument. On
 * the owning peer, a prefix on ZNetView.HandleRoutedRPC reads that ZDOID back, checks it and sets
 * CurrentStaggerFacing for KeepsFacingWhenStaggered, and a finalizer restores the earlier context.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ZendeTra
{
    public sealed partial class ZendeTraPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// True only when all three patches applied. If any one failed, senders fall back to the
        /// plain RPC, so a source is never sent that the receiver cannot read.
        /// </summary>
        private static bool StaggerFacingTransportReady
        {
            get { return ParryStaggerFacingReady && StaggerFacingSendReady && StaggerFacingReceiveReady; }
        }

        private void BindPvpStaggerFacingConfig()
        {
            PvpPlayerMaintainDirectionWhenStaggered = BindConfig("Staggering", "PvpPlayerMaintainDirectionWhenStaggered",
                DefaultStaggerFacingProtection(true), "PvP row of Keep facing when staggered, for a player or PvP dummy staggered by another player, including a parry. On keeps the target's facing; Off lets Valheim turn toward the stagger force unless Keep facing when staggered by flank protects this hit. The target's owner chooses the setting. Creature and unidentified sources use the PvE row. Only facing changes; stagger eligibility, duration, damage and knockback are unchanged. Not set by weapon YAML. Server-authoritative when Sync config is On; recommended On, vanilla Off.");
        }

        /// <summary>
        /// A flank hit with the flank setting on wins first. Non-PvP-like targets then use the mob
        /// row. PvP-like targets use the PvP row for PvP hits and the player row otherwise. An
        /// unbound (null) entry counts as Off.
        /// </summary>
        private static bool KeepsFacingWhenStaggered(Character target)
        {
            // When the target is the one in the live context, that context's Pvp flag decides and
            // kind stays None, so the flank check cannot pass. Otherwise the hit kind recorded for
            // the target is used.
            bool current = CurrentStaggerFacing.Target == target;
            HyperArmorStaggerHitKind kind = HyperArmorStaggerHitKind.None;
            if (!current) HyperArmorStaggerHitKinds.TryGetValue(target, out kind);
            if ((kind & HyperArmorStaggerHitKind.Flank) != 0
                && KeepFacingWhenStaggeredByFlank != null && KeepFacingWhenStaggeredByFlank.Value)
                return true;
            if (!IsPvpLikeTarget(target))
                return MobMaintainDirectionWhenStaggered != null && MobMaintainDirectionWhenStaggered.Value;
            ConfigEntry<bool> entry = (current ? CurrentStaggerFacing.Pvp : (kind & HyperArmorStaggerHitKind.Pvp) != 0)
                ? PvpPlayerMaintainDirectionWhenStaggered : PlayerMaintainDirectionWhenStaggered;
            return entry != null && entry.Value;
        }

        /// <summary>
        /// Only the receive flag takes the patch result directly. The send and parry flags are set
        /// true by their transpilers on a successful rewrite and are forced false here if patching
        /// fails.
        /// </summary>
        private void PatchStaggerFacing()
        {
            StaggerFacingReceiveReady = PatchExactMethod(typeof(ZNetView), "HandleRoutedRPC",
                new Type[] { typeof(ZRoutedRpc.RoutedRPCData) }, nameof(StaggerFacingReceivePrefix), null, null,
                nameof(StaggerFacingReceiveFinalizer));
            if (!PatchExactMethod(typeof(Character), "Stagger", new Type[] { typeof(Vector3) }, null, null,
                nameof(CharacterStaggerFacingTranspiler)))
                StaggerFacingSendReady = false;
            if (!PatchExactMethod(typeof(Humanoid), "BlockAttack", new Type[] { typeof(HitData), typeof(Character) },
                null, null, nameof(HumanoidParryStaggerFacingTranspiler)))
                ParryStaggerFacingReady = false;
        }

        /// <summary>
        /// Takes the place of target.Stagger(-hit.m_dir) in BlockAttack; defender is the blocking
        /// Humanoid pushed by the inserted Ldarg_0.
        /// </summary>
        private static void StaggerFromParryWithFacing(Character target, Vector3 direction, Humanoid defender)
        {
            if (!ModActive || !StaggerFacingTransportReady)
            {
                target.Stagger(direction);
                return;
            }
            // The previous context is saved and restored in finally, so nested staggers and
            // exceptions leave the outer context intact. If Stagger runs the owner-side handler
            // directly, this context is still in place when it does.
            StaggerFacingContext previous = CurrentStaggerFacing;
            CurrentStaggerFacing = new StaggerFacingContext
            {
                Target = target,
                Source = defender,
                Pvp = IsPvpHyperArmorHit(target, defender),
                SendParry = true
            };
            try { target.Stagger(direction); }
            finally { CurrentStaggerFacing = previous; }
        }

        /// <summary>
        /// Takes the place of view.InvokeRPC(method, parameters) in Character.Stagger; target is
        /// that Character.
        /// </summary>
        private static void InvokeStaggerRpcWithFacing(ZNetView view, string method, object[] parameters,
            Character target)
        {
            StaggerFacingContext context = CurrentStaggerFacing;
            // The source is attached only for a parry context on this exact target, sent through
            // the target's own view, as the stagger RPC with a single Vector3 argument. Anything
            // else goes out unchanged.
            if (!ModActive || !StaggerFacingTransportReady || !context.SendParry || context.Target != target
                || context.Source == null || CharacterNViewRef.Invoke(target) != view || method != StaggerFacingRpc
                || parameters == null || parameters.Length != 1 || !(parameters[0] is Vector3))
            {
                view.InvokeRPC(method, parameters);
                return;
            }
            ZNetView sourceView = CharacterNViewRef.Invoke(context.Source);
            if (sourceView == null || !sourceView.IsValid()) { view.InvokeRPC(method, parameters); return; }

            ZDOID token = sourceView.GetZDO().m_uid;
            // A lazily created pool of eight tails, indexed by nesting depth, so re-entrant sends
            // each get their own object. Deeper calls allocate a fresh one.
            if (StaggerFacingTails == null)
            {
                StaggerFacingTails = new StaggerFacingTail[8];
                for (int i = 0; i < StaggerFacingTails.Length; i++) StaggerFacingTails[i] = new StaggerFacingTail();
            }
            StaggerFacingTail arguments = StaggerFacingTailDepth < StaggerFacingTails.Length
                ? StaggerFacingTails[StaggerFacingTailDepth] : new StaggerFacingTail();
            StaggerFacingTailDepth++;
            arguments.Source = token;
            // The argument array holds the direction and then the tail itself, so the RPC carries
            // two parameters instead of one.
            arguments.Arguments[0] = parameters[0];
            arguments.Arguments[1] = arguments;
            try { view.InvokeRPC(method, arguments.Arguments); }
            finally
            {
                // Clearing the pooled entry drops references to the direction and the source, and
                // decrementing the depth frees the slot even if InvokeRPC throws.
                arguments.Arguments[0] = null;
                arguments.Arguments[1] = null;
                arguments.Source = ZDOID.None;
                StaggerFacingTailDepth--;
            }
        }

        /// <summary>
        /// Returns the attacking Character only when the packet carries a valid tail whose source
        /// ZDO is owned by the sending peer. Any other packet gives null.
        /// </summary>
        private static Character ReadStaggerFacingSource(ZPackage packet, Character target, long sender)
        {
            // Any size other than 32 bytes is treated as a plain stagger RPC with no source
            // attached.
            if (packet == null || packet.Size() != 32 || ZNetScene.instance == null) return null;
            // The read position is restored in finally, so the normal RPC handler still reads the
            // parameters from where it expects.
            int position = packet.GetPos();
            try
            {
                // Skips the direction's three floats (12 bytes), then expects a magic int, a
                // format value of 1 and the source ZDOID.
                packet.SetPos(12);
                if (packet.ReadInt() != StaggerFacingMagic || packet.ReadInt() != 1)
                    return null;
                ZDOID token = packet.ReadZDOID();
                GameObject go = ZNetScene.instance.FindInstance(token);
                Character source = go != null ? go.GetComponent<Character>() : null;
                if (source == null || source == target) return null;
                ZNetView view = CharacterNViewRef.Invoke(source);
                // The source's ZDO must be owned by the peer that sent the RPC, so a peer cannot
                // name another peer's character as the source.
                return view != null && view.IsValid() && view.GetZDO().m_uid == token && view.GetZDO().GetOwner() == sender
                    ? source : null;
            }
            catch (EndOfStreamException) { return null; }
            finally { packet.SetPos(position); }
        }

        /// <summary>
        /// __state is reset first so the finalizer sees Entered false whenever this prefix returns
        /// early. Only the owner sets a context, and not when another prefix has skipped the
        /// original.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static void StaggerFacingReceivePrefix(ZNetView __instance, ZRoutedRpc.RoutedRPCData rpcData, ref StaggerFacingRpcState __state, bool __runOriginal = true)
        {
            __state = default(StaggerFacingRpcState);
            if (!__runOriginal || !ModActive || !StaggerFacingTransportReady || rpcData == null || rpcData.m_methodHash != StaggerFacingRpcHash
                || __instance == null || !__instance.IsValid() || !__instance.IsOwner()) return;
            Character target = __instance.GetComponent<Character>();
            if (target == null) return;
            // The source is read only when the RPC is addressed to this view's own ZDO. A context
            // is still entered with a null source, so an untagged stagger is classified with no
            // known attacker.
            Character source = rpcData.m_targetZDO == __instance.GetZDO().m_uid
                ? ReadStaggerFacingSource(rpcData.m_parameters, target, rpcData.m_senderPeerID)
                : null;
            __state.Previous = CurrentStaggerFacing;
            __state.Entered = true;
            CurrentStaggerFacing = new StaggerFacingContext
            {
                Target = target,
                Source = source,
                Pvp = IsPvpHyperArmorHit(target, source)
            };
        }

        /// <summary>
        /// Runs last and even when the handler throws; it restores the context and returns the
        /// exception unchanged so it still propagates.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static Exception StaggerFacingReceiveFinalizer(Exception __exception, StaggerFacingRpcState __state)
        {
            if (__state.Entered) CurrentStaggerFacing = __state.Previous;
            return __exception;
        }

        private static IEnumerable<CodeInstruction> HumanoidParryStaggerFacingTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> code = instructions.ToList();
            // Stays false unless the rewrite below succeeds.
            ParryStaggerFacingReady = false;
            MethodInfo stagger = FindMethod(typeof(Character), "Stagger", new Type[] { typeof(Vector3) });
            MethodInfo negation = FindMethod(typeof(Vector3), "op_UnaryNegation", new Type[] { typeof(Vector3) });
            MethodInfo replacement = FindMethod(typeof(ZendeTraPlugin), nameof(StaggerFromParryWithFacing),
                new Type[] { typeof(Character), typeof(Vector3), typeof(Humanoid) });
            FieldInfo direction = AccessTools.Field(typeof(HitData), "m_dir");
            int call = -1;
            // Requires exactly one Stagger call, preceded by a load of HitData.m_dir and a Vector3
            // negation. This is the target.Stagger(-hit.m_dir) shape.
            if (!AnyMissing(stagger, negation, replacement, direction) && code.Count(c => c.Calls(stagger)) == 1)
                for (int i = 2; i < code.Count; i++)
                    if (code[i].Calls(stagger) && code[i - 1].Calls(negation) && code[i - 2].LoadsField(direction))
                        call = i;
            if (call < 0)
                return SkipTranspiler(code, "Stagger facing: Humanoid.BlockAttack's native parry call changed; parries without known context use the PvE facing setting.");

            // Ldarg_0 supplies the Humanoid as the third argument. Labels and exception blocks
            // move onto it so jumps that targeted the call now land on the new load.
            CodeInstruction load = new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(code[call]).MoveBlocksFrom(code[call]);
            // Call replaces the original call opcode because the replacement is static.
            code[call].opcode = OpCodes.Call;
            code[call].operand = replacement;
            code.Insert(call, load);
            ParryStaggerFacingReady = true;
            return code;
        }

        /// <summary>
        /// Requires exactly one InvokeRPC(string, object[]), one direct call to the (long, Vector3)
        /// method named by StaggerFacingRpc, and one string load of that name. Only the InvokeRPC
        /// is rewritten; the direct call is left as it is.
        /// </summary>
        private static IEnumerable<CodeInstruction> CharacterStaggerFacingTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> code = instructions.ToList();
            StaggerFacingSendReady = false;
            MethodInfo invoke = FindMethod(typeof(ZNetView), "InvokeRPC", new Type[] { typeof(string), typeof(object[]) });
            MethodInfo local = FindMethod(typeof(Character), StaggerFacingRpc, new Type[] { typeof(long), typeof(Vector3) });
            MethodInfo replacement = FindMethod(typeof(ZendeTraPlugin), nameof(InvokeStaggerRpcWithFacing), new Type[]
            {
                typeof(ZNetView), typeof(string), typeof(object[]), typeof(Character)
            });
            if (AnyMissing(invoke, local, replacement) || code.Count(c => c.Calls(invoke)) != 1 || code.Count(c => c.Calls(local)) != 1
                || code.Count(c => c.opcode == OpCodes.Ldstr && Equals(c.operand, StaggerFacingRpc)) != 1)
                return SkipTranspiler(code, "Stagger facing: Character.Stagger's native RPC call changed; parries without known context use the PvE facing setting.");

            int index = code.FindIndex(c => c.Calls(invoke));
            // The appended Ldarg_0 passes the Character as InvokeStaggerRpcWithFacing's fourth
            // argument. Labels and blocks move onto it as in the parry transpiler.
            CodeInstruction load = new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(code[index]).MoveBlocksFrom(code[index]);
            code[index].opcode = OpCodes.Call;
            code[index].operand = replacement;
            code.Insert(index, load);
            StaggerFacingSendReady = true;
            return code;
        }
    }
}
