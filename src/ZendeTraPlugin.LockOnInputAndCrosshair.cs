using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using GUIFramework;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using static ZendeTra.NativeMemberLookup;
using Stopwatch = System.Diagnostics.Stopwatch;
using Object = UnityEngine.Object;

namespace ZendeTra
{
    public sealed partial class ZendeTraPlugin : BaseUnityPlugin
    {
        #region target lock-on configuration
        private ConfigEntry<bool> BindLockOnDropCompensationConfig()
        {
            return BindConfig(LockOnSection,
                "CompensateProjectileDrop",
                DefaultCompensateProjectileDrop(),
                "Locked shots aim at the target's centre and leave high enough for their drop to carry them there, by each shot's speed (a partial draw is slower), gravity, drag and launch angle: bows, crossbows, throws, bombs and staffs. Out of reach, a shot leaves at 45 degrees; spread still applies, a moving target is not led. Off: bolts and staff shots aim at the centre, others three quarters up it. Shared by toggle and hold lock-on; not set by weapon YAML. Be a vanilla Viking disables lock-on. Server-authoritative when Sync config is On; recommended On (also when an older config lacks it), vanilla Off.");
        }

        private static bool ResolveLockOnDropCompensationMembers()
        {
            // The assignment keeps the result, so availability is read later without resolving
            // again.
            return LockOnDropCompensationAvailable = TryResolveFeature("Compensate projectile drop", () =>
            {
                LockOnShotAmmoRef = FieldRef<Attack, ItemDrop.ItemData>("m_ammoItem");
                LockOnShotDrawRef = FieldRef<Attack, float>("m_attackDrawPercentage");
            });
        }

        /// <summary>
        /// Off whenever the field accessors did not resolve, whatever the setting says.
        /// </summary>
        private static bool IsLockOnDropCompensationOn()
        {
            return LockOnDropCompensationAvailable && CompensateProjectileDrop != null && CompensateProjectileDrop.Value;
        }

        // The aim a locked shot takes instead of the native one: at the target's centre, raised by
        // the elevation that brings the shot's drop back to that height. Close targets and attacks
        // that fire along the character's facing aim straight at the centre.
        private static Vector3 ResolveLockOnCompensatedAim(Attack attack, Vector3 origin, Vector3 centre, Vector3 nativeAim)
        {
            Vector3 toTarget = centre - origin;
            // Horizontal reach only; the height difference goes into the elevation.
            float distance = Mathf.Sqrt(toTarget.x * toTarget.x + toTarget.z * toTarget.z);
            if (distance < CloseRangeMinimumRadius || attack.m_useCharacterFacing)
            {
                // A near-zero offset has no direction to normalise, so the native aim stands.
                return toTarget.sqrMagnitude > 0.0001f ? toTarget.normalized : nativeAim;
            }

            GetLockOnShotFlight(attack, out float speed, out float gravity, out float drag);
            bool reachable = true;
            float elevation;
            // Without speed or gravity there is no drop to correct, so the shot aims along the
            // straight line.
            if (speed <= 0f || gravity <= 0f)
            {
                elevation = Mathf.Atan2(toTarget.y, distance);
            }
            else if (!(reachable = TrySolveLockOnElevation(distance, toTarget.y, speed, gravity, drag, Time.fixedDeltaTime, out elevation)))
            {
                // Out of reach: leave at the configured fallback angle.
                elevation = LockOnOutOfReachElevation;
            }
            // The attack's launch angle is added on top of the solved elevation. The clamp keeps
            // the pitch just short of straight down (−1.553343 rad, about −89 degrees) and no
            // steeper upward than LockOnSteepestAim.
            float pitch = Mathf.Clamp(elevation + attack.m_launchAngle * Mathf.Deg2Rad,
                -1.553343f, LockOnSteepestAim);
            if (ShouldLogDebug("LockOn", "drop-compensation", 0.5f))
            {
                WriteDebugEvent("LockOn",
                    $"Compensate projectile drop: {speed:0.0} m/s, gravity {gravity:0.00}, drag {drag:0.000}; " +
                    $"target {distance:0.0} m away, {toTarget.y:0.0} m up; leaves at {elevation * Mathf.Rad2Deg:0.00} degrees" +
                    (reachable ? "" : " (out of reach)") +
                    $", aimed {pitch * Mathf.Rad2Deg:0.00} with the launch angle {attack.m_launchAngle:0.0}.");
            }

            // Scaling the horizontal offset by cos(pitch)/distance and using sin(pitch) for y
            // yields a unit-length direction.
            float horizontal = Mathf.Cos(pitch) / distance;
            return new Vector3(toTarget.x * horizontal, Mathf.Sin(pitch), toTarget.z * horizontal);
        }

        // What a fresh attack's shot flies at: the projectile fired, the draw-dependent muzzle
        // speed, and the projectile's gravity and drag. An ammo projectile overrides the attack's
        // own and adds its velocities.
        private static void GetLockOnShotFlight(Attack attack, out float speed, out float gravity, out float drag)
        {
            GameObject projectile = attack.m_attackProjectile;
            float baseVelocity = attack.m_projectileVel;
            float minimumVelocity = attack.m_projectileVelMin;
            AnimationCurve curve = attack.m_drawVelocityCurve;
            ItemDrop.ItemData ammo = LockOnShotAmmoRef.Invoke(attack);
            Attack ammoAttack = ammo?.m_shared?.m_attack;
            // This uses Unity's object truth test. Ammo without a projectile leaves the attack's
            // own projectile, velocities and curve.
            if (ammoAttack != null && ammoAttack.m_attackProjectile)
            {
                projectile = ammoAttack.m_attackProjectile;
                baseVelocity += ammoAttack.m_projectileVel;
                minimumVelocity += ammoAttack.m_projectileVelMin;
                curve = ammoAttack.m_drawVelocityCurve;
            }
            float draw = LockOnShotDrawRef.Invoke(attack);
            // A drawn bow interpolates from minimum to base speed by the draw, through the curve
            // when there is one. Example: minimum 2, base 60 and half draw with no curve give 31
            // m/s. A random-velocity attack is aimed for the midpoint of its range.
            speed = attack.m_bowDraw
                ? Mathf.Lerp(minimumVelocity, baseVelocity, curve != null ? curve.Evaluate(draw) : draw)
                : attack.m_randomVelocity ? (minimumVelocity + baseVelocity) * 0.5f : baseVelocity;
            // A projectile without a Projectile component reports zero gravity, so the caller aims
            // in a straight line.
            Projectile shot = projectile != null ? projectile.GetComponent<Projectile>() : null;
            gravity = shot != null ? shot.m_gravity : 0f;
            drag = shot != null ? shot.m_drag : 0f;
        }

        // The elevation that lands a shot with the given horizontal reach, height and speed: starts
        // from the drag-free solution, flies it with drag, and refines the aimed-at height with a
        // secant search on the arrival error, keeping the best elevation found.
        private static bool TrySolveLockOnElevation(float distance, float height, float speed, float gravity, float drag, float step, out float elevation)
        {
            // Without drag, the analytic answer is final. With drag it is only the starting guess,
            // and unreachable stays unreachable.
            if (!TrySolveLockOnDragFreeElevation(distance, height, speed, gravity, step, out elevation))
            {
                return false;
            }
            if (drag <= 0f)
            {
                return true;
            }
            // The search moves the height handed to the drag-free solver, not the elevation
            // itself. It starts from the real height.
            float target = height;
            float previousTarget = 0f;
            float previousError = 0f;
            float best = elevation;
            float bestError = float.MaxValue;
            for (int iteration = 0; iteration < 8; iteration++)
            {
                // && binds tighter than ||. The first pass reuses the elevation already solved,
                // later passes re-solve for the moved target, and every pass is flown.
                if (iteration > 0 && !TrySolveLockOnDragFreeElevation(distance, target, speed, gravity, step, out elevation) ||
                    !TryFlyLockOnShot(distance, speed, gravity, drag, step, elevation, out float arrived))
                {
                    break;
                }
                float error = arrived - height;
                if (Mathf.Abs(error) < bestError)
                {
                    bestError = Mathf.Abs(error);
                    best = elevation;
                }
                if (bestError < LockOnDragHit)
                {
                    break;
                }
                // The first step, or a repeated error, shifts the target by the whole error. Later
                // steps are secants through the last two (target, error) pairs; the equal-error
                // case avoids a division by zero.
                float next = iteration == 0 || error == previousError
                    ? target - error
                    : target - error * (target - previousTarget) / (error - previousError);
                previousTarget = target;
                previousError = error;
                target = next;
            }
            // The best pass is kept even when later passes did worse.
            elevation = best;
            // This succeeds only when the best arrival lies within 0.25 m of the height. Otherwise
            // the caller uses the out-of-reach angle.
            return bestError <= 0.25f;
        }

        // The ballistic elevation for reach and height (positive up), assuming no drag; false when
        // the speed cannot reach the target.
        private static bool TrySolveLockOnDragFreeElevation(float distance, float height, float speed, float gravity, float step, out float elevation)
        {
            // p is the drop a level shot would have at this reach, g·d²/(2v²). With slope s = tan
            // θ, the path height at reach d is d·s − p(1 + s²), so the aim solves p·s² − d·s + (p
            // + h) = 0. Example: g 9.81, d 20 m and v 40 m/s give p ≈ 1.23 m.
            float projected = gravity * distance * distance / (2f * speed * speed);
            float slope = 0f;
            float target = height;
            // A few rounds restate the target height with the extra drop of the stepped flight.
            for (int round = 0; round < 3; round++)
            {
                float minus = projected + target;
                // A negative discriminant means no elevation reaches this height at this speed.
                float radicand = distance * distance - 4f * projected * minus;
                if (radicand < 0f)
                {
                    elevation = 0f;
                    return false;
                }
                // The lower, flatter root, written as 2(p + h)/(d + √r) so it never divides by a
                // small p. Example above with h 0: r ≈ 394 and slope ≈ 2.45 / 39.85 ≈ 0.0615,
                // about 3.5 degrees.
                slope = 2f * minus / (distance + Mathf.Sqrt(radicand));
                // The stepped flight changes velocity before position, so over the flight time
                // d·√(1 + s²)/v it falls about ½·g·step·time below the smooth arc. The next round
                // aims that much higher; with a 0.02 s step the example adds about 0.049 m.
                target = height + 0.5f * gravity * step * distance * Mathf.Sqrt(1f + slope * slope) / speed;
            }
            elevation = Mathf.Atan(slope);
            return true;
        }

        // Steps a shot with gravity and drag at a fixed step. Reports the height where it closes
        // the distance, or false once it stops moving outward or runs out of steps.
        private static bool TryFlyLockOnShot(float distance, float speed, float gravity, float drag, float step, float elevation, out float height)
        {
            float outward = speed * Mathf.Cos(elevation);
            float vertical = speed * Mathf.Sin(elevation);
            float travelled = 0f;
            float riseTravelled = 0f;
            int steps = LockOnFlightSteps;
            // Bounded by LockOnFlightSteps. The loop also ends when drag strong enough to reverse
            // the outward speed has done so.
            while (outward > 0f && steps-- > 0)
            {
                // Gravity comes before drag, and drag before the move; this is the order the
                // drag-free solver's extra-drop term allows for.
                vertical -= gravity * step;
                // Each component loses the fraction speed·drag·step, so drag grows with the square
                // of the speed. A fraction of 1 or more stops or reverses the outward motion.
                float opposing = Mathf.Sqrt(outward * outward + vertical * vertical) * drag * step;
                outward -= opposing * outward;
                vertical -= opposing * vertical;
                float next = travelled + outward * step;
                float nextRise = riseTravelled + vertical * step;
                if (next >= distance)
                {
                    // The height at the exact reach, interpolated linearly between the last two
                    // steps.
                    height = riseTravelled + (nextRise - riseTravelled) * (distance - travelled) / (next - travelled);
                    return true;
                }
                travelled = next;
                riseTravelled = nextRise;
            }
            height = 0f;
            return false;
        }

        // The hold key, or the controller's lock-on binding.
        private static bool IsLockOnHoldDown()
        {
            KeyCode key = LockOnHoldKey?.Value ?? KeyCode.None;
            // && binds tighter than ||, so the controller binding still counts when no key is set.
            return key != KeyCode.None && ZInput.GetKey(key, false) || ControllerLockOnHeld();
        }

        // Hold-owned while the hold is down; once released, toggle mode owns input again only when
        // the hold took over a toggle target.
        private static bool IsLockOnInputOwnerActive()
        {
            if (LockOnHoldActive)
            {
                // After release, input stays hold-owned only if the hold took over a toggle target
                // and toggle mode is on.
                return (EnableLockOnHold?.Value ?? false) && IsLockOnHoldDown() || LockOnHoldReturnsToToggle && (EnableLockOn?.Value ?? false);
            }
            return EnableLockOn?.Value ?? false;
        }

        private static void ResetLockOnHoldInput(string reason)
        {
            if (LockOnHoldActive)
            {
                // The session must end before the flags are cleared, while they still tell it
                // whether to return or release the target.
                EndLockOnHold(reason);
            }
            // Clearing the initialised flag makes the next frame take the current key state as its
            // baseline. A key still held after a reset therefore does not count as a fresh press.
            LockOnHoldInputInitialized = LockOnHoldWasDown = LockOnHoldActive = false;
        }

        // Returns a target the hold took over to toggle mode, or releases the hold's own target.
        private static void EndLockOnHold(string reason)
        {
            // Read before the flags are cleared below, because it depends on the takeover flag.
            bool toggleTarget = LockOnHoldReturnsToToggle && (EnableLockOn?.Value ?? false) && LockOnTarget != null;
            LockOnHoldActive = LockOnHoldReturnsToToggle = false;
            if (toggleTarget)
            {
                LockOnSightLostAt = -1f;
                ResetLockOnSwapInput();
                if (IsDebugLogChannelEnabled("LockOn"))
                {
                    WriteDebugEvent("LockOn", "Hold ended (" + reason + "); the target returns to toggle mode.");
                }
            }
            else
            {
                ReleaseLockOn(reason);
            }
        }

        private static void OnLockOnInputConfigChanged(ConfigEntryBase entry)
        {
            if (entry == EnableLockOnHold || entry == LockOnHoldKey)
            {
                ResetLockOnHoldInput("hold preference changed; release and press again");
                return;
            }
            // Turning toggle mode off during a hold leaves the target to the hold. When the hold
            // ends, it releases the target because toggle mode is off.
            if (entry == EnableLockOn && !EnableLockOn.Value && !LockOnHoldActive)
            {
                ReleaseLockOn("toggle mode disabled");
            }
        }

        // Per frame: a fresh hold press starts a hold session (taking over a toggle target if one
        // is held), releasing it ends the session; otherwise the toggle key acquires or releases.
        private static void ProcessLockOnInput()
        {
            if (!LockOnAvailable)
            {
                return;
            }
            Player player = Player.m_localPlayer;
            Camera camera = CanUseLockOn(player) ? GetLockOnCamera() : null;
            if (camera == null || !GcoPlayerCanTakeGameplayInput(player))
            {
                ResetLockOnHoldInput("gameplay input unavailable");
                if (LockOnTarget != null)
                {
                    ReleaseLockOn("disabled or gameplay input unavailable");
                }
                return;
            }

            bool holdDown = (EnableLockOnHold?.Value ?? false) && IsLockOnHoldDown();
            // On the first frame after a reset, the current state counts as already seen.
            if (!LockOnHoldInputInitialized)
            {
                LockOnHoldWasDown = holdDown;
                LockOnHoldInputInitialized = true;
            }
            bool holdPressed = holdDown && !LockOnHoldWasDown;
            LockOnHoldWasDown = holdDown;
            // The release frame does nothing more, so the toggle key is not read on the same
            // frame.
            if (LockOnHoldActive && !holdDown)
            {
                EndLockOnHold("hold released");
                if (IsDebugLogChannelEnabled("LockOn"))
                {
                    WriteDebugEvent("LockOn", "Hold session ended; a fresh press can acquire again.");
                }
                return;
            }

            if (holdDown)
            {
                // Only the press edge acts. A key that stays held keeps the session without
                // acquiring again.
                if (holdPressed)
                {
                    LockOnHoldActive = true;
                    LockOnHoldReturnsToToggle = LockOnTarget != null;
                    LockOnSightLostAt = -1f;
                    ResetLockOnSwapInput();
                    if (IsDebugLogChannelEnabled("LockOn"))
                    {
                        WriteDebugEvent("LockOn", LockOnHoldReturnsToToggle
                            ? "Hold took over the toggle target; release returns it to toggle mode."
                            : "Hold pressed: one acquisition attempt.");
                    }
                    // A taken-over toggle target is kept. Only a hold that starts without a target
                    // tries to acquire, once per press.
                    if (!LockOnHoldReturnsToToggle)
                    {
                        AcquireLockOn(player, camera, null, false);
                    }
                }
            }
            else if (EnableLockOn.Value)
            {
                if (IsConfiguredKeyDown(LockOnKey, "target lock-on") || ControllerLockOnPressed())
                {
                    if (LockOnTarget != null)
                    {
                        ReleaseLockOn("toggle pressed");
                    }
                    else
                    {
                        AcquireLockOn(player, camera, null, false);
                    }
                }
            }

            if (LockOnTarget != null)
            {
                // Rechecks the held target every frame; the bounds are not needed here.
                TryGetLockOnTarget(player, null, out Bounds _);
            }
        }

        /// <summary>
        /// Hold settings apply for the whole hold session, including while a taken-over toggle
        /// target is held.
        /// </summary>
        private static TargetLockConfig ActiveTargetLock => LockOnHoldActive ? HoldTargetLock : ToggleTargetLock;

        // Toggle mode reads the main settings; hold mode shares the ranges and binds its own copy
        // of everything else.
        private void BindTargetLockModes()
        {
            ToggleTargetLock = new TargetLockConfig
            {
                MeleeRange = MeleeLockOnRange,
                RangedRange = RangedLockOnRange,
                FocusTime = FocusLossTime,
                HorizontalLeeway = LockOnHorizontalCameraLeeway,
                VerticalLeeway = LockOnVerticalCameraLeeway,
                RigidHorizontalLeeway = LockOnRigidHorizontalLeeway,
                RigidVerticalLeeway = LockOnRigidVerticalLeeway,
                CameraFollow = LockOnCamera,
                CameraSwap = SwapTargetWithCameraMovement,
                Death = LockOnTargetDeath,
                Priority = LockOnTargetPriority,
                NextPriority = LockOnNextTargetPriority,
                TurnTowardTarget = LockOnTurnTowardTarget
            };
            // Both modes share the same range entries, so a range change applies to both. Hold's
            // focus time is bound host-controlled and keeps the toggle entry's sync note.
            HoldTargetLock = new TargetLockConfig
            {
                MeleeRange = MeleeLockOnRange,
                RangedRange = RangedLockOnRange,
                FocusTime = BindHoldTargetLockEntry(FocusLossTime, true),
                HorizontalLeeway = BindHoldTargetLockEntry(LockOnHorizontalCameraLeeway, 0f, "default 0 degrees, none either side"),
                RigidHorizontalLeeway = BindHoldTargetLockEntry(LockOnRigidHorizontalLeeway),
                VerticalLeeway = BindHoldTargetLockEntry(LockOnVerticalCameraLeeway),
                RigidVerticalLeeway = BindHoldTargetLockEntry(LockOnRigidVerticalLeeway),
                CameraFollow = BindHoldTargetLockEntry(LockOnCamera),
                CameraSwap = BindHoldTargetLockEntry(SwapTargetWithCameraMovement),
                Death = BindHoldTargetLockEntry(LockOnTargetDeath, LockOnDeathMode.FindNextTarget, "default FindNextTarget"),
                Priority = BindHoldTargetLockEntry(LockOnTargetPriority),
                NextPriority = BindHoldTargetLockEntry(LockOnNextTargetPriority),
                TurnTowardTarget = BindHoldTargetLockEntry(LockOnTurnTowardTarget)
            };
        }

        private ConfigEntry<T> BindHoldTargetLockEntry<T>(ConfigEntry<T> toggle, bool hostControlled = false)
        {
            // The copy defaults to the toggle entry's default value, not its current value.
            return BindHoldTargetLockEntry(toggle, (T)toggle.DefaultValue, "same default as toggle mode", hostControlled);
        }

        // Copies the toggle entry's key, description and acceptable values into the hold section.
        // A host-controlled copy keeps the toggle's sync note; any other is a local preference.
        private ConfigEntry<T> BindHoldTargetLockEntry<T>(ConfigEntry<T> toggle, T holdDefault, string defaultNote, bool hostControlled = false)
        {
            const string vanillaVikingNote = " Be a vanilla Viking disables lock-on.";
            string description = toggle.Description.Description;
            // The text after the vanilla Viking note is the toggle entry's sync note. A
            // host-controlled copy reuses it; any other copy gets the local note. Without the
            // note, the whole description is kept and the copy is local.
            int noteIndex = description.IndexOf(vanillaVikingNote, StringComparison.Ordinal);
            string scope = hostControlled && noteIndex >= 0
                ? description.Substring(noteIndex + vanillaVikingNote.Length)
                : " Local preference, not synced or set by weapon YAML; both rulesets keep it.";
            if (noteIndex >= 0)
            {
                description = description.Substring(0, noteIndex);
            }
            return BindConfig(HoldLockOnSection,
                toggle.Definition.Key,
                holdDefault,
                description + " Hold mode's own copy (" + defaultNote + "); changing one mode never changes the other. Be a vanilla Viking disables both modes." + scope,
                toggle.Description.AcceptableValues);
        }

        // A melee attack in progress, before its hitbox triggered or while its movement window is open.
        private static bool IsLockOnMovementGuideActive(Player player)
        {
            if (player.InAttack() && !player.IsDrawingBow())
            {
                Attack attack = GetCurrentAttackInstance(player);
                if (attack != null && !IsLockOnProjectileAttack(attack))
                {
                    return !HasAttackFlag(attack, AttackRuntimeFlags.HitboxTriggered) || IsAttackHitboxMovementWindowActive(attack);
                }
            }
            return false;
        }

        // While the local player runs (or holds run in the air) during a guided attack on a locked
        // target, the horizontal movement follows the body's facing at the native speed.
        private static Vector3 ResolveLockOnRunDirection(Vector3 nativeDirection, Character character)
        {
            Player player = character as Player;
            if (LockOnTarget == null
                || player == null
                || player != Player.m_localPlayer
                || nativeDirection.sqrMagnitude < CloseRangeMinimumRadius
                || !IsLockOnMovementGuideActive(player)
                || player.InDodge()
                || !player.CanMove()
                || !(player.IsRunning() || !player.IsOnGround() && PlayerIsHoldingRunInput(player) && !player.IsCrouching() && !player.IsEncumbered())
                || !TryGetLockOnTarget(player, null, out Bounds _))
            {
                return nativeDirection;
            }

            // Only the body's yaw is used.
            Vector3 facing = player.transform.forward;
            facing.y = 0f;
            if (facing.sqrMagnitude <= 0.0001f)
            {
                return nativeDirection;
            }
            // Logged at most every half second of unscaled time.
            if (IsDebugLogChannelEnabled("LockOn") && Time.unscaledTime >= LockOnMovementLogAt)
            {
                LockOnMovementLogAt = Time.unscaledTime + 0.5f;
                WriteDebugEvent("LockOn", "Running attack movement follows capped body facing; airborne=" + (!player.IsOnGround()) + ".");
            }
            // The native horizontal speed is kept and only its direction changes. The vertical
            // part passes through.
            float horizontal = Mathf.Sqrt(nativeDirection.x * nativeDirection.x + nativeDirection.z * nativeDirection.z);
            Vector3 guided = facing.normalized * horizontal;
            guided.y = nativeDirection.y;
            return guided;
        }

        // Right after UpdateWalking stores m_running, passes the movement direction local through
        // ResolveLockOnRunDirection.
        public static IEnumerable<CodeInstruction> LockOnRunMovementTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> codes = instructions.ToList();
            FieldInfo running = AccessTools.Field(typeof(Character), "m_running");
            FieldInfo moveDir = AccessTools.Field(typeof(Character), "m_moveDir");
            // If either field is missing, the search is skipped and the shape check below rejects
            // the method.
            int runningStore = AnyMissing(new MemberInfo[] { running, moveDir })
                ? -1
                : codes.FindIndex(code => code.StoresField(running));
            // The native method must store m_running exactly once and open by loading m_moveDir
            // into local 0, the local the inserted call rewrites.
            if (runningStore < 0
                || codes.Count(code => code.StoresField(running)) != 1
                || codes.Count < 3
                || !codes[1].LoadsField(moveDir)
                || codes[2].opcode != OpCodes.Stloc_0)
            {
                return SkipTranspiler(codes, "Target lock-on: native UpdateWalking movement/run selection did not match; running movement left native.");
            }

            // The code is inserted right after the m_running store. Local 0 and the character are
            // passed in, and the returned direction replaces local 0.
            codes.InsertRange(runningStore + 1, new[]
            {
                new CodeInstruction(OpCodes.Ldloc_0),
                new CodeInstruction(OpCodes.Ldarg_0),
                new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(ZendeTraPlugin), nameof(ResolveLockOnRunDirection))),
                new CodeInstruction(OpCodes.Stloc_0)
            });
            return codes;
        }

        // Logs every lock-on setting change, resets hold input where needed, marks the marker for
        // rebuild when one of its symbol settings changed, and re-applies crosshair visibility.
        private static void OnLockOnConfigChanged(ConfigEntryBase entry)
        {
            // Changes outside the two lock-on sections are ignored.
            if (entry != null && (entry.Definition.Section == LockOnSection || entry.Definition.Section == HoldLockOnSection))
            {
                if (IsDebugLogChannelEnabled("LockOn"))
                {
                    WriteDebugEvent("LockOn", "config " + entry.Definition.Key + "=" + GetRawLocalSerializedValue(entry));
                }
                OnLockOnInputConfigChanged(entry);
                // Only a marker built from the symbol settings is marked for rebuild.
                if (LockOnMarkerSource == LockOnSymbolSettings && LockOnSymbolSettings.Entries.Contains(entry))
                {
                    LockOnMarker.Dirty = true;
                }
                if (entry == HideCrosshairDuringLockOn || entry == UseCrosshairAsLockOnVisual || entry == BowDrawRingOnTarget)
                {
                    UpdateLockOnCrosshairVisibility();
                }
            }
        }

        // Hiding remembers the image and its enabled state. Restoring only re-applies that state
        // when the image is still disabled, and forgets the image either way.
        private static void RestoreLockOnCrosshair(ref Image image, bool wasEnabled)
        {
            // Left alone when something else has already re-enabled it.
            if (image != null && !image.enabled)
            {
                image.enabled = wasEnabled;
            }
            image = null;
        }

        private static void HideLockOnCrosshair(Image image, ref Image hidden, ref bool wasEnabled)
        {
            // For the same image again, it is disabled anew if it was re-enabled meanwhile. The
            // state remembered when it was first hidden is kept.
            if (image == hidden)
            {
                if (image != null && image.enabled)
                {
                    image.enabled = false;
                }
                return;
            }
            // For a different image, the previous one gets its remembered state back before the
            // new one is taken.
            RestoreLockOnCrosshair(ref hidden, wasEnabled);
            if (image == null)
            {
                return;
            }
            hidden = image;
            wasEnabled = image.enabled;
            image.enabled = false;
        }

        // The generic crosshair and the bow crosshair hide independently: the first while a lock
        // hides it or the vanilla crosshair is off, the second while the draw ring shows on the
        // target or the arrow charge bar replaces it. Each is restored when its reason ends.
        private static void UpdateLockOnCrosshairVisibility()
        {
            bool locked = LockOnTarget != null;
            bool hideSpread = locked && ((HideCrosshairDuringLockOn?.Value ?? false) || (UseCrosshairAsLockOnVisual?.Value ?? false));
            bool masked = UseVanillaCrosshair?.Value == false;
            bool drawDisplay = locked && (BowDrawRingOnTarget?.Value ?? false);
            bool arrowCountBar = ShowArrowChargeBar?.Value ?? false;
            // The arrow charge bar replaces the bow crosshair only when LoadedRangedRing is off.
            bool hideDraw = drawDisplay || arrowCountBar && !LoadedRangedRing;
            Hud hud = Hud.instance;
            if (hideSpread || masked)
            {
                HideLockOnCrosshair(hud != null ? hud.m_crosshair : null, ref LockOnHiddenCrosshair, ref LockOnCrosshairWasEnabled);
            }
            else
            {
                RestoreLockOnCrosshair(ref LockOnHiddenCrosshair, LockOnCrosshairWasEnabled);
            }
            if (hideDraw)
            {
                HideLockOnCrosshair(hud != null ? hud.m_crosshairBow : null, ref LockOnHiddenBowCrosshair, ref LockOnBowCrosshairWasEnabled);
            }
            else
            {
                RestoreLockOnCrosshair(ref LockOnHiddenBowCrosshair, LockOnBowCrosshairWasEnabled);
            }
            // The custom crosshair stands in only when the vanilla one is off and the lock does
            // not hide it.
            UpdateCustomCrosshair(hud, masked && !hideSpread);
            UpdateArrowChargeBar(hud, masked, arrowCountBar && !hideSpread && !drawDisplay);
        }

        // Vanilla SetupCrosshair rewrites these each frame, so the write follows it.
        public static void LockOnCrosshairPostfix(Hud __instance, Player player)
        {
            if (player != null)
            {
                UpdateRangedSpreadDisplay(__instance, player);
            }
            UpdateLockOnCrosshairVisibility();
        }

        // Vanilla shows the target bar only while the character is hurt; with the setting on, the
        // locked target's bar shows regardless. Bosses keep the native boss bar.
        public static void LockOnEnemyHudTestShowPostfix(Character c, ref bool __result)
        {
            // This only adds a bar; it never hides one that vanilla shows.
            if (!__result && c == LockOnTarget && !c.IsBoss() && ShowLockOnTargetHealthBar.Value)
            {
                __result = true;
            }
        }

        // Zeros the locked target's hover timer so its bar does not time out.
        public static void LockOnEnemyHudUpdatePrefix(EnemyHud __instance)
        {
            Character locked = LockOnTarget;
            if (locked == null || !ShowLockOnTargetHealthBar.Value)
            {
                return;
            }
            // The timer is set before the native update runs.
            object hud = EnemyHudHudsRef.Invoke(__instance)[locked];
            if (hud != null)
            {
                EnemyHudHoverTimerRef.Invoke(hud) = 0f;
            }
        }

        // A crosshair counts as showing only while its own object is active and unmasked.
        private static bool IsNativeCrosshairShown(Image image, Image hidden, bool wasEnabled)
        {
            // For an image this code hid, the state it had before hiding is reported.
            return image != null
                && image.gameObject.activeInHierarchy
                && (image != hidden ? image.enabled : wasEnabled);
        }

        // Copies the source crosshair's artwork onto a mirror image under the given parent,
        // creating or re-parenting the mirror as needed; hides it when it should not show.
        private static Image MirrorLockOnCrosshair(Image mirror, RectTransform parent, Image source, bool visible, Vector2 local, string name, float ringDraw = -1f)
        {
            if (!visible || source == null)
            {
                HideLockOnCrosshairMirror(mirror);
                return mirror;
            }
            // A mirror under a different parent is destroyed and recreated rather than moved.
            if (mirror == null || mirror.transform.parent != parent)
            {
                if (mirror != null)
                {
                    Destroy(mirror.gameObject);
                }

                GameObject clone = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image))
                {
                    layer = source.gameObject.layer
                };
                clone.transform.SetParent(parent, false);
                mirror = clone.GetComponent<Image>();
                // Kept out of raycasts so it takes no pointer input.
                mirror.raycastTarget = false;
                // Anchored at the parent's pivot, so the anchored position below is relative to it.
                mirror.rectTransform.anchorMin = mirror.rectTransform.anchorMax = parent.pivot;
            }

            mirror.sprite = source.sprite;
            mirror.type = source.type;
            mirror.preserveAspect = source.preserveAspect;
            // A mirrored draw ring fades in towards yellow as the draw fills.
            mirror.color = ringDraw >= 0f
                ? Color.Lerp(new Color(1f, 1f, 1f, 0f), Color.yellow, ringDraw)
                : source.color;
            mirror.rectTransform.sizeDelta = source.rectTransform.rect.size;
            // Convert the source's world scale (for a draw ring, its parent's scale grown with the
            // draw) into a local scale under the parent; never divide by a zero axis.
            Vector3 sourceScale = ringDraw >= 0f && source.transform.parent != null
                ? source.transform.parent.lossyScale * Mathf.Lerp(1f, LockOnSwapRearmSeconds, ringDraw)
                : source.rectTransform.lossyScale;
            Vector3 parentScale = parent.lossyScale;
            mirror.rectTransform.localScale = new Vector3(
                parentScale.x != 0f ? sourceScale.x / parentScale.x : 1f,
                parentScale.y != 0f ? sourceScale.y / parentScale.y : 1f,
                1f);
            // Written every frame.
            mirror.rectTransform.anchoredPosition = local;

            if (!mirror.gameObject.activeSelf)
            {
                mirror.gameObject.SetActive(true);
            }
            return mirror;
        }

        private static void HideLockOnCrosshairMirror(Image mirror)
        {
            if (mirror != null && mirror.gameObject.activeSelf)
            {
                mirror.gameObject.SetActive(false);
            }
        }

        // Hides the marker and both crosshair mirrors without destroying them.
        private static void HideLockOnVisuals()
        {
            LockOnMarker.Hide();
            HideLockOnCrosshairMirror(LockOnCrosshairMirror);
            HideLockOnCrosshairMirror(LockOnBowCrosshairMirror);
        }

        // Destroys the marker and both crosshair mirrors and forgets them.
        private static void DisposeLockOnVisuals()
        {
            LockOnMarker.Dispose();
            if (LockOnCrosshairMirror != null)
            {
                Destroy(LockOnCrosshairMirror.gameObject);
            }
            if (LockOnBowCrosshairMirror != null)
            {
                Destroy(LockOnBowCrosshairMirror.gameObject);
            }
            LockOnBowCrosshairMirror = null;
            LockOnCrosshairMirror = null;
            LockOnMarkerSource = null;
        }

        // The part of a yaw offset that lies outside the active mode's horizontal leeway.
        private static float GetLockOnHorizontalCorrection(float yawDelta)
        {
            // Example: a leeway of 30 degrees allows 15 either side. A yaw offset of 20 returns 5,
            // and one of −10 returns 0.
            float halfLeeway = ActiveTargetLock.HorizontalLeeway.Value * 0.5f;
            return yawDelta - Mathf.Clamp(yawDelta, -halfLeeway, halfLeeway);
        }
        #endregion
    }

}
