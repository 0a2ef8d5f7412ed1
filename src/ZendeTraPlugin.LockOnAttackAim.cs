/*
 * Turns the player's body, attack starts and attack aim toward the current lock-on target, and
 * binds and resets the lock-on configuration. Harmony transpilers add calls into native code in
 * three places: after the single GetMoveDir call in Attack.Start, after the single GetAimDir call
 * in the melee and projectile aim methods, and just before the store that follows a
 * Character.m_lookYaw read. A bool postfix on a Player method can also force a look turn. Each
 * resolver returns the native value unchanged unless a lock target exists and its bounds can be
 * resolved. LockOnNativeLookTurn is written by the postfix and read by the turn check, and
 * LockOnIdleTurning keeps the standing-still turn state from one frame to the next.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;
using UnityEngine.UI;

namespace ZendeTra
{
    public sealed partial class ZendeTraPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Decides, for the local player only, whether the body should turn toward the locked
        /// target this frame. Each branch either returns without the standing-still latch or
        /// updates that latch, so the latch only survives while the player stays grounded, still
        /// and upright.
        /// </summary>
        private static bool IsLockOnTurnTowardTargetActive(Player player)
        {
            if (player != Player.m_localPlayer) return false;
            // The && terms bind tighter than ||, so the status-effect test applies only when
            // WhenStackingFails exists and is set to Retreat. An offset that cannot be computed
            // (no enabled collider, target straight above or below) also blocks turning here.
            if (!ActiveTargetLock.TurnTowardTarget.Value || LockOnTarget == null || IsLockOnAttackActive(player)
                || player.IsSwimming() || player.InDodge() || player.IsStaggering()
                || !player.CanMove() || player.InEmote() || player.IsAttached()
                || WhenStackingFails != null && WhenStackingFails.Value == ModConflictFallback.Retreat
                    && player.GetSEMan().HaveStatusEffect(TalentTreeShieldChargeHash) || !TryGetLockOnTargetOffset(player, out float offset))
            {
                // Any blocking state clears the idle latch, so a later standstill has to cross the
                // dead zone again before it starts turning.
                return LockOnIdleTurning = false;
            }
            // Airborne: steering input must exceed CloseRangeMinimumRadius in squared magnitude,
            // or the native look turn must already be requested, and running always suppresses it.
            // The angle to the target does not matter here.
            if (!player.IsOnGround())
            {
                LockOnIdleTurning = false;
                return (player.GetMoveDir().sqrMagnitude > CloseRangeMinimumRadius || LockOnNativeLookTurn) && !player.IsRunning();
            }
            // Grounded and moving, or native code already wants to turn: the player strafes facing
            // the target unless running.
            if (player.GetMoveDir().sqrMagnitude > 0f || LockOnNativeLookTurn)
            {
                LockOnIdleTurning = false;
                return !player.IsRunning();
            }
            // Crouched and still, no latch is kept: turning continues only while the offset is
            // above the dead zone, so the body stops at the dead-zone edge instead of squaring up
            // to the target.
            if (player.IsCrouching())
            {
                LockOnIdleTurning = false;
                return offset > LockOnIdleDeadZone;
            }
            // Standing still uses hysteresis. Turning starts once the offset reaches the dead zone
            // and keeps going until the offset is 1 degree or less. For example, a target 60
            // degrees off with a smaller dead zone sets the latch, and it stays set at 30, 10 and
            // 2 degrees and clears at 0.8. The debug line is written only on the frame the latch
            // turns on.
            if (!LockOnIdleTurning && offset >= LockOnIdleDeadZone)
            {
                LockOnIdleTurning = true;
                if (IsDebugLogChannelEnabled("LockOn"))
                    WriteDebugEvent("LockOn", string.Format("Turn toward target: standing still, target {0:0} degrees off; turning to face it.", offset));
            }
            else if (LockOnIdleTurning && offset <= 1f) LockOnIdleTurning = false;
            return LockOnIdleTurning;
        }

        /// <summary>
        /// Returns the absolute horizontal angle, from 0 to 180 degrees, between the player's
        /// facing yaw and the direction to the target's collider centre. The out value stays 0
        /// whenever this returns false.
        /// </summary>
        private static bool TryGetLockOnTargetOffset(Player player, out float offset)
        {
            offset = 0f;
            // The target's capsule collider, read through LockOnColliderRef, supplies the aim
            // point. A missing or disabled collider counts as no usable target.
            CapsuleCollider capsule = LockOnColliderRef.Invoke(LockOnTarget);
            if (capsule == null || !capsule.enabled) return false;
            Vector3 toTarget = capsule.bounds.center - player.GetCenterPoint();
            // Only x and z are checked. A squared horizontal distance of 0.0001 or less (within 1
            // cm) leaves the yaw undefined, so no offset is reported.
            if (toTarget.x * toTarget.x + toTarget.z * toTarget.z <= 0.0001f) return false;
            // Atan2(x, z) gives a compass-style yaw with 0 along +z. For example, a target along
            // +x gives 90 degrees, and with the player at yaw 350 DeltaAngle gives 100, so the
            // offset is 100.
            offset = Mathf.Abs(Mathf.DeltaAngle(player.transform.eulerAngles.y, Mathf.Atan2(toTarget.x, toTarget.z) * Mathf.Rad2Deg));
            return true;
        }

        /// <summary>
        /// Rotation used when an attack starts. It returns the native desired rotation unless there
        /// is a lock target, an attack, a Player attacker and resolved target bounds.
        /// </summary>
        private static Quaternion ResolveLockOnAttackStartRotation(Quaternion desired, Character character, Attack attack)
        {
            // GCO deliberately keeps only its existing crossbow projectile-start branch.
            // Airborne and non-projectile attack starts remain on the native facing path.
            if (LockOnTarget == null || attack == null || !(character is Player player)
                || !TryGetLockOnTarget(player, attack, out Bounds bounds)) return desired;
            // Airborne starts keep the current body rotation, except a crossbow projectile attack,
            // which falls through to the snap below.
            if (!player.IsOnGround())
            {
                bool crossbowProjectile = IsLockOnProjectileAttack(attack)
                    && AttackWeaponRef.Invoke(attack)?.m_shared.m_skillType == Skills.SkillType.Crossbows;
                if (IsDebugLogChannelEnabled("LockOn"))
                {
                    WriteDebugEvent("LockOn", crossbowProjectile
                        ? "Airborne crossbow shot: existing attack-start snap retained within GCO airborne limits."
                        : "Airborne attack start: body snap suppressed; tracking uses native/GCO capped rotation.");
                }
                // Returning the transform's own rotation means the attack start does not turn the
                // body at all.
                if (!crossbowProjectile) return player.transform.rotation;
            }
            // The direction is flattened so the body only yaws. If the target is within 1 cm
            // horizontally, the native rotation is kept.
            Vector3 direction = bounds.center - player.GetCenterPoint();
            direction.y = 0f;
            return direction.sqrMagnitude <= 0.0001f ? desired : Quaternion.LookRotation(direction);
        }

        /// <summary>
        /// Substitutes a move direction for Attack.Start only when native input is exactly zero and
        /// the local player is on the ground. The returned vector is not normalised, so its length
        /// is the horizontal distance to the target.
        /// </summary>
        private static Vector3 ResolveLockOnAttackStartMoveDirection(Vector3 nativeDirection, Character character, Attack attack)
        {
            // Valheim samples GetMoveDir before Attack.Start. Supply only this start branch's stationary
            // grounded directional substitute; actual movement and all other uses remain native.
            if (LockOnTarget == null || nativeDirection.sqrMagnitude > 0f || !(character is Player player)
                || player != Player.m_localPlayer || !player.IsOnGround()
                || !TryGetLockOnTarget(player, attack, out Bounds bounds)) return nativeDirection;
            Vector3 direction = bounds.center - player.GetCenterPoint();
            direction.y = 0f;
            // A target directly above or below gives no usable heading, so the zero native
            // direction passes through unchanged.
            if (direction.sqrMagnitude <= 0.0001f) return nativeDirection;
            if (IsDebugLogChannelEnabled("LockOn")) WriteDebugEvent("LockOn", "Stationary grounded attack start: locked direction supplied to native facing branch; movement input unchanged.");
            return direction;
        }

        /// <summary>
        /// Changes the Attack.Start instruction list in place. If the match fails, the list is left
        /// untouched.
        /// </summary>
        private static void InjectLockOnAttackStartDirection(List<CodeInstruction> codes)
        {
            MethodInfo moveDirection = AccessTools.Method(typeof(Character), "GetMoveDir", Type.EmptyTypes);
            int call = moveDirection == null ? -1 : codes.FindIndex(c => c.Calls(moveDirection));
            // Exactly one GetMoveDir call must be present. With zero or several calls, the single
            // insertion point would be ambiguous, so the method is left native.
            if (call < 0 || codes.Count(c => c.Calls(moveDirection)) != 1)
            {
                ReportTranspilerMismatch("Target lock-on: native Attack.Start movement-facing input did not match; stationary start facing left native.");
                return;
            }
            // After GetMoveDir the Vector3 is on the stack. Loading argument 1 (the character) and
            // argument 0 (the Attack instance) matches the resolver's parameter order, and its
            // return value replaces the original vector.
            codes.InsertRange(call + 1, new[]
            {
                new CodeInstruction(OpCodes.Ldarg_1),
                new CodeInstruction(OpCodes.Ldarg_0),
                new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(ZendeTraPlugin), nameof(ResolveLockOnAttackStartMoveDirection)))
            });
        }

        /// <summary>
        /// Runs after a native Player bool check. For the local player it records the native answer
        /// first, then may force the answer to true.
        /// </summary>
        public static void LockOnAttackRotationPostfix(Player __instance, ref bool __result)
        {
            // The native value is stored before any override. IsLockOnTurnTowardTargetActive reads
            // LockOnNativeLookTurn, so storing the forced value instead would make the override
            // feed itself.
            if (__instance == Player.m_localPlayer) LockOnNativeLookTurn = __result;
            // Only a false native result is ever changed, and only while the target still resolves
            // and either turning toward it or a lock-on attack is active.
            if (!__result && LockOnTarget != null && __instance == Player.m_localPlayer
                && TryGetLockOnTarget(__instance, null, out _) && LockOnTarget != null
                && (IsLockOnTurnTowardTargetActive(__instance) || IsLockOnAttackActive(__instance)))
                __result = true;
        }

        /// <summary>
        /// Replaces the native aim direction with a unit vector from origin to the locked target.
        /// It applies only when the attack's character is a Player with a lock-on attack active and
        /// the target bounds resolve.
        /// </summary>
        private static Vector3 ResolveLockOnAim(Vector3 nativeAim, Attack attack, Vector3 origin, bool projectile)
        {
            if (LockOnTarget == null || !(AttackCharacterRef.Invoke(attack) is Player holder)
                || !IsLockOnAttackActive(holder) || !TryGetLockOnTarget(holder, attack, out Bounds bounds)) return nativeAim;
            // Melee and flat projectiles aim at the bounds centre. Other projectiles, when drop
            // compensation is off, aim a quarter of the bounds height above centre: a 2 m tall
            // target is aimed 0.5 m above its centre.
            Vector3 target = bounds.center;
            if (projectile && IsLockOnDropCompensationOn())
            {
                // Drop compensation owns the shot angle end to end: the compensated
                // angle IS the launch direction.
                return ResolveLockOnCompensatedAim(attack, origin, target, nativeAim);
            }
            else if (projectile && !IsLockOnFlatProjectileWeapon(AttackWeaponRef.Invoke(attack))) target.y += bounds.size.y * 0.25f;
            Vector3 direction = target - origin;
            // If origin and target coincide within 1 cm, the native aim is kept, because
            // normalising a near-zero vector gives no usable direction.
            return direction.sqrMagnitude <= 0.0001f ? nativeAim : direction.normalized;
        }

        /// <summary>
        /// Crossbow and Magic count as flat-flying, so their aim point gets no height raise.
        /// </summary>
        private static bool IsLockOnFlatProjectileWeapon(ItemDrop.ItemData weapon)
        {
            WeaponCategory category = ClassifyWeapon(weapon);
            return category == WeaponCategory.Crossbow || category == WeaponCategory.Magic;
        }

        /// <summary>
        /// Melee wrapper: the aim origin comes from the transform's position and the projectile
        /// rules are turned off.
        /// </summary>
        private static Vector3 ResolveLockOnMeleeAim(Vector3 nativeAim, Attack attack, Transform origin)
        {
            return ResolveLockOnAim(nativeAim, attack, origin.position, false);
        }

        /// <summary>
        /// Projectile wrapper: the origin is already a position, and the projectile rules (raise or
        /// drop compensation) are turned on.
        /// </summary>
        private static Vector3 ResolveLockOnProjectileAim(Vector3 nativeAim, Attack attack, Vector3 origin)
        {
            return ResolveLockOnAim(nativeAim, attack, origin, true);
        }

        /// <summary>
        /// Routes the value that the target method stores into local 0 through
        /// ResolveLockOnDesiredRotation, together with the instance.
        /// </summary>
        public static IEnumerable<CodeInstruction> LockOnRotationTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> codes = instructions.ToList();
            FieldInfo lookYaw = AccessTools.Field(typeof(Character), "m_lookYaw");
            MethodInfo rotate = AccessTools.Method(typeof(Quaternion), "RotateTowards",
                new[] { typeof(Quaternion), typeof(Quaternion), typeof(float) });
            // The first stloc.0 is taken as the store of the desired rotation. It must come after
            // an m_lookYaw read, and the method must contain exactly one RotateTowards(Quaternion,
            // Quaternion, float) call.
            int assignment = codes.FindIndex(c => c.opcode == OpCodes.Stloc_0);
            if (AnyMissing(new MemberInfo[] { lookYaw, rotate }) || assignment < 0 || !codes.Take(assignment).Any(c => c.LoadsField(lookYaw))
                || codes.Count(c => c.Calls(rotate)) != 1)
                return SkipTranspiler(codes, "Target lock-on: native desired-rotation selection did not match; body tracking left native.");

            // Labels and exception-block markers move from the store to the new first instruction.
            // Any branch that jumped to the store now runs the resolver call first instead of
            // skipping it.
            CodeInstruction supplier = new CodeInstruction(OpCodes.Ldarg_0);
            supplier.labels.AddRange(codes[assignment].labels);
            supplier.blocks.AddRange(codes[assignment].blocks);
            codes[assignment].labels.Clear();
            codes[assignment].blocks.Clear();
            // The stack already holds the value to be stored. Pushing the instance and calling the
            // resolver leaves its result for stloc.0 to store.
            codes.InsertRange(assignment, new[] { supplier,
                new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(ZendeTraPlugin), nameof(ResolveLockOnDesiredRotation))) });
            return codes;
        }

        /// <summary>
        /// Shared melee and projectile transpiler. It puts a resolver call right after the single
        /// Humanoid.GetAimDir(Vector3) call, so the resolver receives that call's result.
        /// </summary>
        private static IEnumerable<CodeInstruction> InjectLockOnAim(IEnumerable<CodeInstruction> instructions, bool projectile)
        {
            List<CodeInstruction> codes = instructions.ToList();
            MethodInfo aim = AccessTools.Method(typeof(Humanoid), "GetAimDir", new[] { typeof(UnityEngine.Vector3) });
            int call = aim == null ? -1 : codes.FindIndex(c => c.Calls(aim));
            // With no call or several calls, the original instructions are returned through
            // SkipTranspiler and aiming stays native.
            if (call < 0 || codes.Count(c => c.Calls(aim)) != 1)
                return SkipTranspiler(codes, "Target lock-on: native " + (projectile ? "projectile" : "melee") + " aim input did not match; aiming left native.");

            // Argument 0 is the Attack instance. Argument 1 is passed by reference, so it is
            // dereferenced: ldobj reads a Vector3 origin for projectiles, and ldind.ref reads a
            // Transform reference for melee.
            List<CodeInstruction> inject = new List<CodeInstruction> { new CodeInstruction(OpCodes.Ldarg_0), new CodeInstruction(OpCodes.Ldarg_1) };
            inject.Add(projectile ? new CodeInstruction(OpCodes.Ldobj, typeof(UnityEngine.Vector3)) : new CodeInstruction(OpCodes.Ldind_Ref));
            inject.Add(new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(ZendeTraPlugin), projectile ? nameof(ResolveLockOnProjectileAim) : nameof(ResolveLockOnMeleeAim))));
            // The resolver's return value takes the place of the GetAimDir result in all later
            // code.
            codes.InsertRange(call + 1, inject);
            return codes;
        }

        /// <summary>
        /// Harmony entry for the melee aim path. It differs from the projectile entry only in the
        /// projectile flag.
        /// </summary>
        public static IEnumerable<CodeInstruction> LockOnMeleeAimTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            return InjectLockOnAim(instructions, false);
        }

        public static IEnumerable<CodeInstruction> LockOnProjectileAimTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            return InjectLockOnAim(instructions, true);
        }

        /// <summary>
        /// Binds the lock-on entries into the toggle and hold sections and stores each ConfigEntry
        /// in a static field, where the lock-on code in this class reads it.
        /// </summary>
        private void BindLockOnConfig()
        {
            EnableLockOn = BindConfig<bool>(LockOnSection, "EnableLockOn", true,
                "Toggle target lock-on (Lock-on key), separate from hold mode. Attacks and bow draws turn toward the locked character within the usual limits, even standing still; airborne attack starts do not snap to it, except crossbow shots. While running in a melee attack, until its hit, movement steers toward the target. Wildlife can be locked, friendly creatures cannot, tamed ones need a butcher knife, players need PvP on both sides. The server's ranged-weapon gate still applies. Be a vanilla Viking disables lock-on. Local preference, not synced or set by weapon YAML; recommended On (also when an older config lacks it), vanilla Off.");
            EnableLockOnHold = BindConfig<bool>(HoldLockOnSection, "EnableLockOnHold", false,
                "Locks on while the hold key is held; releasing it clears a target that press selected. A target already locked in toggle mode stays locked, follows the hold settings while the key is held and returns to toggle mode on release. Works beside toggle lock-on; while held, hold wins. Each press tries once; after a failure, focus loss or a menu, release and press again. The key keeps its own action, such as blocking. The server's ranged-weapon gate still applies. Be a vanilla Viking disables lock-on. Local preference, not synced or set by weapon YAML; both rulesets keep it.");
            LockOnHoldKey = BindConfig<KeyCode>(HoldLockOnSection, "LockOnHoldKey", KeyCode.Mouse1,
                "Held-state key for Enable target lock-on (hold). Default Mouse1 (right-click); it does not consume the native Block action. Rebinding releases a held lock and requires a fresh press. Keyboard and controller hold inputs can overlap; release both to unlock. Be a vanilla Viking disables lock-on. Local preference, not synced or set by weapon YAML; both rulesets keep it; Set to recommended (Page) resets it.");
            AllowLockOnWithRangedWeapons = BindConfig<bool>(LockOnSection, "AllowLockOnWithRangedWeapons", true,
                "Allows target lock-on with bows, crossbows, projectile magic and thrown weapons; spear throws always keep it. Off releases the lock when a ranged-only weapon (bow, crossbow, projectile staff, bomb) is equipped and stops it from acquiring; a weapon that also has a melee attack keeps melee lock-on, within the melee range, until a ranged attack starts. Not set by weapon YAML. Server-authoritative when Sync config is On; recommended On (also when an older config lacks it), vanilla Off.");
            LockOnKey = BindConfig<KeyCode>(LockOnSection, "LockOnKey", KeyCode.CapsLock,
                "Press to select a target by Target priority (by default the eligible visible character closest to the crosshair). Press again to immediately release. Requires Enable target lock-on. Does not run while typing or using a menu. Be a vanilla Viking disables lock-on. Local preference, not synced or set by weapon YAML; both rulesets keep it; Set to recommended (Page) resets it.");
            LockOnSymbolColor = BindConfig<Color>(LockOnSection, "LockOnSymbolColor", Color.white,
                "Colour and opacity of the target lock-on symbol, shared by toggle and hold lock-on; the outline has its own. The symbol sits at the centre of the target. Be a vanilla Viking disables lock-on. Local preference, not synced or set by weapon YAML; both rulesets keep it.");
            // LockOnSymbolColor has to be bound first, because its entry is passed into the
            // reticle binding.
            LockOnSymbolSettings = BindReticleConfig(LockOnSection, "LockOnSymbol",
                new ReticleDefaults(ReticleShape.Dot, 20f, 8f, 2f, 4f, true, 6f), LockOnSymbolColor, " Shared by toggle and hold target lock-on.", true);
            HideCrosshairDuringLockOn = BindConfig<bool>(LockOnSection, "HideCrosshairDuringLockOn", true,
                "Hides the crosshair and bow-draw images while a target is locked, in toggle and hold lock-on; the lock-on symbol stays. No effect while Use crosshair as lock-on visual is On, which already moves the crosshair. Releasing the lock or turning this Off brings them back at once. Be a vanilla Viking disables lock-on. Local preference, not synced or set by weapon YAML; both rulesets keep it.");
            UseCrosshairAsLockOnVisual = BindConfig<bool>(LockOnSection, "UseCrosshairAsLockOnVisual", false,
                "Draws your crosshair on the locked target in place of the lock-on symbol, in toggle and hold lock-on: Valheim's crosshair with its hover colour and bow-draw ring, or the custom crosshair when Use vanilla crosshair is Off. Releasing the lock returns it to screen centre. The symbol settings apply only while this is Off. Be a vanilla Viking disables lock-on. Local preference, not synced or set by weapon YAML; both rulesets keep it.");
            BowDrawRingOnTarget = BindConfig<bool>(LockOnSection, "BowDrawRingOnTarget", true,
                "While a target is locked, draws Valheim's bow-draw ring on the target instead of at screen centre, in toggle and hold lock-on and with any lock-on visual. It is Valheim's own ring, whatever Bow ring shows true spread and Max spread shown do, and never shows for a crossbow or Dundr; the arrow charge bar hides meanwhile. Off leaves the indicator at screen centre, hidden while the crosshair is hidden or on the target; Valheim's crosshair as the lock-on visual always carries the ring. Be a vanilla Viking disables lock-on. Local preference, not synced or set by weapon YAML; both rulesets keep it.");
            ShowLockOnTargetHealthBar = BindConfig<bool>(LockOnSection, "ShowLockOnTargetHealthBar", true,
                "Always shows the locked target's health bar, at any lock-on distance, in toggle and hold lock-on. Valheim otherwise shows it only within 10 m and for a minute after you aimed at the target, and hides a sneaking player's bar. Bosses keep Valheim's rule (shown once alerted), since a shown boss bar starts the boss music and, with the no boss portals modifier, blocks leaving its dungeon. Bars Valheim never shows stay hidden. Be a vanilla Viking disables lock-on. Local preference, not synced or set by weapon YAML; both rulesets keep it.");
            // Focus loss time is limited to the range 0 to MaxBlockBreakThresholdMultiplier
            // seconds.
            FocusLossTime = BindConfig<float>(LockOnSection, "FocusLossTime", 1f,
                "Seconds a locked target may stay behind cover, off screen or out of the current attack's range before the lock releases; aim and camera follow continue meanwhile, and coming back into view and range resets the count. 0 releases at once. Cancelling or an invalid state (range 0, a ranged attack not allowed) releases at once; target death has its own setting. Not set by weapon YAML. Be a vanilla Viking disables lock-on. Server-authoritative when Sync config is On; recommended and vanilla 1 second.",
                new AcceptableValueRange<float>(0f, MaxBlockBreakThresholdMultiplier));
            // Both lock-on ranges are limited to the range 0 to LockOnMaxRange.
            MeleeLockOnRange = BindConfig<float>(LockOnSection, "MeleeLockOnRange", DefaultMeleeLockOnRange,
                "Largest distance, in metres from your centre to the target's centre, for melee lock-on; melee aims at the target's centre and the attack in progress decides which range applies. 0 turns melee lock-on and its aim help off. Values above 200 count as 200. Shared by toggle and hold lock-on; not set by weapon YAML. Be a vanilla Viking disables lock-on. Server-authoritative when Sync config is On; recommended and vanilla 35 m.",
                new AcceptableValueRange<float>(0f, LockOnMaxRange));
            RangedLockOnRange = BindConfig<float>(LockOnSection, "RangedLockOnRange", 50f,
                "Largest distance, in metres, for ranged lock-on while Allow target lock-on with ranged weapons is On, and for spear throws always. Compensate projectile drop sets where shots aim; spread and facing limits still apply. A weapon with both kinds acquires within either range; the attack then uses its own. Values above 200 count as 200. Shared by toggle and hold lock-on; not set by weapon YAML. Be a vanilla Viking disables lock-on. Server-authoritative when Sync config is On; recommended and vanilla 50 m.",
                new AcceptableValueRange<float>(0f, LockOnMaxRange));
            LockOnCamera = BindConfig<bool>(LockOnSection, "LockOnCamera", true,
                "Keeps the camera following the target for the whole lock, outside attacks and during Lost target delay too; the camera leeway settings set how far you can look away before it corrects. Off leaves the camera to you; attacks and bow draws still turn toward the target within their limits. Be a vanilla Viking disables lock-on. Local preference, not synced or set by weapon YAML; recommended and vanilla On.");
            // Horizontal leeway is a total width split evenly to each side, limited to 0 through
            // 178 degrees.
            LockOnHorizontalCameraLeeway = BindConfig<float>(LockOnSection, "LockOnHorizontalCameraLeeway", 60f,
                "Total horizontal look freedom while the camera follows, split evenly left and right of the target: 60 degrees means 30 each side. Inside it the camera moves freely; past it the camera turns back toward the target, so look input can briefly carry the view beyond. With Hard horizontal edge On the edge is a hard stop, and 0 keeps the target exactly in front. Be a vanilla Viking disables lock-on. Local preference, not synced or set by weapon YAML; recommended and vanilla 60 degrees.",
                new AcceptableValueRange<float>(0f, 178f));
            LockOnRigidHorizontalLeeway = BindConfig<bool>(LockOnSection, "LockOnRigidHorizontalLeeway", false,
                "Makes the edge of Horizontal camera leeway a hard stop while the camera follows: look input and target movement cannot push the view past it, a leeway of 0 keeps the target exactly in front, and a newly selected target is turned to smoothly first. Off lets look input carry the view past the edge, then the camera turns back. Be a vanilla Viking disables lock-on. Local preference, not synced or set by weapon YAML; recommended and vanilla Off.");
            // The range starts at -1 so the negative whole-screen setting is allowed. Positive
            // values stop at 89 degrees above or below centre.
            LockOnVerticalCameraLeeway = BindConfig<float>(LockOnSection, "LockOnVerticalCameraLeeway", -1f,
                "Vertical look freedom while the camera follows, in degrees above and below view centre, never past the screen edge; negative means the whole screen, so the camera corrects only when the target reaches its top or bottom. 0 keeps the target centred. Look input can briefly carry the view past the edge; with Hard vertical edge On it is a hard stop. Be a vanilla Viking disables lock-on. Local preference, not synced or set by weapon YAML; recommended and vanilla -1 (screen edge).",
                new AcceptableValueRange<float>(-1f, 89f));
            LockOnRigidVerticalLeeway = BindConfig<bool>(LockOnSection, "LockOnRigidVerticalLeeway", false,
                "Makes the edge of Vertical camera leeway a hard stop while the camera follows (with a negative leeway, the screen's top or bottom): look input and target movement cannot push the view past it, 0 keeps the target exactly at view centre, and a newly selected target is turned to smoothly first. Off lets look input carry the view past it, then the camera turns back. Be a vanilla Viking disables lock-on. Local preference, not synced or set by weapon YAML; recommended and vanilla Off.");
            SwapTargetWithCameraMovement = BindConfig<bool>(LockOnSection, "SwapTargetWithCameraMovement", false,
                "While Target lock-on camera is On, mouse or right-stick input switches to the nearest eligible on-screen target in that direction, once the input passes half the turn needed to reach it; small movements do not switch. One switch per gesture: stop or recentre the stick to switch again. The new target must be visible and in range; with none, the lock stays. Be a vanilla Viking disables lock-on. Local preference, not synced or set by weapon YAML; recommended and vanilla Off.");
            LockOnTargetDeath = BindConfig<LockOnDeathMode>(LockOnSection, "LockOnTargetDeath", LockOnDeathMode.StopLockOn,
                "StopLockOn releases the lock when the target dies. FindNextTarget selects one new target by this mode's Next target priority; if none qualifies, the lock ends. Cover, leaving the screen or range, despawning or cancelling never select another target. Be a vanilla Viking disables lock-on. Local preference, not synced or set by weapon YAML; recommended and vanilla StopLockOn.");
            LockOnTargetPriority = BindConfig<LockOnPriority>(LockOnSection, "TargetPriority", LockOnPriority.CenterFirst,
                "Which target a lock-on press selects. Nearest to crosshair (CenterFirst): the one closest to the crosshair on screen, world distance breaking exact ties. Nearest to you (DistanceFirst): the one nearest to you, crosshair distance breaking exact ties. Only eligible targets on screen, in range and in clear view count; Swap target with camera still picks by direction. Be a vanilla Viking disables lock-on. Local preference, not synced or set by weapon YAML; recommended and vanilla CenterFirst.");
            LockOnNextTargetPriority = BindConfig<LockOnPriority>(LockOnSection, "NextTargetPriority", LockOnPriority.CenterFirst,
                "Which target Next target (FindNextTarget) picks when your locked target dies (see On target death). Nearest to crosshair (CenterFirst): the one closest to the crosshair on screen, world distance breaking exact ties. Nearest to you (DistanceFirst): the one nearest to you, crosshair distance breaking exact ties. Only eligible targets on screen, in range and in clear view count. Be a vanilla Viking disables lock-on. Local preference, not synced or set by weapon YAML; recommended and vanilla CenterFirst.");
            LockOnTurnTowardTarget = BindConfig<bool>(LockOnSection, "TurnTowardTarget", false,
                "Elden Ring's lock-on facing at Valheim's turn speed: walking or jogging, you strafe facing the target; standing still, you turn to it once it is 45 degrees off (crouched, only back to 45); guarding and air steering face it. Sprinting, rolls, water, staggers, emotes and seats keep Valheim's facing; a roll keeps its direction. Attacks and bow draws track it either way. Be a vanilla Viking disables lock-on. Local preference, not synced or set by weapon YAML; recommended and vanilla Off.");
            // Runs after every entry above is bound.
            BindTargetLockModes();
        }

        /// <summary>
        /// Resets the server and camera lock-on entries. The goo flag chooses whether lock-on,
        /// ranged lock-on and drop compensation end up on (true) or off (false). Keys, hold mode,
        /// visuals and health-bar entries are not touched.
        /// </summary>
        private static void ResetLockOnDefaults(bool goo = false)
        {
            EnableLockOn.Value = goo;
            AllowLockOnWithRangedWeapons.Value = goo;
            FocusLossTime.Value = 1f;
            // The hold-mode focus time is reset to the same 1 second as toggle mode.
            HoldTargetLock.FocusTime.Value = 1f;
            MeleeLockOnRange.Value = DefaultMeleeLockOnRange;
            RangedLockOnRange.Value = 50f;
            LockOnCamera.Value = true;
            LockOnHorizontalCameraLeeway.Value = 60f;
            LockOnRigidHorizontalLeeway.Value = false;
            LockOnVerticalCameraLeeway.Value = -1f;
            LockOnRigidVerticalLeeway.Value = false;
            SwapTargetWithCameraMovement.Value = false;
            LockOnTargetDeath.Value = LockOnDeathMode.StopLockOn;
            LockOnTargetPriority.Value = LockOnPriority.CenterFirst;
            LockOnNextTargetPriority.Value = LockOnPriority.CenterFirst;
            LockOnTurnTowardTarget.Value = false;
            // CompensateProjectileDrop may be unbound, so it is skipped when null. Otherwise,
            // because DefaultCompensateProjectileDrop returns true, the result equals goo.
            if (CompensateProjectileDrop != null) CompensateProjectileDrop.Value = goo && DefaultCompensateProjectileDrop();
        }

        /// <summary>
        /// Constant default for drop compensation. ResetLockOnDefaults combines it with goo, so
        /// compensation is only turned on when goo is true.
        /// </summary>
        private static bool DefaultCompensateProjectileDrop()
        {
            return true;
        }
    }
}
