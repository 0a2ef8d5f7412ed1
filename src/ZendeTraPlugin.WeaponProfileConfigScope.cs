/*
 * Applies weapon-profile changes to game objects and to config reads. Native overrides write
 * fields on attack or item objects by reflection, recording each field's first original and the
 * last value written, so RestoreAllWeaponProfileNativeOverrides can undo them and template and
 * motion lookups can still see pre-profile values. Config scopes push a context for the weapon or
 * attack in use onto WeaponProfileContextStack, sometimes applying a raw config overlay, and typed
 * config reads consult the top context, with a local-player fallback when no scope is active.
 * Helpers decide which config sections a profile may override and which attack role an attack
 * instance plays.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace ZendeTra;

public sealed partial class ZendeTraPlugin : BaseUnityPlugin
 {
    /// <summary>
    /// Accepts two path shapes: a single field name, or "m_damages.&lt;component&gt;" /
    /// "m_damagesPerLevel.&lt;component&gt;" for one float inside a HitData.DamageTypes field. For
    /// example, "m_damages.m_slash" with raw "12.5" sets the slash component to 12.5; a three-part
    /// path or any other two-part prefix is rejected. Field lookups use IgnoreCase, so
    /// "M_Damages.M_Slash" also resolves. On failure, error holds a short reason and nothing is
    /// written.
    /// </summary>
    private static bool TryApplyNativeFieldOverride(object target, string fieldPath, string raw, out string error)
    {
        error = string.Empty;
        if (target == null || string.IsNullOrWhiteSpace(fieldPath)) { error = "empty target/field"; return false; }
        // Status-effect chance fields are refused outright, so those chances can only be changed
        // through the category's effect controls.
        if (IsNativeStatusEffectChanceField(target.GetType(), fieldPath))
        {
            error = "use the weapon category's Effects chance controls (multiplier or per-effect percentages); raw native chance overrides are not supported";
            return false;
        }
        string[] parts = fieldPath.Split('.');
        if (parts.Length == 2 && (parts[0].Equals("m_damages", StringComparison.OrdinalIgnoreCase) || parts[0].Equals("m_damagesPerLevel", StringComparison.OrdinalIgnoreCase)))
        {
            var containerField = target.GetType().GetField(parts[0], System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.IgnoreCase);
            if (containerField == null || containerField.FieldType != typeof(HitData.DamageTypes)) { error = "damage container field was not found"; return false; }
            object container = containerField.GetValue(target);
            var member = typeof(HitData.DamageTypes).GetField(parts[1], System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.IgnoreCase);
            if (member == null || member.FieldType != typeof(float)) { error = "damage component was not found"; return false; }
            float number;
            // Parsing uses the invariant culture and allows thousands separators, so "1,000.5"
            // reads as 1000.5. NaN and infinities are rejected here, before anything is recorded.
            if (!float.TryParse(raw, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out number) || !IsFiniteProfileFloat(number)) { error = "expected finite float"; return false; }
            // The original must be captured before the write; the original recorded is the whole
            // container, not just the one component.
            RememberNativeField(target, containerField);
            member.SetValue(container, number);
            // The container was obtained as a boxed copy; writing it back to the field is what
            // makes the change reach the target when the container is a value type.
            containerField.SetValue(target, container);
            RecordNativeFieldAppliedValue(target, containerField, container);
            return true;
        }
        // Past the damage branch, only a one-segment path is valid.
        if (parts.Length != 1 || string.IsNullOrWhiteSpace(parts[0])) { error = "unsupported native field path"; return false; }
        System.Reflection.FieldInfo field = target.GetType().GetField(parts[0], System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.IgnoreCase);
        if (field == null) { error = "field does not exist on " + target.GetType().Name; return false; }
        object value;
        if (!TryConvertNativeProfileValue(field.FieldType, raw, out value, out error)) return false;
        // Recorded before SetValue, so a later restore knows the pre-override value even after
        // several overrides of the same field.
        RememberNativeField(target, field);
        try { field.SetValue(target, value); RecordNativeFieldAppliedValue(target, field, value); return true; } catch (Exception exception) { error = exception.Message; return false; }
    }

    /// <summary>
    /// Keeps a field's value from before the first override; a field already on record keeps its
    /// first original.
    /// </summary>
    private static void RememberNativeField(object target, System.Reflection.FieldInfo field)
    {
        var key = new NativeFieldKey(target, field);
        if (!WeaponProfileNativeOverrideStates.ContainsKey(key))
            WeaponProfileNativeOverrideStates[key] = new NativeFieldOverrideState(field.GetValue(target));
    }

    /// <summary>
    /// Updates only an existing record, so RememberNativeField has to run first for the same target
    /// and field; otherwise the value is silently not tracked.
    /// </summary>
    private static void RecordNativeFieldAppliedValue(object target, System.Reflection.FieldInfo field, object value)
    {
        if (WeaponProfileNativeOverrideStates.TryGetValue(new NativeFieldKey(target, field), out NativeFieldOverrideState state))
            state.LastAppliedValue = value;
    }

    /// <summary>
    /// Puts every overridden native field back to its original value and forgets the records. A
    /// field that no longer holds the value GCO wrote was changed by someone else since, and keeps
    /// that value.
    /// </summary>
    private static void RestoreAllWeaponProfileNativeOverrides()
    {
        // Records are read here and cleared only after the loop, so the dictionary is not modified
        // while it is being enumerated.
        foreach (var kv in WeaponProfileNativeOverrideStates)
        {
            try
            {
                // Uses object.Equals rather than reference equality, so a boxed value that still
                // matches the one written counts as unchanged and is restored.
                if (object.Equals(kv.Key.Field.GetValue(kv.Key.Target), kv.Value.LastAppliedValue))
                    kv.Key.Field.SetValue(kv.Key.Target, kv.Value.OriginalValue);
            }
            catch
            {
                // A target that can no longer be written is left as it is.
            }
        }
        // Clearing happens even for entries that were skipped or threw, so the next override of
        // any field captures a fresh original.
        WeaponProfileNativeOverrideStates.Clear();
    }

    /// <summary>
    /// Converts the raw text to the field's exact type. Every parse error is caught and turned into
    /// the error message with a false result, so callers never see a parse exception.
    /// </summary>
    private static bool TryConvertNativeProfileValue(Type type, string raw, out object value, out string error)
    {
        value = null;
        error = string.Empty;
        try
        {
            if (type == typeof(string)) value = raw;
            else if (type == typeof(bool)) value = bool.Parse(raw);
            else if (type == typeof(int)) value = int.Parse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture);
            else if (type == typeof(float))
            {
                value = float.Parse(raw, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture);
                float number = (float)value; if (!IsFiniteProfileFloat(number)) throw new FormatException("float must be finite");
            }
            else if (type == typeof(Vector3))
            {
                // Brackets are optional: "[1, 2.5, -3]" trims to "1, 2.5, -3", splits into three
                // parts and becomes (1, 2.5, -3). Because commas separate the components, a
                // component cannot use a comma as its decimal mark.
                string[] numbers = raw.Trim().Trim('[', ']').Split(',');
                if (numbers.Length != 3) throw new FormatException("Vector3 requires x,y,z");
                value = new Vector3(float.Parse(numbers[0], CultureInfo.InvariantCulture), float.Parse(numbers[1], CultureInfo.InvariantCulture), float.Parse(numbers[2], CultureInfo.InvariantCulture));
                Vector3 number = (Vector3)value; if (!IsFiniteProfileFloat(number.x) || !IsFiniteProfileFloat(number.y) || !IsFiniteProfileFloat(number.z)) throw new FormatException("Vector3 components must be finite");
            }
            else if (type.IsEnum) value = Enum.Parse(type, raw, true);
            else if (type == typeof(GameObject))
            {
                GameObject prefab = null;
                // A prefab name is looked up first among ObjectDB items and then in ZNetScene, so
                // an item prefab wins when both hold the name.
                if (ObjectDB.instance != null) prefab = ObjectDB.instance.GetItemPrefab(raw);
                if (prefab == null && ZNetScene.instance != null) prefab = ZNetScene.instance.GetPrefab(raw);
                if (prefab == null) throw new InvalidOperationException("prefab reference not found: " + raw);
                value = prefab;
            }
            else { error = "unsupported native field type " + type.Name; return false; }
            return true;
        }
        catch (Exception exception) { error = exception.Message; return false; }
    }
    /// <summary>
    /// Returns the template value of a ray-related field for an attack that has a profile runtime.
    /// The map is built once per attack instance and cached; an empty map is not cached, so the
    /// build is tried again on the next call.
    /// </summary>
    private static bool TryGetWeaponProfileVanillaRayField(object attackInstance, string fieldName, out object value)
    {
        value = null;
        if (!WeaponProfilesEnabled || attackInstance == null || string.IsNullOrEmpty(fieldName)) return false;
        WeaponProfileAttackRuntime runtime;
        if (!WeaponProfileAttackRuntimes.TryGetValue(attackInstance, out runtime) || runtime == null) return false;
        Dictionary<string, object> fields;
        if (!WeaponProfileVanillaRayFieldsByAttack.TryGetValue(attackInstance, out fields))
        {
            fields = BuildWeaponProfileVanillaRayFieldMap(runtime);
            if (fields.Count == 0) return false;
            // If an entry for this attack was added meanwhile, Add throws and the map already
            // stored is used instead of the new one.
            try { WeaponProfileVanillaRayFieldsByAttack.Add(attackInstance, fields); }
            catch (ArgumentException)
            {
                if (!WeaponProfileVanillaRayFieldsByAttack.TryGetValue(attackInstance, out fields)) return false;
            }
        }
        return fields.TryGetValue(fieldName, out value);
    }

    /// <summary>
    /// Finds the template Attack this runtime stands in for: the profile's prefab and primary or
    /// secondary attack, unless a step names its own template. Returns an empty map when ObjectDB
    /// is not ready or no template attack exists.
    /// </summary>
    private static Dictionary<string, object> BuildWeaponProfileVanillaRayFieldMap(
        WeaponProfileAttackRuntime runtime)
    {
        var captured = new Dictionary<string, object>(StringComparer.Ordinal);
        if (runtime == null || ObjectDB.instance == null) return captured;
        string prefabName = runtime.Profile.PrefabName;
        var templateAttack = runtime.Secondary
            ? ProfileTemplateAttackKind.Secondary : ProfileTemplateAttackKind.Primary;
        var strikeStep = runtime.Step;
        if (strikeStep != null)
        {
            if (!string.IsNullOrWhiteSpace(strikeStep.TemplatePrefab))
                prefabName = strikeStep.TemplatePrefab;
            // Whenever a step is present its TemplateAttack is used, even when the step keeps the
            // profile's prefab.
            templateAttack = strikeStep.TemplateAttack;
        }
        var itemDrop = ObjectDB.instance.GetItemPrefab(prefabName)?
            .GetComponent<ItemDrop>();
        var weaponData = itemDrop?.m_itemData;
        Attack templateInstance = weaponData?.m_shared == null
            ? null
            : (templateAttack == ProfileTemplateAttackKind.Secondary
                ? weaponData.m_shared.m_secondaryAttack
                : weaponData.m_shared.m_attack);
        if (templateInstance == null) return captured;

        var nativeValues = new Dictionary<string, object>(StringComparer.Ordinal);
        // Fields that a native override has already changed on the template are reported with
        // their recorded originals, so the map holds pre-profile values rather than overridden
        // ones.
        foreach (var kv in WeaponProfileNativeOverrideStates)
        {
            if (object.ReferenceEquals(kv.Key.Target, templateInstance))
                nativeValues[kv.Key.Field.Name] = kv.Value.OriginalValue;
        }

        foreach (string fieldName in AlternateEnvironmentVanillaRayFieldNames)
        {
            object value;
            if (nativeValues.TryGetValue(fieldName, out value))
            {
                captured[fieldName] = value;
                continue;
            }
            try
            {
                var field = templateInstance.GetType().GetField(fieldName,
                    System.Reflection.BindingFlags.Instance
                    | System.Reflection.BindingFlags.Public
                    | System.Reflection.BindingFlags.NonPublic);
                // A name that is not a field of the template type is simply left out of the map.
                if (field != null) captured[fieldName] = field.GetValue(templateInstance);
            }
            catch
            {
                // Leave the field absent if its template value cannot be captured.
            }
        }
        return captured;
    }

    private static bool TryGetPreProfileAttackRotationFactor(Attack attack, out float factor)
    {
        return TryGetPreProfileAttackMotionFactor(attack, "m_speedFactorRotation", out factor);
    }
    private static bool TryGetPreProfileAttackMovementFactor(Attack attack, out float factor)
    {
        return TryGetPreProfileAttackMotionFactor(attack, "m_speedFactor", out factor);
    }
    /// <summary>
    /// Gives the attack's motion factor as it was before any profile override: the recorded
    /// original when this exact attack's field was overridden, otherwise the live field. A recorded
    /// original that is not a finite float is ignored in favour of the live value. Returns false
    /// for a null attack or a non-finite result.
    /// </summary>
    private static bool TryGetPreProfileAttackMotionFactor(Attack attack, string fieldName, out float factor)
    {
        factor = 0f;
        if (attack == null) return false;
        foreach (var kv in WeaponProfileNativeOverrideStates)
        {
            if (!object.ReferenceEquals(kv.Key.Target, attack)) continue;
            if (!string.Equals(kv.Key.Field.Name, fieldName, StringComparison.Ordinal)) continue;
            object original = kv.Value.OriginalValue;
            if (!(original is float)) break;
            float number = (float)original;
            if (!IsFiniteProfileFloat(number)) break;
            factor = number;
            return true;
        }
        // Only "m_speedFactorRotation" reads the rotation factor; any other name reads
        // m_speedFactor.
        factor = fieldName == "m_speedFactorRotation"
            ? attack.m_speedFactorRotation : attack.m_speedFactor;
        return IsFiniteProfileFloat(factor);
    }
    private static bool HasExplicitWeaponProfileAttackRotationOverride(object attackInstance, ItemDrop.ItemData weapon, AttackRole role)
    {
        return HasExplicitWeaponProfileAttackFieldOverride(attackInstance, weapon, role, "m_speedFactorRotation");
    }
    /// <summary>
    /// Checks three sources in order: overrides on the attack's running step, overrides on the
    /// owner's pending step, then the profile's primary or secondary native overrides. Any role
    /// other than Secondary checks the primary overrides.
    /// </summary>
    private static bool HasExplicitWeaponProfileAttackFieldOverride(object attackInstance, ItemDrop.ItemData weapon, AttackRole role, string fieldName)
    {
        if (attackInstance != null)
        {
            WeaponProfileAttackRuntime runtime;
            if (WeaponProfileAttackRuntimes.TryGetValue(attackInstance, out runtime))
            {
                if (runtime?.Step != null && runtime.Step.NativeAttackOverrides.ContainsKey(fieldName)) return true;
            }
            Character owner;
            PendingWeaponProfileAttack pending;
            if (TryGetAttackOwner(attackInstance, out owner) && PendingWeaponProfileAttacks.TryGetValue(owner, out pending))
            {
                if (pending?.Step != null && pending.Step.NativeAttackOverrides.ContainsKey(fieldName)) return true;
            }
        }
        WeaponProfileDefinition profile;
        return TryGetActiveWeaponProfile(weapon, out profile) && (role == AttackRole.Secondary ? profile.NativeSecondaryOverrides : profile.NativePrimaryOverrides).ContainsKey(fieldName);
    }
    private static bool TryGetActiveWeaponProfile(ItemDrop.ItemData? item, out WeaponProfileDefinition? profile)
    {
        profile = null;
        if (!WeaponProfilesEnabled || item?.m_shared == null) return false;
        return TryResolveWeaponProfile(item, out profile);
    }
    private static bool TryGetActiveWeaponProfile(string prefabName, out WeaponProfileDefinition profile)
    {
        profile = null;
        if (!WeaponProfilesEnabled || string.IsNullOrWhiteSpace(prefabName)) return false;
        return TryGetCompiledActiveWeaponProfile(prefabName, out profile);
    }
    /// <summary>
    /// Fails for excluded builtin weapons and for profiles that are missing, disabled or not
    /// compiled.
    /// </summary>
    private static bool TryGetCompiledActiveWeaponProfile(string prefabName, out WeaponProfileDefinition? profile)
    {
        profile = null;
        WeaponProfileDefinition activeProfile;
        if (IsBuiltinWeaponExcluded(prefabName) ||
            !ActiveWeaponProfiles.TryGetValue(prefabName, out activeProfile) ||
            activeProfile == null || !activeProfile.Enabled || !activeProfile.Compiled)
            return false;
        profile = activeProfile;
        return true;
    }
    private static bool TryResolveExactWeaponPrefabName(ItemDrop.ItemData item, out string prefabName)
    {
        // A null item or one without shared data yields an empty name, so the method returns false
        // rather than passing on a null string.
        prefabName = item?.m_shared != null ? GetGearIdentity(item).PrefabName : string.Empty;
        return prefabName.Length > 0;
    }
    private static bool TryGetWeaponProfileCategoryOverride(ItemDrop.ItemData? item, out WeaponCategory category)
    {
        category = WeaponCategory.Other;
        WeaponProfileDefinition profile;
        // A profile marked IgnoreWeapon gives no category override even if it sets one.
        if (!TryGetActiveWeaponProfile(item, out profile) || profile.IgnoreWeapon || !profile.CategoryOverride.HasValue) return false;
        category = profile.CategoryOverride.Value;
        return true;
    }
    internal static WeaponProfileConfigScope EnterWeaponProfileConfigScope(ItemDrop.ItemData item)
    {
        // With config scopes disabled, the default scope value is returned and the context stack
        // is not touched.
        return WeaponConfigScopesEnabled
            ? EnterWeaponProfileConfigScopeUnchecked(item)
            : default;
    }
    private static WeaponProfileConfigScope EnterWeaponProfileConfigScopeUnchecked(ItemDrop.ItemData item)
    {
        return PushWeaponProfileScopeFor(
            ResolveWeaponProfileUnchecked(item), IsBuiltinWeaponExcluded(item));
    }

    private static WeaponProfileDefinition? ResolveWeaponProfileUnchecked(ItemDrop.ItemData? item)
    {
        return WeaponProfilesEnabled &&
               item?.m_shared != null &&
               TryResolveWeaponProfile(item, out var profile)
            ? profile
            : null;
    }

    private static bool IsWeaponIgnoredUnchecked(ItemDrop.ItemData item)
    {
        return IsBuiltinWeaponExcluded(item) ||
               ResolveWeaponProfileUnchecked(item)?.IgnoreWeapon == true;
    }

    /// <summary>
    /// Avoids redundant frames: when the top context already has the same profile and exclusion
    /// flag, nothing is pushed. With no context at all, a null profile on a non-excluded weapon
    /// also pushes nothing, while an excluded builtin weapon still gets a frame so nested reads see
    /// the exclusion.
    /// </summary>
    private static WeaponProfileConfigScope PushWeaponProfileScopeFor(
        WeaponProfileDefinition? profile, bool builtinExcluded = false)
    {
        if (HasWeaponProfileConfigContext())
        {
            var current = WeaponProfileContextStack!.Peek();
            if (ReferenceEquals(current.Profile, profile) &&
                current.BuiltinWeaponExcluded == builtinExcluded)
                return default;
        }
        else if (profile == null && !builtinExcluded)
        {
            return default;
        }
        return PushWeaponProfileContext(
            new WeaponProfileRuntimeContext(
                profile, null, null, builtinExcluded));
    }
    private static WeaponProfileConfigScope EnterWeaponProfileConfigScope(object? attackInstance)
    {
        return WeaponConfigScopesEnabled && attackInstance != null
            ? EnterWeaponProfileConfigScopeUnchecked(attackInstance)
            : default;
    }
    /// <summary>
    /// Resolution order for an Attack: an excluded builtin weapon uses the item scope; an ignored
    /// profile is pushed as is; an offhand dual-wield attack uses the weapon the attack reports.
    /// Only after those does the per-attack runtime, with its step overrides, apply; without a
    /// runtime the attack's weapon decides.
    /// </summary>
    private static WeaponProfileConfigScope EnterWeaponProfileConfigScopeUnchecked(object attackInstance)
    {
        if (attackInstance is Attack attack)
        {
            var attackItem = GetWeaponProfileAttackItemUnchecked(
                attack.GetWeapon(), AttackCharacterRef(attack));
            if (IsBuiltinWeaponExcluded(attackItem))
                return EnterWeaponProfileConfigScopeUnchecked(attackItem);
            var directProfile = ResolveWeaponProfileUnchecked(attackItem);
            if (directProfile?.IgnoreWeapon == true)
                return PushWeaponProfileScopeFor(directProfile);

            if (IsSdwOffhandAttack(attack))
                return EnterWeaponProfileConfigScopeUnchecked(attack.GetWeapon());
        }
        if (WeaponProfileAttackRuntimes.TryGetValue(attackInstance, out var runtime))
        {
            var stepOverrides = runtime.Step?.TypedGcoOverrides;
            if (HasWeaponProfileConfigContext())
            {
                var current = WeaponProfileContextStack!.Peek();
                // A frame is reused only when both the profile and the exact step-override
                // dictionary match the top context, so a new step of the same profile still pushes
                // its own frame.
                if (!current.BuiltinWeaponExcluded && ReferenceEquals(current.Profile, runtime.Profile) &&
                    ReferenceEquals(current.StepOverrides, stepOverrides))
                    return default;
            }
            return PushWeaponProfileContext(new WeaponProfileRuntimeContext(
                runtime.Profile, stepOverrides, runtime.Step?.RawConfigOverrides, false));
        }
        return EnterWeaponProfileConfigScopeUnchecked(
            (attackInstance as Attack)?.GetWeapon());
    }
    /// <summary>
    /// Returns null when there is nothing to overlay (excluded weapon, no profile, ignored profile
    /// or an empty plan). Otherwise it rents a frame from the plan and applies it; the caller owns
    /// the frame and must restore it and release it back to its plan.
    /// </summary>
    private static RawOverlayFrame? ApplyWeaponProfileRawConfigOverlay(
        WeaponProfileRuntimeContext context)
    {
        var profile = context.Profile;
        var plan = context.RawConfigOverrides;
        if (context.BuiltinWeaponExcluded || profile == null || profile.IgnoreWeapon ||
            plan.Targets.Length == 0)
            return null;
        var frame = plan.Rent();
        frame.Apply();
        if (DebugYamlEnabled()) NoteWeaponProfileRawOverlayScope(profile, plan);
        return frame;
    }
    private static void NoteWeaponProfileRawOverlayScope(
        WeaponProfileDefinition profile, RawOverlayPlan plan)
    {
        // Diagnostics only: each target counts as one read, logging is throttled per prefab,
        // section and key, and any exception is swallowed so debug output cannot stop a scope from
        // opening.
        try
        {
            foreach (var target in plan.Targets)
            {
                profile.RuntimeOverrideReads++;
                var entry = target.Entry;
                if (TryBeginDebugLog("yaml:raw-scope:" + profile.PrefabName + ":" +
                                     entry.Definition.Section + ":" + entry.Definition.Key, 2f))
                    Log.LogInfo($"[YAML] GCO override SCOPE: prefab='{profile.PrefabName}', path='{entry.Definition.Section}/{entry.Definition.Key}', value='{target.DisplayValue}'.");
            }
        }
        catch { }
    }
    /// <summary>
    /// When the new context switches profile or exclusion state, the outer overlays are suspended
    /// first so the outer profile's raw values are not visible inside the new scope; the same
    /// profile keeps them layered. The returned scope carries the new frame and the suspended list.
    /// </summary>
    private static WeaponProfileConfigScope PushWeaponProfileContext(
        WeaponProfileRuntimeContext context, bool applyRawOverlay = true)
    {
        List<SuspendedRawOverlay>? suspendedRawOverlays = null;
        if (applyRawOverlay && HasWeaponProfileConfigContext())
        {
            var current = WeaponProfileContextStack!.Peek();
            if (!ReferenceEquals(current.Profile, context.Profile) ||
                current.BuiltinWeaponExcluded != context.BuiltinWeaponExcluded)
                suspendedRawOverlays = SuspendWeaponProfileRawOverlays();
        }
        (WeaponProfileContextStack ??=
            new Stack<WeaponProfileRuntimeContext>()).Push(context);
        RawOverlayFrame? rawFrame = null;
        try
        {
            if (applyRawOverlay)
            {
                rawFrame = ApplyWeaponProfileRawConfigOverlay(context);
                if (rawFrame != null)
                    (WeaponProfileRawOverlayStack ??=
                        new Stack<RawOverlayFrame>()).Push(rawFrame);
            }
            return new WeaponProfileConfigScope(
                true, rawFrame, suspendedRawOverlays);
        }
        catch
        {
            if (rawFrame != null)
            {
                rawFrame.Restore();
                PopWeaponProfileRawOverlay(rawFrame);
                rawFrame.Plan.Release(rawFrame);
            }
            if (WeaponProfileContextStack.Count > 0)
                WeaponProfileContextStack.Pop();
            ResumeWeaponProfileRawOverlays(suspendedRawOverlays);
            throw;
        }
    }
    private static bool HasWeaponProfileConfigContext()
    {
        return WeaponProfileContextStack != null && WeaponProfileContextStack.Count > 0;
    }
    /// <summary>
    /// Only the top context is consulted. A step override takes precedence over the profile's typed
    /// override for the same entry, and a stored value of the wrong type makes the read fail, so
    /// the caller falls back to the normal config value.
    /// </summary>
    private static bool TryGetAmbientWeaponProfileConfigOverride<T>(ConfigEntry<T> entry, out T value)
    {
        value = default(T);
        if (entry == null || !HasWeaponProfileConfigContext()) return false;
        var context = WeaponProfileContextStack!.Peek();
        var profile = context.Profile;
        if (context.BuiltinWeaponExcluded || profile == null || profile.IgnoreWeapon) return false;
        object rawValue;
        if ((context.StepOverrides == null ||
             !context.StepOverrides.TryGetValue(entry, out rawValue)) &&
            !profile.TypedGcoOverrides.TryGetValue(entry, out rawValue))
            return false;
        if (rawValue is T typed) value = typed;
        else return false;
        if (DebugYamlEnabled())
        {
            profile.RuntimeOverrideReads++;
            if (DebugYamlEnabled() && TryBeginDebugLog(
                    "yaml:gco-hit:" + profile.PrefabName + ":" +
                    entry.Definition.Section + ":" + entry.Definition.Key, 2f))
                Log.LogInfo(
                    $"[YAML] GCO override READ: prefab='{profile.PrefabName}', path='{entry.Definition.Section}/{entry.Definition.Key}', value='{value}'.");
        }
        return true;
    }
    /// <summary>
    /// Used when no scope is active: takes the local player's current attack runtime when its
    /// profile is enabled, compiled and not ignored. Otherwise it uses the blocking item while
    /// blocking, then the current weapon, and only that profile's typed overrides apply. Requires
    /// YAML configs to be on and the mod to be active.
    /// </summary>
    private static bool TryGetLocalPlayerWeaponProfileConfigOverride<T>(
        ConfigEntry<T> entry, out T value)
    {
        value = default(T);
        var player = Player.m_localPlayer;
        if (player == null || UseYamlConfigs == null ||
            !UseYamlConfigs.Value || !ModActive) return false;
        WeaponProfileDefinition attackProfile = null;
        Dictionary<ConfigEntryBase, object> attackOverrides = null;
        object attackInstance = GetCurrentAttackInstance(player);
        WeaponProfileAttackRuntime attackRuntime;
        if (attackInstance != null &&
            WeaponProfileAttackRuntimes.TryGetValue(attackInstance, out attackRuntime) &&
            attackRuntime != null && attackRuntime.Profile.Enabled &&
            attackRuntime.Profile.Compiled && !attackRuntime.Profile.IgnoreWeapon)
        {
            attackProfile = attackRuntime.Profile;
            attackOverrides = attackRuntime.Step?.TypedGcoOverrides;
        }
        else
        {
            ItemDrop.ItemData equipped = null;
            try
            {
                // Errors from the blocking checks are swallowed, and the current weapon is used
                // instead.
                if (player.IsBlocking() || HumanoidInternalBlockingRef(player))
                    equipped = GetActiveBlocker(player);
            }
            catch { }
            if (equipped == null) equipped = GetCurrentWeapon(player);
            WeaponProfileDefinition profile;
            if (equipped?.m_shared == null || !TryResolveWeaponProfile(equipped, out profile))
                return false;
            attackProfile = profile;
        }
        object raw;
        // Step overrides are checked first, then the profile's own typed overrides; an ignored
        // profile yields no value.
        if ((attackOverrides == null || !attackOverrides.TryGetValue(entry, out raw)) &&
            (attackProfile == null || attackProfile.IgnoreWeapon ||
             !attackProfile.TypedGcoOverrides.TryGetValue(entry, out raw)))
            return false;
        if (!(raw is T typed)) return false;
        value = typed;
        if (DebugYamlEnabled())
        {
            attackProfile.RuntimeOverrideReads++;
            if (DebugYamlEnabled() && TryBeginDebugLog(
                    "yaml:gco-held-fallback:" + attackProfile.PrefabName + ":" +
                    entry.Definition.Section + ":" + entry.Definition.Key, 2f))
                Log.LogInfo(
                    $"[YAML] GCO override READ (local equipped fallback): prefab='{attackProfile.PrefabName}', path='{entry.Definition.Section}/{entry.Definition.Key}', value='{value}'.");
        }
        return true;
    }
    /// <summary>
    /// Excluded entries are rejected first, and horizontal sections apply to any weapon. Other
    /// sections need the prefab to exist in ObjectDB, then must match the category, from the
    /// profile override or classified without the profile, or its dual-wield counterpart.
    /// "Throwables" applies only when the primary or the secondary attack is throwable.
    /// </summary>
    private static bool IsWeaponProfileGcoEntryApplicable(
        WeaponProfileDefinition profile, ConfigEntryBase? entry)
    {
        if (profile == null || entry == null) return false;
        var section = entry.Definition.Section ?? string.Empty;
        if (IsWeaponProfileExcludedEntry(entry)) return false;
        if (IsHorizontalWeaponProfileGcoSection(section)) return true;

        var weapon = ObjectDB.instance?.GetItemPrefab(profile.PrefabName)?
            .GetComponent<ItemDrop>()?.m_itemData;
        if (weapon?.m_shared == null) return false;
        var category = profile.CategoryOverride ??
                       ClassifyWeaponIgnoringProfile(weapon);
        if (IsCategorySpecificProfileSection(category, section) ||
            IsSmoothbrainDualWieldProfileSectionCompatible(category, section))
            return true;
        if (section.Equals("Throwables", StringComparison.OrdinalIgnoreCase))
        {
            var primary = weapon.m_shared.m_attack;
            var secondary = weapon.m_shared.m_secondaryAttack;
            return IsThrowableAttack(primary, weapon) ||
                   IsThrowableAttack(secondary, weapon);
        }
        return false;
    }
    /// <summary>
    /// Takes the first SdwCategories entry whose base category matches. On a miss the out value is
    /// TwoHandedSword and has no meaning; only the return value says whether a pair was found.
    /// </summary>
    private static bool TryGetSmoothbrainDualWieldCategoryForBaseCategory(
        WeaponCategory category, out WeaponCategory dualCategory)
    {
        foreach (var dualDefinition in SdwCategories)
        {
            if (category != dualDefinition.BaseCategory) continue;
            dualCategory = dualDefinition.Category;
            return true;
        }
        dualCategory = WeaponCategory.TwoHandedSword;
        return false;
    }
    private static bool IsSmoothbrainDualWieldProfileSectionCompatible(
        WeaponCategory category, string section)
    {
        // A dual-wield category's " - Equipment Movement" section is judged against its base
        // category's section and decided there. In every other case, a base category may also use
        // sections of its dual-wield counterpart.
        if (IsSmoothbrainDualWieldCategory(category) &&
            section.EndsWith(" - Equipment Movement",
                StringComparison.OrdinalIgnoreCase))
            return IsCategorySpecificProfileSection(
                SmoothbrainDualWieldBaseCategory(category), section);
        return TryGetSmoothbrainDualWieldCategoryForBaseCategory(
                   category, out var dualCategory) &&
               IsCategorySpecificProfileSection(dualCategory, section);
    }
    private static bool IsWeaponProfileAttackSwapActive(Character character)
    {
        return character != null && WeaponProfileAttackSwapActiveCharacters.Contains(character);
    }
    private static bool TryGetPendingWeaponProfileAttackRole(Character character, bool secondary, out AttackRole role)
    {
        // The role defaults to Secondary or Primary1 from the flag even when false is returned. A
        // pending attack only counts when its secondary flag matches the one asked for.
        role = secondary ? AttackRole.Secondary : AttackRole.Primary1;
        if (character == null || !PendingWeaponProfileAttacks.TryGetValue(character, out var pending) ||
            pending == null || pending.Secondary != secondary) return false;
        role = pending.Role;
        return true;
    }
    private static bool TryGetWeaponProfileAttackRole(object attackInstance, out AttackRole role)
    {
        role = AttackRole.Primary1;
        // Runtimes without an explicit role are treated as having no role, leaving Primary1 in the
        // out value.
        if (attackInstance == null || !WeaponProfileAttackRuntimes.TryGetValue(attackInstance, out var runtime) ||
            runtime == null || !runtime.HasExplicitRole) return false;
        role = runtime.Role;
        return true;
    }
}
