/*
 * Adjusts how a player's block resolves a hit: stamina cost, parry eligibility, parry timing,
 * block angle, PvP block multipliers, and whether a parry staggers the attacker. It also decides
 * whether stagger build-up is discarded while the target is already staggered. The Humanoid
 * block-attack prefix records a BlockAttackPatchState, makes it the current scope and sets shared
 * static contexts. It also changes native values for the duration of the native call: the
 * blocker's timed-block bonus, the block timer and the attacker's stagger-when-blocked flag. The
 * postfix or finalizer then runs FinishBlockedHit once, which records a held hit on a confirmed
 * block and restores every shared context. The finalizer restores the timed-block bonus and block
 * timer, and passes any exception on unchanged.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Bootstrap;
using HarmonyLib;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using Object = UnityEngine.Object;

namespace ZendeTra
{
    public sealed partial class ZendeTraPlugin : BaseUnityPlugin
    {
        private void BindPvpStaggerDecayCooldownConfig()
        {
            // Binds the PvP stagger drain wait. The description treats any value below -1 as
            // falling back to the PvE cooldown.
            PvpStaggerDecayCooldownSeconds = BindConfig(
                "Staggering",
                "PvpStaggerDecayCooldownSeconds",
                DefaultPvpStaggerDecayCooldownSeconds(),
                "PvP twin of Stagger decay cooldown: seconds after another player's hit adds stagger to a player or PvP dummy before that stagger bar starts to drain; every other hit uses Stagger decay cooldown. The last hit that added stagger decides the wait; a hit that staggers starts none. -2 (any number below -1) is the same as PvE (Stagger decay cooldown's value). While Use per-weapon PvP rows is Off, every hit uses Stagger decay cooldown. Not set by weapon YAML. Server-authoritative when Sync config is On; recommended 2, vanilla -2 (same as PvE).");
        }

        /// <summary>
        /// Returns its argument unchanged, so each caller chooses the default. Both rows below pass
        /// true, so both default to On.
        /// </summary>
        private static bool DefaultNoStaggerBuildUpWhileStaggered(bool goo) { return goo; }

        private void BindNoStaggerBuildUpConfig()
        {
            // PvE row, read through DiscardsStaggerBuildUp for every hit that is not a player's
            // hit on a player or PvP dummy.
            NoStaggerBuildUpWhileStaggered = BindConfig(
                "Staggering",
                "NoStaggerBuildUpWhileStaggered",
                DefaultNoStaggerBuildUpWhileStaggered(true),
                "On: while the hit character is staggered (until its stagger animation ends), new stagger damage does not fill its stagger bar, so one stagger cannot chain into the next; the hit's damage, knockback and effects still land and the bar's drain wait does not restart. Every hit except a player's on a player or PvP dummy (those use the PvP row). Off: Valheim's build-up. Not set by weapon YAML. Server-authoritative when Sync config is On; recommended On, vanilla Off.");
            // PvP row, chosen by DiscardsStaggerBuildUp when IsPvpHyperArmorHit reports a PvP
            // victim.
            PvpNoStaggerBuildUpWhileStaggered = BindConfig(
                "Staggering",
                "PvpNoStaggerBuildUpWhileStaggered",
                DefaultNoStaggerBuildUpWhileStaggered(true),
                "PvP row of No stagger build-up while staggered, for a player's hits on players and PvP dummies: while the target is staggered (until its stagger animation ends, shortened by PvP stagger time), new stagger damage does not fill its bar, so a stagger cannot chain into the next; the hit's damage, knockback and effects still land and the drain wait does not restart. Off: Valheim's build-up. Not set by weapon YAML. Server-authoritative when Sync config is On; recommended On, vanilla Off.");
        }

        /// <summary>
        /// Counts the character as staggered while IsStaggering is true, or while the stagger
        /// trigger is still pending on its action animator. This way a stagger that has been
        /// triggered but is not yet reported by IsStaggering also opens the window.
        /// </summary>
        private static bool IsInStaggerWindow(Character character)
        {
            return character.IsStaggering()
                || IsTriggerPending(GetActionAnimator(character), StaggerTriggerHash);
        }

        // Discards this hit's stagger build-up while the target is staggered.
        private static bool DiscardsStaggerBuildUp(Character victim, HitData hit)
        {
            // A null entry reads as Off, so unbound config discards nothing.
            bool goo = NoStaggerBuildUpWhileStaggered != null && NoStaggerBuildUpWhileStaggered.Value;
            bool pvp = PvpNoStaggerBuildUpWhileStaggered != null && PvpNoStaggerBuildUpWhileStaggered.Value;
            // With both rows Off, this returns before any attacker lookup or animator query.
            if (!goo && !pvp) return false;
            // A null hit yields a null attacker, which IsPvpHyperArmorHit then classifies. The
            // result picks which row applies, then the stagger window is checked.
            bool pvpVictim = IsPvpHyperArmorHit(victim, hit != null ? GetAttacker(hit) : null);
            return (pvpVictim ? pvp : goo) && IsInStaggerWindow(victim);
        }

        // --- Soulsbornesque block mode: the block itself pays stamina, at most once per block ------

        // Runs right after vanilla's stamina-use calculation returns, for every player SEMan
        // evaluation. A souls-like hit that was already guaranteed to block has its recorded cost
        // substituted (paid once, on the first evaluation while the block stands); every other
        // player evaluation pays stamina-cost-mult x block-stamina-mult (1 = vanilla).
        public static void SEManModifyBlockStaminaUsagePostfix(SEMan __instance, ref float staminaUse)
        {
            // Only SEMans whose character resolves to a combat-rules player humanoid are adjusted.
            // Any other status-effect manager keeps vanilla's staminaUse.
            if (!ModActive || __instance == null) return;
            if (!TryGetSEManCharacter(__instance, out Character character)
                || !TryGetPlayerCombatHumanoid(character, out Humanoid player)) return;
            ItemDrop.ItemData blocker = GetActiveBlocker(player);
            if (IsWeaponIgnored(blocker) || !IsItemFeatureEnabled(blocker, ModFeature.Blocking)) return;
            // The per-weapon profile scope stays open for the whole adjustment, so config reads
            // inside it resolve for this blocker.
            using (EnterWeaponProfileConfigScope(blocker))
            {
                // A souls-like record applies only while it is younger than its expiry (set by the
                // block prefix to 0.25 s after the hit) and belongs to the same blocker item. A
                // stale or foreign record falls through to the multiplier path.
                if (SoulsLikeBlockStaminaStates.TryGetValue(player, out SoulsLikeBlockStaminaState soulsState)
                    && soulsState.ValidUntil >= Time.time
                    && SameItem(soulsState.Blocker, blocker))
                {
                    float beforeSouls = staminaUse;
                    // The first evaluation pays the recorded cost, floored at 0. Later evaluations
                    // within the record's lifetime pay 0, so one block is charged at most once.
                    if (!soulsState.Consumed)
                    {
                        staminaUse = Mathf.Max(0f, soulsState.StaminaCost);
                        soulsState.Consumed = true;
                    }
                    else
                    {
                        staminaUse = 0f;
                    }
                    if (Debug(DebugBlocking)
                        && TryBeginDebugLog("soulslike-block-stamina:" + character.GetInstanceID(), 0.5f))
                    {
                        Log.LogInfo("Souls-like block stamina override: " + beforeSouls.ToString(CultureInfo.InvariantCulture)
                            + " -> " + staminaUse.ToString(CultureInfo.InvariantCulture)
                            + " for " + SafeName(character) + " using " + SafeItemName(blocker) + ".");
                    }
                    // Returning here skips the multiplier path, so souls-like cost is never scaled
                    // again.
                    return;
                }
                // Per-blocker and global rates are each clamped to 0–10 and multiplied. For
                // example, 2 × 1.5 = 3 turns a vanilla use of 10 into 30. A product near 1 leaves
                // vanilla's value untouched.
                float multiplier = Mathf.Clamp(GetConfiguredBlockStaminaMultiplier(blocker), 0f, 10f)
                    * (GlobalBlockStaminaConsumptionRate != null
                        ? Mathf.Clamp(GlobalBlockStaminaConsumptionRate.Value, 0f, 10f)
                        : 1f);
                if (Mathf.Approximately(multiplier, 1f)) return;
                float before = staminaUse;
                staminaUse = staminaUse * multiplier;
                if (Debug(DebugBlocking)
                    && TryBeginDebugLog("block-stamina:" + character.GetInstanceID(), 0.5f))
                {
                    Log.LogInfo("Block stamina cost x" + multiplier.ToString(CultureInfo.InvariantCulture)
                        + ": " + before.ToString(CultureInfo.InvariantCulture)
                        + " -> " + staminaUse.ToString(CultureInfo.InvariantCulture)
                        + " for " + SafeName(character) + " using " + SafeItemName(blocker) + ".");
                }
            }
        }

        /// <summary>
        /// Runs before native Humanoid.BlockAttack. The state it creates is the one object through
        /// which the postfix, finalizer and FinishBlockedHit undo everything changed here. An early
        /// return leaves only the steps done so far, and the matching flags in the state say which
        /// ones to undo.
        /// </summary>
        private static void HumanoidBlockAttackPrefix(Humanoid __instance, HitData hit, Character attacker, ref BlockAttackPatchState __state)
        {
            __state = null;
            if (!ModActive || !TryGetPlayerCombatHumanoid(__instance, out Humanoid player) || hit == null) return;
            ItemDrop.ItemData blocker = GetActiveBlocker(player);
            var state = new BlockAttackPatchState(player, hit, blocker);
            __state = state;
            // Becomes the current block scope. FinishBlockedHit later puts back the state's
            // PreviousScope, so nested block calls unwind in order.
            CurrentBlockAttack = state;
            if (!WeaponModifiersActive) return;

            // The suppression frame is pushed before the Blocking-feature check. ParryFramePushed
            // makes FinishBlockedHit pop it even when the rest of the prefix returns early.
            ParryStaggerSuppressionState frame = PushParryStaggerSuppressionFrame();
            state.ParryFramePushed = true;

            if (!IsItemFeatureEnabled(blocker, ModFeature.Blocking)) return;

            // While native Humanoid.BlockAttack runs, a parryable hit on a blocker that can parry
            // gets the effective base timed-block bonus; any other hit has the native bonus capped
            // at 1, so native BlockTimer decides parry-versus-block.
            bool attackParryable = !IsUnparryablePvpHit(player, hit, attacker);
            if (blocker?.m_shared != null)
            {
                float nativeBonus = blocker.m_shared.m_timedBlockBonus;
                // Native BlockAttack treats a timed-block bonus above 1 as parry-capable. For
                // example, a native 2.5 on a blocker that may not parry becomes 1, so the native
                // parry branch cannot fire. A parry-capable blocker gets the effective base bonus
                // instead.
                float simulatedBonus = attackParryable && CanBlockerParry(blocker)
                    ? GetEffectiveBaseTimedBlockBonus(blocker)
                    : Mathf.Min(nativeBonus, 1f);
                if (!Mathf.Approximately(nativeBonus, simulatedBonus))
                {
                    state.ParryCapability = new ParryCapabilityPatchState(blocker, nativeBonus, simulatedBonus);
                    // This writes to the item's shared data. The finalizer's
                    // ParryCapability.Restore puts the native value back, even if BlockAttack
                    // throws.
                    blocker.m_shared.m_timedBlockBonus = simulatedBonus;
                    if (Debug(DebugBlocking)
                        && TryBeginDebugLog("can-parry-native-gate:" + player.GetInstanceID() + ":" + SafeItemName(blocker), 0.25f))
                    {
                        Log.LogInfo($"Can Parry={CanBlockerParry(blocker)}, attack parryable={attackParryable}: temporarily changed native timedBlockBonus {nativeBonus.ToString(CultureInfo.InvariantCulture)} -> {simulatedBonus.ToString(CultureInfo.InvariantCulture)} for {SafeItemName(blocker)}; native Humanoid.BlockAttack will evaluate the real >1 gate, then GCO restores the prefab value.");
                    }
                }
            }

            // Runs after the bonus change, because the timer rewrite depends on the same parryable
            // verdict.
            ApplyParryWindowTimeMultiplier(player, blocker, state, attackParryable);

            if (blocker?.m_shared == null) return;

            ApplyEffectiveBlockAngleMultiplier(player, blocker, hit);

            // Block adrenaline context is published for code running inside the native call. The
            // previous depth is kept in the state so FinishBlockedHit can unwind it.
            CurrentBlockAdrenalineContextPlayer = player;
            CurrentBlockAdrenalineContextBlocker = blocker;
            CurrentBlockAdrenalineContextDepth = state.PreviousBlockAdrenalineDepth + 1;
            state.BlockAdrenalineContextApplied = true;

            // The PvP block context is set only for another combat-rules attacker while PvP damage
            // modifiers are enabled. A self-hit or a PvE attacker leaves the current multipliers
            // as they were.
            if (EnablePvpDamageModifiers.Value
                && UsesPlayerCombatRules(attacker)
                && attacker != player)
            {
                CurrentPvpBlockArmorContextBlocker = blocker;
                CurrentPvpBlockArmorContextMultiplier = GetConfiguredPvpBlockArmorMultiplier(blocker);
                CurrentPvpBlockForceContextMultiplier = GetConfiguredPvpBlockForceMultiplier(blocker);
                CurrentPvpParryBonusContextMultiplier = GetConfiguredPvpParryBonusMultiplier(blocker);
                CurrentPvpBlockArmorContextDepth = state.PreviousPvpBlockDepth + 1;
                state.PvpBlockContextApplied = true;
            }

            if (UseSoulsLikeBlockStaminaMode(blocker))
            {
                float soulsCost = ComputeSoulsLikeBlockStaminaCostForIncomingHit(player, blocker, hit, attacker);
                // Records the cost that SEManModifyBlockStaminaUsagePostfix will substitute, valid
                // for 0.25 s. FinishBlockedHit restores any earlier record for this player, or
                // removes this one.
                SoulsLikeBlockStaminaStates[player] = new SoulsLikeBlockStaminaState(blocker, soulsCost, Time.time + 0.25f);
            }

            state.SoulsLikeGuard = UseSoulsLikeBlockBreak(blocker);
            if (state.SoulsLikeGuard)
            {
                // The zero-floor depth counter lets IsSoulsLikeZeroFloorScope reject quickly when
                // no souls-like block is running. The per-state flag keeps the decrement to once.
                state.SoulsLikeZeroFloor = true;
                SoulsLikeZeroFloorDepth++;
            }

            // Runs last, after the feature and blocker checks, so suppression only happens on
            // blockers that reach this point.
            SuppressParryStaggerIfConfigured(player, hit, attacker, frame);
        }

        /// <summary>
        /// Runs first among postfixes so the held-hit verdict and context unwinding happen before
        /// other postfixes read them.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static void HumanoidBlockAttackPostfix(bool __result, BlockAttackPatchState __state)
        {
            // If a custom finalizer already finished this scope, never store a duplicate held hit.
            if (__state != null && !__state.HitPhaseDone) FinishBlockedHit(__state, __result);
        }

        /// <summary>
        /// Runs whether or not BlockAttack threw. The Cleaned flag keeps a second run from
        /// restoring twice.
        /// </summary>
        private static Exception HumanoidBlockAttackFinalizer(Exception __exception, BlockAttackPatchState __state)
        {
            if (__state == null || __state.Cleaned) return __exception;
            __state.Cleaned = true;
            try
            {
                if (!__state.HitPhaseDone)
                {
                    // Normal result capture did not run: exception, skipped postfix, or alternate
                    // exit. No block verdict is assumed.
                    FinishBlockedHit(__state, null);
                }
            }
            finally
            {
                // Each restore is isolated, so a failure in one does not stop the other or replace
                // the exception being returned.
                try { __state.ParryCapability?.Restore(); } catch { }
                try { RestoreParryWindowBlockTimer(__state); } catch { }
            }
            // The exception, if any, is passed on unchanged.
            return __exception;
        }

        /// <summary>
        /// A null result means the native verdict is unknown; it is never treated as a block. The
        /// finally block unwinds every shared context the prefix set, whatever happens in the try.
        /// </summary>
        private static void FinishBlockedHit(BlockAttackPatchState state, bool? result)
        {
            try
            {
                // Put back the hit direction that was scaled for the block angle.
                try { RestoreEffectiveBlockAngleHitDir(state.Hit); } catch { }
                // Held only when a native block verdict is affirmatively observed. Unknown,
                // exception, or skipped postfix never touches HeldBlockHits.
                if (result == true && (state.OwnStaggerSeen ? state.GuardHeld : state.Blocker.HaveStamina()))
                {
                    // Removing before adding makes an entry already stored for this HitData be
                    // replaced by the current state.
                    HeldBlockHits.Remove(state.Hit);
                    HeldBlockHits.Add(state.Hit, state);
                    ApplyDamageTakenOnBlockedHitMultipliers(state.ActiveBlocker, state.Hit);
                    float knockbackTaken = GetKnockbackTakenWhileBlockingMultiplier(state.ActiveBlocker);
                    // The push force is scaled in place. For example, a force of 50 with a 0.5
                    // multiplier becomes 25, while a multiplier near 1 leaves it alone.
                    if (!Mathf.Approximately(knockbackTaken, 1f)) state.Hit.m_pushForce *= knockbackTaken;
                }
            }
            catch { }
            finally
            {
                CurrentBlockAttack = state.PreviousScope;
                if (state.SoulsLikeZeroFloor)
                {
                    state.SoulsLikeZeroFloor = false;
                    // Never drops below 0, even if the counter was already reset.
                    SoulsLikeZeroFloorDepth = Math.Max(0, SoulsLikeZeroFloorDepth - 1);
                }
                state.PreviousScope = null;
                // Restores the player's earlier souls-like stamina record, or removes this block's
                // record, so it cannot outlive the scope.
                if (state.PreviousSoulsStamina != null)
                    SoulsLikeBlockStaminaStates[state.Blocker] = state.PreviousSoulsStamina;
                else SoulsLikeBlockStaminaStates.Remove(state.Blocker);
                if (state.PvpBlockContextApplied)
                {
                    CurrentPvpBlockArmorContextBlocker = state.PreviousPvpBlocker;
                    CurrentPvpBlockArmorContextMultiplier = state.PreviousPvpArmorMultiplier;
                    CurrentPvpBlockForceContextMultiplier = state.PreviousPvpForceMultiplier;
                    CurrentPvpParryBonusContextMultiplier = state.PreviousPvpParryMultiplier;
                    CurrentPvpBlockArmorContextDepth = state.PreviousPvpBlockDepth;
                }
                if (state.BlockAdrenalineContextApplied)
                {
                    CurrentBlockAdrenalineContextPlayer = state.PreviousBlockAdrenalinePlayer;
                    CurrentBlockAdrenalineContextBlocker = state.PreviousBlockAdrenalineBlocker;
                    CurrentBlockAdrenalineContextDepth = state.PreviousBlockAdrenalineDepth;
                }
                if (state.ParryFramePushed)
                {
                    state.ParryFramePushed = false;
                    try { RestoreParryStaggerSuppressionFrame(); } catch { }
                }
                // Marks the hit phase done last, so both the postfix and the finalizer skip a
                // second FinishBlockedHit.
                state.HitPhaseDone = true;
            }
        }

        // True while this player's own block attack runs with a souls-like zero floor.
        private static bool IsSoulsLikeZeroFloorScope(Humanoid player)
        {
            // Only the innermost block scope is consulted, and only when it belongs to this same
            // player.
            if (SoulsLikeZeroFloorDepth <= 0) return false;
            BlockAttackPatchState state = CurrentBlockAttack;
            return state != null && state.SoulsLikeZeroFloor && ReferenceEquals(state.Blocker, player);
        }

        // Subtracts the cost without going below zero, or below the current value when it is
        // already negative.
        private static float SoulsLikeZeroFloorStamina(float current, float cost)
        {
            // For example, 10 minus 15 gives 0, and 20 minus 5 gives 15. With a current value of
            // -3 and a cost of 5 the result stays -3, so a negative value is never pushed lower.
            return Mathf.Max(Mathf.Min(0f, current), current - cost);
        }

        /// <summary>
        /// Frames form a stack, so nested block calls each restore only the attacker flags they
        /// changed.
        /// </summary>
        private static ParryStaggerSuppressionState PushParryStaggerSuppressionFrame()
        {
            if (CurrentParryStaggerSuppressionFrames == null)
                CurrentParryStaggerSuppressionFrames = new Stack<ParryStaggerSuppressionState>();
            var frame = new ParryStaggerSuppressionState();
            CurrentParryStaggerSuppressionFrames.Push(frame);
            return frame;
        }
        private static void RestoreParryStaggerSuppressionFrame()
        {
            if (CurrentParryStaggerSuppressionFrames == null || CurrentParryStaggerSuppressionFrames.Count == 0) return;
            // Pops the innermost frame and puts back any attacker flags it suppressed. An empty
            // stack is ignored.
            CurrentParryStaggerSuppressionFrames.Pop().Restore();
        }
        private static void SuppressParryStaggerIfConfigured(
            Humanoid blocker, HitData hit, Character attacker, ParryStaggerSuppressionState state)
        {
            if (blocker == null || hit == null || attacker == null || state == null) return;

            // Received parry flags are only read for PvP hits, meaning a combat-rules attacker
            // hitting a different character.
            bool pvp = UsesPlayerCombatRules(attacker) && !ReferenceEquals(attacker, blocker);
            HitParryFlags flags = HitParryFlags.None;
            bool receivedFlags = pvp && TryGetReceivedParryFlags(hit, out flags);
            bool stanceStopsStagger = receivedFlags && (flags & HitParryFlags.StanceStopsParryStagger) != 0;
            bool permissionStopsStagger = receivedFlags && (flags & HitParryFlags.PermissionStopsParryStagger) != 0;

            IncomingParryStaggerSource source = GetIncomingParryStaggerSource(hit);
            // Nothing is suppressed when neither stance nor permission flag is set and either the
            // hit has no parry-stagger source or its config row allows the stagger.
            if (!stanceStopsStagger && !permissionStopsStagger
                && (source == IncomingParryStaggerSource.None || CanStaggerAttackerWithParry(source, pvp))) return;

            // Suppressed for this block only; the suppression frame restores the flag.
            if (!attacker.m_staggerWhenBlocked) return;
            state.Suppress(attacker);
            attacker.m_staggerWhenBlocked = false;
            if (Debug(DebugBlocking))
            {
                string side = pvp ? "PvP" : "PvE";
                // The reason follows priority order: permission, then stance, then area, then
                // ranged.
                string reason = permissionStopsStagger ? "attack permission" : stanceStopsStagger ? "stance" : IsAreaParrySource(source) ? "AOE" : "ranged";
                if (TryBeginDebugLog("parry-stagger-suppressed:" + blocker.GetInstanceID()
                    + ":" + attacker.GetInstanceID() + ":" + source + ":" + side, 0.5f))
                {
                    Log.LogInfo($"Suppressed parry stagger against {SafeName(attacker)} for {reason} {side} hit blocked by {SafeName(blocker)}.");
                }
            }
        }
        private static bool IsUnparryablePvpHit(Humanoid blocker, HitData hit, Character attacker)
        {
            // A parryable verdict is the default. Only a PvP hit carrying the CannotBeParried flag
            // is unparryable.
            return UsesPlayerCombatRules(attacker) && !ReferenceEquals(attacker, blocker)
                && TryGetReceivedParryFlags(hit, out HitParryFlags flags)
                && (flags & HitParryFlags.CannotBeParried) != 0;
        }

        // Area and ranged sources each have a PvP and a PvE row; a missing row allows the stagger.
        private static bool CanStaggerAttackerWithParry(
            IncomingParryStaggerSource source, bool pvp)
        {
            // No source means no ranged or area rule applies, so the stagger is allowed.
            if (source == IncomingParryStaggerSource.None) return true;
            ConfigEntry<bool> cfg = IsAreaParrySource(source)
                ? (pvp ? CanStaggerAoeAttacksWithParryPvp : CanStaggerAoeAttacksWithParryPve)
                : (pvp ? CanStaggerRangedAttacksWithParryPvp : CanStaggerRangedAttacksWithParryPve);
            return cfg == null || cfg.Value;
        }

        private static bool IsAreaParrySource(IncomingParryStaggerSource source)
        {
            return source == IncomingParryStaggerSource.Area
                || source == IncomingParryStaggerSource.StandaloneAoe;
        }

        private static IncomingParryStaggerSource GetIncomingParryStaggerSource(HitData hit)
        {
            // A source attached to the hit wins. Otherwise a melee hit has none, and a ranged hit
            // with a radius above 0.0001 counts as area, or as a projectile when the radius is
            // smaller.
            if (TryGetReceivedParrySource(hit, out IncomingParryStaggerSource staggerSource)) return staggerSource;
            if (hit == null || !hit.m_ranged) return IncomingParryStaggerSource.None;
            return hit.m_radius > 0.0001f
                ? IncomingParryStaggerSource.StandaloneAoe
                : IncomingParryStaggerSource.Projectile;
        }

        /// <summary>
        /// Puts the PvP block context back to its neutral state: depth 0, no blocker, and every
        /// multiplier at 1.
        /// </summary>
        private static void ResetPvpBlockArmorContext()
        {
            CurrentPvpBlockArmorContextDepth = 0;
            CurrentPvpBlockArmorContextBlocker = null;
            CurrentPvpBlockArmorContextMultiplier = 1f;
            CurrentPvpBlockForceContextMultiplier = 1f;
            CurrentPvpParryBonusContextMultiplier = 1f;
        }

        private static float GetConfiguredPvpBlockArmorMultiplier(ItemDrop.ItemData blocker)
        {
            // Disabled Blocking or Pvp features, an ignored weapon, or a missing shared data each
            // give the neutral 1.
            if (!IsItemFeatureEnabled(blocker, ModFeature.Blocking) || !IsItemFeatureEnabled(blocker, ModFeature.Pvp)) return 1f;

            if (IsWeaponIgnored(blocker)) return 1f;
            if (blocker?.m_shared == null) return 1f;

            float multiplier;
            if (blocker.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield)
            {
                // Shields and staves are clamped to 0–5000. Weapon categories are clamped to
                // MaxBlockBreakThresholdMultiplier and fall back to 1 when PvP is not applied to
                // the category.
                multiplier = Mathf.Clamp(GetShieldTypeBlockConfig(blocker).PvpBlockArmorMultiplier.Value, 0f, 5000f);
            }
            else if (TryGetStaffBlockConfig(blocker, out StaffBlockConfig staffConfig))
            {
                multiplier = Mathf.Clamp(staffConfig.PvpBlockArmorMultiplier.Value, 0f, 5000f);
            }
            else
            {
                WeaponCategory category = ClassifyWeaponForEquipmentContext(blocker);
                multiplier = IsFeatureApplied(category, ModFeature.Pvp)
                    ? Mathf.Clamp(GetConfig(category).PvpBlockArmorMultiplier.Value, 0f, MaxBlockBreakThresholdMultiplier)
                    : 1f;
            }

            // The global factor multiplies the per-blocker value. For example, a shield at 2 with
            // a global 1.5 gives 3.
            return multiplier * (GlobalPvpBlockArmorMultiplier != null ? Mathf.Clamp(GlobalPvpBlockArmorMultiplier.Value, 0f, 5000f) : 1f);
        }

        private static void ApplyParryWindowTimeMultiplier(Humanoid player, ItemDrop.ItemData blocker, BlockAttackPatchState state, bool attackParryable)
        {
            if (player == null) return;

            bool canParry = attackParryable && CanBlockerParry(blocker);

            float configuredMultiplier = GetConfiguredParryWindowTimeMultiplier(blocker);
            // A parry-capable blocker at multiplier 1 keeps the native timer.
            if (canParry && Mathf.Approximately(configuredMultiplier, 1f)) return;
            // A blocker that may not parry and has no native timed-block window has nothing to time.
            if (!canParry && (blocker?.m_shared == null
                || ParryCapabilityPatchState.GetClassificationTimedBlockBonus(blocker) <= 1f)) return;

            // The timer counts the seconds the block has been held, so dividing it stretches the
            // parry window. For example, with multiplier 2 a block held 0.4 s is written as 0.2 s
            // and is judged as if it had just been raised.
            float currentTimer = HumanoidBlockTimerRef(player);
            if (Mathf.Approximately(currentTimer, -1f)) return; // "not blocking" - nothing to write.

            // A blocker that may not parry, or a multiplier of 0, gets a timer past any parry
            // window; otherwise the elapsed block time is divided by the multiplier.
            float adjustedTimer = !canParry || configuredMultiplier <= 0f ? 9999f : currentTimer / configuredMultiplier;
            // Both values are kept so the restore can tell whether native code changed the timer
            // in the meantime.
            state.OriginalBlockTimer = currentTimer;
            state.WrittenBlockTimer = adjustedTimer;
            state.BlockTimerWritten = true;
            HumanoidBlockTimerRef(player) = adjustedTimer;
        }

        private static float GetEffectiveBaseTimedBlockBonus(ItemDrop.ItemData blocker)
        {
            // With Blocking disabled, the native bonus passes through, or 1 when there is no
            // shared data.
            if (!IsItemFeatureEnabled(blocker, ModFeature.Blocking))
            {
                return blocker?.m_shared?.m_timedBlockBonus ?? 1f;
            }
            // Without shared data (unarmed) the enabled base bonus is used.
            if (blocker?.m_shared == null) return GcoEnabledParryBaseBonus;
            float nativeBonus = blocker.m_shared.m_timedBlockBonus;
            // New Valheim 1.0 staves keep their native timed-block bonus.
            if (TryGetStaffConfig(blocker, out StaffConfig staffConfig)
                && IsValheim10NewStaffPrefabName(staffConfig.PrefabName))
            {
                return nativeBonus;
            }
            // A native bonus above 1 is kept; anything else gets the enabled base bonus.
            if (nativeBonus > 1f) return nativeBonus;
            return GcoEnabledParryBaseBonus;
        }

        private static bool CanBlockerParry(ItemDrop.ItemData blocker)
        {
            if (!IsItemFeatureEnabled(blocker, ModFeature.Blocking))
            {
                // With Blocking disabled, the native gate applies: a timed-block bonus above 1 can
                // parry.
                return blocker?.m_shared != null && blocker.m_shared.m_timedBlockBonus > 1f;
            }
            // Unarmed follows its block-extras row, and can parry when that row is missing.
            if (blocker?.m_shared == null) return WeaponBlockExtras.TryGetValue(WeaponCategory.Unarmed, out WeaponBlockExtraConfig unarmedConfig)
                ? unarmedConfig.CanParry.Value
                : true;

            // The grappling hook keeps its native timed-block gate.
            if (IsGrapplingHook(blocker))
            {
                return blocker.m_shared.m_timedBlockBonus > 1f;
            }

            if (blocker.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield)
            {
                return GetShieldTypeBlockConfig(blocker).CanParry.Value;
            }

            if (TryGetStaffBlockConfig(blocker, out StaffBlockConfig staffConfig))
            {
                return staffConfig.CanParry.Value;
            }

            WeaponCategory category = ClassifyWeaponForEquipmentContext(blocker);
            // Categories whose config overwrite is off keep the native gate.
            if (!IsSdwConfigOverwriteEnabled(category))
            {
                return blocker.m_shared.m_timedBlockBonus > 1f;
            }

            // A category without a block-extras row can parry.
            return !TryGetWeaponBlockExtras(category, out WeaponBlockExtraConfig config) || config.CanParry.Value;
        }

        private static void RestoreParryWindowBlockTimer(BlockAttackPatchState state)
        {
            if (!state.BlockTimerWritten) return;
            // Restores only when the timer still holds the value written by the prefix. A change
            // made during the native call is kept.
            if (HumanoidBlockTimerRef(state.Blocker) != state.WrittenBlockTimer) return;
            HumanoidBlockTimerRef(state.Blocker) = state.OriginalBlockTimer;
        }

        /// <summary>
        /// Sets every parry row back to vanilla: each can parry except the tower shield, and every
        /// window multiplier is 1.
        /// </summary>
        private static void ResetParryWindowMultipliersToVanilla()
        {
            foreach (WeaponBlockExtraConfig config in WeaponBlockExtras.Values)
            {
                config.CanParry.Value = true;
                config.ParryWindowTimeMultiplier.Value = 1f;
            }

            if (ShieldBucklerBlockConfig != null)
            {
                ShieldBucklerBlockConfig.CanParry.Value = VanillaShieldCanParry(ShieldBucklerBlockConfig);
                ShieldBucklerBlockConfig.ParryWindowTimeMultiplier.Value = 1f;
            }

            if (ShieldMediumBlockConfig != null)
            {
                ShieldMediumBlockConfig.CanParry.Value = VanillaShieldCanParry(ShieldMediumBlockConfig);
                ShieldMediumBlockConfig.ParryWindowTimeMultiplier.Value = 1f;
            }

            if (ShieldTowerBlockConfig != null)
            {
                ShieldTowerBlockConfig.CanParry.Value = VanillaShieldCanParry(ShieldTowerBlockConfig);
                ShieldTowerBlockConfig.ParryWindowTimeMultiplier.Value = 1f;
            }

            foreach (StaffBlockConfig config in StaffBlockConfigs.Values)
            {
                config.CanParry.Value = true;
                config.ParryWindowTimeMultiplier.Value = 1f;
            }
        }

        private static bool VanillaShieldCanParry(ShieldTypeBlockConfig cfg)
        {
            // Identifies the tower-shield row by reference, so only that config reports that it
            // cannot parry.
            return !ReferenceEquals(cfg, ShieldTowerBlockConfig);
        }

        private static float GetConfiguredParryWindowTimeMultiplier(ItemDrop.ItemData blocker)
        {
            if (!IsItemFeatureEnabled(blocker, ModFeature.Blocking)) return 1f;
            // The global multiplier (0–20) is multiplied by at most one row, chosen in this order:
            // grappling hook, shield type, staff, then weapon category.
            float multiplier = GlobalParryWindowTimeMultiplier != null ? Mathf.Clamp(GlobalParryWindowTimeMultiplier.Value, 0f, 20f) : 1f;
            if (blocker?.m_shared == null) return multiplier;

            if (IsGrapplingHook(blocker))
            {
                multiplier *= Mathf.Clamp(GrapplingHookParryWindowTimeMultiplier != null ? GrapplingHookParryWindowTimeMultiplier.Value : 1f, 0f, 20f);
            }
            else if (blocker.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield)
            {
                multiplier *= Mathf.Clamp(GetShieldTypeBlockConfig(blocker).ParryWindowTimeMultiplier.Value, 0f, 20f);
            }
            else if (TryGetStaffBlockConfig(blocker, out StaffBlockConfig staffConfig))
            {
                multiplier *= Mathf.Clamp(staffConfig.ParryWindowTimeMultiplier.Value, 0f, 20f);
            }
            else if (TryGetWeaponBlockExtras(ClassifyWeaponForEquipmentContext(blocker), out WeaponBlockExtraConfig config))
            {
                multiplier *= Mathf.Clamp(config.ParryWindowTimeMultiplier.Value, 0f, 20f);
            }

            // Clamp applied last: the product of stacked multipliers may exceed the 20x ceiling.
            return Mathf.Clamp(multiplier, 0f, 20f);
        }

        /// <summary>
        /// Mirrors the armor multiplier, but a weapon category needs both PvP applied and a
        /// block-extras row, otherwise it gives 1. All branches clamp to 0–5000.
        /// </summary>
        private static float GetConfiguredPvpBlockForceMultiplier(ItemDrop.ItemData blocker)
        {
            if (!IsItemFeatureEnabled(blocker, ModFeature.Blocking) || !IsItemFeatureEnabled(blocker, ModFeature.Pvp)) return 1f;

            if (blocker?.m_shared == null) return 1f;

            float multiplier;
            if (blocker.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield)
            {
                multiplier = Mathf.Clamp(GetShieldTypeBlockConfig(blocker).PvpBlockForceMultiplier.Value, 0f, 5000f);
            }
            else if (TryGetStaffBlockConfig(blocker, out StaffBlockConfig staffConfig))
            {
                multiplier = Mathf.Clamp(staffConfig.PvpBlockForceMultiplier.Value, 0f, 5000f);
            }
            else
            {
                WeaponCategory category = ClassifyWeaponForEquipmentContext(blocker);
                multiplier = IsFeatureApplied(category, ModFeature.Pvp) && TryGetWeaponBlockExtras(category, out WeaponBlockExtraConfig config)
                    ? Mathf.Clamp(config.PvpBlockForceMultiplier.Value, 0f, 5000f)
                    : 1f;
            }

            return multiplier * (GlobalPvpBlockForceMultiplier != null ? Mathf.Clamp(GlobalPvpBlockForceMultiplier.Value, 0f, 5000f) : 1f);
        }
    }
}
