/*
 * Harmony hooks around Attack.DoAreaAttack and the projectile burst keep two static stacks in step
 * with each native call: the attack-hit contexts, and the incoming parry stagger sources with
 * their area-hit depth counter. Each prefix records in its __state what it pushed, and the postfix
 * and finalizer both send that state to one cleanup routine, which pops each item once and then
 * marks the state cleaned. For sledges the area prefix can skip the native area attack and either
 * redirect to the melee attack or run a direct hit ray. Otherwise it widens the attack ray for the
 * duration of the call and restores it afterwards. The rest of the file binds, resolves and resets
 * per-category effect chance multipliers with PvE and PvP rows, and records the attack in progress
 * when a character starts a new one.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

#pragma warning disable CS0414, CS0649

namespace ZendeTra
{
    public sealed partial class ZendeTraPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Harmony prefix: returning false skips the native DoAreaAttack, returning true lets it
        /// run. The return-false paths leave the state's pushed flags unset, so the later cleanup
        /// pops nothing for them. The direct-hit path pops its own context in its own finally
        /// block.
        /// </summary>
        public static bool AttackDoAreaAttackPrefix(Attack __instance, ref SledgeAreaAttackScaleState? __state)
        {
            // Cleared first so that when weapon modifiers are off the cleanup receives null and
            // returns at once.
            __state = null;
            if (!WeaponModifiersActive)
                return true;

            // Created before any branch so that every path taken while modifiers are on hands a
            // state object to the postfix and finalizer, including the paths that skip the native
            // call.
            __state = new SledgeAreaAttackScaleState(__instance);
            if (TryGetAttackContext(__instance, out Character attacker, out ItemDrop.ItemData weapon) && weapon != null)
            {
                WeaponCategory category = ClassifyWeaponForAttackContext(attacker, weapon, __instance);
                AttackRole attackRole = DetermineAttackRole(attacker, __instance, weapon);

                // Only fires for a sledge whose alternate moveset is active, on an attack flagged
                // SledgeAlternate, and only when either the resolved role or the runtime role
                // stored on the attack is Secondary.
                if (category == WeaponCategory.Sledge
                    && IsSledgeAlternateMovesetActiveForWeapon(weapon)
                    && HasAttackFlag(__instance, AttackRuntimeFlags.SledgeAlternate)
                    && (attackRole == AttackRole.Secondary
                        || (TryGetAttackRole(__instance, out AttackRole runtimeRole)
                            && runtimeRole == AttackRole.Secondary)))
                {
                    // The short-circuit means DoMeleeAttack runs only after validation succeeds.
                    // Either way the method returns false, so the native area attack never runs
                    // for this case.
                    bool alternateSecondaryValid = TryValidateAlternateSledgeSecondaryAttack(__instance, out string alternateSecondaryFailure);
                    bool alternateSecondaryInvoked = alternateSecondaryValid
                        && TryInvokeAttackDoMeleeAttack(__instance);
                    // Logging goes through TryBeginDebugLog, keyed on the attacker's instance id
                    // and the attack object's identity hash, so repeated calls for the same attack
                    // can be held back.
                    if (DebugSledgeAlternate()
                        && TryBeginDebugLog(
                            "sledge-alt:" + string.Format(
                                "secondary-doarea-redirect:{0}:{1}",
                                attacker.GetInstanceID(),
                                RuntimeHelpers.GetHashCode(__instance)),
                            CloseRangeMinimumRadius))
                    {
                        Log.LogInfo(
                            "[GCO SledgeAlt] "
                            + string.Format(
                                "Suppressed an unexpected native DoAreaAttack dispatch for alternate-sledge Secondary and redirected to native DoMeleeAttack. valid={0}, invoked={1}, failure='{2}', attack={3}.",
                                alternateSecondaryValid,
                                alternateSecondaryInvoked,
                                alternateSecondaryFailure ?? string.Empty,
                                DescribeAttackForSledgeDebug(__instance)));
                    }

                    // Suppresses the native area attack whether or not the melee redirect was
                    // invoked.
                    return false;
                }

                // Only whether direct hit-ray settings exist matters here, so all four out values
                // are discarded.
                if (TryGetAlternateSledgeDirectHitRaySettings(
                    __instance,
                    attacker,
                    weapon,
                    category,
                    attackRole,
                    out _,
                    out _,
                    out _,
                    out _))
                {
                    if (DebugSledgeAlternate()
                        && TryBeginDebugLog(
                            "sledge-alt:" + string.Format(
                                "doarea-direct:{0}:{1}",
                                attacker.GetInstanceID(),
                                RuntimeHelpers.GetHashCode(__instance)),
                            0.05f))
                    {
                        Log.LogInfo(
                            "[GCO SledgeAlt] "
                            + string.Format(
                                "DoAreaAttack fallback reached for alternate sledge direct role={0}; suppressing AOE trigger/effects and invoking the dedicated normal hit-ray route. running={1}, chain={2}, attack={3}.",
                                attackRole,
                                HasAttackFlag(__instance, AttackRuntimeFlags.Running),
                                ResolvePrimaryChainRole(__instance),
                                DescribeAttackForSledgeDebug(__instance)));
                    }

                    // The order matters: the trigger shape is applied first, then the hit context
                    // is pushed, and only then is a hit-stop context opened for attackers under
                    // player combat rules, so the hit ray sees all three.
                    ApplyAlternateSledgeTriggerShapeIfNeeded(__instance, attacker, weapon, category, attackRole);
                    bool attackContextPushed = PushAttackHitContext(__instance);
                    if (UsesPlayerCombatRules(attacker))
                        BeginMeleeHitStopContext(attacker, ResolveAttackSettingsCategory(__instance, category, attackRole), attackRole, __instance);
                    try
                    {
                        // The handled result is only used in the log below. The method returns
                        // false whatever it is.
                        bool handled = TryRunAlternateSledgeDirectHitRay(
                            __instance,
                            attacker,
                            weapon,
                            category,
                            attackRole);

                        if (DebugSledgeAlternate()
                            && TryBeginDebugLog(
                                "sledge-alt:" + string.Format(
                                    "doarea-direct-result:{0}:{1}",
                                    attacker.GetInstanceID(),
                                    RuntimeHelpers.GetHashCode(__instance)),
                                0.05f))
                        {
                            Log.LogInfo(
                                "[GCO SledgeAlt] "
                                + string.Format(
                                    "DoAreaAttack fallback used dedicated direct hit ray; role={0}, running={1}, handled={2}, chain={3}.",
                                    attackRole,
                                    HasAttackFlag(
                                        __instance,
                                        AttackRuntimeFlags.Running),
                                    handled,
                                    ResolvePrimaryChainRole(
                                        __instance)));
                        }
                    }
                    finally
                    {
                        // The pop depends on whether the push succeeded. Hyper armor and the
                        // hit-stop context are ended even if the hit ray throws.
                        if (attackContextPushed)
                            PopAttackHitContext();
                        EndHyperArmorAtHitRayEnd(__instance, "AlternateSledgeFallbackDirectHitRay");
                        EndMeleeHitStopContext(__instance, []);
                    }

                    // The direct hit ray replaces the native area attack entirely.
                    return false;
                }

                // Native sledge area route: the ray widths on the Attack instance are scaled here
                // and put back by RestoreScale during cleanup.
                if (category == WeaponCategory.Sledge)
                {
                    // A missing config entry means 1, and the value is clamped to 0..20. For
                    // example, with 1.5 a base width of 2 becomes 3 and a character extra of 0.5
                    // becomes 0.75.
                    float multiplier = SledgeSlamAoeRadiusMultiplier == null
                        ? 1f
                        : Mathf.Clamp(SledgeSlamAoeRadiusMultiplier.Value, 0f, 20f);
                    float baseRadius = __instance.m_attackRayWidth;
                    float characterRadius = __instance.m_attackRayWidthCharExtra;
                    // Near 1 nothing is written and no restore is recorded, so the cleanup has
                    // nothing to undo.
                    if (!Mathf.Approximately(multiplier, 1f))
                    {
                        // The Max keeps the widths non-negative even if the stored base values are
                        // negative.
                        __instance.m_attackRayWidth = Mathf.Max(0f, baseRadius * multiplier);
                        __instance.m_attackRayWidthCharExtra = Mathf.Max(0f, characterRadius * multiplier);
                        // The unscaled widths are saved so the cleanup can write them back after
                        // the native call, which keeps the scaling from compounding across calls.
                        __state.SetScaleRestore(baseRadius, characterRadius);
                    }

                    if (DebugSledgeAlternate()
                        && TryBeginDebugLog(
                            "sledge-alt:" + string.Format(
                                "doarea-native:{0}:{1}",
                                attacker.GetInstanceID(),
                                RuntimeHelpers.GetHashCode(__instance)),
                            0.05f))
                    {
                        Log.LogInfo(
                            "[GCO SledgeAlt] "
                            + string.Format(
                                "Native sledge Area route selected: role={0}, radiusMultiplier={1}, baseRadius={2}->{3}, characterExtraRadius={4}->{5}, alternateMarked={6}, chain={7}, attack={8}.",
                                attackRole,
                                multiplier.ToString(CultureInfo.InvariantCulture),
                                baseRadius.ToString(CultureInfo.InvariantCulture),
                                __instance.m_attackRayWidth.ToString(CultureInfo.InvariantCulture),
                                characterRadius.ToString(CultureInfo.InvariantCulture),
                                __instance.m_attackRayWidthCharExtra.ToString(CultureInfo.InvariantCulture),
                                HasAttackFlag(__instance, AttackRuntimeFlags.SledgeAlternate),
                                ResolvePrimaryChainRole(__instance),
                                DescribeAttackForSledgeDebug(__instance)));
                    }
                }
            }

            // Attack.DoAreaAttack can throw; the finalizer keeps this push/pop balanced even then.
            __state.AttackHitContextPushed = PushAttackHitContext(__instance);
            // Pushes the Area stagger source and increments the area-hit depth. The flag set next
            // tells the cleanup to exit this scope.
            EnterAttackAreaHitScope();
            __state.IncomingParrySourcePushed = true;
            // Hyper armor is ended at hit-ray end in the cleanup, after the native area attack has
            // run.
            __state.ShouldEndHyperArmorAtHitRayEnd = true;
            // Lets the native DoAreaAttack run inside the contexts pushed above.
            return true;
        }

        // One owner for DoAreaAttack's normal and exceptional exits.
        private static void CleanupAttackDoAreaScope(
            Attack __instance,
            SledgeAreaAttackScaleState? state,
            bool completedNormally)
        {
            // Harmony runs the postfix only on normal completion but the finalizer always. On a
            // normal exit this routine is therefore called twice, and the Cleaned check turns the
            // second call into a no-op.
            if (state == null || state.Cleaned)
                return;

            try
            {
                // The enemy rotation lock applies only when the native call finished normally. Any
                // exception it throws is swallowed so the teardown below still runs.
                if (completedNormally
                    && TryGetAttackContext(__instance, out Character attacker, out ItemDrop.ItemData _))
                {
                    LockEnemyRotationAfterHitRayIfConfigured(__instance, attacker, "DoAreaAttack");
                }
            }
            catch
            {
            }
            finally
            {
                // Each teardown step has its own try so that one failure does not skip the rest.
                // The order is: pop the hit context, exit the area scope, end hyper armor, restore
                // the ray widths.
                if (state.AttackHitContextPushed)
                {
                    try
                    {
                        PopAttackHitContext();
                    }
                    catch
                    {
                    }
                }

                if (state.IncomingParrySourcePushed)
                {
                    try
                    {
                        ExitAttackAreaHitScope();
                    }
                    catch
                    {
                    }
                }

                if (state.ShouldEndHyperArmorAtHitRayEnd)
                {
                    try
                    {
                        EndHyperArmorAtHitRayEnd(__instance, "DoAreaAttack");
                    }
                    catch
                    {
                    }
                }

                try
                {
                    state.RestoreScale();
                }
                catch
                {
                }

                // Marked cleaned even when some step threw, so a second call cannot pop the shared
                // stacks again.
                state.Cleaned = true;
            }
        }

        /// <summary>
        /// Normal-exit path; the rotation lock can apply here.
        /// </summary>
        public static void AttackDoAreaAttackPostfix(Attack __instance, SledgeAreaAttackScaleState? __state)
        {
            CleanupAttackDoAreaScope(__instance, __state, completedNormally: true);
        }

        /// <summary>
        /// Returning __exception unchanged lets any exception propagate; under Harmony's finalizer
        /// rules, returning null would suppress it.
        /// </summary>
        public static Exception? AttackDoAreaAttackFinalizer(
            Attack __instance,
            Exception? __exception,
            SledgeAreaAttackScaleState? __state)
        {
            CleanupAttackDoAreaScope(__instance, __state, completedNormally: false);
            return __exception;
        }

        /// <summary>
        /// Stores a state only when a hit context was actually pushed. Otherwise __state stays null
        /// and the cleanup does nothing.
        /// </summary>
        private static void AttackFireProjectileBurstPrefix(Attack __instance, ref AttackEventPatchState? __state)
        {
            __state = null;
            if (!WeaponModifiersActive)
                return;

            var state = new AttackEventPatchState
            {
                AttackHitContextPushed = PushAttackHitContext(__instance)
            };
            if (state.AttackHitContextPushed)
                __state = state;
        }

        private static void CleanupAttackFireProjectileBurstScope(AttackEventPatchState? state)
        {
            if (state == null || state.Cleaned)
                return;

            // Set before popping, so the finalizer call that follows the postfix cannot pop a
            // second time.
            state.Cleaned = true;
            if (state.AttackHitContextPushed)
                PopAttackHitContext();
        }

        /// <summary>
        /// Per-projectile base stamina cost is ended only here, on normal completion. The finalizer
        /// path pops the hit context but does not end it.
        /// </summary>
        private static void AttackFireProjectileBurstPostfix(Attack __instance, AttackEventPatchState? __state)
        {
            CleanupAttackFireProjectileBurstScope(__state);
            EndPerProjectileBaseStaminaCost(__instance);
        }

        private static Exception? AttackFireProjectileBurstFinalizer(Exception? __exception, AttackEventPatchState? __state)
        {
            // Same idempotent cleanup as the postfix. The exception is returned unchanged so it
            // still propagates.
            CleanupAttackFireProjectileBurstScope(__state);
            return __exception;
        }

        /// <summary>
        /// Returns true only when a context was pushed, and callers use that result to decide
        /// whether to pop. It returns false when modifiers are off or when no owning character and
        /// weapon are found for the attack.
        /// </summary>
        private static bool PushAttackHitContext(Attack __instance)
        {
            if (!WeaponModifiersActive)
                return false;
            if (!TryGetAttackHitOwner(__instance, out Character attacker, out ItemDrop.ItemData weapon))
                return false;

            WeaponCategory category = ClassifyWeaponForAttackContext(attacker, weapon, __instance);
            AttackRole attackRole = DetermineAttackRole(attacker, __instance, weapon);
            // The classified category is replaced by the settings category for this role, so every
            // hit read under this context uses the settings category.
            category = ResolveAttackSettingsCategory(__instance, category, attackRole);
            // Whether the attack started airborne is captured once, when the context is pushed.
            bool airborne = GetAttackStartedAirborne(attacker, __instance);
            var hitContext = new AttackRuntimeState(category, attackRole, __instance, airborne);
            // The stack is created lazily on the first push.
            CurrentAttackHitContexts ??= new Stack<AttackRuntimeState>();
            CurrentAttackHitContexts.Push(hitContext);
            return true;
        }

        /// <summary>
        /// Tolerates a null or empty stack, so an unmatched pop does nothing instead of throwing.
        /// </summary>
        private static void PopAttackHitContext()
        {
            if (CurrentAttackHitContexts == null || CurrentAttackHitContexts.Count == 0)
                return;

            CurrentAttackHitContexts.Pop();
        }

        private static void PushIncomingParryStaggerSource(IncomingParryStaggerSource source)
        {
            CurrentIncomingParryStaggerSources ??= new Stack<IncomingParryStaggerSource>();
            CurrentIncomingParryStaggerSources.Push(source);
        }

        private static void PopIncomingParryStaggerSource()
        {
            if (CurrentIncomingParryStaggerSources == null || CurrentIncomingParryStaggerSources.Count == 0)
                return;

            CurrentIncomingParryStaggerSources.Pop();
        }

        /// <summary>
        /// With no source pushed, hits are reported as None.
        /// </summary>
        private static IncomingParryStaggerSource GetCurrentIncomingParryStaggerSource()
        {
            return CurrentIncomingParryStaggerSources == null || CurrentIncomingParryStaggerSources.Count == 0
                ? IncomingParryStaggerSource.None
                : CurrentIncomingParryStaggerSources.Peek();
        }

        /// <summary>
        /// The depth counter moves with the source stack, so nested area attacks each add one
        /// level.
        /// </summary>
        private static void EnterAttackAreaHitScope()
        {
            PushIncomingParryStaggerSource(IncomingParryStaggerSource.Area);
            CurrentAttackAreaHitDepth++;
        }

        private static void ExitAttackAreaHitScope()
        {
            // The depth never goes below zero, even if exits outnumber enters.
            if (CurrentAttackAreaHitDepth > 0)
                CurrentAttackAreaHitDepth--;

            PopIncomingParryStaggerSource();
        }

        /// <summary>
        /// A hit counts as the attack's own area hit only while at least one area scope is open and
        /// the source is Area.
        /// </summary>
        private static bool IsAttackOwnAreaHit(IncomingParryStaggerSource source)
        {
            return source == IncomingParryStaggerSource.Area && CurrentAttackAreaHitDepth > 0;
        }

        /// <summary>
        /// Succeeds only when the top context belongs to the attacker and its category matches
        /// under SamePublicWeaponCategory.
        /// </summary>
        private static bool TryGetCurrentHitAttackContext(
            Character? attacker,
            WeaponCategory category,
            out AttackRuntimeState context)
        {
            return TryGetCurrentHitOrigin(attacker, out context)
                && SamePublicWeaponCategory(context.Category, category);
        }

        /// <summary>
        /// Looks only at the top of the context stack. When this returns false, the out value may
        /// still hold the peeked context, so callers must ignore it.
        /// </summary>
        private static bool TryGetCurrentHitOrigin(
            Character? attacker,
            out AttackRuntimeState context)
        {
            context = default;
            if (CurrentAttackHitContexts == null || CurrentAttackHitContexts.Count == 0)
                return false;

            context = CurrentAttackHitContexts.Peek();
            if (context.AttackInstance == null)
                return false;

            // The stored instance may be an Attack or some other attack object. For other objects
            // the owner lookup supplies the character, or null.
            Character? contextCharacter = context.AttackInstance is Attack contextAttack
                ? AttackCharacterRef(contextAttack)
                : TryGetAttackOwner(context.AttackInstance, out Character owner) ? owner : null;
            // A null attacker matches any context. A non-null attacker must equal the context's
            // character, so an unresolved owner fails the match.
            return attacker == null || contextCharacter == attacker;
        }

        private static void EndHyperArmorAtHitRayEnd(Attack __instance, string source)
        {
            if (!WeaponModifiersActive)
                return;
            if (!TryGetAttackContext(__instance, out Character character, out _))
                return;
            // No-op for an SDW-category attack while its hitbox event is still in progress, so
            // hyper armor is not ended mid-event.
            if (TryGetAttackCategory(__instance, out WeaponCategory category)
                && IsSdwCategory(category)
                && HasAttackFlag(__instance, AttackRuntimeFlags.HitboxEventInProgress))
            {
                return;
            }
            // Only for characters under player combat rules: the attack is marked as finished at
            // hit-ray end, then the BeforeHitRayEnd and PercentToHitRayEnd hyper armor windows are
            // ended in that order.
            if (UsesPlayerCombatRules(character))
            {
                MarkHitRayEndHyperArmorCompleted(__instance);
                EndHyperArmorForAttack(
                    character,
                    __instance,
                    HyperArmorMode.BeforeHitRayEnd);
                EndHyperArmorForAttack(
                    character,
                    __instance,
                    HyperArmorMode.PercentToHitRayEnd);
            }
        }

        /// <summary>
        /// Starts from neutral values (1, 1, false, false) and keeps them when the settings
        /// category falls outside the table or has no row for the chosen slot. The dual-wield step
        /// may still adjust them and set the basis flags.
        /// </summary>
        private static void ReadAttackEffectChanceScales(
            Character? character,
            Attack? attack,
            ItemDrop.ItemData? weapon,
            WeaponCategory category,
            out float scale,
            out float pvpScale,
            out bool primaryBasis,
            out bool pvpPrimaryBasis)
        {
            scale = 1f;
            pvpScale = 1f;
            primaryBasis = false;
            pvpPrimaryBasis = false;
            AttackRole role = DetermineAttackRole(character, attack, weapon);
            WeaponCategory settings = ResolveAttackSettingsCategory(attack, category, role);
            var categoryIndex = (int)settings;
            // A range check on the enum value used as an index. The same index is then used for
            // the dual-wield table.
            if (categoryIndex < 0 || categoryIndex >= AttackEffectChanceTable.Length)
                return;
            AttackEffectChanceConfig? config = AttackEffectChanceTable[categoryIndex];
            if (config != null)
            {
                int slot = AttackEffectSlotIndex(attack, settings, role, config);
                ConfigEntry<float>? chanceRow = config.Pve[slot];
                if (chanceRow != null)
                {
                    scale = NormalizeWeaponEffectMultiplier(chanceRow.Value);
                    // The PvP scale comes from EffectRowValue given both rows, with the PvE row as
                    // the fallback source.
                    pvpScale = NormalizeWeaponEffectMultiplier(EffectRowValue(chanceRow, config.Pvp[slot], true));
                }
            }

            // Dual-wield scaling runs even when the effect chance config is null. In that case a
            // null config is passed on.
            DualWieldEffectConfig? dualWield = DualWieldEffectTable[categoryIndex];
            if (dualWield != null)
            {
                ApplyDualWieldEffectScales(
                    character,
                    attack,
                    role,
                    config,
                    dualWield,
                    ref scale,
                    ref pvpScale,
                    out primaryBasis,
                    out pvpPrimaryBasis);
            }
        }

        /// <summary>
        /// Slot priority is Jump (6), then Roll (7), then Running (5), then the role. A movement
        /// slot is chosen only when its row is bound, the attack carries the flag and the feature
        /// is enabled for the category. For example, a running Secondary with running attacks
        /// disabled falls back to slot 4.
        /// </summary>
        private static int AttackEffectSlotIndex(Attack? attack, WeaponCategory settings, AttackRole role, AttackEffectChanceConfig config)
        {
            if (config.Pve[6] != null
                && HasAttackFlag(attack, AttackRuntimeFlags.Jump)
                && IsWeaponFeatureEnabled(settings, ModFeature.JumpAttacks))
            {
                return 6;
            }
            if (config.Pve[7] != null
                && HasAttackFlag(attack, AttackRuntimeFlags.Roll)
                && IsWeaponFeatureEnabled(settings, ModFeature.RollAttacks))
            {
                return 7;
            }
            if (config.Pve[5] != null
                && HasAttackFlag(attack, AttackRuntimeFlags.Running)
                && IsWeaponFeatureEnabled(settings, ModFeature.RunningAttacks))
            {
                return 5;
            }
            // These numbers are the same indices that BindAttackEffectChanceRows uses when it
            // casts to AttackEffectSlot.
            return role switch
            {
                AttackRole.Primary2 => 1,
                AttackRole.Primary3 => 2,
                AttackRole.Primary4 => 3,
                AttackRole.Secondary => 4,
                _ => 0
            };
        }

        private static WeaponEffectChanceRule ScaleWeaponEffectChanceRule(
            WeaponEffectChanceRule rule,
            float scale)
        {
            // Returns the same instance for a null rule or a scale of exactly 1, so the common
            // case allocates nothing.
            if (rule == null || scale == 1f)
                return rule;

            // Base is multiplied directly, while each conditional chance is scaled and clamped.
            // Overrides, duration and damage carry over unchanged. For example, Base 0.2 at 1.5
            // gives 0.3, and a Wet chance of 0.8 at 1.5 gives 1.
            return new WeaponEffectChanceRule(
                rule.Base * scale,
                ScaleWeaponEffectConditionChance(rule.Wet, scale),
                ScaleWeaponEffectConditionChance(rule.Staggered, scale),
                ScaleWeaponEffectConditionChance(rule.Unaware, scale),
                rule.Overrides,
                rule.Duration,
                rule.Damage);
        }

        /// <summary>
        /// For example, 0.4 scaled by 3 gives 1.2, which is clamped to 1.
        /// </summary>
        private static float ScaleWeaponEffectConditionChance(float chance, float scale)
        {
            // Preserve the native unset sentinel. Scaling -1 would turn an unset row into zero.
            return chance < 0f ? chance : Mathf.Clamp01(chance * scale);
        }

        /// <summary>
        /// With goo false every slot returns 1, which is the vanilla value. With goo true the value
        /// depends on the slot and category.
        /// </summary>
        private static float DefaultAttackEffectChanceMultiplier(
            WeaponCategory category,
            AttackEffectSlot slot,
            bool goo)
        {
            if (!goo)
                return 1f;
            // Roll takes the value of the Secondary or Primary1 slot of its source category.
            // Because that slot is never Roll, the recursion stops after one step.
            if (slot == AttackEffectSlot.Roll)
            {
                return DefaultAttackEffectChanceMultiplier(
                    RollDefaultSourceCategory(category),
                    DefaultRollAttackUsed(category) == RunningAttackUsed.Secondary
                        ? AttackEffectSlot.Secondary
                        : AttackEffectSlot.Primary1,
                    goo: true);
            }
            // Running attacks of the listed categories default to 1.15, and all others to 1.
            if (slot == AttackEffectSlot.Running)
            {
                return category is WeaponCategory.TwoHandedSword
                    or WeaponCategory.TwoHandedAxe
                    or WeaponCategory.SledgeAlt
                    or WeaponCategory.DualAxes
                    or WeaponCategory.Atgeir
                    or WeaponCategory.OneHandedSword
                    or WeaponCategory.OneHandedAxe
                    or WeaponCategory.Club
                    or WeaponCategory.Knife
                    or WeaponCategory.DualKnives
                    or WeaponCategory.Spear
                    or WeaponCategory.Unarmed
                    or WeaponCategory.SpearAlt
                    ? 1.15f
                    : 1f;
            }
            // Jump attacks return the AtgeirGripFromButtMeters value for dual-wield categories,
            // the GcoEnabledParryBaseBonus value for the listed heavy and polearm categories, and
            // 1 otherwise.
            if (slot == AttackEffectSlot.Jump)
            {
                return IsSmoothbrainDualWieldCategory(category)
                    ? AtgeirGripFromButtMeters
                    : category is WeaponCategory.TwoHandedSword
                        or WeaponCategory.TwoHandedAxe
                        or WeaponCategory.Sledge
                        or WeaponCategory.SledgeAlt
                        or WeaponCategory.DualAxes
                        or WeaponCategory.Atgeir
                        or WeaponCategory.SpearAlt
                        ? GcoEnabledParryBaseBonus
                        : 1f;
            }
            // All primary slots and dual-wield secondaries stay at 1. Unarmed secondaries default
            // to 0.
            if (slot != AttackEffectSlot.Secondary || IsSmoothbrainDualWieldCategory(category))
                return 1f;
            return category switch
            {
                WeaponCategory.TwoHandedAxe or WeaponCategory.SledgeAlt => AtgeirGripFromButtMeters,
                WeaponCategory.Unarmed => 0f,
                _ => GcoEnabledParryBaseBonus,
            };
        }

        /// <summary>
        /// SledgeAlt and SpearAlt are bound alongside their base categories, each in its own
        /// section. Feature resets are registered last because that step reads the table filled
        /// here.
        /// </summary>
        private void BindAttackEffectChanceRows()
        {
            foreach (KeyValuePair<WeaponCategory, WeaponEffectConfig> pair in WeaponEffectConfigs)
            {
                BindAttackEffectChanceRows(pair.Key, pair.Value.Section);
                if (pair.Key == WeaponCategory.Sledge)
                    BindAttackEffectChanceRows(WeaponCategory.SledgeAlt, WeaponFeatureSection("Sledge - Alt Moveset", "Effects"));
                else if (pair.Key == WeaponCategory.Spear)
                    BindAttackEffectChanceRows(WeaponCategory.SpearAlt, WeaponFeatureSection(SpearAltSection, "Effects"));
            }

            AddAttackEffectChanceRowsToFeatureResets();
        }

        /// <summary>
        /// A fresh config replaces any earlier one for the category. Slots without a row stay null,
        /// and every reader checks for that null.
        /// </summary>
        private void BindAttackEffectChanceRows(WeaponCategory category, string section)
        {
            var config = new AttackEffectChanceConfig();
            AttackEffectChanceTable[(int)category] = config;
            for (var index = 0; index < 8; index++)
            {
                var slot = (AttackEffectSlot)index;
                if (!HasAttackEffectChanceRow(category, slot))
                    continue;

                string keyPrefix = AttackEffectChanceKeyPrefix(category, slot);
                float recommended = DefaultAttackEffectChanceMultiplier(category, slot, goo: true);
                config.Pve[index] = BindConfig(
                    section,
                    keyPrefix + "EffectChanceMultiplier",
                    recommended,
                    DescribeAttackEffectChanceRow(category, slot, recommended));
                // -2 is the unset sentinel (same as PvE); any other value is a multiplier of its own.
                config.Pvp[index] = BindConfig(
                    section,
                    keyPrefix + "PvpEffectChanceMultiplier",
                    -2f,
                    DescribePvpAttackEffectChanceTwin(slot));
            }
        }

        /// <summary>
        /// Minimal ranged categories get only Primary1 plus whichever movement slots have attack
        /// configs. SledgeAlt has no Primary3, alternate and dual-wield categories have no
        /// Primary4, and SpearAlt has no Secondary.
        /// </summary>
        private static bool HasAttackEffectChanceRow(WeaponCategory category, AttackEffectSlot slot)
        {
            bool full = !IsMinimalRangedConfigCategory(category);
            return slot switch
            {
                AttackEffectSlot.Primary1 => true,
                AttackEffectSlot.Primary2 => full,
                AttackEffectSlot.Primary3 => full
                    && category != WeaponCategory.SledgeAlt,
                AttackEffectSlot.Primary4 => full
                    && !IsAlternateMovesetCategory(category)
                    && !IsSmoothbrainDualWieldCategory(category),
                AttackEffectSlot.Secondary => full
                    && category != WeaponCategory.SpearAlt,
                AttackEffectSlot.Running => RunningAttackConfigs.ContainsKey(category),
                AttackEffectSlot.Jump => JumpAttackConfigs.ContainsKey(category),
                _ => RollAttackConfigs.ContainsKey(category),
            };
        }

        /// <summary>
        /// Movement slots use fixed key prefixes. The other slots use the category's role prefix,
        /// with Primary1 as the fallback.
        /// </summary>
        private static string AttackEffectChanceKeyPrefix(WeaponCategory category, AttackEffectSlot slot)
        {
            return slot switch
            {
                AttackEffectSlot.Running => "RunningAttack",
                AttackEffectSlot.Jump => "JumpAttack",
                AttackEffectSlot.Roll => "RollAttack",
                AttackEffectSlot.Primary2 => RoleConfigKeyPrefix(category, AttackRole.Primary2),
                AttackEffectSlot.Primary3 => RoleConfigKeyPrefix(category, AttackRole.Primary3),
                AttackEffectSlot.Primary4 => RoleConfigKeyPrefix(category, AttackRole.Primary4),
                AttackEffectSlot.Secondary => RoleConfigKeyPrefix(category, AttackRole.Secondary),
                _ => RoleConfigKeyPrefix(category, AttackRole.Primary1),
            };
        }

        private static string AttackEffectChanceSubject(AttackEffectSlot slot)
        {
            return slot switch
            {
                AttackEffectSlot.Roll => "the roll attack",
                AttackEffectSlot.Jump => "the jump attack",
                AttackEffectSlot.Running => "the running attack",
                _ => "this attack",
            };
        }

        private static string DescribeAttackEffectChanceRow(
            WeaponCategory category,
            AttackEffectSlot slot,
            float recommended)
        {
            string subject = AttackEffectChanceSubject(slot);
            // The two-handed axe's running and jump rows get their own note, and the first switch
            // arm below gives that note precedence over every other case.
            string axe = category == WeaponCategory.TwoHandedAxe && slot is
                AttackEffectSlot.Running or AttackEffectSlot.Jump
                    ? " Recommended " + recommended.ToString(CultureInfo.InvariantCulture)
                      + "; effect chance and attack damage are independently editable." : string.Empty;
            // The notes are chosen by comparing the recommended value with the same constants that
            // DefaultAttackEffectChanceMultiplier returns. A movement slot at 1 adds no note.
            string basis = slot switch
            {
                _ when axe.Length > 0 => axe,
                AttackEffectSlot.Roll or AttackEffectSlot.Jump or AttackEffectSlot.Running
                    => recommended != 1f
                        ? " Recommended " + recommended.ToString(CultureInfo.InvariantCulture)
                          + " matches its default damage relative to Primary 1."
                        : string.Empty,
                _ => recommended == 0f ? " Recommended 0: a kick never applies an effect."
                    : recommended == AtgeirGripFromButtMeters
                        ? " Recommended 0.75 for this secondary, 1.5 for other secondaries."
                    : recommended == GcoEnabledParryBaseBonus
                        ? " Recommended 1.5: a secondary applies effects more often (a 20% root becomes 30%)."
                    : slot == AttackEffectSlot.Secondary
                        && IsSmoothbrainDualWieldCategory(category)
                            ? " Recommended 1: Secondary effect total (Dual wield) shares the secondary's effects over its strikes."
                        : string.Empty,
            };
            // When the recommended value differs from 1, the vanilla value is stated separately.
            string reference = recommended == 1f
                ? "recommended and vanilla 1"
                : "recommended " + recommended.ToString(CultureInfo.InvariantCulture)
                    + ", vanilla 1";
            return "Scales how often " + subject
                + "'s hits apply this weapon type's effects (the Status Effects page's roots, lightning and other special effects): each final chance, after the page's rows and conditions, is multiplied by this value and capped at 100%, for its projectiles and areas too. 1 leaves the chances unchanged; 0 means "
                + subject + " never applies an effect, even to staggered or unaware targets."
                + basis + " Server-authoritative when Sync config is On; " + reference + ".";
        }

        private static string DescribePvpAttackEffectChanceTwin(AttackEffectSlot slot)
        {
            return "PvP twin of " + AttackEffectChanceSubject(slot)
                + "'s effect chance multiplier, for a player's hits on players and PvP dummies (every other hit uses the PvE row). -2 is the same as PvE (the PvE row's value); any other value works as the PvE row does: it multiplies each final chance the Status Effects page's PvP rows give, capped at 100%. Off while Use per-weapon PvP rows or this weapon type's Apply GCO PvP is Off. Server-authoritative when Sync config is On; recommended and vanilla -2 (same as PvE).";
        }

        /// <summary>
        /// With goo true the PvE rows return to the recommended defaults, and with goo false they
        /// return to 1. PvP rows always return to the -2 sentinel.
        /// </summary>
        private static void ResetAttackEffectChanceRows(bool goo)
        {
            for (var category = 0; category < AttackEffectChanceTable.Length; category++)
            {
                AttackEffectChanceConfig? config = AttackEffectChanceTable[category];
                if (config == null)
                    continue;

                for (var index = 0; index < 8; index++)
                {
                    ConfigEntry<float>? pveRow = config.Pve[index];
                    if (pveRow != null)
                    {
                        pveRow.Value = DefaultAttackEffectChanceMultiplier(
                            (WeaponCategory)category,
                            (AttackEffectSlot)index,
                            goo);
                    }
                    ConfigEntry<float>? pvpRow = config.Pvp[index];
                    if (pvpRow != null)
                        pvpRow.Value = -2f;
                }
            }
        }

        /// <summary>
        /// Each bound PvE and PvP row joins every reset set whose category equals the public
        /// feature category and whose feature the entry belongs to. Alternate categories are
        /// matched under whatever PublicFeatureCategory maps them to.
        /// </summary>
        private static void AddAttackEffectChanceRowsToFeatureResets()
        {
            for (var categoryIndex = 0; categoryIndex < AttackEffectChanceTable.Length; categoryIndex++)
            {
                AttackEffectChanceConfig? config = AttackEffectChanceTable[categoryIndex];
                if (config == null)
                    continue;

                WeaponCategory category = PublicFeatureCategory((WeaponCategory)categoryIndex);
                // PvE and PvP rows are walked the same way, and unbound slots are skipped.
                ConfigEntry<float>?[][] rows = [config.Pve, config.Pvp];
                foreach (ConfigEntry<float>?[] row in rows)
                {
                    foreach (ConfigEntry<float>? entry in row)
                    {
                        if (entry == null)
                            continue;

                        foreach (KeyValuePair<System.ValueTuple<ModFeature, WeaponCategory>, HashSet<BepInEx.Configuration.ConfigEntryBase>> target in WeaponFeatureResetTargets)
                        {
                            if (target.Key.Item2 == category
                                && EntryBelongsToWeapon(entry, category)
                                && EntryBelongsToWeaponFeature(entry, target.Key.Item1))
                            {
                                target.Value.Add(entry);
                            }
                        }
                    }
                }
            }
        }

        // Remembers the attack already in progress when this character starts a new one.
        private static void ArmStartAttackPreviousAttack(Character? character)
        {
            if (character == null)
                return;

            // Any earlier record for this character is dropped first, together with its
            // deferred-stop entry, so a stale attack is not left marked.
            if (StartAttackPreviousAttacks.TryGetValue(character, out object previousAttack))
                StartAttackDeferredStopCleanup.Remove(previousAttack);
            StartAttackPreviousAttacks.Remove(character);
            object? previous = GetCurrentAttackInstance(character);
            // An attack is recorded only when there is a current attack instance and the character
            // reports being in an attack. Otherwise the character is left with no entry.
            if (previous == null || !CharacterReportsInAttack(character))
                return;

            StartAttackPreviousAttacks[character] = previous;
            // The previous attack is marked for deferred stop cleanup, keyed by the attack object
            // itself.
            StartAttackDeferredStopCleanup.Add(previous);
        }

    }
}

#pragma warning restore CS0414, CS0649
