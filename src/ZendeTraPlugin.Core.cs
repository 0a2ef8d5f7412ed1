/*
 * Harmony-style hooks that temporarily scale a player humanoid's speed and acceleration fields,
 * plus registration of the mod's attack, damage and stagger patches. The prefix decides whether
 * anything changes and, if so, snapshots the original values into a state object before writing
 * new ones. The postfix and finalizer both restore from that object, so the altered values last
 * only for the single call being wrapped. The registration methods hand each target to
 * PatchExactMethod and turn some of its boolean results into readiness flags that other code
 * checks.
 */
using System;
using System.Globalization;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;

namespace ZendeTra
{
    public sealed partial class ZendeTraPlugin : BaseUnityPlugin
    {
        public static void CharacterUpdateWalkingBlockingMovementPrefix(Character __instance, ref BlockingMovementSpeedPatchState __state)
        {
            // Clearing the state first means every early return leaves the postfix and finalizer
            // nothing to undo.
            __state = null;
            if (!ModActive || !TryGetPlayerCombatHumanoid(__instance, out Humanoid humanoid))
                return;

            bool airborne = !humanoid.IsOnGround();
            float blockingMultiplier = GetBlockingMovementSpeedMultiplier(humanoid);
            float airborneMovementMultiplier = airborne
                ? Mathf.Clamp(AirborneMovementMultiplier?.Value ?? 1f, 0f, 10f)
                : 1f;
            blockingMultiplier *= airborneMovementMultiplier;
            bool neutralAirborneMovement = airborne && IsNeutralAirborneMovement(humanoid, airborneMovementMultiplier);
            float naturalAcceleration = humanoid.m_acceleration;
            bool adjustedNaturalAcceleration = false;
            bool zeroDecelerationRate = false;
            // In neutral airborne movement only the natural acceleration is changed, and speeds
            // still follow blockingMultiplier.
            if (neutralAirborneMovement)
            {
                float decelerationRateMultiplier = Mathf.Clamp(AirborneNaturalDecelerationRateMultiplier?.Value ?? 1f, 0f, 10f);
                float horizontalFloor = Mathf.Max(0f, AirborneHorizontalDecelerationFloor?.Value ?? 0f);
                float horizontalSpeed = GetAirborneHorizontalInternalSpeed(humanoid);
                // Worked example: acceleration 2 with multiplier 0.5 gives 1. With a floor of 3
                // and a horizontal speed of 3.5, the cap is 0.5, so the result is 0.5. At or below
                // the floor the cap is 0, so the speed is not pulled below it.
                naturalAcceleration = humanoid.m_acceleration * decelerationRateMultiplier;
                if (horizontalFloor > 0f)
                    naturalAcceleration = Mathf.Min(naturalAcceleration, Mathf.Max(0f, horizontalSpeed - horizontalFloor));
                // Approximately avoids saving and restoring state when the result equals the
                // game's value within float tolerance.
                adjustedNaturalAcceleration = !Mathf.Approximately(naturalAcceleration, humanoid.m_acceleration);
                // A multiplier at or near zero is flagged and stored in the state for the postfix.
                zeroDecelerationRate = decelerationRateMultiplier <= 0.0001f;
            }

            // When nothing would change, no state is created and the postfix skips all work.
            if (Mathf.Approximately(blockingMultiplier, 1f) && !adjustedNaturalAcceleration)
                return;

            // The snapshot is taken before any field is touched, so Restore returns the exact
            // pre-call values even if scaling below only partly applies.
            __state = new BlockingMovementSpeedPatchState(
                humanoid,
                humanoid.m_speed,
                humanoid.m_walkSpeed,
                humanoid.m_runSpeed,
                humanoid.m_crouchSpeed,
                humanoid.m_acceleration,
                zeroDecelerationRate);

            // Every speed field is scaled by the same factor, which keeps walk, run and crouch in
            // their original ratio.
            if (!Mathf.Approximately(blockingMultiplier, 1f))
            {
                humanoid.m_speed *= blockingMultiplier;
                humanoid.m_walkSpeed *= blockingMultiplier;
                humanoid.m_runSpeed *= blockingMultiplier;
                humanoid.m_crouchSpeed *= blockingMultiplier;
            }

            if (adjustedNaturalAcceleration)
                humanoid.m_acceleration = naturalAcceleration;
        }

        public static void CharacterUpdateWalkingBlockingMovementPostfix(Character __instance, BlockingMovementSpeedPatchState __state)
        {
            if (__state == null)
                return;

            // The flag is read before Restore so it is still at hand once the fields are back to
            // normal.
            bool preserveMomentumBaseline = __state.PreservePhysicalAirborneMomentumBaseline;
            // Restoring comes first, so scaled values never outlive the wrapped call, even if a
            // later check returns early.
            __state.Restore();
            // Syncing only makes sense for an active mod, a flagged state and a combatant still in
            // the air.
            if (!ModActive || !preserveMomentumBaseline
                || !TryGetPlayerCombatant(__instance, out Character character)
                || character.IsOnGround())
            {
                return;
            }

            Rigidbody body = CharacterBodyRef(character);
            if (body == null)
                return;

            // Refresh only the vanilla movement cache from the physical velocity
            // and keep the rigid body untouched.
            Vector3 currentVelocity = CharacterCurrentVelRef(character);
            Vector3 physicalVelocity = body.linearVelocity;
            // Only the horizontal parts are copied, so the cached vertical velocity stays as the
            // game computed it.
            currentVelocity.x = physicalVelocity.x;
            currentVelocity.z = physicalVelocity.z;
            CharacterCurrentVelRef(character) = currentVelocity;

            // Throttled per character by its instance id, so this log cannot flood on every frame.
            if (Debug(DebugMovement)
                && TryBeginDebugLog("airborne-natural-deceleration:" + character.GetInstanceID(), 0.5f))
            {
                Log.LogInfo("Preserved 0x-deceleration airborne horizontal momentum baseline for " + SafeName(character) + " at (" + physicalVelocity.x.ToString("0.###", CultureInfo.InvariantCulture) + ", " + physicalVelocity.z.ToString("0.###", CultureInfo.InvariantCulture) + ").");
            }
        }

        /// <summary>
        /// Runs whether or not the wrapped call threw, so the saved speeds and acceleration are put
        /// back even on failure. On a normal run the postfix has already restored them, and this
        /// repeats the restore with the same saved values. Returning the incoming exception
        /// unchanged lets it propagate as before.
        /// </summary>
        public static Exception CharacterUpdateWalkingBlockingMovementFinalizer(Exception __exception, BlockingMovementSpeedPatchState __state)
        {
            __state?.Restore();
            return __exception;
        }

        /// <summary>
        /// Installs the attack-related hooks in sequence. Only some results are checked: the flags
        /// below are cleared when their required hook cannot be attached.
        /// </summary>
        private void PatchAttackLifecycle()
        {
            PatchFallenWarriorActions();
            PatchLockOn();
            PatchStatusMeterHud();
            PatchDebugOverlays();
            InstallControllerOverridesIfEnabled();
            PatchSwingStamina();
            PatchWeaponEffects();
            PatchHitRayHyperArmor();
            PatchOtherModsSneakBonus();
            PatchExactMethod(typeof(Humanoid), "StartAttack", new[] { typeof(Character), typeof(bool) },
                prefix: nameof(HumanoidStartAttackPrefix), postfix: nameof(HumanoidStartAttackPostfix),
                finalizer: nameof(HumanoidStartAttackFinalizer));
            PatchExactMethod(typeof(Humanoid), "UpdateAttack", new[] { typeof(float) }, postfix: nameof(HumanoidUpdateAttackPostfix));
            // If BlockAttack cannot be patched, block stamina costs are marked unavailable,
            // because their transpiler never ran.
            if (!PatchExactMethod(typeof(Humanoid), "BlockAttack", new[] { typeof(HitData), typeof(Character) }, prefix: nameof(HumanoidBlockAttackPrefix), postfix: nameof(HumanoidBlockAttackPostfix), transpiler: nameof(BlockStaminaCostTranspiler), finalizer: nameof(HumanoidBlockAttackFinalizer)))
                BlockStaminaCostsAvailable = false;
            // Attack.Start is matched by its full nine-parameter signature. If the match or patch
            // fails, the swing stamina start hook is marked not ready.
            if (!PatchExactMethod(typeof(Attack), "Start", new[] { typeof(Humanoid), typeof(Rigidbody), typeof(ZSyncAnimation), typeof(CharacterAnimEvent), typeof(VisEquipment), typeof(ItemDrop.ItemData), typeof(Attack), typeof(float), typeof(float) },
                prefix: nameof(AttackStartPrefix), postfix: nameof(AttackStartPostfix), transpiler: nameof(AttackStartAirborneRotationTranspiler), finalizer: nameof(AttackStartFinalizer)))
                SwingStaminaStartHookReady = false;
            PatchExactMethod(typeof(Attack), "Update", new[] { typeof(float) }, postfix: nameof(AttackUpdatePostfix));
            PatchExactMethod(typeof(Attack), "OnAttackTrigger", Type.EmptyTypes,
                prefix: nameof(AttackHitboxEventPrefix), postfix: nameof(AttackHitboxEventPostfix), finalizer: nameof(AttackHitboxEventFinalizer));
            PatchExactMethod(typeof(Attack), "DoMeleeAttack", Type.EmptyTypes,
                prefix: nameof(AttackDoMeleeAttackPrefix), postfix: nameof(AttackDoMeleeAttackPostfix),
                transpiler: nameof(AttackDoMeleeAttackTranspiler), finalizer: nameof(AttackDoMeleeAttackFinalizer));
            PatchExactMethod(typeof(Attack), "DoAreaAttack", Type.EmptyTypes,
                prefix: nameof(AttackDoAreaAttackPrefix), postfix: nameof(AttackDoAreaAttackPostfix), finalizer: nameof(AttackDoAreaAttackFinalizer));
            PatchExactMethod(typeof(Attack), "FireProjectileBurst", Type.EmptyTypes,
                prefix: nameof(AttackFireProjectileBurstPrefix), postfix: nameof(AttackFireProjectileBurstPostfix),
                transpiler: nameof(RangedSpreadFireTranspiler), finalizer: nameof(AttackFireProjectileBurstFinalizer));
            PatchExactMethod(typeof(Attack), "UpdateAttach", new[] { typeof(float) }, prefix: nameof(AttackUpdateAttachPrefix));
            PatchAmmoConsumption();
            // This result is stored as a flag, unlike most other calls here, whose return values
            // are ignored.
            AttackModifyDamageHookInstalled = PatchExactMethod(typeof(Attack), "ModifyDamage", new[] { typeof(HitData), typeof(float) }, prefix: nameof(AttackModifyDamagePrefix));
            PatchExactMethod(typeof(Attack), "GetAttackStamina", Type.EmptyTypes, postfix: nameof(AttackStaminaCostPostfix));
            PatchExactMethod(typeof(Attack), "GetAttackEitr", Type.EmptyTypes, postfix: nameof(AttackEitrCostPostfix));
            PatchExactMethod(typeof(Attack), "GetAttackHealth", Type.EmptyTypes, postfix: nameof(AttackHealthCostPostfix));
            PatchExactMethod(typeof(Attack), "Stop", Type.EmptyTypes, postfix: nameof(AttackStopPostfix));
        }

        private void PatchNonCharacterDestructibleDamageMethods()
        {
            // Each listed type gets the same prefix on its Damage(HitData) method, so one handler
            // covers every kind of non-character target.
            Type[] types = { typeof(WearNTear), typeof(Destructible), typeof(TreeBase), typeof(TreeLog), typeof(MineRock), typeof(MineRock5), typeof(HitArea), typeof(Raven) };
            foreach (Type type in types)
                PatchExactMethod(type, "Damage", new[] { typeof(HitData) }, prefix: nameof(DestructibleDamagePrefix));
        }

        private void PatchCoreDamageAndStagger()
        {
            // Failing to patch Character.Damage clears the flag for sending hit metadata at invoke
            // time.
            if (!PatchExactMethod(typeof(Character), "Damage", new[] { typeof(HitData) }, prefix: nameof(CharacterDamagePrefix), transpiler: nameof(CharacterDamageHitMetadataTranspiler), finalizer: nameof(CharacterDamageHitMetadataFinalizer)))
                HitMetadataSendAtInvokeReady = false;
            // The bind prefix and unbind finalizer come from HitMetadataPatches, passed as the
            // state patch type, and the result is kept as the bind-readiness flag.
            HitMetadataBindReady = PatchExactMethod(typeof(Character), "RPC_Damage", new[] { typeof(long), typeof(HitData) },
                prefix: nameof(HitMetadataPatches.BindPrefix), finalizer: nameof(HitMetadataPatches.UnbindFinalizer),
                statePatchType: typeof(HitMetadataPatches));
            // The warning spells out which behaviors fall back to the game's defaults when
            // incoming hit metadata cannot be read.
            if (!HitMetadataBindReady)
                RecordNativePatchFailure("Hit messages cannot be read on this game. Hits on characters this game runs keep Valheim's own rules for what the attacker's game sends: sneak arbitration, damage to staggered enemies, flank damage and stagger, counter damage, their dings, Sneak XP, weapon effect rules, PvP stagger durations (another game's calibrated PvP hit can stagger at once) and ranged and area parry kinds. This game's own PvP hits on them keep Valheim's stagger. Hits on characters other games run are unaffected.", LogLevel.Warning);
            // RPC_Damage receives three separate patch calls here: metadata binding, player
            // semantics with its prefix and finalizer, and a hyper-armor stagger transpiler.
            PatchExactMethod(typeof(Character), "RPC_Damage", new[] { typeof(long), typeof(HitData) }, prefix: nameof(CharacterRpcDamagePrefix), transpiler: nameof(CharacterRpcDamagePlayerSemanticsTranspiler), finalizer: nameof(CharacterRpcDamageFinalizer));
            PatchExactMethod(typeof(Character), "RPC_Damage", new[] { typeof(long), typeof(HitData) }, transpiler: nameof(CharacterRpcDamageHyperArmorStaggerTranspiler));
            PatchExactMethod(typeof(EffectList), "Create", new[] { typeof(Vector3), typeof(Quaternion), typeof(Transform), typeof(float), typeof(int), typeof(ZDOID) },
                prefix: nameof(EffectListCreateFlankPriorityPrefix), postfix: nameof(EffectListCreateWeaponVisualsPostfix));
            PatchExactMethod(typeof(Character), StaggerFacingRpc, new[] { typeof(long), typeof(Vector3) }, prefix: nameof(CharacterRpcStaggerPrefix), postfix: nameof(CharacterRpcStaggerPostfix), finalizer: nameof(CharacterRpcStaggerFinalizer));
            PatchStaggerFacing();
            PatchExactMethod(typeof(Game), "IncrementPlayerStat", new[] { typeof(PlayerStatType), typeof(float), typeof(bool) }, prefix: nameof(GameIncrementPlayerStatPrefix));
            // ApplyDamage is patched twice, once with the full scaling hooks and once with a
            // second transpiler alone.
            PatchExactMethod(typeof(Character), "ApplyDamage", new[] { typeof(HitData), typeof(bool), typeof(bool), typeof(HitData.DamageModifier) }, prefix: nameof(CharacterApplyDamagePrefix), postfix: nameof(CharacterApplyDamagePostfix), transpiler: nameof(CharacterApplyDamagePlayerScalingTranspiler), finalizer: nameof(CharacterApplyDamageFinalizer));
            PatchExactMethod(typeof(Character), "ApplyDamage", new[] { typeof(HitData), typeof(bool), typeof(bool), typeof(HitData.DamageModifier) }, transpiler: nameof(CharacterApplyDamageGcoImmortalityTranspiler));
            PatchRollStaggerDamage();
            PatchExactMethod(typeof(Character), "GetBodyArmor", Type.EmptyTypes, postfix: nameof(CharacterGetBodyArmorPostfix));
            PatchExactMethod(typeof(Character), "GetEquipmentMovementModifier", Type.EmptyTypes, postfix: nameof(CharacterGetEquipmentMovementModifierPostfix));
            PatchExactMethod(typeof(Character), "GetDamageModifiers", new[] { typeof(WeakSpot) }, postfix: nameof(CharacterGetDamageModifiersPostfix));
            PatchNonCharacterDestructibleDamageMethods();
            // These three patches log a confirmation only when they succeed. A failure is not
            // recorded here.
            if (PatchExactMethod(typeof(Character), "FreezeFrame", new[] { typeof(float) }, prefix: nameof(CharacterFreezeFramePrefix)))
                Logger.LogInfo("Patched Character.FreezeFrame(float) for direct melee hit-stop control.");
            if (PatchExactMethod(typeof(Character), "AddRootMotion", new[] { typeof(Vector3) }, prefix: nameof(CharacterAddRootMotionPrefix)))
                Logger.LogInfo("Patched Character.AddRootMotion(Vector3) for melee attack lunge-distance/root-motion scaling.");
            if (PatchExactMethod(typeof(Character), "ApplyPushback", new[] { typeof(Vector3), typeof(float) }, prefix: nameof(CharacterApplyPushbackPrefix)))
                Logger.LogInfo("Patched Character.ApplyPushback(Vector3,float) for equipped-armor knockback resistance.");
            PatchReachCheck();
            PatchHitClock();
        }
    }
}
