/*
 * Adds melee hits on characters standing too close for the weapon's own hit rays to reach, scales
 * the root-motion velocity of dodge rolls and attack lunges, keeps forward momentum on slippery
 * ground, and controls melee hit-stop and hyper-armor values. Close-range hits run in three steps:
 * AddCloseRangeTargets overlaps capsules around the attacker, ConsiderCloseRangeCollider filters
 * each collider into shared parallel candidate arrays, then SortCloseRangeCandidates orders them
 * by distance before AddCloseRangeHitPoint appends hits to the list. Hit-stop state lives in
 * MeleeHitStopContexts, keyed by character, and the FreezeFrame prefix reads it. The hyper-armor
 * getters pick jump, roll or running settings before the per-role settings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ZendeTra
{
    public sealed partial class ZendeTraPlugin : BaseUnityPlugin
    {
        private static void AddCloseRangeTargets(List<Attack.HitPoint> list, Attack attack, Character player, ItemDrop.ItemData weapon, Transform originJoint, Vector3 attackDir)
        {
            // The character layer mask is read lazily from a reflected static field and cached. It
            // is read again on later calls only while the cached value is still zero.
            if (CloseRangeCharacterMask == 0 && CloseRangeCharacterMaskField != null)
                CloseRangeCharacterMask = (int)CloseRangeCharacterMaskField.GetValue(null);

            var body = player.GetCollider();
            // Without a mask or a player collider no overlap query can be built, so no close-range
            // hits are added.
            if (CloseRangeCharacterMask == 0 || body == null) return;

            var t = player.transform;
            Vector3 centre = player.GetCenterPoint();
            // The origin uses the attack's own height and sideways offset from the origin joint,
            // so the capsules start where the weapon rays start.
            Vector3 origin = originJoint.position + Vector3.up * attack.m_attackHeight + t.right * attack.m_attackOffset;
            Vector3 flatDir = GetCloseRangeFlatDirection(attackDir, t.forward);

            float angle = Mathf.Abs(attack.m_attackAngle);
            // A swing of 180° or more counts all round the player. For a horizontal swing of 90°,
            // halfAngle is 45; vertical attacks get a half angle of zero.
            bool frontOnly = angle < 180f;
            float halfAngle = attack.m_attackType == Attack.AttackType.Horizontal ? angle * 0.5f : 0f;
            float outerWidth = Mathf.Max(0f, attack.m_attackRayWidth);
            float innerWidth = outerWidth + Mathf.Max(0f, attack.m_attackRayWidthCharExtra);
            // One cast when the ray width is zero or no character extras are set; otherwise two
            // casts if both character heights match, else three. Example: width 0.3, extra 0.2,
            // heights 0.5 and 1.0 gives 3 casts and castRadius 0.5.
            int radiusCount = outerWidth <= 0f ? 1 : attack.m_attackRayWidthCharExtra > 0f || attack.m_attackHeightChar1 != 0f ? (attack.m_attackHeightChar2 == attack.m_attackHeightChar1 ? 2 : 3) : 1;
            float castRadius = radiusCount > 1 ? innerWidth : outerWidth;

            // Only hits that were in the list before this method ran are checked for duplicates.
            // Hits added here are tracked through the candidate arrays instead.
            int listedBefore = list.Count;

            for (int i = 0; i < radiusCount; ++i)
            {
                // Each capsule runs from the body centre to the origin, or to the origin raised by
                // the first or second character height.
                Vector3 point = i == 0 ? origin : origin + Vector3.up * (i == 1 ? attack.m_attackHeightChar1 : attack.m_attackHeightChar2);
                // The first capsule uses the plain ray width and the raised ones use the wider
                // character width. CloseRangeMinimumRadius is a floor so a zero-width weapon still
                // sweeps some volume.
                float radius = Mathf.Max(i == 0 ? outerWidth : innerWidth, CloseRangeMinimumRadius);
                // Results go into the shared CloseRangeOverlaps buffer, so count is capped by that
                // buffer's length and colliders beyond it are dropped.
                int count = Physics.OverlapCapsuleNonAlloc(centre, point, radius, CloseRangeOverlaps, CloseRangeCharacterMask, QueryTriggerInteraction.Ignore);
                for (int j = 0; j < count; ++j)
                    ConsiderCloseRangeCollider(CloseRangeOverlaps[j], attack, player, weapon, list, listedBefore, centre, flatDir, frontOnly, halfAngle, castRadius);
            }

            if (CloseRangeCandidateCount == 0) return;
            SortCloseRangeCandidates();
            // When the alternate environment ray patch is ready its rule decides whether hits
            // continue past walls; otherwise the attack's own hit-through-walls flag does.
            bool continuePastWalls = AlternateEnvironmentHitRayPatchReady ? ShouldContinueMeleeRay(attack, true) : attack.m_hitThroughWalls;

            for (int i = 0; i < CloseRangeCandidateCount; ++i)
            {
                // Candidates that the weapon rays already hit keep their place in the distance
                // order but get no second hit point.
                if (!CloseRangeCandidateListed[i])
                    AddCloseRangeHitPoint(list, attack, player, CloseRangeCandidates[i], CloseRangeCandidateColliders[i], origin, centre, flatDir, CloseRangeCandidateDistances[i]);
                // Without continuation the loop stops after the nearest candidate, even when that
                // candidate was already listed and nothing was added.
                if (!continuePastWalls) break;
            }
        }

        /// <summary>
        /// Turns one overlap result into at most one candidate per character, applying the same
        /// facing, faction, PvP, tamed-only and dodge rules as a normal hit.
        /// </summary>
        private static void ConsiderCloseRangeCollider(Collider collider, Attack attack, Character player, ItemDrop.ItemData weapon, List<Attack.HitPoint> list, int listed, Vector3 centre, Vector3 flatDir, bool frontOnly, float halfAngle, float castRadius)
        {
            if (collider == null || collider.gameObject == player.gameObject) return;

            // A child collider is mapped to the object that owns it for hits, so several colliders
            // of one character resolve to the same object.
            var go = Projectile.FindHitObject(collider);
            if (go == null || go == player.gameObject) return;

            Character target = go.GetComponent<Character>();
            if (target == null) return;

            // A character found again through another collider is not added twice. If the new
            // collider is its main collider, that one replaces the stored collider.
            for (int i = 0; i < CloseRangeCandidateCount; ++i)
            {
                if (ReferenceEquals(CloseRangeCandidates[i], target))
                {
                    if (ReferenceEquals(collider, target.GetCollider())) CloseRangeCandidateColliders[i] = collider;
                    return;
                }
            }

            var targetCollider = target.GetCollider();
            if (targetCollider == null || !targetCollider.enabled) return;

            var bounds = targetCollider.bounds;
            Vector3 targetCentre = bounds.center;
            // The target's horizontal size is the larger of its bounds' x and z extents, so a wide
            // target near the edge of the arc can still count as in front.
            if (!IsCloseRangeTargetInFront(centre, targetCentre, flatDir, frontOnly, halfAngle, castRadius, Mathf.Max(bounds.extents.x, bounds.extents.z))) return;

            // Aggravatable AI targets count as enemies only when the player is the damage source.
            bool enemy = IsEnemyForCombatHit(player, target) || target.GetBaseAI() != null && target.GetBaseAI().IsAggravatable() && IsPlayerDamageSource(player);
            // Non-player attackers skip non-enemies unless friendly hits are allowed and they are
            // not tamed. Players without PvP skip non-enemies unless the weapon is tamed-only.
            // Tamed-only weapons skip every untamed target.
            if ((!attack.m_hitFriendly || player.IsTamed()) && !player.IsPlayer() && !enemy || (!weapon.m_shared.m_tamedOnly && player.IsPlayer() && !IsPvpEnabledForDamageReceiver(player) && !enemy) || weapon.m_shared.m_tamedOnly && !target.IsTamed()) return;

            // A dodgeable weapon never hits a dodging target here; a dodging Player is told it was
            // hit while dodging and no candidate is stored.
            if (weapon.m_shared.m_dodgeable && IsFallenAwareDodgeHit(target))
            {
                if (target is Player dodgingPlayer) dodgingPlayer.HitWhileDodging();
                return;
            }
            // At most 16 candidates are kept per pass; later targets are ignored.
            if (CloseRangeCandidateCount == 16) return;

            bool alreadyListed = false;
            // Looks only at hits listed before this method ran, matched by game object.
            for (int i = 0; i < listed && !alreadyListed; ++i) alreadyListed = list[i].go == go;

            int index = CloseRangeCandidateCount++;
            CloseRangeCandidates[index] = target;
            CloseRangeCandidateColliders[index] = collider;
            // Distance is from the attacker's centre to the centre of the target's collider
            // bounds, and it is the only sort key.
            CloseRangeCandidateDistances[index] = Vector3.Distance(centre, targetCentre);
            CloseRangeCandidateListed[index] = alreadyListed;
        }

        /// <summary>
        /// Insertion sort by ascending distance that moves all four parallel arrays together. It is
        /// stable, so equal distances keep discovery order. Example: distances 2.0, 0.5, 1.0 become
        /// 0.5, 1.0, 2.0.
        /// </summary>
        private static void SortCloseRangeCandidates()
        {
            for (int i = 1; i < CloseRangeCandidateCount; ++i)
            {
                var candidate = CloseRangeCandidates[i];
                var collider = CloseRangeCandidateColliders[i];
                float distance = CloseRangeCandidateDistances[i];
                bool listed = CloseRangeCandidateListed[i];
                int order = i;
                while (order > 0 && CloseRangeCandidateDistances[order - 1] > distance)
                {
                    CloseRangeCandidates[order] = CloseRangeCandidates[order - 1];
                    CloseRangeCandidateColliders[order] = CloseRangeCandidateColliders[order - 1];
                    CloseRangeCandidateDistances[order] = CloseRangeCandidateDistances[order - 1];
                    CloseRangeCandidateListed[order] = CloseRangeCandidateListed[order - 1];
                    --order;
                }
                CloseRangeCandidates[order] = candidate;
                CloseRangeCandidateColliders[order] = collider;
                CloseRangeCandidateDistances[order] = distance;
                CloseRangeCandidateListed[order] = listed;
            }
        }

        private static void AddCloseRangeHitPoint(List<Attack.HitPoint> list, Attack attack, Character player, Character target, Collider collider, Vector3 origin, Vector3 centre, Vector3 flatDir, float distance)
        {
            // Geometry always comes from the target's main collider, even when the stored collider
            // is a different one found by the overlap.
            var capsule = target.GetCollider();
            var bounds = capsule.bounds;
            Vector3 closest = capsule.ClosestPoint(origin);
            // The first, average and closest points are all set to one computed point, with a
            // count of one and zero closest distance.
            Vector3 point = GetCloseRangeHitPoint(origin, closest, bounds.center, bounds.min.y, bounds.max.y, flatDir);
            list.Add(new Attack.HitPoint
            {
                go = target.gameObject,
                collider = collider,
                firstPoint = point,
                avgPoint = point,
                count = 1,
                closestPoint = point,
                closestDistance = 0f
            });
            // Marks the current melee ray pass as having added a character hit.
            CurrentMeleeRayAddedCharacterHit = true;
            MarkReachCloseRangeHit(attack, target, centre);

            // Logging is rate-limited per key to once every quarter second.
            if (ShouldLogDebug("HitRays", "close-range", 0.25f))
                WriteDebugEvent("HitRays", $"Close range hit ray: {SafeName(player)} hit {SafeName(target)}, {distance.ToString("0.00", CultureInfo.InvariantCulture)} m from the middle of the body, where the weapon's rays cannot.");
        }

        /// <summary>
        /// Harmony prefix that rewrites the velocity by reference before the original root-motion
        /// code uses it. It acts only on player combatants while weapon modifiers are active.
        /// </summary>
        public static void CharacterAddRootMotionPrefix(Character __instance, ref Vector3 vel)
        {
            if (!WeaponModifiersActive || !TryGetPlayerCombatant(__instance, out var player)) return;

            Vector3 before = vel;
            bool changed = false;
            WeaponCategory resolvedCategory = WeaponCategory.Other;
            AttackRole resolvedRole = AttackRole.Primary1;

            if (player.InDodge() && RollDistanceMultiplier != null)
            {
                // Roll scaling is clamped to 0–10 and applies to horizontal axes only. With 1.5,
                // velocity (2, 0.1, 4) becomes (3, 0.1, 6).
                float multiplier = Mathf.Clamp(RollDistanceMultiplier.Value, 0f, 10f);
                if (!Mathf.Approximately(multiplier, 1f))
                {
                    vel = new Vector3(vel.x * multiplier, vel.y, vel.z * multiplier);
                    // Changes below a squared length of 0.000001 count as no change, so float
                    // noise does not trigger logs.
                    changed = (vel - before).sqrMagnitude > 0.000001f;
                }
            }

            // Airborne means off the ground or with physical airborne time recorded, but never
            // while swimming.
            bool airborneLungeNormalized = NormalizeLungeWhileAirborne != null && NormalizeLungeWhileAirborne.Value && !PlayerIsSwimming(player) && (!player.IsOnGround() || GetPlayerPhysicalAirborneTime(player) > 0f);
            bool glideLungeNormalized = DisableLungeMultipliersWhileGliding != null && DisableLungeMultipliersWhileGliding.Value && IsPlayerGlidingForLungeSuppression(player);
            bool nativeIceVanillaCombat = NormalizeLungeOnIce != null && NormalizeLungeOnIce.Value && IsPlayerOnNativeSlipperySurface(player);
            bool vanillaLungeContext = airborneLungeNormalized || glideLungeNormalized || nativeIceVanillaCombat;
            // If no melee lunge multiplier applies, any roll scaling above stays and the method
            // only logs.
            if (TryGetActiveMeleeLungeMultiplier(player, out resolvedCategory, out resolvedRole, out float lungeMultiplier))
            {
                // In any vanilla context the lunge multiplier is forced to 1, which leaves the
                // velocity unchanged in the scaling step.
                if (vanillaLungeContext)
                {
                    // Keep the player's chosen attack state untouched. Airborne, gliding/slow-fall
                    // and ice contexts receive the vanilla 1x attack root motion.
                    lungeMultiplier = 1f;
                }
                else
                {
                    var state = GetCurrentAttackInstance(player);
                    // Multipliers stack by multiplying. A roll attack uses the roll setting in
                    // place of the running one, and the jump setting stacks with either. Example:
                    // base 1.2 × global 1.5 × running 2 = 3.6.
                    lungeMultiplier *= GlobalLungeDistanceMultiplier != null ? Mathf.Clamp(GlobalLungeDistanceMultiplier.Value, 0f, 10f) : 1f;
                    if (state != null && HasAttackFlag(state, AttackRuntimeFlags.Roll))
                        lungeMultiplier *= GlobalRollAttackLungeDistanceMultiplier != null ? Mathf.Clamp(GlobalRollAttackLungeDistanceMultiplier.Value, 0f, 10f) : 1f;
                    else if (state != null && HasAttackFlag(state, AttackRuntimeFlags.Running))
                        lungeMultiplier *= GlobalRunningAttackLungeDistanceMultiplier != null ? Mathf.Clamp(GlobalRunningAttackLungeDistanceMultiplier.Value, 0f, 10f) : 1f;
                    if (state != null && HasAttackFlag(state, AttackRuntimeFlags.Jump))
                        lungeMultiplier *= GlobalJumpAttackLungeDistanceMultiplier != null ? Mathf.Clamp(GlobalJumpAttackLungeDistanceMultiplier.Value, 0f, 10f) : 1f;
                }

                vel = ScaleForwardRootMotionOnly(__instance, vel, lungeMultiplier);
                // The comparison is against the velocity before any change, so roll scaling still
                // counts as a change here.
                changed = (vel - before).sqrMagnitude > 0.000001f;
            }

            if (vanillaLungeContext && Debug(DebugMovement) && TryBeginDebugLog($"lunge-vanilla-context:{player.GetInstanceID()}", 0.5f))
                Log.LogInfo($"Used vanilla 1x attack root motion for {SafeName(player)} while airborne, gliding/slow-falling, or on native slippery terrain; movement state itself was left untouched.");

            if (changed && Debug(DebugMovement) && TryBeginDebugLog($"lunge:{player.GetInstanceID()}:{resolvedCategory}:{resolvedRole}", 0.5f))
                Log.LogInfo($"Lunge/root-motion adjusted for {SafeName(player)} using {resolvedCategory} {resolvedRole}: {before.ToString()} -> {vel.ToString()}.");
        }

        /// <summary>
        /// Harmony prefix whose __state carries the incoming velocity to the postfix. A null state,
        /// set whenever any condition fails, leaves the original result untouched.
        /// </summary>
        public static void CharacterApplyRootMotionIcePrefix(Character __instance, Vector3 vel, out Vector3? __state)
        {
            if (!TryGetPlayerCombatant(__instance, out var player) || !IsPlayerOnNativeSlipperySurface(player) || !player.InAttack() || player.InDodge() || !WeaponModifiersActive || !(NormalizeLungeOnIce?.Value ?? false) || IsAttackWeaponIgnored(GetCurrentAttackInstance(player), player) || !IsWeaponFeatureEnabled(ResolveActiveAttackCategory(player, GetCurrentWeapon(player)), ModFeature.AttackMovement))
            {
                __state = null;
                return;
            }

            __state = vel;
        }

        /// <summary>
        /// Runs after the original root-motion code and sees its result through vel.
        /// </summary>
        public static void CharacterApplyRootMotionIcePostfix(ref Vector3 vel, Vector3? __state)
        {
            if (__state.HasValue)
                vel = PreserveIceAttackMomentum(__state.Value, vel);
        }

        /// <summary>
        /// If the incoming horizontal speed exceeds 0.01 and the root-motion result points against
        /// it (negative dot product), the whole incoming velocity is kept. Example: incoming
        /// (3,0,0) and result (−1,0,0) give a dot of −3, so (3,0,0) is returned; a sideways result
        /// has a dot of 0 and is kept.
        /// </summary>
        private static Vector3 PreserveIceAttackMomentum(Vector3 incoming, Vector3 rootMotionResult)
        {
            Vector3 incomingFlat = new Vector3(incoming.x, 0f, incoming.z);
            Vector3 resultFlat = new Vector3(rootMotionResult.x, 0f, rootMotionResult.z);
            if (incomingFlat.sqrMagnitude > 0.0001f && Vector3.Dot(incomingFlat, resultFlat) < 0f)
            {
                // Reverse/backward attack animations must not destroy the already-applied forward impulse.
                // Outside native wet ice, the caller keeps vanilla root-motion behaviour.
                return incoming;
            }
            return rootMotionResult;
        }

        private static bool IsPlayerOnNativeSlipperySurface(Character player)
        {
            if (player == null) return false;
            // Slipping counts only without ice shoes. Any exception from the reflected accessors
            // is treated as not slipping.
            try { return CharacterSlippingRef.Invoke(player) && !CharacterIceShoesRef.Invoke(player); }
            catch { return false; }
        }

        private static bool IsPlayerGlidingForLungeSuppression(Character player)
        {
            if (player == null) return false;
            try
            {
                // Gliding means off the ground, falling faster than 0.01 downward, and carrying a
                // stat effect with a positive maximum fall speed cap. Exceptions are swallowed and
                // count as not gliding.
                if (!player.IsOnGround() && player.GetVelocity().y < -0.01f)
                {
                    var effects = player.GetSEMan().GetStatusEffects();
                    for (int i = 0; i < effects.Count; ++i)
                        if (effects[i] is SE_Stats stats && stats.m_maxMaxFallSpeed > 0f) return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Scales only the forward part of the horizontal velocity and keeps sideways and vertical
        /// parts. Example: forward (0,0,1), velocity (1,0.5,2), multiplier 2: forward part 2
        /// becomes 4, giving (1,0.5,4).
        /// </summary>
        private static Vector3 ScaleForwardRootMotionOnly(Character character, Vector3 vel, float multiplier)
        {
            if (character == null || Mathf.Approximately(multiplier, 1f)) return vel;
            Vector3 flat = new Vector3(vel.x, 0f, vel.z);
            // Near-zero horizontal motion or a vertical facing gives no usable forward axis, so
            // the velocity is returned as it was.
            if (flat.sqrMagnitude <= 0.000001f) return vel;
            Vector3 forward = character.transform.forward;
            forward.y = 0f;
            if (forward.sqrMagnitude <= 0.000001f) return vel;
            forward.Normalize();
            float forwardComponent = Vector3.Dot(flat, forward);
            if (forwardComponent <= 0f) return vel; // Don't amplify reverse/backward swings.
            Vector3 forwardPart = forward * forwardComponent;
            Vector3 result = flat - forwardPart + forwardPart * multiplier;
            return new Vector3(result.x, vel.y, result.z);
        }

        /// <summary>
        /// Flags an existing hit-stop context as PvP by replacing it with a copy whose last value
        /// is true. Self-hits, non-PvP-like victims and players without a context are ignored.
        /// </summary>
        private static void MarkMeleeHitStopPvpIfNeeded(Character victim, Character attacker)
        {
            if (!TryGetPlayerCombatant(attacker, out var player) || victim == null) return;
            if (!IsPvpLikeTarget(victim) || ReferenceEquals(victim, attacker)) return;

            if (!MeleeHitStopContexts.TryGetValue(player, out var state)) return;
            MeleeHitStopContexts[player] = new MeleeHitStopRuntimeState(state.Category, state.Role, state.EndTime, state.AttackInstance, true);
        }

        private static void BeginMeleeHitStopContext(Character character, WeaponCategory category, AttackRole role, object attackInstance)
        {
            if (character == null) return;
            // A context expires half a second after it begins; TryGetMeleeHitStopContext enforces
            // this.
            MeleeHitStopContexts[character] = new MeleeHitStopRuntimeState(category, role, Time.time + 0.5f, attackInstance, false);
        }

        /// <summary>
        /// Finds the owner from the call arguments first and falls back to the attack's owner. It
        /// removes the context without checking which attack created it.
        /// </summary>
        private static void EndMeleeHitStopContext(object attackInstance, object[] args)
        {
            Character character = null;
            if (attackInstance != null && args != null && TryGetAttackContext(attackInstance, args, out character, out _))
            {
                if (character != null) MeleeHitStopContexts.Remove(character);
                return;
            }

            if (attackInstance != null && TryGetAttackOwner(attackInstance, out character))
                MeleeHitStopContexts.Remove(character);
        }

        private static void EndMeleeHitStopContextForCharacter(Character character, object attackInstance)
        {
            if (character == null || !MeleeHitStopContexts.TryGetValue(character, out var state)) return;
            // A context from a different attack instance is kept, so an older attack ending cannot
            // clear a newer one's context.
            if (state.AttackInstance != null && attackInstance != null && state.AttackInstance != attackInstance) return;
            MeleeHitStopContexts.Remove(character);
        }

        /// <summary>
        /// Expired contexts, or those whose character is dead, are removed on read, so no separate
        /// cleanup pass is needed.
        /// </summary>
        private static bool TryGetMeleeHitStopContext(Character character, out MeleeHitStopRuntimeState state)
        {
            state = default;
            if (character == null) return false;
            if (!MeleeHitStopContexts.TryGetValue(character, out state)) return false;
            if (Time.time > state.EndTime || IsCharacterDead(character))
            {
                MeleeHitStopContexts.Remove(character);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returning false makes Harmony skip the original. That happens during an alternate
        /// environment ray pass and for jump-only dodges, which get their own feedback instead.
        /// </summary>
        public static bool PlayerHitWhileDodgingPrefix(Player __instance)
        {
            if (AlternateEnvironmentHitRayPassDepth > 0) return false;
            if (IsJumpOnlyDodge(__instance)) { NotifyJumpDodgeFeedback(__instance); return false; }
            return true;
        }

        /// <summary>
        /// __0 is the freeze duration. Only durations above 0 and up to 0.5 s are treated as melee
        /// hit-stop; other values pass through unchanged.
        /// </summary>
        public static bool CharacterFreezeFramePrefix(Character __instance, ref float __0)
        {
            if (!WeaponModifiersActive || !TryGetPlayerCombatant(__instance, out var player)) return true;
            // During an alternate environment pass whose main ray already hit a character, the
            // freeze is skipped so it is not applied twice.
            if (AlternateEnvironmentHitRayPassDepth > 0 && AlternateEnvironmentRayMainHadCharacterHit) return false;
            if (__0 <= 0f || __0 > 0.5f) return true;
            if (!TryGetMeleeHitStopContext(player, out var state)) return true;

            // With hit-stop disabled for the category, or PvP disabled for a PvP hit-stop, the
            // vanilla duration is kept.
            if (!IsWeaponFeatureEnabled(state.Category, ModFeature.HitStop) || (state.IsPvpHitStop && !IsWeaponFeatureEnabled(state.Category, ModFeature.Pvp)))
                return true;

            if (GlobalHitStopEnabled != null && !GlobalHitStopEnabled.Value)
            {
                if (Debug(DebugHitStop)) Log.LogInfo($"Suppressed melee FreezeFrame({__0.ToString(CultureInfo.InvariantCulture)}s) for {SafeName(player)} because global hit-stop is disabled.");
                return false;
            }

            if (!GetEffectiveHitStopOnHit(state.AttackInstance, state.Category, state.Role))
            {
                if (Debug(DebugHitStop)) Log.LogInfo($"Suppressed melee FreezeFrame({__0.ToString(CultureInfo.InvariantCulture)}s) for {SafeName(player)} using {state.Category} {state.Role}.");
                return false;
            }

            if (state.IsPvpHitStop)
            {
                // Both PvP multipliers are clamped to 0–10 and multiplied. Example: 0.1 s × 2 ×
                // 0.5 = 0.1 s.
                float pvpMultiplier = Mathf.Clamp(GetEffectivePvpHitStopDurationMultiplier(state.AttackInstance, state.Category, state.Role), 0f, 10f)
                    * (GlobalPvpHitStopDurationMultiplier != null ? Mathf.Clamp(GlobalPvpHitStopDurationMultiplier.Value, 0f, 10f) : 1f);
                __0 = __0 * pvpMultiplier;
            }
            else if (HitStopDurationOverrideSeconds.Value >= 0f)
            {
                // Non-PvP hit-stop duration entry owns the whole skip.
                // 0 means skip entirely; any positive value replaces vanilla's duration.
                __0 = Mathf.Max(0f, HitStopDurationOverrideSeconds.Value);
            }
            else
            {
                // Both non-PvP multipliers are clamped to 0–5. Example: 0.2 s × 0.5 × 2 = 0.2 s.
                float nonPvpMultiplier = Mathf.Clamp(HitStopDurationMultiplier.Value, 0f, 5f)
                    * Mathf.Clamp(GetEffectiveHitStopDurationMultiplier(state.AttackInstance, state.Category, state.Role), 0f, 5f);
                __0 = __0 * nonPvpMultiplier;
            }

            // Durations this small skip the freeze entirely instead of running a near-zero one.
            if (__0 <= 0.0001f)
            {
                if (Debug(DebugHitStop)) Log.LogInfo($"Suppressed melee FreezeFrame through global hit-stop duration settings for {SafeName(player)} using {state.Category} {state.Role}.");
                return false;
            }

            if (Debug(DebugHitStop)) Log.LogInfo($"Allowed melee FreezeFrame duration {__0.ToString(CultureInfo.InvariantCulture)}s for {SafeName(player)} using {state.Category} {state.Role}.");
            return true;
        }

        /// <summary>
        /// Resolves the settings category, returns Off if hyper armor is not applied, then takes
        /// the first present config in the order jump, roll, running, role. An attack flagged both
        /// jump and running uses the jump config when one exists.
        /// </summary>
        private static HyperArmorMode GetEffectiveHyperArmorMode(object attackInstance, WeaponCategory category, AttackRole role)
        {
            category = ResolveAttackSettingsCategory(attackInstance, category, role);
            if (!IsFeatureApplied(category, ModFeature.HyperArmor)) return HyperArmorMode.Off;
            if (attackInstance != null && HasAttackFlag(attackInstance, AttackRuntimeFlags.Jump) && TryGetJumpAttackConfig(category, out var jumpConfig)) return jumpConfig.HyperArmorMode.Value;
            if (attackInstance != null && HasAttackFlag(attackInstance, AttackRuntimeFlags.Roll) && TryGetRollAttackConfig(category, out var rollConfig)) return rollConfig.HyperArmorMode.Value;
            if (attackInstance != null && HasAttackFlag(attackInstance, AttackRuntimeFlags.Running) && TryGetRunningAttackConfig(category, out var runningConfig)) return runningConfig.HyperArmorMode.Value;
            return GetConfig(category).GetHyperArmorMode(role);
        }

        /// <summary>
        /// Same lookup order as the mode; 1 is the neutral value when hyper armor is not applied.
        /// </summary>
        private static float GetEffectiveHyperArmorDamageTakenMultiplier(object attackInstance, WeaponCategory category, AttackRole role)
        {
            category = ResolveAttackSettingsCategory(attackInstance, category, role);
            if (!IsFeatureApplied(category, ModFeature.HyperArmor)) return 1f;
            if (attackInstance != null && HasAttackFlag(attackInstance, AttackRuntimeFlags.Jump) && TryGetJumpAttackConfig(category, out var jumpConfig)) return jumpConfig.DamageTakenMultiplier.Value;
            if (attackInstance != null && HasAttackFlag(attackInstance, AttackRuntimeFlags.Roll) && TryGetRollAttackConfig(category, out var rollConfig)) return rollConfig.DamageTakenMultiplier.Value;
            if (attackInstance != null && HasAttackFlag(attackInstance, AttackRuntimeFlags.Running) && TryGetRunningAttackConfig(category, out var runningConfig)) return runningConfig.DamageTakenMultiplier.Value;
            return GetConfig(category).GetDamageTakenMultiplier(role);
        }

        /// <summary>
        /// Same order for stagger; 1 means stagger taken is unchanged.
        /// </summary>
        private static float GetEffectiveHyperArmorStaggerTakenMultiplier(object attackInstance, WeaponCategory category, AttackRole role)
        {
            category = ResolveAttackSettingsCategory(attackInstance, category, role);
            if (!IsFeatureApplied(category, ModFeature.HyperArmor)) return 1f;
            if (attackInstance != null && HasAttackFlag(attackInstance, AttackRuntimeFlags.Jump) && TryGetJumpAttackConfig(category, out var jumpConfig)) return jumpConfig.StaggerTakenMultiplier.Value;
            if (attackInstance != null && HasAttackFlag(attackInstance, AttackRuntimeFlags.Roll) && TryGetRollAttackConfig(category, out var rollConfig)) return rollConfig.StaggerTakenMultiplier.Value;
            if (attackInstance != null && HasAttackFlag(attackInstance, AttackRuntimeFlags.Running) && TryGetRunningAttackConfig(category, out var runningConfig)) return runningConfig.StaggerTakenMultiplier.Value;
            return GetConfig(category).GetStaggerTakenMultiplier(role);
        }

        /// <summary>
        /// Same order for knockback; 1 means knockback taken is unchanged.
        /// </summary>
        private static float GetEffectiveHyperArmorKnockbackTakenMultiplier(object attackInstance, WeaponCategory category, AttackRole role)
        {
            category = ResolveAttackSettingsCategory(attackInstance, category, role);
            if (!IsFeatureApplied(category, ModFeature.HyperArmor)) return 1f;
            if (attackInstance != null && HasAttackFlag(attackInstance, AttackRuntimeFlags.Jump) && TryGetJumpAttackConfig(category, out var jumpConfig)) return jumpConfig.KnockbackTakenMultiplier.Value;
            if (attackInstance != null && HasAttackFlag(attackInstance, AttackRuntimeFlags.Roll) && TryGetRollAttackConfig(category, out var rollConfig)) return rollConfig.KnockbackTakenMultiplier.Value;
            if (attackInstance != null && HasAttackFlag(attackInstance, AttackRuntimeFlags.Running) && TryGetRunningAttackConfig(category, out var runningConfig)) return runningConfig.KnockbackTakenMultiplier.Value;
            return GetConfig(category).GetKnockbackTakenMultiplier(role);
        }

        /// <summary>
        /// When PvP is disabled for the category, the non-PvP damage multiplier is returned, so PvP
        /// hits fall back to the normal hyper-armor value.
        /// </summary>
        private static float GetEffectivePvpHyperArmorDamageTakenMultiplier(object attackInstance, WeaponCategory category, AttackRole role)
        {
            category = ResolveAttackSettingsCategory(attackInstance, category, role);
            if (!IsWeaponFeatureEnabled(category, ModFeature.Pvp)) return GetEffectiveHyperArmorDamageTakenMultiplier(attackInstance, category, role);
            if (!IsFeatureApplied(category, ModFeature.HyperArmor)) return 1f;
            if (attackInstance != null && HasAttackFlag(attackInstance, AttackRuntimeFlags.Jump) && TryGetJumpAttackConfig(category, out var jumpConfig)) return jumpConfig.PvpDamageTakenMultiplier.Value;
            if (attackInstance != null && HasAttackFlag(attackInstance, AttackRuntimeFlags.Roll) && TryGetRollAttackConfig(category, out var rollConfig)) return rollConfig.PvpDamageTakenMultiplier.Value;
            if (attackInstance != null && HasAttackFlag(attackInstance, AttackRuntimeFlags.Running) && TryGetRunningAttackConfig(category, out var runningConfig)) return runningConfig.PvpDamageTakenMultiplier.Value;
            return GetConfig(category).GetPvpDamageTakenMultiplierDuringHyperArmor(role);
        }
    }
}
