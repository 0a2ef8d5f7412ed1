/*
 * Carries extra per-hit data in pooled records alongside Valheim's damage RPC, between the
 * attacking peer and the owner of the victim's ZNetView. On the sending side, the Add*Section
 * helpers fill a record, and StageOutgoingHitMetadata parks it on a small fixed stack keyed by the
 * HitData reference. The rewritten InvokeRPC call in Character.Damage then pops it and sends it
 * through SendHitMetadata, and the finalizer reclaims anything left behind. On the owning side,
 * ReceiveHitMetadata parses packets into a per-victim inbox whose entries expire after ten
 * seconds, and TryTakeHitMetadata later claims an entry by sender, attacker and exact hit point.
 * All state lives in static parallel arrays with counts, which ShutdownHitMetadata resets, and the
 * file also holds sneak XP delivery, damage bonus selection and Harmony patching helpers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using TMPro;

#pragma warning disable CS1591

namespace ZendeTra
{
    public sealed partial class ZendeTraPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Registers this file's RPC handlers on a character's view at most once per view, with
        /// HitMetadataRegisteredViews recording which views are done. Players also get the sneak XP
        /// and jump dodge feedback handlers. If Register throws ArgumentException, the view is
        /// still marked so later calls do not retry, and a failure of that marking is swallowed.
        /// </summary>
        private static void EnsureHitMetadataRpc(Character character)
        {
            ZNetView view = CharacterNViewRef(character);
            if (view == null || !view.IsValid() || HitMetadataRegisteredViews.TryGetValue(view, out _))
            {
                return;
            }
            try
            {
                // The lambda's first parameter is the RPC sender's id, forwarded as the sender
                // that inbox entries are keyed by.
                view.Register<ZPackage>(HitMetadataRpc, (_, packet) =>
                    ReceiveHitMetadata(character, view, _, packet));
                if (character is Player player)
                {
                    view.Register<float>(SneakXpRpc, (_, amount) =>
                        ReceiveSneakXp(player, view, amount));
                    view.Register(JumpDodgeFeedbackRpc, _ => ShowJumpDodgeFeedback(player));
                }
                HitMetadataRegisteredViews.Add(view, ProcessedHitMarker.Instance);
            }
            catch (ArgumentException)
            {
                try
                {
                    HitMetadataRegisteredViews.Add(view, ProcessedHitMarker.Instance);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Only the owner of the victim's view accepts metadata. Because the record is rented
        /// before parsing, a parse that returns false or throws must hand it back to the pool, and
        /// only a valid record reaches the inbox.
        /// </summary>
        private static void ReceiveHitMetadata(
            Character character, ZNetView view, long sender, ZPackage packet)
        {
            if (!HitMetadataReceiveReady || character == null || !view.IsOwner())
            {
                return;
            }

            HitMetadataRecord record = RentHitMetadata();
            bool valid;
            try
            {
                valid = TryReadHitMetadata(packet, record);
            }
            catch (Exception)
            {
                valid = false;
            }
            if (!valid)
            {
                ReturnHitMetadata(record);
                return;
            }

            EnqueueHitMetadata(character, sender, record);
        }

        /// <summary>
        /// Purging expired entries first means both caps below count only live entries. Entries are
        /// appended in arrival order, so the first entry found for a sender is its oldest one.
        /// </summary>
        private static void EnqueueHitMetadata(
            Character victim, long sender, HitMetadataRecord record)
        {
            if (!HitMetadataInboxes.TryGetValue(
                victim, out HitMetadataInbox inbox))
            {
                // Reached only when the victim has no inbox yet, so a fresh one is created for it.
                inbox = HitMetadataInboxes.GetOrCreateValue(victim);
            }
            float now = Time.time;
            PurgeExpiredHitMetadata(inbox, now);

            int senderCount = 0;
            int oldestIndex = -1;
            for (int i = 0; i < inbox.Count; i++)
            {
                // The post-increment test is true only on the first match, so oldestIndex lands on
                // the sender's earliest entry while senderCount counts all of them.
                if (inbox.Entries[i].Sender == sender && senderCount++ == 0)
                {
                    oldestIndex = i;
                }
            }
            // With 16 live entries from one sender, that sender's oldest is dropped, so a single
            // peer cannot fill the inbox by itself.
            if (senderCount >= 16)
            {
                RemoveHitMetadataAt(inbox, oldestIndex, release: true);
            }
            // The victim-wide cap drops index 0, the oldest entry overall.
            if (inbox.Count >= HitMetadataPerVictim)
            {
                RemoveHitMetadataAt(inbox, 0, release: true);
            }
            // Storage grows by doubling but never past HitMetadataPerVictim. For example, with a
            // cap of 32, a full array of 8 becomes 16 and a full array of 16 becomes 32.
            if (inbox.Count == inbox.Entries.Length)
            {
                Array.Resize(
                    ref inbox.Entries,
                    Math.Min(HitMetadataPerVictim, inbox.Entries.Length * 2));
            }

            inbox.Entries[inbox.Count++] = new HitMetadataEntry
            {
                Sender = sender,
                Expires = now + 10f,
                Record = record
            };
        }

        /// <summary>
        /// Compacts the inbox in place, keeping arrival order and returning each expired record to
        /// the pool. An entry whose Expires equals now is kept. For example, with entries expiring
        /// at 5, 15 and 8 and now = 10, only the 15 survives, it moves to index 0, and Count
        /// becomes 1.
        /// </summary>
        private static void PurgeExpiredHitMetadata(
            HitMetadataInbox inbox, float now)
        {
            int live = 0;
            for (int i = 0; i < inbox.Count; i++)
            {
                HitMetadataEntry entry = inbox.Entries[i];
                if (entry.Expires < now)
                {
                    ReturnHitMetadata(entry.Record);
                }
                else
                {
                    inbox.Entries[live++] = entry;
                }
            }
            // Clears the vacated tail slots so they no longer reference pooled records.
            for (int i = live; i < inbox.Count; i++)
            {
                inbox.Entries[i] = default;
            }
            inbox.Count = live;
        }

        /// <summary>
        /// Shifts later entries left so the order stays oldest-first. Pass release: false when the
        /// caller keeps the record, because true returns it to the pool.
        /// </summary>
        private static void RemoveHitMetadataAt(
            HitMetadataInbox inbox, int index, bool release)
        {
            HitMetadataRecord record = inbox.Entries[index].Record;
            for (int i = index + 1; i < inbox.Count; i++)
            {
                inbox.Entries[i - 1] = inbox.Entries[i];
            }
            inbox.Entries[--inbox.Count] = default;
            if (release)
            {
                ReturnHitMetadata(record);
            }
        }

        /// <summary>
        /// Matches on sender, attacker ZDOID and exact float equality of each point component, so
        /// the point must arrive bit-identical to the one stamped by SendHitMetadata. The oldest
        /// matching entry wins, and expired entries are purged before the search.
        /// </summary>
        private static bool TryFindHitMetadata(
            Character victim, long sender, ZDOID attacker, Vector3 point,
            out HitMetadataInbox inbox, out int index)
        {
            inbox = null;
            index = -1;
            if (!HitMetadataInboxes.TryGetValue(
                    victim, out HitMetadataInbox found) || found.Count == 0)
            {
                return false;
            }
            PurgeExpiredHitMetadata(found, Time.time);
            for (int i = 0; i < found.Count; i++)
            {
                Vector3 recordedPoint = found.Entries[i].Record.Point;
                if (found.Entries[i].Sender == sender
                    && found.Entries[i].Record.Attacker == attacker
                    && recordedPoint.x == point.x
                    && recordedPoint.y == point.y
                    && recordedPoint.z == point.z)
                {
                    inbox = found;
                    index = i;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Removes the matched entry without releasing its record, so the caller now owns the
        /// record and must eventually return it to the pool.
        /// </summary>
        private static bool TryTakeHitMetadata(
            Character victim, long sender, HitData hit,
            out HitMetadataRecord record)
        {
            record = null;
            if (!TryFindHitMetadata(
                    victim, sender, hit.m_attacker, hit.m_point,
                    out HitMetadataInbox inbox, out int index))
            {
                return false;
            }
            record = inbox.Entries[index].Record;
            RemoveHitMetadataAt(inbox, index, release: false);
            return true;
        }

        /// <summary>
        /// Rents a record only when the first section is added, so outgoing stays null for hits
        /// that carry nothing. Each section sets its bit in Sections together with its value.
        /// </summary>
        private static void AddPvpStaggerSection(
            ref HitMetadataRecord outgoing, float duration)
        {
            outgoing ??= RentHitMetadata();
            outgoing.Sections |= HitSections.PvpStagger;
            outgoing.PvpStaggerDuration = duration;
        }

        /// <summary>
        /// The source section is written only for a real source on a victim that uses player combat
        /// rules.
        /// </summary>
        private static void AddHitSourceSection(
            Character victim, IncomingParryStaggerSource source,
            ref HitMetadataRecord outgoing)
        {
            if (source == IncomingParryStaggerSource.None
                || !UsesPlayerCombatRules(victim))
            {
                return;
            }
            outgoing ??= RentHitMetadata();
            outgoing.Sections |= HitSections.Source;
            outgoing.Source = source;
        }

        /// <summary>
        /// Parry flags of None add nothing and leave outgoing untouched.
        /// </summary>
        private static void AddParrySection(
            HitParryFlags flags, ref HitMetadataRecord outgoing)
        {
            if (flags == HitParryFlags.None)
            {
                return;
            }
            outgoing ??= RentHitMetadata();
            outgoing.Sections |= HitSections.Parry;
            outgoing.ParryFlags = flags;
        }

        /// <summary>
        /// Once HitMetadataBindReady is set, delivery is allowed for any victim. Before that, it is
        /// allowed only to a valid view owned by another peer.
        /// </summary>
        private static bool CanDeliverHitMetadata(Character victim)
        {
            if (HitMetadataBindReady)
            {
                return true;
            }
            ZNetView view = CharacterNViewRef(victim);
            return view != null && view.IsValid() && !view.IsOwner();
        }

        /// <summary>
        /// Takes ownership of record on every path: it is returned to the pool, sent at once, or
        /// pushed onto the outgoing stack. Only the last case returns non-null, and that record
        /// stays on the stack until InvokeDamageRpcWithHitMetadata pops it or
        /// CharacterDamageHitMetadataFinalizer removes it.
        /// </summary>
        private static HitMetadataRecord StageOutgoingHitMetadata(
            Character victim, HitData hit, HitMetadataRecord record)
        {
            if (!CanDeliverHitMetadata(victim))
            {
                ReturnHitMetadata(record);
                return null;
            }
            // Without the transpiler's rewrite there is no later send point, so the record is sent
            // here, before the damage RPC is invoked.
            if (!HitMetadataSendAtInvokeReady)
            {
                ZNetView view = CharacterNViewRef(victim);
                if (view != null && view.IsValid())
                {
                    SendHitMetadata(victim, view, hit, record);
                }
                else
                {
                    ReturnHitMetadata(record);
                }
                return null;
            }
            // Nested Character.Damage calls beyond this small bound are sent
            // without the hit message instead of growing the stack.
            if (OutgoingHitMetadataCount == OutgoingHitMetadataRecords.Length)
            {
                // The overflow is logged only once per session to avoid repeating the warning on
                // every nested call.
                if (!OutgoingHitMetadataOverflowReported)
                {
                    OutgoingHitMetadataOverflowReported = true;
                    Log.LogWarning(
                        $"GCO: more than {OutgoingHitMetadataRecords.Length} nested Character.Damage calls; the innermost hits are sent without GCO's hit message.");
                }
                ReturnHitMetadata(record);
                return null;
            }
            // Hits and records are parallel arrays that share an index, and
            // OutgoingHitMetadataCount is the top of the stack.
            OutgoingHitMetadataHits[OutgoingHitMetadataCount] = hit;
            OutgoingHitMetadataRecords[OutgoingHitMetadataCount++] = record;
            return record;
        }

        /// <summary>
        /// Searches from the top, so the most recently staged, innermost nested Damage call wins.
        /// Matching is by HitData reference, not by value.
        /// </summary>
        private static bool TryPopOutgoingHitMetadata(
            HitData hit, out HitMetadataRecord record)
        {
            for (int i = OutgoingHitMetadataCount - 1; i >= 0; i--)
            {
                if (ReferenceEquals(OutgoingHitMetadataHits[i], hit))
                {
                    record = OutgoingHitMetadataRecords[i];
                    RemoveOutgoingHitMetadataAt(i);
                    return true;
                }
            }
            record = null;
            return false;
        }

        /// <summary>
        /// Removes from any position by shifting the higher entries down. It then nulls the vacated
        /// top slot so the arrays keep no stale references.
        /// </summary>
        private static void RemoveOutgoingHitMetadataAt(int index)
        {
            for (int i = index + 1; i < OutgoingHitMetadataCount; i++)
            {
                OutgoingHitMetadataHits[i - 1] = OutgoingHitMetadataHits[i];
                OutgoingHitMetadataRecords[i - 1] = OutgoingHitMetadataRecords[i];
            }
            OutgoingHitMetadataCount--;
            OutgoingHitMetadataHits[OutgoingHitMetadataCount] = null;
            OutgoingHitMetadataRecords[OutgoingHitMetadataCount] = null;
        }

        /// <summary>
        /// Stands in for ZNetView.InvokeRPC inside Character.Damage. The transpiler passes the
        /// character as victim, and the RPC's first parameter is taken as the HitData.
        /// </summary>
        private static void InvokeDamageRpcWithHitMetadata(
            ZNetView view, string method, object[] parameters, Character victim)
        {
            HitData hit = parameters != null && parameters.Length > 0
                ? parameters[0] as HitData
                : null;
            HitMetadataRecord record = null;
            if (hit != null && OutgoingHitMetadataCount > 0
                && TryPopOutgoingHitMetadata(hit, out HitMetadataRecord staged))
            {
                record = staged;
            }
            // ApplyFinalDamageStage may fill in or replace the record by ref, even when nothing
            // was staged.
            if (hit != null && victim != null && HitMetadataSendAtInvokeReady)
            {
                ApplyFinalDamageStage(victim, hit, ref record);
            }
            // The metadata is sent, or enqueued locally, before the damage RPC it describes is
            // invoked.
            if (record != null)
            {
                SendHitMetadata(victim, view, hit, record);
            }
            view.InvokeRPC(method, parameters);
        }

        /// <summary>
        /// Pushes the hit with its attacker. When the fixed arrays are full, the window is simply
        /// not opened.
        /// </summary>
        private static void OpenCurvedHitWindow(HitData hit, Character attacker)
        {
            if (CurvedHitWindowCount == CurvedHitWindowHits.Length)
            {
                return;
            }
            CurvedHitWindowHits[CurvedHitWindowCount] = hit;
            CurvedHitWindowAttackers[CurvedHitWindowCount++] = attacker;
        }

        /// <summary>
        /// Removes the topmost window for this exact HitData reference, shifting later windows down
        /// and nulling the freed slot. An unknown hit leaves everything unchanged.
        /// </summary>
        private static void CloseCurvedHitWindow(HitData hit)
        {
            for (int i = CurvedHitWindowCount - 1; i >= 0; i--)
            {
                if (ReferenceEquals(CurvedHitWindowHits[i], hit))
                {
                    for (int j = i + 1; j < CurvedHitWindowCount; j++)
                    {
                        CurvedHitWindowHits[j - 1] = CurvedHitWindowHits[j];
                        CurvedHitWindowAttackers[j - 1] =
                            CurvedHitWindowAttackers[j];
                    }
                    CurvedHitWindowCount--;
                    CurvedHitWindowHits[CurvedHitWindowCount] = null;
                    CurvedHitWindowAttackers[CurvedHitWindowCount] = null;
                    return;
                }
            }
        }

        /// <summary>
        /// Marks the projectile when any open window's attacker is the projectile's owner. hitData
        /// is only null-checked.
        /// </summary>
        private static void MarkCurvedHitShareProjectile(
            Projectile projectile, Character owner, HitData hitData)
        {
            if (CurvedHitWindowCount == 0 || projectile == null || owner == null
                || hitData == null)
            {
                return;
            }
            for (int i = CurvedHitWindowCount - 1; i >= 0; i--)
            {
                if (!ReferenceEquals(CurvedHitWindowAttackers[i], owner))
                {
                    continue;
                }
                // Removing first keeps Add from meeting an existing key when the same projectile
                // is marked again.
                CurvedHitShareProjectiles.Remove(projectile);
                CurvedHitShareProjectiles.Add(projectile, ProcessedHitMarker.Instance);
                return;
            }
        }

        /// <summary>
        /// Stamps attacker and point from the hit, which are the fields TryFindHitMetadata later
        /// matches on. A record that fails NormalizeHitMetadata goes back to the pool unsent.
        /// </summary>
        private static void SendHitMetadata(
            Character victim, ZNetView view, HitData hit,
            HitMetadataRecord record)
        {
            record.Attacker = hit.m_attacker;
            record.Point = hit.m_point;
            if (!NormalizeHitMetadata(record))
            {
                ReturnHitMetadata(record);
                return;
            }

            // When this peer owns the victim, no packet is built, and the record goes straight
            // into the inbox under this peer's own UID.
            if (view.IsOwner())
            {
                EnqueueHitMetadata(victim, ZNet.GetUID(), record);
                return;
            }

            // Once WriteHitMetadata has serialized the record into the packet, the record is no
            // longer needed and goes back to the pool before the RPC is sent.
            ZPackage packet = new ZPackage();
            WriteHitMetadata(packet, record);
            ReturnHitMetadata(record);
            view.InvokeRPC(HitMetadataRpc, packet);
        }

        /// <summary>
        /// Rewrites the single InvokeRPC(string, object[]) call in Character.Damage into a call to
        /// InvokeDamageRpcWithHitMetadata. The ready flag is cleared first and set only after a
        /// full rewrite, so any mismatch leaves the prefix send path in use.
        /// </summary>
        private static IEnumerable<CodeInstruction>
        CharacterDamageHitMetadataTranspiler(
            IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> code = instructions.ToList();
            HitMetadataSendAtInvokeReady = false;
            MethodInfo invoke = FindMethod(
                typeof(ZNetView), "InvokeRPC", new[] {
                    typeof(string), typeof(object[])
                });
            // Zero or several matching calls mean the target cannot be identified, so the method
            // is returned unchanged with a warning.
            if (AnyMissing(invoke)
                || code.Count(instruction => instruction.Calls(invoke)) != 1)
            {
                return SkipTranspiler(
                    code,
                    "Hit messages: the RPC_Damage call in Character.Damage changed; GCO sends its hit messages from its Damage prefix instead.");
            }
            MethodInfo helper = AccessTools.Method(
                typeof(ZendeTraPlugin), nameof(InvokeDamageRpcWithHitMetadata));
            List<CodeInstruction> transpiled = new List<CodeInstruction>(code.Count + 1);
            foreach (CodeInstruction instruction in code)
            {
                if (instruction.Calls(invoke))
                {
                    // Loads the character as the helper's extra last argument. Labels and
                    // exception blocks move onto this load so branches into the call site also
                    // execute it.
                    transpiled.Add(new CodeInstruction(OpCodes.Ldarg_0)
                        .MoveLabelsFrom(instruction).MoveBlocksFrom(instruction));
                    // The original callvirt becomes a static call, and the view, method name and
                    // parameters already on the stack become the helper's first three arguments.
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = helper;
                }
                transpiled.Add(instruction);
            }
            HitMetadataSendAtInvokeReady = true;
            return transpiled;
        }

        /// <summary>
        /// Runs even when Damage throws. A record that is still staged was never popped by the send
        /// helper, so it is removed and returned to the pool here. One that was already popped is
        /// not found, so it is not released twice. Returning __exception lets Harmony rethrow it
        /// unchanged.
        /// </summary>
        private static Exception CharacterDamageHitMetadataFinalizer(
            Exception __exception, HitMetadataRecord __state, HitData hit)
        {
            if (CurvedHitWindowCount > 0)
            {
                CloseCurvedHitWindow(hit);
            }
            if (__state != null)
            {
                for (int i = OutgoingHitMetadataCount - 1; i >= 0; i--)
                {
                    if (!ReferenceEquals(OutgoingHitMetadataRecords[i], __state))
                    {
                        continue;
                    }
                    RemoveOutgoingHitMetadataAt(i);
                    ReturnHitMetadata(__state);
                    break;
                }
            }
            return __exception;
        }

        /// <summary>
        /// Pushes a received record so hooks further down the damage path can look it up by HitData
        /// reference. A false return on overflow leaves the caller to proceed without the record,
        /// and the warning is logged once.
        /// </summary>
        private static bool BindHitMetadata(
            HitData hit, HitMetadataRecord record)
        {
            if (BoundHitMetadataCount == BoundHitMetadataRecords.Length)
            {
                if (!BoundHitMetadataOverflowReported)
                {
                    BoundHitMetadataOverflowReported = true;
                    Log.LogWarning(
                        $"GCO: more than {BoundHitMetadataRecords.Length} nested Character.RPC_Damage calls; the innermost hits use Valheim's own rules.");
                }
                return false;
            }
            BoundHitMetadataHits[BoundHitMetadataCount] = hit;
            BoundHitMetadataRecords[BoundHitMetadataCount++] = record;
            return true;
        }

        /// <summary>
        /// Removes the topmost binding of this record and releases it to the pool, so the caller
        /// must not use the record afterwards.
        /// </summary>
        private static void UnbindHitMetadata(HitMetadataRecord record)
        {
            for (int i = BoundHitMetadataCount - 1; i >= 0; i--)
            {
                if (!ReferenceEquals(BoundHitMetadataRecords[i], record))
                {
                    continue;
                }
                for (int j = i + 1; j < BoundHitMetadataCount; j++)
                {
                    BoundHitMetadataHits[j - 1] = BoundHitMetadataHits[j];
                    BoundHitMetadataRecords[j - 1] = BoundHitMetadataRecords[j];
                }
                BoundHitMetadataCount--;
                BoundHitMetadataHits[BoundHitMetadataCount] = null;
                BoundHitMetadataRecords[BoundHitMetadataCount] = null;
                ReturnHitMetadata(record);
                return;
            }
        }

        /// <summary>
        /// Drops the topmost reference to this hit from ReceivedPlayerHits, shifting later entries
        /// down. No record is involved.
        /// </summary>
        private static void ForgetReceivedPlayerHit(HitData hit)
        {
            for (int i = ReceivedPlayerHitCount - 1; i >= 0; i--)
            {
                if (!ReferenceEquals(ReceivedPlayerHits[i], hit))
                {
                    continue;
                }
                for (int j = i + 1; j < ReceivedPlayerHitCount; j++)
                {
                    ReceivedPlayerHits[j - 1] = ReceivedPlayerHits[j];
                }
                ReceivedPlayerHits[--ReceivedPlayerHitCount] = null;
                return;
            }
        }

        /// <summary>
        /// Looks up without unbinding, so the three getters below can read the same record
        /// repeatedly.
        /// </summary>
        private static bool TryGetBoundHitMetadata(
            HitData hit, out HitMetadataRecord record)
        {
            for (int i = BoundHitMetadataCount - 1; i >= 0; i--)
            {
                if (ReferenceEquals(BoundHitMetadataHits[i], hit))
                {
                    record = BoundHitMetadataRecords[i];
                    return true;
                }
            }
            record = null;
            return false;
        }

        /// <summary>
        /// Each getter returns false and a neutral default when the hit is null or unbound, or when
        /// its record lacks the relevant section bit.
        /// </summary>
        private static bool TryGetReceivedPvpStaggerDuration(
            HitData hit, out float seconds)
        {
            seconds = 0f;
            if (hit == null || !TryGetBoundHitMetadata(hit, out HitMetadataRecord record)
                || !record.Has(HitSections.PvpStagger))
            {
                return false;
            }
            seconds = record.PvpStaggerDuration;
            return true;
        }

        private static bool TryGetReceivedParrySource(
            HitData hit, out IncomingParryStaggerSource source)
        {
            source = IncomingParryStaggerSource.None;
            if (hit == null || !TryGetBoundHitMetadata(hit, out HitMetadataRecord record)
                || !record.Has(HitSections.Source))
            {
                return false;
            }
            source = record.Source;
            return true;
        }

        private static bool TryGetReceivedParryFlags(
            HitData hit, out HitParryFlags flags)
        {
            flags = HitParryFlags.None;
            if (hit == null || !TryGetBoundHitMetadata(hit, out HitMetadataRecord record)
                || !record.Has(HitSections.Parry))
            {
                return false;
            }
            flags = record.ParryFlags;
            return true;
        }

        /// <summary>
        /// A sneak condition needs a player-rules attacker different from the victim and a victim
        /// with a BaseAI. It fails for PvP-like hits, for alerted AI, within
        /// VanillaPlayerBaseCarryWeight seconds of the victim's last backstab, and when this hit
        /// would aggravate an aggravatable, unaggravated AI. It also fails when the passive-mobs
        /// global key is set and the AI can see the attacker.
        /// </summary>
        private static bool IsOwnerSneakConditionMet(
            Character victim, Character attacker, HitData hit, bool pvpLike)
        {
            if (!UsesPlayerCombatRules(attacker) || victim == attacker)
            {
                return false;
            }
            BaseAI ai = victim.GetBaseAI();
            if (ai == null || pvpLike || ai.IsAlerted()
                || Time.time - CharacterBackstabTimeRef(victim)
                    <= VanillaPlayerBaseCarryWeight
                || (ai.IsAggravatable() && !ai.IsAggravated()
                    && ai.m_canBeAlerted && GetAggravatingDamage(victim, hit) > 0f)
                || (ZoneSystem.instance != null
                    && ZoneSystem.instance.GetGlobalKey(GlobalKeys.PassiveMobs)
                    && ai.CanSeeTarget(attacker)))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// While the victim has any SE_Shield effect, only the m_damage and m_nonPlayer parts
        /// count. Otherwise the full total damage counts.
        /// </summary>
        private static float GetAggravatingDamage(Character victim, HitData hit)
        {
            List<StatusEffect> effects = victim.GetSEMan().GetStatusEffects();
            for (int i = 0; i < effects.Count; i++)
            {
                if (effects[i] is SE_Shield)
                {
                    return hit.m_damage.m_damage + hit.m_damage.m_nonPlayer;
                }
            }
            return hit.GetTotalDamage();
        }

        private static bool IsUnawareHit(
            Character victim, Character attacker, HitData hit, bool pvpLike)
        {
            return hit.m_backstabBonus > 1f
                && IsOwnerSneakConditionMet(victim, attacker, hit, pvpLike);
        }

        /// <summary>
        /// Checks bits 1, 2, 4 and 8 in order, mapping Sneak, Execution and Flank to their
        /// multipliers and any other bit to counter. Active stackable bonuses multiply together,
        /// while non-stackable ones compete and the single largest is kept. The stacked set wins if
        /// its product is at least the best exclusive multiplier, within 0.0001. For example, with
        /// Sneak 3 and Flank 1.5 where only Flank stacks, 1.5 loses to 3 and Sneak alone is
        /// returned. If both stack, the product 4.5 applies and both bits are returned.
        /// </summary>
        private static HitStacking SelectDamageBonuses(
            HitStacking active, HitStacking stackable, float sneak,
            float execution, float flank, float counter)
        {
            float stackedMultiplier = 1f;
            bool hasStacked = false;
            HitStacking exclusive = HitStacking.None;
            float exclusiveMultiplier = float.NegativeInfinity;
            for (int bit = 1 << 0; bit <= 1 << 3; bit <<= 1)
            {
                HitStacking flag = (HitStacking)(byte)bit;
                if ((active & flag) == 0)
                {
                    continue;
                }
                float multiplier = flag switch
                {
                    HitStacking.Sneak => sneak,
                    HitStacking.Execution => execution,
                    HitStacking.Flank => flank,
                    _ => counter
                };
                if ((stackable & flag) != 0)
                {
                    stackedMultiplier *= multiplier;
                    hasStacked = true;
                }
                else if (exclusive == HitStacking.None
                    || multiplier > exclusiveMultiplier
                        + 0.0001f)
                {
                    exclusive = flag;
                    exclusiveMultiplier = multiplier;
                }
            }
            if (hasStacked && (exclusive == HitStacking.None
                || stackedMultiplier >= exclusiveMultiplier
                    - 0.0001f))
            {
                return active & stackable;
            }
            // With no active bits this returns None, since exclusive was never set.
            return exclusive;
        }

        /// <summary>
        /// Earns XP only when the record asked for sneak XP and was sneak-eligible, and either the
        /// hit was accepted or the victim's backstab time moved away from the value captured before
        /// the hit.
        /// </summary>
        private static bool IsSneakXpEarned(
            Character victim, HitMetadataRecord record)
        {
            return (record.Bonuses & HitBonuses.SneakXp) != 0
                && record.SneakEligible
                && (record.Accepted
                    || CharacterBackstabTimeRef(victim)
                        != record.BackstabTimeBefore);
        }

        /// <summary>
        /// Only players with a valid view can earn XP. On the owning peer the XP is applied
        /// directly, and otherwise it is sent by RPC to the owner.
        /// </summary>
        private static void SendSneakXp(Character attacker, float amount)
        {
            ZNetView view = attacker != null ? CharacterNViewRef(attacker) : null;
            if (!(attacker is Player player) || view == null || !view.IsValid())
            {
                return;
            }
            if (view.IsOwner())
            {
                ReceiveSneakXp(player, view, amount);
            }
            else
            {
                view.InvokeRPC(SneakXpRpc, amount);
            }
        }

        /// <summary>
        /// Applies XP only on the local player's own peer with gameplay enabled and
        /// LocalVanillaViking unset. Non-finite amounts are dropped, and the rest are clamped to
        /// 0–1000, so zero or negative values do nothing.
        /// </summary>
        private static void ReceiveSneakXp(Player player, ZNetView view, float amount)
        {
            if (!GcoGameplayEnabled || !view.IsOwner() || player != Player.m_localPlayer
                || LocalVanillaViking || !IsFiniteHitValue(amount))
            {
                return;
            }
            amount = Mathf.Clamp(amount, 0f, 1000f);
            if (amount <= 0f)
            {
                return;
            }
            // If RaiseSkill throws, the award is abandoned silently and no debug event is written.
            try
            {
                player.RaiseSkill(Skills.SkillType.Sneak, amount);
            }
            catch
            {
                return;
            }
            if (ShouldLogDebug("Sneak", "sneak-xp", 0.25f))
            {
                WriteDebugEvent(
                    "Sneak",
                    "Awarded Sneak XP "
                    + amount.ToString("0.###", CultureInfo.InvariantCulture)
                    + " for a successful sneak attack by " + SafeName(player) + ".");
            }
        }


        /// <summary>
        /// Adds this file's Prefix and Finalizer from HitRayHyperArmorPatches to the parameterless
        /// overloads of Attack.DoMeleeAttack and Attack.DoAreaAttack.
        /// </summary>
        private void PatchHitRayHyperArmor()
        {
            foreach (string name in new[] { "DoMeleeAttack", "DoAreaAttack" })
            {
                PatchExactMethod(
                    typeof(Attack), name, Type.EmptyTypes,
                    "Prefix", null, null,
                    "Finalizer", typeof(HitRayHyperArmorPatches), -1);
            }
        }

        /// <summary>
        /// Clears the ready flags so the hooks fall back to their unpatched paths, then empties
        /// every stack and the pool so no HitData or record stays referenced. Replacing the inbox
        /// table drops any queued records without returning them to the pool.
        /// </summary>
        private static void ShutdownHitMetadata()
        {
            HitMetadataSendAtInvokeReady = false;
            HitMetadataBindReady = false;
            AcceptedHitHookReady = false;
            Array.Clear(
                OutgoingHitMetadataHits,
                0, OutgoingHitMetadataHits.Length);
            Array.Clear(
                OutgoingHitMetadataRecords,
                0, OutgoingHitMetadataRecords.Length);
            OutgoingHitMetadataCount = 0;
            Array.Clear(
                BoundHitMetadataHits, 0, BoundHitMetadataHits.Length);
            Array.Clear(
                BoundHitMetadataRecords, 0, BoundHitMetadataRecords.Length);
            BoundHitMetadataCount = 0;
            Array.Clear(
                ReceivedPlayerHits, 0, ReceivedPlayerHits.Length);
            ReceivedPlayerHitCount = 0;
            Array.Clear(
                CurvedHitWindowHits, 0, CurvedHitWindowHits.Length);
            Array.Clear(
                CurvedHitWindowAttackers, 0, CurvedHitWindowAttackers.Length);
            CurvedHitWindowCount = 0;
            CurvedHitShareDepth = 0;
            Array.Clear(HitMetadataPool, 0, HitMetadataPool.Length);
            HitMetadataPoolCount = 0;
            HitMetadataInboxes = new ConditionalWeakTable<
                Character, HitMetadataInbox>();
        }

        /// <summary>
        /// Failures are deduplicated by exact message text, so each distinct failure is logged once
        /// at the given level.
        /// </summary>
        private static void RecordNativePatchFailure(
            string failure, LogLevel level = LogLevel.Warning)
        {
            if (NativePatchFailures.Contains(failure))
            {
                return;
            }
            NativePatchFailures.Add(failure);
            Log.Log(level, failure);
        }

        private static void ReportTranspilerMismatch(string failure)
        {
            RecordNativePatchFailure(failure, LogLevel.Warning);
        }

        /// <summary>
        /// Reports the mismatch and hands back the instructions unchanged, so the original method
        /// body is kept.
        /// </summary>
        private static List<CodeInstruction> SkipTranspiler(
            List<CodeInstruction> instructions, string failure)
        {
            ReportTranspilerMismatch(failure);
            return instructions;
        }

        /// <summary>
        /// Returns null instead of throwing when the lookup fails, for use with AnyMissing.
        /// </summary>
        private static MethodInfo FindMethod(
            Type type, string name, Type[] parameters = null)
        {
            try
            {
                return AccessTools.Method(type, name, parameters);
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static bool AnyMissing(params MemberInfo[] members)
        {
            foreach (MemberInfo member in members)
            {
                if (member == null)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Looks only at members declared on the type itself, and throws MissingMethodException
        /// when none matches.
        /// </summary>
        private static MethodInfo RequireMethod(
            Type type, string name, Type[] parameters = null)
        {
            return AccessTools.DeclaredMethod(type, name, parameters)
                ?? throw new MissingMethodException(type.FullName, name);
        }

        /// <summary>
        /// Applies all non-null hooks through one processor in a single Patch call. On failure it
        /// records the error and tries to unpatch each supplied hook so no partial patch remains,
        /// appending any unpatch failure to error. error is empty on success.
        /// </summary>
        private static bool TryPatch(
            Harmony harmony, MethodBase original,
            HarmonyMethod prefix, HarmonyMethod postfix,
            HarmonyMethod transpiler, HarmonyMethod finalizer,
            out string error)
        {
            error = string.Empty;
            try
            {
                PatchProcessor processor = harmony.CreateProcessor(original);
                if (prefix != null)
                {
                    processor.AddPrefix(prefix);
                }
                if (postfix != null)
                {
                    processor.AddPostfix(postfix);
                }
                if (transpiler != null)
                {
                    processor.AddTranspiler(transpiler);
                }
                if (finalizer != null)
                {
                    processor.AddFinalizer(finalizer);
                }
                processor.Patch();
                return true;
            }
            catch (Exception ex)
            {
                error = ex.GetType().Name + ": " + ex.Message;
                foreach (HarmonyMethod hook in new[] {
                    prefix, postfix, transpiler, finalizer
                })
                {
                    if (hook?.method == null)
                    {
                        continue;
                    }
                    try
                    {
                        harmony.Unpatch(original, hook.method);
                    }
                    catch (Exception unpatchException)
                    {
                        error += "; removing " + hook.method.Name
                            + " again failed: " + unpatchException.Message;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Joins the method names of the non-null hooks with commas, for log messages.
        /// </summary>
        private static string DescribeHooks(params HarmonyMethod[] hooks)
        {
            return string.Join(", ", hooks
                .Where(hook => hook?.method != null)
                .Select(hook => hook.method.Name).ToArray());
        }

        /// <summary>
        /// Binds the two float field refs on the GUI bar type inside TryResolveFeature, so the
        /// feature's success depends on both lookups.
        /// </summary>
        private static bool ResolveResourceBarSmoothing(Type guiBarType)
        {
            return TryResolveFeature("Resource HUD smoothing", delegate
            {
                ResourceBarSmoothValueRef = NativeMemberLookup.FieldRef<float>(
                    guiBarType, "m_smoothValue");
                ResourceBarDelayTimerRef = NativeMemberLookup.FieldRef<float>(
                    guiBarType, "m_delayTimer");
            });
        }

        /// <summary>
        /// Reads the bar field by reflection. A null value or a destroyed Unity object, which
        /// Unity's overloaded == reports as null, gives false, and so does any reflection
        /// exception.
        /// </summary>
        private static bool TryGetHudGuiBar(
            Hud hud, FieldInfo barField, out object guiBar)
        {
            guiBar = null;
            if (hud == null || barField == null)
            {
                return false;
            }
            try
            {
                object value = barField.GetValue(hud);
                if (value == null)
                {
                    return false;
                }
                if (value is UnityEngine.Object unityObject
                    && unityObject == null)
                {
                    return false;
                }
                guiBar = value;
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
