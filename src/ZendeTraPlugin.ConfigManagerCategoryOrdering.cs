/*
 * Decides how this plugin's config entries are refreshed at runtime and how they are laid out and
 * ordered in BepInEx Configuration Manager. ComputeRuntimeRefreshFlags maps an entry to the
 * runtime systems that must refresh when it changes, and GetRuntimeRefreshFlags prefers a cached
 * policy over recomputing. ResolveConfigLayout places each setting and records the lowest rank
 * seen per category in ConfigManagerCategoryRanks. PatchConfigurationManagerCategoryOrdering finds
 * Configuration Manager through reflection and hooks its settings-list builder. The postfix then
 * reorders this mod's categories by those stored ranks, so layouts must be resolved before the
 * list is built or categories fall back to their original order.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections;
using System.Linq;
using System.Collections.Generic;
using System.Reflection;


namespace ZendeTra
{
    public sealed partial class ZendeTraPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Checks run in order and the first match wins, so an entry listed in an early None block
        /// never reaches the section rules below. Only a key containing "MovementModifier" adds
        /// Player through usesStaminaPolicy; for example, a key "ArmorMovementModifier" in section
        /// "Enemies" yields Character | Player.
        /// </summary>
        private static RuntimeRefreshFlags ComputeRuntimeRefreshFlags(ConfigEntryBase entry)
        {
            // These entries need no refresh flags here, whatever section they are in.
            if (entry == null ||
                IsConfigViewEntry(entry) ||
                entry == SyncConfig ||
                entry == BeAVanillaViking ||
                entry == DisableJumpBlockRoll ||
                entry == BlockEmoteCanceling ||
                entry == OneActionAtATime ||
                entry == AttackCancelsRollRecovery ||
                RollActionRowIdentity.ContainsKey(entry) ||
                RollPermissionEntries.Contains(entry) ||
                entry == CloseRangeHitRay ||
                entry == CrossbowContinueReloadWhileRolling ||
                entry == DundrContinueReloadWhileRolling ||
                entry == BowContinueChargingWhileRolling ||
                entry == JumpInvincibilityFrames ||
                entry == JumpInvincibilitySeconds ||
                entry == PrimaryAttackBufferSeconds ||
                entry == SecondaryAttackBufferSeconds ||
                entry == DodgeBufferSeconds ||
                entry == JumpBufferSeconds ||
                entry == ItemUseBufferSeconds ||
                entry == FreezeBuffersDuringActions ||
                entry == FreezeAttackBuffersDuringRolls ||
                entry == JumpInvincibilityStaminaCost ||
                entry == ProjectileLandingAlertModeConfig ||
                entry == StraightProjectileAlertRadiusMeters ||
                entry == ExplosiveProjectileAlertRadiusMeters ||
                entry == LungesStopAtTargets ||
                entry == NoReimmobilizeWhileImmobilized ||
                IsStatusMeterGlobalEntry(entry) ||
                IsPvpParryStaggerPermission(entry) ||
                IsBlockStaminaCostEntry(entry) ||
                entry == DundrPvpStaggerDurationSeconds ||
                entry == KeepFacingWhenStaggeredByFlank ||
                entry == FlankDoesNotTriggerOnStaggeredInPvp ||
                IsEquipmentActionSetting(entry) ||
                entry == GlobalPvpCounterDamageMultiplier)
            {
                return RuntimeRefreshFlags.None;
            }

            // Lock-on, hold lock-on, crosshair and controller sections are matched by section name
            // alone, not by entry. Section is dereferenced without a null check here, unlike the
            // null-coalesced copy taken further down.
            if (entry.Definition.Section.Equals(LockOnSection, StringComparison.OrdinalIgnoreCase) ||
                entry.Definition.Section.Equals(HoldLockOnSection, StringComparison.OrdinalIgnoreCase) ||
                entry.Definition.Section.Equals(CrosshairSection, StringComparison.OrdinalIgnoreCase) ||
                entry.Definition.Section.Equals(ControllerSection, StringComparison.OrdinalIgnoreCase))
            {
                return RuntimeRefreshFlags.None;
            }

            if (IsSwingStaminaConfigEntry(entry) ||
                entry == UseGcoAlternateStaminaCalculation ||
                IsBaseAttackStaminaCostEntry(entry) ||
                IsBaseStaminaRateEntry(entry) ||
                entry == MagicStaminaRateMultiplier)
            {
                return RuntimeRefreshFlags.None;
            }

            // The two out-of-combat stamina toggles depend on whether creatures are alerted, so
            // they refresh only that state.
            if (entry == NoRunStaminaConsumptionOutOfCombat || entry == NoJumpStaminaConsumptionOutOfCombat)
            {
                return RuntimeRefreshFlags.AlertedCreatures;
            }

            // Weapon feature switches touch attacks, blocking, staffs and player state together.
            if (IsWeaponFeatureControl(entry))
            {
                return RuntimeRefreshFlags.Attack | RuntimeRefreshFlags.Blocking |
                    RuntimeRefreshFlags.Staff | RuntimeRefreshFlags.Player;
            }

            // The master switch and scoped vanilla-reset keys are matched by key name rather than
            // by entry identity.
            if (entry == Enabled ||
                IsScopedVanillaResetKey(entry.Definition.Key))
            {
                return RuntimeRefreshFlags.None;
            }

            if (entry == ConfigVersion || entry == SetToGoosRuleset || entry == SetToVanillaRuleset || entry == BroadcastConfigChanges)
            {
                return RuntimeRefreshFlags.None;
            }

            // Null section or key becomes empty, so the string tests below never throw and simply
            // fail to match.
            string section = entry.Definition.Section ?? string.Empty;
            string key = entry.Definition.Key ?? string.Empty;
            // Effect sections return before the MovementModifier rule, so even a MovementModifier
            // key in an "X - Effects" section gets None.
            if (section.EndsWith(" - Effects", StringComparison.OrdinalIgnoreCase) ||
                section.Equals("Sledge - Alt Moveset Effects", StringComparison.OrdinalIgnoreCase))
            {
                return RuntimeRefreshFlags.None;
            }

            // Player when the key contains "MovementModifier" (case-insensitive), otherwise None.
            // It is OR-ed into most of the results below.
            RuntimeRefreshFlags usesStaminaPolicy = key.IndexOf("MovementModifier", StringComparison.OrdinalIgnoreCase) >= 0
                ? RuntimeRefreshFlags.Player
                : RuntimeRefreshFlags.None;
            if (section.Equals("UI and Icons", StringComparison.OrdinalIgnoreCase))
            {
                return usesStaminaPolicy;
            }

            if (section.Equals("Debug", StringComparison.OrdinalIgnoreCase) ||
                section.Equals("General", StringComparison.OrdinalIgnoreCase) ||
                section.Equals("YAML Configs", StringComparison.OrdinalIgnoreCase))
            {
                return RuntimeRefreshFlags.None | usesStaminaPolicy;
            }

            // Inside the misc section, FallenWarriorsFollowPvpRules refreshes combat and character
            // state, and DisableWeaponParticles refreshes equipment visuals. Any other misc entry
            // gets only the MovementModifier flag.
            if (section.Equals(MiscSection, StringComparison.OrdinalIgnoreCase))
            {
                if (entry == FallenWarriorsFollowPvpRules)
                {
                    return RuntimeRefreshFlags.Attack | RuntimeRefreshFlags.Blocking |
                        RuntimeRefreshFlags.Staff | RuntimeRefreshFlags.Character;
                }

                return entry == DisableWeaponParticles
                    ? RuntimeRefreshFlags.EquipmentVisual | usesStaminaPolicy
                    : usesStaminaPolicy;
            }

            if (section.Equals(DualWieldSection, StringComparison.OrdinalIgnoreCase))
            {
                return RuntimeRefreshFlags.Attack | RuntimeRefreshFlags.Blocking | RuntimeRefreshFlags.Player;
            }

            // Size is checked by entry before the section tests, so it gets Character | Player
            // whatever section it is in.
            if (entry == PlayerSizeMultiplier)
            {
                return RuntimeRefreshFlags.Character | RuntimeRefreshFlags.Player | usesStaminaPolicy;
            }

            if (IsFormerPlayerGlobalEntry(entry) ||
                section.Equals(StatsResourcesSection, StringComparison.OrdinalIgnoreCase) ||
                section.Equals("Resources", StringComparison.OrdinalIgnoreCase))
            {
                return RuntimeRefreshFlags.Player | usesStaminaPolicy;
            }

            if (section.Equals("Player", StringComparison.OrdinalIgnoreCase))
            {
                return entry == PlayerSizeMultiplier
                    ? RuntimeRefreshFlags.Character | RuntimeRefreshFlags.Player | usesStaminaPolicy
                    : RuntimeRefreshFlags.Player | usesStaminaPolicy;
            }

            // In "Enemies", every entry refreshes characters except the enemy projectile speed
            // multiplier, which gets only the MovementModifier flag.
            if (section.Equals("Enemies", StringComparison.OrdinalIgnoreCase))
            {
                return entry == EnemyProjectileSpeedMultiplier
                    ? usesStaminaPolicy
                    : RuntimeRefreshFlags.Character | usesStaminaPolicy;
            }

            if (section.Equals("Armor", StringComparison.OrdinalIgnoreCase) ||
                section.EndsWith(" - Equipment Movement", StringComparison.OrdinalIgnoreCase))
            {
                return RuntimeRefreshFlags.Player | usesStaminaPolicy;
            }

            // Any "Magic - ..." section refreshes attack, blocking and staff state. "Shields -
            // ..." sections and "Blocking and Parry" refresh attack and blocking.
            if (section.StartsWith("Magic - ", StringComparison.OrdinalIgnoreCase))
            {
                return RuntimeRefreshFlags.Attack | RuntimeRefreshFlags.Blocking |
                    RuntimeRefreshFlags.Staff | usesStaminaPolicy;
            }

            if (section.Equals("Blocking and Parry", StringComparison.OrdinalIgnoreCase) ||
                section.StartsWith("Shields - ", StringComparison.OrdinalIgnoreCase))
            {
                return RuntimeRefreshFlags.Attack | RuntimeRefreshFlags.Blocking | usesStaminaPolicy;
            }

            // Every section not matched above is treated as attack-related.
            return RuntimeRefreshFlags.Attack | usesStaminaPolicy;
        }

        /// <summary>
        /// Uses the precomputed flags from ConfigEntryPolicies once that entry's policy is marked
        /// RuntimePolicyReady. Until then, or with no policy, it computes the flags fresh each
        /// call.
        /// </summary>
        private static RuntimeRefreshFlags GetRuntimeRefreshFlags(ConfigEntryBase entry)
        {
            if (entry == null)
            {
                return RuntimeRefreshFlags.None;
            }

            ConfigEntryPolicy policy;
            return ConfigEntryPolicies.TryGetValue(entry, out policy) && policy.RuntimePolicyReady
                ? policy.RefreshFlags
                : ComputeRuntimeRefreshFlags(entry);
        }

        /// <summary>
        /// Exact, case-insensitive match against a fixed set of global sections; a section such as
        /// "Magic - Staff" does not match. The section must be non-null, since Equals is called on
        /// it.
        /// </summary>
        private static bool IsWeaponProfileGlobalSection(string section)
        {
            return section.Equals(ConfigViewSection, StringComparison.OrdinalIgnoreCase) ||
                section.Equals(HoldLockOnSection, StringComparison.OrdinalIgnoreCase) ||
                section.Equals(CrosshairSection, StringComparison.OrdinalIgnoreCase) ||
                section.Equals(ControllerSection, StringComparison.OrdinalIgnoreCase) ||
                section.Equals(LockOnSection, StringComparison.OrdinalIgnoreCase) ||
                section.Equals("General", StringComparison.OrdinalIgnoreCase) ||
                section.Equals("UI and Icons", StringComparison.OrdinalIgnoreCase) ||
                section.Equals("Debug", StringComparison.OrdinalIgnoreCase) ||
                section.Equals("Player", StringComparison.OrdinalIgnoreCase) ||
                section.Equals("Enemies", StringComparison.OrdinalIgnoreCase) ||
                section.Equals("Resources", StringComparison.OrdinalIgnoreCase) ||
                section.Equals(StatsResourcesSection, StringComparison.OrdinalIgnoreCase) ||
                section.Equals("Armor", StringComparison.OrdinalIgnoreCase) ||
                section.Equals(DualWieldSection, StringComparison.OrdinalIgnoreCase) ||
                section.Equals("YAML Configs", StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Debug rows may get their category from TryGetDebugLogPresentation, keyed by the
        /// normalized pretty key; debugOrder is not used here. Each call keeps the smallest rank
        /// per category, so a category takes the rank of its best-placed row. For example, rows
        /// ranked 7 and then 3 leave the category at 3.
        /// </summary>
        private static GcoLayoutPlacement ResolveConfigLayout(string section, string prettyKey)
        {
            string explicitCategory = null;
            string debugCategory;
            int debugOrder;
            if (section.Equals("Debug", StringComparison.OrdinalIgnoreCase) && TryGetDebugLogPresentation(NormalizeCommandKey(prettyKey), out debugCategory, out debugOrder))
            {
                explicitCategory = debugCategory;
            }

            GcoLayoutPlacement layout = GcoConfigLayout.Resolve(section, prettyKey, explicitCategory);
            // The misc-tab "F1 View Filters" group is forced to -1, which places its category
            // ahead of any category ranked 0 or above.
            int effectiveRank = layout.Tab == GcoLayoutTab.Misc && layout.Group == "F1 View Filters" ? -1 : layout.CategoryRank;
            int existingRank;
            if (!ConfigManagerCategoryRanks.TryGetValue(layout.Category, out existingRank) || effectiveRank < existingRank)
            {
                ConfigManagerCategoryRanks[layout.Category] = effectiveRank;
            }

            return layout;
        }

        /// <summary>
        /// Subtracts the row rank from a large constant so that a smaller RowRank gives a larger
        /// Order value. For example, RowRank 3 gives 9999997 and RowRank 10 gives 9999990.
        /// Configuration Manager lists higher Order values first.
        /// </summary>
        private static int GetConfigManagerOrder(GcoLayoutPlacement layout)
        {
            return 10000000 - layout.RowRank;
        }

        /// <summary>
        /// Scans every loaded assembly whose name contains "ConfigurationManager" for parameterless
        /// instance methods to hook. Static methods are requested by the binding flags but dropped
        /// by the filter below.
        /// </summary>
        private void PatchConfigurationManagerCategoryOrdering()
        {
            int patched = 0;
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                string assemblyName = assembly.GetName().Name ?? string.Empty;
                if (assemblyName.IndexOf("ConfigurationManager", StringComparison.OrdinalIgnoreCase) < 0) continue;

                Type[] types;
                try { types = assembly.GetTypes(); }
                catch (ReflectionTypeLoadException exception) { types = exception.Types.Where(type => type != null).Cast<Type>().ToArray(); }
                catch { continue; }

                foreach (Type type in types)
                {
                    foreach (MethodInfo method in type.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly))
                    {
                        if (method.IsAbstract || method.IsStatic || method.GetParameters().Length != 0)
                        {
                            continue;
                        }

                        // ConfigSettingEntry.Get gets a prefix and a finalizer that bracket the
                        // call with the overlay-suppression flag. This patch is not counted in
                        // patched.
                        if (type.Name == "ConfigSettingEntry" && method.Name == "Get")
                        {
                            ApplyHarmonyPatch(method, new HarmonyMethod(typeof(ZendeTraPlugin), "ConfigurationManagerSavedValuePrefix"), null, null, new HarmonyMethod(typeof(ZendeTraPlugin), "ConfigurationManagerSavedValueFinalizer"));
                        }
                        else if (string.Equals(method.Name, "BuildFilteredSettingList", StringComparison.Ordinal) ||
                            string.Equals(method.Name, "RebuildFilteredSettingList", StringComparison.Ordinal))
                        {
                            // On a type that has both builders, only RebuildFilteredSettingList is
                            // hooked, so the ordering hooks are installed once per type rather
                            // than on both methods.
                            if (method.Name == "BuildFilteredSettingList" && type.GetMethod("RebuildFilteredSettingList", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, Type.EmptyTypes, null) != null)
                            {
                                continue;
                            }

                            try
                            {
                                ApplyHarmonyPatch(
                                    method,
                                    new HarmonyMethod(typeof(ZendeTraPlugin), "ConfigurationManagerViewPrefix"),
                                    new HarmonyMethod(typeof(ZendeTraPlugin), "ConfigurationManagerCategoryOrderPostfix"),
                                    null,
                                    new HarmonyMethod(typeof(ZendeTraPlugin), "ConfigurationManagerViewFinalizer"));
                                // Only successful list-builder patches are counted; a failed patch
                                // is swallowed and the scan goes on.
                                patched++;
                            }
                            catch { }
                        }
                    }
                }
            }

            if (patched == 0)
            {
                Logger.LogDebug("Configuration Manager category-list builder was not found. This is harmless when Configuration Manager is not installed; otherwise GCO categories use the manager's native enumeration order.");
            }
        }

        /// <summary>
        /// Harmony hands the out __state from this prefix to the finalizer. The previous flag value
        /// is saved, and the flag is set for the duration of Get. Saving rather than assuming false
        /// keeps nested calls correct.
        /// </summary>
        public static void ConfigurationManagerSavedValuePrefix(out bool __state)
        {
            __state = ConfigValueGetterOverlaySuppressed;
            ConfigValueGetterOverlaySuppressed = true;
        }

        /// <summary>
        /// Runs even when Get throws, so the suppression flag is always put back to what it was
        /// before the call.
        /// </summary>
        public static void ConfigurationManagerSavedValueFinalizer(bool __state)
        {
            ConfigValueGetterOverlaySuppressed = __state;
        }

        /// <summary>
        /// Works on the manager's filtered plugin list, trying both member spellings in turn.
        /// Categories are reordered in place only for this mod's plugin.
        /// </summary>
        public static void ConfigurationManagerCategoryOrderPostfix(object __instance)
        {
            if (__instance == null) return;
            try
            {
                var filteredSettings = GetConfigurationManagerMemberValue(__instance, "_filteredSetings") ?? GetConfigurationManagerMemberValue(__instance, "_filteredSettings");
                var plugins = filteredSettings as IList;
                if (plugins == null) return;

                bool changed = false;
                foreach (var plugin in plugins)
                {
                    if (plugin == null || !IsGcoConfigurationManagerPlugin(plugin)) continue;

                    var categories = GetConfigurationManagerMemberValue(plugin, "Categories") as IList;
                    // With fewer than two categories there is nothing to reorder.
                    if (categories == null || categories.Count < 2) continue;

                    var orderedCategories = new List<Tuple<object, int, int, string>>(categories.Count);
                    for (int index = 0; index < categories.Count; index++)
                    {
                        object category = categories[index];
                        if (category == null) continue;
                        string name = Convert.ToString(GetConfigurationManagerMemberValue(category, "Name"), System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;
                        // Each tuple holds the category, its original index, its stored rank
                        // (int.MaxValue if unknown) and its name.
                        orderedCategories.Add(new Tuple<object, int, int, string>(category, index, GetConfigurationManagerCategoryRank(name), name));
                    }

                    // Sorts by rank, with the original index breaking ties. List.Sort is not
                    // stable, so the tie-break keeps equal or unknown ranks in their original
                    // relative order. For example, B(5), A(2), C(unknown) becomes A, B, C.
                    orderedCategories.Sort((left, right) =>
                    {
                        int rank = left.Item3.CompareTo(right.Item3);
                        return rank != 0 ? rank : left.Item2.CompareTo(right.Item2);
                    });
                    // A list containing null categories yields fewer tuples and is left untouched.
                    // Otherwise needsReorder is cleared only when every position already holds the
                    // sorted category, so an unchanged list is not rewritten.
                    bool needsReorder = orderedCategories.Count == categories.Count;
                    if (needsReorder)
                    {
                        for (int index = 0; index < orderedCategories.Count; index++)
                        {
                            if (categories[index] != orderedCategories[index].Item1) { break; }
                            if (index == orderedCategories.Count - 1) { needsReorder = false; }
                        }
                    }
                    if (!needsReorder) continue;

                    categories.Clear();
                    foreach (var orderedCategory in orderedCategories)
                    {
                        object category = orderedCategory.Item1;
                        categories.Add(category);
                    }

                    // After a reorder, the plugin's Height member is reset to 0 through
                    // reflection, if it is writable.
                    SetConfigurationManagerMemberValue(plugin, "Height", 0);
                    changed = true;
                }

                // The info message is logged at most once per process, tracked by the static flag.
                if (changed && !_configurationManagerCategoryOrderLogged)
                {
                    _configurationManagerCategoryOrderLogged = true;
                    try { Log.LogInfo("Configuration Manager: applied deterministic GCO category ordering."); }
                    catch { }
                }
            }
            catch (Exception exception)
            {
                try { Log.LogDebug("Configuration Manager category ordering compatibility patch skipped: " + exception.Message); }
                catch { }
            }
        }

        /// <summary>
        /// Matches by GUID, or by display name with every leading '!' stripped, so "!!Name" matches
        /// ModName. A missing Info object means no match.
        /// </summary>
        private static bool IsGcoConfigurationManagerPlugin(object plugin)
        {
            object info = GetConfigurationManagerMemberValue(plugin, "Info");
            if (info == null) return false;
            string guid = Convert.ToString(GetConfigurationManagerMemberValue(info, "GUID"), System.Globalization.CultureInfo.InvariantCulture);
            if (guid == null) guid = string.Empty;
            string name = Convert.ToString(GetConfigurationManagerMemberValue(info, "Name"), System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;
            return guid.Equals(ModGuid, StringComparison.OrdinalIgnoreCase) ||
                name.TrimStart('!').Equals(ModName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Walks the type and its base types, trying a declared field before a declared property at
        /// each level. The result is cached per (type, name), including null when nothing is found,
        /// so a missing member is looked up only once.
        /// </summary>
        private static MemberInfo FindConfigurationManagerMember(Type type, string name)
        {
            ValueTuple<Type, string> key = new ValueTuple<Type, string>(type, name);
            MemberInfo cached;
            if (ConfigurationManagerMembers.TryGetValue(key, out cached))
            {
                return cached;
            }

            for (Type current = type; current != null; current = current.BaseType)
            {
                MemberInfo member = current.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly) as MemberInfo ??
                    current.GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly) as MemberInfo;
                if (member != null)
                {
                    cached = member;
                    break;
                }
            }

            ConfigurationManagerMembers.Add(key, cached);
            return cached;
        }

        /// <summary>
        /// Returns null when the member is missing or is a write-only property. Instance must be
        /// non-null, since its runtime type is read first.
        /// </summary>
        private static object GetConfigurationManagerMemberValue(object instance, string memberName)
        {
            MemberInfo member = FindConfigurationManagerMember(instance.GetType(), memberName);
            FieldInfo field = member as FieldInfo;
            if (field != null) return field.GetValue(instance);

            PropertyInfo property = member as PropertyInfo;
            if (property == null || !property.CanRead) return null;
            return property.GetValue(instance, null);
        }

        /// <summary>
        /// Writes only to a non-readonly field or a writable property; otherwise the call does
        /// nothing.
        /// </summary>
        private static void SetConfigurationManagerMemberValue(object instance, string memberName, object value)
        {
            MemberInfo member = FindConfigurationManagerMember(instance.GetType(), memberName);
            FieldInfo field = member as FieldInfo;
            if (field != null && !field.IsInitOnly)
            {
                field.SetValue(instance, value);
                return;
            }

            PropertyInfo property = member as PropertyInfo;
            if (property != null && property.CanWrite)
            {
                property.SetValue(instance, value, null);
            }
        }

        /// <summary>
        /// Categories with no recorded rank, including a null name, get int.MaxValue and sort after
        /// all ranked ones.
        /// </summary>
        private static int GetConfigurationManagerCategoryRank(string displayedCategory)
        {
            int rank;
            return ConfigManagerCategoryRanks.TryGetValue(displayedCategory ?? string.Empty, out rank) ? rank : int.MaxValue;
        }

        /// <summary>
        /// Exact type match only, so enums, nullable numbers and other types report false.
        /// </summary>
        private static bool IsNumericConfigType(Type type)
        {
            return type == typeof(float) ||
                type == typeof(double) ||
                type == typeof(decimal) ||
                type == typeof(int) ||
                type == typeof(uint) ||
                type == typeof(long) ||
                type == typeof(ulong) ||
                type == typeof(short) ||
                type == typeof(ushort) ||
                type == typeof(byte) ||
                type == typeof(sbyte);
        }

        /// <summary>
        /// Strips one "Advanced - " prefix and one " [Beta]" suffix, then returns the index of the
        /// first ConfigBottomSectionOrder entry that equals the rest or prefixes it followed by " -
        /// ". For example, "Advanced - Bows - Draw [Beta]" becomes "Bows - Draw", which matches an
        /// entry "Bows". The array order decides ties, and -1 means no match.
        /// </summary>
        private static int GetConfigBottomSectionRank(string section)
        {
            if (section.StartsWith("Advanced - ", StringComparison.OrdinalIgnoreCase))
            {
                section = section.Substring("Advanced - ".Length);
            }

            if (section.EndsWith(" [Beta]", StringComparison.OrdinalIgnoreCase))
            {
                section = section.Substring(0, section.Length - " [Beta]".Length);
            }

            for (int index = 0; index < ConfigBottomSectionOrder.Length; index++)
            {
                string prefix = ConfigBottomSectionOrder[index];
                if (section.Equals(prefix, StringComparison.OrdinalIgnoreCase) ||
                    section.StartsWith(prefix + " - ", StringComparison.OrdinalIgnoreCase))
                {
                    return index;
                }
            }
            return -1;
        }

        /// <summary>
        /// True for Debug, for any "X - Effects" section, and for a section that exactly matches a
        /// weapon feature definition's section, compared case-insensitively.
        /// </summary>
        private static bool IsOrderedConfigRowSection(string section)
        {
            return section.Equals("Debug", StringComparison.OrdinalIgnoreCase) ||
                section.EndsWith(" - Effects", StringComparison.OrdinalIgnoreCase) ||
                WeaponFeatureDefinitions.Any(feature => feature.Section.Equals(section, StringComparison.OrdinalIgnoreCase));
        }
    }
}
