/*
 * Decides on the receiving side whether an incoming damage RPC should be dropped because the hit's
 * recorded attack shape could not have touched the victim's body. On the sending side,
 * TryAddReachSection copies the hitting character's captured reach context into an outgoing hit
 * metadata record. On the receiving side, ReachGate intercepts damage RPCs for the local player or
 * an owned fallen-warrior character, and CheckReach finds the hit's metadata and picks a victim
 * capsule and a pose for the hitting character. TestReach then runs the geometric test chosen by
 * ReachKind against a ReachBody, a capsule stored as axis segment A to B plus Radius. Passing hits
 * store a contact point and direction on the record; misses are counted, logged, removed from the
 * inbox and dropped. Static scratch buffers (ReachScratchHit, ReachFanRays, ReachCastDistances,
 * ReachCastPoints) are reused by every call.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using ConditionalConfigSync;
using HarmonyLib;
using System;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace ZendeTra
{
    public sealed partial class ZendeTraPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Attaches the Reach section to the outgoing record for a hit on a remotely owned victim
        /// whose ZDO asks for this rule kind. Only the newest context belonging to the same hitting
        /// character is considered, and it must be filled and exactly one damage level shallower
        /// than ReachDamageDepth. A record is rented only when outgoing is null, and it is handed
        /// back if normalization rejects it, so the caller never receives a record rented here that
        /// holds nothing.
        /// </summary>
        private static void TryAddReachSection(Character victim, HitData hit, ref HitMetadataRecord outgoing)
        {
            // Any missing capture state, an overflowed context stack, or a victim outside player
            // combat rules means no reach section is written.
            if (ReachContextCount == 0 || ReachContextOverflowActive > 0 || !ReachCaptureReady || !UsesPlayerCombatRules(victim))
                return;
            var victimView = CharacterNViewRef(victim);
            // Only victims owned by another peer get a section; a missing, invalid or locally
            // owned view returns early.
            if (victimView == null || !victimView.IsValid() || victimView.IsOwner())
                return;
            var attacker = GetAttacker(hit);
            if (attacker == null || ReferenceEquals(attacker, victim))
                return;
            // Rule bit 2 marks a hitting character that uses player combat rules and bit 1 any
            // other. The victim's ZDO int is a mask of wanted bits, so a value of 3 checks both
            // kinds and 1 checks only the second.
            int ownRule = UsesPlayerCombatRules(attacker) ? 2 : 1;
            if ((victimView.GetZDO().GetInt(ReachCheckZdoKey, 0) & ownRule) == 0)
                return;
            // Newest-first scan; the first context with the same hitting character ends the method
            // whether or not it qualifies, so older contexts are never used as a fallback.
            for (int index = ReachContextCount - 1; index >= 0; index--)
            {
                ref var context = ref ReachContexts[index];
                if (!ReferenceEquals(context.Attacker, attacker))
                    continue;
                // Example: a context captured at depth 0 matches only while ReachDamageDepth is 1;
                // at depth 2 the hit gets no reach section.
                if (!context.Filled || context.DamageDepth + 1 != ReachDamageDepth)
                    return;
                // Needed later to decide whether a rejected record must go back to the pool.
                bool createdRecord = outgoing == null;
                var record = outgoing ?? (outgoing = RentHitMetadata());
                record.Sections |= HitSections.Reach;
                record.ReachKind = context.Kind;
                record.ReachFlags = context.Flags;
                record.ReachPosePosition = context.PosePosition;
                record.ReachPoseRotation = context.PoseRotation;
                record.ReachOrigin = context.Origin;
                record.ReachDirection = context.Direction;
                record.ReachBoxOffset = context.BoxOffset;
                record.ReachBoxRotation = context.BoxRotation;
                record.ReachHalfSize = context.HalfSize;
                record.ReachAngle = context.Angle;
                record.ReachRange = context.Range;
                record.ReachWidth = context.Width;
                record.ReachExtraWidth = context.ExtraWidth;
                record.ReachHeight1 = context.Height1;
                record.ReachHeight2 = context.Height2;
                record.ReachRadius = context.Radius;
                record.ReachGravity = context.Gravity;
                record.ReachBackLength = context.BackLength;
                // A fan (kind 1) against a victim in close range becomes kind 7. The flags keep
                // bits 1 and 2 and gain bit 4, which TestReach reads as origin relative to the
                // sent pose. For vertical fans (bit 1) the angle is cleared.
                if (context.Kind == 1 &&
                    IsReachCloseRangeVictim(index, victim))
                {
                    record.ReachKind = 7;
                    record.ReachFlags = (byte)(4 | (context.Flags & 3));
                    record.ReachBodyCentre = context.CloseRangeCentre;
                    if ((context.Flags & 1) != 0)
                        record.ReachAngle = 0f;
                }
                // On success the context is marked as sent. On failure the mask keeps every
                // section except Reach and the reach fields are cleared, so a caller-supplied
                // record keeps its other sections.
                if (NormalizeReachSection(record))
                {
                    context.Sent = true;
                    return;
                }
                record.Sections &= HitSections.Effect | HitSections.PvpStagger | HitSections.Bonus | HitSections.Curve | HitSections.Source | HitSections.Parry | HitSections.Sent;
                record.ClearReach(false);
                if (createdRecord)
                {
                    ReturnHitMetadata(record);
                    outgoing = null;
                }
                return;
            }
        }

        // Drop a hit that enters while this player is dodging or parrying and cannot hit them.
        private static bool ReachGate(ZNetView view, ZRoutedRpc.RoutedRPCData rpcData)
        {
            // Returning true lets the RPC proceed and false drops it; anything other than a damage
            // RPC passes through.
            if (rpcData == null || rpcData.m_methodHash != RpcDamageHash)
                return true;
            // The victim is either the local player's own view or, when fallen combat is enabled
            // and this peer owns the view, a fallen-warrior character, which then stands in as
            // local.
            Character local = Player.m_localPlayer;
            var self = local != null && ReferenceEquals(view, CharacterNViewRef(local));
            if (!self)
            {
                if (!FallenCombatEnabled || !view.IsOwner())
                    return true;
                local = ((Component)view).GetComponent<Character>();
                if (!IsGcoFallenWarrior(local))
                    return true;
            }
            // Hits that this peer sent to itself are never checked.
            long sender = rpcData.m_senderPeerID;
            if (sender == ZNet.GetUID())
                return true;
            // Same 1 and 2 rule bits as the ZDO mask; zero means no check is active.
            int inForce = GetReachCheckInForceBits();
            if (inForce == 0)
                return true;
            var package = rpcData.m_parameters;
            // CheckReach reads the parameters, so the read position is saved and restored in
            // finally on every path, including exceptions, leaving the package intact for the real
            // damage handler.
            int startPos = package.GetPos();
            try
            {
                return CheckReach(local, sender, package, inForce);
            }
            catch (Exception exception)
            {
                // Errors let the hit through; the warning is written only while
                // ReachGateFailureReported is still unset.
                if (!ReachGateFailureReported)
                {
                    ReachGateFailureReported = true;
                    Log.LogWarning($"GCO: Localize dodge and parry calculation could not check a hit and let it through: {exception.Message}");
                }
                return true;
            }
            finally
            {
                package.SetPos(startPos);
            }
        }

        /// <summary>
        /// Each early return lets the hit through when metadata, the Reach section, the hitting
        /// character, an active rule bit, the fairness check or a usable victim body is missing.
        /// Only a definite geometric miss returns false.
        /// </summary>
        private static bool CheckReach(Character local, long sender, ZPackage package, int inForce)
        {
            var messageReader = package;
            // Fills the shared scratch HitData, which is overwritten on every call.
            ReachScratchHit.Deserialize(ref messageReader);
            if (!TryFindHitMetadata(local, sender, ReachScratchHit.m_attacker, ReachScratchHit.m_point,
                    out var inbox, out int matchIndex))
                return true;
            var record = inbox.Entries[matchIndex].Record;
            if (!record.Has(HitSections.Reach))
                return true;
            var attacker = ReachScratchHit.GetAttacker();
            if (attacker == null)
                return true;
            int ruleBit = UsesPlayerCombatRules(attacker) ? 2 : 1;
            if ((inForce & ruleBit) == 0)
                return true;
            if (!IsReachHitFair(record, attacker, ruleBit))
                return true;
            using (new FallenLagDiaryScope(local))
            {
                // TooLate lets the hit through. Rewound tests the victim body sampled at the hit's
                // send time; otherwise the live capsule collider is used. A dead victim or a
                // disabled collider passes.
                var judgment = DecideLagJudgment(record, sender, ReachScratchHit);
                if (judgment == LagJudgment.TooLate)
                    return true;
                bool rewound = judgment == LagJudgment.Rewound;
                ReachBody body;
                Vector3 victimCentre;
                if (rewound)
                {
                    var judged = record.JudgedSample;
                    if (!judged.ColliderOn || local.IsDead())
                        return true;
                    body = new ReachBody { A = judged.BodyA, B = judged.BodyB, Radius = judged.BodyRadius };
                    victimCentre = judged.Root;
                }
                else
                {
                    var capsule = local.GetCollider();
                    if (capsule == null || !((Collider)capsule).enabled || local.IsDead())
                        return true;
                    var t = ((Component)capsule).transform;
                    body = MakeReachBody(t.TransformPoint(capsule.center), t.rotation, t.lossyScale,
                        capsule.direction, capsule.radius, capsule.height);
                    victimCentre = t.position;
                }
                var posePosition = record.ReachPosePosition;
                var poseRotation = record.ReachPoseRotation;
                // sentPose only affects the log text. For pose-relative records that are not
                // rewound, the hitting character's current transform replaces the sent pose when
                // it lies within 3 m (sqrMagnitude 9). For example, a 2 m drift gives 4 ≤ 9 and
                // uses the current pose, while 4 m gives 16 and keeps the sent pose, counted in
                // ReachSentPoseUsed.
                bool sentPose = rewound;
                if (!rewound && (record.ReachFlags & 4) != 0)
                {
                    var attackerT = attacker.transform;
                    var currentPosition = attackerT.position;
                    if ((currentPosition - posePosition).sqrMagnitude <= 9f)
                    {
                        posePosition = currentPosition;
                        poseRotation = attackerT.rotation;
                    }
                    else
                    {
                        sentPose = true;
                        ReachSentPoseUsed++;
                    }
                }
                ReachChecked++;
                if (TestReach(record, in body, posePosition, poseRotation, victimCentre,
                        out var point, out bool dirSet, out var dir))
                {
                    // With bits 4 and 128 set and no direction from the test, the hit's own
                    // direction is moved into the pose used: the inverse of the sent rotation
                    // takes it into the hitting character's local frame, and poseRotation brings
                    // it back to world.
                    if (!dirSet && (record.ReachFlags & 132) == 132)
                        dirSet = TrySetReachDirection(
                            poseRotation * (Quaternion.Inverse(record.ReachPoseRotation) * ReachScratchHit.m_dir), ref dir);
                    record.ReachScreenSet = true;
                    record.ReachScreenPoint = point;
                    record.ReachScreenDirSet = dirSet;
                    record.ReachScreenDir = dir;
                    return true;
                }
                // A miss is counted, logged at most at the debug rate limit, removed from the
                // inbox, and the RPC is dropped.
                ReachDropped++;
                if (ShouldLogDebug("HitRays", "reach-dropped", 0.25f))
                    WriteDebugEvent("HitRays",
                        $"Localize dodge and parry calculation dropped a {(ruleBit == 2 ? "PvP" : "PvE")} hit by {SafeName(attacker)}: " +
                        $"{ReachMissDistance(record, in body, posePosition, poseRotation).ToString("0.00", CultureInfo.InvariantCulture)} m beyond reach (attacker at its " +
                        $"{(sentPose ? "sent" : "screen")} position{(rewound ? ", you at the hit's send time" : "")}).");
                RemoveHitMetadataAt(inbox, matchIndex, true);
                return false;
            }
        }

        /// <summary>
        /// Turns CapsuleCollider settings into a world capsule. Direction 0, 1 and 2 select the
        /// local X, Y and Z axis. The radius is scaled by the larger of the two cross-axis scales
        /// and the height by the axial scale. Example: radius 0.5, height 2, unit scale and
        /// direction 1 give halfSegment 0.5, with A and B 0.5 m below and above the centre along
        /// the rotated up axis.
        /// </summary>
        private static ReachBody MakeReachBody(Vector3 worldCentre, Quaternion rotation, Vector3 lossyScale,
            int direction, float radius, float height)
        {
            float x = Mathf.Abs(lossyScale.x), y = Mathf.Abs(lossyScale.y), z = Mathf.Abs(lossyScale.z);
            float axialScale = direction == 0 ? x : direction == 2 ? z : y;
            float radialScale = direction == 0 ? Mathf.Max(y, z) : direction == 2 ? Mathf.Max(x, y) : Mathf.Max(x, z);
            float worldRadius = radius * radialScale;
            // CapsuleCollider.height includes both hemispheres.
            float halfSegment = Mathf.Max(0f, height * axialScale * 0.5f - worldRadius);
            var axis = rotation * (direction == 0 ? Vector3.right : direction == 2 ? Vector3.forward : Vector3.up);
            return new ReachBody { A = worldCentre - axis * halfSegment, B = worldCentre + axis * halfSegment, Radius = worldRadius };
        }

        /// <summary>
        /// Clamps the projection parameter to [0,1]. A degenerate segment returns a to avoid a
        /// divide by zero. Example: a=(0,0,0), b=(2,0,0), point (3,1,0) gives 6/4=1.5, which clamps
        /// to 1 and returns b.
        /// </summary>
        private static Vector3 ClosestOnReachSegment(Vector3 point, Vector3 a, Vector3 b)
        {
            var segment = b - a;
            float lengthSquared = Vector3.Dot(segment, segment);
            if (lengthSquared <= 1e-12f)
                return a;
            return a + segment * Mathf.Clamp01(Vector3.Dot(point - a, segment) / lengthSquared);
        }

        /// <summary>
        /// Measures to the capsule axis, not its surface, so callers add body.Radius to every
        /// threshold.
        /// </summary>
        private static float ReachBodyGap(Vector3 point, in ReachBody body)
        {
            return (point - ClosestOnReachSegment(point, body.A, body.B)).magnitude;
        }

        /// <summary>
        /// Returns the point itself when it lies inside the capsule, so the division only happens
        /// for a distance greater than the radius.
        /// </summary>
        private static Vector3 ReachBodyClosestPoint(Vector3 point, in ReachBody body)
        {
            var centre = ClosestOnReachSegment(point, body.A, body.B);
            var away = point - centre;
            float distance = away.magnitude;
            return distance <= body.Radius ? point : centre + away * (body.Radius / distance);
        }

        /// <summary>
        /// Clamps to the capsule's world axis-aligned bounds, a box that is looser than the
        /// capsule's curved surface.
        /// </summary>
        private static Vector3 ReachBodyBoundsClosestPoint(Vector3 point, in ReachBody body)
        {
            float r = body.Radius;
            return new Vector3(
                Mathf.Clamp(point.x, Mathf.Min(body.A.x, body.B.x) - r, Mathf.Max(body.A.x, body.B.x) + r),
                Mathf.Clamp(point.y, Mathf.Min(body.A.y, body.B.y) - r, Mathf.Max(body.A.y, body.B.y) + r),
                Mathf.Clamp(point.z, Mathf.Min(body.A.z, body.B.z) - r, Mathf.Max(body.A.z, body.B.z) + r));
        }

        // Closest points between two segments. s receives the parameter on segment one.
        private static float ReachSegmentGapSquared(Vector3 p1, Vector3 q1, Vector3 p2, Vector3 q2, out float s)
        {
            // Clamped closest points between segments: s lies on the first and t on the second,
            // and a segment with squared length at most 1e-12 is treated as a point. Example:
            // (0,0,0)-(1,0,0) against (0.5,1,0)-(0.5,2,0) gives s=0.5 and t=-1; t clamps to 0, s
            // is recomputed as 0.5, and the result is 1.
            const float epsilon = 1e-06f;
            var d1 = q1 - p1;
            var d2 = q2 - p2;
            var r = p1 - p2;
            float a = Vector3.Dot(d1, d1), e = Vector3.Dot(d2, d2), f = Vector3.Dot(d2, r);
            float t;
            if (a <= 1e-12f && e <= 1e-12f)
            {
                s = 0f;
                return Vector3.Dot(r, r);
            }
            if (a <= 1e-12f)
            {
                s = 0f;
                t = Mathf.Clamp01(f / e);
            }
            else
            {
                float c = Vector3.Dot(d1, r);
                if (e <= 1e-12f)
                {
                    t = 0f;
                    s = Mathf.Clamp01(-c / a);
                }
                else
                {
                    float b = Vector3.Dot(d1, d2);
                    float denominator = a * e - b * b;
                    // Nearly parallel segments make the denominator vanish, so s starts at 0 and
                    // is corrected once t has been clamped.
                    s = denominator > epsilon * a * e ? Mathf.Clamp01((b * f - c * e) / denominator) : 0f;
                    t = (b * s + f) / e;
                    if (t < 0f)
                    {
                        t = 0f;
                        s = Mathf.Clamp01(-c / a);
                    }
                    else if (t > 1f)
                    {
                        t = 1f;
                        s = Mathf.Clamp01((b - c) / a);
                    }
                }
            }
            var gap = p1 + d1 * s - (p2 + d2 * t);
            return Vector3.Dot(gap, gap);
        }

        /// <summary>
        /// Sweeps a sphere of castRadius along the ray and reports the first distance at which it
        /// touches the capsule. A start inside the combined radius is a miss for a zero-radius ray
        /// and a startOverlap hit at distance 0 for a sphere. Because the gap along a line is
        /// convex, there is exactly one crossing between the start and the closest approach, which
        /// bisection finds.
        /// </summary>
        private static bool ReachFirstContact(Vector3 start, Vector3 dir, float length, float castRadius,
            in ReachBody body, out float distance, out Vector3 point, out bool startOverlap)
        {
            distance = 0f;
            point = start;
            startOverlap = false;
            float combined = castRadius + body.Radius;
            if (ReachSegmentGapSquared(start, start + dir * length, body.A, body.B, out float bestRayParam) > combined * combined)
                return false;
            if (ReachBodyGap(start, in body) <= combined)
            {
                if (castRadius <= 0f)
                    return false;
                startOverlap = true;
                return true;
            }
            float low = 0f;
            // The search ends at the parameter of closest approach, where the gap is already
            // within the combined radius; 32 halvings narrow the distance to about length/4e9.
            float high = bestRayParam * length;
            for (int step = 0; step < 32; step++)
            {
                float mid = (low + high) * 0.5f;
                if (ReachBodyGap(start + dir * mid, in body) <= combined)
                    high = mid;
                else
                    low = mid;
            }
            distance = high;
            var centre = start + dir * high;
            if (castRadius <= 0f)
            {
                point = centre;
                return true;
            }
            // For a sphere cast, the contact is the capsule surface point facing the sphere
            // centre, falling back to the centre when it sits on the axis.
            var onSegment = ClosestOnReachSegment(centre, body.A, body.B);
            var away = centre - onSegment;
            float awayLength = away.magnitude;
            point = awayLength <= 1e-06f ? centre : onSegment + away * (body.Radius / awayLength);
            return true;
        }

        /// <summary>
        /// Dispatch by ReachKind: 1 fan, 7 close range, 2 stacked spheres, 3 ballistic path, 6 and
        /// 4 a ReachRadius sphere at the origin, 5 an oriented box; any other kind reports a miss.
        /// Flag 4 means ReachOrigin is local to the pose, otherwise it is already in world space.
        /// </summary>
        private static bool TestReach(HitMetadataRecord record, in ReachBody body, Vector3 posePosition, Quaternion poseRotation,
            Vector3 colliderPosition, out Vector3 point, out bool dirSet, out Vector3 dir)
        {
            point = dir = Vector3.zero;
            dirSet = false;
            bool sentPose = (record.ReachFlags & 4) != 0;
            var origin = sentPose ? posePosition + poseRotation * record.ReachOrigin : record.ReachOrigin;
            switch (record.ReachKind)
            {
                case 1:
                    if (!TestReachFan(record, in body, origin, poseRotation, out point))
                        return false;
                    dirSet = TrySetReachDirection(point - origin, ref dir);
                    return true;
                case 7:
                    if (!TestReachCloseRange(record, in body, origin, posePosition, poseRotation, out point))
                        return false;
                    dirSet = TrySetReachDirection(point - origin, ref dir);
                    return true;
                case 2:
                    if (!TestReachAreaSpheres(record, in body, origin))
                        return false;
                    point = ReachBodyClosestPoint(origin, in body);
                    // Uses the flat direction from the origin, unless it opposes the direction
                    // from the pose position, in which case the unflattened pose direction is
                    // taken.
                    var toPoint = point - origin;
                    toPoint.y = 0f;
                    var toPointFromPose = point - posePosition;
                    if (Vector3.Dot(toPointFromPose, toPoint) < 0f)
                        toPoint = toPointFromPose;
                    dirSet = TrySetReachDirection(toPoint, ref dir);
                    return true;
                case 3:
                    return TestReachProjectilePath(record, in body, out point);
                case 6:
                    if (ReachBodyGap(origin, in body) > record.ReachRadius + body.Radius)
                        return false;
                    // The contact is clamped to the capsule bounds, and a flat direction is set
                    // only when that point is more than 0.1 m from the origin.
                    point = ReachBodyBoundsClosestPoint(origin, in body);
                    if (Vector3.Distance(point, origin) > 0.1f)
                    {
                        var rounded = point - origin;
                        rounded.y = 0f;
                        dirSet = TrySetReachDirection(rounded, ref dir);
                    }
                    return true;
                case 4:
                    if (ReachBodyGap(origin, in body) > record.ReachRadius + body.Radius)
                        return false;
                    return SetReachAreaObjectHit(record, origin, colliderPosition, out point, out dirSet, out dir);
                case 5:
                    // The box rotation follows the pose when flag 4 is set, but ReachBoxOffset is
                    // added in world space without rotation.
                    var boxRotation = sentPose ? poseRotation * record.ReachBoxRotation : record.ReachBoxRotation;
                    if (ReachSegmentBoxGap(body.A, body.B, origin + record.ReachBoxOffset, boxRotation, record.ReachHalfSize) > body.Radius)
                        return false;
                    return SetReachAreaObjectHit(record, origin, colliderPosition, out point, out dirSet, out dir);
            }
            return false;
        }

        /// <summary>
        /// Uses the victim's transform position as the contact; flag 128 suppresses the direction.
        /// </summary>
        private static bool SetReachAreaObjectHit(HitMetadataRecord record, Vector3 areaPosition, Vector3 colliderPosition,
            out Vector3 point, out bool dirSet, out Vector3 dir)
        {
            point = colliderPosition;
            dir = Vector3.zero;
            dirSet = (record.ReachFlags & 128) == 0 &&
                     TrySetReachDirection(colliderPosition - areaPosition, ref dir);
            return true;
        }

        /// <summary>
        /// A vector with length at most 1e-5 leaves dir untouched and returns false.
        /// </summary>
        private static bool TrySetReachDirection(Vector3 value, ref Vector3 dir)
        {
            float length = value.magnitude;
            if (length <= 1e-05f)
                return false;
            dir = value / length;
            return true;
        }

        /// <summary>
        /// Casts rays every 4 degrees from -half to +half of ReachAngle. For example, 30 degrees
        /// gives -15, -11 … 13, eight rays, and 0 degrees gives one. Only the first
        /// ReachFanRays.Length rays are cast; after that, a slot's earlier result is counted again.
        /// Flag 32 picks the first ray with a hit, flag 16 the mean of all contacts, and otherwise
        /// the contact with the smallest distance. count is positive whenever hit is set, since
        /// each hitting result carries at least one contact.
        /// </summary>
        private static bool TestReachFan(HitMetadataRecord record, in ReachBody body, Vector3 origin,
            Quaternion poseRotation, out Vector3 point)
        {
            point = Vector3.zero;
            byte flags = record.ReachFlags;
            var attackDirWorld = poseRotation * record.ReachDirection;
            bool frontOnly = (flags & 2) != 0;
            // Collecting all contacts needs both bit 16 and bit 64 (80).
            bool allContacts = (flags & 80) == 80;
            int castCount = GetReachFanCastCount(record);
            float halfAngle = record.ReachAngle * 0.5f;
            int heldSlot = 0;
            bool hit = false;
            Vector3 first = Vector3.zero;
            Vector3 nearest = Vector3.zero;
            Vector3 sum = Vector3.zero;
            float firstDistance = 999999f;
            int count = 0;
            for (float angle = -halfAngle; angle <= halfAngle; angle += 4f, heldSlot++)
            {
                int slot = heldSlot % ReachFanRays.Length;
                if (heldSlot < ReachFanRays.Length)
                    ReachFanRays[slot] = CastReachFanRay(record, in body, origin,
                        GetReachFanRayDirection(record, poseRotation, angle), attackDirWorld,
                        castCount, frontOnly, allContacts);
                ref var rayResult = ref ReachFanRays[slot];
                if (!rayResult.Hit)
                    continue;
                if (!hit)
                    first = rayResult.First;
                hit = true;
                if (rayResult.FirstDistance < firstDistance)
                {
                    firstDistance = rayResult.FirstDistance;
                    nearest = rayResult.First;
                }
                sum += rayResult.Sum;
                count += rayResult.Count;
            }
            if (!hit)
                return false;
            point = (flags & 32) != 0 ? first
                : (flags & 16) != 0 ? sum / count
                : nearest;
            return true;
        }

        /// <summary>
        /// Runs up to three sphere casts along one ray and insertion-sorts the contacts by distance
        /// into the shared arrays. A start-overlap contact is replaced by the capsule point nearest
        /// the origin at distance 0, so it sorts first. Front-only drops contacts that are not
        /// ahead of the origin along the attack direction, and without allContacts only the nearest
        /// surviving contact is kept.
        /// </summary>
        private static ReachRayContact CastReachFanRay(HitMetadataRecord record, in ReachBody body, Vector3 origin,
            Vector3 rayDir, Vector3 attackDir, int casts, bool frontOnly, bool allContacts)
        {
            int contactCount = 0;
            for (int cast = 0; cast < casts; cast++)
            {
                GetReachFanCast(record, origin, cast, out var start, out float length, out float radius);
                if (!ReachFirstContact(start, rayDir, length, radius, in body,
                        out float distance, out var queryPoint, out bool startOverlap))
                    continue;
                if (startOverlap)
                    queryPoint = ReachBodyClosestPoint(origin, in body);
                int insert = contactCount++;
                while (insert > 0 && ReachCastDistances[insert - 1] > distance)
                {
                    ReachCastDistances[insert] = ReachCastDistances[insert - 1];
                    ReachCastPoints[insert] = ReachCastPoints[insert - 1];
                    insert--;
                }
                ReachCastDistances[insert] = distance;
                ReachCastPoints[insert] = queryPoint;
            }
            var result = default(ReachRayContact);
            for (int contact = 0; contact < contactCount; contact++)
            {
                var value = ReachCastPoints[contact];
                if (frontOnly && Vector3.Dot(value - origin, attackDir) <= 0f)
                    continue;
                if (!result.Hit)
                {
                    result.Hit = true;
                    result.First = value;
                    result.FirstDistance = ReachCastDistances[contact];
                }
                result.Sum += value;
                result.Count++;
                if (!allContacts)
                    break;
            }
            return result;
        }

        /// <summary>
        /// Example: width 0.3, extra 0.2, Height1 0.5 and Height2 1.0 give 3 casts; with Height2
        /// equal to 0.5 they give 2; width 0 always gives 1.
        /// </summary>
        private static int GetReachFanCastCount(HitMetadataRecord record)
        {
            if (record.ReachWidth <= 0f ||
                record.ReachExtraWidth <= 0f && record.ReachHeight1 == 0f)
                return 1;
            return record.ReachHeight2 != record.ReachHeight1 ? 3 : 2;
        }

        /// <summary>
        /// Cast 0 starts at the origin with radius width, and its length is shortened by that
        /// radius, so range 2 with width 0.3 sweeps 1.7. Casts 1 and 2 start raised by Height1 and
        /// Height2 with radius width plus extra.
        /// </summary>
        private static void GetReachFanCast(HitMetadataRecord record, Vector3 origin, int cast,
            out Vector3 start, out float length, out float radius)
        {
            float width = record.ReachWidth;
            if (cast == 0)
            {
                start = origin;
                radius = width;
                length = width > 0f ? Mathf.Max(0f, record.ReachRange - width) : record.ReachRange;
                return;
            }
            radius = width + record.ReachExtraWidth;
            start = origin + Vector3.up * (cast == 1 ? record.ReachHeight1 : record.ReachHeight2);
            length = Mathf.Max(0f, record.ReachRange - radius);
        }

        /// <summary>
        /// The victim counts as contained when the segment from the pose-relative body centre to
        /// any cast start comes within max(thickness, CloseRangeMinimumRadius) plus the body radius
        /// of the capsule axis. The victim must then also pass the in-front test before a hit point
        /// is chosen.
        /// </summary>
        private static bool TestReachCloseRange(HitMetadataRecord record, in ReachBody body, Vector3 origin,
            Vector3 posePosition, Quaternion poseRotation, out Vector3 point)
        {
            point = Vector3.zero;
            var center = posePosition + poseRotation * record.ReachBodyCentre;
            int castCount = GetReachFanCastCount(record);
            bool contained = false;
            for (int cast = 0; cast < castCount && !contained; cast++)
            {
                GetReachFanCast(record, origin, cast, out var start, out _, out float thickness);
                float radius = Mathf.Max(thickness, CloseRangeMinimumRadius) + body.Radius;
                contained = ReachSegmentGapSquared(center, start, body.A, body.B, out _) <= radius * radius;
            }
            if (!contained)
                return false;
            var sentAttackDir = poseRotation * record.ReachDirection;
            var targetCenter = (body.A + body.B) * 0.5f;
            var flatDir = GetCloseRangeFlatDirection(sentAttackDir,
                poseRotation * Vector3.forward);
            float widestThickness = castCount > 1 ? record.ReachWidth + record.ReachExtraWidth : record.ReachWidth;
            if (!IsCloseRangeTargetInFront(center, targetCenter, flatDir,
                    (record.ReachFlags & 2) != 0, record.ReachAngle * 0.5f, widestThickness,
                    body.Radius))
                return false;
            point = GetCloseRangeHitPoint(origin, ReachBodyClosestPoint(origin, in body), targetCenter,
                Mathf.Min(body.A.y, body.B.y) - body.Radius,
                Mathf.Max(body.A.y, body.B.y) + body.Radius,
                flatDir);
            return true;
        }

        private static Vector3 GetReachFanRayDirection(HitMetadataRecord record,
            Quaternion poseRotation, float angle)
        {
            byte flags = record.ReachFlags;
            // Flag 1 pitches the ray around local X (a vertical fan), otherwise it yaws around Y,
            // with flag 8 selecting the sign; the result is turned into world space by the pose
            // rotation.
            Quaternion localRot = (flags & 1) != 0 ? Quaternion.Euler(angle, 0f, 0f)
                : Quaternion.Euler(0f, (flags & 8) != 0 ? angle : -angle, 0f);
            return poseRotation * (localRot * record.ReachDirection);
        }

        /// <summary>
        /// Tests one sphere of radius width at the origin and, under the same rule as the cast
        /// count, up to two raised spheres of width plus extra.
        /// </summary>
        private static bool TestReachAreaSpheres(HitMetadataRecord record, in ReachBody body, Vector3 origin)
        {
            if (ReachBodyGap(origin, in body) <= record.ReachWidth + body.Radius)
                return true;
            if (record.ReachExtraWidth <= 0f && record.ReachHeight1 == 0f)
                return false;
            float upperRadius = record.ReachWidth + record.ReachExtraWidth + body.Radius;
            if (ReachBodyGap(origin + Vector3.up * record.ReachHeight1, in body) <= upperRadius)
                return true;
            return record.ReachHeight2 != record.ReachHeight1 &&
                   ReachBodyGap(origin + Vector3.up * record.ReachHeight2, in body) <= upperRadius;
        }

        /// <summary>
        /// Samples the ballistic path at 8 segments: four from -BackLength/speed back to 0, and
        /// four forward to the time of 3 m of straight travel. Example: speed 30 and BackLength 1.5
        /// give times -0.0375, -0.025, -0.0125, 0, 0.025, 0.05, 0.075 and 0.1. Each segment is
        /// swept with a ReachRadius sphere in world space, with no pose applied.
        /// </summary>
        private static bool TestReachProjectilePath(HitMetadataRecord record, in ReachBody body, out Vector3 point)
        {
            point = Vector3.zero;
            var throwDir = record.ReachDirection;
            float throwLength = throwDir.magnitude;
            float centralTime = 3f / throwLength;
            float escape = record.ReachBackLength / throwLength;
            var previous = GetReachPathPoint(record, -escape);
            for (int step = 1; step <= 8; step++)
            {
                float time = step <= 4 ? -escape + escape * step / 4f : centralTime * (step - 4) / 4f;
                var current = GetReachPathPoint(record, time);
                var dir = current - previous;
                float segmentLength = dir.magnitude;
                if (segmentLength > 1e-06f &&
                    ReachFirstContact(previous, dir / segmentLength, segmentLength, record.ReachRadius, in body,
                        out _, out var q, out bool contactOverlap))
                {
                    // An overlap at a segment start uses that start as the contact.
                    point = contactOverlap ? previous : q;
                    return true;
                }
                previous = current;
            }
            return false;
        }

        /// <summary>
        /// ReachDirection acts as velocity and positive ReachGravity pulls downward: p(t) = origin
        /// + v·t − ½·g·t² on Y.
        /// </summary>
        private static Vector3 GetReachPathPoint(HitMetadataRecord record, float time)
        {
            return record.ReachOrigin + record.ReachDirection * time +
                new Vector3(0f, -0.5f * record.ReachGravity * time * time, 0f);
        }

        // Distance between a closed segment and an oriented box.
        private static float ReachSegmentBoxGap(Vector3 a, Vector3 b, Vector3 centre, Quaternion rotation, Vector3 halfSize)
        {
            // Works in the box's local frame and runs a golden-section search over the segment
            // parameter. Distance to a box is convex, so it is unimodal. 48 steps shrink the
            // interval by 0.618^48, about 1e-10, and the endpoints are checked at the end as well.
            var inverse = Quaternion.Inverse(rotation);
            var localA = inverse * (a - centre);
            var localB = inverse * (b - centre);
            float low = 0f;
            float high = 1f;
            const float invPhi = 0.61803398875f;
            float midLow = high - invPhi * (high - low);
            float midHigh = low + invPhi * (high - low);
            float gapLow = ReachPointBoxGap(localA + (localB - localA) * midLow, halfSize);
            float gapHigh = ReachPointBoxGap(localA + (localB - localA) * midHigh, halfSize);
            for (int step = 0; step < 48; step++)
            {
                if (gapLow <= gapHigh)
                {
                    high = midHigh;
                    midHigh = midLow;
                    gapHigh = gapLow;
                    midLow = high - invPhi * (high - low);
                    gapLow = ReachPointBoxGap(localA + (localB - localA) * midLow, halfSize);
                }
                else
                {
                    low = midLow;
                    midLow = midHigh;
                    gapLow = gapHigh;
                    midHigh = low + invPhi * (high - low);
                    gapHigh = ReachPointBoxGap(localA + (localB - localA) * midHigh, halfSize);
                }
            }
            return Mathf.Min(Mathf.Min(gapLow, gapHigh),
                Mathf.Min(ReachPointBoxGap(localA, halfSize), ReachPointBoxGap(localB, halfSize)));
        }

        /// <summary>
        /// Distance from a point to an origin-centred axis-aligned box; it is zero inside or on the
        /// box.
        /// </summary>
        private static float ReachPointBoxGap(Vector3 point, Vector3 halfSize)
        {
            float gx = Mathf.Max(0f, Mathf.Abs(point.x) - halfSize.x);
            float gy = Mathf.Max(0f, Mathf.Abs(point.y) - halfSize.y);
            float gz = Mathf.Max(0f, Mathf.Abs(point.z) - halfSize.z);
            return Mathf.Sqrt(gx * gx + gy * gy + gz * gz);
        }
    }
}
