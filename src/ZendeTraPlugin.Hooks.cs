/*
 * Rewrites the player's health and stamina HUD bars after each HUD update so their fill width
 * matches the exact value, and hides the grey smoothing band when its setting is off. It also
 * classifies direct staggers for hyperarmor: a transpiler sends the single Stagger call in
 * Character.RPC_Damage to StaggerFromHyperArmorHit, which opens a per-victim scope in
 * HyperArmorStaggerHitKinds around the call so that checks made during it see the hit's PvP, flank
 * and bar-break flags. Another pair of transpilers replaces the native 0.5 second queued attack
 * and dodge timer stores with NativeInputBufferSeed, and the Prepare and Finish helpers then cap
 * or clear those timers and the stored jump and item presses. Configuration binding covers input
 * buffer durations and per-weapon jump attack limits, including carrying former shared-section
 * values into the per-weapon entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ZendeTra
{
    public sealed partial class ZendeTraPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Reads the bar's fill rect through the reflected field and returns false if the bar is
        /// null, the field was not resolved, the value is not a RectTransform, the object is
        /// destroyed, or reflection throws.
        /// </summary>
        private static bool TryGetGuiBarFillRect(object guiBar, out RectTransform fillRect)
        {
            fillRect = null;
            if (guiBar == null || GuiBarFillRectField == null)
            {
                return false;
            }

            try
            {
                RectTransform candidate = GuiBarFillRectField.GetValue(guiBar) as RectTransform;
                // The `is null` test catches a true null reference, while Unity's overloaded ==
                // also reports a destroyed object as null, so both are needed.
                if (candidate is null || candidate == null)
                {
                    return false;
                }

                fillRect = candidate;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Does nothing when no fill rect can be read, and clamps a negative width to 0 before
        /// sizing along the current anchors.
        /// </summary>
        private static void SetGuiBarFillWidth(object guiBar, float width)
        {
            if (!TryGetGuiBarFillRect(guiBar, out RectTransform rect) || rect == null)
            {
                return;
            }

            rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, Mathf.Max(0f, width));
        }

        /// <summary>
        /// Writes the fraction and a zero delay timer through the ref accessors before setting the
        /// width. Callers must have checked that both accessors are non-null, as
        /// ApplyExactHudResourceGeometry does.
        /// </summary>
        private static void SetExactResourceBarFill(object guiBar, float width, float fraction)
        {
            // Reset the smoothing state so the bar settles exactly on the target.
            ResourceBarSmoothValueRef.Invoke(guiBar) = fraction;
            ResourceBarDelayTimerRef.Invoke(guiBar) = 0f;
            SetGuiBarFillWidth(guiBar, width);
        }

        /// <summary>
        /// Returns without touching either bar if either ref accessor or either bar cannot be
        /// resolved, so the vanilla geometry stays as it was.
        /// </summary>
        private static void ApplyExactHudResourceGeometry(Hud hud, FieldInfo fastBarField, FieldInfo slowBarField, float exactFillWidth, float exactFillFraction, bool showIncreaseBand, bool showDecreaseBand)
        {
            object fastBar;
            object slowBar;
            if (ResourceBarSmoothValueRef == null
                || ResourceBarDelayTimerRef == null
                || !TryGetHudGuiBar(hud, fastBarField, out fastBar)
                || !TryGetHudGuiBar(hud, slowBarField, out slowBar))
            {
                return;
            }

            // Only the fraction is clamped, so 1.3 becomes 1. The width is used as given and is
            // clamped only at 0 inside SetGuiBarFillWidth.
            exactFillFraction = Mathf.Clamp01(exactFillFraction);

            // Rewrite the fast bar's width exactly so the value and the bar cannot disagree.
            SetExactResourceBarFill(fastBar, exactFillWidth, exactFillFraction);

            // The grey smoothing bar marks a recent change: behind the fast bar for an increase,
            // ahead of it for a decrease. Snap it to the fast bar when that band is turned off.
            float exactSlowFraction = ResourceBarSmoothValueRef.Invoke(slowBar);
            bool slowBehind = exactSlowFraction < exactFillFraction;
            bool slowAhead = exactSlowFraction > exactFillFraction;
            // Example: health falls from 0.8 to 0.5 of max while the slow bar is still at 0.8, so
            // slowAhead is true and it is snapped only when the decrease band is off. When the
            // fractions are equal, neither flag is set and the slow bar is left alone.
            if ((slowBehind && !showIncreaseBand) || (slowAhead && !showDecreaseBand))
            {
                SetExactResourceBarFill(slowBar, exactFillWidth, exactFillFraction);
            }
        }

        /// <summary>
        /// Harmony postfix on the HUD health update. It runs only while the mod is active, both
        /// arguments are present and ApplyBetaResourceHudChanges is bound and on.
        /// </summary>
        public static void HudUpdateHealthPostfix(Hud __instance, Player player)
        {
            if (!ModActive
                || __instance == null
                || player == null
                || ApplyBetaResourceHudChanges == null
                || !ApplyBetaResourceHudChanges.Value)
            {
                return;
            }

            try
            {
                // Max health is floored at 0.0001 so the fraction below can never divide by zero,
                // and current health is held inside 0 to max.
                float maxHealth = Mathf.Max(0.0001f, player.GetMaxHealth());
                float health = Mathf.Clamp(player.GetHealth(), 0f, maxHealth);

                // Full width is max health in units of VanillaPlayerBaseHealth times 32, rounded
                // up, then scaled by the health fraction. Example: max of 1.1 times the base gives
                // 35.2, which rounds up to 36, and half health gives 18.
                float fillWidth = Mathf.Ceil(maxHealth / VanillaPlayerBaseHealth * 32f) * (health / maxHealth);
                // An unbound setting counts as shown, so both bands keep the vanilla look until
                // the config entries exist.
                bool showIncreaseBand = HealthIncreaseGreyBand == null || HealthIncreaseGreyBand.Value;
                bool showDecreaseBand = HealthDecreaseGreyBand == null || HealthDecreaseGreyBand.Value;

                if (ShouldLogDebug("HudVisuals", "health", 1f))
                {
                    WriteDebugEvent("HudVisuals", $"Resource HUD: width={fillWidth}, increaseBand={showIncreaseBand}, decreaseBand={showDecreaseBand}.");
                }

                ApplyExactHudResourceGeometry(__instance, HudHealthFastBarField, HudHealthSlowBarField, fillWidth, health / maxHealth, showIncreaseBand, showDecreaseBand);
            }
            catch
            {
                // Keep Vanilla if the HUD refresh experiences an unexpected transient state.
            }
        }

        /// <summary>
        /// Harmony prefix on the HUD stamina update. __state records whether the shared
        /// HudStaminaReadScopeDepth counter was raised, so the finalizer lowers it only for calls
        /// that raised it. It does not depend on ApplyBetaResourceHudChanges.
        /// </summary>
        public static void HudUpdateStaminaPrefix(Hud __instance, Player player, float dt, ref bool __state)
        {
            __state = false;
            if (!ModActive
                || __instance == null
                || player == null)
            {
                return;
            }

            __state = true;
            HudStaminaReadScopeDepth++;
        }

        /// <summary>
        /// Stamina counterpart of the health postfix with the same gating and error handling.
        /// </summary>
        public static void HudUpdateStaminaPostfix(Hud __instance, Player player, float dt)
        {
            if (!ModActive
                || __instance == null
                || player == null
                || ApplyBetaResourceHudChanges == null
                || !ApplyBetaResourceHudChanges.Value)
            {
                return;
            }

            try
            {
                float maxStamina = Mathf.Max(0.0001f, player.GetMaxStamina());
                float stamina = Mathf.Clamp(player.GetStamina(), 0f, maxStamina);
                // Unlike health, the full width here is not rounded up, so it can be fractional.
                // Example: max stamina of twice VanillaPlayerBaseHealth at a quarter full gives 64
                // times 0.25, which is 16.
                float fillWidth = maxStamina / VanillaPlayerBaseHealth * 32f * (stamina / maxStamina);
                bool showIncreaseBand = StaminaIncreaseGreyBand == null || StaminaIncreaseGreyBand.Value;
                bool showDecreaseBand = StaminaDecreaseGreyBand == null || StaminaDecreaseGreyBand.Value;

                if (ShouldLogDebug("HudVisuals", "stamina", 1f))
                {
                    WriteDebugEvent("HudVisuals", $"Resource HUD: width={fillWidth}, increaseBand={showIncreaseBand}, decreaseBand={showDecreaseBand}.");
                }

                ApplyExactHudResourceGeometry(__instance, HudStaminaFastBarField, HudStaminaSlowBarField, fillWidth, stamina / maxStamina, showIncreaseBand, showDecreaseBand);
            }
            catch
            {
                // Keep Vanilla if the HUD refresh experiences an unexpected transient state.
            }
        }

        /// <summary>
        /// Harmony finalizer, which runs even when the stamina update or its postfix throws, so the
        /// depth counter cannot stay raised after an exception. It never leaves the counter
        /// negative. Returning __exception unchanged lets Harmony rethrow any original exception.
        /// </summary>
        public static Exception HudUpdateStaminaFinalizer(Exception __exception, bool __state)
        {
            if (__state)
            {
                if (HudStaminaReadScopeDepth > 0)
                {
                    HudStaminaReadScopeDepth--;
                }
                else
                {
                    HudStaminaReadScopeDepth = 0;
                }
            }

            return __exception;
        }

        /// <summary>
        /// A hit counts as PvP only when the attacker uses player combat rules, is not the victim,
        /// and the victim is a PvP-like target.
        /// </summary>
        private static bool IsPvpHyperArmorHit(Character victim, Character attacker)
        {
            return UsesPlayerCombatRules(attacker) && attacker != victim && IsPvpLikeTarget(victim);
        }

        private static HyperArmorStaggerHitScopeState BeginHyperArmorStaggerHit(Character victim, Character attacker, bool flank = false)
        {
            // Records the hit's PvP and flank classification for the duration of a direct stagger call.
            bool hadPrevious = HyperArmorStaggerHitKinds.TryGetValue(victim, out HyperArmorStaggerHitKind previous);
            // The base kind is either Pvp or None. Flank is then OR-ed in, so a flank PvP hit
            // carries both flags.
            HyperArmorStaggerHitKinds[victim] = IsPvpHyperArmorHit(victim, attacker)
                ? HyperArmorStaggerHitKind.Pvp
                : HyperArmorStaggerHitKind.None;
            if (flank)
            {
                HyperArmorStaggerHitKinds[victim] |= HyperArmorStaggerHitKind.Flank;
            }

            // Entered is set so EndHyperArmorStaggerHit restores this entry. A state with Entered
            // false makes End a no-op.
            return new HyperArmorStaggerHitScopeState
            {
                Entered = true,
                HadPrevious = hadPrevious,
                PreviousKind = previous
            };
        }

        /// <summary>
        /// Adds BarBreak only while a scope is open for the victim. Outside a scope it adds no
        /// entry, so nothing stale remains in the dictionary.
        /// </summary>
        private static void MarkHyperArmorBarBreak(Character victim)
        {
            if (HyperArmorStaggerHitKinds.TryGetValue(victim, out HyperArmorStaggerHitKind current))
            {
                HyperArmorStaggerHitKinds[victim] = current | HyperArmorStaggerHitKind.BarBreak;
            }
        }

        /// <summary>
        /// Must receive the state from the matching Begin call. Nested scopes have to end in
        /// reverse order so that each restores the kind its outer scope set, and the outermost
        /// scope removes the entry.
        /// </summary>
        private static void EndHyperArmorStaggerHit(Character victim, HyperArmorStaggerHitScopeState state)
        {
            if (!state.Entered)
            {
                return;
            }

            if (state.HadPrevious)
            {
                HyperArmorStaggerHitKinds[victim] = state.PreviousKind;
            }
            else
            {
                HyperArmorStaggerHitKinds.Remove(victim);
            }
        }

        /// <summary>
        /// Picks the PvP or PvE taken-multiplier for the active attack and clamps negative results
        /// to 0, so only an exact 0 can block a stagger.
        /// </summary>
        private static float GetIncomingHyperArmorStaggerMultiplier(object attack, WeaponCategory category, AttackRole role, bool pvp)
        {
            return Mathf.Max(0f, pvp
                ? GetEffectivePvpHyperArmorStaggerTakenMultiplier(attack, category, role)
                : GetEffectiveHyperArmorStaggerTakenMultiplier(attack, category, role));
        }

        /// <summary>
        /// Returns true only for a stagger sent locally (sender 0 or this peer's UID) with no
        /// BarBreak flag, while the victim has active hyperarmor whose incoming multiplier is 0.
        /// Every other case lets the stagger through.
        /// </summary>
        private static bool IsStaggerStoppedByHyperArmor(Character victim, long sender)
        {
            if (sender != 0L && sender != ZNet.GetUID())
            {
                return false;
            }

            // With no open scope, hitKinds stays at its default, so the hit is treated as PvE
            // without a bar break.
            HyperArmorStaggerHitKinds.TryGetValue(victim, out HyperArmorStaggerHitKind hitKinds);
            if ((hitKinds & HyperArmorStaggerHitKind.BarBreak) != 0)
            {
                return false;
            }

            bool pvp = (hitKinds & HyperArmorStaggerHitKind.Pvp) != 0;
            // The victim's current weapon profile is in force while the multipliers are read. The
            // using block disposes the scope on every return path.
            using (EnterWeaponProfileConfigScope(GetCurrentWeapon(victim)))
            {
                if (!TryGetActiveHyperArmor(victim, out WeaponCategory category, out AttackRole role, out object attack, out HyperArmorMode mode))
                {
                    return false;
                }

                // Any positive multiplier means hyperarmor only reduces stagger here, so the
                // direct stagger is not blocked.
                if (GetIncomingHyperArmorStaggerMultiplier(attack, category, role, pvp) > 0f)
                {
                    return false;
                }

                if (ShouldLogDebug("HyperArmorDamageMitigation", "stagger-blocked", 0.5f))
                {
                    WriteDebugEvent("HyperArmorDamageMitigation", $"Blocked a direct stagger during hyperarmor for {SafeName(victim)}: {category}/{role}, {mode}, {(pvp ? "PvP" : "PvE")}.");
                }

                return true;
            }
        }

        /// <summary>
        /// Called in place of Character.Stagger(Vector3) inside RPC_Damage, with the victim and
        /// direction already on the stack and the hit loaded by the transpiler. The dodge check
        /// runs even with the mod inactive. An inactive mod then staggers directly, without opening
        /// a scope.
        /// </summary>
        private static void StaggerFromHyperArmorHit(Character victim, Vector3 direction, HitData hit)
        {
            // Dodgeable hits do not stagger the local player while dodge invincibility is active.
            if (hit != null
                && hit.m_dodgeable
                && victim == Player.m_localPlayer
                && victim.IsDodgeInvincible())
            {
                return;
            }

            if (!ModActive)
            {
                victim.Stagger(direction);
                return;
            }

            // A hit that yields a received PvP stagger duration gets no direct stagger from this
            // call at all.
            if (hit != null && TryGetReceivedPvpStaggerDuration(hit, out _))
            {
                return;
            }

            // The scope is open around Stagger so that HyperArmorStaggerHitKinds lookups made
            // during it see this hit's flags. A null hit gives a null attacker, which
            // IsPvpHyperArmorHit classifies as not PvP.
            HyperArmorStaggerHitScopeState scopeState = BeginHyperArmorStaggerHit(
                victim,
                hit != null ? GetAttacker(hit) : null,
                IsQualifyingFlankHit(hit));
            try
            {
                victim.Stagger(direction);
            }
            finally
            {
                // The finally block restores or removes the victim's entry even when Stagger
                // throws.
                EndHyperArmorStaggerHit(victim, scopeState);
            }
        }

        /// <summary>
        /// Requires exactly one Stagger(Vector3) call in the method body. With none or several it
        /// leaves the IL untouched via SkipTranspiler. Otherwise it turns "callvirt Stagger" into
        /// "ldarg.2; call StaggerFromHyperArmorHit", where argument 2 (argument 0 being this)
        /// reaches the replacement as its HitData.
        /// </summary>
        private static IEnumerable<CodeInstruction> CharacterRpcDamageHyperArmorStaggerTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> source = instructions.ToList();
            MethodInfo stagger = AccessTools.Method(typeof(Character), "Stagger", new[] { typeof(Vector3) }, null);
            if (stagger == null
                || source.Count(c => c.Calls(stagger)) != 1)
            {
                return SkipTranspiler(source, "Hyperarmor: the direct-stagger call in Character.RPC_Damage changed; its stagger uses the PvE hyperarmor rule, GCO-calibrated PvP hits can stagger at once, and a hit your roll avoids can still stagger you.");
            }

            List<CodeInstruction> replaced = new List<CodeInstruction>();
            foreach (CodeInstruction instruction in source)
            {
                if (instruction.Calls(stagger))
                {
                    CodeInstruction hitInstruction = new CodeInstruction(OpCodes.Ldarg_2);
                    // Branch targets move to the inserted load. Otherwise a jump to the old call
                    // would skip the load and leave the stack one argument short.
                    hitInstruction.labels.AddRange(instruction.labels);
                    instruction.labels.Clear();
                    foreach (ExceptionBlock block in instruction.blocks.Where(block => block.blockType != ExceptionBlockType.EndExceptionBlock).ToArray())
                    {
                        // Blocks that open here move to the inserted load; block ends stay on the call.
                        hitInstruction.blocks.Add(block);
                        instruction.blocks.Remove(block);
                    }

                    replaced.Add(hitInstruction);
                    // A static call takes the already pushed instance as its first argument, so
                    // the victim and direction need no reordering.
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = AccessTools.Method(
                        typeof(ZendeTraPlugin),
                        nameof(StaggerFromHyperArmorHit),
                        null,
                        null);
                }

                replaced.Add(instruction);
            }

            return replaced;
        }

        private static float DefaultNativeInputBufferSeconds() { return 0.5f; }
        // -1 keeps stored jump and item presses until the existing rules clear them.
        private static float DefaultStoredActionBufferSeconds() { return -1f; }
        private static bool DefaultFreezeInputBuffers() { return true; }

        /// <summary>
        /// Attack and dodge durations are bound to 0 to 5 seconds. Jump and item storage allow -1
        /// to 5, where -1 keeps the stored press until other rules clear it.
        /// </summary>
        private void BindInputBufferSettings()
        {
            PrimaryAttackBufferSeconds = BindConfig<float>("Input Buffering", nameof(PrimaryAttackBufferSeconds), DefaultNativeInputBufferSeconds(),
                "Primary attack input, including the press used for a roll attack. Seconds to retain a press that cannot start immediately. 0 keeps only the current attempt; holding the button still works. Frozen buffers pause this countdown; execution and cancellation rules stay unchanged. Applies to your local player while GCO runs, including vanilla Vikings and Enable mod Off. Not set by weapon YAML. Server-authoritative when Sync config is On; recommended and vanilla 0.5.",
                new AcceptableValueRange<float>(0f, 5f));
            SecondaryAttackBufferSeconds = BindConfig<float>("Input Buffering", nameof(SecondaryAttackBufferSeconds), DefaultNativeInputBufferSeconds(),
                "Secondary attack input. Seconds to retain a press that cannot start immediately. 0 keeps only the current attempt; holding the button still works. Frozen buffers pause this countdown; execution and cancellation rules stay unchanged. Applies to your local player while GCO runs, including vanilla Vikings and Enable mod Off. Not set by weapon YAML. Server-authoritative when Sync config is On; recommended and vanilla 0.5.",
                new AcceptableValueRange<float>(0f, 5f));
            DodgeBufferSeconds = BindConfig<float>("Input Buffering", nameof(DodgeBufferSeconds), DefaultNativeInputBufferSeconds(),
                "Dodge input. Seconds to retain a press that cannot start immediately. 0 keeps only the current attempt. Frozen buffers pause this countdown; execution and cancellation rules stay unchanged. Applies to your local player while GCO runs, including vanilla Vikings and Enable mod Off. Not set by weapon YAML. Server-authoritative when Sync config is On; recommended and vanilla 0.5.",
                new AcceptableValueRange<float>(0f, 5f));
            JumpBufferSeconds = BindConfig<float>("Input Buffering", nameof(JumpBufferSeconds), DefaultStoredActionBufferSeconds(),
                "How long One action at a time stores an accepted jump press, in seconds of game time. -1 keeps the existing behavior: wait for the action's exit, then discard if the jump cannot start. 0 disables storage, not an immediately valid jump. Positive values expire even while an action runs; action starts and stagger still clear the press. Dormant with One action at a time Off. Applies to your local player while GCO runs, including vanilla Vikings and Enable mod Off. Not set by weapon YAML. Server-authoritative when Sync config is On; recommended and vanilla -1.",
                new AcceptableValueRange<float>(-1f, 5f));
            ItemUseBufferSeconds = BindConfig<float>("Input Buffering", nameof(ItemUseBufferSeconds), DefaultStoredActionBufferSeconds(),
                "How long One action at a time stores an accepted food or mead use, in seconds of game time. -1 keeps it until the existing cancellation rules clear it, including waiting for landing. 0 disables storage, not immediately valid use. Positive values expire even while an action runs. This is not the equipment or reload queue. Dormant with One action at a time Off. Applies to your local player while GCO runs, including vanilla Vikings and Enable mod Off. Not set by weapon YAML. Server-authoritative when Sync config is On; recommended and vanilla -1.",
                new AcceptableValueRange<float>(-1f, 5f));
            FreezeBuffersDuringActions = BindConfig<bool>("Input Buffering", nameof(FreezeBuffersDuringActions), DefaultFreezeInputBuffers(),
                "Pauses stored primary, secondary and dodge countdowns while One action at a time holds them behind an action or another attack input. Off: their configured times continue to run. Attack inputs during rolls use Freeze attack buffers during rolls instead. Jump and item timers always use game time. A zero buffer time still disables retention. Applies to your local player while GCO runs, including vanilla Vikings and Enable mod Off. Not set by weapon YAML. Server-authoritative when Sync config is On; recommended and vanilla " + (DefaultFreezeInputBuffers() ? "On" : "Off") + ".");
            FreezeAttackBuffersDuringRolls = BindConfig<bool>("Input Buffering", nameof(FreezeAttackBuffersDuringRolls), DefaultFreezeInputBuffers(),
                "Pauses accepted primary and secondary attack buffers during a roll, including its invincibility and attack delay. Off: their configured times continue to run. Works with One action at a time On; with it Off, the existing melee recovery-cancel path uses this choice. This does not let an attack start earlier or preserve a zero-duration buffer. Applies to your local player while GCO runs, including vanilla Vikings and Enable mod Off. Not set by weapon YAML. Server-authoritative when Sync config is On; recommended and vanilla " + (DefaultFreezeInputBuffers() ? "On" : "Off") + ".");
        }

        /// <summary>
        /// The null checks let this run before the entries are bound.
        /// </summary>
        private static void ResetInputBufferSettings()
        {
            if (PrimaryAttackBufferSeconds != null) PrimaryAttackBufferSeconds.Value = DefaultNativeInputBufferSeconds();
            if (SecondaryAttackBufferSeconds != null) SecondaryAttackBufferSeconds.Value = DefaultNativeInputBufferSeconds();
            if (DodgeBufferSeconds != null) DodgeBufferSeconds.Value = DefaultNativeInputBufferSeconds();
            if (JumpBufferSeconds != null) JumpBufferSeconds.Value = DefaultStoredActionBufferSeconds();
            if (ItemUseBufferSeconds != null) ItemUseBufferSeconds.Value = DefaultStoredActionBufferSeconds();
            if (FreezeBuffersDuringActions != null) FreezeBuffersDuringActions.Value = DefaultFreezeInputBuffers();
            if (FreezeAttackBuffersDuringRolls != null) FreezeAttackBuffersDuringRolls.Value = DefaultFreezeInputBuffers();
        }

        /// <summary>
        /// Buffer overrides apply only to the local player, and only when ActionRulesAvailable and
        /// GcoRunning are both set.
        /// </summary>
        private static bool InputBuffersInForce(Player player)
        {
            return ActionRulesAvailable && GcoRunning && player == Player.m_localPlayer;
        }

        /// <summary>
        /// Falls back to the native 0.5 if the attack seed rewrite was not applied, so configured
        /// values never half-apply. The value is clamped to 0 to 5 again in case an entry bypasses
        /// its range.
        /// </summary>
        private static float AttackBufferTime(bool secondary)
        {
            if (!InputAttackSeedsAvailable)
            {
                return DefaultNativeInputBufferSeconds();
            }

            ConfigEntry<float> entry = secondary ? SecondaryAttackBufferSeconds : PrimaryAttackBufferSeconds;
            return Mathf.Clamp(entry != null ? entry.Value : DefaultNativeInputBufferSeconds(), 0f, 5f);
        }

        private static float DodgeBufferTime()
        {
            if (!InputDodgeSeedAvailable)
            {
                return DefaultNativeInputBufferSeconds();
            }

            return Mathf.Clamp(DodgeBufferSeconds?.Value ?? DefaultNativeInputBufferSeconds(), 0f, 5f);
        }

        // kind: 0=primary, 1=secondary, 2=dodge.
        private static float NativeInputBufferSeed(Player player, int kind)
        {
            if (!InputBuffersInForce(player))
            {
                return DefaultNativeInputBufferSeconds();
            }

            // A dodge seed marks the player as fresh, and PrepareDodgeInputBuffer consumes that
            // mark to tell a just-seeded timer from a carried-over one.
            if (kind == 2)
            {
                _inputFreshDodgePlayer = player;
            }

            // The seed never drops below one fixed step. Example: with a configured 0 and
            // fixedDeltaTime 0.02 it returns 0.0201, so the current press survives one step.
            return Mathf.Max(kind == 2 ? DodgeBufferTime() : AttackBufferTime(kind == 1), Time.fixedDeltaTime + 0.0001f);
        }

        /// <summary>
        /// Caps any queued attack timers at the configured times, which lowers the native 0.5 when
        /// the setting is shorter. It also expires stored jump and item presses: -1 never expires
        /// here, 0 clears at once, and a positive value clears once that much game time has passed,
        /// so a jump stored at 10.0 with 0.3 clears when Time.time reaches 10.3.
        /// </summary>
        private static void PrepareAttackInputBuffers(Player player)
        {
            if (!InputBuffersInForce(player))
            {
                return;
            }

            ActionQueuedAttackTimerRef.Invoke(player) = Mathf.Min(ActionQueuedAttackTimerRef.Invoke(player), AttackBufferTime(false));
            ProfileQueuedSecondaryRef.Invoke(player) = Mathf.Min(ProfileQueuedSecondaryRef.Invoke(player), AttackBufferTime(true));

            float jumpBuffer = JumpBufferSeconds?.Value ?? DefaultStoredActionBufferSeconds();
            float itemBuffer = ItemUseBufferSeconds?.Value ?? DefaultStoredActionBufferSeconds();
            if (_storedJump)
            {
                if (jumpBuffer == 0f || (jumpBuffer > 0f && Time.time - _inputStoredJumpAt >= jumpBuffer))
                {
                    _storedJump = false;
                }
            }
            if (_storedEatItem != null)
            {
                if (itemBuffer == 0f || (itemBuffer > 0f && Time.time - _inputStoredItemAt >= itemBuffer))
                {
                    _storedEatInventory = null;
                    _storedEatItem = null;
                    _storedEatFromGui = false;
                }
            }
        }

        /// <summary>
        /// With a zero duration, zeroes whatever queued attack timer remains, so a press is not
        /// retained beyond the current attempt.
        /// </summary>
        private static void FinishAttackInputBuffers(Player player)
        {
            if (!InputBuffersInForce(player))
            {
                return;
            }

            if (AttackBufferTime(false) == 0f)
            {
                ActionQueuedAttackTimerRef.Invoke(player) = 0f;
            }
            if (AttackBufferTime(true) == 0f)
            {
                ProfileQueuedSecondaryRef.Invoke(player) = 0f;
            }
        }

        /// <summary>
        /// The fresh mark is read and cleared in one step. A freshly seeded, positive timer is
        /// reset to at least dt plus 0.0001, so a zero setting with dt 0.016 still gives 0.0161.
        /// Any other timer is only capped at the configured duration.
        /// </summary>
        private static void PrepareDodgeInputBuffer(Player player, float dt)
        {
            if (!InputBuffersInForce(player))
            {
                return;
            }

            bool fresh = _inputFreshDodgePlayer == player;
            _inputFreshDodgePlayer = null;
            float duration = DodgeBufferTime();
            if (fresh && ActionQueuedDodgeTimerRef.Invoke(player) > 0f)
            {
                ActionQueuedDodgeTimerRef.Invoke(player) = Mathf.Max(duration, dt + 0.0001f);
            }
            else
            {
                ActionQueuedDodgeTimerRef.Invoke(player) = Mathf.Min(ActionQueuedDodgeTimerRef.Invoke(player), duration);
            }
        }

        /// <summary>
        /// Rolls follow the roll-specific setting and every other committed action follows the
        /// general one. Both fall back to On when unbound.
        /// </summary>
        private static bool FreezeAttackBuffer(CommittedAction kind)
        {
            return kind == CommittedAction.Roll
                ? FreezeAttackBuffersDuringRolls?.Value ?? DefaultFreezeInputBuffers()
                : FreezeBuffersDuringActions?.Value ?? DefaultFreezeInputBuffers();
        }

        /// <summary>
        /// Caps the parked timer at the duration, subtracts dt unless frozen, and never goes below
        /// 0. Example: a timer of 0.7 with duration 0.5 and dt 0.1 gives 0.4, or 0.5 when frozen.
        /// </summary>
        private static float RestoreParkedInputTimer(float timer, bool frozen, float duration, float dt)
        {
            return Mathf.Max(0f, Mathf.Min(timer, duration) - (frozen ? 0f : dt));
        }

        /// <summary>
        /// Same rewrite for attack input, expecting the primary and secondary timer stores.
        /// </summary>
        private static IEnumerable<CodeInstruction> AttackInputBufferTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            return RewriteInputBufferSeeds(instructions, true);
        }

        /// <summary>
        /// Same rewrite for dodge input, expecting only the dodge timer store.
        /// </summary>
        private static IEnumerable<CodeInstruction> DodgeInputBufferTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            return RewriteInputBufferSeeds(instructions, false);
        }

        // Replaces each native 0.5 store into a queued input timer with a call to the configured seed.
        // Attacks need exactly one primary and one secondary store, the dodge exactly one store.
        private static IEnumerable<CodeInstruction> RewriteInputBufferSeeds(IEnumerable<CodeInstruction> instructions, bool attack)
        {
            List<CodeInstruction> source = new List<CodeInstruction>(instructions);
            MethodInfo seed = FindMethod(typeof(ZendeTraPlugin), nameof(NativeInputBufferSeed), null);
            int primary = -1, secondary = -1, sites = 0;
            // Matches "ldc.r4 0.5; stfld" pairs into Player fields. Each matching store raises
            // sites, so a duplicate store pushes the count past the expected value and disables
            // the rewrite.
            for (int i = 0; i + 1 < source.Count; i++)
            {
                if (source[i].opcode != OpCodes.Ldc_R4
                    || !(source[i].operand is float value)
                    || value != 0.5f
                    || source[i + 1].opcode != OpCodes.Stfld
                    || !(source[i + 1].operand is FieldInfo field)
                    || field.DeclaringType != typeof(Player))
                {
                    continue;
                }

                if (field.Name == (attack ? "m_queuedAttackTimer" : "m_queuedDodgeTimer"))
                {
                    primary = i;
                    sites++;
                }
                else if (attack && field.Name == "m_queuedSecondAttackTimer")
                {
                    secondary = i;
                    sites++;
                }
            }

            // The availability flags are set before any return. AttackBufferTime and
            // DodgeBufferTime read them to fall back to native timing when the rewrite is skipped.
            bool available = seed != null && primary >= 0 && sites == (attack ? 2 : 1) && (!attack || secondary >= 0);
            if (attack)
            {
                InputAttackSeedsAvailable = available;
            }
            else
            {
                InputDodgeSeedAvailable = available;
            }
            if (!available)
            {
                return SkipTranspiler(source, (attack ? "PlayerAttackInput" : "Dodge") + ": native input timer stores differ; configurable buffer durations are unavailable for this input. Native timing is retained.");
            }

            // Walk from the end so insertions keep the earlier indexes valid. The receiver load keeps
            // the replaced instruction's labels and exception blocks.
            for (int i = source.Count - 1; i >= 0; i--)
            {
                if (i != primary && i != secondary)
                {
                    continue;
                }
                // The kind follows NativeInputBufferSeed: 2 for dodge, 0 for the primary attack
                // store, 1 for the secondary.
                int attackKind = !attack ? 2 : i == primary ? 0 : 1;
                CodeInstruction receiver = new CodeInstruction(OpCodes.Ldarg_0);
                receiver.labels.AddRange(source[i].labels);
                receiver.blocks.AddRange(source[i].blocks);
                source[i] = receiver;
                // "ldc.r4 0.5" becomes "ldarg.0; ldc.i4 kind; call NativeInputBufferSeed". The
                // original stfld stays next and stores the seed's float into the same field.
                source.InsertRange(i + 1, new[] { new CodeInstruction(OpCodes.Ldc_I4, attackKind), new CodeInstruction(OpCodes.Call, seed) });
            }
            return source;
        }

        /// <summary>
        /// Clears the map, then binds a restriction for each preset section that maps to a weapon
        /// category other than bow and crossbow, followed by Magic and Grappling Hook.
        /// </summary>
        private void BindJumpAttackRestrictionConfig()
        {
            JumpAttackRestrictions.Clear();
            foreach ((string section, string _, string _) in WeaponPresetSections)
            {
                if (TryGetWeaponCategoryForPresetSection(section, out WeaponCategory category)
                    && category != WeaponCategory.Bow
                    && category != WeaponCategory.Crossbow)
                {
                    BindWeaponJumpAttackRestriction(category, section);
                }
            }
            BindWeaponJumpAttackRestriction(WeaponCategory.Magic, "Magic");
            BindWeaponJumpAttackRestriction(WeaponCategory.GrapplingHook, "Grappling Hook");
        }

        /// <summary>
        /// One-handed swords and clubs default to one jump attack per jump, and every other
        /// category defaults to no restriction.
        /// </summary>
        private static JumpAttackRestrictionMode DefaultJumpAttackRestriction(WeaponCategory category)
        {
            switch (category)
            {
                case WeaponCategory.OneHandedSword:
                case WeaponCategory.Club:
                    return JumpAttackRestrictionMode.AllowOnlyOneJumpAttack;
                default:
                    return JumpAttackRestrictionMode.NoRestriction;
            }
        }

        /// <summary>
        /// Binds the entry under "&lt;section&gt; - Jump Attack" and maps the shared section's
        /// current and former key names to it. At startup, a value already in the entry's own
        /// section wins. Failing that, a current-key value in the shared section is inherited, and
        /// failing that, a former boolean key is converted.
        /// </summary>
        private void BindWeaponJumpAttackRestriction(WeaponCategory category, string baseSection)
        {
            JumpAttackRestrictionMode defaultMode = DefaultJumpAttackRestriction(category);
            ConfigEntry<JumpAttackRestrictionMode> restriction = BindConfig<JumpAttackRestrictionMode>(
                baseSection + " - Jump Attack",
                nameof(JumpAttackRestrictionMode),
                defaultMode,
                "Airborne attack limit while this weapon type is equipped. NoRestriction: no limit. AllowOnlyOneJumpAttack: one jump attack per jump; other attacks keep their usual rules. AllowOnlyOneAttack: the first airborne attack of any kind blocks every other until landing. A weapon switch uses the new weapon's mode and keeps the count. After a jump attack the next primary starts at Primary 1. Landing resets the count (double jumps and launches do not); an attack counts once it starts, even if cancelled. Weapon YAML can set it per weapon. Server-authoritative when Sync config is On; " + (defaultMode == JumpAttackRestrictionMode.NoRestriction ? "recommended and vanilla NoRestriction." : "recommended " + defaultMode.ToString() + ", vanilla NoRestriction."));
            JumpAttackRestrictions[category] = restriction;

            string[] newKeys = { restriction.Definition.Key, nameof(JumpAttackRestrictionMode), LegacyTitleConfigKey(nameof(JumpAttackRestrictionMode)) };
            string[] oldKeys = { "Only allow one jump attack per jump", "OnlyAllowOneJumpAttackPerJump", "Only Allow One Jump Attack Per Jump" };
            foreach (string key in newKeys)
            {
                RelocatedConfigDefinitions[new ConfigDefinition(JumpAttackSection, key)] = restriction.Definition;
            }
            foreach (string key in oldKeys)
            {
                RelocatedConfigDefinitions[new ConfigDefinition(JumpAttackSection, key)] = restriction.Definition;
            }
            // The entry already has its own saved value, so nothing is inherited.
            if (TryGetStartupRawConfigValue(restriction.Definition.Section, newKeys, out _, out _))
            {
                return;
            }

            if (TryGetStartupRawConfigValue(JumpAttackSection, newKeys, out _, out _))
            {
                CaptureStartupInheritedConfigValue(restriction, JumpAttackSection, newKeys);
                return;
            }

            if (!TryGetStartupRawConfigValue(JumpAttackSection, oldKeys, out string oldValue, out string oldKey))
            {
                return;
            }

            // bool.TryParse accepts "true" or "false" in any case. A value that fails to parse
            // drops any recorded inherited value and adds a failure message naming the former key.
            if (bool.TryParse(oldValue, out bool oldRestriction))
            {
                // A former boolean that was on becomes one jump attack per jump.
                restriction.Value = oldRestriction
                    ? JumpAttackRestrictionMode.AllowOnlyOneJumpAttack
                    : JumpAttackRestrictionMode.NoRestriction;
                _startupInheritedConfigValues[restriction] = restriction.GetSerializedValue();
            }
            else
            {
                _startupInheritedConfigValues.Remove(restriction);
                _startupConfigInheritanceFailures.Add("[Jump Attacks] " + oldKey + ": invalid former jump-limit boolean");
            }
        }

        /// <summary>
        /// With goo set, each category returns to its own default. Otherwise every category is set
        /// to NoRestriction.
        /// </summary>
        private static void ResetJumpAttackRestrictions(bool goo)
        {
            foreach (KeyValuePair<WeaponCategory, ConfigEntry<JumpAttackRestrictionMode>> entry in JumpAttackRestrictions)
            {
                entry.Value.Value = goo ? DefaultJumpAttackRestriction(entry.Key) : JumpAttackRestrictionMode.NoRestriction;
            }
        }
    }
}
