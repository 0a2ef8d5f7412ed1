/*
 * Implements one-shot boolean config actions that reset only one weapon type's or blocker type's
 * settings to the values the vanilla preset would write. The file also holds small lookup, caching
 * and logging helpers, and compatibility code for the SDW dual-wield integration.
 * BindScopedVanillaResetActions registers each trigger entry in ScopedVanillaResetActions along
 * with its scope. When a trigger is switched on, ProcessScopedVanillaResetAction picks targets
 * through IsScopedVanillaResetTarget, captures the vanilla preset values, writes only the ones
 * that differ, saves, and turns the trigger back off. The SDW helpers copy primary-attack hit-ray
 * fields onto dual-wield secondary attacks, swap a skill-raise prefix and restore it on failure,
 * reroute a rotation write through a transpiler, and track which equipped item pairs form a
 * dual-wield pair.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using BepInEx;
using BepInEx.Configuration;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace ZendeTra
{
    public sealed partial class ZendeTraPlugin : BaseUnityPlugin
    {

        /// <summary>
        /// Resolves the weapon in priority order: first an active SDW offhand melee ray attack
        /// owned by this same character, then the attack of the character's current hit origin,
        /// then the humanoid's equipped weapon. A null character, a non-humanoid with neither
        /// attack, or any exception during the lookups yields null.
        /// </summary>
        private static ItemDrop.ItemData GetCurrentWeapon(Character character)
        {
            if (character == null)
                return null;

            try
            {
                // Only an offhand attack whose owner is this exact character (by reference)
                // qualifies, so the weapon reported is the one on the attack itself rather than
                // the humanoid's current weapon.
                if (CurrentMeleeRayAttackInstance is Attack activeAttack &&
                    AttackCharacterRef(activeAttack) is { } activeAttackCharacter &&
                    ReferenceEquals(activeAttackCharacter, character) &&
                    IsSdwOffhandAttack(activeAttack))
                {
                    return activeAttack.GetWeapon();
                }

                if (TryGetCurrentHitOrigin(character, out var state) &&
                    state.AttackInstance is Attack attack)
                {
                    return attack.GetWeapon();
                }

                return character is Humanoid humanoid ? humanoid.GetCurrentWeapon() : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Memoizes field lookups per (type, name) pair. A null result from FindFieldSilent is
        /// cached as well, so a field that does not exist is searched for only once.
        /// </summary>
        private static FieldInfo GetCachedField(Type type, string fieldName)
        {
            var key = (type, fieldName);
            if (!FieldCache.TryGetValue(key, out var field))
            {
                field = FindFieldSilent(type, fieldName);
                FieldCache[key] = field;
            }

            return field;
        }

        private static MethodInfo GetCachedMethod(Type type, string name)
        {
            return GetCachedMethod(type, name, Type.EmptyTypes);
        }

        /// <summary>
        /// Caches AccessTools.Method results keyed by type, name and argument types. A null
        /// argument array is treated the same as no arguments. A null result is also cached.
        /// </summary>
        private static MethodInfo GetCachedMethod(Type type, string name, params Type[] argumentTypes)
        {
            var lookupTypes = argumentTypes ?? Type.EmptyTypes;
            var lookupKey = new MethodLookupKey(type, name, lookupTypes);
            if (!MethodCache.TryGetValue(lookupKey, out var method))
            {
                method = AccessTools.Method(type, name, lookupTypes);
                // The stored key gets its own clone of the argument array, so it does not share
                // the caller's params array. The empty case reuses the shared Type.EmptyTypes
                // instance.
                var ownedKey = new MethodLookupKey(
                    type,
                    name,
                    lookupTypes.Length == 0 ? Type.EmptyTypes : (Type[])lookupTypes.Clone());
                MethodCache[ownedKey] = method;
            }

            return method;
        }

        private static Character GetAttacker(HitData hit)
        {
            return hit?.GetAttacker();
        }

        /// <summary>
        /// Categories without their own entry fall back to the Other category's config, so callers
        /// always receive the config of some category.
        /// </summary>
        private static CategoryConfig GetConfig(WeaponCategory category)
        {
            return CategoryConfigs.TryGetValue(category, out var config) ? config : CategoryConfigs[WeaponCategory.Other];
        }

        /// <summary>
        /// Returns true only when DebugLogging exists and is on. With that true, verbose logging
        /// overrides any category, and a null category means general debug output. Otherwise the
        /// category's own toggle decides. For example, debug on, verbose off and a category toggle
        /// set to false gives false.
        /// </summary>
        private static bool Debug(ConfigEntry<bool> category = null)
        {
            return DebugLogging != null &&
                   DebugLogging.Value &&
                   ((VerboseDebugLogging != null && VerboseDebugLogging.Value) ||
                    category == null ||
                    category.Value);
        }

        /// <summary>
        /// Null maps to an empty string, so callers can compare or search without a null check.
        /// Lowercasing is culture-invariant.
        /// </summary>
        private static string SafeLower(string value)
        {
            return value?.ToLowerInvariant() ?? string.Empty;
        }

        /// <summary>
        /// Returns "unknown" both for a null character and when reading its name throws, so logging
        /// code never fails on the character.
        /// </summary>
        private static string SafeName(Character character)
        {
            if (character == null)
                return "unknown";

            try
            {
                return character.name;
            }
            catch
            {
                return "unknown";
            }
        }

        /// <summary>
        /// Deletes the retired general magic reset key and the retired per-section function reset
        /// keys. The returned count is the sum of all variants removed across every section.
        /// </summary>
        private int RemoveRetiredScopedResetEntries()
        {
            var removed = RemoveScopedPresetEntryVariants(
                "General",
                "ResetMagicToVanilla");
            foreach (var section in RetiredFunctionResetSections)
                removed += RemoveScopedPresetEntryVariants(
                    section,
                    "ResetThisFunctionToVanilla");
            return removed;
        }

        /// <summary>
        /// Clears the trigger map before binding, so a rebind does not keep entries from an earlier
        /// pass. Weapon feature controls are bound first, before the per-type reset triggers.
        /// </summary>
        private void BindScopedVanillaResetActions()
        {
            ScopedVanillaResetActions.Clear();
            BindWeaponFeatureControls();

            foreach (var target in WeaponPresetSections)
            {
                var section = target.Section;
                var label = target.Label;
                // Preset sections with no category in TryGetWeaponCategoryForPresetSection get no
                // reset trigger.
                if (!TryGetWeaponCategoryForPresetSection(section, out var weaponCategory))
                    continue;
                var entry = BindConfig(
                    section,
                    "ResetThisWeaponTypeToVanilla",
                    false,
                    "One-shot action. Set all GCO settings belonging to " +
                    label + ", including this weapon type's per-feature " +
                    "application toggles, to canonical vanilla/no-op " +
                    "behavior without changing other weapon types. The " +
                    "action immediately returns to false.");
                // The scope stores the preset section itself. IsScopedVanillaResetTarget matches
                // that section exactly, any "section - " subsection, and the category's feature
                // toggles.
                ScopedVanillaResetActions[entry] =
                    new ScopedVanillaResetScope(
                        ScopedVanillaResetKind.WeaponType,
                        section,
                        label,
                        weaponCategory);
            }

            // Magic is bound separately with the Magic category. Target matching for it uses the
            // "Magic" section and every "Magic - " subsection rather than the scope section rule.
            var magicEntry = BindConfig(
                "Magic",
                "ResetThisWeaponTypeToVanilla",
                false,
                "One-shot action. Set all GCO magic/staff settings to " +
                "canonical vanilla/no-op behavior without changing " +
                "non-magic weapon types. The action immediately returns " +
                "to false.");
            ScopedVanillaResetActions[magicEntry] = new ScopedVanillaResetScope(
                ScopedVanillaResetKind.WeaponType,
                "Magic",
                "magic/staff weapons",
                WeaponCategory.Magic);

            // The trigger lives in the "Grappling Hook - Ranged" section, but its scope names
            // "Grappling Hook". Targets are chosen by the "Grappling Hook - " prefix, so every
            // grappling subsection is covered.
            var grapplingEntry = BindConfig(
                "Grappling Hook - Ranged",
                "ResetThisWeaponTypeToVanilla",
                false,
                "One-shot action. Set all Grappling Hook GCO settings " +
                "across its Ranged, Grappling, Durability, Blocking, " +
                "Stealth, and Knockback sections to literal vanilla/no-op " +
                "values without changing other weapon types. The action " +
                "immediately returns to false.");
            ScopedVanillaResetActions[grapplingEntry] = new ScopedVanillaResetScope(
                ScopedVanillaResetKind.WeaponType,
                "Grappling Hook",
                "grappling hook",
                WeaponCategory.GrapplingHook);

            // Shield scopes carry no category. For them the target test reduces to an exact,
            // case-insensitive match on the shield section.
            BindShieldScopedReset("Shields - Bucklers", "bucklers");
            BindShieldScopedReset("Shields - Medium Shields", "medium shields");
            BindShieldScopedReset("Shields - Tower Shields", "tower shields");
        }

        /// <summary>
        /// Binds a shield trigger with a category-less scope, so only entries in exactly this
        /// section are reset. Feature toggles are not included.
        /// </summary>
        private void BindShieldScopedReset(string section, string label)
        {
            var entry = BindConfig(
                section,
                "ResetThisWeaponTypeToVanilla",
                false,
                "One-shot action. Set all GCO settings belonging to " +
                label + " to canonical vanilla/no-op behavior without " +
                "changing other blocker types. The action " +
                "immediately returns to false.");
            ScopedVanillaResetActions[entry] = new ScopedVanillaResetScope(
                ScopedVanillaResetKind.WeaponType,
                section,
                label);
        }

        /// <summary>
        /// Maps a preset section title to its weapon category. Matching is exact and
        /// case-sensitive; for example "Sledges" gives Sledge, while "sledges" or "Magic" gives
        /// false with category set to 0.
        /// </summary>
        private static bool TryGetWeaponCategoryForPresetSection(
            string section,
            out WeaponCategory category)
        {
            switch (section)
            {
                case "Two-Handed Swords":
                    category = WeaponCategory.TwoHandedSword;
                    break;
                case "Two-Handed Axes":
                    category = WeaponCategory.TwoHandedAxe;
                    break;
                case "Sledges":
                    category = WeaponCategory.Sledge;
                    break;
                case "Pickaxes":
                    category = WeaponCategory.Pickaxe;
                    break;
                case "Dual Axes":
                    category = WeaponCategory.DualAxes;
                    break;
                case "Dual Wielding - Axes":
                    category = WeaponCategory.DualWieldAxes;
                    break;
                case "Dual Wielding - Swords":
                    category = WeaponCategory.DualWieldSwords;
                    break;
                case "Dual Wielding - Daggers":
                    category = WeaponCategory.DualWieldDaggers;
                    break;
                case "Dual Wielding - Clubs":
                    category = WeaponCategory.DualWieldClubs;
                    break;
                case "Atgeirs":
                    category = WeaponCategory.Atgeir;
                    break;
                case "One-Handed Swords":
                    category = WeaponCategory.OneHandedSword;
                    break;
                case "One-Handed Axes":
                    category = WeaponCategory.OneHandedAxe;
                    break;
                case "Clubs and Maces":
                    category = WeaponCategory.Club;
                    break;
                case "Knives":
                    category = WeaponCategory.Knife;
                    break;
                case "Dual Knives":
                    category = WeaponCategory.DualKnives;
                    break;
                case "Spears":
                    category = WeaponCategory.Spear;
                    break;
                case "Bows":
                    category = WeaponCategory.Bow;
                    break;
                case "Crossbows":
                    category = WeaponCategory.Crossbow;
                    break;
                case "Grappling Hook":
                    category = WeaponCategory.GrapplingHook;
                    break;
                case "Unarmed":
                    category = WeaponCategory.Unarmed;
                    break;
                case "Other":
                    category = WeaponCategory.Other;
                    break;
                default:
                    category = 0;
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Accepts the per-type reset key or any weapon feature reset key. The key is normalized
        /// first, so the comparison uses the normalized form, and a null key is treated as empty.
        /// </summary>
        private static bool IsScopedVanillaResetKey(string key)
        {
            var normalizedKey = NormalizeCommandKey(key ?? string.Empty);
            return normalizedKey == "resetthisweapontypetovanilla" ||
                   IsWeaponFeatureResetKey(normalizedKey);
        }

        /// <summary>
        /// Decides whether an entry belongs to a reset scope. Null inputs, runnable command entries
        /// and the particle toggle are never targets. Feature scopes delegate to the feature test.
        /// Weapon scopes include their feature controls, their section family and their per-feature
        /// toggles. Category-less scopes match their exact section only.
        /// </summary>
        private static bool IsScopedVanillaResetTarget(
            ConfigEntryBase entry,
            ScopedVanillaResetScope scope)
        {
            if (entry == null ||
                scope == null ||
                IsRunnableCommandEntry(entry) ||
                ReferenceEquals(entry, DisableWeaponParticles))
            {
                return false;
            }

            // A feature scope needs both a category and a feature; if either is missing, nothing
            // is targeted.
            if (scope.Kind == ScopedVanillaResetKind.WeaponFeature)
            {
                return scope.Category.HasValue &&
                       scope.Feature.HasValue &&
                       IsWeaponFeatureResetTarget(
                           entry,
                           scope.Category.Value,
                           scope.Feature.Value);
            }

            // A null section is treated as empty, so the string comparisons below cannot throw.
            var entrySection = entry.Definition.Section ?? string.Empty;
            if (scope.Category.HasValue &&
                IsWeaponFeatureControlFor(entry, scope.Category.Value))
            {
                return true;
            }

            // Magic is matched by its own section family and never reaches the generic rule that
            // uses scope.Section.
            if (scope.Category == WeaponCategory.Magic)
            {
                return entrySection.Equals(
                           "Magic",
                           StringComparison.OrdinalIgnoreCase) ||
                       entrySection.StartsWith(
                           "Magic - ",
                           StringComparison.OrdinalIgnoreCase);
            }

            if (scope.Category == WeaponCategory.GrapplingHook)
            {
                return entrySection.StartsWith(
                    "Grappling Hook - ",
                    StringComparison.OrdinalIgnoreCase);
            }

            // For a scope section "Spears", the sections "Spears" and "Spears - Hit Ray" match,
            // but "Spears Extra" does not, because the subsection separator " - " is required.
            // Sledges additionally take the "Sledge - Alt Moveset" sections.
            if (scope.Category.HasValue)
            {
                if (entrySection.Equals(
                        scope.Section,
                        StringComparison.OrdinalIgnoreCase) ||
                    entrySection.StartsWith(
                        scope.Section + " - ",
                        StringComparison.OrdinalIgnoreCase) ||
                    (scope.Category == WeaponCategory.Sledge &&
                        entrySection.StartsWith(
                            "Sledge - Alt Moveset",
                            StringComparison.OrdinalIgnoreCase)))
                {
                    return true;
                }

                // Walks every feature index from 0 to FeatureCount - 1 and includes the toggle
                // that applies that feature to this category. Such a toggle can live outside the
                // category's own sections.
                for (var feature = 0; feature < FeatureCount; feature++)
                {
                    if (TryGetFeatureWeaponToggle(
                            (ModFeature)feature,
                            scope.Category.Value,
                            out var toggle) &&
                        ReferenceEquals(entry, toggle))
                    {
                        return true;
                    }
                }

                return false;
            }

            return entrySection.Equals(
                scope.Section,
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns false when the change is not a registered reset trigger being switched on. It
        /// returns true for every handled request, including refused ones. While a reset is in
        /// progress, changes are ignored, so the writes made here, including turning the trigger
        /// back off, are not treated as new requests.
        /// </summary>
        private bool ProcessScopedVanillaResetAction(ConfigEntryBase changed)
        {
            if (_processingScopedPreset ||
                changed == null ||
                changed.SettingType != typeof(bool) ||
                !ScopedVanillaResetActions.TryGetValue(
                    changed,
                    out var scope) ||
                !(changed.BoxedValue is bool enabled) ||
                !enabled)
            {
                return false;
            }

            // On a synced client without server config permission, the trigger is turned back off
            // and nothing else changes.
            if (IsConditionalSyncClientReplica() &&
                !HasGcoServerConfigPermission())
            {
                changed.BoxedValue = false;
                Logger.LogWarning(
                    "The " + scope.Label + " reset is server-controlled " +
                    "while connected. Valheim host/admin permission is " +
                    "required.");
                return true;
            }

            // Without verified config value hooks, the request is refused and the trigger is
            // cleared before any target is written.
            if (!ConfigValueHooksVerified)
            {
                changed.BoxedValue = false;
                Logger.LogError(ConfigValueHooksRefusal);
                return true;
            }

            var confirmed = new List<ConfigEntryBase>();
            // Both flags and the refresh batch are set up before any write, and the finally block
            // undoes them whatever happens inside the try.
            _processingScopedPreset = true;
            _suppressGcoChatBroadcast = true;
            BeginConfigRuntimeRefreshBatch();
            try
            {
                // Distinct keeps an entry that appears more than once in the owned list from being
                // processed and counted twice.
                var targets = GcoOwnedConfigEntries
                    .Distinct()
                    .Where(entry => IsScopedVanillaResetTarget(
                        entry,
                        scope))
                    .ToArray();
                // Values come from what the vanilla preset would write. A target the preset does
                // not touch is skipped, unless it is a preference entry, in which case it takes
                // its declared default.
                var observedVanillaValues =
                    CapturePresetTargetValues(ApplyVanillaPresetValues);

                foreach (var entry in targets)
                {
                    if (!observedVanillaValues.TryGetValue(
                            entry,
                            out var value))
                    {
                        if (!IsPreferenceEntry(entry))
                            continue;

                        value = entry.DefaultValue;
                    }

                    // In a feature reset, the toggle that applies the reset feature to this
                    // category is forced to true instead of its vanilla value. The feature
                    // therefore stays applied to the weapon type while its settings return to
                    // vanilla.
                    if (scope.Kind == ScopedVanillaResetKind.WeaponFeature &&
                        scope.Feature.HasValue &&
                        scope.Category.HasValue &&
                        TryGetFeatureWeaponToggle(
                            scope.Feature.Value,
                            scope.Category.Value,
                            out var requestedToggle) &&
                        ReferenceEquals(entry, requestedToggle))
                    {
                        value = true;
                    }

                    // Entries already holding the target value are neither written nor counted.
                    // The log then reads, for example, "1 changed entry" or "3 changed entries".
                    if (Equals(GetRawLocalConfigValue(entry), value))
                        continue;

                    entry.BoxedValue = value;
                    confirmed.Add(entry);
                }

                // Clearing the trigger before Save makes the saved file hold false.
                changed.BoxedValue = false;
                Config.Save();
                Logger.LogInfo(string.Format(
                    "Reset {0} to canonical vanilla/no-op values ({1} changed entr{2}).",
                    scope.Label,
                    confirmed.Count,
                    confirmed.Count == 1 ? "y" : "ies"));
            }
            finally
            {
                // Repeating the clear here keeps the trigger off even when an exception skipped
                // the lines above. The flags are dropped before the refresh batch ends.
                changed.BoxedValue = false;
                _suppressGcoChatBroadcast = false;
                _processingScopedPreset = false;
                EndConfigRuntimeRefreshBatch();
            }

            return true;
        }

        /// <summary>
        /// Returns true only for SDW dual-wield axe sections, in two cases: the running-slot hit
        /// ray angle key in the "Running Attack" section, or one of the listed secondary-slot ray
        /// keys in the "Hit Ray" section. Because &amp;&amp; binds tighter than ||, each case is a
        /// separate section-and-slot pair.
        /// </summary>
        private static bool IsSdwAxeInheritedRayConfig(string section, string key)
        {
            if (!TryGetSdwConfigSection(section, out var definition, out var local) ||
                definition.Category != WeaponCategory.DualWieldAxes)
            {
                return false;
            }

            // The success flag is not used. Only the slot and the stripped key it outputs are
            // compared below.
            TryStripAttackSlotPrefix(
                NormalizeCommandKey(key),
                out var slot,
                out var stripped);
            return local.Equals("Running Attack", StringComparison.OrdinalIgnoreCase) &&
                       slot == "Running" && stripped == "hitrayangle" ||
                   local.Equals("Hit Ray", StringComparison.OrdinalIgnoreCase) &&
                       slot == "Secondary" &&
                       (stripped == "hitrayrange" ||
                        stripped == "hitraythickness" ||
                        stripped == "hitraystartheight" ||
                        stripped == "hitrayoffset" ||
                        stripped == "hitrayangle" ||
                        stripped == "attackhitboxtype");
        }

        /// <summary>
        /// For dual axes or dual daggers in the secondary role with HitRay applied, copies the ray
        /// fields from the weapon's primary attack onto this attack. The primary's native values
        /// are recorded in the attack's runtime data, where TryGetSdwPrimaryRayField reads them.
        /// </summary>
        private static bool TryApplySdwPrimaryHitRay(
            object attackInstance,
            WeaponCategory category,
            AttackRole role)
        {
            if (!(attackInstance is Attack attack))
            {
                return false;
            }

            var data = GetOrCreateAttackRuntimeData(attack);
            // The previous record is cleared first, so an attack that no longer qualifies does not
            // keep returning values from an earlier call.
            data.SdwPrimaryRayFields = null;
            if ((category != WeaponCategory.DualWieldAxes &&
                 category != WeaponCategory.DualWieldDaggers) ||
                role != AttackRole.Secondary ||
                !IsFeatureApplied(category, ModFeature.HitRay))
            {
                return false;
            }

            var primary = attack.GetWeapon()?.m_shared?.m_attack;
            // There is nothing to copy when the weapon has no primary attack, or when this attack
            // is that primary.
            if (primary == null || ReferenceEquals(primary, attack))
            {
                return false;
            }

            var allowMultiTargetFields =
                IsFeatureApplied(category, ModFeature.MultiTargetPenalty);
            var original = new Dictionary<string, object>(StringComparer.Ordinal);

            foreach (var fieldName in AlternateEnvironmentVanillaRayFieldNames)
            {
                var field = GetCachedField(typeof(Attack), fieldName);
                // Read-only and const fields are skipped, because SetValue cannot write them.
                if (field == null || field.IsInitOnly || field.IsLiteral)
                    continue;

                var value = field.GetValue(primary);
                // The record holds the primary's value from before any weapon-profile override,
                // when such an override state exists. The value copied onto the attack is the
                // primary's current value.
                var native = WeaponProfileNativeOverrideStates.TryGetValue(
                    new NativeFieldKey(primary, field),
                    out var primaryState)
                    ? primaryState.OriginalValue
                    : value;
                original[fieldName] = native;

                // Multi-target fields are always recorded but are only copied when
                // MultiTargetPenalty is applied to the category.
                if (!allowMultiTargetFields &&
                    (fieldName == "m_multiHit" ||
                     fieldName == "m_hitThroughWalls" ||
                     fieldName == "m_lowerDamagePerHit"))
                    continue;

                // The attack's own value is captured before it is overwritten, so it can be
                // restored later.
                CaptureRangedFieldOriginal(attack, field);
                field.SetValue(attack, value);
            }

            data.SdwPrimaryRayFields = original;
            // Returns true when at least one field was recorded, even if some recorded fields were
            // not copied.
            return original.Count > 0;
        }

        /// <summary>
        /// Returns the recorded primary value for a field name. It returns false with a null value
        /// when the attack has no runtime data, no record, or no entry for that name.
        /// </summary>
        private static bool TryGetSdwPrimaryRayField(
            object target,
            string name,
            out object value)
        {
            value = null;
            return AttackRuntimeDataByAttack.TryGetValue(target, out var data) &&
                   data.SdwPrimaryRayFields != null &&
                   data.SdwPrimaryRayFields.TryGetValue(name, out value);
        }

        /// <summary>
        /// Succeeds only when ZRoutedRpc exposes a public static, non-const long field named
        /// Everybody whose value is 0. A missing or different field, or an exception while reading
        /// it, falls through to the error log and returns false.
        /// </summary>
        private static bool VerifySdwSyncCompatibility()
        {
            try
            {
                var everybody = typeof(ZRoutedRpc).GetField(
                    "Everybody",
                    BindingFlags.Public | BindingFlags.Static);
                if (everybody != null && everybody.FieldType == typeof(long) &&
                    !everybody.IsLiteral &&
                    everybody.GetValue(null) is long value &&
                    value == 0L)
                {
                    Log.LogInfo("SDW ServerSync: loaded broadcast field supports legacy reads and retains target 0. No runtime method repair is needed.");
                    return true;
                }
            }
            catch (Exception ex)
            {
                Log.LogWarning(
                    "Could not verify SDW's broadcast field compatibility: " +
                    ex);
            }

            Log.LogError(
                "SDW ServerSync compatibility is unavailable. Install ZendeTra.SdwCompatibilityPatcher.dll under BepInEx/patchers and fully restart Valheim. No runtime repair was attempted; SDW config broadcasts may fail until the preloader is installed.");
            return false;
        }

        /// <summary>
        /// Looks up the SDW skill type and its raise-skill prefix. It proceeds only when that
        /// prefix is registered on Skills.CheatRaiseSkill under SdwSkillManagerOwner, and otherwise
        /// returns without changes. Any failure after that point calls RestoreSdwSkillCommand,
        /// which reinstalls the original prefix if it was already removed and clears the recorded
        /// state.
        /// </summary>
        private static void RepairSdwSkillCommand(Assembly assembly)
        {
            try
            {
                var patcher = assembly.GetType("SkillManager.Skill", true);
                var targetPatch = AccessTools.DeclaredMethod(
                                  patcher,
                                  "Patch_Skills_CheatRaiseskill") ??
                              throw new MissingMethodException(
                                  patcher.FullName,
                                  "Patch_Skills_CheatRaiseskill");
                var nativeTarget = AccessTools.DeclaredMethod(
                                    typeof(Skills),
                                    "CheatRaiseSkill",
                                    new[] { typeof(string), typeof(float), typeof(bool) }) ??
                                throw new MissingMethodException(
                                    typeof(Skills).FullName,
                                    "CheatRaiseSkill");
                var info = HarmonyLib.Harmony.GetPatchInfo(nativeTarget);
                // OR-accumulates over all prefixes, so one match anywhere in the list is enough.
                var ownsPatch = false;
                if (info != null)
                    foreach (var prefix in info.Prefixes)
                        ownsPatch |= prefix.owner == SdwSkillManagerOwner &&
                                     prefix.PatchMethod == targetPatch;
                if (!ownsPatch)
                    return;

                var skills = AccessTools.DeclaredField(patcher, "skills")?.GetValue(null) as
                             IDictionary ??
                         throw new MissingFieldException(
                             patcher.FullName,
                             "skills");
                var internalName = AccessTools.DeclaredField(
                                       patcher,
                                       "internalSkillName") ??
                                   throw new MissingFieldException(
                                       patcher.FullName,
                                       "internalSkillName");
                SdwNativeGetSkill = AccessTools.DeclaredMethod(
                                    typeof(Skills),
                                    "GetSkill",
                                    new[] { typeof(Skills.SkillType) }) ??
                                throw new MissingMethodException(
                                    typeof(Skills).FullName,
                                    "GetSkill");

                // Every entry must have a SkillType key and a value whose internal name is a
                // string. A single bad entry aborts the whole repair through the catch block.
                foreach (DictionaryEntry skill in skills)
                {
                    if (!(internalName.GetValue(skill.Value) is string name)
                        || !(skill.Key is Skills.SkillType skillType))
                        throw new InvalidOperationException(
                            "SDW has an unexpected skill definition.");
                    SdwCheatSkillNames.Add((name, skillType));
                }

                // The native method and the original prefix are recorded before Unpatch. The
                // removed flag is set only after Unpatch succeeds, so a restore re-adds the prefix
                // only once it is really gone.
                SdwNativeCheatRaiseSkill = nativeTarget;
                SdwLegacyRaiseSkillPrefix = targetPatch;
                SdwHarmony.Unpatch(nativeTarget, targetPatch);
                SdwLegacyRaiseSkillWasRemoved = true;
                SdwHarmony.Patch(nativeTarget, new HarmonyMethod(
                    typeof(ZendeTraPlugin),
                    nameof(SdwCheatRaiseSkillPrefix)));
                Log.LogInfo("SDW SkillManager: repaired the obsolete Character.Message call in the skill-raise command; normal skill progression is unchanged.");
            }
            catch (Exception ex)
            {
                RestoreSdwSkillCommand();
                Log.LogWarning(
                    "SDW skill-command compatibility could not initialize: " +
                    ex.Message);
            }
        }

        /// <summary>
        /// A Harmony prefix. Returning false skips the native skill raise and any later prefixes
        /// for a matched SDW skill; returning true leaves unmatched names to the game. ___m_player
        /// is the instance's private player field, injected by Harmony.
        /// </summary>
        private static bool SdwCheatRaiseSkillPrefix(
            Skills __instance,
            string name,
            float value,
            Player ___m_player)
        {
            foreach (var raisable in SdwCheatSkillNames)
            {
                // Names are compared case-insensitively with the current culture; the first match
                // wins.
                if (!string.Equals(raisable.Name, name,
                        StringComparison.CurrentCultureIgnoreCase))
                    continue;

                var skill = SdwNativeGetSkill.Invoke(
                                __instance,
                                new object[] { raisable.Type }) as Skills.Skill ??
                            throw new InvalidOperationException(
                                "Valheim did not return the requested SDW skill.");
                // The level is clamped to 0 through 100. For example, 95 plus 10 gives 100, and 3
                // minus 10 gives 0. The message shows the level truncated to an integer.
                skill.m_level = Mathf.Clamp(skill.m_level + value, 0f, 100f);
                ___m_player.Message(
                    MessageHud.MessageType.TopLeft,
                    SkillIncreased.Format(
                        "$skill_" + raisable.Type.ToString(),
                        ((int)skill.m_level).ToString(
                            CultureInfo.InvariantCulture)),
                    0,
                    skill.m_info.m_icon);
                Console.instance.Print("Skill " + raisable.Name + " = " +
                                       skill.m_level);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reinstalls the original prefix under its owner's Harmony id only when
        /// RepairSdwSkillCommand actually removed it. The finally block clears all recorded state
        /// either way, so a second call does nothing.
        /// </summary>
        private static void RestoreSdwSkillCommand()
        {
            try
            {
                if (SdwLegacyRaiseSkillWasRemoved &&
                    SdwLegacyRaiseSkillPrefix != null &&
                    SdwNativeCheatRaiseSkill != null)
                {
                    SdwHarmony?.Unpatch(
                        SdwNativeCheatRaiseSkill,
                        AccessTools.DeclaredMethod(
                            typeof(ZendeTraPlugin),
                            nameof(SdwCheatRaiseSkillPrefix)));
                    new Harmony(SdwSkillManagerOwner).Patch(
                        SdwNativeCheatRaiseSkill,
                        prefix: new HarmonyMethod(
                            SdwLegacyRaiseSkillPrefix));
                }
            }
            catch (Exception ex)
            {
                Log.LogWarning(
                    "Could not restore SDW's original skill-command patch: " +
                    ex.Message);
            }
            finally
            {
                SdwLegacyRaiseSkillPrefix = null;
                SdwNativeCheatRaiseSkill = null;
                SdwNativeGetSkill = null;
                SdwLegacyRaiseSkillWasRemoved = false;
                SdwCheatSkillNames.Clear();
            }
        }

        /// <summary>
        /// Stands in for the single field store in the stop-moving routine and takes the same stack
        /// arguments as that store: the attack, then the value. For a dual sword or dagger
        /// secondary attack that is not a running, jump or roll attack, it keeps the current
        /// rotation factor when AttackRotation is applied and rotation locking after the trigger is
        /// off. Every other case writes the native value.
        /// </summary>
        private static void SdwSetStopMovingRotation(Attack attack,
            float nativeValue)
        {
            if (TryGetSdwPair(attack, out var pair) &&
                (pair.Category == WeaponCategory.DualWieldSwords ||
                 pair.Category == WeaponCategory.DualWieldDaggers) &&
                !HasAttackFlag(attack, AttackRuntimeFlags.Running |
                                      AttackRuntimeFlags.Jump |
                                      AttackRuntimeFlags.Roll) &&
                DetermineAttackRole(pair.Owner, attack, attack.GetWeapon()) ==
                    AttackRole.Secondary)
            {
                // The category config is read inside the attack's weapon-profile scope, and the
                // using block disposes that scope before the write below.
                using (EnterWeaponProfileConfigScope(attack))
                {
                    if (IsFeatureApplied(pair.Category,
                            ModFeature.AttackRotation) &&
                        !GetConfig(pair.Category).GetLockRotationAfterAttackTrigger(
                            AttackRole.Secondary))
                    {
                        return;
                    }
                }
            }

            attack.m_speedFactorRotation = nativeValue;
        }

        /// <summary>
        /// Requires exactly one store to m_speedFactorRotation and rewrites it in place as a call
        /// to SdwSetStopMovingRotation. Because the instruction object is reused, any labels on it
        /// stay valid. With zero stores or more than one, the code is returned through
        /// SkipTranspiler with the explanatory message.
        /// </summary>
        private static IEnumerable<CodeInstruction> SdwStopMovingRotationTranspiler(
            IEnumerable<CodeInstruction> instructions)
        {
            var code = new List<CodeInstruction>(instructions);
            var rotation = AccessTools.DeclaredField(
                typeof(Attack),
                nameof(Attack.m_speedFactorRotation));
            var helper = AccessTools.DeclaredMethod(
                typeof(ZendeTraPlugin),
                nameof(SdwSetStopMovingRotation));
            var index = code.FindIndex(c => c.opcode == OpCodes.Stfld &&
                                            Equals(c.operand, rotation));
            if (index < 0 ||
                code.FindIndex(index + 1,
                               c => c.opcode == OpCodes.Stfld &&
                                    Equals(c.operand, rotation)) >= 0)
                return SkipTranspiler(code, "Dual wield: Humanoid.OnStopMoving no longer has exactly one rotation write; dual swords' and daggers' secondary attacks stop turning at Valheim's stop-moving event.");
            code[index].opcode = OpCodes.Call;
            code[index].operand = helper;
            return code;
        }

        private static bool IsSdwCategory(WeaponCategory category)
        {
            return IsSmoothbrainDualWieldCategory(category);
        }

        /// <summary>
        /// Only one-handed weapons count as pair items; items with the DualAxes or Knives animation
        /// states are excluded. A null item or missing shared data gives false.
        /// </summary>
        private static bool IsSdwPairItem(ItemDrop.ItemData item)
        {
            return item?.m_shared != null &&
                   item.m_shared.m_itemType ==
                       ItemDrop.ItemData.ItemType.OneHandedWeapon &&
                   item.m_shared.m_animationState !=
                       ItemDrop.ItemData.AnimationState.DualAxes &&
                   item.m_shared.m_animationState !=
                       ItemDrop.ItemData.AnimationState.Knives;
        }

        /// <summary>
        /// Maps the axe, sword, knife and club skills to their dual-wield categories; any other
        /// skill maps to Other. The result still goes through IsSdwCategory, so the mapping alone
        /// does not guarantee true.
        /// </summary>
        private static bool TryGetSdwCategory(
            Skills.SkillType skill,
            out WeaponCategory category)
        {
            switch (skill)
            {
                case Skills.SkillType.Axes:
                    category = WeaponCategory.DualWieldAxes;
                    break;
                case Skills.SkillType.Swords:
                    category = WeaponCategory.DualWieldSwords;
                    break;
                case Skills.SkillType.Knives:
                    category = WeaponCategory.DualWieldDaggers;
                    break;
                case Skills.SkillType.Clubs:
                    category = WeaponCategory.DualWieldClubs;
                    break;
                default:
                    category = WeaponCategory.Other;
                    break;
            }

            return IsSdwCategory(category);
        }

        /// <summary>
        /// Returns the cached pair while it is still equipped and removes a stale one. It then
        /// builds a new pair only from two distinct pair items that share a skill with a dual-wield
        /// category; for example, two Swords-skill one-handers give DualWieldSwords. Returns null
        /// when SDW is not ready or the player is null.
        /// </summary>
        private static SdwPair RefreshSdwPair(Player player)
        {
            if (!SdwReady || player == null)
            {
                return null;
            }

            if (SdwPairs.TryGetValue(player, out var current))
            {
                if (current.IsEquipped)
                {
                    return current;
                }

                RemoveSdwPair(player, current);
            }

            var left = HumanoidLeftItemRef(player);
            var right = HumanoidRightItemRef(player);
            if (left?.m_shared == null || right?.m_shared == null ||
                ReferenceEquals(left, right) ||
                !IsSdwPairItem(left) || !IsSdwPairItem(right) ||
                left.m_shared.m_skillType != right.m_shared.m_skillType ||
                !TryGetSdwCategory(right.m_shared.m_skillType, out var category))
            {
                return null;
            }

            var pair = new SdwPair(player, left, right, category);
            SdwPairs.Add(player, pair);
            // Any earlier mapping of either item is removed before the Add calls, so each item
            // points to exactly one pair: the new one.
            SdwEquippedItems.Remove(left);
            SdwEquippedItems.Remove(right);
            SdwEquippedItems.Add(left, pair);
            SdwEquippedItems.Add(right, pair);
            return pair;
        }

        /// <summary>
        /// Does nothing when the player has no recorded pair.
        /// </summary>
        private static void RemoveSdwPair(Player player)
        {
            if (SdwPairs.TryGetValue(player, out var pair))
            {
                RemoveSdwPair(player, pair);
            }
        }
    }
}
