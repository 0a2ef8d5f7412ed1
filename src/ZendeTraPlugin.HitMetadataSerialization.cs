/*
 * Keeps a filtered clock offset and a ping estimate for outgoing hits, and writes, reads and
 * validates the compact hit metadata records that travel with them. AddHitClockSample takes a
 * raising sample at once but takes a lowering one only after a wait. UpdateHitClockPing fills a
 * ring buffer once per real second, either from the Steam connection quality or from an echo round
 * trip. TryAddSentSection uses both values to stamp a pooled record before it goes out.
 * WriteHitMetadata and TryReadHitMetadata must walk the sections in the same order, and every read
 * record passes through NormalizeHitMetadata before use.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using TMPro;
using UnityEngine.UI;

namespace ZendeTra
{
    public sealed partial class ZendeTraPlugin : BaseUnityPlugin
    {
       /// <summary>
       /// Non-finite samples are dropped. A sample at or above the current offset, or the first
       /// sample, is taken at once. A lower sample opens a pending window, and it is taken only
       /// once lower samples have kept arriving for 10 local seconds. Example: offset 100, sample
       /// 98 at local 5 opens pending 98. Sample 99 at 12 raises pending to 99, with 7 s elapsed.
       /// Sample 97 at 15 keeps 99, with 10 s elapsed, so the offset becomes 99.
       /// </summary>
       private static void AddHitClockSample(double sample, double local)
       {
           if (double.IsNaN(sample) || double.IsInfinity(sample)) return;
           // An equal or higher sample also cancels any pending lower value, so a single high
           // reading aborts the wait.
           if (!HitClockSet || sample >= HitClockOffset)
           {
               HitClockOffset = sample;
               HitClockSet = true;
               HitClockPending = false;
               return;
           }

           // The sample that opens the window only records its value and start time. The elapsed
           // check needs a later call.
           if (!HitClockPending)
           {
               HitClockPending = true;
               HitClockPendingOffset = sample;
               HitClockPendingSince = local;
               return;
           }
           // While pending, the highest of the lower samples is kept, so the offset drops no
           // further than the data requires.
           if (sample > HitClockPendingOffset) HitClockPendingOffset = sample;
           if (local - HitClockPendingSince >= 10.0)
           {
               HitClockOffset = HitClockPendingOffset;
               HitClockPending = false;
           }
       }

       /// <summary>
       /// With HitClockSet false, the next sample is accepted outright.
       /// </summary>
       private static void ResetHitClockFilter()
       {
           HitClockSet = HitClockPending = false;
           HitClockOffset = HitClockPendingOffset = HitClockPendingSince = 0.0;
       }

       /// <summary>
       /// Also empties the ping ring buffer. Setting the next read time to 0 lets the next
       /// UpdateHitClockPing measure at once.
       /// </summary>
       private static void ResetHitClock()
       {
           ResetHitClockFilter();
           CachedLocalPingMs = HitClockPingReadingCount = HitClockPingReadingNext = 0;
           Array.Clear(HitClockPingReadings, 0, HitClockPingReadings.Length);
           HitClockNextPingRead = 0.0;
           HitClockPingFromEcho = false;
       }

       /// <summary>
       /// The non-short-circuit &amp; makes the second patch run even if the first one fails.
       /// HitClockReady is true only when both patches succeed.
       /// </summary>
       private void PatchHitClock()
       {
           HitClockReady = PatchExactMethod(typeof(ZNet), "RPC_NetTime",
               new[] { typeof(ZRpc), typeof(double) }, null, "NetTimePostfix", null, null,
               typeof(HitClockPatches), -1)
               & PatchExactMethod(typeof(ZNet), "SendNetTime", Type.EmptyTypes, null,
               "SendNetTimePostfix", null, null, typeof(HitClockPatches), -1);
           if (!HitClockReady)
           {
               RecordNativePatchFailure("Localization ping cap: the hit clock is off on " +
                   "this game, so its hits carry no send time and Localize dodge and parry " +
                   "calculation checks no hit on you.", LogLevel.Warning);
           }
       }

        /// <summary>
        /// Runs at most once per real second. The timer advances before any early return, so a
        /// missing peer or socket also waits a full second before the next try.
        /// </summary>
        private static void UpdateHitClockPing()
        {
            double realtime = Time.realtimeSinceStartupAsDouble;
            if (realtime < HitClockNextPingRead) return;
            HitClockNextPingRead = realtime + 1.0;

            ZNet instance = ZNet.instance;
            // With no network, or on the server itself, the ping counts as 0. The ring buffer is
            // not touched here.
            if (instance == null || instance.IsServer())
            {
                CachedLocalPingMs = 0;
                return;
            }

            ZNetPeer peer = instance.GetServerPeer();
            ISocket socket = peer?.m_socket;
            // If there is no socket or RPC, the cached ping and the buffer keep their last values.
            if (socket == null || peer.m_rpc == null) return;
            // Steam sockets report a ping directly, so it is recorded in the same call. Other
            // sockets get an echo request carrying the current real time, and the ping is recorded
            // later by ReceiveHitClockEchoReply.
            if (socket is ZSteamSocket)
            {
                socket.GetConnectionQuality(out _, out _, out int ms, out _, out _);
                HitClockPingFromEcho = false;
                RecordHitClockPing(ms);
                return;
            }

            HitClockPingFromEcho = true;
            peer.m_rpc.Invoke(HitClockEchoRpc, realtime);
        }

        /// <summary>
        /// Clamps to 0..60000 ms, sets the cached value, and writes into the ring slot at the next
        /// index, wrapping to 0. The count stops growing once the buffer is full.
        /// </summary>
        private static void RecordHitClockPing(int ms)
        {
            ms = Mathf.Clamp(ms, 0, 60000);
            CachedLocalPingMs = ms;
            HitClockPingReadings[HitClockPingReadingNext] = ms;
            HitClockPingReadingNext = (HitClockPingReadingNext + 1) % HitClockPingReadings.Length;
            if (HitClockPingReadingCount < HitClockPingReadings.Length) HitClockPingReadingCount++;
        }

        // Uses the lowest recent reading, rather than the latest one, so that short
        // spikes do not raise the estimate.
        private static double GetHitClockHalfRoundTrip()
        {
            if (HitClockPingReadingCount == 0) return 0.0;
            int minMs = int.MaxValue;
            for (int i = 0; i < HitClockPingReadingCount; i++)
            {
                if (HitClockPingReadings[i] < minMs) minMs = HitClockPingReadings[i];
            }
            return minMs * 0.0005;
        }

        /// <summary>
        /// The handler answers an echo request by sending the same timestamp back.
        /// </summary>
        private static void RegisterHitClockEcho(ZRpc rpc)
        {
            rpc.Register<double>(HitClockEchoRpc, (hitRpc, sent) => ReceiveHitClockEcho(hitRpc, sent));
        }

        /// <summary>
        /// The handler takes the echoed timestamp and turns it into a ping reading.
        /// </summary>
        private static void RegisterHitClockEchoReply(ZRpc rpc)
        {
            rpc.Register<double>(HitClockEchoReplyRpc,
                (hitRpc, sent) => ReceiveHitClockEchoReply(hitRpc, sent));
        }

        private static void ReceiveHitClockEcho(ZRpc rpc, double sent)
        {
            // The peer never reads the timestamp. It returns the timestamp unchanged, so only the
            // sender's clock is used.
            rpc.Invoke(HitClockEchoReplyRpc, sent);
        }

        /// <summary>
        /// Replies from any connection other than GcoSyncModeServerRpc are ignored.
        /// </summary>
        private static void ReceiveHitClockEchoReply(ZRpc rpc, double sent)
        {
            if (rpc != GcoSyncModeServerRpc) return;
            // Both times come from this process's own real-time clock, so no clock sync is needed.
            // Example: sent 100.000 and received 100.085 record 85 ms. Delays that are NaN,
            // negative or over 60 s are discarded.
            double delay = Time.realtimeSinceStartupAsDouble - sent;
            if (double.IsNaN(delay) || delay < 0.0 || delay > 60.0) return;
            RecordHitClockPing((int)Math.Round(delay * 1000.0));
        }

        /// <summary>
        /// Only adds the Sent section when a clock offset exists, the victim follows player combat
        /// rules, and the victim is owned by another peer.
        /// </summary>
        private static void TryAddSentSection(Character victim, HitData hit,
            ref HitMetadataRecord outgoing)
        {
            if (!HitClockSet || !UsesPlayerCombatRules(victim)) return;
            ZNetView victimView = CharacterNViewRef(victim);
            if (victimView == null || !victimView.IsValid() || victimView.IsOwner()) return;
            // The request bit is 2 when the attacker also follows player rules, otherwise 1. The
            // victim ZDO value must contain that bit or bit 4. Example: stored 1 with request 2
            // gives 1 & 6 = 0, so the section is skipped. Stored 4 always passes.
            bool attackerKnows = UsesPlayerCombatRules(GetAttacker(hit));
            int request = attackerKnows ? 2 : 1;
            if ((victimView.GetZDO().GetInt(ReachCheckZdoKey, 0) & (request | 4)) == 0) {
                return;
            }

            // A record is rented only when one is needed, and it is stored back through the ref so
            // that the caller owns it.
            HitMetadataRecord record = outgoing ?? (outgoing = RentHitMetadata());
            record.Sections |= HitSections.Sent;
            record.SendTime = HitClockNow;
            // Converts the cached milliseconds to seconds, so 80 becomes 0.08f.
            record.SenderPing = CachedLocalPingMs / 1000f;
       }

        private static bool HitMetadataReceiveReady =>
            GcoStartupComplete && HitMetadataBindReady;

        /// <summary>
        /// The pool works as a stack: the last slot is popped and nulled so the pool holds no
        /// second reference. When the pool is empty, a new record is made.
        /// </summary>
        private static HitMetadataRecord RentHitMetadata()
        {
            if (HitMetadataPoolCount == 0) return new HitMetadataRecord();
            HitMetadataRecord record = HitMetadataPool[--HitMetadataPoolCount];
            HitMetadataPool[HitMetadataPoolCount] = null;
            record.Pooled = false;
            return record;
        }

        /// <summary>
        /// The Pooled flag makes a second return of the same record a no-op. When the pool is full,
        /// the record is reset and flagged but not stored.
        /// </summary>
        private static void ReturnHitMetadata(HitMetadataRecord record)
        {
            if (record.Pooled) return;
            record.Reset();
            record.Pooled = true;
            if (HitMetadataPoolCount < HitMetadataPool.Length)
                HitMetadataPool[HitMetadataPoolCount++] = record;
        }

        private static bool IsFiniteHitValue(float value) =>
            !float.IsNaN(value) && !float.IsInfinity(value);

        /// <summary>
        /// Throws instead of returning a flag, so any non-finite float aborts the whole read.
        /// </summary>
        private static float ReadFiniteHitValue(ZPackage packet)
        {
            float value = packet.ReadSingle();
            if (!IsFiniteHitValue(value))
                throw new ArgumentException("Non-finite value in a GCO hit message");
            return value;
        }

        /// <summary>
        /// Returns false to reject the record. Otherwise it resets the fields of each absent
        /// section to fixed defaults and clamps the values of present ones, so the record holds
        /// only what its section mask allows.
        /// </summary>
        private static bool NormalizeHitMetadata(HitMetadataRecord record)
        {
            if (!IsFiniteHitValue(record.Point.x) || !IsFiniteHitValue(record.Point.y) ||
                !IsFiniteHitValue(record.Point.z)) return false;
            if ((record.Sections & HitSections.None) != 0) return false;
            // Without an effect object, the mask keeps only the listed sections, which clears
            // Effect and any other unlisted bit.
            if (record.Effect == null)
            {
                record.Sections &= HitSections.PvpStagger | HitSections.Bonus |
                    HitSections.Curve | HitSections.Source | HitSections.Parry |
                    HitSections.Reach | HitSections.Sent;
            }
            if (!record.Has(HitSections.Effect))
            {
                record.EffectHitStatusHash = 0;
                record.Effect = null;
            }

            // A present stagger duration is clamped to 0..10. An absent one becomes 0.
            if (record.Has(HitSections.PvpStagger))
            {
                if (!IsFiniteHitValue(record.PvpStaggerDuration)) return false;
                record.PvpStaggerDuration = Mathf.Clamp(record.PvpStaggerDuration, 0f, 10f);
            }
            else record.PvpStaggerDuration = 0f;
            // Roll stagger damage survives only with a positive stagger duration. A duration of -3
            // clamps to 0 and drops it.
            if (!record.Has(HitSections.PvpStagger) || record.PvpStaggerDuration <= 0f)
                record.HasRollStaggerDamage = false;
            if (record.HasRollStaggerDamage)
            {
                if (!ValidRollStaggerDamage(record.RollStaggerDamage) ||
                    !ValidRollStaggerValue(record.RollStaggerCurveInput))
                    return false;
            }
            else
            {
                // When roll stagger damage is absent, its damage and curve input are reset to an
                // empty value and 0.
                record.RollStaggerDamage = new HitData.DamageTypes();
                record.RollStaggerCurveInput = 0f;
            }

            if (!record.Has(HitSections.Bonus))
            {
                record.Bonuses = HitBonuses.None;
                record.Stackable = HitStacking.None;
            }
            // Bit 0x80 of Bonuses and the upper four bits of Stackable are reserved, and any of
            // them rejects the record.
            if (((int)record.Bonuses & 0x80) != 0 ||
                ((int)record.Stackable & 0xF0) != 0) return false;
            HitBonuses bonuses = record.Bonuses;
            // Absent bonuses get fixed values: SneakXp and FlankRearSector 0, and Execution,
            // Flank, FlankStagger and Counter 1. These then pass the finite checks below.
            if ((bonuses & HitBonuses.SneakXp) == 0) record.SneakXp = 0f;
            if ((bonuses & HitBonuses.Execution) == 0) record.Execution = 1f;
            if ((bonuses & HitBonuses.Flank) == 0)
            {
                record.Flank = record.FlankStagger = 1f;
                record.FlankRearSector = 0f;
            }
            if ((bonuses & HitBonuses.Counter) == 0) record.Counter = 1f;
            if (!IsFiniteHitValue(record.SneakXp) || !IsFiniteHitValue(record.Execution) ||
                !IsFiniteHitValue(record.Flank) || !IsFiniteHitValue(record.FlankRearSector) ||
                !IsFiniteHitValue(record.FlankStagger) || !IsFiniteHitValue(record.Counter))
                return false;
            // Example: Flank 250 becomes 100, FlankRearSector 400 becomes 360, and a negative
            // SneakXp becomes 0.
            record.SneakXp = Mathf.Clamp(record.SneakXp, 0f, 1000f);
            record.Execution = Mathf.Clamp(record.Execution, 0f, 100f);
            record.Flank = Mathf.Clamp(record.Flank, 0f, 100f);
            record.FlankRearSector = Mathf.Clamp(record.FlankRearSector, 0f, 360f);
            record.FlankStagger = Mathf.Clamp(record.FlankStagger, 0f, 400f);
            record.Counter = Mathf.Clamp(record.Counter, 0f, 100f);

            // CurveExponent only has to be finite. Input and anchor are clamped to 0..1e7, and
            // minimum and maximum are floored at 0.
            if (record.Has(HitSections.Curve))
            {
                if (!IsFiniteHitValue(record.CurveInput) ||
                    !IsFiniteHitValue(record.CurveAnchor) ||
                    !IsFiniteHitValue(record.CurveExponent) ||
                    !IsFiniteHitValue(record.CurveMinimum) ||
                    !IsFiniteHitValue(record.CurveMaximum)) return false;
                record.CurveInput = Mathf.Clamp(record.CurveInput, 0f, 10000000f);
                record.CurveAnchor = Mathf.Clamp(record.CurveAnchor, 0f, 10000000f);
                record.CurveMinimum = Mathf.Max(0f, record.CurveMinimum);
                record.CurveMaximum = Mathf.Max(0f, record.CurveMaximum);
            }
            else record.CurveInput = record.CurveAnchor = record.CurveExponent =
                     record.CurveMinimum = record.CurveMaximum = 0f;

            // A present source must be a byte in 1..4.
            if (!record.Has(HitSections.Source))
                record.Source = IncomingParryStaggerSource.None;
            else if ((byte)record.Source < 1 || (byte)record.Source > 4) return false;
            // Only the low three parry bits may be set.
            if (record.Has(HitSections.Parry) &&
                ((int)record.ParryFlags & 0xF8) != 0) return false;
            // The Parry section is dropped unless a stagger is present and the parry flags are
            // non-zero. Its flags are then cleared on the next line.
            if (!record.Has(HitSections.PvpStagger) || (byte)record.ParryFlags == 0)
            {
                record.Sections &= HitSections.Effect | HitSections.PvpStagger |
                    HitSections.Bonus | HitSections.Curve | HitSections.Source |
                    HitSections.Reach | HitSections.Sent;
            }
            if (!record.Has(HitSections.Parry)) record.ParryFlags = HitParryFlags.None;
            // The reach shape is either fully validated or cleared.
            if (record.Has(HitSections.Reach))
            {
                if (!NormalizeReachSection(record)) return false;
            }
            else record.ClearReach(false);
            if (record.Has(HitSections.Sent))
            {
                if (double.IsNaN(record.SendTime) || double.IsInfinity(record.SendTime) ||
                    !IsFiniteHitValue(record.SenderPing)) return false;
                // A sender ping above 10 s is clamped to 10.
                record.SenderPing = Mathf.Clamp(record.SenderPing, 0f, 10f);
            }
            else { record.SendTime = 0.0; record.SenderPing = 0f; }
            return true;
        }

        /// <summary>
        /// Flag bit 4 marks pose data, matching WriteReachSection and ReadReachSection. Kind 1
        /// needs the pose bit and may not carry 128, both 1 and 8, or both 16 and 32. Kind 2 allows
        /// the pose bit alone. Kind 7 needs the pose bit plus only bits 1 and 2. Kinds 4 and 5
        /// allow only bits 4 and 128. Kinds 3 and 6 allow no flags. Example: kind 1 with flags 13
        /// has 13 &amp; 9 = 9 and is rejected.
        /// </summary>
        private static bool IsAllowedReachShape(byte kind, byte flags)
        {
            bool pose = (flags & 4) != 0;
            switch (kind)
            {
                case 1:
                    return pose && (flags & 128) == 0 &&
                           (flags & 9) != 9 &&
                           (flags & 48) != 48;
                case 2:
                    return flags == 4;
                case 7:
                    return pose && (flags & ~7) == 0;
                case 4:
                case 5:
                    return (flags & ~132) == 0;
                case 3:
                case 6:
                    return flags == 0;
                default:
                    return false;
            }
        }

        private static bool IsFiniteReachVector(Vector3 value) =>
            IsFiniteHitValue(value.x) && IsFiniteHitValue(value.y) &&
            IsFiniteHitValue(value.z);

        private static float ReachVectorLength(Vector3 value) => Mathf.Sqrt(
            (value.x * value.x) + (value.y * value.y) + (value.z * value.z));

        /// <summary>
        /// A magnitude lies in 0..ReachValueLimit, while a signed value lies in -limit..limit.
        /// </summary>
        private static bool IsReachMagnitude(float value) =>
            IsFiniteHitValue(value) && value >= 0f && value <= ReachValueLimit;

        private static bool IsReachSigned(float value) =>
            IsFiniteHitValue(value) && value >= -ReachValueLimit &&
            value <= ReachValueLimit;

        /// <summary>
        /// Rejects non-finite vectors or those shorter than 0.0001. It rescales only when the
        /// length is off by more than 1e-5, so unit vectors pass unchanged. Example: (3,0,4) has
        /// length 5 and becomes (0.6,0,0.8).
        /// </summary>
        private static bool TryNormalizeReachDirection(ref Vector3 value)
        {
            if (!IsFiniteReachVector(value)) return false;
            float length = ReachVectorLength(value);
            if (length < 0.0001f) return false;
            if (Mathf.Abs(length - 1f) > 0.00001f)
                value = new Vector3(value.x / length, value.y / length, value.z / length);
            return true;
        }

        /// <summary>
        /// Works like the direction check, with the length taken over all four components.
        /// </summary>
        private static bool TryNormalizeReachRotation(ref Quaternion value)
        {
            if (!IsFiniteHitValue(value.x) || !IsFiniteHitValue(value.y) ||
                !IsFiniteHitValue(value.z) || !IsFiniteHitValue(value.w)) return false;
            float length = Mathf.Sqrt(value.x * value.x + value.y * value.y +
                value.z * value.z + value.w * value.w);
            if (length < 0.0001f) return false;
            if (Mathf.Abs(length - 1f) > 0.00001f)
                value = new Quaternion(value.x / length, value.y / length,
                    value.z / length, value.w / length);
            return true;
        }

        // Validates the reach section and rewrites it with only the fields its kind uses.
        private static bool NormalizeReachSection(HitMetadataRecord record)
        {
            byte kind = record.ReachKind, flags = record.ReachFlags;
            if (!IsAllowedReachShape(kind, flags)) return false;
            bool pose = (flags & 4) != 0;
            Vector3 posePosition = record.ReachPosePosition;
            Vector3 origin = record.ReachOrigin;
            Vector3 direction = record.ReachDirection;
            Vector3 boxOffset = record.ReachBoxOffset;
            Vector3 halfSize = record.ReachHalfSize;
            Vector3 centre = record.ReachBodyCentre;
            Quaternion poseRotation = record.ReachPoseRotation;
            Quaternion boxRotation = record.ReachBoxRotation;
            float angle = record.ReachAngle, range = record.ReachRange, width = record.ReachWidth;
            float extra = record.ReachExtraWidth, height1 = record.ReachHeight1;
            float height2 = record.ReachHeight2, radius = record.ReachRadius;
            float gravity = record.ReachGravity, back = record.ReachBackLength;
            // This must follow the copies above, because it wipes the fields they were read from.
            record.ClearReach(false);
            record.ReachKind = kind; record.ReachFlags = flags;

            // The origin must always be finite, but its length is bounded only when a pose is
            // present.
            if (!IsFiniteReachVector(origin) || pose && ReachVectorLength(origin) > ReachValueLimit)
                return false;
            record.ReachOrigin = origin;
            if (pose)
            {
                // The pose position only has to be finite. The pose rotation is scaled to unit
                // length.
                if (!IsFiniteReachVector(posePosition) ||
                    !TryNormalizeReachRotation(ref poseRotation)) return false;
                record.ReachPosePosition = posePosition;
                record.ReachPoseRotation = poseRotation;
            }

            switch (kind)
            {
                case 1:
                    // Direction is scaled to unit length. The angle lies in 0..ReachAngleLimit,
                    // range, width and extra width are magnitudes, and both heights are signed.
                    if (!TryNormalizeReachDirection(ref direction) || !IsFiniteHitValue(angle) ||
                        angle < 0f || angle > ReachAngleLimit || !IsReachMagnitude(range) ||
                        !IsReachMagnitude(width) || !IsReachMagnitude(extra) ||
                        !IsReachSigned(height1) || !IsReachSigned(height2)) return false;
                    record.ReachDirection = direction; record.ReachAngle = angle;
                    record.ReachRange = range; record.ReachWidth = width;
                    record.ReachExtraWidth = extra; record.ReachHeight1 = height1;
                    record.ReachHeight2 = height2;
                    return true;
                case 7:
                    // The same checks as kind 1, without range, plus a body centre whose length is
                    // bounded.
                    if (!TryNormalizeReachDirection(ref direction) || !IsFiniteHitValue(angle) ||
                        angle < 0f || angle > ReachAngleLimit || !IsReachMagnitude(width) ||
                        !IsReachMagnitude(extra) || !IsReachSigned(height1) || !IsReachSigned(height2) ||
                        !IsFiniteReachVector(centre) || ReachVectorLength(centre) > ReachValueLimit)
                        return false;
                    record.ReachDirection = direction; record.ReachAngle = angle;
                    record.ReachWidth = width; record.ReachExtraWidth = extra;
                    record.ReachHeight1 = height1; record.ReachHeight2 = height2;
                    record.ReachBodyCentre = centre;
                    return true;
                case 2:
                    if (!IsReachMagnitude(width) || !IsReachMagnitude(extra) ||
                        !IsReachSigned(height1) || !IsReachSigned(height2)) return false;
                    record.ReachWidth = width; record.ReachExtraWidth = extra;
                    record.ReachHeight1 = height1; record.ReachHeight2 = height2;
                    return true;
                case 3:
                    // The direction here is not scaled to unit length, but its length must lie in
                    // 0.01..ReachValueLimit. Back length only has to be finite and is clamped, so
                    // 5 becomes 3 and -1 becomes 0.
                    if (!IsFiniteReachVector(direction) || !IsReachSigned(gravity) ||
                        !IsReachMagnitude(radius) || !IsFiniteHitValue(back)) return false;
                    float normalLength = ReachVectorLength(direction);
                    if (normalLength < 0.01f || normalLength > ReachValueLimit) return false;
                    record.ReachDirection = direction; record.ReachGravity = gravity;
                    record.ReachRadius = radius; record.ReachBackLength = Mathf.Clamp(back, 0f, 3f);
                    return true;
                case 4:
                case 6:
                    if (!IsReachMagnitude(radius)) return false;
                    record.ReachRadius = radius;
                    return true;
                case 5:
                    // The box offset length is bounded, the rotation is scaled to unit length, and
                    // each half-size component must be a magnitude.
                    if (!IsFiniteReachVector(boxOffset) || ReachVectorLength(boxOffset) > ReachValueLimit ||
                        !TryNormalizeReachRotation(ref boxRotation) || !IsReachMagnitude(halfSize.x) ||
                        !IsReachMagnitude(halfSize.y) || !IsReachMagnitude(halfSize.z)) return false;
                    record.ReachBoxOffset = boxOffset; record.ReachBoxRotation = boxRotation;
                    record.ReachHalfSize = halfSize;
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Order on the wire: kind, flags, the pose position and rotation when flag bit 4 is set,
        /// the origin, then the fields of the kind. ReadReachSection must match this field by
        /// field.
        /// </summary>
        private static void WriteReachSection(ZPackage packet, HitMetadataRecord record)
        {
            packet.Write(record.ReachKind); packet.Write(record.ReachFlags);
            if ((record.ReachFlags & 4) != 0)
            {
                packet.Write(record.ReachPosePosition); packet.Write(record.ReachPoseRotation);
            }
            packet.Write(record.ReachOrigin);
            switch (record.ReachKind)
            {
                case 1:
                    packet.Write(record.ReachDirection); packet.Write(record.ReachAngle);
                    packet.Write(record.ReachRange); packet.Write(record.ReachWidth);
                    packet.Write(record.ReachExtraWidth); packet.Write(record.ReachHeight1);
                    packet.Write(record.ReachHeight2);
                    break;
                case 7:
                    packet.Write(record.ReachDirection); packet.Write(record.ReachAngle);
                    packet.Write(record.ReachWidth); packet.Write(record.ReachExtraWidth);
                    packet.Write(record.ReachHeight1); packet.Write(record.ReachHeight2);
                    packet.Write(record.ReachBodyCentre);
                    break;
                case 2:
                    packet.Write(record.ReachWidth); packet.Write(record.ReachExtraWidth);
                    packet.Write(record.ReachHeight1); packet.Write(record.ReachHeight2);
                    break;
                case 3:
                    packet.Write(record.ReachDirection); packet.Write(record.ReachGravity);
                    packet.Write(record.ReachRadius); packet.Write(record.ReachBackLength);
                    break;
                case 4:
                case 6:
                    packet.Write(record.ReachRadius);
                    break;
                case 5:
                    packet.Write(record.ReachBoxOffset); packet.Write(record.ReachBoxRotation);
                    packet.Write(record.ReachHalfSize);
                    break;
            }
        }

        /// <summary>
        /// Kinds outside 1..7 stop the read at once. Flags are checked later by
        /// NormalizeReachSection. Fields this kind does not read keep their earlier values until
        /// that method clears them.
        /// </summary>
        private static bool ReadReachSection(ZPackage packet, HitMetadataRecord record)
        {
            record.ReachKind = packet.ReadByte(); record.ReachFlags = packet.ReadByte();
            if (record.ReachKind < 1 || record.ReachKind > 7)
                return false;
            if ((record.ReachFlags & 4) != 0)
            {
                record.ReachPosePosition = packet.ReadVector3();
                record.ReachPoseRotation = packet.ReadQuaternion();
            }
            record.ReachOrigin = packet.ReadVector3();
            switch (record.ReachKind)
            {
                case 1:
                    record.ReachDirection = packet.ReadVector3(); record.ReachAngle = packet.ReadSingle();
                    record.ReachRange = packet.ReadSingle(); record.ReachWidth = packet.ReadSingle();
                    record.ReachExtraWidth = packet.ReadSingle(); record.ReachHeight1 = packet.ReadSingle();
                    record.ReachHeight2 = packet.ReadSingle();
                    break;
                case 7:
                    record.ReachDirection = packet.ReadVector3(); record.ReachAngle = packet.ReadSingle();
                    record.ReachWidth = packet.ReadSingle(); record.ReachExtraWidth = packet.ReadSingle();
                    record.ReachHeight1 = packet.ReadSingle(); record.ReachHeight2 = packet.ReadSingle();
                    record.ReachBodyCentre = packet.ReadVector3();
                    break;
                case 2:
                    record.ReachWidth = packet.ReadSingle(); record.ReachExtraWidth = packet.ReadSingle();
                    record.ReachHeight1 = packet.ReadSingle(); record.ReachHeight2 = packet.ReadSingle();
                    break;
                case 3:
                    record.ReachDirection = packet.ReadVector3(); record.ReachGravity = packet.ReadSingle();
                    record.ReachRadius = packet.ReadSingle(); record.ReachBackLength = packet.ReadSingle();
                    break;
                case 4:
                case 6:
                    record.ReachRadius = packet.ReadSingle();
                    break;
                case 5:
                    record.ReachBoxOffset = packet.ReadVector3(); record.ReachBoxRotation = packet.ReadQuaternion();
                    record.ReachHalfSize = packet.ReadVector3();
                    break;
            }
            return true;
        }

        /// <summary>
        /// Writes format byte 5, the attacker, the point and the section mask as one byte. Each
        /// present section follows in fixed order: Effect, PvpStagger, Bonus, Curve, Source, Parry,
        /// Reach, Sent. Example: Bonus and Sent with only Execution set give the mask, two bonus
        /// bytes, one float, then a double and a float.
        /// </summary>
        private static void WriteHitMetadata(ZPackage packet, HitMetadataRecord record)
        {
            packet.Write((byte)5); packet.Write(record.Attacker); packet.Write(record.Point);
            packet.Write((byte)record.Sections);
            if (record.Has(HitSections.Effect))
                WriteWeaponEffectSection(packet, record.EffectHitStatusHash, record.Effect);
            if (record.Has(HitSections.PvpStagger))
            {
                packet.Write(record.PvpStaggerDuration);
                WriteRollStaggerDamage(packet, record);
            }
            if (record.Has(HitSections.Bonus))
            {
                // Inside the Bonus section, each optional float is written only when its bonus bit
                // is set, and the reader uses the same bits.
                packet.Write((byte)record.Bonuses); packet.Write((byte)record.Stackable);
                if ((record.Bonuses & HitBonuses.SneakXp) != 0) packet.Write(record.SneakXp);
                if ((record.Bonuses & HitBonuses.Execution) != 0) packet.Write(record.Execution);
                if ((record.Bonuses & HitBonuses.Flank) != 0)
                {
                    packet.Write(record.Flank); packet.Write(record.FlankRearSector);
                    packet.Write(record.FlankStagger);
                }
                if ((record.Bonuses & HitBonuses.Counter) != 0) packet.Write(record.Counter);
            }
            if (record.Has(HitSections.Curve))
            {
                packet.Write(record.CurveInput); packet.Write(record.CurveAnchor);
                packet.Write(record.CurveExponent); packet.Write(record.CurveMinimum);
                packet.Write(record.CurveMaximum);
            }
            if (record.Has(HitSections.Source)) packet.Write((byte)record.Source);
            if (record.Has(HitSections.Parry)) packet.Write((byte)record.ParryFlags);
            if (record.Has(HitSections.Reach)) WriteReachSection(packet, record);
            if (record.Has(HitSections.Sent))
            {
                packet.Write(record.SendTime);
                packet.Write(record.SenderPing);
            }
        }

        /// <summary>
        /// Rejects any format byte other than 5, then reads the sections in the order
        /// WriteHitMetadata wrote them.
        /// </summary>
        private static bool TryReadHitMetadata(ZPackage packet, HitMetadataRecord record)
        {
            if (packet.ReadByte() != 5) return false;
            record.Attacker = packet.ReadZDOID(); record.Point = packet.ReadVector3();
            record.Sections = (HitSections)packet.ReadByte();
            if ((record.Sections & HitSections.None) != 0) return false;
            if (record.Has(HitSections.Effect))
                record.Effect = ReadWeaponEffectSection(packet,
                    out record.EffectHitStatusHash);
            if (record.Has(HitSections.PvpStagger))
            {
                record.PvpStaggerDuration = packet.ReadSingle();
                if (!ReadRollStaggerDamage(packet, record)) return false;
            }
            if (record.Has(HitSections.Bonus))
            {
                record.Bonuses = (HitBonuses)packet.ReadByte();
                record.Stackable = (HitStacking)packet.ReadByte();
                // Reserved bits are rejected before the optional floats are read, because they
                // would shift every later field.
                if (((int)record.Bonuses & 0x80) != 0 ||
                    ((int)record.Stackable & 0xF0) != 0) return false;
                if ((record.Bonuses & HitBonuses.SneakXp) != 0) record.SneakXp = packet.ReadSingle();
                if ((record.Bonuses & HitBonuses.Execution) != 0) record.Execution = packet.ReadSingle();
                if ((record.Bonuses & HitBonuses.Flank) != 0)
                {
                    record.Flank = packet.ReadSingle();
                    record.FlankRearSector = packet.ReadSingle();
                    record.FlankStagger = packet.ReadSingle();
                }
                if ((record.Bonuses & HitBonuses.Counter) != 0) record.Counter = packet.ReadSingle();
            }
            if (record.Has(HitSections.Curve))
            {
                record.CurveInput = packet.ReadSingle();
                record.CurveAnchor = packet.ReadSingle();
                record.CurveExponent = packet.ReadSingle();
                record.CurveMinimum = packet.ReadSingle();
                record.CurveMaximum = packet.ReadSingle();
            }
            if (record.Has(HitSections.Source))
                record.Source = (IncomingParryStaggerSource)packet.ReadByte();
            if (record.Has(HitSections.Parry))
                record.ParryFlags = (HitParryFlags)packet.ReadByte();
            // A failed reach read, such as an unknown kind, rejects the whole record.
            if (record.Has(HitSections.Reach) && !ReadReachSection(packet, record)) return false;
            if (record.Has(HitSections.Sent))
            {
                record.SendTime = packet.ReadDouble();
                record.SenderPing = packet.ReadSingle();
            }
            // Trailing unread bytes reject the record. Only a fully consumed packet goes on to
            // normalization.
            return packet.GetPos() == packet.Size() && NormalizeHitMetadata(record);
        }
   }
}
