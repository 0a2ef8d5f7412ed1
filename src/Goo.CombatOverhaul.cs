/*
 * Supplies per-category combat settings that fall back to neutral values when a feature isn't
 * applied, plus small state holders for config pages, config sync, controller overrides and the
 * debug overlay. SparringBridge is a static facade through which sparring partners query the
 * plugin's stamina, roll, block and stagger rules; most members forward to plugin helpers. The
 * Harmony patch classes pair a prefix, which captures original values into `__state` and writes
 * modified ones, with a finalizer that restores or applies that state. Because the finalizers
 * return the incoming exception, the patches pass errors through while still undoing their
 * changes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using ZendeTra;
using ZendeTra.Sparring;
using ConditionalConfigSync;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace ZendeTra;

public sealed partial class ZendeTraPlugin : BaseUnityPlugin
{
    internal sealed partial class CategoryConfig
    {
        /// <summary>
        /// True only when the AttackRotation feature is applied to this category and the role's
        /// entry is enabled; otherwise false.
        /// </summary>
        public bool GetLockRotationAfterAttackTrigger(AttackRole role)
        {
            return IsStoredFeatureApplied(Category, ModFeature.AttackRotation)
                   && LockRotationAfterAttackTrigger.Get(role).Value;
        }

        /// <summary>
        /// Falls back to 1, a neutral multiplier, when the Resources feature isn't applied to this
        /// category.
        /// </summary>
        public float GetAdrenalineMultiplier(AttackRole role)
        {
            return IsStoredFeatureApplied(Category, ModFeature.Resources)
                ? AdrenalineMultiplier.Get(role).Value
                : 1f;
        }

        /// <summary>
        /// The Pvp getters below share a gate: with the Pvp feature off, multipliers read as 1 so
        /// damage, stagger and knockback are left unscaled.
        /// </summary>
        public float GetPvpDamageMultiplier(AttackRole role)
        {
            return IsStoredFeatureApplied(Category, ModFeature.Pvp)
                ? PvpDamageMultiplier.Get(role).Value
                : 1f;
        }

        public float GetPvpStaggerMultiplier(AttackRole role)
        {
            return IsStoredFeatureApplied(Category, ModFeature.Pvp)
                ? PvpStaggerMultiplier.Get(role).Value
                : 1f;
        }

        /// <summary>
        /// Inverted gate: with Pvp off this returns true, so parrying stays allowed; only an
        /// applied feature lets the role's entry forbid it.
        /// </summary>
        public bool GetPvpCanBeParried(AttackRole role)
        {
            return !IsStoredFeatureApplied(Category, ModFeature.Pvp)
                   || PvpCanBeParried.Get(role).Value;
        }

        /// <summary>
        /// With Pvp off, the fallback comes from DefaultPvpStaggerDuration for this category and
        /// role rather than from a constant.
        /// </summary>
        public float GetPvpStaggerDurationSeconds(AttackRole role)
        {
            return IsStoredFeatureApplied(Category, ModFeature.Pvp)
                ? PvpStaggerDurationSeconds.Get(role).Value
                : DefaultPvpStaggerDuration(Category, role);
        }

        public float GetPvpKnockbackForceMultiplier(AttackRole role)
        {
            return IsStoredFeatureApplied(Category, ModFeature.Pvp)
                ? PvpKnockbackForceMultiplier.Get(role).Value
                : 1f;
        }

        /// <summary>
        /// Unlike the Pvp getters, this and the two block-cancel getters read the role's entry
        /// directly, with no feature gate.
        /// </summary>
        public float GetKnockbackForceMultiplier(AttackRole role)
        {
            return KnockbackForceMultiplier.Get(role).Value;
        }

        public BlockCancelMode GetBlockCancelMode(AttackRole role)
        {
            return BlockCancelMode.Get(role).Value;
        }

        public float GetBlockCancelAnimationSpeedMultiplier(AttackRole role)
        {
            return BlockCancelAnimationSpeedMultiplier.Get(role).Value;
        }
    }

    /// <summary>
    /// Ordinary, Running and Jump start true, and the string fields start empty and non-null, so a
    /// fresh scope has no null members.
    /// </summary>
    private sealed class ConfigViewScope
    {
        public bool AlwaysVisible;
        public bool Beta;
        public string Weapon = string.Empty;
        public string[] Systems = Array.Empty<string>();
        public bool Ordinary = true;
        public bool Running = true;
        public bool Jump = true;
    }

    private sealed class GcoLayoutPage
    {
        public GcoLayoutPlacement Head;
        public bool HasActions;
        public bool YamlEditor;
        /// <summary>
        /// Nullable, so a page can be marked vanilla, non-vanilla, or left unset.
        /// </summary>
        public bool? Vanilla;
        /// <summary>
        /// The list instance is fixed; callers fill it in place.
        /// </summary>
        public readonly List<ConfigEntryBase> Entries = new List<ConfigEntryBase>();
        public string CommandPrefix = string.Empty;
    }

    /// <summary>
    /// Immutable record of one page action: how many entries it changed, how many it skipped, and
    /// whether it was refused outright.
    /// </summary>
    private readonly struct PageActionOutcome
    {
        public readonly GcoLayoutPage Page;
        public readonly PageAction Action;
        public readonly int Changed;
        public readonly int Skipped;
        public readonly bool Refused;

        public PageActionOutcome(GcoLayoutPage page, PageAction action, int changed, int skipped, bool refused)
        {
            Page = page;
            Action = action;
            Changed = changed;
            Skipped = skipped;
            Refused = refused;
        }
    }

    /// <summary>
    /// The three readonly flags are computed once from the entry at construction; the remaining
    /// fields are mutable and filled in afterwards.
    /// </summary>
    private sealed class ConfigEntryPolicy
    {
        public readonly bool ClientLocal;
        public readonly bool MultiplayerSynced;
        public readonly bool RunnableCommand;
        public string CommandPath;
        public GcoLayoutPlacement Layout;
        public bool Sdw;
        public bool RuntimePolicyReady;
        public bool NonWeaponScoped;
        public bool WeaponProfileExcluded;
        public RuntimeRefreshFlags RefreshFlags;

        public ConfigEntryPolicy(ConfigEntryBase entry)
        {
            ClientLocal = ComputeClientLocalConfigPolicy(entry);
            MultiplayerSynced = ComputeMultiplayerSyncPolicy(entry);
            RunnableCommand = ComputeRunnableCommandPolicy(entry);
        }
    }

    private sealed class ConditionalConfigGroup
    {
        public readonly ConfigSync Sync;
        public CustomSyncedValue<string> Layout;
        public readonly List<ConfigEntryBase> Entries = new List<ConfigEntryBase>();
        public string ExpectedLayout = string.Empty;

        /// <summary>
        /// Only the ConfigSync is fixed at construction; Layout and ExpectedLayout are assigned
        /// later.
        /// </summary>
        public ConditionalConfigGroup(ConfigSync sync)
        {
            Sync = sync;
        }
    }

    private sealed class ControllerActionOverride
    {
        internal readonly string Name;
        internal readonly string Hint;
        internal readonly uint Mask;
        internal readonly bool Custom;
        internal readonly bool Replace;
        internal readonly bool Chord;
        internal readonly ControllerContext Context;
        internal readonly ControllerButtonState State;
        internal bool WaitForRelease;

        /// <summary>
        /// Chord, Hint and Context are derived once from the mask and name, and the button state is
        /// built from delay and interval; only WaitForRelease changes after construction.
        /// </summary>
        internal ControllerActionOverride(string name, uint mask, bool custom, bool replace, float delay, float interval)
        {
            Name = name;
            Mask = mask;
            Custom = custom;
            Replace = replace;
            Chord = ControllerBinding.IsChord(mask);
            Hint = ControllerBinding.Display(mask);
            Context = GetControllerActionContext(name);
            State = new ControllerButtonState(delay, interval);
        }
    }

    private sealed class DebugOverlaySlot
    {
        public RectTransform Root;
        public StatusMeterHudRow Stagger;
        /// <summary>
        /// Fixed-size slots: four meter rows, and three marks whose positions sit at the same index
        /// in MarkPlaces.
        /// </summary>
        public readonly StatusMeterHudRow[] Meters = new StatusMeterHudRow[4];
        /// <summary>
        /// Starts at -1 so a fresh slot has no meter base assigned.
        /// </summary>
        public int MeterBase = -1;
        public readonly RectTransform[] Marks = new RectTransform[3];
        public readonly Vector2[] MarkPlaces = new Vector2[3];
        public object Entry;
        public Character Character;
        public GameObject Gui;
        public Vector3 HealthTop;
        public Vector3 GuiScale;
        public float Scale;
        public float Lift;
        public int Frame;
        public bool Shown;
    }

    internal static class SparringBridge
    {
        /// <summary>
        /// Latch for ReportPredictionFailure; static, so one warning is logged per process no
        /// matter how many partners fail.
        /// </summary>
        private static bool reportedFailure;

        internal static bool Active => GcoGameplayEnabled;

        /// <summary>
        /// This and the next two checks all reduce to IsGcoFallenWarrior.
        /// </summary>
        internal static bool FallenRulesEnabled(Character actor)
        {
            return IsGcoFallenWarrior(actor);
        }

        internal static bool FallenRollRuntime(Character actor)
        {
            return IsGcoFallenWarrior(actor);
        }

        internal static bool HandlesAttackEquipmentCost(Character actor)
        {
            return IsGcoFallenWarrior(actor);
        }

        /// <summary>
        /// A roll speed from config is clamped to 0.05–5; actors outside the fallen-warrior rules
        /// keep normal speed 1.
        /// </summary>
        internal static float RollSpeed(Character actor)
        {
            return IsGcoFallenWarrior(actor)
                ? Mathf.Clamp(RollAnimationSpeed.Value, 0.05f, 5f)
                : 1f;
        }

        internal static bool IsCombatant(Character actor)
        {
            return UsesPlayerCombatRules(actor);
        }

        internal static void ReactWarrior(Character actor, HitData hit)
        {
            ReactFallenWarriorToHit(actor, hit);
        }

        internal static bool ReactiveDefense(Character actor)
        {
            return InFallenReactiveDodge(actor);
        }

        internal static void EndWarriorInvincibility(Character actor)
        {
            EndFallenReactiveInvincibility(actor);
        }

        internal static SpawnOptions Options()
        {
            return ReadSparringOptions();
        }

        internal static bool CheatFest => IsCheatFestActive();

        internal static void ReportAction(string message)
        {
            ReportSparringAction(message);
        }

        internal static void ReportActionError(Exception error)
        {
            Log.LogWarning("Sparring partner action failed: " + error);
        }

        /// <summary>
        /// When the bridge is inactive the snapshot is left untouched; otherwise the player's base
        /// values are captured and the two regen fields are overwritten with the player's runtime
        /// bases.
        /// </summary>
        internal static void CaptureRegen(Player player, Snapshot snapshot)
        {
            if (!Active)
            {
                return;
            }

            PlayerRuntimeDefaults defaults = GetOrCapturePlayerRuntimeDefaults(player);
            defaults.CaptureSparringBases(player, snapshot);
            snapshot.StaminaRegen = defaults.GetStaminaRegenBase(player);
            snapshot.StaminaCurve = defaults.GetStaminaRegenTimeMultiplierBase(player);
        }

        /// <summary>
        /// These three scalers clamp their rate to 0–10; e.g. a cost of 20 at rate 1.5 gives 30,
        /// and a configured 12 is treated as 10.
        /// </summary>
        internal static float DodgeCost(float value)
        {
            return value * Mathf.Clamp(RollStaminaConsumptionRate.Value, 0f, 10f);
        }

        internal static float RunDrain(float value)
        {
            return value * Mathf.Clamp(RunStaminaConsumptionRate.Value, 0f, 10f);
        }

        internal static float EitrRegen(float value)
        {
            return value * Mathf.Clamp(PlayerBaseEitrRegenRate.Value, 0f, 10f);
        }

        internal static float StaminaDelay =>
            Mathf.Clamp(StaminaRegenerationDelaySeconds.Value, 0f, 60f);

        internal static float StaminaRegen(Partner partner)
        {
            Snapshot snapshot = partner.Data;
            // Max stamina is floored at 1 so a zero maximum can't divide by zero, and the fraction
            // is clamped to 0–1.
            float fraction = Mathf.Clamp01(partner.Stamina / Mathf.Max(1f, snapshot.MaxStamina));
            // Default curve: regen rises as stamina falls; e.g. base 6, curve 0.8, 25 of 100
            // stamina gives fraction 0.25 and 6 × (1 + 0.75 × 0.8) = 9.6.
            float regen = snapshot.StaminaRegen
                        * (1f + (1f - fraction) * snapshot.StaminaCurve);
            // Partners outside the fallen-warrior rules get the default curve unscaled by
            // StaminaRecoveryRate.
            if (!FallenRulesEnabled(partner.Actor))
            {
                return regen;
            }

            // Constant mode ignores the snapshot and uses 9; Reverted mode makes regen grow as
            // stamina fills, so the example above gives 6 × (1 + 0.25 × 0.8) = 7.2.
            if (StaminaRegenCurve.Value == StaminaRegenCurveMode.Constant)
            {
                regen = 9f;
            }
            else if (StaminaRegenCurve.Value == StaminaRegenCurveMode.Reverted)
            {
                regen = snapshot.StaminaRegen * (1f + fraction * snapshot.StaminaCurve);
            }

            // Every fallen-warrior result, default curve included, is scaled by the recovery rate
            // clamped to 0–10.
            return regen * Mathf.Clamp(StaminaRecoveryRate.Value, 0f, 10f);
        }

        internal static bool HasStamina(Partner partner, float amount)
        {
            // With infinite stamina any finite cost is affordable.
            if (partner.Data.InfiniteStamina)
            {
                return DefenseRules.Finite(amount);
            }

            // A predicted value takes precedence; otherwise the owner reads its live stamina, and
            // other peers read the value stored in the ZDO, defaulting to 0.
            float current = partner.PredictedStamina
                            ?? (partner.View.IsOwner()
                                ? partner.Stamina
                                : partner.View.GetZDO().GetFloat(ZDOVars.s_stamina, 0f));
            // NaN or infinite values never pass.
            if (!DefenseRules.Finite(current) || !DefenseRules.Finite(amount))
            {
                return false;
            }

            if (!FallenRulesEnabled(partner.Actor)
                || !EnableNegativeStamina.Value
                || amount < 0f
                || IsSoulsLikeZeroFloorScope(partner.Actor))
            {
                // Strict comparison, so equal stamina and cost fail; e.g. 20 stamina can't pay a
                // cost of 20.
                return current > amount;
            }

            // Otherwise the negative-stamina gate decides, given the configured floor and gate
            // mode.
            return IsNegativeStaminaActionAllowed(
                current,
                amount,
                GetNegativeStaminaFloor(),
                NegativeStaminaActionGate.Value);
        }

        /// <summary>
        /// Returns the stamina left after spending; infinite stamina stays full, and the cost is
        /// scaled by Game.m_staminaRate first.
        /// </summary>
        internal static float AfterStaminaSpend(Partner partner, float amount)
        {
            if (partner.Data.InfiniteStamina)
            {
                return partner.Data.MaxStamina;
            }

            float spend = amount * Game.m_staminaRate;
            if (!FallenRulesEnabled(partner.Actor)
                || !EnableNegativeStamina.Value
                || spend <= 0f)
            {
                // Without negative stamina, or for zero or negative spends, stamina floors at 0.
                return Mathf.Max(0f, partner.Stamina - spend);
            }

            if (!IsSoulsLikeZeroFloorScope(partner.Actor))
            {
                // Negative stamina allowed: the result may drop as far as the configured negative
                // floor.
                return Mathf.Max(GetNegativeStaminaFloor(), partner.Stamina - spend);
            }

            // Zero-floor scope: stamina can't go below 0 or below its current negative value; e.g.
            // 8 minus 10 gives 0, and -5 minus 10 stays at -5.
            return Mathf.Max(Mathf.Min(0f, partner.Stamina), partner.Stamina - spend);
        }

        internal static void DamageArmorDurability(ItemDrop.ItemData item, float damage)
        {
            float before = item.m_durability;
            // Caps the loss at the durability left: 30 durability and 50 damage count as 30 taken;
            // a multiplier of 2 then gives max(0, 30 − 60) = 0.
            float taken = before - Mathf.Max(0f, before - damage);
            float multiplier;
            bool unbreakable;
            multiplier = GetDurabilityConsumptionMultiplier(item, out unbreakable);
            // Unbreakable items keep their durability unchanged.
            item.m_durability = unbreakable
                ? before
                : Mathf.Max(0f, before - taken * multiplier);
        }

        /// <summary>
        /// Callers must dispose the returned scope to undo the block-prefix state and restore the
        /// hit direction.
        /// </summary>
        internal static BlockScope BeginBlock(
            Humanoid actor,
            HitData hit,
            ItemDrop.ItemData item)
        {
            return new BlockScope(actor, hit, item);
        }

        internal static bool CostUsesTimedBlock(
            bool timed,
            Humanoid actor,
            Character attacker)
        {
            // When inactive the timed flag passes through unchanged.
            return Active
                ? PrepareBlockStaminaCost(timed, actor, attacker)
                : timed;
        }

        internal static float BlockCost(SEMan effects, float cost)
        {
            if (Active)
            {
                // The cost serves as both the input value and the ref output.
                FinalizeBlockStaminaCost(effects, cost, ref cost, false);
            }
            else
            {
                effects.ModifyBlockStaminaUsage(cost, ref cost, false);
            }

            return cost;
        }

        internal static bool WouldStagger(Humanoid actor, float damage)
        {
            if (!Active)
            {
                return VanillaWouldStagger(actor, damage);
            }

            // When active, the stagger prefix runs with its final argument true and may change
            // damage or decide the result itself; the vanilla check runs only if the prefix allows
            // the target.
            HyperArmorStaggerHitScopeState hyperArmor = default(HyperArmorStaggerHitScopeState);
            bool result = false;
            Exception scopeError = null;
            try
            {
                bool targetAllowed = CharacterAddStaggerDamagePrefix(
                    actor,
                    ref damage,
                    null,
                    ref result,
                    ref hyperArmor,
                    true);
                result = targetAllowed ? VanillaWouldStagger(actor, damage) : result;
                return result;
            }
            catch (Exception error)
            {
                scopeError = error;
                // The error is recorded so the finalizer sees it, then rethrown unchanged.
                throw;
            }
            finally
            {
                // Runs on success and on failure, so the hyper-armor scope opened by the prefix is
                // always closed.
                CharacterAddStaggerDamageFinalizer(
                    actor,
                    null,
                    result,
                    scopeError,
                    hyperArmor,
                    damage);
            }
        }

        private static bool VanillaWouldStagger(Humanoid actor, float damage)
        {
            // A zero or negative stagger factor means the actor never staggers.
            if (actor.m_staggerDamageFactor <= 0f)
            {
                return false;
            }

            // Status effects adjust the damage first; non-finite damage counts as a stagger. For
            // example, max health 100 and factor 0.4 give a threshold of 40, so 25 accumulated
            // plus 20 new staggers.
            actor.GetSEMan().ModifyStagger(damage, ref damage);
            return !DefenseRules.Finite(damage)
                   || CharacterStaggerDamageRef(actor) + damage
                   >= actor.GetMaxHealth() * actor.m_staggerDamageFactor;
        }

        internal static void ReportPredictionFailure(Exception error)
        {
            if (reportedFailure)
            {
                return;
            }

            // Only the first failure is logged; later failures are silent.
            reportedFailure = true;
            Log.LogWarning(
                "Sparring guard prediction unavailable; the partner attempts a legal dodge. " + error);
        }

        /// <summary>
        /// Block scope: enters the weapon-profile scope and block prefix on creation, and undoes
        /// both on Dispose.
        /// </summary>
        internal struct BlockScope : IDisposable
        {
            private BlockAttackPatchState state;
            private readonly WeaponProfileConfigScope profile;
            private readonly HitData hit;
            private readonly Vector3 direction;
            private bool disposed;

            internal BlockScope(
                Humanoid actor,
                HitData incoming,
                ItemDrop.ItemData item)
            {
                // Clears every field first, so the early return leaves a fully assigned struct
                // with a null profile.
                this = default(BlockScope);
                hit = incoming;
                // An inactive bridge starts out disposed, so Dispose does nothing and the null
                // profile is never touched.
                disposed = !Active;
                if (disposed)
                {
                    return;
                }

                // The incoming direction is saved so Dispose can restore it after the block prefix
                // has run.
                direction = incoming.m_dir;
                profile = EnterWeaponProfileConfigScope(item);
                try
                {
                    HumanoidBlockAttackPrefix(actor, incoming, incoming.GetAttacker(), ref state);
                }
                catch
                {
                    // If the prefix throws, the scope unwinds itself before rethrowing, since the
                    // caller never receives it.
                    Dispose();
                    throw;
                }
            }

            public void Dispose()
            {
                if (disposed)
                {
                    return;
                }

                // Marked disposed first so a second Dispose returns early.
                disposed = true;
                try
                {
                    HumanoidBlockAttackFinalizer(null, state);
                }
                finally
                {
                    // Runs even if the finalizer throws, so the hit direction and profile scope
                    // are always restored.
                    hit.m_dir = direction;
                    profile.Dispose();
                }
            }
        }
    }

    private sealed class DualWieldEffectConfig
    {
        public ConfigEntry<float> Scale;
        public ConfigEntry<float> PvpScale;
        public ConfigEntry<float> Total;
        public ConfigEntry<float> PvpTotal;
    }

    /// <summary>
    /// Swaps in the offhand strike's spawn-on-hit prefab and chance for the length of the attack
    /// call. The prefix runs first and the finalizer runs last among Harmony patches.
    /// </summary>
    private static class SdwHandSpawnPatches
    {
        [HarmonyPriority(Priority.First)]
        public static void Prefix(Attack __instance, bool __runOriginal, out SdwHandSpawnState __state)
        {
            __state = default(SdwHandSpawnState);
            // Does nothing if another prefix already cancelled the original, modifiers are
            // inactive, or this isn't an offhand attack.
            if (!__runOriginal || !WeaponModifiersActive || !IsSdwOffhandAttack(__instance))
            {
                return;
            }

            GameObject prefab;
            float chance;
            GetStrikeSpawn(__instance, __instance.GetWeapon(), out prefab, out chance);
            __state.Swapped = true;
            __state.Prefab = __instance.m_spawnOnHit;
            __state.Chance = __instance.m_spawnOnHitChance;
            __state.AppliedPrefab = prefab;
            __state.AppliedChance = chance;
            __instance.m_spawnOnHit = prefab;
            __instance.m_spawnOnHitChance = chance;
            if (ShouldLogDebug("WeaponEffects", "sdw-left-strike", 0.5f))
            {
                LogSdwLeftStrike(prefab, chance);
            }
        }

        [HarmonyPriority(Priority.Last)]
        public static Exception Finalizer(
            Attack __instance,
            Exception __exception,
            SdwHandSpawnState __state)
        {
            // Restores each field only if it still holds the value written by the prefix, so
            // changes other code made during the call are kept.
            if (__state.Swapped)
            {
                if (ReferenceEquals(__instance.m_spawnOnHit, __state.AppliedPrefab))
                {
                    __instance.m_spawnOnHit = __state.Prefab;
                }
                if (__instance.m_spawnOnHitChance.Equals(__state.AppliedChance))
                {
                    __instance.m_spawnOnHitChance = __state.Chance;
                }
            }

            return __exception;
        }
    }

    private readonly struct ElementalDamageSplit
    {
        public readonly float Fire;
        public readonly float Frost;
        public readonly float Lightning;
        public readonly float Poison;
        public readonly float Spirit;

        public ElementalDamageSplit(
            float fire,
            float frost,
            float lightning,
            float poison,
            float spirit)
        {
            Fire = fire;
            Frost = frost;
            Lightning = lightning;
            Poison = poison;
            Spirit = spirit;
        }
    }

    /// <summary>
    /// Prefixes capture durability state for the items a call can wear down, and the shared
    /// finalizer applies it once the call ends, even after an exception.
    /// </summary>
    private static class DurabilityPatches
    {
        public static void AttackDurabilityPrefix(Attack __instance, ref DurabilityPatchState __state)
        {
            // An alternate-ray pass re-enters the attack method; the two passes are one
            // user swing, so only the effective attack ticks durability.
            if (AlternateEnvironmentHitRayPassDepth > 0)
            {
                // A null state lets the finalizer treat the nested pass as a no-op.
                __state = null;
                return;
            }

            __state = CaptureDurabilityState(new[] { __instance?.GetWeapon() });
        }

        public static void SingleItemDurabilityPrefix(
            ItemDrop.ItemData toolItem,
            ref DurabilityPatchState __state)
        {
            __state = CaptureDurabilityState(new[] { toolItem });
        }

        public static void BlockDurabilityPrefix(Humanoid __instance, ref DurabilityPatchState __state)
        {
            // Prefers the left-hand item, else the current weapon; a null Humanoid gives a null
            // item.
            ItemDrop.ItemData item = __instance != null
                ? HumanoidLeftItemRef(__instance) ?? __instance.GetCurrentWeapon()
                : null;
            __state = CaptureDurabilityState(new[] { item });
        }

        public static void ArmorDurabilityPrefix(Player __instance, ref DurabilityPatchState __state)
        {
            if (__instance == null)
            {
                __state = null;
                return;
            }

            // Captures all four armor slots together, so one hit can be handled across the whole
            // set.
            __state = CaptureDurabilityState(new[]
            {
                HumanoidChestItemRef(__instance),
                HumanoidLegItemRef(__instance),
                HumanoidHelmetItemRef(__instance),
                HumanoidShoulderItemRef(__instance)
            });
        }

        public static void GetPlaceDurabilityPostfix(ItemDrop.ItemData tool, ref float __result)
        {
            // Leaves zero or negative costs alone, and applies nothing while the mod is inactive
            // unless the tool is cheat-fest gear.
            if (tool is null || __result <= 0f
                || (!ModActive && !IsCheatFestGear(tool)))
            {
                return;
            }

            float multiplier;
            bool unbreakable;
            multiplier = GetDurabilityConsumptionMultiplier(tool, out unbreakable);
            // Unbreakable tools cost nothing; otherwise the cost is scaled by the consumption
            // multiplier.
            __result = unbreakable ? 0f : __result * multiplier;
        }

        public static Exception DurabilityFinalizer(
            Exception __exception,
            DurabilityPatchState __state)
        {
            ApplyDurabilityState(__state);
            return __exception;
        }
    }

    private static class FallenWarriorRollStartPatches
    {
        [HarmonyPriority(Priority.First)]
        internal static bool Prefix(
            Humanoid __instance,
            bool secondaryAttack,
            ref bool __result,
            bool __runOriginal,
            out Scope __state)
        {
            // A default scope has Open false, so the finalizer restores nothing unless the prefix
            // reaches the end.
            __state = default(Scope);
            // Attacks outside a fallen warrior's roll are left to the original method.
            if (!__runOriginal
                || !IsGcoFallenWarrior(__instance)
                || !__instance.InDodge())
            {
                return true;
            }

            AnimatorStateInfo info;
            // During a roll the attack starts only if every condition passes: the owner is
            // grounded and not staggering, the invincible part of the roll has ended, and the
            // recovery delay is over. Otherwise the original is skipped and the call reports
            // false.
            if (!ModActive
                || AttackCancelsRollRecovery?.Value != true
                || !__instance.IsOwner()
                || !__instance.IsOnGround()
                || __instance.IsStaggering()
                || __instance.IsDodgeInvincible()
                || !TryGetFallenRollState(__instance, out info)
                || info.normalizedTime < RollInvincibilityEndNormalized
                || !IsRollRecoveryAttackDelayOver(__instance, secondaryAttack))
            {
                __result = false;
                return false;
            }

            __state.Open = true;
            // The previous cancel actor is saved so nested calls restore it in order.
            __state.Previous = FallenRollCancelActor;
            FallenRollCancelActor = __instance;
            RestoreDodgeAnimationSpeedTweaks(__instance);
            return true;
        }

        [HarmonyPriority(Priority.Last)]
        internal static Exception Finalizer(
            Humanoid __instance,
            Scope __state,
            Exception __exception)
        {
            if (__state.Open)
            {
                // Restores the outer cancel actor, then refreshes the dodge state after the attack
                // attempt.
                FallenRollCancelActor = __state.Previous;
                UpdateFallenWarriorDodge(__instance);
            }

            return __exception;
        }

        internal struct Scope
        {
            internal bool Open;
            internal Humanoid Previous;
        }
    }

    private sealed class FallenDefenseState
    {
        internal DodgeMotion Dodge;
        internal float BaseCost;
    }

    private sealed class FallenJumpState
    {
        /// <summary>
        /// Time.fixedTime at which the jump invincibility window ends.
        /// </summary>
        internal float Until;
        internal bool FeedbackShown;
        internal ZNetView View;
    }

    private static class FallenJumpPatches
    {
        [HarmonyPriority(Priority.Last)]
        internal static void Prefix(
            Character __instance,
            bool __runOriginal,
            out JumpIFrameCallState __state)
        {
            // Entered is set before the movement checks, so a call can be entered without being
            // eligible.
            __state = default(JumpIFrameCallState);
            if (!__runOriginal
                || !IsGcoFallenWarrior(__instance)
                || !__instance.IsOwner()
                || JumpInvincibilityFrames?.Value != true
                || JumpInvincibilityLength() <= 0f)
            {
                return;
            }

            __state.Entered = true;
            // Jump timer and ground-touch values are saved so the finalizer can tell whether this
            // call actually started a jump.
            __state.JumpTimerBefore = CharacterJumpTimerRef(__instance);
            __state.GroundTouchBefore = CharacterLastGroundTouchRef(__instance);
            Vector3 direction = __instance.GetMoveDir();
            direction.y = 0f;
            if (!__instance.IsOnGround()
                || direction.sqrMagnitude <= 0.010000001f
                || __instance.InAttack()
                || HasActiveImmobilizingStatus(__instance.GetSEMan()))
            {
                return;
            }

            // Jump cost as equipment adjusts it; e.g. 10 usage with a movement modifier of 0.1 and
            // a jump modifier of 0.05 gives 10 × 0.95 = 9.5 before status effects.
            float cost = __instance.m_jumpStaminaUsage
                         * (1f - __instance.GetEquipmentMovementModifier()
                            + __instance.GetEquipmentJumpStaminaModifier());
            __instance.GetSEMan().ModifyJumpStaminaUsage(
                cost,
                ref cost,
                true);
            // Eligibility needs enough stamina for the jump plus the extra invincibility cost.
            __state.Eligible = __instance.HaveStamina(
                cost * Game.m_moveStaminaRate + JumpInvincibilityExtraStamina());
        }

        [HarmonyPriority(Priority.Last)]
        internal static Exception Finalizer(
            Character __instance,
            Exception __exception,
            JumpIFrameCallState __state)
        {
            // Continues only if the call reset the jump timer to 0 and ground touch to 1 and they
            // weren't already there; any other case isn't a new jump.
            if (__exception != null
                || !__state.Entered
                || !__state.Eligible
                || CharacterJumpTimerRef(__instance) != 0f
                || CharacterLastGroundTouchRef(__instance) != 1f
                || (__state.JumpTimerBefore == 0f
                    && __state.GroundTouchBefore == 1f))
            {
                return __exception;
            }

            FallenJumpState state;
            // Per-character state is created once, with the feedback RPC registered on the
            // character's view at that time.
            if (!FallenJumpStates.TryGetValue(__instance, out state))
            {
                state = new FallenJumpState
                {
                    View = CharacterNViewRef(__instance)
                };
                FallenJumpStates[__instance] = state;
                Character actor = __instance;
                state.View?.Register(
                    JumpDodgeFeedbackRpc,
                    _ => ShowFallenJumpFeedback(actor));
            }

            // Each new jump restarts the window and resets the feedback flag; the extra stamina is
            // charged only after the jump has happened.
            state.Until = Time.fixedTime + JumpInvincibilityLength();
            state.FeedbackShown = false;
            float extraStamina = JumpInvincibilityExtraStamina();
            if (extraStamina > 0f)
            {
                __instance.UseStamina(extraStamina);
            }

            UpdateFallenWarriorDodge(__instance);
            return __exception;
        }
    }

    private static partial class FallenMovementPatches
    {
        /// <summary>
        /// Saves each base speed and writes it scaled by its multiplier clamped to 0.05–10,
        /// recording both values; e.g. jog 7 at 1.2 becomes 8.4.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        internal static void Prefix(Character __instance, out FallenMovementState __state)
        {
            __state = default(FallenMovementState);
            if (!IsGcoFallenWarrior(__instance))
            {
                return;
            }

            __state.Entered = true;
            __state.Jog = __instance.m_speed;
            __state.Walk = __instance.m_walkSpeed;
            __state.Run = __instance.m_runSpeed;
            __state.Crouch = __instance.m_crouchSpeed;
            __instance.m_speed = __state.JogWritten =
                __state.Jog * Mathf.Clamp(PlayerJogSpeedMultiplier.Value, 0.05f, 10f);
            __instance.m_walkSpeed = __state.WalkWritten =
                __state.Walk * Mathf.Clamp(PlayerWalkSpeedMultiplier.Value, 0.05f, 10f);
            __instance.m_runSpeed = __state.RunWritten =
                __state.Run * Mathf.Clamp(PlayerRunSpeedMultiplier.Value, 0.05f, 10f);
            __instance.m_crouchSpeed = __state.CrouchWritten =
                __state.Crouch * Mathf.Clamp(PlayerCrouchSpeedMultiplier.Value, 0.05f, 10f);
        }
    }
}
