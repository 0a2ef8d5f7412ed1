/*
 * Adds configuration and Harmony helpers to the plugin, plus Harmony prefix, postfix and finalizer
 * pairs that gate the local player's attack, roll and jump input so only one committed action runs
 * at a time. Each prefix stores what it changed in a __state struct, and its matching postfix or
 * finalizer reads that struct to undo or restore it. Static depth counters are raised in prefixes
 * and lowered in finalizers, so calls nested inside a refused call can see the refusal. _wipeCount
 * and _staminaFlashCount are copied before the original method runs and compared afterwards, to
 * detect a buffer wipe or a stamina flash during that call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Globalization;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ZendeTra
{
    public sealed partial class ZendeTraPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Groups config rows by section. The dictionary finds a section quickly, and the list
        /// keeps sections in the order they were first seen. For example, rows for "Bow", "Debug",
        /// "Bow" give two sections, Bow then Debug, and Bow holds two rows in call order.
        /// </summary>
        private static void AddConfigFileRow(
            ConfigDefinition definition,
            ConfigEntryBase entry,
            string value,
            Dictionary<string, ConfigFileSection> sectionsByName,
            List<ConfigFileSection> sections)
        {
            ConfigFileSection section;
            // A section first seen here is added to both collections at once. This keeps the
            // dictionary and the list holding the same section objects.
            if (!sectionsByName.TryGetValue(definition.Section, out section))
            {
                section = new ConfigFileSection(definition.Section);
                sectionsByName.Add(definition.Section, section);
                sections.Add(section);
            }
            section.Rows.Add(new ConfigFileRow(definition.Key, entry, value));
        }

        /// <summary>
        /// Registers a category with fixed arguments. All four primary goo damage rates are taken
        /// from the Atgeir defaults whatever category is passed, so every category added here
        /// shares the Atgeir's rates.
        /// </summary>
        private void AddAtgeirStyleCategory(
            WeaponCategory category,
            string section)
        {
            AddCategory(
                category,
                section,
                2f,
                1f,
                StaggerApplicationMode.MultiplyVanilla,
                StaggerApplicationMode.MultiplyVanilla,
                1.15f,
                1f,
                1f,
                DefaultGooDamageRateMultiplier(WeaponCategory.Atgeir, AttackRole.Primary1),
                DefaultGooDamageRateMultiplier(WeaponCategory.Atgeir, AttackRole.Primary2),
                DefaultGooDamageRateMultiplier(WeaponCategory.Atgeir, AttackRole.Primary3),
                DefaultGooDamageRateMultiplier(WeaponCategory.Atgeir, AttackRole.Primary4),
                1f,
                1f,
                0.8f,
                1f,
                0.8f,
                0.8f,
                1f,
                true,
                true,
                1f,
                null,
                null,
                1f,
                -1f,
                -1f,
                true,
                true);
        }

        /// <summary>
        /// Returns true when the prefab has no entry in StaffConfigs and logs an error naming the
        /// prefab. In that case config holds the default value left by TryGetValue, so callers
        /// should only use it when the result is false.
        /// </summary>
        private bool IsStaffConfigMissing(string prefabName, out StaffConfig config)
        {
            if (StaffConfigs.TryGetValue(prefabName, out config))
                return false;
            Logger.LogError(
                "Missing live Valheim 1.0 staff config binding for " + prefabName +
                " (" + StaffDisplayName(prefabName) + ").");
            return true;
        }

        /// <summary>
        /// Binds the entry under the "Debug" section through BindConfig. It also appends the entry
        /// to SparringConfigRows, so every entry bound here is tracked there as well.
        /// </summary>
        private ConfigEntry<T> BindSparringConfig<T>(string key, T value, string description, AcceptableValueBase range = null)
        {
            ConfigEntry<T> entry = BindConfig(
                "Debug",
                key,
                value,
                description,
                range);
            SparringConfigRows.Add(entry);
            return entry;
        }

        /// <summary>
        /// AccessTools.DeclaredMethod only looks at members declared on patchType itself, not
        /// inherited ones. A name that is not found gives null instead of a HarmonyMethod.
        /// </summary>
        private static HarmonyMethod FindPatchMethod(string name, Type patchType)
        {
            MethodInfo method = AccessTools.DeclaredMethod(patchType, name);
            return method == null ? null : new HarmonyMethod(method);
        }
        /// <summary>
        /// A null name gives null. A negative priority leaves the HarmonyMethod's default priority
        /// alone, while zero or more overrides it.
        /// </summary>
        private static HarmonyMethod CreatePatchMethod(
            System.Type owner,
            string name,
            int priority)
        {
            if (name == null)
                return null;
            HarmonyMethod result = new HarmonyMethod(owner, name, null);
            if (priority >= 0)
                result.priority = priority;
            return result;
        }

        /// <summary>
        /// Builds the key from its parts and uses 1 as the default. For example, kind "Melee" with
        /// suffix "Damage" binds "GlobalMeleeAttackDamageMultiplier". When pvp is true, a note is
        /// added to the description.
        /// </summary>
        private BepInEx.Configuration.ConfigEntry<float> BindGlobalAttackMultiplier(string section, string kind, string suffix, string label, bool pvp = false)
        {
            return this.BindConfig(section,
                "Global" + kind + "Attack" + suffix + "Multiplier", 1f,
                "Global " + label + " multiplier for GCO " +
                kind.ToLowerInvariant() +
                " attacks. Multiplies the category value once and stacks with existing general globals. 1 preserves the previous output." +
                (pvp ? " PvP only; separate from its PvE counterpart." : ""));
        }

        /// <summary>
        /// Null-conditional access returns 0 when the item or its shared data is null, instead of
        /// throwing.
        /// </summary>
        internal static float GetMovementModifier(ItemDrop.ItemData item)
        {
            return item?.m_shared?.m_movementModifier ?? 0f;
        }

        /// <summary>
        /// Maps a status effect's name hash to a staff prefab name. A null source is ignored, and a
        /// later source with the same hash overwrites the earlier mapping.
        /// </summary>
        private static void RegisterStaffStatusEffectSource(StatusEffect source, string prefabName)
        {
            if (source != null)
                StaffStatusEffectSourcesByHash[source.NameHash()] = prefabName;
        }

        /// <summary>
        /// The comparison is ordinal and ignores case. A null key throws NullReferenceException
        /// because Equals is called on it.
        /// </summary>
        internal static bool KeyEquals(string key, string name)
        {
            return key.Equals(name, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Uses invariant culture so numbers look the same on any locale. For example, (1, -2, 30)
        /// gives "1|-2|30", and no values gives an empty string.
        /// </summary>
        internal static string JoinInvariant(params int[] values)
        {
            return string.Join("|", values.Select(value => value.ToString(CultureInfo.InvariantCulture)));
        }

        private static partial class ActionRulePatches
        {
            /// <summary>
            /// Runs ahead of other prefixes and takes one of three paths. The call passes through
            /// when GCO is not running or the character is null. Other characters pass through, but
            /// an NPC with an owned stagger animator is marked Creature. The local player is either
            /// refused or marked Local for AttackStartFinalizer.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            public static bool AttackStartPrefix(
                Humanoid character,
                ref float timeSinceLastAttack,
                ref bool __result,
                out AttackStartMarker __state)
            {
                __state = AttackStartMarker.None;
                if (!GcoRunning || character == null)
                    return true;
                if (!ReferenceEquals(character, Player.m_localPlayer))
                {
                    if (character is Player || GetOwnedCreatureStaggerAnimator(character) == null)
                        return true;
                    // Only clears a record that already exists. Characters without a record do not
                    // get one here.
                    if (CreatureStaggerRecords.ContainsKey(character))
                        CreatureStaggerRecords[character] = default(CreatureStaggerRecord);
                    // _creatureAttackStarting is only valid while the original runs.
                    // AttackStartFinalizer sets it back to null.
                    _creatureAttackStarting = character;
                    __state = AttackStartMarker.Creature;
                    return true;
                }
                // A positive _refusedStartAttackDepth means StartAttackPrefix refused an attack
                // further up the call stack. Setting __result to false and returning false skips
                // the original and reports failure to the caller.
                if (_refusedStartAttackDepth > 0 || character.IsStaggering() ||
                    IsOwnStaggerWaiting(character))
                {
                    __result = false;
                    if (ShouldLogDebug("Movement", "action-refused", 0.5f))
                        WriteDebugEvent("Movement",
                            SafeName(character) + ": Attack.Start refused (a refused start or your stagger)."
                        );
                    return false;
                }
                // && binds tighter than ||, so the test is (rules in force and rolled since the
                // attack) or a roll cancel is starting. In that case a value at or below 0.2 is
                // raised to 0.25; for example, 0.1 becomes 0.25 and 0.3 is left alone.
                if (ActionRulesInForce(character) && _rolledSinceAttack ||
                    _rollCancelStarting)
                {
                    if (timeSinceLastAttack <= 0.2f)
                        timeSinceLastAttack = 0.25f;
                }
                __state = AttackStartMarker.Local;
                // The depth rises only on this path, and the finalizer lowers it only when __state
                // is Local. This keeps the counter balanced.
                _localAttackStartDepth++;
                // Clears the trigger hashes and the stagger-stop marker before the original runs,
                // so any value seen afterwards comes from this start.
                _attackTriggerHashA = _attackTriggerHashB = 0;
                _staggerStoppedAttack = null;
                return true;
            }

            /// <summary>
            /// Runs even if the original or another patch throws, so the depth and creature marker
            /// are always released. It returns __exception unchanged, so the exception is still
            /// rethrown. The depth &gt; 0 guard keeps the counter from going negative.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            public static Exception AttackStartFinalizer(
                Exception __exception,
                AttackStartMarker __state)
            {
                if (__state == AttackStartMarker.Local && _localAttackStartDepth > 0)
                    _localAttackStartDepth--;
                else if (__state == AttackStartMarker.Creature)
                    _creatureAttackStarting = null;
                return __exception;
            }
            /// <summary>
            /// Runs before Player's attack input handling. It may clear presses, or park timers and
            /// holds, so the original does not act on them. The flags it records in __state let
            /// PlayerAttackInputPostfix put them back afterwards.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            public static void PlayerAttackInputPrefix(Player __instance, out ActionInputState __state)
            {
                __state = default(ActionInputState);
                PrepareAttackInputBuffers(__instance);
                NoteRollAttackPress(__instance);
                // Without action rules, any rule state left over from a player is cleared, while
                // the bow window and roll cancel presses are still prepared. __state stays
                // inactive, so the postfix only finishes the input buffers.
                if (!ActionRulesInForce(__instance))
                {
                    if (_actionRulePlayer != null)
                        ClearActionRuleState();
                    PrepareBowRollActionWindow(__instance);
                    HoldRollCancelPresses(__instance);
                    return;
                }
                Player player;
                Animator animator;
                ActionState state;
                if (!TryGetActionRuleState(
                    __instance,
                    out player,
                    out animator,
                    out state))
                {
                    return;
                }
                PrepareBowRollActionWindow(player);
                bool drawingBow = IsBowDrawWeapon(player.GetCurrentWeapon());
                // With no committed action, the arbiter is given an order of action classes. After
                // an action it uses the exit order for the last action, otherwise FreeTickOrder.
                // If the arbiter returns true, the state is evaluated again.
                if (state.Kind == CommittedAction.None)
                {
                    bool hadActionHistory = _lastKind != CommittedAction.None;
                    ActionClass[] freeOrder = hadActionHistory
                        ? GetActionExitOrder(
                            _lastKind,
                            _lastAttackHasNextStep)
                        : FreeTickOrder;
                    if (RunActionArbiter(
                        player,
                        state,
                        freeOrder,
                        drawingBow))
                    {
                        state = EvaluateActionState(player, animator);
                    }
                    // _lastKind is still the previous action here, so this clears a stored jump
                    // once, on the first free pass after an action, after the arbiter has had a
                    // chance to act on it.
                    if (hadActionHistory)
                        _storedJump = false;
                }
                _lastKind = state.Kind;
                // Bow draws skip the press handling below. During a roll that does not keep the
                // draw and has no open window, the draw time is set to -1. Outside a roll, the
                // kept-draw player is cleared.
                if (drawingBow)
                {
                    if (state.Kind == CommittedAction.Roll &&
                        !IsRollKeptBowDraw(player) &&
                        !BowRollActionWindowOpen(player))
                    {
                        ActionAttackDrawTimeRef(player) = -1f;
                    }
                    else if (state.Kind != CommittedAction.Roll)
                        _rollKeptBowDrawPlayer = null;
                    return;
                }
                if (player.InPlaceMode())
                    return;
                // Saves both counters before the original runs, so the postfix can tell whether a
                // wipe or a stamina flash happened during it.
                __state.Active = true;
                __state.WipeCount = _wipeCount;
                __state.FlashCount = _staminaFlashCount;
                __state.FreezeStored = FreezeAttackBuffer(state.Kind);
                bool press = ActionAttackPressRef(player);
                bool secondaryPress = ActionSecondaryPressRef(player);
                // && binds tighter than ||. Input is refused early in a jump, or when an action is
                // committed and its attack input window is closed.
                bool refusal =
                    state.EarlyInJump ||
                    state.Kind != CommittedAction.None &&
                    !IsActionInputOpen(
                        state,
                        ActionClass.Attack);
                bool dropRollPress = refusal &&
                    state.Kind == CommittedAction.Roll;
                // During a refused roll, a press survives only if KeepsRollCancelPress allows it.
                // The false argument is for the primary press and true for the secondary. For
                // example, refused in a Roll with press true and KeepsRollCancelPress(player,
                // false) true gives dropPress false.
                bool dropPress = refusal && press &&
                    (!dropRollPress || !KeepsRollCancelPress(player, false));
                bool dropSecond = refusal && secondaryPress &&
                    (!dropRollPress ||
                        !KeepsRollCancelPress(player, true));
                if (dropPress || dropSecond)
                {
                    // The postfix sets dropped presses back to true after the original has run
                    // without them.
                    __state.DroppedPress = dropPress;
                    __state.DroppedSecondaryPress = dropSecond;
                    if (dropPress)
                    {
                        _rollAttackPress = false;
                        ActionAttackPressRef(player) = false;
                        press = false;
                    }
                    if (dropSecond)
                    {
                        ActionSecondaryPressRef(player) = false;
                        secondaryPress = false;
                    }
                    if (ShouldLogDebug(
                        "Movement",
                        "action-dropped",
                        0.5f))
                    {
                        WriteDebugEvent(
                            "Movement",
                            SafeName(player) +
                            $": attack press dropped during a {state.Kind} (One action at a time).");
                    }
                }
                float attackTimer =
                    ActionQueuedAttackTimerRef(player);
                float secondaryTimer =
                    ProfileQueuedSecondaryRef(player);
                // A queued timer above zero counts as a stored input just like a fresh press. The
                // postfix uses this to decide whether a stamina flash should wipe the buffers.
                __state.StoredPress = press || secondaryPress ||
                    attackTimer > 0f || secondaryTimer > 0f;
                int attackRank = AttackRequestRank(
                    press, attackTimer,
                    ActionAttackHoldRef(player));
                int secondaryRank = AttackRequestRank(
                    secondaryPress, secondaryTimer,
                    ProfileSecondaryHoldRef(player));
                // The bow flag is false because bow draws already returned above.
                bool refuseAttackStart = ShouldRefuseAttackStart(
                    player,
                    animator,
                    state,
                    false);
                if (refuseAttackStart)
                {
                    // The second argument picks the side, false for primary and true for
                    // secondary, matching how the ranks were computed. True as the third argument
                    // asks for both sides to be parked during a refusal.
                    if (attackRank > 0)
                        ParkAttackSide(
                            player,
                            false,
                            true,
                            ref __state);
                    if (secondaryRank > 0)
                        ParkAttackSide(
                            player,
                            true,
                            true,
                            ref __state);
                    if ((attackRank > 0 || secondaryRank > 0) &&
                        ShouldLogDebug(
                            "Movement",
                            "action-refused",
                            0.5f))
                    {
                        WriteDebugEvent(
                            "Movement",
                            SafeName(player) +
                            ": attack start held back this step (One action at a time).");
                    }
                }
                else if (attackRank > 0 && secondaryRank > 0)
                {
                    // When both sides want to start, only one is parked. If
                    // KeepSecondaryAttackSide returns true, the primary side (false) is parked;
                    // otherwise the secondary side is.
                    ParkAttackSide(
                        player,
                        !KeepSecondaryAttackSide(
                            attackRank,
                            secondaryRank),
                        false,
                        ref __state);
                }
                // During a committed action with frozen buffers, one fixed step is added to each
                // live, unparked timer. If the original counts down by one fixed step, the value
                // ends where it began; for example, 0.3 becomes 0.32 with a 0.02 step.
                if (state.Kind != CommittedAction.None &&
                    __state.FreezeStored)
                {
                    if (!__state.Parked &&
                        ActionQueuedAttackTimerRef(player) > 0f)
                        ActionQueuedAttackTimerRef(player) +=
                            Time.fixedDeltaTime;
                    if (!__state.ParkedSecondary &&
                        ProfileQueuedSecondaryRef(player) > 0f)
                        ProfileQueuedSecondaryRef(player) +=
                            Time.fixedDeltaTime;
                }
            }

            /// <summary>
            /// Runs last, after the original has handled input without the parked or dropped
            /// values. FinishAttackInputBuffers runs even when __state is inactive.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            public static void PlayerAttackInputPostfix(
                Player __instance,
                ActionInputState __state)
            {
                if (__instance != null)
                    FinishAttackInputBuffers(__instance);
                if (!__state.Active || __instance == null)
                    return;
                if (__state.DroppedPress || __state.ParkedPress)
                    ActionAttackPressRef(__instance) = true;
                if (__state.DroppedSecondaryPress ||
                    __state.ParkedSecondaryPress)
                    ActionSecondaryPressRef(__instance) = true;
                if (__state.ParkedHold)
                    ActionAttackHoldRef(__instance) = true;
                if (__state.ParkedSecondaryHold)
                    ProfileSecondaryHoldRef(__instance) = true;
                // If _wipeCount changed during the original, a wipe happened. Parked timers and
                // accepts are then not restored, so the wipe holds.
                if (_wipeCount == __state.WipeCount)
                {
                    if (__state.Parked)
                        ActionQueuedAttackTimerRef(__instance) =
                            RestoreParkedInputTimer(
                                __state.Timer,
                                __state.FreezeStored,
                                AttackBufferTime(false),
                                Time.fixedDeltaTime);
                    if (__state.ParkedSecondary)
                        ProfileQueuedSecondaryRef(__instance) =
                            RestoreParkedInputTimer(
                                __state.SecondaryTimer,
                                __state.FreezeStored,
                                AttackBufferTime(true),
                                Time.fixedDeltaTime);
                    // AcceptSecondary is checked first. Only one side gets a full buffer, and the
                    // other side's timer is set to zero.
                    if (__state.AcceptSecondary)
                    {
                        ProfileQueuedSecondaryRef(__instance) =
                            AttackBufferTime(true);
                        ActionQueuedAttackTimerRef(__instance) = 0f;
                    }
                    else if (__state.Accept)
                    {
                        ActionQueuedAttackTimerRef(__instance) =
                            AttackBufferTime(false);
                        ProfileQueuedSecondaryRef(__instance) = 0f;
                    }
                }
                // A stamina flash during the call while an input was pending wipes every action
                // buffer, so the input does not keep retrying.
                if (__state.StoredPress &&
                    _staminaFlashCount != __state.FlashCount &&
                    ActionRulesInForce(__instance))
                {
                    WipeActionBuffers(
                        __instance,
                        "no stamina for the attack");
                }
            }

            /// <summary>
            /// Holds the queued roll back (timer set to zero) while an action is committed or a
            /// jump, power, eat or interact trigger is pending. Otherwise it marks a real attempt,
            /// so the postfix can spot a stamina failure.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            public static void UpdateDodgePrefix(
                Player __instance,
                float dt,
                out DodgeParkState __state)
            {
                __state = default(DodgeParkState);
                PrepareDodgeInputBuffer(__instance, dt);
                if (!ActionRulesInForce(__instance) ||
                    ActionQueuedDodgeTimerRef(__instance) <= 0f)
                {
                    return;
                }
                Player player;
                Animator animator;
                ActionState state;
                if (!TryGetActionRuleState(
                    __instance,
                    out player,
                    out animator,
                    out state))
                {
                    return;
                }
                if (state.Kind != CommittedAction.None ||
                    IsTriggerPending(animator, JumpTriggerHash) ||
                    IsTriggerPending(animator, GpowerTriggerHash) ||
                    IsTriggerPending(animator, EatHash) ||
                    IsTriggerPending(animator, InteractTriggerHash))
                {
                    __state.Parked = true;
                    // If the config entry is null, the default freeze setting is used.
                    __state.FreezeStored =
                        FreezeBuffersDuringActions?.Value ??
                        DefaultFreezeInputBuffers();
                    __state.Timer =
                        ActionQueuedDodgeTimerRef(player);
                    __state.WipeCount = _wipeCount;
                    ActionQueuedDodgeTimerRef(player) = 0f;
                }
                else
                {
                    __state.Tried = true;
                    __state.FlashCount = _staminaFlashCount;
                }
            }

            [HarmonyPriority(Priority.Last)]
            public static void UpdateDodgePostfix(
                Player __instance,
                float dt,
                DodgeParkState __state)
            {
                // The timer is only restored if no wipe happened during the update. It uses the
                // update's own dt instead of the fixed step.
                if (__state.Parked &&
                    _wipeCount == __state.WipeCount)
                {
                    ActionQueuedDodgeTimerRef(__instance) =
                        RestoreParkedInputTimer(
                            __state.Timer,
                            __state.FreezeStored,
                            DodgeBufferTime(),
                            dt);
                }
                else if (__state.Tried &&
                    _staminaFlashCount != __state.FlashCount &&
                    ActionRulesInForce(__instance))
                {
                    WipeActionBuffers(
                        __instance,
                        "no stamina for the roll");
                }
                // With buffers in force and a zero roll buffer time, no roll stays queued past
                // this update.
                if (InputBuffersInForce(__instance) &&
                    DodgeBufferTime() == 0f)
                {
                    ActionQueuedDodgeTimerRef(__instance) = 0f;
                }
            }

            /// <summary>
            /// Skips Dodge only when an action is committed and its roll window is closed. If the
            /// rule state cannot be read, the original runs.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            public static bool DodgePrefix(Player __instance)
            {
                Player player;
                ActionState state;
                Animator ignoredAnimator;
                if (!TryGetActionRuleState(
                    __instance,
                    out player,
                    out ignoredAnimator,
                    out state) ||
                    state.Kind == CommittedAction.None ||
                    IsActionInputOpen(
                        state,
                        ActionClass.Roll))
                {
                    return true;
                }
                if (ShouldLogDebug(
                    "Movement",
                    "action-dropped",
                    0.5f))
                {
                    WriteDebugEvent(
                        "Movement",
                        SafeName(player) +
                        $": roll press dropped during a {state.Kind} (One action at a time).");
                }
                return false;
            }
            /// <summary>
            /// Without action rules, a pending own stagger refuses the attack and raises the depth.
            /// That makes a nested AttackStartPrefix refuse too. A waiting creature stagger refuses
            /// without touching the depth. Otherwise a roll cancel may begin.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            public static bool StartAttackPrefix(
                Humanoid __instance,
                bool secondaryAttack,
                ref bool __result,
                out StartAttackCallState __state)
            {
                __state = default(StartAttackCallState);
                if (!ActionRulesInForce(__instance))
                {
                    if (IsOwnStaggerWaiting(__instance))
                    {
                        __result = false;
                        __state.Refused = true;
                        _refusedStartAttackDepth++;
                        if (ShouldLogDebug(
                            "Movement",
                            "action-refused",
                            0.5f))
                            WriteDebugEvent(
                                "Movement",
                                SafeName(__instance) +
                                ": attack start refused while the stagger starts.");
                        return false;
                    }
                    if (GcoRunning && __instance != null &&
                        !(__instance is Player) &&
                        IsCreatureStaggerWaiting(__instance))
                    {
                        __result = false;
                        return false;
                    }
                    __state.RollCancel =
                        __instance != null &&
                        TryBeginRollCancel(
                            __instance,
                            secondaryAttack);
                    return true;
                }
                Player player = (Player)__instance;
                Animator animator = GetActionAnimator(player);
                if (animator == null)
                    return true;
                EnsureActionRulePlayer(player);
                ActionState state = EvaluateActionState(player, animator);
                if (!ShouldRefuseAttackStart(
                    player,
                    animator,
                    state,
                    IsBowDrawWeapon(player.GetCurrentWeapon())))
                {
                    // Any roll cancel begun here is ended by StartAttackFinalizer, whatever the
                    // outcome.
                    __state.RollCancel =
                        TryBeginRollCancel(
                            player,
                            secondaryAttack);
                    return true;
                }
                __result = false;
                __state.Refused = true;
                // The depth rises only when Refused is set, so the finalizer lowers it exactly
                // once.
                _refusedStartAttackDepth++;
                if (ShouldLogDebug(
                    "Movement",
                    "action-refused",
                    0.5f))
                    WriteDebugEvent(
                        "Movement",
                        SafeName(player) +
                        ": attack start refused (One action at a time).");
                return false;
            }

            /// <summary>
            /// Lowers the refusal depth. It ends a roll cancel, counting it as a success only when
            /// the attack started and nothing threw. The exception is returned unchanged.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            public static Exception StartAttackFinalizer(
                Exception __exception,
                Humanoid __instance,
                bool __result,
                StartAttackCallState __state)
            {
                if (__state.Refused && _refusedStartAttackDepth > 0)
                    _refusedStartAttackDepth--;
                if (__state.RollCancel)
                {
                    EndRollCancel(
                        __instance,
                        __result && __exception == null);
                }
                return __exception;
            }
            /// <summary>
            /// A pending own stagger refuses the jump outright. A forced jump, a bypass, unreadable
            /// rule state or no committed action lets the original run. Otherwise the jump is
            /// always refused, and it is stored first if the jump window is open and the buffer
            /// time is not zero.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            public static bool JumpPrefix(Character __instance, bool force, out JumpRefusalState __state)
            {
                __state = default(JumpRefusalState);
                if (IsOwnStaggerWaiting(__instance))
                {
                    if (ShouldLogDebug("Movement", "action-dropped", 0.5f))
                        WriteDebugEvent("Movement",
                            SafeName(__instance) +
                            ": jump dropped while the stagger starts.");
                    RefuseJump(ref __state);
                    return false;
                }
                if (force || _actionRuleBypass ||
                    !TryGetActionRuleState(
                    __instance,
                    out Player player,
                    out Animator animator,
                    out ActionState state) ||
                    state.Kind == CommittedAction.None)
                {
                    return true;
                }
                bool storeIt = IsActionInputOpen(
                        state,
                        ActionClass.Jump) &&
                    !((JumpBufferSeconds?.Value ??
                        DefaultStoredActionBufferSeconds()) == 0f);
                if (storeIt)
                {
                    _storedJump = true;
                    _inputStoredJumpAt = Time.time;
                }
                if (ShouldLogDebug("Movement", storeIt ? "action-stored" : "action-dropped", 0.5f))
                    WriteDebugEvent("Movement",
                        SafeName(player) + ": jump " + (storeIt ? "stored" : "dropped") +
                        $" during a {state.Kind} (One action at a time).");
                RefuseJump(ref __state);
                return false;
            }
            /// <summary>
            /// Saves the value from EpicLootMultiJumpComboRef so JumpFinalizer can write it back,
            /// leaving that counter as it was before the refused jump. It raises the depth that
            /// ForceJumpPrefix checks.
            /// </summary>
            private static void RefuseJump(ref JumpRefusalState state)
            {
                state.Refused = true;
                if (EpicLootMultiJumpComboRef != null)
                    state.EpicLootCombo = EpicLootMultiJumpComboRef();
                _jumpRefusedDepth++;
            }
            /// <summary>
            /// Does nothing for jumps that were not refused. Refused jumps get the depth lowered
            /// and the saved combo value written back, even if something threw.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            public static Exception JumpFinalizer(Exception __exception, JumpRefusalState __state)
            {
                if (!__state.Refused)
                    return __exception;
                if (_jumpRefusedDepth > 0)
                    _jumpRefusedDepth--;
                if (EpicLootMultiJumpComboRef != null)
                    EpicLootMultiJumpComboRef() = __state.EpicLootCombo;
                return __exception;
            }

            /// <summary>
            /// While a jump refusal is in progress, forced jumps by the local player are skipped,
            /// so the refused jump cannot get through by that route. Other characters always run.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            public static bool ForceJumpPrefix(Character __instance)
            {
                return _jumpRefusedDepth <= 0 ||
                    !ReferenceEquals(__instance, Player.m_localPlayer);
            }
        }
    }
}
