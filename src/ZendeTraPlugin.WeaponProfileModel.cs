/*
 * Defines the data model for per-weapon YAML profiles and the Harmony patch methods that put a
 * profile's settings into effect around game calls. Most patch methods are thin: a prefix opens a
 * WeaponProfileConfigScope and stores it in Harmony's __state, and a finalizer disposes it, so a
 * profile's overrides last only for the patched call. A profile definition holds string-keyed
 * overrides, typed config overrides and a RawOverlayPlan. The plan rents pooled RawOverlayFrame
 * objects whose RawSlot instances write straight into a ConfigEntry<T> field, save the value they
 * replaced, and put it back in reverse order. Each slot yields when another writer has changed the
 * field in the meantime, and frame stamps let stale handles detect that their frame was returned
 * or rented again.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using ConditionalConfigSync;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace ZendeTra
{
    public sealed partial class ZendeTraPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Carries the prefix's saved source to the finalizer. A default instance has Entered
        /// false, and the finalizer treats that as nothing to restore.
        /// </summary>
        private readonly struct WeaponEffectAttackScopeState
        {
            public readonly bool Entered;
            public readonly WeaponEffectSource Previous;

            public WeaponEffectAttackScopeState(WeaponEffectSource previous)
            {
                Entered = true;
                Previous = previous;
            }
        }

        private static class WeaponEffectAttackPatches
        {
            /// <summary>
            /// Saves any source already recorded for this attack and clears it. A new source is
            /// captured only when weapon modifiers are active and both the hit owner and the weapon
            /// resolve, so a call without a resolvable weapon runs with no source rather than an
            /// older one.
            /// </summary>
            public static void WeaponEffectAttackScopePrefix(Attack __instance, out WeaponEffectAttackScopeState __state)
            {
                WeaponEffectSources.TryGetValue(__instance, out WeaponEffectSource previous);
                __state = new WeaponEffectAttackScopeState(previous);
                // The removal comes before the early return, so a stale entry never survives into
                // a call that captures nothing.
                WeaponEffectSources.Remove(__instance);

                if (!WeaponModifiersActive
                    || !TryGetAttackHitOwner(__instance, out Character character, out ItemDrop.ItemData weapon)
                    || weapon == null)
                {
                    return;
                }

                CaptureWeaponEffectSource(__instance, character, weapon);
            }

            /// <summary>
            /// A Harmony finalizer runs whether or not the patched method threw. It puts back the
            /// outer call's source so a nested call on the same Attack does not leave its own
            /// source behind. Returning __exception unchanged lets any error propagate.
            /// </summary>
            public static Exception WeaponEffectAttackScopeFinalizer(Attack __instance, Exception __exception, WeaponEffectAttackScopeState __state)
            {
                if (!__state.Entered)
                {
                    return __exception;
                }

                // The entry is removed before Add so that Add never meets a key that is already
                // present.
                WeaponEffectSources.Remove(__instance);
                if (__state.Previous != null)
                {
                    WeaponEffectSources.Add(__instance, __state.Previous);
                }

                return __exception;
            }
        }

        /// <summary>
        /// One parsed profile for one prefab. Native override maps are split by shared, primary and
        /// secondary attack, and each chain keeps its own steps.
        /// </summary>
        private sealed class WeaponProfileDefinition
        {
            public int AppliedNativeFields;
            public int RuntimeOverrideReads;
            public bool Compiled;
            public string PrefabName { get; set; } = string.Empty;
            public bool Enabled { get; set; } = true;
            public bool IgnoreWeapon { get; set; }
            public WeaponCategory? CategoryOverride { get; set; }
            /// <summary>
            /// String keys compare ignoring case, so YAML keys that differ only in case name the
            /// same override. The typed map beside it is keyed by the resolved ConfigEntryBase
            /// instead.
            /// </summary>
            public Dictionary<string, string> GcoOverrides { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public Dictionary<ConfigEntryBase, object> TypedGcoOverrides { get; } = new Dictionary<ConfigEntryBase, object>();
            /// <summary>
            /// Starts as the shared empty plan, which records no overlays until a plan with targets
            /// is assigned.
            /// </summary>
            public RawOverlayPlan RawConfigOverrides { get; set; } = RawOverlayPlan.Empty;
            public List<string> ApplicationErrors { get; } = new List<string>();
            public List<string> ApplicationWarnings { get; } = new List<string>();
            public Dictionary<string, string> NativeSharedOverrides { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public Dictionary<string, string> NativePrimaryOverrides { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public Dictionary<string, string> NativeSecondaryOverrides { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public WeaponProfileAttackChain PrimaryChain { get; } = new WeaponProfileAttackChain();
            public WeaponProfileAttackChain SecondaryChain { get; } = new WeaponProfileAttackChain();
            public Dictionary<PhysicalDamageAttack, PhysicalDamageSplit> PhysicalDamageTypes { get; } =
                new Dictionary<PhysicalDamageAttack, PhysicalDamageSplit>();
            public Dictionary<PhysicalDamageAttack, ElementalDamageSplit> ElementalDamageTypes { get; } =
                new Dictionary<PhysicalDamageAttack, ElementalDamageSplit>();
            public string SourcePath { get; set; } = string.Empty;
            public string RawYaml { get; set; } = string.Empty;
        }

        private sealed class WeaponProfileOrigin
        {
            public readonly string Prefab;

            public WeaponProfileOrigin(string prefab)
            {
                Prefab = prefab;
            }
        }

        /// <summary>
        /// Outcome of a run that writes YAML for modded items. Kind selects which message Brief
        /// builds.
        /// </summary>
        private sealed class ModdedYamlRun
        {
            public ModdedYamlRunKind Kind;
            public int Written;
            public int Kept;
            public int Failed;
            public readonly List<string> Ignored = new List<string>();
            public string Error = string.Empty;

            public string Brief(GcoUiLanguage language)
            {
                switch (Kind)
                {
                    case ModdedYamlRunKind.NoDatabase:
                        return GcoText.T(language, "no item database is loaded yet");
                    case ModdedYamlRunKind.NoVanillaList:
                        return GcoText.T(language, "Valheim's own item list was not recorded this session; restart the game and try again");
                    case ModdedYamlRunKind.FolderUnreadable:
                        return ModdedFolderUnreadable.In(language, Error);
                    default:
                        // The written figure adds in the ignored profiles, which are also reported
                        // separately. For example, Written 5 with 2 ignored reports 7 written,
                        // followed by an ignored note for 2.
                        string written = (Written + Ignored.Count).ToString(CultureInfo.InvariantCulture);
                        string kept = Kept.ToString(CultureInfo.InvariantCulture);
                        // The failed and ignored fragments are empty when their count is zero, so
                        // the sentence names only the parts that occurred.
                        string failed = Failed > 0
                            ? ModdedFailed.In(language, Failed.ToString(CultureInfo.InvariantCulture))
                            : string.Empty;
                        string ignored = Ignored.Count > 0
                            ? ModdedIgnored.In(language, Ignored.Count.ToString(CultureInfo.InvariantCulture))
                            : string.Empty;
                        return SentenceEnd.In(language, ModdedWritten.In(language, written, kept) + failed + ignored);
                }
            }

            /// <summary>
            /// Always English. The list of ignored prefab names is appended only for a Done run
            /// that has any.
            /// </summary>
            public string Details =>
                Brief(GcoUiLanguage.English)
                + (Kind == ModdedYamlRunKind.Done && Ignored.Count > 0
                    ? " Profiles that let GCO ignore the weapon until you set its categoryOverride: " + string.Join(", ", Ignored) + "."
                    : string.Empty);
        }

        /// <summary>
        /// One planned action on a bundled default profile. Bundled holds the embedded file bytes,
        /// which are empty until set.
        /// </summary>
        private sealed class DefaultYamlInstallItem
        {
            public DefaultYamlInstallAction Action;
            public DefaultYamlInstallNote NoteKind;
            public string Prefab = string.Empty;
            public string Resource = string.Empty;
            public string Target = string.Empty;
            public byte[] Bundled = Array.Empty<byte>();
            public string[] NoteArgs = Array.Empty<string>();
            public readonly List<string> Others = new List<string>();
        }

        private sealed class DefaultYamlInstallPlan
        {
            public bool Reloaded;
            public bool ReloadLoaded;
            public readonly List<DefaultYamlInstallItem> Items = new List<DefaultYamlInstallItem>();
            public readonly List<(string, bool)> Unknown = new List<(string, bool)>();

            /// <summary>
            /// Scans every item on each call, filtering by action.
            /// </summary>
            public int Count(DefaultYamlInstallAction action)
            {
                return Items.Count(item => item.Action == action);
            }

            /// <summary>
            /// True when at least one item creates or overwrites a file. A plan made only of other
            /// actions writes nothing.
            /// </summary>
            public bool HasWrites => Items.Any(item =>
                item.Action == DefaultYamlInstallAction.Create
                || item.Action == DefaultYamlInstallAction.Overwrite);
        }

        /// <summary>
        /// A null Plan means the YAML folder could not be read. Error then carries the message that
        /// Details shows.
        /// </summary>
        private sealed class DefaultYamlInstallRun
        {
            public DefaultYamlInstallPlan Plan;
            public string Error = string.Empty;

            public string Brief(GcoUiLanguage language)
            {
                if (Plan == null)
                {
                    return GcoText.T(language, "the YAML folder could not be read");
                }

                return DescribeDefaultYamlInstallBrief(Plan, language);
            }

            public string Details(GcoUiLanguage language)
            {
                if (Plan == null)
                {
                    return FolderUnreadableNothing.In(language, Error);
                }

                return DescribeDefaultYamlInstallResult(Plan, language);
            }
        }

        private sealed class WeaponProfileAttackChain
        {
            public bool Enabled { get; set; }
            /// <summary>
            /// Reset window in seconds; 0.8 unless the profile sets it.
            /// </summary>
            public float ResetSeconds { get; set; } = 0.8f;
            public List<WeaponProfileAttackStep> Steps { get; } = new List<WeaponProfileAttackStep>();
        }

        /// <summary>
        /// One chain step. It names a template prefab, an attack kind and a step of that template,
        /// and carries its own native, string and typed overrides and raw plan, with the same
        /// case-insensitive keys as the definition.
        /// </summary>
        private sealed class WeaponProfileAttackStep
        {
            public int Number { get; set; }
            public string TemplatePrefab { get; set; }
            public ProfileTemplateAttackKind TemplateAttack { get; set; }
            public int TemplateChainStep { get; set; }
            public Dictionary<string, string> NativeAttackOverrides { get; } =
                new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public Dictionary<string, string> GcoOverrides { get; } =
                new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public Dictionary<ConfigEntryBase, object> TypedGcoOverrides { get; } =
                new Dictionary<ConfigEntryBase, object>();
            public RawOverlayPlan RawConfigOverrides { get; set; } = RawOverlayPlan.Empty;
        }

        private sealed partial class WeaponProfileChainState
        {
            /// <summary>
            /// Index of the next step to use in the primary chain, and, on the line below, the
            /// secondary chain.
            /// </summary>
            public int PrimaryNextIndex;
            public int SecondaryNextIndex;
        }

        /// <summary>
        /// Harmony binds these methods by parameter name (__instance, __state, __result,
        /// __exception and original argument names), so renaming a parameter breaks the binding.
        /// Most of them forward to plugin methods.
        /// </summary>
        private static class WeaponProfilePatches
        {
            public static void ObjectDbPostfix()
            {
                ObjectDbWeaponProfilePostfix();
            }

            public static void ObjectDbAwakePrefix(ObjectDB __instance)
            {
                // Runs before ObjectDB.Awake, so the names are recorded before the patched method
                // runs.
                RecordVanillaItemNames(__instance.m_items);
            }

            public static void ObjectDbCopyPrefix(ObjectDB other)
            {
                // A null source database passes null through rather than throwing here.
                RecordVanillaItemNames(other != null ? other.m_items : null);
            }

            public static void ServerYamlCheckPostfix(ZNet __instance)
            {
                QueueServerWeaponProfileCheck(__instance);
            }

            /// <summary>
            /// A Harmony prefix that returns false skips the original StartAttack, so the forwarded
            /// method's return decides whether the game's attack start runs at all.
            /// </summary>
            public static bool StartAttackPrefix(Humanoid __instance, ref bool secondaryAttack, ref WeaponProfileStartAttackState __state)
            {
                return WeaponProfileHumanoidStartAttackPrefix(__instance, ref secondaryAttack, ref __state);
            }

            public static void StartAttackPostfix(Humanoid __instance, bool __result, WeaponProfileStartAttackState __state)
            {
                WeaponProfileHumanoidStartAttackPostfix(__instance, __result, __state);
            }

            public static Exception StartAttackFinalizer(Exception __exception, Humanoid __instance, WeaponProfileStartAttackState __state)
            {
                return WeaponProfileHumanoidStartAttackFinalizer(__exception, __instance, __state);
            }

            public static void AttackStartPrefix(Humanoid character, ItemDrop.ItemData weapon, ref WeaponProfileConfigScope __state)
            {
                // With scopes disabled the state stays default. ScopeFinalizer still disposes it.
                __state = WeaponConfigScopesEnabled
                    ? EnterWeaponProfileConfigScopeUnchecked(GetWeaponProfileAttackItemUnchecked(weapon, character))
                    : default(WeaponProfileConfigScope);
            }

            public static void AttackPrefix(Attack __instance, ref WeaponProfileConfigScope __state)
            {
                __state = EnterWeaponProfileConfigScope(__instance);
            }

            public static void AttackUpdatePrefix(Attack __instance, ref WeaponProfileConfigScope __state)
            {
                // An attack already marked done gets no scope for its update.
                __state = AttackDoneRef(__instance)
                    ? default(WeaponProfileConfigScope)
                    : EnterWeaponProfileConfigScope(__instance);
            }

            public static void DamagePrefix(HitData hit, ref WeaponProfileConfigScope __state)
            {
                __state = default(WeaponProfileConfigScope);
                // When a profile context is already active, an enclosing scope, such as the
                // attack's own, keeps precedence and no nested scope is opened.
                if (!WeaponConfigScopesEnabled || HasWeaponProfileConfigContext())
                {
                    return;
                }

                Character attacker = GetAttacker(hit);
                __state = EnterWeaponProfileConfigScopeUnchecked(GetWeaponProfileAttackItemUnchecked(attacker != null ? GetCurrentWeapon(attacker) : null, attacker));
            }

            public static void CharacterPrefix(Character __instance, ref WeaponProfileConfigScope __state)
            {
                __state = default(WeaponProfileConfigScope);
                if (!WeaponConfigScopesEnabled || (UnityEngine.Object)__instance == null)
                {
                    return;
                }

                // Precedence: a blocking player uses the active blocker, then a character in an
                // attack with a live Attack instance uses that attack, and otherwise the current
                // weapon is used.
                if (__instance is Player player && (player.IsBlocking() || HumanoidInternalBlockingRef(player)))
                {
                    __state = EnterWeaponProfileConfigScopeUnchecked(GetActiveBlocker(player));
                    return;
                }

                if (__instance.InAttack())
                {
                    Attack attack = GetCurrentAttackInstance(__instance);
                    if (attack != null)
                    {
                        __state = EnterWeaponProfileConfigScopeUnchecked(attack);
                        return;
                    }
                }

                __state = EnterWeaponProfileConfigScopeUnchecked(GetCurrentWeapon(__instance));
            }

            public static void ItemPrefix(ItemDrop.ItemData __instance, ref WeaponProfileConfigScope __state)
            {
                __state = EnterWeaponProfileConfigScope(__instance);
            }

            public static void AnimationEventPrefix(CharacterAnimEvent __instance, ref WeaponProfileConfigScope __state)
            {
                __state = default(WeaponProfileConfigScope);
                if (!WeaponConfigScopesEnabled || (UnityEngine.Object)__instance == null)
                {
                    return;
                }

                // The event's owning character is read through a field ref; without an owner no
                // scope is opened.
                Character character = CharacterAnimEventOwnerRef(__instance);
                if ((UnityEngine.Object)character == null)
                {
                    return;
                }

                Attack attack = GetCurrentAttackInstance(character);
                __state = attack != null
                    ? EnterWeaponProfileConfigScopeUnchecked(attack)
                    : EnterWeaponProfileConfigScopeUnchecked(GetCurrentWeapon(character));
            }

            public static void TooltipPrefix(ItemDrop.ItemData item, ref WeaponProfileConfigScope __state)
            {
                __state = EnterWeaponProfileConfigScope(item);
            }

            public static void ProjectilePrefix(Projectile __instance, ref WeaponProfileConfigScope __state)
            {
                __state = default(WeaponProfileConfigScope);
                if (!WeaponConfigScopesEnabled || (UnityEngine.Object)__instance == null)
                {
                    return;
                }

                // A projectile registered with an attack context uses that attack. If it is
                // registered but the attack is null, it gets no scope and the origin lookup is not
                // tried. Only unregistered projectiles fall back to their recorded origin.
                if (ProjectileAttackContexts.TryGetValue(__instance, out AttackRuntimeContextHolder holder))
                {
                    __state = holder.State.AttackInstance != null
                        ? EnterWeaponProfileConfigScopeUnchecked(holder.State.AttackInstance)
                        : default(WeaponProfileConfigScope);
                    return;
                }

                TryEnterWeaponProfileOriginScopeUnchecked(__instance, out __state);
            }

            public static void AoePrefix(Aoe __instance, ref WeaponProfileConfigScope __state)
            {
                __state = default(WeaponProfileConfigScope);
                if (!WeaponConfigScopesEnabled || (UnityEngine.Object)__instance == null)
                {
                    return;
                }

                // Same order as for projectiles: a registered attack context wins over the
                // recorded origin.
                if (AoeAttackContexts.TryGetValue(__instance, out AttackRuntimeContextHolder holder))
                {
                    __state = holder.State.AttackInstance != null
                        ? EnterWeaponProfileConfigScopeUnchecked(holder.State.AttackInstance)
                        : default(WeaponProfileConfigScope);
                    return;
                }

                TryEnterWeaponProfileOriginScopeUnchecked(__instance, out __state);
            }

            public static void SourceSetupPrefix(object __instance, ItemDrop.ItemData item, ref WeaponProfileConfigScope __state)
            {
                __state = default(WeaponProfileConfigScope);
                // Proceeds only when scopes are enabled and either profiles are enabled or the
                // item or current context is a built-in exclusion. The origin is recorded first,
                // so the scope entry that follows can find it.
                if (!WeaponConfigScopesEnabled || (!WeaponProfilesEnabled
                    && !IsBuiltinWeaponExcluded(item)
                    && !IsBuiltinWeaponExcludedContext()))
                {
                    return;
                }

                CaptureWeaponProfileOriginUnchecked(__instance, item);
                TryEnterWeaponProfileOriginScopeUnchecked(__instance, out __state);
            }

            public static void SourcePrefix(object __instance, ref WeaponProfileConfigScope __state)
            {
                TryEnterWeaponProfileOriginScope(__instance, out __state);
            }

            public static void SpawnPostfix(SpawnAbility __instance, ref IEnumerator __result)
            {
                // A coroutine body runs lazily, after this postfix has returned and the call's
                // scope has closed. The returned enumerator is therefore replaced with a wrapper
                // built for this instance's origin.
                if (WeaponConfigScopesEnabled && __result != null && WeaponProfileOrigins.TryGetValue(__instance, out WeaponProfileOrigin origin))
                {
                    __result = RunWithWeaponProfileOrigin(__instance, __result);
                }
            }

            /// <summary>
            /// The finalizer disposes the scope of every prefix that shares this patch, even when
            /// the original threw. Returning __exception keeps the error.
            /// </summary>
            public static Exception ScopeFinalizer(Exception __exception, WeaponProfileConfigScope __state)
            {
                __state.Dispose();
                return __exception;
            }

            public static bool CanStartChainPrefix(Attack __instance, ref bool __result)
            {
                return WeaponProfileCanStartChainAttackPrefix(__instance, ref __result);
            }

            public static bool HaveQueuedChainPrefix(Player __instance, ref bool __result)
            {
                return WeaponProfilePlayerHaveQueuedChainPrefix(__instance, ref __result);
            }
        }

        /// <summary>
        /// A static cache per closed generic type: the field ref is resolved once, on first use of
        /// RawTypedValue&lt;T&gt; for that T. Writing the backing field directly bypasses the Value
        /// setter.
        /// </summary>
        private static class RawTypedValue<T>
        {
            public static readonly AccessTools.FieldRef<ConfigEntry<T>, T> Field = Resolve();

            private static AccessTools.FieldRef<ConfigEntry<T>, T> Resolve()
            {
                try
                {
                    return AccessTools.FieldRefAccess<ConfigEntry<T>, T>("_typedValue");
                }
                catch (Exception exception)
                {
                    // If the lookup fails, Field is null and a warning is logged. The inner catch
                    // keeps a logging failure from breaking the static initializer.
                    try
                    {
                        Log.LogWarning("[YAML] ConfigEntry<" + typeof(T).Name + "> has no _typedValue field (" + exception.Message
                            + "). YAML overrides of that type apply through the getter only.");
                    }
                    catch
                    {
                    }

                    return null;
                }
            }
        }

        /// <summary>
        /// A non-generic base, so one plan array can hold targets of different value types.
        /// </summary>
        internal abstract class RawOverrideTarget
        {
            public abstract ConfigEntryBase Entry { get; }
            public abstract object DisplayValue { get; }
            public abstract RawSlot CreateSlot();
        }

        internal sealed class RawOverrideTarget<T> : RawOverrideTarget
        {
            private readonly ConfigEntry<T> _entry;
            private readonly T _value;
            private readonly AccessTools.FieldRef<ConfigEntry<T>, T> _field;

            public RawOverrideTarget(ConfigEntry<T> entry, T value, AccessTools.FieldRef<ConfigEntry<T>, T> field)
            {
                _entry = entry;
                _value = value;
                _field = field;
            }

            public override ConfigEntryBase Entry => _entry;
            public override object DisplayValue => _value;
            /// <summary>
            /// Each call builds a new slot with its own saved value, so frames of the same plan
            /// never share _previous.
            /// </summary>
            public override RawSlot CreateSlot() { return new RawSlot<T>(_entry, _value, _field); }
        }

        internal abstract class RawSlot
        {
            public abstract void Apply();
            public abstract void Restore();
            public abstract bool Resume();
        }

        internal sealed class RawSlot<T> : RawSlot
        {
            private readonly ConfigEntry<T> _entry;
            private readonly T _applied;
            private readonly AccessTools.FieldRef<ConfigEntry<T>, T> _field;
            private T _previous;

            public RawSlot(ConfigEntry<T> entry, T applied, AccessTools.FieldRef<ConfigEntry<T>, T> field)
            {
                _entry = entry;
                _applied = applied;
                _field = field;
            }

            public override void Apply()
            {
                // The value is saved on every Apply. For example, with the entry at 10 and applied
                // 15, _previous becomes 10 and the field 15. If the field already holds 15,
                // _previous is 15 and nothing is written.
                _previous = _field(_entry);
                if (!EqualityComparer<T>.Default.Equals(_previous, _applied))
                {
                    _field(_entry) = _applied;
                }
            }

            // Restore what Apply set — but only while the slot still owns the field. A competing writer
            // is an operation that spanned both contexts (e.g. a charged attack begun in one weapon and
            // released in another); reverting over its value would strand it.
            public override void Restore()
            {
                T current = _field(_entry);
                // With previous 10 and applied 15: a field still at 15 goes back to 10; a field
                // another writer set to 20 stays 20; and when previous was also 15, nothing
                // changed, so nothing is written.
                if (EqualityComparer<T>.Default.Equals(current, _applied)
                    && !EqualityComparer<T>.Default.Equals(current, _previous))
                {
                    _field(_entry) = _previous;
                }
            }

            // Re-hold a slot that Restore yields around a competing writer: return the field to the applied value once the
            // scope that entered is current again. Yields — returns false — when a value the application did not write took
            // the field in between, so an override the game wrote is never clobbered.
            // _previous is kept: a later restore still yields itself to whatever has the field by then.
            public override bool Resume()
            {
                // With previous 10 and applied 15: a field at 10 is set to 15 and returns true; a
                // field at 20 returns false; a field that is already both values returns true
                // without a write.
                T current = _field(_entry);
                if (!EqualityComparer<T>.Default.Equals(current, _previous))
                {
                    return false;
                }

                if (!EqualityComparer<T>.Default.Equals(current, _applied))
                {
                    _field(_entry) = _applied;
                }

                return true;
            }
        }

        // The fixed native fields one application set, as slots ready to apply/restore — shared by every scope of the
        // same definition. Empty plan: an application with no YAML fields, which then records no overlays at all.
        internal sealed class RawOverlayPlan
        {
            /// <summary>
            /// Shared by every frame rented from this plan; each frame builds its own slots from
            /// these targets.
            /// </summary>
            public readonly RawOverrideTarget[] Targets;
            // Frames are rented per scope and returned for reuse; a live frame's Stamp betrays any stale reference to it.
            private readonly Stack<RawOverlayFrame> _free = new Stack<RawOverlayFrame>();

            public RawOverlayPlan(RawOverrideTarget[] targets) { Targets = targets; }

            public RawOverlayFrame Rent()
            {
                // Rent only marks the frame as rented and applied and bumps its stamp. Writing the
                // values is the caller's Apply call.
                RawOverlayFrame frame = _free.Count > 0 ? _free.Pop() : new RawOverlayFrame(this);
                frame.Activate();
                return frame;
            }

            // A second release of a frame that is no longer rented is a no-op.
            public void Release(RawOverlayFrame frame)
            {
                if (frame.Deactivate())
                {
                    _free.Push(frame);
                }
            }

            /// <summary>
            /// One shared instance with zero targets. Its frames have no slots, so Apply, Restore
            /// and Resume change no config field, and they are pooled in this single shared stack.
            /// </summary>
            public static readonly RawOverlayPlan Empty = new RawOverlayPlan(Array.Empty<RawOverrideTarget>());
        }

        // One scope's concrete slots. Apply runs in plan order, Restore in reverse.
        internal sealed class RawOverlayFrame
        {
            public readonly RawOverlayPlan Plan;
            private readonly RawSlot[] _slots;
            private bool _rented;

            public RawOverlayFrame(RawOverlayPlan plan)
            {
                Plan = plan;
                _slots = new RawSlot[plan.Targets.Length];
                // Slots are created once per frame and reused across rents. Each Apply overwrites
                // the slot's saved value.
                for (int i = 0; i < _slots.Length; i++)
                {
                    _slots[i] = plan.Targets[i].CreateSlot();
                }
            }

            // Advances on every rent/return transition: an exception guard or a competing scope can restore this frame's
            // writes out from under its RawOverlay handle, and a handle released later must not dispose unrelated state.
            public int Stamp { get; private set; }

            public bool IsApplied { get; private set; }

            public void Activate()
            {
                // Stamp sequence: a new frame starts at 0, the first rent makes it 1, release
                // makes it 2, and the next rent makes it 3, so a handle that saw 1 no longer
                // matches.
                Stamp++;
                _rented = true;
                IsApplied = true;
            }

            public bool Deactivate()
            {
                // Returning false keeps a second release from pushing the same frame onto the free
                // stack twice.
                if (!_rented)
                {
                    return false;
                }

                _rented = false;
                IsApplied = false;
                Stamp++;
                return true;
            }

            public void Apply()
            {
                foreach (RawSlot slot in _slots)
                {
                    slot.Apply();
                }
            }

            public void Restore()
            {
                // The guard makes a repeated Restore a no-op. Reverse order matters when two slots
                // share an entry: A (previous 10, applied 15) then B (previous 15, applied 20). In
                // reverse, B sees 20 and restores 15, then A sees 15 and restores 10. In forward
                // order A would see 20, leave it, and B would end at 15.
                if (!IsApplied) return;
                for (int i = _slots.Length - 1; i >= 0; i--)
                {
                    _slots[i].Restore();
                }

                IsApplied = false;
            }

            public bool Resume()
            {
                // An applied frame returns true untouched. Otherwise every slot tries, and the
                // frame counts as applied if any slot re-held. A later Restore then walks all
                // slots, and those that yielded leave their fields alone.
                if (IsApplied) return true;
                bool anyResumed = false;
                foreach (RawSlot slot in _slots)
                {
                    anyResumed |= slot.Resume();
                }

                IsApplied = anyResumed;
                return anyResumed;
            }
        }

        // A frame to re-hold plus the rent generation it last saw.
        internal readonly struct SuspendedRawOverlay
        {
            public readonly RawOverlayFrame Frame;
            public readonly int Stamp;

            /// <summary>
            /// The stamp is taken now. Any return or re-rent of the frame since then makes
            /// Frame.Stamp differ from the saved Stamp.
            /// </summary>
            public SuspendedRawOverlay(RawOverlayFrame frame)
            {
                Frame = frame;
                Stamp = frame.Stamp;
            }
        }
    }
}
