/*
 * Works out how strongly parries, blocks and stagger hits land for players and enemies, and
 * stretches or shrinks the stagger animation to a configured PvP duration. Item-level resolvers
 * pick a shield, staff, grappling-hook or weapon-category value, checked in a fixed order, and
 * scale it by clamped global values. Harmony hooks on SEMan and Character pass those values into
 * the native parry bonus, stagger build-up and pushback. The stagger prefix fills a
 * HyperArmorStaggerHitScopeState, the postfix marks whether the native method ran, and the
 * finalizer uses that state to restore the meter, pause decay and close the duration and
 * hyper-armor scopes. ApplyPvpStaggerDuration starts one coroutine per character that holds the
 * animator speed for the whole stagger.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace ZendeTra;

public sealed partial class ZendeTraPlugin : BaseUnityPlugin
{
    /// <summary>
    /// Returns 1 when blocking or PvP is off for the item, when the item is ignored, or when it has
    /// no shared data. Otherwise the per-type value (0..100) is multiplied by the global PvP value
    /// (0..100), so the product can reach 10000. GetConfiguredParryBonusMultiplier clamps the final
    /// result. Example: shield 2 and global 3 give 6.
    /// </summary>
    private static float GetConfiguredPvpParryBonusMultiplier(ItemDrop.ItemData blocker)
    {
        if (!IsItemFeatureEnabled(blocker, ModFeature.Blocking) ||
            !IsItemFeatureEnabled(blocker, ModFeature.Pvp) ||
            IsWeaponIgnored(blocker) ||
            blocker?.m_shared == null)
        {
            return 1f;
        }

        float result;
        // The shield type is checked first, so a shield never uses staff or weapon settings.
        if (blocker.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield)
        {
            result = Mathf.Clamp(GetShieldTypeBlockConfig(blocker).PvpParryBonusMultiplier.Value, 0f, 100f);
        }
        else if (TryGetStaffBlockConfig(blocker, out StaffBlockConfig staffConfig))
        {
            result = Mathf.Clamp(staffConfig.PvpParryBonusMultiplier.Value, 0f, 100f);
        }
        else
        {
            // An item that is neither a shield nor a staff uses its weapon-category extras; a
            // category with no extras contributes 1.
            result = TryGetWeaponBlockExtras(ClassifyWeaponForEquipmentContext(blocker), out WeaponBlockExtraConfig weaponExtras)
                ? Mathf.Clamp(weaponExtras.PvpParryBonusMultiplier.Value, 0f, 100f)
                : 1f;
        }

        return result * (GlobalPvpParryBonusMultiplier != null ? Mathf.Clamp(GlobalPvpParryBonusMultiplier.Value, 0f, 100f) : 1f);
    }

    /// <summary>
    /// The item value is left unclamped here, then multiplied by the clamped global value and, when
    /// pvp is true, by the PvP multiplier. Only the final 0..100 clamp bounds it. Example: staff 4,
    /// global 2, PvP 1.5 gives 12; shield 50 with global 5 gives 250, which is clamped to 100.
    /// </summary>
    private static float GetConfiguredParryBonusMultiplier(ItemDrop.ItemData blocker, bool pvp)
    {
        if (!IsItemFeatureEnabled(blocker, ModFeature.Blocking) ||
            IsWeaponIgnored(blocker) ||
            blocker?.m_shared == null)
        {
            return 1f;
        }

        float result;
        // The grappling hook is tested before the shield type; a missing hook entry counts as 1.
        if (IsGrapplingHook(blocker))
        {
            result = GrapplingHookParryBonusMultiplier != null ? GrapplingHookParryBonusMultiplier.Value : 1f;
        }
        else if (blocker.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield)
        {
            result = GetShieldTypeBlockConfig(blocker).ParryBonusMultiplier.Value;
        }
        else if (TryGetStaffBlockConfig(blocker, out StaffBlockConfig staffConfig))
        {
            result = staffConfig.ParryBonusMultiplier.Value;
        }
        else
        {
            result = TryGetWeaponBlockExtras(ClassifyWeaponForEquipmentContext(blocker), out WeaponBlockExtraConfig weaponExtras)
                ? weaponExtras.ParryBonusMultiplier.Value
                : 1f;
        }

        // A negative item value passes through this product and becomes 0 only at the final clamp.
        result *= GlobalParryBonusMultiplier != null ? Mathf.Clamp(GlobalParryBonusMultiplier.Value, 0f, 100f) : 1f;
        if (pvp)
        {
            result *= GetConfiguredPvpParryBonusMultiplier(blocker);
        }

        return Mathf.Clamp(result, 0f, 100f);
    }

    /// <summary>
    /// Each part is clamped to 0..20, so the product can reach 400. Non-shield weapons other than
    /// staffs and hooks get 1 for the item part, but the global value still applies to them.
    /// </summary>
    private static float GetConfiguredParryAdrenalineMultiplier(ItemDrop.ItemData blocker)
    {
        if (!IsItemFeatureEnabled(blocker, ModFeature.Blocking) ||
            IsWeaponIgnored(blocker))
        {
            return 1f;
        }

        // An item with no shared data that passes the feature checks gets only the global value.
        if (blocker?.m_shared == null)
        {
            return GlobalParryAdrenalineMultiplier == null
                ? 1f
                : Mathf.Clamp(GlobalParryAdrenalineMultiplier.Value, 0f, 20f);
        }

        float result;
        if (IsGrapplingHook(blocker))
        {
            result = Mathf.Clamp(
                GrapplingHookParryAdrenalineMultiplier != null ? GrapplingHookParryAdrenalineMultiplier.Value : 1f,
                0f,
                20f);
        }
        else if (blocker.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield)
        {
            result = Mathf.Clamp(GetShieldTypeBlockConfig(blocker).ParryAdrenalineMultiplier.Value, 0f, 20f);
        }
        else if (TryGetStaffBlockConfig(blocker, out StaffBlockConfig staffConfig))
        {
            result = Mathf.Clamp(staffConfig.ParryAdrenalineMultiplier.Value, 0f, 20f);
        }
        else
        {
            result = 1f;
        }

        return result * (GlobalParryAdrenalineMultiplier != null
            ? Mathf.Clamp(GlobalParryAdrenalineMultiplier.Value, 0f, 20f)
            : 1f);
    }

    /// <summary>
    /// A tower shield wins over a buckler; anything that is neither is medium. Example with no
    /// named identity: a timed-block bonus of 1 gives tower, 1.5 gives medium, 2.5 gives buckler.
    /// </summary>
    private static ShieldTypeBlockConfig GetShieldTypeBlockConfig(ItemDrop.ItemData item)
    {
        if (IsTowerShield(item))
        {
            return ShieldTowerBlockConfig;
        }

        return IsBuckler(item)
            ? ShieldBucklerBlockConfig
            : ShieldMediumBlockConfig;
    }

    private static bool IsTowerShield(ItemDrop.ItemData item)
    {
        if (item?.m_shared == null || item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shield)
        {
            return false;
        }

        // A named tower identity overrides the bonus-based rule below.
        if (GetGearIdentity(item).NamedTowerShield)
        {
            return true;
        }

        // Vanilla timed-block classes: shields without this bonus are tower shields.
        return ParryCapabilityPatchState.GetClassificationTimedBlockBonus(item) <= 1f;
    }

    private static bool IsBuckler(ItemDrop.ItemData item)
    {
        if (item?.m_shared == null || item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shield)
        {
            return false;
        }

        // A named buckler identity overrides the bonus test, but IsTowerShield is checked first in
        // GetShieldTypeBlockConfig.
        if (GetGearIdentity(item).NamedBuckler)
        {
            return true;
        }

        // Vanilla timed-block classes: bucklers have a larger class threshold than round shields.
        return ParryCapabilityPatchState.GetClassificationTimedBlockBonus(item) >= 2f;
    }

    /// <summary>
    /// The block config is keyed by the staff's prefab name; cfg stays null when either lookup
    /// fails.
    /// </summary>
    private static bool TryGetStaffBlockConfig(ItemDrop.ItemData item, out StaffBlockConfig cfg)
    {
        cfg = null;
        return TryGetStaffConfig(item, out StaffConfig staff) &&
               StaffBlockConfigs.TryGetValue(staff.PrefabName, out cfg);
    }

    /// <summary>
    /// Scales the native timed-block bonus for player blockers only. The factors are applied in
    /// this order: item multiplier without PvP, then the PvP block context multiplier, then the
    /// active staff-shield multiplier. The result is clamped to 0..100 and left unwritten when it
    /// is about 1.
    /// </summary>
    public static void SEManModifyParryBonusPostfix(SEMan __instance, ref float timedBlockBonus)
    {
        if (!ModActive ||
            __instance == null ||
            !TryGetSEManCharacter(__instance, out Character character) ||
            !TryGetPlayerCombatHumanoid(character, out Humanoid player))
        {
            return;
        }

        ItemDrop.ItemData activeBlocker = GetActiveBlocker(player);
        if (IsWeaponIgnored(activeBlocker))
        {
            return;
        }

        using WeaponProfileConfigScope weaponScope = EnterWeaponProfileConfigScope(activeBlocker);
        // The using declaration is disposed at method exit, so the profile scope covers this early
        // return and every later one.
        if (activeBlocker?.m_shared == null)
        {
            return;
        }

        float multiplier = GetConfiguredParryBonusMultiplier(activeBlocker, pvp: false);
        // The PvP context factor applies only while a PvP block context is open and its blocker is
        // this exact item instance, so a parry with another item does not pick it up.
        if (CurrentPvpBlockArmorContextDepth > 0 &&
            ReferenceEquals(CurrentPvpBlockArmorContextBlocker, activeBlocker))
        {
            multiplier *= Mathf.Clamp(CurrentPvpParryBonusContextMultiplier, 0f, 20f);
        }

        // The staff-shield factor is read inside the staff's own config scope, which closes at the
        // end of this block.
        if (IsWeaponFeatureEnabled(WeaponCategory.Magic, ModFeature.Blocking) &&
            TryGetActiveStaffShieldConfig(player, out StaffConfig activeStaff, out StaffShieldActiveConfig staffShield))
        {
            using WeaponProfileConfigScope staffScope = EnterStaffShieldConfigScope(activeStaff);
            multiplier *= Mathf.Clamp(staffShield.ActiveParryBonusMultiplier.Value, 0f, 20f);
        }
        multiplier = Mathf.Clamp(multiplier, 0f, 100f);
        if (Mathf.Approximately(multiplier, 1f))
        {
            return;
        }

        timedBlockBonus *= multiplier;
    }

    /// <summary>
    /// Publishes the victim's configured PvP stagger duration, clamped to 0..10, for the span of
    /// one stagger call. Returns null when the hit is not a player-rules PvP hit, is a self-hit, or
    /// has no configured duration. Otherwise it saves any previous entry so nested calls can
    /// restore it.
    /// </summary>
    private static PvpStaggerDurationScopeState BeginPvpStaggerDurationCandidate(
        Character victim,
        Character attacker,
        HitData hit)
    {
        if (victim == null ||
            !UsesPlayerCombatRules(attacker) ||
            !IsPvpLikeTarget(victim) ||
            ReferenceEquals(victim, attacker) ||
            hit == null)
        {
            return null;
        }

        if (!TryGetReceivedPvpStaggerDuration(hit, out float duration))
        {
            return null;
        }

        bool hadPrevious = CurrentPvpStaggerDurationCandidates.TryGetValue(victim, out float previous);
        CurrentPvpStaggerDurationCandidates[victim] = Mathf.Clamp(duration, 0f, 10f);
        return new PvpStaggerDurationScopeState(hadPrevious, previous);
    }

    /// <summary>
    /// Undoes BeginPvpStaggerDurationCandidate: it restores the saved duration, or removes the
    /// entry if there was none. A null state means nothing was published.
    /// </summary>
    private static void EndPvpStaggerDurationCandidate(
        Character victim,
        PvpStaggerDurationScopeState state)
    {
        if (victim == null || state == null)
        {
            return;
        }

        if (state.HadPrevious)
        {
            CurrentPvpStaggerDurationCandidates[victim] = state.PreviousDuration;
        }
        else
        {
            CurrentPvpStaggerDurationCandidates.Remove(victim);
        }
    }

    private static void StopPvpStaggerSpeedCoroutine(Character character, Coroutine coroutine)
    {
        // The coroutine is stopped only when both it and the plugin instance exist.
        if (coroutine != null && Instance != null)
        {
            Instance.StopCoroutine(coroutine);
        }
    }

    /// <summary>
    /// Clamps speed to 0.05..20 and prefers ZSyncAnimation.SetSpeed, falling back to the raw
    /// Animator. A positive speed below CloseRangeMinimumRadius is left untouched on either path.
    /// Exceptions are swallowed, so a failing first path falls through to the Animator.
    /// </summary>
    private static void ForceSetCharacterAnimationSpeed(Character character, float speed)
    {
        if (character == null)
        {
            return;
        }

        speed = Mathf.Clamp(speed, 0.05f, 20f);
        try
        {
            ZSyncAnimation zanim = CharacterZAnimRef(character);
            if (zanim != null)
            {
                Animator pauseCheck = ZSyncAnimationAnimatorRef(zanim);
                if (pauseCheck != null && pauseCheck.speed > 0f
                    && pauseCheck.speed < CloseRangeMinimumRadius)
                {
                    return;
                }
                zanim.SetSpeed(speed);
                return;
            }
        }
        catch
        {
        }

        // Reached only when there is no ZSyncAnimation or the first attempt threw.
        try
        {
            Animator anim = character.GetComponentInChildren<Animator>(true);
            if (anim != null && !(anim.speed > 0f && anim.speed < CloseRangeMinimumRadius))
            {
                anim.speed = speed;
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Resets the speed to 1 only if the animator still runs at ownedSpeed, so a speed set
    /// afterwards by other code is kept. A positive near-zero speed is also left alone.
    /// </summary>
    private static void ReleasePvpStaggerAnimationSpeedIfOwned(Character character, float ownedSpeed)
    {
        if (character == null)
        {
            return;
        }

        try
        {
            ZSyncAnimation zanim = CharacterZAnimRef(character);
            Animator anim = zanim != null
                ? ZSyncAnimationAnimatorRef(zanim)
                : character.GetComponentInChildren<Animator>(true);
            if (anim == null)
            {
                return;
            }

            if (anim.speed > 0f && anim.speed < CloseRangeMinimumRadius)
            {
                return;
            }

            if (!Mathf.Approximately(anim.speed, ownedSpeed))
            {
                return;
            }

            if (zanim != null)
            {
                zanim.SetSpeed(1f);
            }
            else
            {
                anim.speed = 1f;
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Looks for a state tagged "stagger" on layer 0: first the current state, then the next one
    /// during a transition. Lengths at or below CloseRangeMinimumRadius count as unreadable.
    /// </summary>
    private static bool TryGetNativeStaggerStateLength(Character character, out float length)
    {
        length = 0f;
        if (character == null)
        {
            return false;
        }

        try
        {
            ZSyncAnimation zanim = CharacterZAnimRef(character);
            Animator anim = zanim != null
                ? ZSyncAnimationAnimatorRef(zanim)
                : character.GetComponentInChildren<Animator>(true);
            if (anim == null)
            {
                return false;
            }

            AnimatorStateInfo current = anim.GetCurrentAnimatorStateInfo(0);
            if (current.IsTag("stagger") && current.length > CloseRangeMinimumRadius)
            {
                length = current.length;
                return true;
            }

            if (anim.IsInTransition(0))
            {
                AnimatorStateInfo next = anim.GetNextAnimatorStateInfo(0);
                if (next.IsTag("stagger") && next.length > CloseRangeMinimumRadius)
                {
                    length = next.length;
                    return true;
                }
            }
        }
        catch
        {
        }

        return false;
    }

    /// <summary>
    /// Does nothing unless a PvP stagger coroutine has already stored a speed for this character.
    /// </summary>
    private static void ReapplyActivePvpStaggerAnimationSpeed(Character character)
    {
        if (character != null && ActivePvpStaggerAnimationSpeeds.TryGetValue(character, out float speed))
        {
            ForceSetCharacterAnimationSpeed(character, speed);
        }
    }

    /// <summary>
    /// Clears the stagger meter according to separate player/PvP-target and enemy settings, and
    /// does so even when no duration follows.
    /// </summary>
    private static void ApplyPvpStaggerDuration(Character character, float duration)
    {
        if (character == null)
        {
            return;
        }

        if (ClearStaggerMeterWhenStaggered != null &&
            ClearStaggerMeterWhenStaggered.Value &&
            IsPvpLikeTarget(character))
        {
            CharacterStaggerDamageRef(character) = 0f;
        }

        if (ClearEnemyStaggerMeterWhenStaggered != null &&
            ClearEnemyStaggerMeterWhenStaggered.Value &&
            !IsPvpLikeTarget(character))
        {
            CharacterStaggerDamageRef(character) = 0f;
        }

        // The negated test also rejects NaN, not just zero or negative durations.
        if (!(duration > 0f))
        {
            return;
        }

        duration = Mathf.Clamp(duration, 0.05f, 10f);

        if (DebugPvpTestDummyOutput != null &&
            DebugPvpTestDummyOutput.Value &&
            IsPvpTestDummy(character))
        {
            Log.LogInfo(
                "GCO PvP dummy staggered: configured PvP stagger duration " +
                duration.ToString("0.###", CultureInfo.InvariantCulture) +
                "s.");
        }

        // Only one speed coroutine runs per character; a new stagger replaces the running one.
        if (PvpStaggerSpeedCoroutines.TryGetValue(character, out Coroutine previousCoroutine) &&
            previousCoroutine != null)
        {
            Instance.StopCoroutine(previousCoroutine);
        }

        // The old speed is dropped so ReapplyActivePvpStaggerAnimationSpeed does not reuse it
        // before the new coroutine has measured.
        ActivePvpStaggerAnimationSpeeds.Remove(character);
        PvpStaggerSpeedCoroutines[character] =
            Instance.StartCoroutine(PvpStaggerSpeedRoutine(character, duration));
    }

    /// <summary>
    /// Polls for the native stagger clip length for up to 0.5 s, derives speed = nativeLength /
    /// duration, holds that speed while the character staggers, then cleans up. Example: a native
    /// 1.2 s clip with a 0.6 s target gives speed 2. A 0.3 s clip with a 10 s target gives 0.03,
    /// which is clamped to 0.05.
    /// </summary>
    private static IEnumerator PvpStaggerSpeedRoutine(Character character, float duration)
    {
        if (character == null)
        {
            yield break;
        }

        const float measurementTimeoutSeconds = 0.5f;

        // Remeasure per stagger rather than reusing a constant, so game updates
        // and future clip changes retain a clip-relative target duration.
        float nativeLength = 0f;
        float waitUntil = Time.time + measurementTimeoutSeconds;
        // Unity's overloaded null check ends the wait if the character is destroyed.
        while (character != null &&
               Time.time < waitUntil &&
               !TryGetNativeStaggerStateLength(character, out nativeLength))
        {
            yield return null;
        }

        if (character == null)
        {
            yield break;
        }

        // When no length was read before the timeout, GcoEnabledParryBaseBonus is used as the clip
        // length.
        if (nativeLength <= CloseRangeMinimumRadius)
        {
            nativeLength = GcoEnabledParryBaseBonus;
            if (Debug(DebugPlayerSystems) && TryBeginDebugLog("pvp-stagger-length-fallback:" + character.GetInstanceID(), 1f))
            {
                Log.LogInfo("Could not read native stagger-state length for " + SafeName(character) + "; using 1.5s fallback.");
            }
        }

        float speed = Mathf.Clamp(nativeLength / duration, 0.05f, 20f);
        if (DebugPvpTestDummyOutput != null &&
            DebugPvpTestDummyOutput.Value &&
            IsPvpTestDummy(character))
        {
            Log.LogInfo(
                "GCO PvP dummy stagger timing: native state " +
                nativeLength.ToString("0.###", CultureInfo.InvariantCulture) +
                "s, target " +
                duration.ToString("0.###", CultureInfo.InvariantCulture) +
                "s, animator speed " +
                speed.ToString("0.###", CultureInfo.InvariantCulture) +
                "x.");
        }

        ActivePvpStaggerAnimationSpeeds[character] = speed;
        ForceSetCharacterAnimationSpeed(character, speed);

        // The speed is forced again each frame, so any change made between frames is overridden
        // until the stagger ends.
        while (character != null && character.IsStaggering())
        {
            ForceSetCharacterAnimationSpeed(character, speed);
            yield return null;
        }

        // The managed reference check lets dictionary cleanup run even for a destroyed Unity
        // object. The speed reset inside needs a live object, so it checks again.
        if (!ReferenceEquals(character, null))
        {
            ActivePvpStaggerAnimationSpeeds.Remove(character);
            PvpStaggerSpeedCoroutines.Remove(character);
            if (character != null)
            {
                ReleasePvpStaggerAnimationSpeedIfOwned(character, speed);
            }
        }
    }

    /// <summary>
    /// Harmony prefix on stagger build-up. Returning false with __result false skips the native
    /// method and reports no stagger. Returning true lets the native method run with the adjusted
    /// damage. The contribution passes through armor, enemy-dealt scaling, poise, dummy threshold,
    /// guard factors, staff shield and hyper armor, in that order.
    /// </summary>
    public static bool CharacterAddStaggerDamagePrefix(
        Character __instance,
        ref float damage,
        HitData hit,
        ref bool __result,
        ref HyperArmorStaggerHitScopeState __state,
        bool __runOriginal = true)
    {
        // Resetting the state means early returns leave the postfix and finalizer with an empty
        // scope.
        __state = default;

        if (!__runOriginal || !ModActive || __instance == null)
        {
            return true;
        }

        BlockAttackPatchState guardedStagger = GetGuardedStagger(__instance, hit);

        // A null hit means this is the blocker's own stagger from a block, not a direct hit. The
        // finalizer uses the same test.
        if ((object)hit == null)
        {
            ReplaceRollGuardStaggerBuildUp(guardedStagger, ref damage);
        }

        if (guardedStagger != null && (object)hit == null)
        {
            guardedStagger.TimedBlock = IsNativeTimedBlock(guardedStagger.Blocker, guardedStagger.ActiveBlocker);
        }

        // Only unguarded hits are discarded while the target is already in its stagger animation.
        if (guardedStagger == null && damage > 0f && DiscardsStaggerBuildUp(__instance, hit))
        {
            if (ShouldLogDebug("Stagger", "discard-while-staggered", 0.5f))
            {
                WriteDebugEvent("Stagger", SafeName(__instance) + ": stagger build-up discarded during its stagger animation.");
            }

            __result = false;
            return false;
        }

        SoulsLikeGuardStagger soulsLikeStagger = HandleSoulsLikeGuardStagger(
            hit,
            guardedStagger,
            ref damage,
            ref __state);
        // Exhaust hands control to the native method without any of the scaling below.
        if (soulsLikeStagger == SoulsLikeGuardStagger.Exhaust)
        {
            return true;
        }

        if (soulsLikeStagger is SoulsLikeGuardStagger.Skip or SoulsLikeGuardStagger.StoppedByHyperArmor)
        {
            __result = false;
            return false;
        }

        if (damage <= 0f)
        {
            return true;
        }

        // A guarded stagger carries the hit that was blocked, so the attacker can still be found
        // when hit is null.
        HitData stateHit = hit ?? guardedStagger?.Hit;
        Character attacker = stateHit != null ? GetAttacker(stateHit) : null;

        // The scope is only entered on this path. The finalizer ends it and the duration
        // candidate, keyed by Entered.
        __state = BeginHyperArmorStaggerHit(
            __instance,
            attacker,
            IsQualifyingFlankHit(stateHit));
        __state.DurationState = BeginPvpStaggerDurationCandidate(__instance, attacker, stateHit);
        __state.DecayPausePvp = IsPvpStaggerDecayHit(__instance, attacker);

        // The unscaled value is kept only for the debug logs.
        float originalDamage = damage;

        if (TryGetPlayerCombatHumanoid(__instance, out Humanoid resistanceHumanoid))
        {
            damage *= GetEquippedArmorResistanceFactor(resistanceHumanoid, stagger: true);
        }
        else if (IsPvpTestDummy(__instance))
        {
            damage *= GetPvpTestDummyArmorResistanceFactor(__instance, stagger: true);
        }

        if (attacker != null && !UsesPlayerCombatRules(attacker))
        {
            damage *= Mathf.Clamp(EnemyStaggerDamageDealtMultiplier.Value, 0f, 20f);
        }

        // Poise divides the contribution. Example: 30 with player poise 2 becomes 15, while poise
        // 0.5 would make it 60.
        float poise = IsPvpLikeTarget(__instance)
            ? Mathf.Clamp(PlayerPoiseMultiplier.Value, 0.05f, 20f)
            : Mathf.Clamp(EnemyPoiseMultiplier.Value, 0.05f, 20f);
        if (!Mathf.Approximately(poise, 1f))
        {
            damage /= poise;
        }

        if (IsPvpTestDummy(__instance))
        {
            float thresholdMultiplier = GetPvpTestDummyStaggerThresholdMultiplier(__instance);
            if (!Mathf.Approximately(thresholdMultiplier, 1f))
            {
                // A lower native pre-stagger contribution requires proportionally more hits to reach STAGGER.
                damage /= thresholdMultiplier;
            }
        }

        // On a guard, the parry stagger-taken multiplier applies only to timed blocks, and the
        // break threshold divides what remains.
        if (guardedStagger != null)
        {
            ItemDrop.ItemData weapon = guardedStagger.ActiveBlocker;
            float breakThreshold;
            float pvpStaggerTakenMultiplier;
            bool pvpGuardHit;
            bool timedBlock = guardedStagger.TimedBlock;

            using (EnterWeaponProfileConfigScope(weapon))
            {
                breakThreshold = Mathf.Clamp(
                    GetConfiguredBlockBreakThresholdMultiplier(weapon, attacker, __instance),
                    0.05f,
                    MaxBlockBreakThresholdMultiplier);
                pvpGuardHit = IsPvpGuardHit(weapon, attacker, __instance);
                pvpStaggerTakenMultiplier = timedBlock
                    ? GetConfiguredPvpParryStaggerTakenMultiplier(weapon, attacker, __instance)
                    : 1f;
            }

            // For the blocker's own PvP guard stagger, the contribution is scaled by the blocked
            // hit's stagger multiplier. A non-finite multiplier is ignored and a negative one
            // becomes 0.
            if (hit == null && pvpGuardHit &&
                TryGetReceivedPvpStaggerDuration(guardedStagger.Hit, out _))
            {
                float requestedStagger = guardedStagger.Hit.m_staggerMultiplier;
                if (IsFiniteHitValue(requestedStagger))
                {
                    damage *= Mathf.Max(0f, requestedStagger);
                    if (Debug(DebugBlocking) &&
                        TryBeginDebugLog("block-pvp-stagger:" + guardedStagger.Blocker.GetInstanceID(), 0.5f))
                    {
                        Log.LogInfo(
                            "PvP block stagger x" +
                            requestedStagger.ToString(CultureInfo.InvariantCulture) +
                            " (the hit's delivered stagger multiplier) for " +
                            SafeName(guardedStagger.Blocker) +
                            " using " + SafeItemName(weapon) + ".");
                    }
                }
            }

            if (!Mathf.Approximately(pvpStaggerTakenMultiplier, 1f))
            {
                // A zero or negative parry multiplier cancels the stagger entirely instead of
                // scaling it.
                if (pvpStaggerTakenMultiplier <= 0f)
                {
                    if (Debug(DebugBlocking) &&
                        TryBeginDebugLog("parry-stagger-taken:" + guardedStagger.Blocker.GetInstanceID(), 0.5f))
                    {
                        Log.LogInfo(
                            "PvP stagger taken on parry x0: no stagger for " +
                            SafeName(guardedStagger.Blocker) +
                            " using " + SafeItemName(weapon) + ".");
                    }

                    __result = false;
                    return false;
                }

                damage *= pvpStaggerTakenMultiplier;
            }

            // Example: a contribution of 20 with threshold 2 becomes 10, so twice as many blocks
            // are needed to break the guard.
            if (!Mathf.Approximately(breakThreshold, 1f))
            {
                float beforeBreakThreshold = damage;

                damage /= breakThreshold;
                if (Debug(DebugBlocking) &&
                    TryBeginDebugLog("block-break:" + guardedStagger.Blocker.GetInstanceID(), 0.5f))
                {
                    Log.LogInfo(
                        "Block break threshold x" +
                        breakThreshold.ToString(CultureInfo.InvariantCulture) +
                        ": stagger contribution " +
                        beforeBreakThreshold.ToString(CultureInfo.InvariantCulture) +
                        " -> " +
                        damage.ToString(CultureInfo.InvariantCulture) +
                        " for " + SafeName(guardedStagger.Blocker) +
                        " using " + SafeItemName(weapon) + ".");
                }
            }
        }

        // The staff shield multiplies the contribution, with an extra PvP factor when a
        // player-rules attacker hits a PvP target and magic PvP is enabled.
        if (damage > 0f &&
            TryGetActiveStaffShieldConfig(__instance, out StaffConfig activeStaffShield, out StaffShieldActiveConfig activeStaffShieldConfig))
        {
            float staffMitigation;
            using (EnterStaffShieldConfigScope(activeStaffShield))
            {
                staffMitigation = Mathf.Clamp(
                    activeStaffShieldConfig.StaggerMitigationMultiplier.Value,
                    0f,
                    20f);

                if (UsesPlayerCombatRules(attacker) &&
                    IsPvpLikeTarget(__instance) &&
                    !ReferenceEquals(attacker, __instance) &&
                    IsWeaponFeatureEnabled(WeaponCategory.Magic, ModFeature.Pvp))
                {
                    staffMitigation *= Mathf.Clamp(
                        activeStaffShieldConfig.PvpStaggerMitigationMultiplier.Value,
                        0f,
                        20f);
                }
            }

            damage *= staffMitigation;
        }

        // Hyper armor is read inside the victim's current weapon profile scope. A multiplier of 0
        // or less cancels the native stagger after logging.
        using (EnterWeaponProfileConfigScope(GetCurrentWeapon(__instance)))
        {
            if (UsesPlayerCombatRules(__instance) &&
                TryGetActiveHyperArmor(
                    __instance,
                    out WeaponCategory stateWeapon,
                    out AttackRole stateRole,
                    out object activeState))
            {
                float hyperArmorStaggerMultiplier = GetIncomingHyperArmorStaggerMultiplier(activeState, stateWeapon, stateRole, IsPvpHyperArmorHit(__instance, attacker));
                damage *= hyperArmorStaggerMultiplier;

                if (ShouldLogDebug("HyperArmorDamageMitigation", "stagger-composition", 0.5f))
                {
                    WriteDebugEvent(
                        "HyperArmorDamageMitigation",
                        SafeName(__instance) + " " + stateWeapon + "/" + stateRole +
                        ": nativeIncoming=" + originalDamage +
                        ", selectedHyperarmor=" + hyperArmorStaggerMultiplier +
                        ", GCOResult=" + damage +
                        "; armor/poise/shield already applied, native status modifiers follow.");
                }

                if (hyperArmorStaggerMultiplier <= 0f)
                {
                    __result = false;
                    return false;
                }
            }
        }

        if (IsDebugLogChannelEnabled("Stagger") && !Mathf.Approximately(originalDamage, damage) &&
            TryBeginDebugLog("stagger-poise:" + __instance.GetInstanceID(), 0.5f))
        {
            Log.LogInfo("Stagger/poise tuning for " + SafeName(__instance) + ": " +
                originalDamage.ToString(CultureInfo.InvariantCulture) + " -> " +
                damage.ToString(CultureInfo.InvariantCulture) + ".");
        }

        if (ShouldLogDebug("Stagger", "incoming", 0.5f))
        {
            WriteDebugEvent(
                "Stagger",
                SafeName(__instance) + ": incoming=" + originalDamage +
                ", contributionBeforeNativeStatus=" + damage +
                ", poise=" + poise + ".");
        }

        // Reached only on the path that lets the native method run with a positive contribution.
        MarkHyperArmorBarBreak(__instance);

        return true;
    }

    /// <summary>
    /// Records whether the native method ran, so the finalizer sets a decay pause only after native
    /// processing.
    /// </summary>
    public static void CharacterAddStaggerDamagePostfix(
        ref HyperArmorStaggerHitScopeState __state,
        bool __runOriginal)
    {
        __state.NativeStaggerRan = __runOriginal;
    }

    /// <summary>
    /// Runs even when the prefix, native method or postfix throws, and returns the original
    /// exception unchanged. It settles the own-guard flag, restores the meter, sets the decay
    /// pause, then closes the duration candidate and hyper-armor scope.
    /// </summary>
    public static Exception CharacterAddStaggerDamageFinalizer(
        Character __instance,
        HitData hit,
        bool __result,
        Exception __exception,
        HyperArmorStaggerHitScopeState __state,
        float damage = 0f)
    {
        // The first own stagger in a block attack decides GuardHeld: the guard holds when native
        // reported no stagger and HaveStamina(0) passes. An exception counts as not held.
        if (hit == null && __exception == null)
        {
            BlockAttackPatchState ownGuard = CurrentBlockAttack;
            if (ownGuard != null &&
                !ownGuard.OwnStaggerSeen &&
                ReferenceEquals(ownGuard.Blocker, __instance))
            {
                ownGuard.OwnStaggerSeen = true;
                try
                {
                    ownGuard.GuardHeld = !__result && ownGuard.Blocker.HaveStamina(0f);
                }
                catch
                {
                    ownGuard.GuardHeld = false;
                }
            }
        }

        // Taking the minimum means this call can leave the meter lower than its saved value, but
        // never higher.
        if (__state.RestoreStaggerMeter && !ReferenceEquals(__instance, null))
        {
            CharacterStaggerDamageRef(__instance) = Mathf.Min(
                __state.StaggerMeterBefore,
                CharacterStaggerDamageRef(__instance));
        }

        if (__state.Entered && !ReferenceEquals(__instance, null))
        {
            try
            {
                // A decay pause is set only when the native method ran without staggering, the
                // damage was positive, and the meter sits strictly between 0 and the limit.
                // Example: max health 100 and factor 0.5 give a limit of 50, so a meter of 20 sets
                // a pause. A non-positive cooldown removes any existing pause.
                if (!__state.RestoreStaggerMeter && __state.NativeStaggerRan &&
                    __exception == null && !__result && damage > 0f)
                {
                    float factor = __instance.m_staggerDamageFactor;
                    float limit = __instance.GetMaxHealth() * factor;
                    float meter = CharacterStaggerDamageRef(__instance);
                    if (factor > 0f && meter > 0f && meter < limit)
                    {
                        bool pause = __state.DecayPausePvp;
                        float pauseSeconds = GetStaggerDecayCooldown(__instance, pause);
                        if (pauseSeconds > 0f)
                        {
                            StaggerDecayCooldownUntil[__instance] = new StaggerDecayPause
                            {
                                Until = Time.time + pauseSeconds,
                                Pvp = pause
                            };
                        }
                        else
                        {
                            StaggerDecayCooldownUntil.Remove(__instance);
                        }
                    }
                }
            }
            finally
            {
                // The nested finally ends the hyper-armor scope even if restoring the duration
                // candidate throws.
                try
                {
                    EndPvpStaggerDurationCandidate(__instance, __state.DurationState);
                }
                finally
                {
                    EndHyperArmorStaggerHit(__instance, __state);
                }
            }
        }

        return __exception;
    }

    /// <summary>
    /// Pushback uses the same armor resistance sources as stagger, with the stagger flag off. Zero
    /// or negative forces are left unchanged.
    /// </summary>
    public static void CharacterApplyPushbackPrefix(
        Character __instance,
        ref float pushForce)
    {
        if (!ModActive || __instance == null || pushForce <= 0f)
        {
            return;
        }

        if (TryGetPlayerCombatHumanoid(__instance, out Humanoid humanoid))
        {
            pushForce *= GetEquippedArmorResistanceFactor(humanoid, stagger: false);
        }
        else if (IsPvpTestDummy(__instance))
        {
            pushForce *= GetPvpTestDummyArmorResistanceFactor(__instance, stagger: false);
        }

        if (ShouldLogDebug("Knockback", "armor-resistance", 0.5f))
        {
            WriteDebugEvent(
                "Knockback",
                SafeName(__instance) + ": push force after armor resistance=" + pushForce + ".");
        }
    }

    /// <summary>
    /// Two items match when they are the same instance, or when they share shared data and drop
    /// prefab.
    /// </summary>
    private static bool SameItem(ItemDrop.ItemData a, ItemDrop.ItemData b)
    {
        return ReferenceEquals(a, b) ||
            (a != null && b != null &&
             ReferenceEquals(a.m_shared, b.m_shared) &&
             a.m_dropPrefab == b.m_dropPrefab);
    }

    /// <summary>
    /// Returns the block stamina rate unclamped: shield type first, then staff, then the weapon
    /// category's config. It returns 1 when blocking is off, the item is ignored, or it has no
    /// shared data.
    /// </summary>
    private static float GetConfiguredBlockStaminaMultiplier(ItemDrop.ItemData blocker)
    {
        if (!IsItemFeatureEnabled(blocker, ModFeature.Blocking) ||
            IsWeaponIgnored(blocker) ||
            blocker?.m_shared == null)
        {
            return 1f;
        }

        if (blocker.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield)
        {
            return GetShieldTypeBlockConfig(blocker).BlockStaminaConsumptionRate.Value;
        }

        if (TryGetStaffBlockConfig(blocker, out StaffBlockConfig staffConfig))
        {
            return staffConfig.BlockStaminaConsumptionRate.Value;
        }

        return GetConfig(ClassifyWeaponForEquipmentContext(blocker)).GetBlockStaminaConsumptionRate();
    }

}
