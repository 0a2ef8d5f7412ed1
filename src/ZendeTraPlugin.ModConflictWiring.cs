/*
 * Links the plugin's combat features to other loaded mods, and adds movement hooks for the local
 * player. A transpiler passes each controller look input through CaptureLockOnCameraInput, which
 * turns a deliberate camera swipe toward another enemy into a lock-on target change and hands the
 * input on unchanged. A root-motion postfix trims the forward part of a melee lunge so the player
 * stops at the enemy ahead or the one being aimed at. Start detects foreign AnimationSpeedManager
 * types and a known stagger transpiler; those results, and a stack of recorded backstab bonuses,
 * are static state that ShutdownModCompatibility clears. Enemy rotation can also be locked once an
 * attack's final hit ray fires.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Logger = BepInEx.Logging.Logger;
using ManualLogSource = BepInEx.Logging.ManualLogSource;

namespace ZendeTra;

public sealed partial class ZendeTraPlugin : BaseUnityPlugin
{
    /// <summary>
    /// Searches the baseline stack from the top, so the innermost attack recorded for this attacker
    /// wins. The factor is how far the weapon's backstab bonus has moved since it was recorded: a
    /// baseline of 3 and a current value of 4.5 give 1.5, clamped to 0–100. Returns false only when
    /// no entry belongs to the attacker.
    /// </summary>
    private static bool TryGetOtherModsSneakFactor(Character attacker, out float factor)
    {
        // 装备值为 0 时 factor 维持 1，不影响非潜行攻击。
        for (int i = _sneakBaselineDepth - 1; i >= 0; i--)
        {
            if (SneakBaselines[i].Owner == attacker)
                {
                    float baseline = SneakBaselines[i].Value;
                    float current = SneakBaselines[i].Shared.m_backstabBonus;
                    factor = baseline > 0.0001f && !float.IsInfinity(baseline) && !float.IsNaN(current) && !float.IsInfinity(current)
                        ? Mathf.Clamp(current / baseline, 0f, 100f) : 1f;
                    return true;
                }
        }
        factor = 1f;
        return false;
    }

    public static IEnumerable<CodeInstruction> LockOnCameraInputTranspiler(IEnumerable<CodeInstruction> instructions)
    {
        // Exactly two SetMouseLook(Vector2) calls must be present. Any other count hands the
        // method to SkipTranspiler with the warning text, so lock-on swapping stays off rather
        // than hooking IL of an unknown shape.
        List<CodeInstruction> code = instructions.ToList();
        MethodInfo setLook = AccessTools.Method(typeof(Player), "SetMouseLook", new[] { typeof(Vector2) });
        if (setLook == null || code.Count(c => c.Calls(setLook)) != 2)
            return SkipTranspiler(code, "Target lock-on: native controller look input did not match; camera target swapping disabled.");
        MethodInfo capture = AccessTools.Method(typeof(ZendeTraPlugin), nameof(CaptureLockOnCameraInput));
        // Walking backwards keeps the indices not yet visited valid after each two-instruction
        // insert.
        for (int i = code.Count - 1; i >= 0; i--)
        {
            if (code[i].Calls(setLook))
            {
                // At each call the stack holds the player and the look vector. Pushing argument 0
                // and calling CaptureLockOnCameraInput consumes the vector and that argument and
                // pushes a vector back, so SetMouseLook still receives its usual operands.
                CodeInstruction load = new CodeInstruction(OpCodes.Ldarg_0);
                // Labels and exception blocks move to the first inserted instruction, so jumps
                // that targeted the call now run the hook first; left on the call, they would skip
                // it.
                load.labels.AddRange(code[i].labels);
                load.blocks.AddRange(code[i].blocks);
                code[i].labels.Clear();
                code[i].blocks.Clear();
                code.InsertRange(i, new[] { load, new CodeInstruction(OpCodes.Call, capture) });
            }
        }
        return code;
    }

    /// <summary>
    /// Always returns look unchanged; the effect is on lock-on state. A gesture picks one candidate
    /// from its first direction, accumulates travel and switches target at most once. It then
    /// latches until input pauses for LockOnSwapRearmSeconds or the target changes.
    /// </summary>
    private static Vector2 CaptureLockOnCameraInput(Vector2 look, PlayerController controller)
    {
        Player player = LockOnControllerPlayerRef(controller);
        if (player == null || player != Player.m_localPlayer)
            return look;
        // Without a target, both camera settings on, target bounds and a camera, any half-built
        // gesture is dropped so it cannot complete later.
        if (LockOnTarget == null || ActiveTargetLock.CameraSwap?.Value != true || ActiveTargetLock.CameraFollow?.Value != true ||
            !TryGetLockOnTarget(player, null, out Bounds bounds) || GetLockOnCamera() is not { } camera)
        {
            ResetLockOnSwapInput();
            return look;
        }
        float now = Time.unscaledTime;
        // A negative LockOnLastLookAt means no gesture is in progress. A pause as long as the
        // rearm time, or a target changed by other means, starts a fresh gesture.
        if (LockOnLastLookAt < 0f || now - LockOnLastLookAt >= LockOnSwapRearmSeconds || LockOnSwapOrigin != LockOnTarget)
        {
            ResetLockOnSwapInput();
            LockOnSwapOrigin = LockOnTarget;
        }
        // Inputs of magnitude 0.02 or less (0.0004 squared) are ignored and do not refresh the
        // pause timer, so stick noise cannot keep a gesture alive.
        if (look.sqrMagnitude <= 0.0004f)
            return look;
        LockOnLastLookAt = now;
        if (LockOnSwapLatched)
            return look;
        LockOnSwapTravel += look;
        // Do not choose the reticle's sector every frame; a half-degree of
        // vertical travel would otherwise steal every later horizontal swipe.
        if (!LockOnSwapCandidateChosen)
        {
            LockOnSwapCandidateChosen = true;
            // The search starts from the current target's screen point, or from the crosshair when
            // that point is off screen, and follows the direction of travel so far.
            Vector2 current = IsLockOnScreenPointVisible(camera, bounds.center) ? (Vector2)camera.WorldToScreenPoint(bounds.center) : GetLockOnCrosshairPosition(camera);
            LockOnSwapCandidate = FindLockOnCandidate(player, camera, GetLockOnRange(player, null), current,
                LockOnSwapTravel.normalized, LockOnTarget, false, out _);
            if (IsDebugLogChannelEnabled("LockOn"))
                WriteDebugEvent("LockOn", LockOnSwapCandidate != null
                    ? "Camera gesture candidate: " + SafeName(LockOnSwapCandidate) + "; waiting for more than half its angular separation."
                    : "Camera gesture: no eligible target in that direction.");
            // With no candidate the gesture latches, and the rest of the swipe is plain camera
            // input.
            if (LockOnSwapCandidate == null)
                LockOnSwapLatched = true;
        }
        Character target = LockOnSwapCandidate;
        // A candidate whose collider is gone or disabled is skipped for this frame without
        // latching.
        if (target == null || LockOnColliderRef(target) is not { enabled: true } collider)
            return look;
        // The target's origin is its ground; direction and angle use the
        // center of its collider instead.
        Bounds targetBounds = collider.bounds;
        Vector3 fromTarget = bounds.center - camera.transform.position;
        Vector3 fromBounds = targetBounds.center - camera.transform.position;
        // Near-zero vectors would give an undefined look rotation, so the frame is skipped.
        if (fromTarget.sqrMagnitude < 0.0001f || fromBounds.sqrMagnitude < 0.0001f)
            return look;
        Vector3 targetRotation = Quaternion.LookRotation(fromTarget).eulerAngles;
        Vector3 candidateRotation = Quaternion.LookRotation(fromBounds).eulerAngles;
        // Unity's local X and Y look axes have opposite signs: the pitch axis
        // is the inverse of Euler X. Right input therefore carries Euler Y by +,
        // and up input carries Euler X by -.
        Vector2 targetDirection = new Vector2(
            Mathf.DeltaAngle(targetRotation.y, candidateRotation.y),
            -Mathf.DeltaAngle(targetRotation.x, candidateRotation.x)).normalized;
        // Progress is the travel projected onto the direction toward the candidate, and it must
        // exceed half the angle between target and candidate. Example: a candidate 20 degrees away
        // needs more than 10 units of travel along that direction.
        float bearing = Vector3.Angle(fromTarget, fromBounds);
        float travel = Vector2.Dot(LockOnSwapTravel, targetDirection);
        if (travel <= bearing * 0.5f)
            return look;

        // Latching before the final checks means a candidate that fails range, visibility or line
        // of sight ends the gesture instead of being retried every frame.
        LockOnSwapLatched = true;
        float range = GetLockOnRange(player, null);
        float distance = (targetBounds.center - player.GetCenterPoint()).sqrMagnitude;
        if (!IsEligibleLockOnTarget(player, target) || distance > range * range ||
            !IsLockOnScreenPointVisible(camera, targetBounds.center) ||
            !HasLockOnLineOfSight(player, target, camera, targetBounds.center))
        {
            return look;
        }

        // The new target becomes the gesture origin, so the rearm check does not treat it as an
        // outside target change.
        SetLockOnTarget(player, target);
        LockOnSwapOrigin = target;
        if (IsDebugLogChannelEnabled("LockOn"))
            WriteDebugEvent("LockOn", string.Format(
                "Camera swap to {0}, distance={1:0.0}m, input={2:0.00} degrees > half-angle={3:0.00}.",
                SafeName(target), Mathf.Sqrt(distance), travel, bearing * 0.5f));
        return look;
    }

    /// <summary>
    /// Runs last among postfixes, so it trims the velocity after other patches have set it. For the
    /// local player the trim applies only while the setting, weapon modifiers and a qualifying
    /// attack all hold. Otherwise the tracked attack and aimed target are cleared so the next
    /// attack starts fresh. Other characters take the IsGcoFallenWarrior path only when this peer
    /// owns them.
    /// </summary>
    [HarmonyPriority(Priority.Last)]
    public static void CharacterApplyRootMotionLungeStopPostfix(Character __instance, ref Vector3 vel)
    {
        if (__instance == Player.m_localPlayer)
        {
            if ((LungesStopAtTargets?.Value ?? false) && WeaponModifiersActive && TryGetLungeStopAttack(__instance, out Attack attack))
                vel = LimitLungeForwardTravel(__instance, attack, vel, Time.fixedDeltaTime);
            else
            {
                LungeStopAttack = null;
                LungeStopAimedTarget = null;
            }
        }
        else if (IsGcoFallenWarrior(__instance) && __instance.IsOwner())
            ApplyFallenLungeStop(__instance, ref vel);
    }

    private static bool TryGetLungeStopAttack(Character player, out Attack attack)
    {
        attack = null;
        // Only a live attack, outside dodge and swimming, with a recorded runtime state can be
        // trimmed.
        if (!player.InAttack() || player.InDodge() || player.IsSwimming() ||
            !AttackStates.TryGetValue(player, out var item) || item.AttackInstance is not Attack liveAttack)
        {
            return false;
        }

        // Trimming stops once the hitbox has fired. It skips non-melee categories, ignored weapons
        // and interrupted animations, and under Retreat it also yields while the shield-charge
        // status effect is on the player.
        if (HasAttackFlag(liveAttack, AttackRuntimeFlags.HitboxTriggered) ||
            !IsAttackRuntimeStateLive(player, item) || !IsMeleeWeaponCategory(item.Category) ||
            !IsMeleeOrAreaAttackInstance(liveAttack) ||
            !IsFeatureApplied(item.Category, ModFeature.AttackMovement) ||
            IsAttackWeaponIgnored(liveAttack, player) || IsAttackAnimationInterrupted(liveAttack, player) ||
            (WhenStackingFails != null && WhenStackingFails.Value == ModConflictFallback.Retreat &&
             player.GetSEMan().HaveStatusEffect(TalentTreeShieldChargeHash)))
        {
            return false;
        }

        // A new attack instance forgets the previously aimed target, so aim is chosen once per
        // attack and then kept.
        if (liveAttack != LungeStopAttack)
        {
            LungeStopAttack = liveAttack;
            LungeStopAimedTarget = null;
        }
        attack = liveAttack;
        return true;
    }

    private static Vector3 LimitLungeForwardTravel(Character player, Attack attack, Vector3 vel, float dt)
    {
        // Works in the horizontal plane only. Forward is flattened, and only velocity along it can
        // be reduced; vertical and sideways speed pass through unchanged.
        Transform root = player.transform;
        Vector3 flatForward = root.forward;
        flatForward.y = 0f;
        float forwardMagnitude = flatForward.magnitude;
        if (forwardMagnitude <= 0.001f || dt <= 0f)
            return vel;
        flatForward /= forwardMagnitude;

        float flatForwardSpeed = vel.x * flatForward.x + vel.z * flatForward.z;
        // Moving backward or standing still needs no stop.
        if (flatForwardSpeed <= 0f)
            return vel;

        CapsuleCollider playerCollider = player.GetCollider();
        if (playerCollider == null || !playerCollider.enabled)
            return vel;

        Bounds playerBounds = playerCollider.bounds;
        float playerRadius = Mathf.Max(playerBounds.extents.x, playerBounds.extents.z);
        Vector3 origin = root.position;
        // travel starts as this step's forward distance and only shrinks, as each closer stop
        // replaces it. Example: 10 m/s over 0.02 s gives 0.2 m.
        float travelBeforeStop = flatForwardSpeed * dt;
        float travel = travelBeforeStop;
        Character lockedTarget = LungeStopAimedTarget;
        if (lockedTarget == null || lockedTarget.IsDead())
            lockedTarget = null;
        LungeStopAimedTarget = lockedTarget;
        // When this player owns the lock-on, the locked target narrows aim to that one character;
        // otherwise the target aimed earlier in this attack does.
        Character guardTarget = LockOnOwner == player && LockOnTarget != null && !LockOnTarget.IsDead()
            ? LockOnTarget
            : lockedTarget;
        // Aim applies only to horizontal and vertical swings under 180 degrees. Vertical ones use
        // a zero half-angle, so only the ray width widens them.
        bool evaluateAim = attack.m_attackAngle < 180f && (attack.m_attackType == Attack.AttackType.Horizontal || attack.m_attackType == Attack.AttackType.Vertical);
        float castHalfAngle = attack.m_attackType == Attack.AttackType.Vertical ? 0f : attack.m_attackAngle * 0.5f;
        float castRadius = Mathf.Max(0f, attack.m_attackRayWidth) + Mathf.Max(0f, attack.m_attackRayWidthCharExtra);
        float attackReach = Mathf.Max(0f, attack.m_attackRange);
        // The coarse distance filter adds 8 m of slack to the larger of the reach and this step's
        // travel plus body radius.
        float maximumDistance = Mathf.Max(attackReach, travel + playerRadius) + 8f;
        Character guardedTarget = null;
        Character guardCharacter = null;
        float guardBearing = float.MaxValue;
        float guardDistance = float.MaxValue;
        float guardAlong = 0f;

        List<Character> characters = Character.GetAllCharacters();
        for (int characterIndex = 0; characterIndex < characters.Count; characterIndex++)
        {
            Character other = characters[characterIndex];
            if (other == null || other == player)
                continue;

            Vector3 otherPosition = other.transform.position;
            float deltaX = otherPosition.x - origin.x;
            float deltaZ = otherPosition.z - origin.z;
            if (deltaX * deltaX + deltaZ * deltaZ > maximumDistance * maximumDistance || !IsLungeStopHostile(player, other))
                continue;

            CapsuleCollider targetCollider = other.GetCollider();
            if (targetCollider == null || !targetCollider.enabled)
                continue;

            Bounds targetBounds = targetCollider.bounds;
            // Targets with no vertical overlap with the player's collider, such as ones above or
            // below, are ignored.
            if (targetBounds.min.y >= playerBounds.max.y || targetBounds.max.y <= playerBounds.min.y)
                continue;

            Vector3 targetCenter = targetBounds.center;
            float targetDeltaX = targetCenter.x - origin.x;
            float targetDeltaZ = targetCenter.z - origin.z;
            // along is the target centre's distance ahead on the flat forward axis; targets level
            // with the player or behind are skipped.
            float along = targetDeltaX * flatForward.x + targetDeltaZ * flatForward.z;
            if (along <= 0f)
                continue;

            float distanceSquared = targetDeltaX * targetDeltaX + targetDeltaZ * targetDeltaZ;
            float lateralDistanceSquared = Mathf.Max(0f, distanceSquared - along * along);
            float targetRadius = Mathf.Max(targetBounds.extents.x, targetBounds.extents.z);
            float hullRadius = playerRadius + targetRadius;
            // Both bodies are treated as circles, and the player's path enters the combined radius
            // at along minus the half chord. Example: along 3 m, lateral 0 and a hull radius of 1
            // m give an entry of 2 m.
            if (lateralDistanceSquared < hullRadius * hullRadius)
            {
                float entry = Mathf.Max(0f, along - Mathf.Sqrt(hullRadius * hullRadius - lateralDistanceSquared));
                if (entry < travel)
                {
                    travel = entry;
                    guardCharacter = other;
                }
            }

            // With a guard target only that character is tested for aim; without one, every
            // hostile in front is compared.
            if (!evaluateAim || guardTarget != null && other != guardTarget)
                continue;
            if (!TryGetLungeStopBearing(along, distanceSquared, targetRadius, attackReach, castRadius, castHalfAngle, out float bearing))
                continue;
            if (guardTarget != null)
            {
                // Stops 0.1 m short of the target centre along forward, spread over steps by
                // PlanLungeStopKeep.
                float reticleKeep = Mathf.Max(0f, along - 0.1f);
                float predictedKeep = PlanLungeStopKeep(reticleKeep, dt);
                if (predictedKeep < travel)
                {
                    travel = predictedKeep;
                    guardCharacter = other;
                }
            }
            else if (bearing < guardBearing || bearing == guardBearing && distanceSquared < guardDistance)
            {
                // The best aim so far is the smallest bearing, with ties going to the nearer
                // target.
                guardedTarget = other;
                guardBearing = bearing;
                guardDistance = distanceSquared;
                guardAlong = along;
            }
        }

        // The chosen target is remembered for the rest of the attack, so later steps aim only at
        // it.
        if (guardedTarget != null)
        {
            LungeStopAimedTarget = guardedTarget;
            float aimedKeep = Mathf.Max(0f, guardAlong - 0.1f);
            float predictedKeep = PlanLungeStopKeep(aimedKeep, dt);
            if (predictedKeep < travel)
            {
                travel = predictedKeep;
                guardCharacter = guardedTarget;
            }
        }

        // If nothing is closer than the original step, the velocity is left untouched.
        if (travel >= travelBeforeStop)
            return vel;

        // Remove only the forward component introduced by this ApplyRootMotion
        // call. The scan walks the character list once per step and queries
        // neither terrain nor the physics engine.
        float velocityChange = flatForwardSpeed - travel / dt;
        if (ShouldLogDebug("Movement", "lunge-stop", 0.5f))
            WriteDebugEvent("Movement", string.Format(
                "Lunge stopped at {0} for {1}: forward travel this step {2:0.###} -> {3:0.###} m.",
                SafeName(guardCharacter), SafeName(player), travelBeforeStop, travel));
        // Subtracting velocityChange along forward leaves a forward speed of travel/dt. Example:
        // 10 m/s, dt 0.02 and travel 0.05 m give a new forward speed of 2.5 m/s, a change of 7.5.
        return new Vector3(
            vel.x - flatForward.x * velocityChange,
            vel.y,
            vel.z - flatForward.z * velocityChange);
    }

    // A gap within one step at 20 m/s is taken whole; a larger one is cut to
    // the midpoint between it and that step.
    private static float PlanLungeStopKeep(float keep, float dt)
    {
        // Example: at dt 0.02 the step is 0.4 m, so a keep of 0.3 m stays 0.3 while 1.0 m becomes
        // 0.7 m.
        float reach = 20f * dt;
        return keep <= reach ? keep : (keep + reach) * 0.5f;
    }

    // Whether a target lying `along` metres ahead lies inside the directional
    // segment-vs-sphere swept test for an attack of half-width
    // `castHalfAngle` and capsule radius `castRadius`.
    private static bool TryGetLungeStopBearing(float along, float distanceSquared, float radius, float range,
        float castRadius, float halfAngle, out float bearing)
    {
        // A target beyond reach plus its radius is out. The bearing is the angle between flat
        // forward and the target, acos(along/distance). The cast radius plus the target radius
        // widens the accepted cone by asin of their sum over the distance, or by 90 degrees inside
        // that sum. Example: distance 2 and radii summing to 1 give 30 degrees, so with a
        // 45-degree half-angle bearings up to 75 pass.
        bearing = 0f;
        float distance = Mathf.Sqrt(distanceSquared);
        if (distance > range + radius)
            return false;

        bearing = distance > 0.0001f
            ? Mathf.Acos(Mathf.Clamp(along / distance, -1f, 1f)) * Mathf.Rad2Deg
            : 0f;
        float exposureHalfAngle = distance > castRadius + radius
            ? Mathf.Asin((castRadius + radius) / distance) * Mathf.Rad2Deg
            : 90f;
        return bearing <= halfAngle + exposureHalfAngle;
    }

    private static bool IsLungeStopHostile(Character player, Character other)
    {
        // Dead or ghost-mode characters never stop a lunge.
        if (other.IsDead() || other.InGhostMode())
            return false;

        // Characters under player combat rules count only when both sides have PvP enabled.
        if (UsesPlayerCombatRules(other))
            return IsPvpEnabledForDamageReceiver(player) && IsPvpEnabledForDamageReceiver(other);

        if (BaseAI.IsEnemy(player, other))
            return true;

        // Tamed creatures that are not enemies are skipped; others count when their AI can be
        // aggravated.
        if (other.IsTamed())
            return false;

        BaseAI otherAI = other.GetBaseAI();
        return otherAI != null && otherAI.IsAggravatable();
    }

    // --- Mod conflict wiring (GCO 2.3) / 模组兼容接线 ---------------------------

    private void BindModCompatibilityConfig()
    {
        // Defaults to Retreat. The value feeds AttackSpeedRetreats and the shield-charge check in
        // TryGetLungeStopAttack.
        WhenStackingFails = BindConfig("General", "WhenStackingFails", ModConflictFallback.Retreat,
            "GCO combines equipment-speed changes, Talent Tree's execution damage, raised weapon sneak bonuses (such as " +
            "Epic Loot's Modify Backstab), and attack speed through AnimationSpeedManager. This setting handles conflicts " +
            "with an unrecognized AnimationSpeedManager, Talent Tree's Shield Charge turning, and FGN's PvP Lag-Fair Dodge " +
            "on late hits. Other mod wins (Retreat) keeps that mod's behavior; GCO wins (TakeOver) keeps GCO's. " +
            "Server-authoritative when Sync config is On; recommended and vanilla Other mod wins.");
    }

    /// <summary>
    /// Runs the detections that inspect other loaded plugins and their Harmony patches.
    /// </summary>
    private void Start()
    {
        DetectTalentTreeStaggerPatch();
        DiscoverSpeedManagers();
        DetectEpicLootDoubleJump();
        PatchFgnLagFairDodge();
    }

    private static void ShutdownModCompatibility()
    {
        // Resets the detection results, the once-per-session failure flag and the sneak baseline
        // stack. Cleared slots no longer hold characters or item data.
        TalentTreeReplacesStaggeredMultiplier = false;
        ForeignSpeedManagers.Clear();
        UnrecognizedSpeedManagers.Clear();
        _foreignSpeedFailureLogged = false;
        Array.Clear(SneakBaselines, 0, SneakBaselines.Length);
        _sneakBaselineDepth = 0;
    }

    private static void DetectTalentTreeStaggerPatch()
    {
        // Starts false, so a failed or empty lookup keeps the vanilla staggered-enemy behaviour.
        TalentTreeReplacesStaggeredMultiplier = false;
        try
        {
        MethodInfo target = AccessTools.DeclaredMethod(typeof(Character), "RPC_Damage",
            new[] { typeof(long), typeof(HitData) });
        Patches patches = target != null ? Harmony.GetPatchInfo(target) : null;
        if (patches == null)
            return;

        // Matches by the patch class name and by a GetStaggerMultiplier(HitData) method returning
        // float; any other transpiler on RPC_Damage is ignored.
        foreach (Patch patch in patches.Transpilers)
        {
            Type declaringType = patch.PatchMethod.DeclaringType;
            if (declaringType?.Name != "Character_RPC_Damage_StaggerPatch")
                continue;

            if (AccessTools.DeclaredMethod(declaringType, "GetStaggerMultiplier", new[] { typeof(HitData) })?.ReturnType == typeof(float))
            {
                TalentTreeReplacesStaggeredMultiplier = true;
                Log.LogInfo("Talent Tree compatibility: its Blocking-scaled multiplier replaces Valheim's staggered-enemy 2x; GCO's staggered-enemy damage applies in full with Talent Tree's multiplier on top.");
                return;
            }
        }
        }
        catch (Exception ex) { Log.LogWarning($"Could not check for Talent Tree's staggered-enemy damage patch; GCO keeps Valheim's 2x. {ex.Message}"); }
    }
    /// <summary>
    /// True only when some AnimationSpeedManager was found but not recognised and the setting is
    /// Retreat.
    /// </summary>
    private static bool AttackSpeedRetreats => UnrecognizedSpeedManagers.Count > 0
        && WhenStackingFails != null && WhenStackingFails.Value == ModConflictFallback.Retreat;

    private static bool MarkComposedAttackSpeed
    {
        get
        {
            // True when any recognised foreign manager copy reports handlers.
            List<ZendeTraPlugin.SpeedManagerCopy> managers = ForeignSpeedManagers;
            for (int i = 0; i < managers.Count; i++)
            {
                if (managers[i].HasHandlers)
                    return true;
            }
            return false;
        }
    }

    private static void DiscoverSpeedManagers()
    {
        ForeignSpeedManagers.Clear();
        UnrecognizedSpeedManagers.Clear();
        foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            // Scans only non-dynamic assemblies, other than this plugin's own, that reference both
            // the game assembly and Harmony.
            if (assembly.IsDynamic || assembly == typeof(ZendeTraPlugin).Assembly || !ReferencesGameAndHarmony(assembly))
                continue;
            Type[] types;
            // On a partial load the types that did load are still checked, and the null entries
            // are skipped below.
            try { types = assembly.GetTypes(); }
            catch (ReflectionTypeLoadException ex) { types = ex.Types; }
            catch { continue; }
            foreach (Type type in types)
            {
                if (type == null || type.Name != "AnimationSpeedManager")
                    continue;
                bool shapeOk;
                try { shapeOk = HasSpeedManagerApi(type); }
                catch { shapeOk = false; }
                if (!shapeOk)
                    continue;
                // Each match has three outcomes. A recognised copy is kept; an unrecognised one in
                // the Sdw plugin only warns; any other unrecognised one is recorded by assembly
                // name so AttackSpeedRetreats can act on it.
                bool isSdw = SdwReady && IsSdwAssembly(assembly);
                ZendeTraPlugin.SpeedManagerCopy copy = null;
                // Only the Sdw plugin's copy gets SdwSpeedCallback; a failed creation falls
                // through to the warning branches.
                try { copy = ZendeTraPlugin.SpeedManagerCopy.TryCreate(type, isSdw ? SdwSpeedCallback : null); }
                catch { }
                if (copy != null)
                {
                    ForeignSpeedManagers.Add(copy);
                    Log.LogInfo(isSdw
                        ? "Attack speed stacks with the handlers other mods add to SDW's AnimationSpeedManager; SDW's own is composed separately."
                        : $"Attack speed stacks with {copy.Owner}'s AnimationSpeedManager ({type.FullName}): its handlers are folded into GCO's attack speed.");
                }
                else if (isSdw)
                {
                    Log.LogWarning("SDW's AnimationSpeedManager has a shape GCO does not recognise, so attack-speed handlers other mods add to it are not folded into GCO's attack speed.");
                }
                else
                {
                    UnrecognizedSpeedManagers.Add(assembly.GetName().Name);
                    Log.LogWarning($"{assembly.GetName().Name} has an AnimationSpeedManager GCO does not recognise, so attack speed cannot stack with it. General > When stacking fails decides: Retreat leaves attack speed to it, TakeOver keeps GCO's.");
                }
            }
        }
    }

    private static bool ReferencesGameAndHarmony(Assembly assembly)
    {
        try
        {
            bool game = false, harmony = false;
            foreach (AssemblyName referenced in assembly.GetReferencedAssemblies())
            {
                if (referenced.Name == "assembly_valheim") game = true;
                else if (referenced.Name == "0Harmony") harmony = true;
            }
            return game && harmony;
        }
        catch { return false; }
    }

    private static bool HasSpeedManagerApi(Type type)
    {
        // The recognised shape is a nested delegate Handler taking (Character, double) and
        // returning double, plus a static Add whose first parameter is that Handler.
        Type handlerType = type.GetNestedType("Handler", BindingFlags.Public | BindingFlags.NonPublic);
        MethodInfo handlerInvoke = handlerType != null && typeof(Delegate).IsAssignableFrom(handlerType) ? handlerType.GetMethod("Invoke") : null;
        ParameterInfo[] handlerParams = handlerInvoke?.GetParameters();
        if (handlerInvoke == null || handlerInvoke.ReturnType != typeof(double) || handlerParams.Length != 2 ||
            handlerParams[0].ParameterType != typeof(Character) || handlerParams[1].ParameterType != typeof(double))
        {
            return false;
        }
        foreach (MethodInfo method in type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static))
        {
            if (method.Name != "Add")
                continue;
            ParameterInfo[] parameters = method.GetParameters();
            if (parameters.Length > 0 && parameters[0].ParameterType == handlerType)
                return true;
        }
        return false;
    }

    private static bool IsSdwAssembly(Assembly assembly)
    {
        // Matched through BepInEx's loaded-plugin table by the GUID shown and by the assembly of
        // that plugin's instance.
        return Chainloader.PluginInfos.TryGetValue("org.bepinex.plugins.dualwield", out PluginInfo info)
            && info.Instance != null && info.Instance.GetType().Assembly == assembly;
    }

    // The combined factor of every foreign handler for this character at the
    // given speed. A handler exception is logged once per session and the
    // whole factor treated as 1.
    private static float ForeignSpeedFactor(Character character, float baseSpeed)
    {
        // Handlers are chained, each receiving the previous result. Example: with base 1.0, one
        // handler returns 1.2 and the next returns 1.5 from that, so the factor is 1.5. Non-finite
        // results give 1 and others clamp to 0.05–20, and a non-positive or NaN base speed returns
        // 1.
        if (ForeignSpeedManagers.Count == 0 || character == null || !(baseSpeed > 0.001f))
            return 1f;
        double value = baseSpeed;
        try
        {
            for (int i = 0; i < ForeignSpeedManagers.Count; i++)
                value = ForeignSpeedManagers[i].Apply(character, value);
        }
        catch (Exception ex)
        {
            if (!_foreignSpeedFailureLogged)
            {
                _foreignSpeedFailureLogged = true;
                Log.LogWarning("An AnimationSpeedManager handler failed while GCO composed attack speed; its factor is skipped. " + ex.Message);
            }
            return 1f;
        }
        double factor = value / baseSpeed;
        return double.IsNaN(factor) || double.IsInfinity(factor)
            ? 1f : Mathf.Clamp((float)factor, 0.05f, 20f);
    }

    private static float MarkSpeedManagerComposed(float speed)
    {
        // Cuts the speed to a multiple of 0.00001, then adds a marker in the following digits
        // unless one is already there. Example: 1.234567 truncates to about 1.23456 and becomes
        // about 1.2345619, whose marker digits read about 19; float precision makes these digits
        // approximate.
        float truncated = (float)(speed - speed % 0.00001);
        if (!IsSpeedManagerMarked(truncated))
            truncated += 0.0000019f;
        return truncated;
    }

    private static bool IsSpeedManagerMarked(float speed)
    {
        // Reads the two digits after the fifth decimal place. Values from 10 to 30 count as
        // marked, a band that includes the 19 added by MarkSpeedManagerComposed after float
        // rounding.
        double decimals = speed * 10000000.0 % 100.0;
        return decimals > 10.0 && decimals < 30.0;
    }

    // Records the raw backstab bonus of the attacking player's weapon so the
    // factor other mods' prefixes apply to it can be read back later.
    private static bool PushSneakBaseline(Attack attack)
    {
        // The stack has a fixed capacity. A full stack, a non-player attacker or a weapon without
        // shared data records nothing and returns false.
        if (_sneakBaselineDepth >= SneakBaselines.Length || AttackCharacterRef(attack) is not Player owner)
            return false;
        ItemDrop.ItemData.SharedData shared = attack.GetWeapon()?.m_shared;
        if (shared == null)
            return false;
        // Shared is the live item data, so TryGetOtherModsSneakFactor reads any later change to
        // its backstab bonus against this stored Value.
        SneakBaselines[_sneakBaselineDepth++] = new ZendeTraPlugin.SneakBaseline
        {
            Owner = owner, Shared = shared, Value = shared.m_backstabBonus
        };
        return true;
    }

    private static void PopSneakBaseline()
    {
        // The emptied slot is reset so it stops referencing the player and item data.
        if (_sneakBaselineDepth > 0)
            SneakBaselines[--_sneakBaselineDepth] = default;
    }

    // The factor another mod's prefix applied to the attacker's backstab
    // bonus, or 1 when none was recorded.
    private static float GetOtherModsSneakFactor(Character attacker)
    {
        return TryGetOtherModsSneakFactor(attacker, out float factor) ? factor : 1f;
    }

    private void PatchOtherModsSneakBonus()
    {
        // Each of the three attack entry points gets the Prefix and Finalizer of
        // OtherModsSneakPatches; a Harmony finalizer runs even when the patched method throws.
        PatchExactMethod(typeof(Attack), "DoMeleeAttack", Type.EmptyTypes, "Prefix", null, null, "Finalizer",
            typeof(ZendeTraPlugin.OtherModsSneakPatches), -1);
        PatchExactMethod(typeof(Attack), "DoAreaAttack", Type.EmptyTypes, "Prefix", null, null, "Finalizer",
            typeof(ZendeTraPlugin.OtherModsSneakPatches), -1);
        PatchExactMethod(typeof(Attack), "FireProjectileBurst", Type.EmptyTypes, "Prefix", null, null, "Finalizer",
            typeof(ZendeTraPlugin.OtherModsSneakPatches), -1);
    }

    // --- Enemy rotation helpers -------------------------------------------------

    private static bool IsEnemyRotationLockedAfterHitRay(Character character)
    {
        // Only characters not under player combat rules, with the setting on, can be locked. The
        // lock is the EnemyRotationLocked flag on their current attack.
        if (!ModActive || character == null || UsesPlayerCombatRules(character) || EnemyLockRotationAfterHitRay == null || !EnemyLockRotationAfterHitRay.Value)
            return false;
        Attack attackInstance = GetCurrentAttackInstance(character);
        return attackInstance != null && HasAttackFlag(attackInstance, AttackRuntimeFlags.EnemyRotationLocked);
    }

    private static void LockEnemyRotationAfterHitRayIfConfigured(object attackInstance, Character character, string source)
    {
        // Locks at most once per attack instance, and only when the character reports it is
        // attacking and this is its final attack trigger.
        if (!ModActive || attackInstance == null || character == null || UsesPlayerCombatRules(character) || EnemyLockRotationAfterHitRay == null || !EnemyLockRotationAfterHitRay.Value)
            return;
        if (!CharacterReportsInAttack(character))
            return;
        if (HasAttackFlag(attackInstance, AttackRuntimeFlags.EnemyRotationLocked) || !IsFinalAttackTrigger(character))
            return;

        // The owner is attached first, and a rotation factor of 0 is set only when AddAttackFlag
        // succeeds. Debug logging is throttled per attack instance at 0.25 s.
        SetAttackOwner(attackInstance, character);
        if (AddAttackFlag(attackInstance, AttackRuntimeFlags.EnemyRotationLocked))
        {
            SetAttackRotationFactor(attackInstance, 0f, WeaponCategory.Other, AttackRole.Primary1, "enemy post-hit-ray rotation lock");
            if (Debug(DebugMovement) && TryBeginDebugLog("enemy-lock-rotation-after-hitray:" + RuntimeHelpers.GetHashCode(attackInstance), 0.25f))
                Log.LogInfo("Enemy rotation locked after hit ray via " + source + " for " + SafeName(character) + ".");
        }
    }
}
