/*
 * Runs the plugin's hooks around a melee attack and scales attack animation speed for its
 * duration. The DoMeleeAttack prefix classifies the attack and applies block-cancel hitbox
 * suppression. It then swaps the static CurrentMeleeRay* fields for the duration of the call,
 * while the transpiler reroutes two reads inside that method to plugin methods. Animation speed is
 * held per attack instance in AttackAnimationSpeedContexts: one list of AttackAnimatorSpeedState
 * per attack. ApplyAttackAnimationSpeedDirect creates or retunes that list,
 * ReapplyAttackAnimationSpeedTweaksIfConfigured re-enforces it on each call, and
 * RestoreAttackAnimationSpeedTweaks removes it and puts the original speeds back. The last helpers
 * write files through a temporary file swapped over the target.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
namespace ZendeTra
{
public sealed partial class ZendeTraPlugin : BaseUnityPlugin
{
    /// <summary>
    /// Harmony prefix: returning true lets the vanilla DoMeleeAttack run, returning false skips it.
    /// Harmony hands __state to this patch's postfix.
    /// </summary>
    private static bool AttackDoMeleeAttackPrefix(Attack __instance, ref AttackEventPatchState __state)
    {
        // Starts as null so that every early return below hands out no state.
        __state = null;
        if (!WeaponModifiersActive)
        {
            return true;
        }

        // A nested alternate environment hit-ray pass for the attack already holding the ray
        // context runs vanilla untouched, without reclassifying or resetting that context.
        if (AlternateEnvironmentHitRayPassDepth > 0 && CurrentMeleeRayAttackInstance == __instance)
        {
            return true;
        }

        // Shared template attacks only get a hit context pushed; no role, category or ray context
        // is set for them.
        if (IsSharedAttackTemplate(__instance))
        {
            if (PushAttackHitContext(__instance))
            {
                __state = new AttackEventPatchState { AttackHitContextPushed = true };
            }

            return true;
        }

        // Without an owning character and weapon there is nothing to classify, so vanilla runs
        // with no state.
        if (!TryGetAttackContext(__instance, out Character character, out ItemDrop.ItemData originalWeapon))
        {
            return true;
        }

        // Prefer anim-driven classification over weapon-prefab-name.
        WeaponCategory derivedCategory = ClassifyWeaponForAttackContext(character, originalWeapon, __instance);
        // The role and the derived category feed ResolveAttackSettingsCategory; its result is the
        // category used for every config lookup below, while derivedCategory is still used for the
        // sledge check.
        AttackRole role = DetermineAttackRole(character, __instance, originalWeapon);
        WeaponCategory settingsCategory = ResolveAttackSettingsCategory(__instance, derivedCategory, role);
        if (UsesPlayerCombatRules(character))
        {
            // A block-cancelled attack whose hitbox should not fire is marked as triggered and
            // rotation-locked, and the vanilla hit is skipped by returning false.
            if (ShouldSuppressHitboxForBlockCancel(__instance))
            {
                MarkLungeHitboxTriggered(__instance);
                ApplyAttackRotationLockAfterTriggerIfConfigured(__instance, originalWeapon, settingsCategory, role);
                return false;
            }

            // Marking the hitbox as triggered before vanilla runs means CanStartBlockCancel
            // refuses BeforeHitbox cancels for this attack from here on, and allows AfterHitbox
            // ones.
            MarkLungeHitboxTriggered(__instance);
        }

        SetAttackState(character, settingsCategory, role, __instance);
        // The state records whether a hit context was pushed, so the postfix knows whether there
        // is one to pop.
        AttackEventPatchState state = new AttackEventPatchState { AttackHitContextPushed = PushAttackHitContext(__instance) };
        __state = state;

        if (UsesPlayerCombatRules(character) && originalWeapon != null)
        {
            // Hit-stop context is only started for player-rules characters holding a weapon.
            BeginMeleeHitStopContext(character, settingsCategory, role, __instance);

            // Alternate sledge direct hits run their own hit ray; when that pass handles
            // the attack, the vanilla melee hit ray is skipped.
            if (derivedCategory == WeaponCategory.Sledge &&
                TryGetAlternateSledgeDirectHitRaySettings(
                    __instance,
                    character,
                    originalWeapon,
                    derivedCategory,
                    role,
                    out _,
                    out _,
                    out _,
                    out _))
            {
                // The alternate pass runs only when its settings could be resolved; the out values
                // are discarded here and resolved again inside the run.
                bool handled = TryRunAlternateSledgeDirectHitRay(__instance, character, originalWeapon, derivedCategory, role);
                if (DebugSledgeAlternate() && TryBeginDebugLog(
                    "sledge-alt:" + $"domelee-direct:{character.GetInstanceID()}:{RuntimeHelpers.GetHashCode(__instance)}",
                    0.05f))
                {
                    Log.LogInfo(
                        "[GCO SledgeAlt] " +
                        $"DoMeleeAttack intercepted for alternate sledge direct role={role}; running={HasAttackFlag(__instance, AttackRuntimeFlags.Running)}, handled={handled}, chain={ResolvePrimaryChainRole(__instance)}.");
                }
                // When handled, vanilla is skipped before the melee ray fields are touched, so
                // MeleeRayContextOwned stays false in the returned state.
                if (handled)
                {
                    return false;
                }
            }
        }

        // The current ray context is saved into the state before being overwritten, and
        // MeleeRayContextOwned marks that this call replaced it.
        state.PreviousMeleeRayAttackInstance = CurrentMeleeRayAttackInstance;
        state.PreviousMeleeRayHitObject = CurrentMeleeRayHitObject;
        state.PreviousMeleeRayAddedCharacterHit = CurrentMeleeRayAddedCharacterHit;
        state.MeleeRayContextOwned = true;
        // A fresh ray context for this attack: no hit object yet and no character hit added.
        CurrentMeleeRayAttackInstance = __instance;
        CurrentMeleeRayHitObject = null;
        CurrentMeleeRayAddedCharacterHit = false;
        return true;
    }

    /// <summary>
    /// Rewrites DoMeleeAttack's IL in place and returns the same list.
    /// </summary>
    public static IEnumerable<CodeInstruction> AttackDoMeleeAttackTranspiler(IEnumerable<CodeInstruction> instructions)
    {
        // Materialising the sequence lets the list be edited in place and passed afterwards to
        // InsertCloseRangeHitRayCall.
        List<CodeInstruction> source = instructions.ToList();
        MethodInfo replacement = AccessTools.Method(typeof(ZendeTraPlugin), nameof(ShouldContinueCurrentMeleeRay));
        MethodInfo replacementHitRayPass = AccessTools.Method(typeof(ZendeTraPlugin), nameof(AddCurrentMeleeRayHitPoint));
        int replacements = 0;
        int replacementHitRayPassReplacements = 0;

        foreach (CodeInstruction instruction in source)
        {
            // An instance ldfld pops the Attack reference and pushes the flag, so the replacement
            // static call takes that reference as its single argument and returns the value the
            // method then branches on.
            if (replacement != null &&
                instruction.opcode == OpCodes.Ldfld &&
                instruction.operand is FieldInfo field &&
                field.Name == "m_hitThroughWalls" &&
                field.DeclaringType?.Name == "Attack")
            {
                instruction.opcode = OpCodes.Call;
                instruction.operand = replacement;
                replacements++;
                // A rewritten instruction is not checked against the AddHitPoint pattern.
                continue;
            }

            // Both call and callvirt forms are matched. The static replacement must take the
            // Attack instance followed by AddHitPoint's own arguments, so the stack stays
            // balanced.
            if (replacementHitRayPass != null &&
                (instruction.opcode == OpCodes.Call || instruction.opcode == OpCodes.Callvirt) &&
                instruction.operand is MethodInfo method &&
                method.DeclaringType == typeof(Attack) &&
                method.Name == "AddHitPoint")
            {
                instruction.opcode = OpCodes.Call;
                instruction.operand = replacementHitRayPass;
                replacementHitRayPassReplacements++;
            }
        }

        // Exactly one match is expected for each pattern; zero or several are reported but the
        // rewritten list is still returned.
        if (replacements != 1)
        {
            ReportTranspilerMismatch(
                $"Expected to replace exactly one Attack.m_hitThroughWalls read in DoMeleeAttack, but replaced {replacements}. Split Hit Through Mobs / Hit Through Walls behavior may be unavailable on this Valheim build.");
        }

        if (replacementHitRayPassReplacements != 1)
        {
            ReportTranspilerMismatch(
                $"Expected to replace exactly one Attack.AddHitPoint call in DoMeleeAttack, but replaced {replacementHitRayPassReplacements}. Alternate environment hit-ray separation may be unavailable on this Valheim build.");
        }

        // This flag is true only when both patterns matched exactly once.
        AlternateEnvironmentHitRayPatchReady = replacements == 1 && replacementHitRayPassReplacements == 1;
        // The close-range call insertion is tracked by its own flag, independent of the two counts
        // above.
        CloseRangeHitRayPatchReady = InsertCloseRangeHitRayCall(source);

        return source;
    }

    /// <summary>
    /// Applies the recovery multiplier on top of the attack multiplier, only for player combatants
    /// and at most once per attack.
    /// </summary>
    private static void ApplyRecoveryAnimationSpeedIfConfigured(
        object attackInstance,
        Character character,
        ItemDrop.ItemData weapon,
        WeaponCategory category,
        AttackRole role)
    {
        if (attackInstance == null || !TryGetPlayerCombatant(character, out Character player))
        {
            return;
        }

        // The flag makes repeat calls no-ops, so the recovery factor never compounds.
        if (HasAttackFlag(attackInstance, AttackRuntimeFlags.RecoveryAnimationSpeedApplied))
        {
            return;
        }

        // A block-cancelled attack keeps the speed set by TryHandleBlockCancelDuringAttack.
        if (HasAttackFlag(attackInstance, AttackRuntimeFlags.BlockCanceled))
        {
            return;
        }

        float recoveryMultiplier = GetResolvedRecoveryAnimationSpeedMultiplier(player, category, role);
        // A neutral recovery multiplier changes nothing, so no flag is set and a later call can
        // still apply a different value.
        if (Mathf.Approximately(recoveryMultiplier, 1f))
        {
            return;
        }

        // Example: attack multiplier 1.2 times recovery 1.5 gives 1.8; 4 times 2 gives 8, which
        // clamps to 5.
        float totalMultiplier = Mathf.Clamp(
            GetResolvedAttackAnimationSpeedMultiplierForContext(attackInstance, character, weapon, category, role) * recoveryMultiplier,
            0.05f,
            5f);

        // The flag is set before applying, so even a call that finds no animator counts as done.
        AddAttackFlag(attackInstance, AttackRuntimeFlags.RecoveryAnimationSpeedApplied);

        ApplyAttackAnimationSpeedDirect(
            attackInstance,
            character,
            totalMultiplier,
            DebugLogging != null && DebugLogging.Value
                ? $"RecoveryAnimationSpeedMultiplier x{recoveryMultiplier.ToString(CultureInfo.InvariantCulture)} applied for {SafeName(character)} {category} {role}; final animation speed x{totalMultiplier.ToString(CultureInfo.InvariantCulture)}."
                : string.Empty);
    }

    /// <summary>
    /// Turns a pending BlockCancelRequested flag into an actual cancel once the configured timing
    /// allows it, speeding up the rest of the animation.
    /// </summary>
    private static void TryHandleBlockCancelDuringAttack(
        Humanoid player,
        object attackInstance,
        ItemDrop.ItemData weapon,
        WeaponCategory category,
        AttackRole role)
    {
        // Gate: consult the per-weapon effective Blocking toggle rather than
        // the context strict-state derived from the attacker's weapon. When a
        // player attacks with weapon A while blocking with weapon B, the
        // effective gate must reflect weapon B's stance (B owns the block
        // context). Otherwise, a disabled effective source would silently
        // accelerate any block-cancel flag that survived from an earlier
        // enabled block.
        if (!IsWeaponFeatureEnabled(category, ModFeature.Blocking))
        {
            return;
        }

        if (player == null || attackInstance == null || weapon == null)
        {
            return;
        }

        // Each attack is cancelled at most once.
        if (HasAttackFlag(attackInstance, AttackRuntimeFlags.BlockCanceled))
        {
            return;
        }

        if (!IsMeleeWeaponCategory(category) || !IsMeleeOrAreaAttackInstance(attackInstance))
        {
            return;
        }

        // Only a pending request can start a cancel.
        if (!HasAttackFlag(attackInstance, AttackRuntimeFlags.BlockCancelRequested))
        {
            return;
        }

        BlockCancelMode mode = GetEffectiveBlockCancelMode(player, attackInstance, category, role);
        bool hitboxAlreadyTriggered = HasAttackFlag(attackInstance, AttackRuntimeFlags.HitboxTriggered);

        // A Disabled mode drops the request so it is not reconsidered on each call.
        if (mode == BlockCancelMode.Disabled)
        {
            RemoveAttackFlag(attackInstance, AttackRuntimeFlags.BlockCancelRequested);
            return;
        }

        // When the timing is not yet allowed, an AfterHitbox request stays pending until the
        // hitbox fires. A BeforeHitbox request whose hitbox has already fired can never succeed,
        // so it is dropped.
        if (!CanStartBlockCancel(mode, attackInstance))
        {
            if (mode == BlockCancelMode.BeforeHitbox && hitboxAlreadyTriggered)
            {
                RemoveAttackFlag(attackInstance, AttackRuntimeFlags.BlockCancelRequested);
            }

            return;
        }

        // With no active blocker item the request is dropped.
        ItemDrop.ItemData currentBlocker = GetActiveBlocker(player);
        if (currentBlocker?.m_shared == null)
        {
            RemoveAttackFlag(attackInstance, AttackRuntimeFlags.BlockCancelRequested);
            return;
        }

        // The final speed is rebuilt from the base factors: attack multiplier, times recovery if
        // it was already applied, times the block-cancel multiplier. Example: 1.2 × 1.5 × 2 = 3.6;
        // 3 × 2 = 6 clamps to 5.
        float attackSpeedMultiplier = GetResolvedAttackAnimationSpeedMultiplierForContext(
            attackInstance,
            player,
            weapon,
            category,
            role);

        if (HasAttackFlag(attackInstance, AttackRuntimeFlags.RecoveryAnimationSpeedApplied))
        {
            attackSpeedMultiplier *= GetResolvedRecoveryAnimationSpeedMultiplier(player, category, role);
        }

        float blockCancelMultiplier = GetEffectiveBlockCancelAnimationSpeedMultiplier(player, attackInstance, category, role);
        attackSpeedMultiplier = Mathf.Clamp(attackSpeedMultiplier * blockCancelMultiplier, 0.05f, 5f);

        // The request flag is swapped for BlockCanceled, which blocks a second cancel and a later
        // recovery application.
        RemoveAttackFlag(attackInstance, AttackRuntimeFlags.BlockCancelRequested);
        AddAttackFlag(attackInstance, AttackRuntimeFlags.BlockCanceled);
        // An SDW cancel before the hitbox keeps ShouldSuppressHitboxForBlockCancel true even after
        // HitboxTriggered is set.
        if (IsSdwCategory(category) && !hitboxAlreadyTriggered)
        {
            AddAttackFlag(attackInstance, AttackRuntimeFlags.SdwCanceledBeforeHitbox);
        }

        SetAttackBlockCancelAnimationSpeed(attackInstance, blockCancelMultiplier);
        ApplyAttackAnimationSpeedDirect(
            attackInstance,
            player,
            attackSpeedMultiplier,
            DebugLogging != null && DebugLogging.Value
                ? $"BlockCancelMode {mode} accelerated {SafeName(player)} {category} {role} attack animation by x{blockCancelMultiplier.ToString(CultureInfo.InvariantCulture)}; final animation speed x{attackSpeedMultiplier.ToString(CultureInfo.InvariantCulture)}."
                : string.Empty);
    }

    /// <summary>
    /// Picks the block-cancel speed by priority: jump, then roll, then running config, each only
    /// when the attack carries that flag and the category has such a config; otherwise the per-role
    /// value. Every result is clamped to 0.05–5.
    /// </summary>
    private static float GetEffectiveBlockCancelAnimationSpeedMultiplier(
        Character player,
        object attackInstance,
        WeaponCategory category,
        AttackRole role)
    {
        category = ResolveAttackSettingsCategory(attackInstance, category, role);

        if (attackInstance != null && HasAttackFlag(attackInstance, AttackRuntimeFlags.Jump) &&
            TryGetJumpAttackConfig(category, out JumpAttackConfig jumpConfig))
        {
            return Mathf.Clamp(jumpConfig.BlockCancelAnimationSpeedMultiplier.Value, 0.05f, 5f);
        }

        if (attackInstance != null && HasAttackFlag(attackInstance, AttackRuntimeFlags.Roll) &&
            TryGetRollAttackConfig(category, out RollAttackConfig rollConfig))
        {
            return Mathf.Clamp(rollConfig.BlockCancelAnimationSpeedMultiplier.Value, 0.05f, 5f);
        }

        if (attackInstance != null && HasAttackFlag(attackInstance, AttackRuntimeFlags.Running) &&
            TryGetRunningAttackConfig(category, out RunningAttackConfig runningConfig))
        {
            return Mathf.Clamp(runningConfig.BlockCancelAnimationSpeedMultiplier.Value, 0.05f, 5f);
        }

        return Mathf.Clamp(GetConfig(category).GetBlockCancelAnimationSpeedMultiplier(role), 0.05f, 5f);
    }

    /// <summary>
    /// Same priority as the multiplier lookup: jump, roll, running, then the per-role mode. The
    /// mode values are returned unclamped.
    /// </summary>
    private static BlockCancelMode GetEffectiveBlockCancelMode(
        Character player,
        object attackInstance,
        WeaponCategory category,
        AttackRole role)
    {
        category = ResolveAttackSettingsCategory(attackInstance, category, role);

        if (attackInstance != null && HasAttackFlag(attackInstance, AttackRuntimeFlags.Jump) &&
            TryGetJumpAttackConfig(category, out JumpAttackConfig jumpConfig))
        {
            return jumpConfig.BlockCancelMode.Value;
        }

        if (attackInstance != null && HasAttackFlag(attackInstance, AttackRuntimeFlags.Roll) &&
            TryGetRollAttackConfig(category, out RollAttackConfig rollConfig))
        {
            return rollConfig.BlockCancelMode.Value;
        }

        if (attackInstance != null && HasAttackFlag(attackInstance, AttackRuntimeFlags.Running) &&
            TryGetRunningAttackConfig(category, out RunningAttackConfig runningConfig))
        {
            return runningConfig.BlockCancelMode.Value;
        }

        return GetConfig(category).GetBlockCancelMode(role);
    }

    /// <summary>
    /// BeforeHitbox needs the hitbox untriggered and AfterHitbox needs it triggered. FullAnimation
    /// always allows the cancel; any other value, Disabled included, never does.
    /// </summary>
    private static bool CanStartBlockCancel(BlockCancelMode mode, object attackInstance)
    {
        if (attackInstance == null)
        {
            return false;
        }

        bool hitboxTriggered = HasAttackFlag(attackInstance, AttackRuntimeFlags.HitboxTriggered);

        return mode switch
        {
            BlockCancelMode.BeforeHitbox => !hitboxTriggered,
            BlockCancelMode.AfterHitbox => hitboxTriggered,
            BlockCancelMode.FullAnimation => true,
            _ => false
        };
    }

    /// <summary>
    /// True for a cancelled attack whose hitbox has not fired yet, or for an SDW attack cancelled
    /// before its hitbox.
    /// </summary>
    private static bool ShouldSuppressHitboxForBlockCancel(object attackInstance)
    {
        return attackInstance != null &&
               HasAttackFlag(attackInstance, AttackRuntimeFlags.BlockCanceled) &&
               (!HasAttackFlag(attackInstance, AttackRuntimeFlags.HitboxTriggered) ||
                HasAttackFlag(attackInstance, AttackRuntimeFlags.SdwCanceledBeforeHitbox));
    }

    /// <summary>
    /// Central speed setter for one attack: retunes existing states, or builds and stores new ones.
    /// </summary>
    private static void ApplyAttackAnimationSpeedDirect(
        object attackInstance,
        Character character,
        float multiplier,
        string debugMessage,
        bool forceCreate = false)
    {
        // Nothing is applied while AttackSpeedRetreats is set or for interrupted attacks.
        if (attackInstance == null || character == null || AttackSpeedRetreats)
        {
            return;
        }

        if (IsAttackAnimationInterrupted(attackInstance, character))
        {
            return;
        }

        multiplier = Mathf.Clamp(multiplier, 0.05f, 5f);

        // An existing context is always retuned, including back to 1, so a neutral multiplier
        // resets an earlier speed-up instead of being ignored.
        if (AttackAnimationSpeedContexts.TryGetValue(attackInstance, out List<AttackAnimatorSpeedState> states))
        {
            foreach (AttackAnimatorSpeedState state in states)
            {
                try
                {
                    // Each state is set in its own try so that one failing animator does not stop
                    // the rest.
                    state.SetMultiplier(multiplier);
                }
                catch
                {
                }
            }

            if (ShouldLogDebug("AttackAnimation", "speed-applied", 0.5f) && states.Count > 0)
            {
                Log.LogInfo(debugMessage);
            }

            return;
        }

        // Without an existing context, a neutral multiplier creates nothing unless forceCreate
        // asks for tracking anyway.
        if (!forceCreate && Mathf.Approximately(multiplier, 1f))
        {
            return;
        }

        List<AttackAnimatorSpeedState> newStates = BuildAttackAnimationSpeedStates(character, multiplier);
        // Only a non-empty list is stored, so an empty list never sits in the dictionary.
        if (newStates.Count > 0)
        {
            AttackAnimationSpeedContexts[attackInstance] = newStates;

            if (ShouldLogDebug("AttackAnimation", "speed-applied", 0.5f))
            {
                Log.LogInfo(debugMessage);
            }
        }
        else if (ShouldLogDebug("AttackAnimation", "speed-applied", 0.5f))
        {
            Log.LogInfo("Animation speed multiplier was configured, but no Animator/ZSyncAnimation speed target was found.");
        }
    }

    // A captured animator speed of 0 (for example during a CharacterAnimEvent pause) is treated
    // as "not captured yet": use the pause speed if one is pending, otherwise the ZSyncAnimation
    // speed, otherwise 1.
    private static float NormalizeAnimationOriginalSpeed(Character character, float originalSpeed)
    {
        // Speeds at or below 0.001 count as zero and are treated as uncaptured.
        if (originalSpeed > 0.001f)
        {
            return originalSpeed;
        }

        try
        {
            // Any failure while reading these fields falls through to speed 1.
            CharacterAnimEvent animEvent = SdwAnimEventRef(character);
            if (animEvent != null && SdwPauseTimerRef(animEvent) > 0f && SdwPauseSpeedRef(animEvent) > 0.001f)
            {
                return SdwPauseSpeedRef(animEvent);
            }

            ZSyncAnimation zanim = CharacterZAnimRef(character);
            if (zanim != null && ZSyncAnimationAnimSpeedField.GetValue(zanim) is float animSpeed && animSpeed > 0.001f)
            {
                return animSpeed;
            }
        }
        catch
        {
        }

        return 1f;
    }

    /// <summary>
    /// Applies the configured attack multiplier. SDW categories are always tracked, even at 1,
    /// through forceCreate.
    /// </summary>
    private static void ApplyAttackAnimationSpeedIfConfigured(
        object attackInstance,
        Character character,
        ItemDrop.ItemData weapon,
        WeaponCategory category,
        AttackRole role)
    {
        if (attackInstance == null || character == null)
        {
            return;
        }

        float multiplier = GetResolvedAttackAnimationSpeedMultiplierForContext(attackInstance, character, weapon, category, role);
        // Non-SDW attacks with a neutral multiplier and no existing context are skipped. If a
        // context exists, the call goes through so the speed returns to 1.
        if (!IsSdwCategory(category) &&
            Mathf.Approximately(multiplier, 1f) &&
            !AttackAnimationSpeedContexts.ContainsKey(attackInstance))
        {
            return;
        }

        ApplyAttackAnimationSpeedDirect(
            attackInstance,
            character,
            multiplier,
            DebugLogging != null && DebugLogging.Value
                ? $"AttackAnimationSpeedMultiplier x{multiplier.ToString(CultureInfo.InvariantCulture)} applied for {SafeName(character)} {category} {role}."
                : string.Empty,
            forceCreate: IsSdwCategory(category));
    }

    /// <summary>
    /// Re-enforces an attack's stored speed states; it does nothing until
    /// ApplyAttackAnimationSpeedDirect has created a context.
    /// </summary>
    private static void ReapplyAttackAnimationSpeedTweaksIfConfigured(object attackInstance)
    {
        if (attackInstance == null || AttackSpeedRetreats)
        {
            return;
        }

        if (!AttackAnimationSpeedContexts.TryGetValue(attackInstance, out List<AttackAnimatorSpeedState> states))
        {
            return;
        }

        // An attack whose owner cannot be resolved, or that is interrupted, is left as is.
        if (!TryGetAttackOwner(attackInstance, out Character character) ||
            IsAttackAnimationInterrupted(attackInstance, character))
        {
            return;
        }

        RefreshSdwAnimationBaseline(attackInstance, states);
        if (ForeignSpeedManagers.Count > 0 && states.Count > 0)
        {
            // Track other mods' speed changes (Talent Tree, Epic Loot, PoE...): read their
            // factor from the native speed, then re-fold it into our baseline.
            AttackAnimatorSpeedState driver = states[0];
            foreach (AttackAnimatorSpeedState candidate in states)
            {
                if (candidate.DrivesAnimEvent)
                {
                    driver = candidate;
                    break;
                }
            }

            bool changed = false;
            // Fold a pending entry unfold into the entry level using the foreign factor of
            // the driver's entry speed.
            bool entryUnfoldApplied = false;
            float entryUnfoldForeignFactor = 0f;
            foreach (AttackAnimatorSpeedState state in states)
            {
                if (!state.EntryUnfoldPending)
                {
                    continue;
                }

                // 0 marks the entry factor as not computed yet, so it is read once and shared by
                // every pending state.
                if (entryUnfoldForeignFactor == 0f)
                {
                    entryUnfoldForeignFactor = ForeignSpeedFactor(character, driver.EntrySpeed);
                }

                // The call sits left of ||, so it runs for every pending state even after one has
                // already reported a change.
                entryUnfoldApplied = state.UnfoldMarkedEntry(entryUnfoldForeignFactor) || entryUnfoldApplied;
            }

            // The running foreign factor is only read when the driver has a positive native speed.
            if (driver.NativeSpeed > 0.001f)
            {
                float foreignFactor = ForeignSpeedFactor(character, driver.NativeSpeed);
                foreach (AttackAnimatorSpeedState state in states)
                {
                    // UpdateForeignFactor is evaluated for every state, not short-circuited once
                    // changed is true.
                    changed = state.UpdateForeignFactor(foreignFactor) || changed;
                }

                if ((changed || entryUnfoldApplied) && ShouldLogDebug("AttackAnimation", "foreign-speed", 0.5f))
                {
                    WriteDebugEvent(
                        "AttackAnimation",
                        "Other mods' attack speed (Talent Tree, Epic Loot and other AnimationSpeedManager users) x" +
                        foreignFactor.ToString("0.###", CultureInfo.InvariantCulture) + " folded into " +
                        SafeName(character) + "'s attack.");
                }
            }
        }

        // Enforce the attack's speed target every tick: other paths can overwrite it.
        foreach (AttackAnimatorSpeedState speedState in states)
        {
            try
            {
                // Each state is enforced separately, and a failure is swallowed so the rest still
                // apply.
                speedState.EnsureApplied();
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Builds speed states for a character: SDW weapons on players get dedicated states, others get
    /// one per child Animator plus the ZSyncAnimation's animator.
    /// </summary>
    private static List<AttackAnimatorSpeedState> BuildAttackAnimationSpeedStates(Character character, float multiplier)
    {
        List<AttackAnimatorSpeedState> states = new List<AttackAnimatorSpeedState>();
        bool sdw = character is Player && TryClassifySdwItem(GetCurrentWeapon(character), out _);
        // Foreign speed factor that the per-tick apply folds in.
        float foreignFactor = 1f;
        // The foreign factor is read from the anim-event animator's entry speed; with no foreign
        // managers, or no such animator, it stays at 1.
        if (ForeignSpeedManagers.Count > 0)
        {
            CharacterAnimEvent animEvent = SdwAnimEventRef(character);
            Animator eventAnimator = animEvent != null ? CharacterAnimEventAnimatorRef(animEvent) : null;
            float entrySpeed = eventAnimator == null
                ? 1f
                : sdw ? GetSdwEntrySpeed(eventAnimator, animEvent) : NormalizeAnimationOriginalSpeed(character, eventAnimator.speed);
            foreignFactor = ForeignSpeedFactor(character, entrySpeed);
        }

        // The SDW path returns early: only the SDW animator and the ZSyncAnimation animator are
        // tracked, with no child scan.
        if (sdw)
        {
            Animator animator = SdwAnimatorRef(character);
            if (animator != null)
            {
                states.Add(BuildSdwAttackAnimationSpeedState(character, animator, multiplier, foreignFactor));
            }

            ZSyncAnimation zanim = CharacterZAnimRef(character);
            if (zanim != null)
            {
                AddZSyncAnimatorSpeedTarget(character, zanim, multiplier, states, foreignFactor, sdw: true);
            }

            return states;
        }

        // A static buffer is created once and reused for the scan, and cleared in finally so it
        // holds no animators between calls.
        List<Animator> buffer = AnimatorScanBuffer ??= new List<Animator>(4);
        try
        {
            // includeInactive true also collects animators on disabled children.
            character.GetComponentsInChildren(true, buffer);
            foreach (Animator animator in buffer)
            {
                if (animator == null)
                {
                    continue;
                }

                states.Add(new AttackAnimatorSpeedState(
                    animator,
                    NormalizeAnimationOriginalSpeed(character, animator.speed),
                    multiplier,
                    GetMatchingCharacterAnimEvent(character, animator),
                    false,
                    foreignFactor));
            }
        }
        catch
        {
        }
        finally
        {
            buffer.Clear();
        }

        // The ZSyncAnimation animator is added last; AddZSyncAnimatorSpeedTarget skips it when the
        // child scan already added it.
        ZSyncAnimation characterZAnim = CharacterZAnimRef(character);
        if (characterZAnim != null)
        {
            AddZSyncAnimatorSpeedTarget(character, characterZAnim, multiplier, states, foreignFactor);
        }

        return states;
    }

    /// <summary>
    /// List-based variant: it sets the speed at once through ZSyncAnimation.SetSpeed and records
    /// only the original speed, with no per-attack state.
    /// </summary>
    private static void AddZSyncAnimatorSpeedTarget(ZSyncAnimation target, float multiplier, List<AnimatorSpeedValue> originals)
    {
        if (target == null)
        {
            return;
        }

        Animator animator = ZSyncAnimationAnimatorRef(target);
        if (animator == null)
        {
            return;
        }

        // An animator already recorded is skipped, so its original speed is captured once and
        // never multiplied twice.
        foreach (AnimatorSpeedValue existing in originals)
        {
            if (existing.IsFor(animator))
            {
                return;
            }
        }

        Character owner = target.GetComponent<Character>();
        // Without a Character owner, the raw animator speed is taken as the original, even when it
        // is 0.
        float originalSpeed = owner != null ? NormalizeAnimationOriginalSpeed(owner, animator.speed) : animator.speed;
        target.SetSpeed(originalSpeed * multiplier);
        originals.Add(new AnimatorSpeedValue(animator, originalSpeed));
    }

    private static void AddZSyncAnimatorSpeedTarget(
        Character character,
        ZSyncAnimation target,
        float multiplier,
        List<AttackAnimatorSpeedState> states,
        float foreignFactor,
        bool sdw = false)
    {
        // Adds a state for the ZSyncAnimation's animator unless the list already has one for it.
        if (character == null || target == null)
        {
            return;
        }

        Animator animator = ZSyncAnimationAnimatorRef(target);
        if (animator == null)
        {
            return;
        }

        foreach (AttackAnimatorSpeedState existing in states)
        {
            if (existing.IsFor(animator))
            {
                return;
            }
        }

        // SDW targets use the SDW builder, so both SDW states share the same baseline logic.
        if (sdw)
        {
            states.Add(BuildSdwAttackAnimationSpeedState(character, animator, multiplier, foreignFactor));
            return;
        }

        states.Add(new AttackAnimatorSpeedState(
            animator,
            NormalizeAnimationOriginalSpeed(character, animator.speed),
            multiplier,
            GetMatchingCharacterAnimEvent(character, animator),
            false,
            foreignFactor));
    }

    /// <summary>
    /// Returns the character's anim event only when it drives this exact animator, and null
    /// otherwise.
    /// </summary>
    private static CharacterAnimEvent GetMatchingCharacterAnimEvent(Character character, Animator animator)
    {
        CharacterAnimEvent animEvent = SdwAnimEventRef(character);
        return animEvent != null && CharacterAnimEventAnimatorRef(animEvent) == animator ? animEvent : null;
    }

    private static bool IsAttackAnimationInterrupted(object attack, Character character)
    {
        // Because && binds tighter than ||, dodging counts as an interruption only when no
        // roll-cancel attack is starting.
        return HasAttackFlag(attack, AttackRuntimeFlags.AnimationInterrupted) ||
               attack == _staggerStoppedAttack ||
               character.IsStaggering() ||
               IsCharacterDead(character) ||
               character.InDodge() && !IsRollCancelAttackStarting(attack);
    }

    /// <summary>
    /// The interrupted flag is set first, so later apply and reapply calls for this attack bail out
    /// before anything else runs.
    /// </summary>
    private static void RetireInterruptedAttackAnimation(object attack, Character character, bool startingStagger = false)
    {
        AddAttackFlag(attack, AttackRuntimeFlags.AnimationInterrupted);
        RestoreAttackAnimationSpeedTweaks(attack);
        if (ShouldLogDebug("AttackAnimation", "interrupted", 0.5f))
        {
            WriteDebugEvent("AttackAnimation", $"Restored interrupted attack animation for {SafeName(character)}; startingStagger={startingStagger}.");
        }

        // Only a starting stagger also resets a pending anim-event pause speed to 1.
        if (!startingStagger)
        {
            return;
        }

        CharacterAnimEvent animEvent = SdwAnimEventRef(character);
        if (animEvent != null && SdwPauseTimerRef(animEvent) > 0f)
        {
            SdwPauseSpeedRef(animEvent) = 1f;
        }
    }

    private static void RestoreAllAttackAnimationSpeedTweaks()
    {
        // The keys are copied because each restore removes its own entry from the dictionary.
        foreach (object attackInstance in AttackAnimationSpeedContexts.Keys.ToList())
        {
            RestoreAttackAnimationSpeedTweaks(attackInstance);
        }

        // Clear also drops any entry added while the restores were running.
        AttackAnimationSpeedContexts.Clear();
    }

    private static void RestoreAttackAnimationSpeedTweaks(object attackInstance)
    {
        if (attackInstance == null)
        {
            return;
        }

        if (!AttackAnimationSpeedContexts.TryGetValue(attackInstance, out List<AttackAnimatorSpeedState> states))
        {
            return;
        }

        // The entry is removed before restoring, so a failing restore cannot leave it tracked.
        AttackAnimationSpeedContexts.Remove(attackInstance);

        foreach (AttackAnimatorSpeedState state in states)
        {
            try
            {
                state.Restore();
            }
            catch
            {
            }
        }
    }

    // Crash-safe replacement write: the whole payload is written to <path>.gco-save.tmp and
    // flushed to disk, then swapped over the target with File.Replace (the previous file is
    // kept at <path>.gco-save.bak), or moved into place when there is no previous file.
    // Byte-array overload of the same write.
    private static void WriteBytesFileReplacing(string path, byte[] contents)
    {
        ReplaceFileWithTemporary(
            path,
            WriteTemporaryFile(path, stream => stream.Write(contents, 0, contents.Length)));
    }

    /// <summary>
    /// The text is encoded as UTF-8 without a byte-order mark, then written the same way as the
    /// byte overload.
    /// </summary>
    private static void WriteTextFileReplacing(string path, string text)
    {
        byte[] contents = new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: false).GetBytes(text);
        ReplaceFileWithTemporary(
            path,
            WriteTemporaryFile(path, stream => stream.Write(contents, 0, contents.Length)));
    }

    /// <summary>
    /// Writes the payload to a fixed temporary name beside the target and returns that path.
    /// FileMode.Create overwrites any leftover temporary file.
    /// </summary>
    private static string WriteTemporaryFile(string path, System.Action<System.IO.Stream> write)
    {
        string temporary = path + ".gco-save.tmp";
        try
        {
            using System.IO.FileStream stream = new System.IO.FileStream(
                temporary,
                System.IO.FileMode.Create,
                System.IO.FileAccess.Write,
                System.IO.FileShare.None);
            write(stream);
            // flushToDisk true pushes the data past OS buffers before the swap, so the swap never
            // exposes a partial file.
            stream.Flush(flushToDisk: true);
        }
        catch
        {
            // A failed write removes the partial temporary file and rethrows to the caller.
            TryDeleteFile(temporary);
            throw;
        }

        return temporary;
    }

    private static void ReplaceFileWithTemporary(string path, string temporary)
    {
        // Best-effort move used only during failure recovery; a failed move reports false instead
        // of throwing.
        bool TryMove(string from, string to)
        {
            try
            {
                System.IO.File.Move(from, to);
                return true;
            }
            catch
            {
                return false;
            }
        }

        string backup = path + ".gco-save.bak";
        // Existence is checked once; it decides between Replace, which keeps a backup, and a plain
        // Move.
        bool hadOriginal = System.IO.File.Exists(path);
        try
        {
            if (hadOriginal)
            {
                System.IO.File.Replace(temporary, path, backup, ignoreMetadataErrors: true);
            }
            else
            {
                System.IO.File.Move(temporary, path);
            }
        }
        catch
        {
            // When the target vanished during a failed Replace, the new content is moved in first,
            // and the backup is restored only if that move fails.
            if (hadOriginal && !System.IO.File.Exists(path))
            {
                // The failed swap left no file at the target: move the new content into
                // place, or fall back to restoring the backup.
                if (TryMove(temporary, path))
                {
                    TryDeleteFile(backup);
                    return;
                }

                TryMove(backup, path);
            }

            // The temporary file is deleted only when the target exists again, so new content is
            // not lost when nothing could be put in place.
            if (System.IO.File.Exists(path))
            {
                TryDeleteFile(temporary);
            }

            // The original exception is always rethrown, except in the branch that placed the new
            // content.
            throw;
        }

        // On success the backup is deleted, so it only exists during the swap.
        TryDeleteFile(backup);
    }

    /// <summary>
    /// Best-effort delete: any failure is swallowed.
    /// </summary>
    private static void TryDeleteFile(string file)
    {
        try
        {
            System.IO.File.Delete(file);
        }
        catch
        {
        }
    }
}
}
