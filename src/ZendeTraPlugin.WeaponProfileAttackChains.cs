/*
 * Runs profile-driven attack chains around the humanoid attack start. The prefix picks the next
 * chain step for the character, clones a template attack and swaps it into the weapon's shared
 * data. It records a pending entry that the postfix turns into per-Attack runtime metadata before
 * committing the chain index, while the finalizer undoes the swap when the start throws. Two more
 * prefixes decide chain continuation for attacks carrying that metadata. The rest writes active
 * profiles' native fields onto ObjectDB prefabs and moves enabled local profile YAML between host
 * and clients as a length-prefixed text bundle.
 */
using BepInEx;
using BepInEx.Configuration;
using ConditionalConfigSync;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

namespace ZendeTra
{
    public sealed partial class ZendeTraPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Harmony prefix: __1 is the hooked method's second argument, read here as the
        /// secondary-attack flag. Everything the postfix and finalizer need travels in __state.
        /// Returning false skips the original start entirely.
        /// </summary>
        private static bool WeaponProfileHumanoidStartAttackPrefix(object __instance, ref bool __1, ref WeaponProfileStartAttackState __state)
        {
            // A null state makes the postfix return at once and turns the finalizer's restore into
            // a no-op. Every early return before a state is built therefore leaves nothing to
            // undo.
            __state = null;
            if (!ModActive || !(__instance is Character character)) return true;
            ItemDrop.ItemData attackItem = GetWeaponProfileAttackItemUnchecked(GetCurrentWeapon(character), character);
            bool excluded = IsBuiltinWeaponExcluded(attackItem);
            // With profiles switched off, a weapon that is not excluded and no config context,
            // vanilla runs untouched and no scope is pushed.
            if (!WeaponProfilesEnabled && !excluded && !HasWeaponProfileConfigContext()) return true;
            WeaponProfileDefinition resolvedProfile = ResolveWeaponProfileUnchecked(attackItem);
            if (resolvedProfile == null)
            {
                // With no resolved profile, only a scope is pushed (carrying the excluded flag).
                // No Profile or Pending is set, so the postfix restores the scope and then stops
                // at its profile check.
                __state = new WeaponProfileStartAttackState { Weapon = attackItem, Scope = PushWeaponProfileScopeFor(null, excluded), HasScope = true };
                return true;
            }

            WeaponProfileDefinition profile = resolvedProfile;
            WeaponProfileStartAttackState state = new WeaponProfileStartAttackState { Weapon = attackItem, Profile = profile, Secondary = __1 };
            __state = state;

            WeaponProfileAttackChain chain = __1 ? profile.SecondaryChain : profile.PrimaryChain;
            // Ignored weapons, disabled or empty chains, and missing shared data fall back to the
            // weapon's own attack. The profile context is still pushed, but with no step overrides
            // and no swap.
            if (profile.IgnoreWeapon || !chain.Enabled || chain.Steps.Count == 0 || attackItem?.m_shared == null)
            {
                state.Scope = PushWeaponProfileContext(new WeaponProfileRuntimeContext(profile, null, null, false), applyRawOverlay: true);
                state.HasScope = true;
                return true;
            }

            int stepIndex = GetNextWeaponProfileChainIndex(character, profile, chain, __1);
            // A stored index outside the current chain, for example after the profile shrank,
            // restarts the chain at step 0.
            if (stepIndex < 0 || stepIndex >= chain.Steps.Count) stepIndex = 0;
            WeaponProfileAttackStep step = chain.Steps[stepIndex];
            state.Scope = PushWeaponProfileContext(new WeaponProfileRuntimeContext(profile, step.TypedGcoOverrides, step.RawConfigOverrides, false), applyRawOverlay: true);
            state.HasScope = true;
            // Steps 0, 1 and 2 map to Primary1..3 and later steps to Primary4; a secondary step is
            // always Secondary.
            AttackRole role = __1 ? AttackRole.Secondary : PrimaryRoleForProfileStep(stepIndex);
            // The baselines are read from m_attack before the swap further down replaces it. A
            // rotation factor of zero or less is recorded as "no baseline" through the flag, while
            // the out value is stored either way.
            bool hasRotationBaseline = TryGetPreProfileAttackRotationFactor(attackItem.m_shared.m_attack, out float baselineRotation)
                && baselineRotation > 0f;
            float? movementBaseline = null;
            // The movement baseline is captured only for players whose refreshed pairing is
            // DualWieldDaggers; every other character keeps null.
            if (character is Player movementPlayer)
            {
                SdwPair movementPair = RefreshSdwPair(movementPlayer);
                if (movementPair?.Category == WeaponCategory.DualWieldDaggers && TryGetPreProfileAttackMovementFactor(attackItem.m_shared.m_attack, out float baselineMovement))
                    movementBaseline = baselineMovement;
            }
            PendingWeaponProfileAttack pending = new PendingWeaponProfileAttack
            {
                Profile = profile,
                Step = step,
                Secondary = __1,
                Index = stepIndex,
                Role = role,
                HasVanillaPrimaryRotationBaseline = hasRotationBaseline,
                VanillaPrimaryRotationBaseline = baselineRotation,
                VanillaPrimaryMovementBaseline = movementBaseline
            };
            // The entry is keyed by character so the postfix and finalizer can find and remove it;
            // a newer start by the same character overwrites it.
            PendingWeaponProfileAttacks[character] = pending;
            WeaponProfileAttackSwapActiveCharacters.Add(character);
            state.Pending = pending;

            // On failure, both per-character registrations are dropped before returning false, so
            // no later patch publishes or commits this step. The start is blocked rather than run
            // with the unmodified weapon.
            if (!TryBuildWeaponProfileTemplateAttack(profile, step, attackItem, out Attack suppliedAttack, out string supplyError) || suppliedAttack == null)
            {
                PendingWeaponProfileAttacks.Remove(character);
                WeaponProfileAttackSwapActiveCharacters.Remove(character);
                Log.LogWarning($"Weapon Profile '{profile.PrefabName}' blocked custom {(__1 ? "secondary" : "primary")} chain step {stepIndex + 1}: {supplyError}. No fallback attack was substituted.");
                return false;
            }

            // HumanoidArgValue is sampled by Character.StartAttack after this Prefix returns. The
            // weapon data is removed from vanilla attack selection for the complete inner method.
            state.SuppliedAttack = suppliedAttack;
            // The swap writes onto the item's shared data, and OriginalAttack keeps the replaced
            // attack for the single restore in the postfix or finalizer.
            if (__1)
            {
                state.OriginalAttack = attackItem.m_shared.m_secondaryAttack;
                attackItem.m_shared.m_secondaryAttack = suppliedAttack;
            }
            else
            {
                state.OriginalAttack = attackItem.m_shared.m_attack;
                attackItem.m_shared.m_attack = suppliedAttack;
            }

            return true;
        }

        /// <summary>
        /// Harmony postfix: restores the swap, clears per-character registrations, then publishes
        /// runtime metadata on the Attack the character is now running and advances the chain.
        /// </summary>
        private static void WeaponProfileHumanoidStartAttackPostfix(object __instance, bool __result, WeaponProfileStartAttackState __state)
        {
            if (__state == null) return;

            // Only this Postfix runs after a clean Valheim return or an internal Finalizer-suppressed
            // exception, so the weapon asset is deliberately unswapped exactly once.
            __state.RestoreWeaponSwap();

            if (!(__instance is Character character)) return;

            WeaponProfileAttackSwapActiveCharacters.Remove(character);
            PendingWeaponProfileAttack pending = __state.Pending;
            PendingWeaponProfileAttacks.Remove(character);
            // Metadata is published only when the original reported a started attack and a
            // non-ignored profile was resolved. This skips the scope-only path, where Profile is
            // null.
            if (!__result || __state.Profile == null || __state.Profile.IgnoreWeapon) return;

            Attack currentAttack = GetCurrentAttackInstance(character);
            // Valheim may reuse an Attack instance for subsequent chain levels. Replacing its metadata
            // is therefore authoritative and makes every publication idempotent.
            if (currentAttack != null)
            {
                // ConditionalWeakTable.Add throws on an existing key, so any earlier entry for a
                // reused Attack instance is removed first.
                WeaponProfileAttackRuntimes.Remove(currentAttack);
                if (pending != null)
                {
                    // Real ownership is published only after every early return and every non-finalized
                    // exception point above; an exception cannot leave stale combat metadata behind.
                    WeaponProfileAttackRuntimes.Add(currentAttack, new WeaponProfileAttackRuntime(
                        pending.Profile, pending.Step, pending.Role, pending.Secondary, pending.Index,
                        hasExplicitRole: true, hasVanillaPrimaryRotationBaseline: pending.HasVanillaPrimaryRotationBaseline,
                        vanillaPrimaryRotationBaseline: pending.VanillaPrimaryRotationBaseline,
                        vanillaPrimaryMovementBaseline: pending.VanillaPrimaryMovementBaseline));
                }
                else
                {
                    // Without a pending step (the fallback path), the role comes from the running
                    // attack itself. Step index -1 marks the entry as not a custom chain step, so
                    // the chain prefixes below treat it as outside the chain.
                    AttackRole secondaryRole = __state.Secondary ? AttackRole.Secondary : ResolvePrimaryChainRole(currentAttack);
                    WeaponProfileAttackRuntimes.Add(currentAttack, new WeaponProfileAttackRuntime(
                        __state.Profile, null, secondaryRole, __state.Secondary, -1,
                        hasExplicitRole: false, hasVanillaPrimaryRotationBaseline: false,
                        vanillaPrimaryRotationBaseline: 0f,
                        vanillaPrimaryMovementBaseline: null));
                }
            }

            // The chain index moves only after a successful, published start; a blocked or failed
            // start leaves the next index unchanged.
            if (pending != null) CommitWeaponProfileChainStep(character, pending, currentAttack);
        }

        /// <summary>
        /// The state and per-character entries are cleaned up whether or not an exception occurred,
        /// and returning __exception unchanged leaves any exception to propagate.
        /// </summary>
        private static Exception WeaponProfileHumanoidStartAttackFinalizer(Exception __exception, object __instance, WeaponProfileStartAttackState __state)
        {
            // Finalizer rethrows by returning its parameter. Complete the one possible restoration and
            // dispose of the scope here without marking or committing a successful custom step.
            __state?.Restore();
            if (__instance is Character character)
            {
                WeaponProfileAttackSwapActiveCharacters.Remove(character);
                PendingWeaponProfileAttacks.Remove(character);
            }
            return __exception;
        }

        /// <summary>
        /// Returns the step to use next and creates the character's chain state on first use. The
        /// primary and secondary chains keep separate profile keys, indices and success times.
        /// </summary>
        private static int GetNextWeaponProfileChainIndex(Character character, WeaponProfileDefinition profile, WeaponProfileAttackChain chain, bool secondary)
        {
            if (!WeaponProfileChainStates.TryGetValue(character, out WeaponProfileChainState state))
            {
                state = new WeaponProfileChainState();
                WeaponProfileChainStates[character] = state;
            }

            string profileKey = profile.PrefabName;
            float now = Time.time;
            if (secondary)
            {
                // The secondary chain restarts when the profile differs (ignoring case) or the
                // last success is older than the reset window. The window is never below 0.05 s:
                // with ResetSeconds 1.2 and a success at t=10, a press at t=11.5 gives 1.5 > 1.2
                // and returns step 0.
                if (!string.Equals(state.SecondaryProfile, profileKey, StringComparison.OrdinalIgnoreCase) ||
                    now - state.SecondaryLastSuccessTime > Mathf.Max(0.05f, chain.ResetSeconds))
                {
                    state.SecondaryNextIndex = 0;
                }
                state.SecondaryProfile = profileKey;
                // Clamped to the last step. With zero steps Math.Max gives 0, but the prefix has
                // already returned for empty chains.
                return Mathf.Clamp(state.SecondaryNextIndex, 0, Math.Max(0, chain.Steps.Count - 1));
            }

            // The primary chain also restarts when ShouldRestartPrimaryAfterJump reports true for
            // the character, on top of the profile and time checks.
            if (ShouldRestartPrimaryAfterJump(character) ||
                !string.Equals(state.PrimaryProfile, profileKey, StringComparison.OrdinalIgnoreCase) ||
                now - state.PrimaryLastSuccessTime > Mathf.Max(0.05f, chain.ResetSeconds))
            {
                state.PrimaryNextIndex = 0;
            }
            state.PrimaryProfile = profileKey;
            return Mathf.Clamp(state.PrimaryNextIndex, 0, Math.Max(0, chain.Steps.Count - 1));
        }

        /// <summary>
        /// Stores the index after the one just used, with its profile and success time, which the
        /// next GetNextWeaponProfileChainIndex call compares against.
        /// </summary>
        private static void CommitWeaponProfileChainStep(Character character, PendingWeaponProfileAttack pending, Attack attack)
        {
            // Attacks flagged as jump attacks do not advance or refresh the chain.
            if (attack != null && HasAttackFlag(attack, AttackRuntimeFlags.Jump)) return;
            if (!WeaponProfileChainStates.TryGetValue(character, out WeaponProfileChainState state))
            {
                state = new WeaponProfileChainState();
                WeaponProfileChainStates[character] = state;
            }

            WeaponProfileAttackChain chain = pending.Secondary ? pending.Profile.SecondaryChain : pending.Profile.PrimaryChain;
            // The index wraps: with 3 steps, finishing index 2 gives (2+1)%3 = 0.
            int nextIndex = chain.Steps.Count > 0 ? (pending.Index + 1) % chain.Steps.Count : 0;
            if (pending.Secondary)
            {
                state.SecondaryProfile = pending.Profile.PrefabName;
                state.SecondaryNextIndex = nextIndex;
                state.SecondaryLastSuccessTime = Time.time;
            }
            else
            {
                state.PrimaryProfile = pending.Profile.PrefabName;
                state.PrimaryNextIndex = nextIndex;
                state.PrimaryLastSuccessTime = Time.time;
            }
        }

        /// <summary>
        /// Index 0 maps to Primary1, 1 to Primary2 and 2 to Primary3; any other value, including
        /// negatives, falls to Primary4.
        /// </summary>
        private static AttackRole PrimaryRoleForProfileStep(int index)
        {
            switch (index)
            {
                case 0: return AttackRole.Primary1;
                case 1: return AttackRole.Primary2;
                case 2: return AttackRole.Primary3;
                default: return AttackRole.Primary4;
            }
        }

        /// <summary>
        /// Builds a standalone attack for one step from an ObjectDB item, either the step's
        /// TemplatePrefab or the profile's own prefab. On any failure it returns false with a
        /// message for the caller's warning and leaves attack null.
        /// </summary>
        private static bool TryBuildWeaponProfileTemplateAttack(
            WeaponProfileDefinition profile,
            WeaponProfileAttackStep step,
            ItemDrop.ItemData currentWeapon,
            out Attack attack,
            out string error)
        {
            attack = null;
            error = string.Empty;
            string templateName = string.IsNullOrWhiteSpace(step.TemplatePrefab)
                ? profile.PrefabName
                : step.TemplatePrefab;
            ItemDrop.ItemData templateData = ObjectDB.instance != null
                ? ObjectDB.instance.GetItemPrefab(templateName)?.GetComponent<ItemDrop>()?.m_itemData
                : null;
            if (templateData?.m_shared == null)
            {
                error = "template prefab not found in ObjectDB: " + templateName;
                return false;
            }

            // Only the Secondary kind picks the template's secondary attack; every other
            // ProfileTemplateAttackKind uses its primary attack.
            bool useSecondaryFamily = step.TemplateAttack == ProfileTemplateAttackKind.Secondary;
            Attack selectedTemplate = useSecondaryFamily
                ? templateData.m_shared.m_secondaryAttack
                : templateData.m_shared.m_attack;
            if (selectedTemplate == null || string.IsNullOrWhiteSpace(selectedTemplate.m_attackAnimation))
            {
                error = "template attack has no animation";
                return false;
            }

            // All later edits go to the clone, not to the template prefab's attack.
            Attack clone = selectedTemplate.Clone();
            // For a chained primary template, the step picks one native level by suffixing its
            // index to the animation name. For example, base name "atk" with 3 levels and
            // TemplateChainStep 1 gives "atk1", while step 3 fails because the range is 0..2.
            if (!useSecondaryFamily && selectedTemplate.m_attackChainLevels > 1)
            {
                if (step.TemplateChainStep < 0 || step.TemplateChainStep >= selectedTemplate.m_attackChainLevels)
                {
                    error = $"templateChainStep {step.TemplateChainStep} is outside native chain range 0..{selectedTemplate.m_attackChainLevels - 1}";
                    return false;
                }
                clone.m_attackAnimation = selectedTemplate.m_attackAnimation + step.TemplateChainStep.ToString(CultureInfo.InvariantCulture);
                // A chain level count of 1 makes the clone a single attack, so chaining comes from
                // the profile's steps.
                clone.m_attackChainLevels = 1;
            }
            else
            {
                // Secondary and unchained templates have only level 0, so any positive step is
                // rejected; negative values pass here.
                if (step.TemplateChainStep > 0)
                {
                    error = "templateChainStep > 0 requires a chained primary template";
                    return false;
                }
                clone.m_attackChainLevels = 1;
            }

            // Overrides apply in dictionary order, and the first failing one aborts the build with
            // no partial result returned.
            foreach (KeyValuePair<string, string> nativeOverride in step.NativeAttackOverrides)
            {
                if (!TryApplyNativeFieldOverrideWithoutBaseline(clone, nativeOverride.Key, nativeOverride.Value, out string nativeError))
                {
                    error = "native override " + nativeOverride.Key + " failed: " + nativeError;
                    return false;
                }
            }

            attack = clone;
            return true;
        }

        /// <summary>
        /// Sets one field on target from text. It accepts either "m_damages.X" /
        /// "m_damagesPerLevel.X" for a float damage component, or a single field name converted by
        /// type. Field lookups ignore case and include non-public fields, and every failure returns
        /// false with a message instead of throwing.
        /// </summary>
        private static bool TryApplyNativeFieldOverrideWithoutBaseline(object target, string fieldPath, string raw, out string error)
        {
            error = string.Empty;
            string[] parts = fieldPath.Split('.');
            if (parts.Length == 2 &&
                (parts[0].Equals("m_damages", StringComparison.OrdinalIgnoreCase) ||
                 parts[0].Equals("m_damagesPerLevel", StringComparison.OrdinalIgnoreCase)))
            {
                FieldInfo container = target.GetType().GetField(parts[0], BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.IgnoreCase);
                if (container == null || container.FieldType != typeof(HitData.DamageTypes))
                {
                    error = "damage container field was not found";
                    return false;
                }
                FieldInfo inner = typeof(HitData.DamageTypes).GetField(parts[1], BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.IgnoreCase);
                if (inner == null || inner.FieldType != typeof(float))
                {
                    error = "damage component was not found";
                    return false;
                }
                // Parsing uses the invariant culture with thousands separators, so "1,250.5" reads
                // as 1250.5. Values that parse but are not finite by IsFiniteProfileFloat are
                // rejected.
                if (!float.TryParse(raw, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out float requestedDamage) || !IsFiniteProfileFloat(requestedDamage))
                {
                    error = "expected finite float";
                    return false;
                }
                try
                {
                    // The container is read, its component set on that object, and the object
                    // written back. If DamageTypes is a value type, the edit lands on the boxed
                    // copy and would be lost without the final write.
                    object boxedDamage = container.GetValue(target);
                    inner.SetValue(boxedDamage, requestedDamage);
                    container.SetValue(target, boxedDamage);
                    return true;
                }
                catch (Exception ex) { error = ex.Message; return false; }
            }

            // Any other dotted path, or an empty or blank name, is rejected here.
            if (parts.Length != 1 || string.IsNullOrWhiteSpace(parts[0]))
            {
                error = "unsupported native field path";
                return false;
            }

            FieldInfo field = target.GetType().GetField(parts[0], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.IgnoreCase);
            if (field == null)
            {
                error = "field does not exist";
                return false;
            }
            if (!TryConvertNativeProfileValue(field.FieldType, raw, out object value, out error))
                return false;
            try { field.SetValue(target, value); return true; }
            catch (Exception ex) { error = ex.Message; return false; }
        }

        /// <summary>
        /// Harmony prefix deciding whether a queued chain follow-up may start. Only attacks
        /// published as secondary profile steps are handled; everything else returns true and lets
        /// the original decide.
        /// </summary>
        public static bool WeaponProfilePlayerHaveQueuedChainPrefix(Player __instance, ref bool __result)
        {
            if (!ModActive || !WeaponProfilesEnabled || __instance == null) return true;
            Player player = __instance;
            Attack currentAttack = GetCurrentAttackInstance(player);
            if (currentAttack == null ||
                !WeaponProfileAttackRuntimes.TryGetValue(currentAttack, out WeaponProfileAttackRuntime runtime) ||
                runtime == null ||
                !runtime.Secondary)
            {
                return true;
            }

            WeaponProfileAttackChain chain = runtime.Profile.SecondaryChain;
            // Ignored profiles or weapons, disabled chains and chains of one step leave the
            // decision to the original method.
            if (runtime.Profile.IgnoreWeapon || IsAttackWeaponIgnored(currentAttack, player) || !chain.Enabled || chain.Steps.Count <= 1)
            {
                return true;
            }

            // The last step or a fallback entry (index -1) never chains: with 3 steps, index 2 is
            // the last and yields false.
            if (runtime.StepIndex < 0 || runtime.StepIndex >= chain.Steps.Count - 1)
            {
                __result = false;
                return false;
            }

            float queuedElapsed = ProfileQueuedSecondaryRef(player);
            bool holdRequested = ProfileSecondaryHoldRef(player);
            // A follow-up needs either a positive queued-secondary time or a held secondary input;
            // without both, nothing is queued.
            if (queuedElapsed <= 0f && !holdRequested)
            {
                __result = false;
                return false;
            }

            if (currentAttack != null)
            {
                Attack attack = currentAttack;
                // The final check goes through CanStartChainAttack, which the prefix below also
                // handles for profile attacks.
                __result = attack.CanStartChainAttack();
                return false;
            }

            __result = false;
            return false;
        }

        /// <summary>
        /// Harmony prefix on Attack.CanStartChainAttack for attacks with published profile
        /// metadata. It allows a chain only from a step before the last, and only while the
        /// attack's animation event reports CanChain.
        /// </summary>
        public static bool WeaponProfileCanStartChainAttackPrefix(Attack __instance, ref bool __result)
        {
            if (!WeaponProfilesEnabled || __instance == null || !WeaponProfileAttackRuntimes.TryGetValue(__instance, out WeaponProfileAttackRuntime runtime) || runtime == null)
            {
                return true;
            }

            WeaponProfileAttackChain chain = runtime.Secondary ? runtime.Profile.SecondaryChain : runtime.Profile.PrimaryChain;
            if (runtime.Profile.IgnoreWeapon || IsAttackWeaponIgnored(__instance, null) || !chain.Enabled || chain.Steps.Count <= 1)
            {
                return true;
            }

            if (runtime.StepIndex < 0 || runtime.StepIndex >= chain.Steps.Count - 1)
            {
                __result = false;
                return false;
            }

            CharacterAnimEvent animEvent = ProfileAttackAnimEventRef(__instance);
            __result = animEvent != null && animEvent.CanChain();
            return false;
        }

        /// <summary>
        /// Clears every per-character record and replaces both weak tables, which drops all
        /// published per-Attack metadata at once.
        /// </summary>
        private static void ResetWeaponProfileRuntimeState()
        {
            WeaponProfileChainStates.Clear();
            WeaponProfileAttackSwapActiveCharacters.Clear();
            PendingWeaponProfileAttacks.Clear();
            WeaponProfileAttackRuntimes = new ConditionalWeakTable<object, WeaponProfileAttackRuntime>();
            WeaponProfileVanillaRayFieldsByAttack = new ConditionalWeakTable<object, Dictionary<string, object>>();
            WeaponProfileContextStack?.Clear();
        }

        private static void RefreshWeaponProfileNativeActivationIfReady(string reason)
        {
            // The ready flag is stored every call, and profiles are applied only once the items
            // are loaded.
            WeaponProfileObjectDbReady = IsWeaponProfileObjectDbReady();
            if (WeaponProfileObjectDbReady) ApplyActiveWeaponProfilesToObjectDb(reason);
        }

        /// <summary>
        /// ObjectDB counts as ready once it exists and holds its item prefabs, so native profile
        /// targets can be found.
        /// </summary>
        private static bool IsWeaponProfileObjectDbReady()
        {
            return ObjectDB.instance != null && ObjectDB.instance.m_items != null && ObjectDB.instance.m_items.Count > 0;
        }

        /// <summary>
        /// Runs after ObjectDB.Awake and ObjectDB.CopyOtherDB, and once at startup when ObjectDB
        /// already exists, so the active profiles reach the newly loaded item prefabs.
        /// </summary>
        private static void ObjectDbWeaponProfilePostfix()
        {
            RefreshWeaponProfileNativeActivationIfReady("ObjectDB loaded");
        }

        /// <summary>
        /// Undoes every native override, then writes the native fields of each active profile onto
        /// its ObjectDB prefab and compiles the profile. Writes and compiles happen only while
        /// weapon profiles are enabled, so a disabled mod or YAML toggle leaves the prefabs
        /// native. Ignored and built-in excluded weapons get no native writes.
        /// </summary>
        private static void ApplyActiveWeaponProfilesToObjectDb(string reason)
        {
            // Restoring first means every apply starts from native prefab values, so repeated
            // applies do not stack overrides. The generation counter rises on every call, even
            // when profiles are disabled.
            RestoreAllWeaponProfileNativeOverrides();
            WeaponProfileApplyGeneration++;
            bool enabled = WeaponProfilesEnabled;
            int profiles = 0;
            int writes = 0;
            foreach (WeaponProfileDefinition profile in ActiveWeaponProfiles.Values)
            {
                // Compiled data is cleared for every active profile, including disabled ones, so a
                // profile that is turned off keeps no stale compiled state.
                ClearCompiledWeaponProfile(profile);
                if (!enabled || !profile.Enabled)
                    continue;
                if (!profile.IgnoreWeapon && !IsBuiltinWeaponExcluded(profile.PrefabName))
                {
                    ItemDrop.ItemData item = ObjectDB.instance?.GetItemPrefab(profile.PrefabName)?.GetComponent<ItemDrop>()?.m_itemData;
                    // Each group pairs a log label with its target object and override map. Empty
                    // maps are skipped, and a missing target records one error per group while the
                    // rest still apply.
                    foreach (var native in new (string Label, object Target, Dictionary<string, string> Values)[]
                             {
                                 ("native.shared", item?.m_shared, profile.NativeSharedOverrides),
                                 ("native.primary", item?.m_shared?.m_attack, profile.NativePrimaryOverrides),
                                 ("native.secondary", item?.m_shared?.m_secondaryAttack, profile.NativeSecondaryOverrides)
                             })
                    {
                        if (native.Values.Count == 0)
                            continue;
                        if (native.Target == null)
                        {
                            profile.ApplicationErrors.Add(native.Label + " target is unavailable");
                            continue;
                        }
                        foreach (KeyValuePair<string, string> value in native.Values)
                        {
                            if (TryApplyNativeFieldOverride(native.Target, value.Key, value.Value, out string error))
                                profile.AppliedNativeFields++;
                            else
                                profile.ApplicationErrors.Add(native.Label + "." + value.Key + ": " + error);
                        }
                    }
                }
                // Enabled ignored and excluded profiles are still compiled and counted, only
                // without native writes.
                CompileWeaponProfile(profile);
                profiles++;
                writes += profile.AppliedNativeFields;
            }
            // Runtime state is reset after the writes, so no Attack metadata or chain index from
            // the previous generation survives.
            ResetWeaponProfileRuntimeState();
            RefreshRuntimeAfterWeaponProfilesChanged();
            if (DebugYamlEnabled())
                Log.LogInfo("[YAML] " + string.Format(
                    CultureInfo.InvariantCulture,
                    "Applied weapon profiles to ObjectDB ({0}): generation={1}, enabled={2}, compiled={3}, nativeWrites={4}, source={5}.",
                    reason,
                    WeaponProfileApplyGeneration,
                    enabled,
                    profiles,
                    writes,
                    _clientMultiplayerConfigSyncActive ? "host sync" : "local disk"));
        }

        private static void InitializeConditionalWeaponProfileSync()
        {
            // Registration happens once: it needs an initialized sync instance and stops if a
            // value already exists.
            if (!ConditionalSyncInitialized || ConditionalSync == null || ConditionalWeaponProfileSyncValue != null) return;
            string initialBundle = BuildConditionalWeaponProfileBundle();
            ConditionalWeaponProfileSyncValue = new CustomSyncedValue<string>((ConditionalConfigSync.ConditionalConfigSync)ConditionalSync, "GCO weapon YAML bundle", initialBundle, 100, null);
            ConditionalWeaponProfileSyncValue.ValueChanged += ConditionalWeaponProfileSyncValueChanged;
            if (DebugYamlEnabled())
            {
                Log.LogInfo("[YAML] " + $"Conditional Config Sync YAML value registered: profiles={GetWeaponProfileSyncRawYaml().Count}, chars={initialBundle.Length}.");
            }
        }

        /// <summary>
        /// Unsubscribes before dropping the value so no later change event reaches this class, then
        /// clears all synced profile data.
        /// </summary>
        private static void ShutdownConditionalWeaponProfileSync()
        {
            if (ConditionalWeaponProfileSyncValue != null)
                ConditionalWeaponProfileSyncValue.ValueChanged -= ConditionalWeaponProfileSyncValueChanged;
            ConditionalWeaponProfileSyncValue = null;
            ReplaceSyncedWeaponProfiles(null);
            SyncedWeaponProfileRawYaml.Clear();
        }

        private static void ConditionalWeaponProfileSyncValueChanged()
        {
            // Only a client replica reacts, and it just marks the profiles pending and queues a
            // flush instead of applying them inside the change event.
            if (!IsConditionalSyncClientReplica()) return;
            ConditionalSyncWeaponProfilesPending = true;
            QueueConditionalSyncRuntimeRefreshFlush();
        }

        private static void ApplyConditionalWeaponProfileSyncValue(bool forceNativeApply)
        {
            // Applies only on a client replica once gameplay is ready. A null value becomes an
            // empty string, which has no newline, so parsing throws and the failure path runs.
            if (!IsConditionalSyncClientReplica() || !ConditionalSyncGameplayReady || ConditionalWeaponProfileSyncValue == null) return;
            try
            {
                Dictionary<string, string> rawYaml = ParseConditionalWeaponProfileBundle(ConditionalWeaponProfileSyncValue.Value ?? string.Empty);
                if (DebugYamlEnabled())
                {
                    Log.LogInfo("[YAML] " + $"Conditional Config Sync YAML received: profiles={rawYaml.Count}, chars={(ConditionalWeaponProfileSyncValue.Value ?? string.Empty).Length}, forceNativeApply={forceNativeApply}.");
                }
                ActivateSyncedWeaponProfiles(rawYaml, forceNativeApply);
            }
            catch (Exception ex)
            {
                // Failure reporting is wrapped so an exception while logging cannot escape the
                // apply.
                try
                {
                    FailConditionalSync("The server's GCO YAML bundle could not be applied: " + ex.Message);
                    Log.LogError(
                        "GCO could not apply the authoritative YAML bundle. " +
                        ex.GetType().Name + ": " + ex.Message);
                }
                catch {}
            }
        }

        private static void PublishConditionalWeaponProfiles()
        {
            // Only the source of truth publishes. A bundle over the size limits throws inside the
            // try, and that publication is skipped with a warning.
            if (!GcoConfigSyncEnabled || !ConditionalSyncInitialized || ConditionalSync == null || !((ConditionalConfigSync.ConditionalConfigSync)ConditionalSync).IsSourceOfTruth || ConditionalWeaponProfileSyncValue == null) return;
            try
            {
                string bundle = BuildConditionalWeaponProfileBundle();
                // The value is assigned only when the bundle text differs, so an unchanged set of
                // profiles publishes nothing.
                ConditionalWeaponProfileSyncValue.AssignLocalValueIfChanged(bundle);
                if (ShouldLogDebug("Sync", "yaml-publication", 0.5f))
                    WriteDebugEvent("Sync", $"Host YAML publication evaluated: chars={bundle.Length}.");
                if (DebugYamlEnabled())
                {
                    Log.LogInfo("[YAML] " + $"Conditional Config Sync YAML publication evaluated: profiles={GetWeaponProfileSyncRawYaml().Count}, chars={bundle.Length}.");
                }
            }
            catch (Exception ex)
            {
                try { Log.LogWarning("Could not publish GCO weapon YAML through Conditional Config Sync: " + ex.Message); }
                catch {}
            }
        }

        /// <summary>
        /// Returns a case-insensitive snapshot of raw YAML for enabled local profiles. The result
        /// is empty when the YAML switch is absent or off, or when no profile passed local loading.
        /// </summary>
        private static Dictionary<string, string> GetWeaponProfileSyncRawYaml()
        {
            Dictionary<string, string> snapshot = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Synchronize the already-reflected local owner state. This variable is deliberately
            // not forced to exist here because that would create a retained BepInEx config entry.
            if (UseYamlConfigs == null || !GetRawLocalYamlUseEnabled())
                return snapshot;
            foreach (KeyValuePair<string, string> pair in LocalWeaponProfileRawYaml)
            {
                if (!LocalWeaponProfiles.TryGetValue(pair.Key, out WeaponProfileDefinition profile) || !profile.Enabled)
                    continue;

                // The client must apply an identical typed result, not merely the same file content.
                // Send only profiles that authoritative local validation has already accepted.
                snapshot[pair.Key] = pair.Value;
            }
            return snapshot;
        }

        /// <summary>
        /// Joins a newline-separated description of the profile key sets, damage names and bundle
        /// limits. The final 4096 matches the prefab-name length limit the bundle code enforces.
        /// </summary>
        private static string BuildWeaponProfileSyncFormat()
        {
            return string.Join("\n", new string[]
            {
                "schemaVersion 5",
                "formatRevision 5",
                "header " + string.Join("|", WeaponProfileHeaderKeys),
                "blocks " + string.Join("|", WeaponProfileBlockKeys),
                "native " + string.Join("|", WeaponProfileNativeGroups),
                "chains " + string.Join("|", WeaponProfileChainNames),
                "chain " + string.Join("|", WeaponProfileChainKeys),
                "step " + string.Join("|", WeaponProfileStepKeys),
                "templateAttack " + string.Join("|", Enum.GetNames(typeof(ProfileTemplateAttackKind))),
                "damageAttacks " + string.Join("|", PhysicalDamageAttackNames.Select(pair => pair.Item1.ToString() + "=" + pair.Item2)),
                "damageTypes " + string.Join("|", PhysicalDamageTypeNames),
                "elementalTypes " + string.Join("|", ElementalDamageTypeNames),
                "bundle GCOYAML1",
                "bundleLimits " + WeaponProfileSyncMaxCount + "|" + WeaponProfileSyncMaxYamlChars + "|" + WeaponProfileSyncMaxAggregateYamlChars + "|4096"
            });
        }

        /// <summary>
        /// Layout: header line, count line, then for each profile a prefab-length line, a
        /// YAML-length line and the two texts back to back with no separator. For example, "Axe"
        /// with YAML "a: 1" adds "3\n4\nAxea: 1".
        /// </summary>
        private static string BuildConditionalWeaponProfileBundle()
        {
            Dictionary<string, string> rawYaml = GetWeaponProfileSyncRawYaml();
            if (rawYaml.Count > WeaponProfileSyncMaxCount)
                throw new InvalidDataException("Too many GCO weapon profiles to synchronize.");
            int aggregate = 0;
            StringBuilder builder = new StringBuilder();
            builder.Append(ConditionalWeaponProfileBundleHeader).Append('\n');
            builder.Append(rawYaml.Count.ToString(CultureInfo.InvariantCulture)).Append('\n');
            // Sorting by name gives identical text for identical content, so
            // AssignLocalValueIfChanged sees no change when nothing changed.
            foreach (KeyValuePair<string, string> entry in rawYaml.OrderBy(p => p.Key, StringComparer.OrdinalIgnoreCase))
            {
                string prefabName = entry.Key ?? string.Empty;
                string yaml = entry.Value ?? string.Empty;
                // The running total is added before the check, so the entry that pushes the sum
                // over the aggregate limit makes the whole bundle throw.
                aggregate += yaml.Length;
                if (string.IsNullOrWhiteSpace(prefabName) || prefabName.Length > 4096 ||
                    yaml.Length > WeaponProfileSyncMaxYamlChars ||
                    aggregate > WeaponProfileSyncMaxAggregateYamlChars)
                    throw new InvalidDataException("GCO weapon-profile sync payload exceeds the supported size limit.");
                builder.Append(prefabName.Length.ToString(CultureInfo.InvariantCulture)).Append('\n');
                builder.Append(yaml.Length.ToString(CultureInfo.InvariantCulture)).Append('\n');
                builder.Append(prefabName);
                builder.Append(yaml);
            }
            return builder.ToString();
        }

        /// <summary>
        /// Reverses the bundle layout and throws InvalidDataException on any bad header, count,
        /// length, duplicate or leftover text. The result dictionary ignores case, so names
        /// differing only in case count as duplicates.
        /// </summary>
        private static Dictionary<string, string> ParseConditionalWeaponProfileBundle(string bundle)
        {
            if (bundle == null) throw new InvalidDataException("Missing GCO YAML bundle.");
            int position = 0;
            if (!string.Equals(ReadConditionalWeaponProfileBundleLine(bundle, ref position), ConditionalWeaponProfileBundleHeader, StringComparison.Ordinal))
                throw new InvalidDataException("Unsupported GCO YAML bundle header.");
            int count = ReadConditionalWeaponProfileBundleInt(bundle, ref position, "profile count");
            if (count < 0 || count > WeaponProfileSyncMaxCount)
                throw new InvalidDataException("Invalid GCO weapon-profile sync count: " + count.ToString(CultureInfo.InvariantCulture));
            int aggregate = 0;
            Dictionary<string, string> result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < count; i++)
            {
                int prefabLength = ReadConditionalWeaponProfileBundleInt(bundle, ref position, "prefab length");
                int yamlLength = ReadConditionalWeaponProfileBundleInt(bundle, ref position, "YAML length");
                if (prefabLength <= 0 || prefabLength > 4096 || yamlLength < 0 || yamlLength > WeaponProfileSyncMaxYamlChars)
                    throw new InvalidDataException("Invalid synchronized GCO weapon-profile field length.");
                aggregate += yamlLength;
                // The bounds are written as subtractions so huge lengths cannot overflow int. Once
                // the second test passes, position + prefabLength is at most the bundle length, so
                // the third sum is also in range.
                if (aggregate > WeaponProfileSyncMaxAggregateYamlChars ||
                    position > bundle.Length - prefabLength ||
                    position + prefabLength > bundle.Length - yamlLength)
                {
                    throw new InvalidDataException("Truncated or oversized synchronized GCO weapon-profile payload.");
                }
                string prefabName = bundle.Substring(position, prefabLength);
                position += prefabLength;
                string yaml = bundle.Substring(position, yamlLength);
                position += yamlLength;
                if (string.IsNullOrWhiteSpace(prefabName) || result.ContainsKey(prefabName))
                    throw new InvalidDataException("Invalid or duplicate synchronized GCO weapon profile: " + prefabName);
                result[prefabName] = yaml;
            }
            // Every character must be consumed: text after the last declared entry fails the
            // bundle.
            if (position != bundle.Length)
                throw new InvalidDataException("Unexpected trailing data in synchronized GCO YAML bundle.");
            return result;
        }

        private static int ReadConditionalWeaponProfileBundleInt(string bundle, ref int position, string label)
        {
            if (!int.TryParse(ReadConditionalWeaponProfileBundleLine(bundle, ref position), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value))
                throw new InvalidDataException("Invalid " + label + " in synchronized GCO YAML bundle.");
            return value;
        }

        /// <summary>
        /// Reads up to the next '\n' and moves the cursor past it, so every header and length line
        /// needs its newline. A cursor at the very end finds none and throws.
        /// </summary>
        private static string ReadConditionalWeaponProfileBundleLine(string bundle, ref int position)
        {
            if (position < 0 || position > bundle.Length)
                throw new InvalidDataException("Invalid synchronized GCO YAML bundle cursor.");
            int delimiter = bundle.IndexOf('\n', position);
            if (delimiter < 0) throw new InvalidDataException("Truncated synchronized GCO YAML bundle header.");
            string result = bundle.Substring(position, delimiter - position);
            position = delimiter + 1;
            return result;
        }

        /// <summary>
        /// Equal when both have the same count and every left key exists on the right with an
        /// ordinally equal value. Key matching uses the right dictionary's own comparer.
        /// </summary>
        private static bool WeaponProfileRawYamlMatches(
            IReadOnlyDictionary<string, string> left,
            IReadOnlyDictionary<string, string> right)
        {
            if (left.Count != right.Count) return false;
            foreach (KeyValuePair<string, string> pair in left)
            {
                if (!right.TryGetValue(pair.Key, out string rightValue) ||
                    !string.Equals(pair.Value, rightValue, StringComparison.Ordinal))
                    return false;
            }
            return true;
        }
    }
}
