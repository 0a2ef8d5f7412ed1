/*
 * Connects this plugin to a separately loaded dual-wield plugin ("SDW") by reflection and runtime
 * patching, so that paired one-handed weapons get per-hand skill scaling, stamina costs and
 * attack-speed composition. InitializeSdwRuntime reads SDW's static tables and checks its internal
 * methods. InstallSdwRuntimePatches then hooks SDW and the game's Attack and Humanoid methods, and
 * sets SdwReady only after every hook is in place. Pair lookups, stamina overrides and the
 * animation-speed prefix all return early while SdwReady is false. ShutdownSdwRuntime resets every
 * flag and table so a failed setup leaves SDW running its own behavior.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ZendeTra
{
    public sealed partial class ZendeTraPlugin
    {
        /// <summary>
        /// Removes both hand items and the player key, so that later lookups by either weapon or by
        /// the player no longer find this pair.
        /// </summary>
        private static void RemoveSdwPair(Player player, SdwPair pair)
        {
            SdwEquippedItems.Remove(pair.Left);
            SdwEquippedItems.Remove(pair.Right);
            SdwPairs.Remove(player);
        }

        /// <summary>
        /// Reports the pair's category only while the item belongs to a live pair; otherwise
        /// category stays Other and the result is false.
        /// </summary>
        private static bool TryClassifySdwItem(ItemDrop.ItemData item, out WeaponCategory category)
        {
            category = WeaponCategory.Other;
            if (!TryGetSdwItemPair(item, out var pair))
            {
                return false;
            }
            category = pair.Category;
            return true;
        }

        /// <summary>
        /// A cached pair that is no longer equipped is not trusted. The owner's pair is rebuilt,
        /// and the item must still be one of the rebuilt pair's hands.
        /// </summary>
        private static bool TryGetSdwItemPair(ItemDrop.ItemData item, out SdwPair pair)
        {
            pair = null;
            if (!SdwReady || !ModActive || item == null ||
                !SdwEquippedItems.TryGetValue(item, out pair))
            {
                return false;
            }

            if (pair.IsEquipped)
            {
                return true;
            }

            // The refreshed pair can be null or hold different items, for example after the player
            // swaps the left weapon, so the item is checked again against the new hands.
            pair = RefreshSdwPair(pair.Owner);
            return pair != null && (item == pair.Left || item == pair.Right);
        }

        /// <summary>
        /// Only player attackers qualify. The pair is refreshed on every call and the attack's
        /// weapon must be one of its two hands, so a player who holds a pair but attacks with
        /// another item gets false.
        /// </summary>
        private static bool TryGetSdwPair(Attack attack, out SdwPair pair)
        {
            pair = null;
            if (!SdwReady || !ModActive ||
                AttackCharacterRef(attack) is not Player player)
            {
                return false;
            }

            pair = RefreshSdwPair(player);
            var item = attack.GetWeapon();
            return pair != null && (item == pair.Right || item == pair.Left);
        }

        /// <summary>
        /// An attack counts as off-hand only when its weapon is the pair's left item and the
        /// attacking character is that pair's owner.
        /// </summary>
        private static bool IsSdwOffhandAttack(Attack attack)
        {
            var item = attack.GetWeapon();
            return TryGetSdwItemPair(item, out var pair) &&
                item == pair.Left && AttackCharacterRef(attack) == pair.Owner;
        }

        // ── SDW runtime contract and lifecycle ─────────────────────────────

        private static void InitializeSdwRuntime()
        {
            // Reflection guarantees the read-only dependency tables and SDW's internal method declarations.
            if (!Chainloader.PluginInfos.TryGetValue("org.bepinex.plugins.dualwield", out var pluginInfo) ||
                pluginInfo.Instance == null)
            {
                // Returns without logging when SDW is not loaded; no SDW table is filled and
                // nothing is patched.
                return;
            }

            try
            {
                var type = pluginInfo.Instance.GetType();
                var version = pluginInfo.Metadata.Version;
                // An older SDW throws here, and the catch block below turns that into a logged
                // error and a full shutdown.
                if (version < SdwTestedVersion)
                {
                    throw new NotSupportedException(
                        $"GCO needs Smoothbrain Dual Wield {SdwTestedVersion} or later; found {version}.");
                }
                // A missing field and a field of the wrong type both end in MissingFieldException,
                // because the null from the field lookup or from the failed cast falls through to
                // the throw.
                var balance = AccessTools.Field(type, "balancingMap")?.GetValue(null) as IDictionary
                    ?? throw new MissingFieldException(type.FullName, "balancingMap");
                var skillMap = AccessTools.Field(type, "skillMap")?.GetValue(null) as IDictionary<Skills.SkillType, Skills.SkillType>
                    ?? throw new MissingFieldException(type.FullName, "skillMap");
                SdwSkillMap = skillMap;
                var attackMap = AccessTools.Field(type, "attackMap")?.GetValue(null) as IDictionary
                    ?? throw new MissingFieldException(type.FullName, "attackMap");
                // Maps SDW animation clip names to row slots; GetSdwAnimationBaseline later looks
                // up the current clip's name here to choose a speed row.
                foreach (DictionaryEntry entry in attackMap)
                {
                    SdwAttackSlots.Add((string)entry.Key, (int)entry.Value);
                }

                bool missingDamage = false;
                foreach (var definition in SdwCategories)
                {
                    // Each category needs exactly four rows. Slot 0 is the secondary attack and
                    // slots 1 to 3 are the chain steps, as the stamina slot math below assumes.
                    if (balance[definition.Skill] is not Array rows || rows.Length != 4)
                    {
                        throw new InvalidOperationException(
                            $"SDW balance table has an unexpected shape for {definition.Skill}");
                    }
                    var speeds = new ConfigEntry<float>[4];
                    var staminas = new ConfigEntry<float>[4];
                    var values = new ConfigEntry<float>[4];
                    // Damage is read-only compatibility metadata; its absence must not disable SDW animation/stamina.
                    bool damageAvailable = true;
                    // Speed and stamina are required in every row; damage is collected where it
                    // exists.
                    for (int index = 0; index < rows.Length; index++)
                    {
                        var row = rows.GetValue(index);
                        if (AccessTools.Field(row.GetType(), "damage")?.GetValue(row) is ConfigEntry<float> damage)
                        {
                            values[index] = damage;
                        }
                        else
                        {
                            // One row without damage drops damage settings for the whole category,
                            // because a partial four-slot array would leave null entries.
                            damageAvailable = false;
                        }
                        // A row missing either stamina or speed aborts the whole initialization
                        // through the catch block.
                        foreach (var fieldName in new[] { "stamina", "speed" })
                        {
                            if (AccessTools.Field(row.GetType(), fieldName)?.GetValue(row)
                                is not ConfigEntry<float> value)
                            {
                                throw new MissingFieldException(row.GetType().FullName, fieldName);
                            }
                            if (fieldName == "speed") speeds[index] = value; else staminas[index] = value;
                        }
                    }
                    SdwAnimationSettings.Add(definition.Category, speeds);
                    SdwStaminaSettings.Add(definition.Category, staminas);
                    // Categories without damage are left out of SdwDamageSettings, so lookups in
                    // it fail for them while speed and stamina still work.
                    if (damageAvailable) SdwDamageSettings.Add(definition.Category, values);
                    else missingDamage = true;
                }
                if (missingDamage)
                {
                    Log.LogWarning(
                        "SDW damage rows were not found; roll attacks cannot normalize SDW's own per-step damage when GCO dual-wield scaling is Off. Other SDW compatibility remains enabled.");
                }

                // Passing true makes GetType throw when SDW's assembly has no such type, which the
                // catch block reports.
                var manager = type.Assembly.GetType("AnimationSpeedManager", true);
                var priorities = AccessTools.Field(manager, "handlersPriorities")?.GetValue(null) as IDictionary
                    ?? throw new MissingFieldException(manager.FullName, "handlersPriorities");
                var callbacks = new List<MethodInfo>();
                // Every priority bucket holds a list of delegates; only callbacks declared on the
                // SDW plugin type or on a type nested directly in it are kept.
                foreach (var list in priorities.Values)
                {
                    foreach (Delegate callback in (IEnumerable)list)
                    {
                        if (callback.Method.DeclaringType == type ||
                            callback.Method.DeclaringType?.DeclaringType == type)
                        {
                            callbacks.Add(callback.Method);
                        }
                    }
                }
                // Exactly one match is required, so the prefix installed later is tied to a single
                // known callback.
                if (callbacks.Count != 1)
                {
                    throw new InvalidOperationException("Expected exactly one SDW animation-speed callback.");
                }
                // The trigger patch is a non-public nested type of the SDW plugin, so it is found
                // with NonPublic binding flags.
                var triggerPatch = type.GetNestedType("Patch_Attack_OnAttackTrigger", BindingFlags.NonPublic)
                    ?? throw new TypeLoadException("SDW attack-trigger patch was not found.");
                SdwAlteredSharedData = AccessTools.Field(triggerPatch, "alteredSharedData")?.GetValue(null)
                    as IDictionary
                    ?? throw new MissingFieldException(triggerPatch.FullName, "alteredSharedData");
                SdwOriginalHitPointType =
                    AccessTools.Field(triggerPatch, "originalHitpointType")
                    ?? throw new MissingFieldException(triggerPatch.FullName, "originalHitpointType");
                // These calls only confirm the methods exist; InstallSdwRuntimePatches patches
                // them later.
                RequireMethod(triggerPatch, "ApplyDmgFactor");
                RequireMethod(triggerPatch, "Prefix");

                // The shared statics are assigned only after every check has passed, with
                // SdwCompatible last, so InstallSdwRuntimePatches never sees half-validated state.
                SdwPluginType = type;
                SdwTriggerPatchType = triggerPatch;
                SdwSpeedCallback = callbacks[0];
                SdwLoadedVersion = version;
                SdwCompatible = true;
            }
            catch (Exception exception)
            {
                // Shutdown clears any tables that were partly filled before the exception, so SDW
                // is left running on its own.
                ShutdownSdwRuntime();
                Log.LogError($"SDW compatibility could not initialize; SDW retains its own behavior. {exception.Message}");
            }
        }

        /// <summary>
        /// Runs only after a successful InitializeSdwRuntime; each required reflected member is
        /// checked for null first.
        /// </summary>
        private static void InstallSdwRuntimePatches()
        {
            if (!SdwCompatible || SdwPluginType == null || SdwTriggerPatchType == null || SdwSpeedCallback == null)
            {
                return;
            }

            try
            {
                // Uses its own Harmony instance, so ShutdownSdwRuntime can remove exactly these
                // hooks by id.
                SdwHarmony = new Harmony("goo.valheim.melbetia.sdw");
                SdwHarmony.Patch(
                    RequireMethod(SdwTriggerPatchType, "ApplyDmgFactor"),
                    transpiler: new HarmonyMethod(typeof(ZendeTraPlugin), nameof(SdwDamageFactorTranspiler)));
                // The melee transpiler runs last and after SDW's own patches, so it sees their
                // edited instructions when it searches for the single skill-factor call.
                SdwHarmony.Patch(
                    RequireMethod(typeof(Attack), nameof(Attack.DoMeleeAttack), Type.EmptyTypes), null, null,
                    new HarmonyMethod(typeof(ZendeTraPlugin), nameof(SdwMeleeSkillTranspiler)) { priority = Priority.Last, after = new[] { "org.bepinex.plugins.dualwield" } });
                SdwHarmony.Patch(
                    RequireMethod(typeof(Humanoid), nameof(Humanoid.OnStopMoving), Type.EmptyTypes), null, null,
                    new HarmonyMethod(typeof(ZendeTraPlugin), nameof(SdwStopMovingRotationTranspiler)));
                // The prefix and finalizer wrap SDW's trigger prefix to keep the off-hand scope
                // depth balanced, even when SDW throws.
                SdwHarmony.Patch(
                    RequireMethod(SdwTriggerPatchType, "Prefix"),
                    new HarmonyMethod(typeof(ZendeTraPlugin), nameof(SdwDispatchPrefix)),
                    finalizer: new HarmonyMethod(typeof(ZendeTraPlugin), nameof(SdwDispatchFinalizer)));
                // The snapshot prefix runs before SDW's trigger patch and its finalizer runs last,
                // so the snapshot covers everything SDW changes during the trigger.
                SdwHarmony.Patch(
                    RequireMethod(typeof(Attack), nameof(Attack.OnAttackTrigger), Type.EmptyTypes),
                    new HarmonyMethod(typeof(SdwHitSnapshotPatches), nameof(SdwHitSnapshotPatches.Prefix))
                        { priority = Priority.First, before = new[] { "org.bepinex.plugins.dualwield" } },
                    finalizer: new HarmonyMethod(typeof(SdwHitSnapshotPatches), nameof(SdwHitSnapshotPatches.Finalizer))
                        { priority = Priority.Last });
                SdwHarmony.Patch(
                    SdwSpeedCallback,
                    new HarmonyMethod(typeof(ZendeTraPlugin), nameof(SdwAnimationHandlerPrefix)));
                // Set only after every Patch call has succeeded; if any of them throws, the catch
                // block unpatches and clears everything.
                SdwReady = true;
                RepairSdwSkillCommand(SdwPluginType.Assembly);
                bool syncReady = VerifySdwSyncCompatibility();
                // Builds the local player's pair at once, so weapons already equipped when setup
                // finishes are recognized without a re-equip.
                if (Player.m_localPlayer != null)
                {
                    RefreshSdwPair(Player.m_localPlayer);
                }
                // Shows just the tested version when no loaded version was recorded or when it
                // matches; otherwise shows both.
                var versionState = SdwLoadedVersion == null ||
                    SdwLoadedVersion == SdwTestedVersion
                    ? $"SDW {SdwTestedVersion}" : $"SDW {SdwLoadedVersion} (tested with {SdwTestedVersion})";
                Log.LogInfo(
                    $"{versionState} combat compatibility ready: four independent weapon categories; " +
                    "native melee skill scaling per hand (left: dual skill; right: weapon skill); " +
                    "SDW progression retained; attack speed composed once. " +
                    (GcoDualWieldScalingReady ? "" :
                        "GCO dual-wield scaling is off (see the warning above); SDW's " +
                        "own damage and stamina formulas apply. ") +
                    (syncReady
                        ? "ServerSync field compatibility verified."
                        : "ServerSync field compatibility unavailable; see the installation error above."));
            }
            catch (Exception exception)
            {
                ShutdownSdwRuntime();
                Log.LogError($"SDW compatibility could not initialize; SDW retains its own behavior. {exception.Message}");
            }
        }

        /// <summary>
        /// Of the plugin's own entries, only SDW ones are handled: available ones are registered
        /// for commands, and unavailable ones are hidden by setting Browsable to false on their
        /// configuration-manager tags.
        /// </summary>
        private static void OfferSdwSettings()
        {
            foreach (var entry in GcoOwnedConfigEntries)
            {
                if (!IsSdwEntry(entry))
                {
                    continue;
                }
                if (!IsUnavailableSdwEntry(entry))
                {
                    RegisterCommandConfigEntry(entry);
                }
                else
                {
                    foreach (var tag in entry.Description.Tags)
                    {
                        if (tag is ConfigurationManagerAttributes attributes)
                        {
                            attributes.Browsable = false;
                        }
                    }
                }
            }
            // Page actions are offered only once the patches are installed.
            if (SdwReady)
            {
                OfferSdwPageActions();
            }
        }

        /// <summary>
        /// Flags are cleared first, so hooks that are still installed while unpatching runs see SDW
        /// as not ready and pass through.
        /// </summary>
        private static void ShutdownSdwRuntime()
        {
            SdwReady = false;
            SdwCompatible = false;
            SdwDamageFactorReady = false;
            SdwMeleeSkillReady = false;
            SdwPluginType = null;
            SdwTriggerPatchType = null;
            SdwSpeedCallback = null;
            SdwLoadedVersion = null;
            RestoreSdwSkillCommand();
            // A failure while unpatching is logged as a warning so the rest of the cleanup still
            // runs; the finally block drops the Harmony instance either way.
            try { SdwHarmony?.UnpatchAll(SdwHarmony.Id); }
            catch (Exception exception)
            {
                Log.LogWarning(
                    "Could not remove every SDW compatibility hook; continuing GCO shutdown cleanup. " +
                    exception);
            }
            finally { SdwHarmony = null; }
            SdwAnimationSettings.Clear();
            SdwStaminaSettings.Clear();
            SdwDamageSettings.Clear();
            SdwAttackSlots.Clear();
            SdwSkillMap = null;
            SdwAlteredSharedData = null;
            SdwOriginalHitPointType = null;
            // Resetting the depth and the skill context keeps a stale off-hand scope from reaching
            // attacks after a later setup.
            SdwOffhandScopeDepth = 0;
            ActiveSdwSkillContext = default;
            // New tables replace the old ones, which drops every player and item mapping at once.
            SdwPairs = new ConditionalWeakTable<Player, SdwPair>();
            SdwEquippedItems = new ConditionalWeakTable<ItemDrop.ItemData, SdwPair>();
        }

        // ── Composable per-hand skill scaling (prefixes) ────────────────────

        private static bool SdwDispatchPrefix(Attack __0, out int __state)
        {
            // Saves the depth before any change, so the finalizer restores exactly this value. For
            // example, depth 0 becomes 1 during SDW's prefix and returns to 0 afterwards, even if
            // SDW throws.
            __state = SdwOffhandScopeDepth;
            if (!TryGetSdwPair(__0, out _))
            {
                return true;
            }
            // Returning false skips SDW's trigger prefix for an attack canceled before its hitbox;
            // the depth is left unchanged.
            if (HasAttackFlag(__0, AttackRuntimeFlags.SdwCanceledBeforeHitbox))
            {
                return false;
            }
            SdwOffhandScopeDepth++;
            return true;
        }

        /// <summary>
        /// Runs whether or not SDW's prefix ran or threw, and returns the exception unchanged so it
        /// still propagates.
        /// </summary>
        private static Exception SdwDispatchFinalizer(Exception __exception, int __state)
        {
            SdwOffhandScopeDepth = __state;
            return __exception;
        }

        /// <summary>
        /// Returns true with an overriding cost, or false so the caller keeps its own cost. It
        /// needs weapon modifiers, a live pair with the resources feature, no ignored hand, SDW
        /// stamina rows for the category and a mapped dual skill.
        /// </summary>
        private static bool TryGetSdwAttackStaminaCost(Attack __instance, out float __result)
        {
            __result = 0f;
            if (!WeaponModifiersActive || !SdwReady ||
                !TryGetSdwPair(__instance, out var pair) ||
                !IsWeaponFeatureEnabled(pair.Category, ModFeature.Resources) ||
                IsWeaponIgnored(pair.Left) || IsWeaponIgnored(pair.Right) ||
                !SdwStaminaSettings.TryGetValue(pair.Category, out var settings) ||
                settings == null || SdwSkillMap == null ||
                !SdwSkillMap.TryGetValue(pair.Skill, out var foreignSkill))
            {
                return false;
            }
            bool scaled = UseGcoDualWieldScaling;
            bool alternate = UsesAlternateSdwStaminaFormula(pair.Category);
            // Without scaling or an alternate formula, real multi-level chains keep SDW's cost.
            if (!scaled && !alternate && __instance.m_attackChainLevels > 1)
            {
                return false;
            }
            int step;
            WeaponProfileAttackStep profileStep = null;
            // Single-level attacks may come from a weapon profile template: the running attack's
            // runtime is checked first, then the owner's pending profile attack.
            if (__instance.m_attackChainLevels <= 1)
            {
                if (WeaponProfileAttackRuntimes.TryGetValue(__instance,
                        out WeaponProfileAttackRuntime activeRuntime))
                {
                    profileStep = activeRuntime.Step;
                }
                else if (PendingWeaponProfileAttacks.TryGetValue(pair.Owner,
                             out PendingWeaponProfileAttack pendingAttack))
                {
                    profileStep = pendingAttack.Step;
                }
            }
            bool templateChain = __instance.m_attackChainLevels <= 1 &&
                                 profileStep != null;
            // A plain single attack with neither scaling nor an alternate formula is not
            // overridden.
            if (!scaled && !alternate && !templateChain) return false;
            if (templateChain)
            {
                // A secondary template maps to slot 0; other templates map their chain step,
                // clamped to 0..2, to slots 1..3. For example, TemplateChainStep 5 clamps to 2 and
                // gives slot 3.
                step = profileStep.TemplateAttack ==
                       ProfileTemplateAttackKind.Secondary
                    ? 0
                    : Mathf.Clamp(profileStep.TemplateChainStep, 0, 2) + 1;
            }
            else
            {
                // A multi-level chain uses its current level clamped to 0..2 plus 1; any other
                // attack uses slot 0, the secondary row.
                step = __instance.m_attackChainLevels > 1
                    ? Mathf.Clamp(AttackCurrentChainLevelRef(__instance), 0, 2) + 1 : 0;
            }
            float staminaCost = settings[step].Value;
            // On success the alternate formula overwrites staminaCost through the out argument.
            bool hasAlternateFormula = alternate &&
                                       TryGetAlternateSdwStaminaCost(
                                           pair, settings, step, out staminaCost);
            // If the alternate formula was requested but produced nothing, a cost is still
            // produced only when scaling or a template chain applies.
            if (!hasAlternateFormula && !scaled && !templateChain) return false;
            // Restores the configured cost, because a failed alternate call may have overwritten
            // staminaCost through its out argument.
            if (!hasAlternateFormula) staminaCost = settings[step].Value;
            __result = hasAlternateFormula
                ? ApplyAlternateSdwStaminaBonuses(
                    __instance, pair, staminaCost, foreignSkill, scaled)
                : ApplySdwStaminaSkillDiscount(pair, staminaCost, foreignSkill, scaled);
            // moveFactor is this slot's default cost divided by slot 1's default, or 0 when slot
            // 1's default is not positive; for example, defaults of 30 and 20 give 1.5.
            if (IsDebugLogChannelEnabled("StaminaCosts"))
            {
                WriteDebugEvent(
                    "StaminaCosts",
                    $"attack={System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(__instance)} " +
                    $"SDW {pair.Category} slot={step}, source={(hasAlternateFormula ? "weapon bases" : "SDW fixed cost")}, " +
                    $"alternateRequested={alternate}, leftBase={pair.Left.m_shared?.m_attack?.m_attackStamina}, " +
                    $"rightBase={pair.Right.m_shared?.m_attack?.m_attackStamina}, " +
                    $"moveDefault={settings[step].DefaultValue}, primaryDefault={settings[1].DefaultValue}, moveFactor={((float)settings[1].DefaultValue > 0f ? (float)settings[step].DefaultValue / (float)settings[1].DefaultValue : 0f)}, " +
                    $"SDWConfiguredCost={settings[step].Value}, scaledBase={staminaCost}, " +
                    $"GcoSkill={scaled}, weaponSkill={pair.Owner.GetSkillFactor(pair.Skill)}, " +
                    $"dualSkill={pair.Owner.GetSkillFactor(foreignSkill)}, afterBonuses={__result}.");
            }
            return true;
        }

        /// <summary>
        /// __0 is the character and __1 the incoming speed. Returning true lets SDW's callback run;
        /// returning false replaces its result with __result.
        /// </summary>
        private static bool SdwAnimationHandlerPrefix(Character __0, double __1, ref double __result)
        {
            if (!SdwReady || !ModActive || AttackSpeedRetreats ||
                __0 is not Player player)
            {
                return true;
            }
            var pair = RefreshSdwPair(player);
            if (pair == null || IsWeaponIgnored(pair.Left) || IsWeaponIgnored(pair.Right))
            {
                return true;
            }
            // Defaults to the incoming speed, so the early false returns below leave speed
            // unchanged and skip SDW's change.
            __result = __1;
            // Outside an attack, or when the attack animation was interrupted, SDW's speed change
            // is suppressed.
            if (!player.InAttack() || GetCurrentAttackInstance(player) is not { } attack ||
                IsAttackAnimationInterrupted(attack, player))
            {
                return false;
            }
            // An attack whose category is known but is not an SDW category goes back to SDW's
            // callback.
            if (TryGetAttackCategory(attack, out var category) && !IsSdwCategory(category))
            {
                return true;
            }
            var animator = SdwAnimatorRef(player);
            if (animator == null) return false;
            float baseline = GetSdwAnimationBaseline(pair, animator);
            // When this attack already tracks a speed state for the animator, the SDW baseline is
            // folded into that state, so attack speed is applied once and not multiplied again
            // here.
            if (AttackAnimationSpeedContexts.TryGetValue(attack,
                    out var states))
            {
                foreach (var state in states)
                {
                    if (state.IsFor(animator))
                    {
                        __result = state.UpdateSdwBaseline(baseline);
                        return false;
                    }
                }
            }
            // With no tracked state, the baseline scales the incoming speed directly; for example,
            // 1.0 with a baseline of 1.2 gives 1.2.
            __result = __1 * baseline;
            return false;
        }

        private static AttackAnimatorSpeedState BuildSdwAttackAnimationSpeedState(
            Character character, Animator animator, float multiplier, float foreignFactor)
        {
            // The animation event is dropped when it drives a different animator, so entry speed
            // and pause data come from the same animator.
            var animEvent = SdwAnimEventRef(character);
            if (animEvent != null && CharacterAnimEventAnimatorRef(animEvent) != animator)
            {
                animEvent = null;
            }
            var entrySpeed = GetSdwEntrySpeed(animator, animEvent);
            return new AttackAnimatorSpeedState(
                animator, entrySpeed, multiplier, animEvent,
                sdw: true, foreignFactor: foreignFactor);
        }

        /// <summary>
        /// A near-zero animator speed is treated as paused. The paused speed stored on the event is
        /// used while its pause timer runs; otherwise 1 is used.
        /// </summary>
        private static float GetSdwEntrySpeed(Animator animator, CharacterAnimEvent animEvent)
        {
            float speed = animator.speed;
            if (speed <= 0.001f)
            {
                speed = animEvent != null && SdwPauseTimerRef(animEvent) > 0f
                    ? SdwPauseSpeedRef(animEvent)
                    : 1f;
            }
            return speed;
        }

        /// <summary>
        /// Refills the pair's reusable clip list from layer 0 and caches the speed entry per clip,
        /// so the slot lookup runs only when the clip changes.
        /// </summary>
        private static float GetSdwAnimationBaseline(
            SdwPair pair, Animator animator)
        {
            animator.GetCurrentAnimatorClipInfo(0, pair.Clips);
            AnimationClip clip = pair.Clips.Count > 0 ? pair.Clips[0].clip : null;
            if (clip != pair.SpeedClip)
            {
                pair.SpeedClip = clip;
                // The clip name selects a slot from SDW's attack map; unknown names and slots
                // outside the speed array give no entry.
                pair.ClipSpeed = clip != null &&
                    SdwAttackSlots.TryGetValue(clip.name, out var slot) &&
                    slot >= 0 && slot < pair.AnimationSpeeds.Length
                    ? pair.AnimationSpeeds[slot] : null;
            }
            // Speeds are stored as percentages: 120 gives a baseline of 1.2, and no clip or no
            // entry gives 1.
            return pair.ClipSpeed == null ? 1f : pair.ClipSpeed.Value / 100f;
        }

        /// <summary>
        /// Recomputes the baseline for an SDW attack and stores it in the first state that belongs
        /// to the owner's animator; it does nothing when no such state exists.
        /// </summary>
        private static void RefreshSdwAnimationBaseline(
            object attackInstance,
            List<AttackAnimatorSpeedState> states)
        {
            if (!TryGetAttackCategory(attackInstance, out var category) || !IsSdwCategory(category) ||
                attackInstance is not Attack attack || !TryGetSdwPair(attack, out var pair))
            {
                return;
            }
            var animator = SdwAnimatorRef(pair.Owner);
            if (animator == null)
            {
                return;
            }
            foreach (var state in states)
            {
                if (state.IsFor(animator))
                {
                    state.UpdateSdwBaseline(GetSdwAnimationBaseline(pair, animator));
                    return;
                }
            }
        }

        /// <summary>
        /// True when the skill is the dual skill that SDW maps from any SDW category's weapon
        /// skill.
        /// </summary>
        private static bool IsSdwOffhandSkill(Skills.SkillType skill)
        {
            if (!SdwReady || SdwSkillMap == null) return false;
            foreach (var category in SdwCategories)
            {
                if (SdwSkillMap.TryGetValue(category.Skill, out var foreignSkill) &&
                    foreignSkill == skill)
                {
                    return true;
                }
            }
            return false;
        }

        // ── Native skill-scaling transpilers ────────────────────────────────

        private static bool GcoDualWieldScalingReady =>
            SdwDamageFactorReady && SdwMeleeSkillReady && AttackModifyDamageHookInstalled;
        /// <summary>
        /// A missing config entry counts as off, and the entry is honored only when every required
        /// hook is ready.
        /// </summary>
        private static bool UseGcoDualWieldScaling =>
            GcoDualWieldScalingReady && UseGcoDualWieldSkillScaling != null &&
            UseGcoDualWieldSkillScaling.Value;

        /// <summary>
        /// skill stays 0 whenever the result is false; on success it is the SDW dual skill mapped
        /// from the pair's weapon skill.
        /// </summary>
        private static bool TryGetGcoDualWieldSkill(SdwPair pair, out Skills.SkillType skill)
        {
            skill = 0;
            return SdwReady && WeaponModifiersActive &&
                   !IsWeaponIgnored(pair.Left) && !IsWeaponIgnored(pair.Right) &&
                   UseGcoDualWieldScaling &&
                   SdwSkillMap != null && SdwSkillMap.TryGetValue(pair.Skill, out skill);
        }

        /// <summary>
        /// Takes the place of Character.GetRandomSkillFactor inside DoMeleeAttack. The native roll
        /// is used unless the active SDW context belongs to this character and names a damage skill
        /// for this attack.
        /// </summary>
        private static float SdwMeleeSkillFactor(
            Character character, Skills.SkillType nativeSkill, Attack attack)
        {
            var context = ActiveSdwSkillContext;
            if (!ReferenceEquals(context.Player, character) ||
                !context.TryGetDamageSkill(attack, out var skill))
            {
                return character.GetRandomSkillFactor(nativeSkill);
            }
            float skillFactor;
            // With always-max damage, the upper end of the skill's random range is used instead of
            // a random roll.
            if (AlwaysDoMaxDamage != null && AlwaysDoMaxDamage.Value)
            {
                character.GetSkills().GetRandomSkillRange(out _, out skillFactor, skill);
            }
            else
            {
                skillFactor = character.GetSkills().GetRandomSkillFactor(skill);
            }
            // The roll is recorded against the substituted skill, not the native one.
            RecordSkillRoll(character, skillFactor, skill);
            return skillFactor;
        }

        /// <summary>
        /// Replaces the one native skill-factor call in DoMeleeAttack with SdwMeleeSkillFactor. The
        /// character and skill are already on the stack; ldarg.0 adds the Attack instance as the
        /// third argument.
        /// </summary>
        private static IEnumerable<CodeInstruction> SdwMeleeSkillTranspiler(
            IEnumerable<CodeInstruction> instructions)
        {
            var code = new List<CodeInstruction>(instructions);
            // Cleared first, so a run that bails out leaves dual-wield scaling reported as not
            // ready.
            SdwMeleeSkillReady = false;
            var native = AccessTools.DeclaredMethod(
                typeof(Character), nameof(Character.GetRandomSkillFactor),
                new[] { typeof(Skills.SkillType) });
            var replacement = AccessTools.DeclaredMethod(
                typeof(ZendeTraPlugin), nameof(SdwMeleeSkillFactor));
            var index = code.FindIndex(c =>
                (c.opcode == OpCodes.Call || c.opcode == OpCodes.Callvirt) &&
                Equals(c.operand, native));
            // Zero matches or more than one match makes the target ambiguous, so the method is
            // left unchanged.
            if (index < 0 || code.FindIndex(index + 1, c =>
                    (c.opcode == OpCodes.Call || c.opcode == OpCodes.Callvirt) &&
                    Equals(c.operand, native)) >= 0)
            {
                return SkipTranspiler(
                    code, "Dual wield: Attack.DoMeleeAttack no longer has exactly one skill-factor call; dual-wield damage and stamina keep SDW's own formula.");
            }
            var old = code[index];
            var arguments = new CodeInstruction(OpCodes.Ldarg_0);
            var call = new CodeInstruction(OpCodes.Call, replacement);
            // Labels move to the new first instruction, so branches that targeted the call still
            // land before its added argument.
            arguments.labels.AddRange(old.labels);
            foreach (var block in old.blocks)
            {
                // An exception block that ends at the old call stays on the call; all other blocks
                // move to the instruction that now comes first.
                if (block.blockType == ExceptionBlockType.EndExceptionBlock) call.blocks.Add(block);
                else arguments.blocks.Add(block);
            }
            // The call replaces the old instruction before ldarg.0 is inserted ahead of it, so
            // index still points at the right place.
            code[index] = call;
            code.Insert(index, arguments);
            SdwMeleeSkillReady = true;
            return code;
        }

        /// <summary>
        /// While an SDW skill context is active, SDW's configured factor becomes 1 so it does not
        /// stack with the per-hand skill roll; otherwise it passes through unchanged.
        /// </summary>
        private static float SdwConfiguredDamageFactor(float configuredFactor)
        {
            return ActiveSdwSkillContext.Attack != null ? 1f : configuredFactor;
        }
    }
}
