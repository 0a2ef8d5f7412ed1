/*
 * Adjusts how characters turn and move during combat by patching the game's rotation, attack-speed
 * and movement code. Enemies get a hit-ray check that reads attack trigger times from the
 * animator's clip events, cached per clip. Players get turn-speed factors for sprinting, walking,
 * jogging, airborne turning and bow drawing, and enemies get base and in-attack factors. Two IL
 * transpilers reroute Attack.Start rotation writes and one neutral-air Vector3.zero in
 * Character.UpdateWalking through static resolvers. Postfixes reshape attack movement and rotation
 * speed, allow running while blocking, and scale blocking movement speed. A SetControls prefix
 * marks an attack flag when block is pressed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using ConditionalConfigSync;
using HarmonyLib;
using UnityEngine;

namespace ZendeTra {
    public sealed partial class ZendeTraPlugin : BaseUnityPlugin {
        /// <summary>
        /// Returns false only when some weighted clip sits within 0.25 s after one trigger and
        /// still has a later trigger ahead. Otherwise it returns true, and so does an animator that
        /// throws or is null, so callers treat those cases as the final trigger. Example: triggers
        /// at 0.4 s and 0.9 s with the clip at 0.5 s gives a current trigger (0.1 s past 0.4) and a
        /// later one (0.9 &gt; 0.501), so the result is false.
        /// </summary>
        private static bool IsFinalAttackTrigger(Character character) {
            Animator animator;
            try { animator = SdwAnimatorRef(character); }
            catch { return true; }
            if (animator == null) { return true; }
            // One static list is reused for every query and cleared after each pass and before the
            // early return, so it is empty whenever the animator fills it.
            List<AnimatorClipInfo> clips = FinalTriggerClipBuffer
                ?? (FinalTriggerClipBuffer = new List<AnimatorClipInfo>(4));
            for (int layer = 0; layer < animator.layerCount; ++layer) {
                // Layer 0 is always inspected; higher layers are skipped when their weight is
                // zero, because their clips cannot be playing.
                if (layer > 0 && animator.GetLayerWeight(layer) <= 0f) { continue; }
                // Phase 0 reads the current state and phase 1 reads the state being transitioned
                // into, so a hit ray during a crossfade still finds the attack clip.
                for (int phase = 0; phase < 2; ++phase) {
                    bool next = phase == 1;
                    if (next) { animator.GetNextAnimatorClipInfo(layer, clips); }
                    else { animator.GetCurrentAnimatorClipInfo(layer, clips); }
                    if (clips.Count == 0) { continue; }
                    AnimatorStateInfo state = next
                        ? animator.GetNextAnimatorStateInfo(layer)
                        : animator.GetCurrentAnimatorStateInfo(layer);
                    foreach (AnimatorClipInfo clipInfo in clips) {
                        AnimationClip clip = clipInfo.clip;
                        if (clip == null || clip.length <= 0f || clipInfo.weight <= 0f) { continue; }
                        float[] triggerTimes = GetAttackTriggerTimes(clip);
                        // A clip with fewer than two triggers cannot have a trigger that is not
                        // its last, so it can never produce false.
                        if (triggerTimes.Length < 2) { continue; }
                        // Looping clips wrap the normalized time into one cycle (2.3 becomes 0.3).
                        // Non-looping clips clamp it, so a state held past its end reads as the
                        // clip's end.
                        float normalized = clip.isLooping
                            ? Mathf.Repeat(state.normalizedTime, 1f)
                            : Mathf.Clamp01(state.normalizedTime);
                        float time = normalized * clip.length;
                        bool currentTrigger = false;
                        bool laterTrigger = false;
                        foreach (float triggerTime in triggerTimes) {
                            // The 0.001 s tolerance counts a trigger that lands exactly at the
                            // sampled time as current rather than later. The 0.25 s window stops
                            // triggers long past from counting as current.
                            if (triggerTime <= time + 0.001f && time - triggerTime <= 0.25f) {
                                currentTrigger = true;
                            } else if (triggerTime > time + 0.001f) {
                                laterTrigger = true;
                            }
                        }
                        if (currentTrigger && laterTrigger) {
                            // Logging is throttled per character instance through a 0.25 s debug
                            // key.
                            if (Debug(DebugMovement)
                                && TryBeginDebugLog("enemy-hitray-not-final:" + character.GetInstanceID(),
                                    0.25f)) {
                                Log.LogInfo(string.Format(
                                    "Enemy hit ray at {0:0.00}s of {1} is not its last ({2} triggers); {3} keeps turning.",
                                    time, clip.name, triggerTimes.Length, SafeName(character)));
                            }
                            clips.Clear();
                            return false;
                        }
                    }
                    clips.Clear();
                }
            }
            return true;
        }
        private static float[] GetAttackTriggerTimes(AnimationClip clip) {
            return GetAttackClipTiming(clip).TriggerTimes;
        }

        /// <summary>
        /// Event parsing runs once per clip; later calls return the cached timing, which carries
        /// the clip name.
        /// </summary>
        private static AttackClipTiming GetAttackClipTiming(AnimationClip clip) {
            AttackClipTiming timing;
            if (!AttackClipTimingByClip.TryGetValue(clip, out timing)) {
                List<ClipEventData> parsed = new List<ClipEventData>();
                ReadClipEvents(clip, parsed);
                timing = BuildAttackClipTiming(parsed);
                timing.Name = clip.name;
                AttackClipTimingByClip.Add(clip, timing);
            }
            return timing;
        }

        /// <summary>
        /// Returns the neutral 1 when the mod is inactive, the player is missing or grounded, or
        /// the config entry is absent; otherwise the configured factor clamped to 0..10.
        /// </summary>
        private static float GetAirbornePlayerRotationMultiplier(Character player) {
            if (!ModActive || player == null || player.IsOnGround() || AirborneRotationFactor == null) {
                return 1f;
            }
            return Mathf.Clamp(AirborneRotationFactor.Value, 0f, 10f);
        }

        /// <summary>
        /// RotateTowards moves from the current rotation by angle × factor degrees and never
        /// overshoots the target. With current 0°, requested 90° and factor 0.5 it turns 45°, while
        /// any factor of 1 or more reaches the full 90°.
        /// </summary>
        private static Quaternion ApplyAirbornePlayerRotationMultiplier(Character player, Quaternion requestedRotation) {
            if (player == null) {
                return requestedRotation;
            }

            float factor = GetAirbornePlayerRotationMultiplier(player);
            if (Mathf.Approximately(factor, 1f)) {
                return requestedRotation;
            }

            Quaternion currentRotation = player.transform.rotation;
            // A zero factor keeps the current facing, so airborne snaps are fully suppressed.
            if (factor <= 0f) {
                return currentRotation;
            }

            float angle = Quaternion.Angle(currentRotation, requestedRotation);
            return Quaternion.RotateTowards(currentRotation, requestedRotation, angle * factor);
        }

        /// <summary>
        /// Runs the stamina transpiler and the lock-on injection first, then rewrites each
        /// Transform.rotation setter call. The quaternion already on the stack is passed to
        /// AdjustNativeAttackStartRotation together with argument 1 as the character and argument 0
        /// as the attack, and the returned rotation is what the setter assigns.
        /// </summary>
        public static IEnumerable<CodeInstruction> AttackStartAirborneRotationTranspiler(
            IEnumerable<CodeInstruction> instructions) {
            List<CodeInstruction> code = new List<CodeInstruction>(AttackStartStaminaTranspiler(instructions));
            InjectLockOnAttackStartDirection(code);
            MethodInfo setRotation = AccessTools.PropertySetter(typeof(Transform), "rotation");
            MethodInfo adjust = AccessTools.Method(typeof(ZendeTraPlugin), nameof(AdjustNativeAttackStartRotation));
            if (setRotation == null || adjust == null) {
                return code;
            }
            int replaced = 0;
            for (int i = 0; i < code.Count; i++) {
                if (!code[i].Calls(setRotation)) {
                    continue;
                }

                CodeInstruction rotationLoad = new CodeInstruction(OpCodes.Ldarg_1);
                // Labels and exception blocks move to the first inserted instruction, so branches
                // that jumped to the setter now run the adjustment before it.
                rotationLoad.labels.AddRange(code[i].labels);
                rotationLoad.blocks.AddRange(code[i].blocks);
                code[i].labels.Clear();
                code[i].blocks.Clear();

                code.Insert(i, rotationLoad);
                code.Insert(i + 1, new CodeInstruction(OpCodes.Ldarg_0));
                code.Insert(i + 2, new CodeInstruction(OpCodes.Call, adjust));
                replaced++;
                // Skips the three inserted instructions so the loop's increment steps past the
                // setter; without this the same setter would match again on every pass.
                i += 3;
            }
            // With no match the code is still returned unchanged, and only a mismatch report is
            // emitted.
            if (replaced == 0) {
                ReportTranspilerMismatch("Attack.Start airborne rotation transpiler did not find Transform.rotation assignments; native attack snaps will remain unscaled on this Valheim build.");
            }
            return code;
        }

        /// <summary>
        /// Order matters: a suppressed roll snap keeps the current facing before anything else
        /// runs. Lock-on resolution then replaces the requested rotation, and airborne scaling is
        /// applied last, only for player combatants while weapon modifiers are active. The attack
        /// argument defaults to null for callers that lack one.
        /// </summary>
        public static Quaternion AdjustNativeAttackStartRotation(
            Quaternion requestedRotation,
            Character character,
            Attack attack = null) {
            if (UsesPlayerCombatRules(character) && SuppressRollAttackStartSnap(character, attack)) {
                return character.transform.rotation;
            }

            requestedRotation = ResolveLockOnAttackStartRotation(
                requestedRotation, character, attack);

            Character player;
            if (!WeaponModifiersActive || !TryGetPlayerCombatant(character, out player)) {
                return requestedRotation;
            }

            Quaternion adjusted = ApplyAirbornePlayerRotationMultiplier(player, requestedRotation);
            if (Debug(DebugMovement) && !Mathf.Approximately(GetAirbornePlayerRotationMultiplier(player), 1f)) {
                if (TryBeginDebugLog("airborne-attack-snap:" + player.GetInstanceID(), 0.25f)) {
                    Log.LogInfo("Scaled native airborne Attack.Start rotation for " + SafeName(player) + " by " +
                                GetAirbornePlayerRotationMultiplier(player).ToString("0.###", CultureInfo.InvariantCulture) + "x.");
                }
            }
            return adjusted;
        }

        /// <summary>
        /// Harmony prefix that scales turnSpeed by reference. Player combatants take the first
        /// branch and always return from it; every other character goes through the enemy lock and
        /// factors below.
        /// </summary>
        public static void CharacterUpdateRotationPrefix(Character __instance, ref float turnSpeed) {
            if (!ModActive || __instance == null) {
                return;
            }

            Humanoid player;
            if (TryGetPlayerCombatHumanoid(__instance, out player)) {
                bool grounded = player.IsOnGround();
                bool hasMovementInput = player.GetMoveDir().magnitude > 0.1f;
                float movementMultiplier = 1f;

                // Movement factors apply only on the ground with input above 0.1. Running is
                // checked first, then walking, then jogging, and jogging excludes crouching and
                // encumbered states, which keep 1.
                if (grounded && hasMovementInput) {
                    if (player.IsRunning()) {
                        movementMultiplier = SprintRotationFactor != null
                            ? Mathf.Clamp(SprintRotationFactor.Value, 0f, 10f)
                            : 1f;
                    } else if (player.IsWalking()) {
                        movementMultiplier = WalkRotationFactor != null
                            ? Mathf.Clamp(WalkRotationFactor.Value, 0f, 10f)
                            : 1f;
                    } else if (!player.IsCrouching() && !player.IsEncumbered()) {
                        movementMultiplier = JogRotationFactor != null
                            ? Mathf.Clamp(JogRotationFactor.Value, 0f, 10f)
                            : 1f;
                    }
                }

                // The airborne factor multiplies turnSpeed at once, so it also applies during bow
                // draw and attacks. In the air the movement factor stays 1 because the grounded
                // test above failed.
                float airborneMultiplier = !player.IsOnGround() && AirborneRotationFactor != null
                    ? Mathf.Clamp(AirborneRotationFactor.Value, 0f, 10f)
                    : 1f;
                if (!Mathf.Approximately(airborneMultiplier, 1f)) {
                    turnSpeed *= airborneMultiplier;
                }
                // Any exception while checking the bow is swallowed, and the normal attack and
                // movement path below runs instead.
                try {
                    if (player.IsDrawingBow()) {
                        ItemDrop.ItemData bow = GetCurrentWeapon(player);
                        if (!IsWeaponIgnored(bow) && ClassifyWeapon(bow) == WeaponCategory.Bow
                            && IsWeaponFeatureEnabled(WeaponCategory.Bow, ModFeature.AttackRotation)) {
                            // The draw factor is clamped to 0..999 and the product to 0..9990 (10
                            // × 999). Sprinting at 2 with a draw factor of 0.5 gives 1, which
                            // leaves turnSpeed unchanged. The return skips the in-attack check
                            // below.
                            float draw = Mathf.Clamp(BowDrawRotationFactor != null ? BowDrawRotationFactor.Value : 1f, 0f, 999f);
                            float combined = Mathf.Clamp(movementMultiplier * draw, 0f, 9990f);
                            if (!Mathf.Approximately(combined, 1f)) { turnSpeed *= combined; }
                            return;
                        }
                    }
                } catch { }
                // During an attack the movement factor is not applied; only the airborne factor
                // above has affected turnSpeed.
                if (CharacterReportsInAttack(player)) {
                    return;
                }

                float grounded_multiplier = Mathf.Clamp(movementMultiplier, 0f, 100f);
                if (!Mathf.Approximately(grounded_multiplier, 1f)) {
                    turnSpeed *= grounded_multiplier;
                }

                return;
            }

            // An enemy locked after its hit ray cannot turn at all for this update.
            if (IsEnemyRotationLockedAfterHitRay(__instance)) {
                turnSpeed = 0f;
                return;
            }

            // Both factors at 1 leave vanilla speed, and equal factors skip the attack query.
            // Otherwise the attack state picks one: with base 0.8 and attack 1.5, an attacking
            // enemy turns at 1.5×.
            float baseFactor = Mathf.Clamp(EnemyBaseRotationFactor.Value, 0f, 10f);
            float attackFactor = Mathf.Clamp(EnemyAttackRotationFactor.Value, 0f, 10f);
            if (Mathf.Approximately(baseFactor, 1f) && Mathf.Approximately(attackFactor, 1f)) {
                return;
            }
            if (Mathf.Approximately(baseFactor, attackFactor)) {
                turnSpeed *= baseFactor;
                return;
            }
            float factor = CharacterReportsInAttack(__instance) ? attackFactor : baseFactor;
            turnSpeed *= factor;
        }

        /// <summary>
        /// Postfix on the attack movement-speed factor. The native result is kept unless the owner
        /// is in an attack with a resolvable attack object, its weapon counts as melee or a staff
        /// with a block config, and the grounding rule and feature toggles allow an override.
        /// Inside those limits the result becomes 0 outside the configured movement phase, or the
        /// resolved configured value.
        /// </summary>
        public static void HumanoidGetAttackSpeedFactorMovementPostfix(object __instance, ref float __result) {
            if (!WeaponModifiersActive) { return; }
            Humanoid owner = __instance as Humanoid;
            if (owner == null || !UsesPlayerCombatRules(owner)) { return; }
            bool observedAttack;
            // If InAttack throws, the plugin's own attack-state reading is used instead.
            try { observedAttack = owner.InAttack(); }
            catch { observedAttack = CharacterReportsInAttack(owner); }
            object retainedAttack = GetCurrentAttackInstance(owner);
            object recoveryAttack;
            // A deferred recovery attack is used only when the owner still reports being in an
            // attack while its current-attack slot is empty.
            if (observedAttack && retainedAttack == null
                && TryGetDeferredRecoveryAttack(owner, out recoveryAttack)) {
                retainedAttack = recoveryAttack;
            }
            // Without an observed attack the native value stands, even if an attack object is
            // still retained, so a finished swing cannot change movement afterward.
            if (!observedAttack || retainedAttack == null) {
                if (retainedAttack != null && DebugSledgeAlternate()
                    && IsSledgeAlternateMovesetActiveForWeapon(GetCurrentWeapon(owner))
                    && DebugSledgeAlternate()
                    && TryBeginDebugLog("sledge-alt:" + string.Format(CultureInfo.InvariantCulture,
                        "movement-native-exit:{0}:{1}", owner.GetInstanceID(),
                        RuntimeHelpers.GetHashCode(retainedAttack)), 0.50f)) {
                    Log.LogInfo("[GCO SledgeAlt] " + string.Format(
                        CultureInfo.InvariantCulture,
                        "Movement resolver preserved native 1x because InAttack={0}; retained currentAttack was not allowed to affect post-swing movement. nativeResult={1}.",
                        observedAttack,
                        __result.ToString(CultureInfo.InvariantCulture)));
                }
                return;
            }
            ItemDrop.ItemData liveWeapon;
            // The weapon recorded on the attack takes priority; the currently equipped weapon is
            // used only when that lookup fails.
            ItemDrop.ItemData attackSourceWeapon = TryGetAttackWeapon(retainedAttack, out liveWeapon)
                ? liveWeapon
                : GetCurrentWeapon(owner);
            WeaponCategory weaponCategory = ClassifyWeaponForAttackContext(owner, attackSourceWeapon, retainedAttack);
            AttackRole role = DetermineAttackRole(owner, retainedAttack, attackSourceWeapon);
            WeaponCategory settingsCategory = ResolveAttackSettingsCategory(retainedAttack, weaponCategory, role);
            StaffBlockConfig staffConfig;
            bool staffWeapon = attackSourceWeapon != null
                               && TryGetStaffBlockConfig(attackSourceWeapon, out staffConfig);
            // Staff weapons that have a block config pass even when their settings category is not
            // melee.
            if (!staffWeapon && !IsMeleeWeaponCategory(settingsCategory)) { return; }
            // In GroundOnly mode airborne attacks keep the native factor.
            if (AttackMovementGroundingModeConfig.Value == AttackMovementGroundingMode.GroundOnly
                && !owner.IsOnGround()) { return; }
            // When the override is rejected the native value stands; the nested block only logs
            // which toggles caused it for the alternate sledge.
            if (!ShouldApplyAttackMovementOverride(retainedAttack, settingsCategory, role)) {
                if (settingsCategory == WeaponCategory.SledgeAlt && DebugSledgeAlternate()) {
                    BepInEx.Configuration.ConfigEntry<bool> globalToggle;
                    bool hasGlobal = TryGetFeatureGlobalToggle(ModFeature.AttackMovement, out globalToggle);
                    BepInEx.Configuration.ConfigEntry<bool> sledgeToggle;
                    bool hasSledgeToggle = TryGetFeatureWeaponToggle(ModFeature.AttackMovement, WeaponCategory.Sledge, out sledgeToggle);
                    if (DebugSledgeAlternate() && TryBeginDebugLog("sledge-alt:" + string.Format(CultureInfo.InvariantCulture,
                        "movement-feature-reject:{0}:{1}", owner.GetInstanceID(), RuntimeHelpers.GetHashCode(retainedAttack)), 0.25f)) {
                        Log.LogInfo("[GCO SledgeAlt] " + string.Format(
                            CultureInfo.InvariantCulture,
                            "Alternate-sledge movement was rejected before resolution: role={0}, running={1}, globalTogglePresent={2}, globalToggleValue={3}, sledgeTogglePresent={4}, sledgeToggleValue={5}, publicCategory={6}, settingsCategory={7}.",
                            role,
                            HasAttackFlag(retainedAttack, AttackRuntimeFlags.Running),
                            hasGlobal, hasGlobal && globalToggle.Value,
                            hasSledgeToggle, hasSledgeToggle && sledgeToggle.Value,
                            weaponCategory,
                            settingsCategory));
                    }
                }
                return;
            }
            AttackMovementApplicationMode mode = GetEffectiveAttackMovementApplicationMode(retainedAttack, settingsCategory, role);
            bool spawnedHitboxTriggered = HasAttackFlag(retainedAttack, AttackRuntimeFlags.HitboxTriggered);
            bool hitboxActive = IsAttackHitboxMovementWindowActive(retainedAttack);
            // Outside the active movement phase (which depends on the application mode, whether
            // the spawned hitbox has triggered, and whether the hitbox window is open) movement
            // during the attack is set to zero rather than left native.
            if (!IsAttackMovementPhaseActive(mode, spawnedHitboxTriggered, hitboxActive)) {
                __result = 0f;
                if (settingsCategory == WeaponCategory.SledgeAlt && DebugSledgeAlternate()
                    && DebugSledgeAlternate() && TryBeginDebugLog("sledge-alt:" + string.Format(CultureInfo.InvariantCulture,
                        "movement-phase-inactive:{0}:{1}", owner.GetInstanceID(), RuntimeHelpers.GetHashCode(retainedAttack)),
                        0.25f)) {
                    Log.LogInfo("[GCO SledgeAlt] " + string.Format(CultureInfo.InvariantCulture,
                        "Alternate-sledge movement intentionally resolved to 0 because applicationMode={0}, hitboxTriggered={1}, hitboxInProgress={2}; role={3}, running={4}.",
                        mode, spawnedHitboxTriggered, hitboxActive, role, HasAttackFlag(retainedAttack, AttackRuntimeFlags.Running)));
                }
                return;
            }
            // The native value is captured before it is overwritten so the debug line can report
            // both.
            float nativeResult = __result;
            float modifier = GetEffectiveAttackMovementModifier(retainedAttack, settingsCategory, role);
            bool configuredBaseMode = UsesConfiguredAttackMovementBaseFactor(retainedAttack, settingsCategory, role);
            bool additiveMode = UsesAdditiveAttackMovementFactor(retainedAttack, settingsCategory, role);
            __result = ResolveAttackMovementResult(nativeResult, retainedAttack, settingsCategory, role);
            if (settingsCategory == WeaponCategory.SledgeAlt && DebugSledgeAlternate() && DebugSledgeAlternate()
                && TryBeginDebugLog("sledge-alt:" + string.Format(CultureInfo.InvariantCulture,
                    "movement-live:{0}:{1}", owner.GetInstanceID(), RuntimeHelpers.GetHashCode(retainedAttack)), 0.10f)) {
                Log.LogInfo("[GCO SledgeAlt] " + string.Format(CultureInfo.InvariantCulture,
                    "Live alternate-sledge movement resolved from decompiled Humanoid path: attackHash={0}, inAttack={1}, publicCategory={2}, settingsCategory={3}, role={4}, running={5}, markedAlt={6}, nativeResult={7}, configured={8}, configuredBaseMode={9}, additiveMode={10}, configuredLocal={11}, globalStack={12}, hitboxTriggered={13}, application={14}, final={15}.",
                    RuntimeHelpers.GetHashCode(retainedAttack), observedAttack, weaponCategory, settingsCategory, role,
                    HasAttackFlag(retainedAttack, AttackRuntimeFlags.Running),
                    HasAttackFlag(retainedAttack, AttackRuntimeFlags.SledgeAlternate),
                    nativeResult.ToString(CultureInfo.InvariantCulture),
                    modifier.ToString(CultureInfo.InvariantCulture),
                    configuredBaseMode,
                    additiveMode,
                    GetConfiguredAttackMovementValue(retainedAttack, settingsCategory, role).ToString(CultureInfo.InvariantCulture),
                    GetGlobalAttackMovementStackMultiplier().ToString(CultureInfo.InvariantCulture),
                    spawnedHitboxTriggered, mode, __result.ToString(CultureInfo.InvariantCulture)));
            }
        }

        /// <summary>
        /// Only acts when no current attack exists but a deferred recovery attack does. The native
        /// rotation factor is then replaced with that attack's own rotation speed factor; a
        /// recovery object that is not an Attack leaves it unchanged.
        /// </summary>
        public static void HumanoidGetAttackSpeedFactorRotationPostfix(object __instance, ref float __result) {
            if (!WeaponModifiersActive) { return; }
            Humanoid owner = __instance as Humanoid;
            if (owner == null || !UsesPlayerCombatRules(owner) || GetCurrentAttackInstance(owner) != null) { return; }
            object recoveryAttack;
            if (!TryGetDeferredRecoveryAttack(owner, out recoveryAttack)) { return; }
            Attack attack = recoveryAttack as Attack;
            if (attack != null) {
                __result = attack.m_speedFactorRotation;
            }
        }

        /// <summary>
        /// Prefix that only sets BlockCancelRequested on the running attack when block is pressed;
        /// it does not cancel the attack itself. Ignored weapons, toggle-block users already
        /// blocking, missing attacks, non-attack states and attacks already block-canceled are all
        /// left alone.
        /// </summary>
        public static void PlayerSetControlsPrefix(Player __instance, bool block) {
            if (!ModActive || __instance == null || !block || IsWeaponIgnored(GetCurrentWeapon(__instance))) {
                return;
            }

            if (__instance.ToggleBlock && CharacterBlockingRef(__instance)) {
                return;
            }

            object attackInstance = GetCurrentAttackInstance(__instance);
            if (attackInstance == null) {
                return;
            }

            if (!CharacterReportsInAttack(__instance) && !IsInAttackState(__instance)) {
                return;
            }

            if (HasAttackFlag(attackInstance, AttackRuntimeFlags.BlockCanceled)) {
                return;
            }

            AddAttackFlag(attackInstance, AttackRuntimeFlags.BlockCancelRequested);
            if (Debug(DebugAttackLifecycle) && TryBeginDebugLog(
                    "block-cancel-request:" + __instance.GetInstanceID() + ":" + RuntimeHelpers.GetHashCode(attackInstance),
                    0.1f)) {
                Log.LogInfo("Fresh block press registered block-cancel request for " + SafeName(__instance) + " attackHash=" + RuntimeHelpers.GetHashCode(attackInstance) + ".");
            }
        }

        /// <summary>
        /// Reads the character's run-request field, so it reports the held input rather than
        /// whether the character is actually running.
        /// </summary>
        private static bool PlayerIsHoldingRunInput(Character player) {
            if (player == null) {
                return false;
            }

            bool runRequested = CharacterRunRef(player);
            return runRequested;
        }

        /// <summary>
        /// Both outs default to disabled and 1 and keep those values on every false return. The
        /// lookup tries the shield type config first, then a staff block config, then the
        /// weapon-category extras of the active blocker. When the blocker lacks shared data, the
        /// current weapon is tried instead.
        /// </summary>
        private static bool TryGetRunWhileBlockingConfig(Humanoid player, out bool enabled, out float movementMultiplier) {
            enabled = false;
            movementMultiplier = 1f;

            if (player == null) {
                return false;
            }

            ItemDrop.ItemData blocker = GetActiveBlocker(player);
            if (!IsItemFeatureEnabled(blocker, ModFeature.Blocking)) {
                return false;
            }

            if (blocker?.m_shared == null) {
                blocker = GetCurrentWeapon(player);
            }

            if (blocker?.m_shared == null || IsWeaponIgnored(blocker)) {
                return false;
            }

            if (blocker.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield) {
                ShieldTypeBlockConfig shieldConfig = GetShieldTypeBlockConfig(blocker);
                enabled = shieldConfig.EnableRunningWhileBlocking.Value;
                movementMultiplier = shieldConfig.RunningWhileBlockingMovementSpeedMultiplier.Value;
                return true;
            }

            StaffBlockConfig staffConfig;
            if (TryGetStaffBlockConfig(blocker, out staffConfig)) {
                enabled = staffConfig.EnableRunningWhileBlocking.Value;
                movementMultiplier = staffConfig.RunningWhileBlockingMovementSpeedMultiplier.Value;
                return true;
            }

            WeaponBlockExtraConfig weaponExtras;
            if (!TryGetWeaponBlockExtras(ClassifyWeaponForEquipmentContext(blocker), out weaponExtras)) {
                return false;
            }

            enabled = weaponExtras.EnableRunningWhileBlocking.Value;
            movementMultiplier = weaponExtras.RunningWhileBlockingMovementSpeedMultiplier.Value;
            return true;
        }

        /// <summary>
        /// Requires blocking (the internal flag or IsBlocking), held run input and the enabled flag
        /// from the blocker's config; the configured multiplier is not used here.
        /// </summary>
        private static bool IsRunWhileBlockingEnabled(Humanoid player) {
            if (player == null) {
                return false;
            }

            if (!HumanoidInternalBlockingRef(player) && !player.IsBlocking()) {
                return false;
            }

            if (!PlayerIsHoldingRunInput(player)) {
                return false;
            }

            bool enabled;
            float movementMultiplier;
            if (!TryGetRunWhileBlockingConfig(player, out enabled, out movementMultiplier)) {
                return false;
            }

            return enabled;
        }

        /// <summary>
        /// Postfix that can only turn false into true; a native true is never overridden.
        /// </summary>
        public static void HumanoidCheckRunWhileBlockingPostfix(object __instance, Vector3 moveDir, float dt, ref bool __result) {
            if (!WeaponModifiersActive || __result) {
                return;
            }

            Humanoid player = __instance as Humanoid;
            if (player == null || !UsesPlayerCombatRules(player)) {
                return;
            }

            if (!IsRunWhileBlockingEnabled(player)) {
                return;
            }

            // Input below 0.1, crouching, encumbrance, dodging or bow drawing keep the native
            // false even when run-while-blocking is enabled.
            if (moveDir.magnitude < 0.1f ||
                player.IsCrouching() ||
                player.IsEncumbered() ||
                player.InDodge() ||
                player.IsDrawingBow()) {
                return;
            }

            __result = true;
        }

        /// <summary>
        /// Multiplies the global, blocker and run-while-blocking multipliers, each clamped to
        /// 0.05..5. Example: global 0.8 × shield 0.5 = 0.4, and a run multiplier of 1.5 makes 0.6.
        /// Returns 1 when not blocking or when the blocker is disabled, missing or ignored.
        /// </summary>
        private static float GetBlockingMovementSpeedMultiplier(Humanoid player) {
            if (player == null) {
                return 1f;
            }

            if (!HumanoidInternalBlockingRef(player) && !player.IsBlocking()) {
                return 1f;
            }

            ItemDrop.ItemData blocker = GetActiveBlocker(player);
            if (!IsItemFeatureEnabled(blocker, ModFeature.Blocking)) {
                return 1f;
            }

            if (blocker?.m_shared == null || IsWeaponIgnored(blocker)) {
                return 1f;
            }

            float blockerMultiplier = 1f;
            StaffBlockConfig staffConfig;
            WeaponBlockExtraConfig weaponExtras;
            // Staffs keep a blocker multiplier of 1, because a successful staff lookup
            // short-circuits the weapon-extras branch.
            if (blocker.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield) {
                blockerMultiplier = Mathf.Clamp(GetShieldTypeBlockConfig(blocker).BlockingMovementSpeedMultiplier.Value, 0.05f, 5f);
            } else if (!TryGetStaffBlockConfig(blocker, out staffConfig)
                       && TryGetWeaponBlockExtras(ClassifyWeaponForEquipmentContext(blocker), out weaponExtras)) {
                blockerMultiplier = Mathf.Clamp(weaponExtras.BlockingMovementSpeedMultiplier.Value, 0.05f, 5f);
            }

            float combinedMultiplier = (GlobalBlockingMovementSpeedMultiplier != null ? Mathf.Clamp(GlobalBlockingMovementSpeedMultiplier.Value, 0.05f, 5f) : 1f) * blockerMultiplier;
            bool runEnabled;
            float runMultiplier;
            if (IsRunWhileBlockingEnabled(player) && TryGetRunWhileBlockingConfig(player, out runEnabled, out runMultiplier)) {
                combinedMultiplier *= Mathf.Clamp(runMultiplier, 0.05f, 5f);
            }

            // The result has a floor of 0.05 and an upper bound taken from
            // VanillaPlayerBaseHealth.
            return Mathf.Clamp(combinedMultiplier, 0.05f, VanillaPlayerBaseHealth);
        }

        /// <summary>
        /// Patches only the first Vector3.zero getter that follows an m_airControl field load
        /// within the look-back window and is stored straight into a local. The getter becomes a
        /// load of that same local, this is pushed, and the resolver is called, so the local
        /// receives the resolver's result instead of zero.
        /// </summary>
        public static IEnumerable<CodeInstruction> CharacterUpdateWalkingAirborneDecelerationTranspiler(
            IEnumerable<CodeInstruction> instructions) {
            List<CodeInstruction> code = new List<CodeInstruction>(instructions);
            MethodInfo vectorZero = AccessTools.PropertyGetter(typeof(Vector3), nameof(Vector3.zero));
            FieldInfo airControl = AccessTools.Field(typeof(Character), nameof(Character.m_airControl));
            MethodInfo resolveDelta = AccessTools.Method(
                typeof(ZendeTraPlugin),
                nameof(ResolveAirborneNoInputVelocityDelta));
            if (vectorZero == null || airControl == null || resolveDelta == null) {
                return code;
            }

            int replaced = 0;
            for (int i = 0; i + 1 < code.Count; i++) {
                if (!code[i].Calls(vectorZero)) {
                    continue;
                }

                bool hasAirControlContext = false;
                // The look-back window spans CategoryCount instructions before the zero getter.
                for (int back = Math.Max(0, i - CategoryCount); back < i; back++) {
                    if (code[back].opcode == OpCodes.Ldfld && Equals(code[back].operand, airControl)) {
                        hasAirControlContext = true;
                        break;
                    }
                }
                if (!hasAirControlContext) {
                    continue;
                }

                CodeInstruction storeZero = code[i + 1];
                OpCode loadZero;
                object loadOperand = null;
                // Each store form maps to its matching load with the same operand; any other
                // instruction after the getter disqualifies this candidate.
                if (storeZero.opcode == OpCodes.Stloc_0) {
                    loadZero = OpCodes.Ldloc_0;
                } else if (storeZero.opcode == OpCodes.Stloc_1) {
                    loadZero = OpCodes.Ldloc_1;
                } else if (storeZero.opcode == OpCodes.Stloc_2) {
                    loadZero = OpCodes.Ldloc_2;
                } else if (storeZero.opcode == OpCodes.Stloc_3) {
                    loadZero = OpCodes.Ldloc_3;
                } else if (storeZero.opcode == OpCodes.Stloc_S) {
                    loadZero = OpCodes.Ldloc_S;
                    loadOperand = storeZero.operand;
                } else if (storeZero.opcode == OpCodes.Stloc) {
                    loadZero = OpCodes.Ldloc;
                    loadOperand = storeZero.operand;
                } else {
                    continue;
                }

                // The getter instruction is modified in place so any labels attached to it stay
                // valid.
                code[i].opcode = loadZero;
                code[i].operand = loadOperand;
                code.Insert(i + 1, new CodeInstruction(OpCodes.Ldarg_0));
                code.Insert(i + 2, new CodeInstruction(OpCodes.Call, resolveDelta));
                replaced++;
                break;
            }

            // Because the loop stops at the first patch, the count can only be 0 or 1 here.
            if (replaced != 1) {
                ReportTranspilerMismatch(
                    "Character.UpdateWalking airborne deceleration transpiler expected one neutral-air Vector3.zero branch but patched " +
                    replaced + "; airborne deceleration rate/floor will still scale the internal target, but suppressed-deceleration external-force correction will fall back to vanilla on this build.");
            }

            return code;
        }

        /// <summary>
        /// Neutral means horizontal input with squared length at most 0.0004 (length 0.02) or an
        /// airborne movement multiplier of effectively zero.
        /// </summary>
        private static bool IsNeutralAirborneMovement(Character player, float airborneMovementMultiplier) {
            Vector3 moveDir = player.GetMoveDir();
            moveDir.y = 0f;
            return moveDir.sqrMagnitude <= 0.0004f ||
                   airborneMovementMultiplier <= 0.0001f;
        }

        private static float GetAirborneHorizontalInternalSpeed(Character player) {
            Vector3 velocity = CharacterCurrentVelRef(player);
            velocity.y = 0f;
            return velocity.magnitude;
        }

        /// <summary>
        /// Returns zero, the value the replaced Vector3.zero produced, for everything except an
        /// airborne player combatant with neutral input and a deceleration rate of effectively
        /// zero. In that case the computed delta is scaled by m_airControl: a delta of (2,0,0) with
        /// air control 0.1 yields (0.2,0,0).
        /// </summary>
        public static Vector3 ResolveAirborneNoInputVelocityDelta(Vector3 computedDelta, Character character) {
            Character player;
            if (!ModActive || !TryGetPlayerCombatant(character, out player) || player.IsOnGround()) {
                return Vector3.zero;
            }
            float airborneMovementMultiplier = AirborneMovementMultiplier == null
                ? 1f
                : Mathf.Clamp(AirborneMovementMultiplier.Value, 0f, 10f);
            if (!IsNeutralAirborneMovement(player, airborneMovementMultiplier)) {
                return Vector3.zero;
            }

            float airborneRate = AirborneNaturalDecelerationRateMultiplier == null
                ? 1f
                : Mathf.Clamp(AirborneNaturalDecelerationRateMultiplier.Value, 0f, 10f);
            // Any positive deceleration rate keeps the vanilla zero.
            if (airborneRate > 0.0001f) { return Vector3.zero; }
            return computedDelta * character.m_airControl;
        }
    }
}
