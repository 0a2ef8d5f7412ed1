/*
 * Runs target lock-on for the local player. AcquireLockOn takes a range from the weapon or attack,
 * scores visible eligible characters around the crosshair and stores the winner with
 * SetLockOnTarget. TryGetLockOnTarget re-checks that lock on every use and releases it through
 * ReleaseLockOn when any condition fails. The camera prefix turns the view toward the target
 * through SetMouseLook, and the postfix stores the camera offset that the rigid pitch solver reads
 * on the next frame, then places the on-screen marker. Shared static state carries the target,
 * owner, death flag, sight-loss timer and a per-frame visibility cache, and the field references
 * filled by ResolveLockOnMembers must resolve before LockOnAvailable allows their use.
 */
using System.Collections.Generic;
using HarmonyLib;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;

namespace ZendeTra;

public sealed partial class ZendeTraPlugin : BaseUnityPlugin
{
    /// <summary>
    /// Returns the signed pitch change in degrees that brings the target back inside a vertical
    /// band of the viewport, or 0 when it is already inside. A negative VerticalLeeway leaves the
    /// band as the whole viewport height from 0 to 1.
    /// </summary>
    private static float GetLockOnVerticalEdgeCorrection(Camera camera, Vector3 target)
    {
        Vector3 viewport = camera.WorldToViewportPoint(target);
        // A point behind the camera has no usable viewport y, so no correction is made.
        if (viewport.z <= 0f)
            return 0f;

        float topY = 0f;
        float bottomY = 1f;
        float limit = ActiveTargetLock.VerticalLeeway.Value;
        if (limit >= 0f)
        {
            // The leeway angle is capped at 89 degrees so the tangent stays finite; 10 degrees
            // gives a slope of about 0.176. Points at that slope above and below the camera axis,
            // one unit ahead, are projected to find the band's viewport limits.
            float slope = Mathf.Tan(Mathf.Min(89f, limit) * Mathf.Deg2Rad);
            // The point at negative slope lies below the axis, so topY ends up as the lower
            // numeric bound and bottomY as the upper bound. The clamp below relies on that order.
            topY = Mathf.Clamp01(camera.WorldToViewportPoint(camera.transform.TransformPoint(new Vector3(0f, -slope, 1f))).y);
            bottomY = Mathf.Clamp01(camera.WorldToViewportPoint(camera.transform.TransformPoint(new Vector3(0f, slope, 1f))).y);
        }
        if (viewport.y >= topY && viewport.y <= bottomY)
            return 0f;

        // A ray through the nearest band edge, at the target's own viewport x, gives the pitch the
        // target should end up at.
        Ray ray = camera.ViewportPointToRay(new Vector3(viewport.x, Mathf.Clamp(viewport.y, topY, bottomY), 0f));
        Vector3 desired = target - camera.transform.position;
        if (desired.sqrMagnitude < 0.0001f)
            return 0f;
        // DeltaAngle returns the shortest signed difference, which handles Euler wrap-around: 350
        // and 10 degrees give 20, not -340.
        float rayPitch = Quaternion.LookRotation(ray.direction).eulerAngles.x;
        float desiredPitch = Quaternion.LookRotation(desired).eulerAngles.x;
        return Mathf.DeltaAngle(rayPitch, desiredPitch);
    }

    /// <summary>
    /// Solves for the pitch change that puts the target exactly on the vertical band edge while the
    /// camera sits at an offset from the pivot, since that offset moves as the view pitches. It
    /// works only if the postfix stored LockOnCameraOffset on the previous frame, and it returns
    /// true with excess 0 when the target is already inside the band.
    /// </summary>
    private static bool TryGetLockOnRigidPitchExcess(Camera camera, Player player, Vector3 pivot, Vector3 target,
        float yaw, out float excess)
    {
        excess = 0f;
        if (LockOnCameraOffsetFrame != Time.frameCount - 1)
            return false;

        // halfH is the tangent of half the vertical field of view, narrowed to the leeway tangent
        // when a leeway is set.
        float halfH = Mathf.Tan(camera.fieldOfView * 0.5f * Mathf.Deg2Rad);
        float limit = ActiveTargetLock.VerticalLeeway.Value;
        if (limit >= 0f)
            halfH = Mathf.Min(halfH, Mathf.Tan(Mathf.Min(89f, limit) * Mathf.Deg2Rad));

        // Expresses the target relative to the pivot in a frame that already includes the yaw
        // correction planned for this frame, so the pitch is solved for the heading the player is
        // about to have.
        Vector3 target0 = Quaternion.Inverse(player.GetLookYaw() * Quaternion.Euler(0f, yaw, 0f)) * (target - pivot);
        Vector3 off = LockOnCameraOffset;
        // Checks whether, at pitch p, the target's depth in front of the offset camera is greater
        // than CloseRangeMinimumRadius. This is the same rotation about the x axis used for local
        // below.
        bool InFront(float p)
        {
            float c = Mathf.Cos(p * Mathf.Deg2Rad), s = Mathf.Sin(p * Mathf.Deg2Rad);
            return target0.z * c - target0.y * s - off.z > CloseRangeMinimumRadius;
        }

        float pitch = LockOnLookPitchRef(player);
        // Target position in camera space at the current pitch, measured from the offset camera
        // instead of the pivot.
        Vector3 local = Quaternion.Inverse(Quaternion.Euler(pitch, 0f, 0f)) * target0 - off;
        if (local.z <= CloseRangeMinimumRadius)
            return false;

        float yTan = local.y / local.z;
        if (Mathf.Abs(yTan) <= halfH)
            return true;

        // b is the band edge the target has crossed, signed like yTan. Requiring the camera-space
        // y/z to equal b reduces to fwd*cos(p) + vert*sin(p) = dist, which is hyp*cos(p -
        // baseAngle) = dist.
        float b = Mathf.Sign(yTan) * halfH;
        float fwd = target0.y - b * target0.z;
        float vert = target0.z + b * target0.y;
        float dist = off.y - b * off.z;
        float hyp = Mathf.Sqrt(fwd * fwd + vert * vert);
        // When |dist| is greater than hyp, no pitch puts the target on that edge, and a near-zero
        // hyp would make the division unstable.
        if (hyp < 0.0001f || Mathf.Abs(dist) > hyp)
            return false;

        float baseAngle = Mathf.Atan2(vert, fwd) * Mathf.Rad2Deg;
        float fromCenter = Mathf.Acos(dist / hyp) * Mathf.Rad2Deg;
        // The two solutions baseAngle ± acos(dist/hyp) become signed changes from the current
        // pitch. The swap leaves the smaller turn in ea.
        float ea = Mathf.DeltaAngle(pitch, baseAngle + fromCenter);
        float eb = Mathf.DeltaAngle(pitch, baseAngle - fromCenter);
        if (Mathf.Abs(eb) < Mathf.Abs(ea))
        {
            float t = eb;
            eb = ea;
            ea = t;
        }

        // The smaller turn is used if it keeps the target in front of the camera, otherwise the
        // larger one. If neither does, the solve fails.
        if (InFront(pitch + ea))
            excess = ea;
        else if (InFront(pitch + eb))
            excess = eb;
        else
            return false;
        return true;
    }

    /// <summary>
    /// Binds the private game fields that lock-on reads by name and stores the outcome in
    /// LockOnAvailable. GetLockOnCamera and TryGetLockOnTarget check that flag before calling these
    /// references.
    /// </summary>
    private static bool ResolveLockOnMembers()
    {
        return LockOnAvailable = TryResolveFeature("Target lock-on", () =>
        {
            LockOnColliderRef =
                NativeMemberLookup.FieldRef<Character, CapsuleCollider>("m_collider");
            LockOnCameraRef =
                NativeMemberLookup.FieldRef<GameCamera, Camera>("m_camera");
            LockOnFreeCameraRef =
                NativeMemberLookup.FieldRef<GameCamera, bool>("m_freeFly");
            LockOnCameraPlayerPosRef =
                NativeMemberLookup.FieldRef<GameCamera, Vector3>("m_playerPos");
            LockOnCameraBaseOffsetRef =
                NativeMemberLookup.FieldRef<GameCamera, Vector3>("m_currentBaseOffset");
            LockOnLookPitchRef =
                NativeMemberLookup.FieldRef<Player, float>("m_lookPitch");
            LockOnControllerPlayerRef =
                NativeMemberLookup.FieldRef<PlayerController, Player>("m_character");
            EnemyHudHudsRef =
                NativeMemberLookup.FieldRef<EnemyHud, System.Collections.IDictionary>("m_huds");
            EnemyHudHoverTimerRef =
                NativeMemberLookup.FieldRef<float>(AccessTools.Inner(typeof(EnemyHud), "HudData"), "m_hoverTimer");
        });
    }

    private static bool CanUseLockOn(Player player)
    {
        // Either the toggle setting or the hold setting is enough to enable lock-on. The remaining
        // checks block it for an unfocused window, a non-local player and states such as death,
        // cutscenes, teleporting or placement.
        return (EnableLockOn?.Value == true || EnableLockOnHold?.Value == true)
               && Application.isFocused
               && GcoGameplayEnabled
               && !LocalVanillaViking
               && player != null && player == Player.m_localPlayer
               && !player.IsDead() && !player.InCutscene() && !player.IsTeleporting() && !player.InPlaceMode();
    }

    /// <summary>
    /// Returns null without a GameCamera or while free-fly is active. Without resolved members it
    /// falls back to Utils.GetMainCamera and skips the free-fly check.
    /// </summary>
    private static Camera GetLockOnCamera()
        => GameCamera.instance == null ? null : LockOnAvailable
            ? LockOnFreeCameraRef(GameCamera.instance) ? null : LockOnCameraRef(GameCamera.instance)
            : Utils.GetMainCamera();

    private static bool IsLockOnAttackActive(Player player)
        => player.InAttack() || player.IsDrawingBow();

    private static bool IsLockOnProjectileAttack(Attack attack)
        => attack != null && attack.m_attackType == Attack.AttackType.Projectile;

    /// <summary>
    /// A spear counts as a throwing weapon when its secondary attack is a projectile and its
    /// primary is not, so it gets the ranged range even with ranged lock-on turned off.
    /// </summary>
    private static bool IsLockOnSpearThrowWeapon(ItemDrop.ItemData weapon)
    {
        ItemDrop.ItemData.SharedData shared = weapon?.m_shared;
        return shared != null && shared.m_skillType == Skills.SkillType.Spears && weapon.HaveSecondaryAttack()
               && IsLockOnProjectileAttack(shared.m_secondaryAttack) && !IsLockOnProjectileAttack(shared.m_attack);
    }

    /// <summary>
    /// Both ranges are clamped to 0..LockOnMaxRange. The ranged range is 0 unless ranged weapons
    /// are allowed or the weapon is a throwing spear. With no attack given, the result depends on
    /// the player's state and then on what the weapon can do. A weapon with both kinds of attack
    /// gets the larger range, and no weapon at all gets the melee range.
    /// </summary>
    private static float GetLockOnRange(Player player, Attack attack = null)
    {
        ItemDrop.ItemData weapon = (attack != null ? AttackWeaponRef(attack) : null) ?? player.GetCurrentWeapon();
        float rangedRange = AllowLockOnWithRangedWeapons.Value || IsLockOnSpearThrowWeapon(weapon)
            ? Mathf.Clamp(ActiveTargetLock.RangedRange.Value, 0f, LockOnMaxRange) : 0f;
        float meleeRange = Mathf.Clamp(ActiveTargetLock.MeleeRange.Value, 0f, LockOnMaxRange);
        if (attack != null)
            return IsLockOnProjectileAttack(attack) ? rangedRange : meleeRange;

        if (player.IsDrawingBow())
            return rangedRange;
        if (player.InAttack())
        {
            Attack currentAttack = GetCurrentAttackInstance(player);
            // The recursive call passes a non-null attack, so it returns from the attack branch
            // and recurses at most once.
            if (currentAttack != null)
                return GetLockOnRange(player, currentAttack);
        }

        Attack primary = weapon != null && weapon.HavePrimaryAttack() ? weapon.m_shared.m_attack : null;
        Attack secondary = weapon != null && weapon.HaveSecondaryAttack() ? weapon.m_shared.m_secondaryAttack : null;
        bool hasProjectile = IsLockOnProjectileAttack(primary) || IsLockOnProjectileAttack(secondary);
        bool hasMelee = primary != null && primary.m_attackType != Attack.AttackType.None && !IsLockOnProjectileAttack(primary)
                        || secondary != null && secondary.m_attackType != Attack.AttackType.None && !IsLockOnProjectileAttack(secondary);
        return !hasProjectile ? meleeRange : !hasMelee ? rangedRange : Mathf.Max(meleeRange, rangedRange);
    }

    private static bool IsEligibleLockOnTarget(Player player, Character target)
    {
        // Weapons flagged m_tamedOnly target only tamed characters. Other players are targets only
        // when both sides have PvP on. Player-faction and player-spawned characters are excluded,
        // and anything left must count as an enemy to BaseAI.
        if (target == null || target == player || !target.isActiveAndEnabled || target.IsDead())
            return false;
        bool tamedOnly = player.GetCurrentWeapon()?.m_shared.m_tamedOnly == true;
        if (target is Player otherPlayer)
            return !tamedOnly && player.IsPVPEnabled() && otherPlayer.IsPVPEnabled();
        if (target.IsTamed())
            return tamedOnly;
        if (tamedOnly || target.GetFaction() == Character.Faction.Players || target.GetFaction() == Character.Faction.PlayerSpawned)
            return false;
        return BaseAI.IsEnemy(player, target);
    }

    private static bool IsLockOnScreenPointVisible(Camera camera, Vector3 point)
    {
        Vector3 viewport = camera.WorldToViewportPoint(point);
        // viewport.z is the distance along the view axis in world units, so points nearer than the
        // near clip plane are rejected along with points outside the 0..1 viewport square.
        return viewport.z >= camera.nearClipPlane && viewport.x >= 0f && viewport.x <= 1f && viewport.y >= 0f && viewport.y <= 1f;
    }

    /// <summary>
    /// Casts from the camera to the point against solid and terrain layers. Hits on the player's or
    /// the target's own hierarchy do not count as cover.
    /// </summary>
    private static bool HasLockOnLineOfSight(Player player, Character target, Camera camera, Vector3 point)
    {
        if (!IsLockOnScreenPointVisible(camera, point))
            return false;
        if (LockOnCoverMask == 0)
        {
            // The mask is built once on first use and kept while it is nonzero.
            LockOnCoverMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "vehicle");
        }

        Vector3 origin = camera.transform.position;
        Vector3 delta = point - origin;
        float distance = delta.magnitude;
        if (distance <= 0.001f)
            return true;
        int count = Physics.RaycastNonAlloc(origin, delta / distance, LockOnCoverHits, distance, LockOnCoverMask,
            QueryTriggerInteraction.Ignore);
        // A full hit buffer means more hits may have been dropped, so the target is treated as
        // blocked.
        if (count == LockOnCoverHits.Length)
            return false;
        for (int index = 0; index < count; ++index)
        {
            Collider collider = LockOnCoverHits[index].collider;
            if (collider != null && !collider.transform.IsChildOf(player.transform) && !collider.transform.IsChildOf(target.transform))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Caches the line-of-sight result until the frame, camera pose or point changes. The target is
    /// not part of the cache key, so SetLockOnTarget and ReleaseLockOn set LockOnVisibilityFrame to
    /// -1 to force a fresh check.
    /// </summary>
    private static bool IsTrackedLockOnVisible(Player player, Character target, Camera camera, Vector3 point)
    {
        Transform cameraTransform = camera.transform;
        if (LockOnVisibilityFrame != Time.frameCount || LockOnVisibilityPosition != cameraTransform.position
            || LockOnVisibilityRotation != cameraTransform.rotation || LockOnVisibilityPoint != point)
        {
            LockOnVisible = HasLockOnLineOfSight(player, target, camera, point);
            LockOnVisibilityFrame = Time.frameCount;
            LockOnVisibilityPosition = cameraTransform.position;
            LockOnVisibilityRotation = cameraTransform.rotation;
            LockOnVisibilityPoint = point;
        }

        return LockOnVisible;
    }

    /// <summary>
    /// Screen position of the HUD crosshair, or the centre of the camera's pixel rect when there is
    /// no crosshair.
    /// </summary>
    private static Vector2 GetLockOnCrosshairPosition(Camera camera)
    {
        Image crosshair = Hud.instance != null ? Hud.instance.m_crosshair : null;
        if (crosshair == null)
            return camera.pixelRect.center;
        Camera uiCamera = GetLockOnUiCamera(crosshair);
        return RectTransformUtility.WorldToScreenPoint(uiCamera, crosshair.transform.position);
    }

    private static Camera GetLockOnUiCamera(Image crosshair)
    {
        Canvas canvas = crosshair.canvas != null ? crosshair.canvas.rootCanvas : null;
        // Screen-space overlay canvases need a null camera for RectTransformUtility conversions,
        // while other render modes use the canvas's world camera.
        return canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
    }

    /// <summary>
    /// Compares candidates lexicographically on squared values. With distance first, 25 beats 36
    /// whatever their screen distances, and screen distance only breaks exact ties. The other order
    /// works the same way with the roles swapped.
    /// </summary>
    private static bool IsBetterLockOnCandidate(bool distanceFirst, float screenDistance, float distance, float bestScreenDistance, float bestDistance)
    {
        return distanceFirst
            ? distance < bestDistance || distance == bestDistance && screenDistance < bestScreenDistance
            : screenDistance < bestScreenDistance || screenDistance == bestScreenDistance && distance < bestDistance;
    }

    /// <summary>
    /// A range of 0 leaves the current lock untouched. Otherwise the result of the search replaces
    /// the target, even when it is null, and resets any swap gesture. Re-acquiring after a death
    /// uses NextPriority instead of Priority.
    /// </summary>
    private static void AcquireLockOn(Player player, Camera camera, Attack attack = null, bool afterDeath = false)
    {
        float range = GetLockOnRange(player, attack);
        if (range <= 0f)
            return;
        LockOnPriority priority = (afterDeath ? ActiveTargetLock.NextPriority : ActiveTargetLock.Priority).Value;
        bool distanceFirst = priority == LockOnPriority.DistanceFirst;
        Character target = FindLockOnCandidate(player, camera, range, GetLockOnCrosshairPosition(camera), Vector2.zero, null,
            distanceFirst, out float bestDistance);
        SetLockOnTarget(player, target);
        ResetLockOnSwapInput();
        if (IsDebugLogChannelEnabled("LockOn"))
            WriteDebugEvent("LockOn", target != null
                ? $"Acquired {SafeName(target)} ({(distanceFirst ? "distance first" : "centre first")}), distance={Mathf.Sqrt(bestDistance):0.0}m, range={range:0.0}m."
                : "No eligible visible target in range.");
    }

    /// <summary>
    /// Scans every character for the best eligible, in-range, on-screen candidate measured from
    /// screenOrigin, skipping excluded. Cheap checks run first, and the raycast line-of-sight test
    /// runs only for a candidate that would beat the current best. bestDistance comes back squared
    /// and stays at infinity when nothing is found.
    /// </summary>
    private static Character FindLockOnCandidate(Player player, Camera camera, float range, Vector2 screenOrigin, Vector2 direction, Character excluded, bool distanceFirst, out float bestDistance)
    {
        Vector3 center = player.GetCenterPoint();
        float bestScore = float.PositiveInfinity;
        bestDistance = float.PositiveInfinity;
        Character best = null;
        bool hasDirection = direction.sqrMagnitude > 0f;
        List<Character> characters = Character.GetAllCharacters();
        for (int index = 0; index < characters.Count; ++index)
        {
            Character target = characters[index];
            if (target == excluded || !IsEligibleLockOnTarget(player, target))
                continue;
            Vector3 point = target.GetCenterPoint();
            float distance = (point - center).sqrMagnitude;
            if (distance > range * range || !IsLockOnScreenPointVisible(camera, point))
                continue;
            Vector2 screen = (Vector2)camera.WorldToScreenPoint(point) - screenOrigin;
            float screenDistance = screen.sqrMagnitude;
            // With a direction, only candidates in the pointed direction pass. For a unit-length
            // direction the test keeps offsets within 60 degrees of it, because the dot product
            // must be at least half the offset length, which is a cosine of 0.5 or more.
            if (hasDirection && (screenDistance <= 0.001f || Vector2.Dot(screen, direction) < 0.5f * Mathf.Sqrt(screenDistance)))
                continue;
            if (IsBetterLockOnCandidate(distanceFirst, screenDistance, distance, bestScore, bestDistance)
                && HasLockOnLineOfSight(player, target, camera, point))
            {
                best = target;
                bestScore = screenDistance;
                bestDistance = distance;
            }
        }
        return best;
    }

    /// <summary>
    /// Installs a new target and clears the per-target state: death flag, visibility cache,
    /// sight-loss timer and idle turning. The owner is recorded only for a non-null target.
    /// </summary>
    private static void SetLockOnTarget(Player player, Character target)
    {
        LockOnTarget = target;
        LockOnOwner = target != null ? player : null;
        LockOnTargetDied = false;
        LockOnVisibilityFrame = -1;
        LockOnSightLostAt = -1f;
        LockOnIdleTurning = false;
        UpdateLockOnCrosshairVisibility();
    }

    /// <summary>
    /// Sets the death flag when called for the locked character, and the next TryGetLockOnTarget
    /// call reads it.
    /// </summary>
    public static void LockOnTargetDeathPrefix(Character __instance)
    {
        if (__instance == LockOnTarget)
            LockOnTargetDied = true;
    }

    private static void ReleaseLockOn(string reason)
    {
        // ReferenceEquals bypasses Unity's overloaded null check, so a target whose object was
        // destroyed still counts as a lock being released and gets logged.
        bool released = !ReferenceEquals(LockOnTarget, null);
        LockOnTarget = null;
        LockOnOwner = null;
        LockOnTargetDied = false;
        LockOnVisibilityFrame = -1;
        LockOnSightLostAt = -1f;
        LockOnIdleTurning = false;
        ResetLockOnSwapInput();
        UpdateLockOnCrosshairVisibility();
        HideLockOnVisuals();
        if (released && IsDebugLogChannelEnabled("LockOn"))
            WriteDebugEvent("LockOn", "Released: " + reason);
    }

    /// <summary>
    /// Validates the current lock in order: feature and player, a lock existing, gameplay
    /// availability and ownership, death, eligibility, collider, weapon range, then range and sight
    /// with a grace period. Every failure releases the lock. On success, bounds holds the target
    /// collider's world bounds.
    /// </summary>
    private static bool TryGetLockOnTarget(Player player, Attack attack, out Bounds bounds)
    {
        bounds = default;
        if (!LockOnAvailable || player != Player.m_localPlayer)
            return false;
        if (ReferenceEquals(LockOnTarget, null))
            return false;
        Camera camera = GetLockOnCamera();
        if (!CanUseLockOn(player) || !IsLockOnInputOwnerActive() || player != LockOnOwner || camera == null || !GcoPlayerCanTakeGameplayInput(player))
        {
            ReleaseLockOn("local gameplay unavailable");
            return false;
        }
        Character target = LockOnTarget;
        // A destroyed target compares equal to null under Unity's overloaded operator. It counts
        // as dead only when no sight-loss countdown is running. During a countdown it fails the
        // eligibility check below instead.
        if (LockOnTargetDied || (target != null ? target.IsDead() || target.GetHealth() <= 0f : LockOnSightLostAt < 0f))
        {
            ReleaseLockOn("target died");
            if (ActiveTargetLock.Death.Value == LockOnDeathMode.FindNextTarget)
                AcquireLockOn(player, camera, attack, afterDeath: true);
            // Re-reads the target after a possible re-acquire. If none was found, it is null and
            // the eligibility check releases and returns false.
            target = LockOnTarget;
        }
        if (!IsEligibleLockOnTarget(player, target))
        {
            ReleaseLockOn("target no longer eligible");
            return false;
        }
        CapsuleCollider collider = LockOnColliderRef(target);
        if (collider == null || !collider.enabled)
        {
            ReleaseLockOn("target collider unavailable");
            return false;
        }
        bounds = collider.bounds;
        float range = GetLockOnRange(player, attack);
        if (range <= 0f)
        {
            ReleaseLockOn("current weapon or attack does not allow target lock-on");
            return false;
        }

        bool inRange = (bounds.center - player.GetCenterPoint()).sqrMagnitude <= range * range;
        // The grace timer starts on the first frame the target is out of range or hidden, and the
        // lock is dropped once FocusTime seconds of unscaled time have passed. Seeing the target
        // again clears the timer.
        if (!inRange || !IsTrackedLockOnVisible(player, target, camera, bounds.center))
        {
            if (LockOnSightLostAt < 0f)
            {
                LockOnSightLostAt = Time.unscaledTime;
                if (IsDebugLogChannelEnabled("LockOn"))
                    WriteDebugEvent("LockOn", $"Focus countdown started: {(inRange ? "obstructed or off screen" : "out of range")}; grace={ActiveTargetLock.FocusTime.Value:0.00}s.");
            }
            if (Time.unscaledTime - LockOnSightLostAt >= ActiveTargetLock.FocusTime.Value)
            {
                ReleaseLockOn((inRange ? "focus lost: obstructed or off screen" : "focus lost: out of range"));
                return false;
            }
        }
        else
        {
            if (LockOnSightLostAt >= 0f && IsDebugLogChannelEnabled("LockOn"))
                WriteDebugEvent("LockOn", $"Focus recovered after {Time.unscaledTime - LockOnSightLostAt:0.00}s; countdown cleared.");
            LockOnSightLostAt = -1f;
        }
        return true;
    }

    /// <summary>
    /// Turns the player's view toward the locked target before the camera updates. Yaw is either
    /// eased by a frame-rate-independent fraction 1 - exp(-12*dt), about 18% of the error at 60
    /// fps, or handled by LockOnYawEdge in rigid mode. Pitch uses the viewport band in soft mode or
    /// the offset-aware solver in rigid mode.
    /// </summary>
    public static void LockOnCameraPrefix(GameCamera __instance, float dt)
    {
        if (LockOnTarget == null || ActiveTargetLock.CameraFollow?.Value != true || LockOnFreeCameraRef(__instance))
            return;
        Player player = Player.m_localPlayer;
        if (player == null || !TryGetLockOnTarget(player, null, out _))
            return;
        Character target = LockOnTarget;
        Vector3 point = LockOnCameraPoint.Track(target, GetLockOnDrawnCenter(target), 0.05f);
        // Errors are measured from the camera's view pivot, not the player's centre, so they match
        // what the camera sees.
        Vector3 baseVcam = GetLockOnViewPivot(__instance, player);
        Vector3 desired = point - baseVcam;
        if (desired.sqrMagnitude < 0.0001f)
            return;

        float errYaw = GetLockOnHorizontalCorrection(Mathf.DeltaAngle(player.GetLookYaw().eulerAngles.y, Quaternion.LookRotation(desired).eulerAngles.y));
        bool rigidHorizontal = ActiveTargetLock.RigidHorizontalLeeway.Value;
        bool rigidVertical = ActiveTargetLock.RigidVerticalLeeway.Value;
        float inputYaw = rigidHorizontal
            ? LockOnYawEdge.Correct(target, errYaw, dt)
            : errYaw * (1f - Mathf.Exp(-12f * Mathf.Max(0f, dt)));

        Camera camera = GetLockOnCamera();
        float inputPitch = 0f;
        // The rigid solver gets inputYaw so it can solve pitch for the heading after this frame's
        // yaw turn. It returns false, leaving pitch at 0, when the previous frame stored no
        // offset.
        if (camera != null && !rigidVertical)
            inputPitch = GetLockOnVerticalEdgeCorrection(camera, point);
        else if (camera != null && TryGetLockOnRigidPitchExcess(camera, player, baseVcam, point, inputYaw, out float errPitch))
            inputPitch = LockOnPitchEdge.Correct(target, errPitch, dt);

        if (Mathf.Abs(inputYaw) > 0.001f || Mathf.Abs(inputPitch) > 0.001f)
        {
            if (IsDebugLogChannelEnabled("LockOn") && Time.unscaledTime >= LockOnCameraLogAt)
            {
                LockOnCameraLogAt = Time.unscaledTime + 0.5f;
                WriteDebugEvent("LockOn", $"Camera follow correction: yaw={inputYaw:0.00}, pitch={inputPitch:0.00} degrees, "
                    + (rigidHorizontal ? $"rigid horizontal edge, turn slack={LockOnYawEdge.Slack:0.00}" : "soft horizontal edge")
                    + (rigidVertical ? $", rigid vertical edge, turn slack={LockOnPitchEdge.Slack:0.00}" : ", soft vertical edge")
                    + $"; horizontal total leeway={ActiveTargetLock.HorizontalLeeway.Value:0.00}, vertical leeway={ActiveTargetLock.VerticalLeeway.Value:0.00}.");
            }
        }
        // Pitch is negated to match SetMouseLook's vertical axis. The call runs even when both
        // inputs are near zero.
        player.SetMouseLook(new Vector2(inputYaw, -inputPitch));
    }

    /// <summary>
    /// On a ship or while attached, the pivot is the player's transform position. Otherwise it is
    /// the camera's stored player position. The camera's current base offset is added in both
    /// cases.
    /// </summary>
    private static Vector3 GetLockOnViewPivot(GameCamera camera, Player player)
        => (player.GetStandingOnShip() != null || player.IsAttached()
               ? player.transform.position
               : LockOnCameraPlayerPosRef(camera)) + LockOnCameraBaseOffsetRef(camera);

    /// <summary>
    /// World-space centre of the target's capsule collider. Callers use it only after
    /// TryGetLockOnTarget has confirmed the collider exists and is enabled.
    /// </summary>
    private static Vector3 GetLockOnDrawnCenter(Character target)
    {
        CapsuleCollider collider = LockOnColliderRef(target);
        return collider.transform.TransformPoint(collider.center);
    }

    public static void LockOnCameraPostfix(GameCamera __instance)
    {
        if (ReferenceEquals(LockOnTarget, null))
            return;
        Player player = Player.m_localPlayer;
        if (player == null || !TryGetLockOnTarget(player, null, out Bounds bounds))
            return;
        if (ActiveTargetLock.CameraFollow?.Value == true && ActiveTargetLock.RigidVerticalLeeway.Value
            && !LockOnFreeCameraRef(__instance))
        {
            // Stores the camera position relative to the pivot in the eye's rotation frame and
            // stamps the frame, so the rigid pitch solver can use it on the next frame only.
            LockOnCameraOffset = Quaternion.Inverse(player.m_eye.rotation)
                * (__instance.transform.position - GetLockOnViewPivot(__instance, player));
            LockOnCameraOffsetFrame = Time.frameCount;
        }
        UpdateLockOnDot(GetLockOnDrawnCenter(LockOnTarget));
    }

    /// <summary>
    /// Places the lock-on visual at the target's screen position inside the crosshair's parent
    /// rect, and hides all visuals when the HUD, camera or crosshair is unavailable or the point is
    /// off screen. It either mirrors the native crosshair or draws a custom marker, with an
    /// optional bow-draw mirror in both cases.
    /// </summary>
    private static void UpdateLockOnDot(Vector3 point)
    {
        Hud hud = Hud.instance;
        Camera camera = GetLockOnCamera();
        if (hud == null || camera == null || !hud.IsVisible() || Hud.IsUserHidden() || hud.m_crosshair == null
            || !IsLockOnScreenPointVisible(camera, point))
        {
            HideLockOnVisuals();
            return;
        }

        RectTransform parent = hud.m_crosshair.transform.parent as RectTransform;
        if (parent == null || !RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, camera.WorldToScreenPoint(point),
                GetLockOnUiCamera(hud.m_crosshair), out Vector2 position))
        {
            HideLockOnVisuals();
            return;
        }
        bool useCrosshair = UseCrosshairAsLockOnVisual.Value;
        bool vanillaCrosshair = useCrosshair && UseVanillaCrosshair.Value;
        // The bow-draw mirror follows the target only while an arrow is charging and the native
        // bow crosshair would be shown. Its fill comes from ArrowChargeDraw clamped to 0..1.
        bool showBowDraw = (BowDrawRingOnTarget.Value || vanillaCrosshair) && ArrowChargeDraw > 0f
            && IsNativeCrosshairShown(hud.m_crosshairBow, LockOnHiddenBowCrosshair, LockOnBowCrosshairWasEnabled);
        LockOnBowCrosshairMirror = MirrorLockOnCrosshair(LockOnBowCrosshairMirror, parent, hud.m_crosshairBow, showBowDraw,
            position, "GCO Target lock-on Bow Crosshair", Mathf.Clamp01(ArrowChargeDraw));
        if (vanillaCrosshair)
        {
            LockOnMarker.Hide();
            LockOnCrosshairMirror = MirrorLockOnCrosshair(LockOnCrosshairMirror, parent, hud.m_crosshair,
                IsNativeCrosshairShown(hud.m_crosshair, LockOnHiddenCrosshair, LockOnCrosshairWasEnabled), position, "GCO Target lock-on Crosshair", -1f);
            return;
        }
        HideLockOnCrosshairMirror(LockOnCrosshairMirror);
        // In crosshair mode the marker is shown only when the native crosshair would be visible.
        if (useCrosshair && !IsNativeCrosshairShown(hud.m_crosshair, LockOnHiddenCrosshair, LockOnCrosshairWasEnabled))
        {
            LockOnMarker.Hide();
            return;
        }
        ReticleConfig style = useCrosshair ? CrosshairSettings : LockOnSymbolSettings;
        // A change of style source marks the marker dirty before Ensure is called, so it is
        // rebuilt with the new style.
        if (style != LockOnMarkerSource)
        {
            LockOnMarkerSource = style;
            LockOnMarker.Dirty = true;
        }
        LockOnMarker.Ensure(parent, hud.m_crosshair.gameObject.layer, style, "GCO Target lock-on Marker");
        LockOnMarker.Image.rectTransform.anchoredPosition = position;
        LockOnMarker.SetSpread(style, useCrosshair ? RangedSpreadLocalRadius : -1f);
        if (!LockOnMarker.Image.gameObject.activeSelf)
            LockOnMarker.Image.gameObject.SetActive(true);
    }

    /// <summary>
    /// Clears hold input first, then releases the lock, which also hides the visuals, before
    /// disposing of them and the custom crosshair.
    /// </summary>
    private static void ShutdownLockOn()
    {
        ResetLockOnHoldInput("shutdown");
        ReleaseLockOn("shutdown");
        DisposeLockOnVisuals();
        ShutdownCustomCrosshair();
    }

    /// <summary>
    /// Clears the swap gesture state, including travel, latch, origin and chosen candidate, so a
    /// new or released lock starts without a half-made swap.
    /// </summary>
    private static void ResetLockOnSwapInput()
    {
        LockOnSwapTravel = Vector2.zero;
        LockOnLastLookAt = -1f;
        LockOnSwapLatched = false;
        LockOnSwapOrigin = null;
        LockOnSwapCandidate = null;
        LockOnSwapCandidateChosen = false;
    }

}
