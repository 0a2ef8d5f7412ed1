/*
 * Reads the plugin's existing config file once into a flat map keyed by section and key, then lets
 * each newly bound entry inherit its old value by trying several candidate key spellings and
 * converting the text with BepInEx's TOML converter. Successes and failures are recorded, and a
 * later pass moves only the non-inherited entries to migration defaults. Binding also wraps
 * Config.Bind with default overrides, layout data and a per-entry ConfigEntryPolicy object. Policy
 * queries read cached flags from that object when they exist and compute them otherwise. The
 * snapshot must be loaded before binding, because inheritance does nothing until it is.
 */
#pragma warning disable IDE0051, IDE0060, IDE0053, IDE0007, IDE0019, IDE0028, IDE0049, IDE1006
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Bootstrap;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection.Emit;
using UnityEngine;
using UnityEngine.UI;

namespace ZendeTra;

public sealed partial class ZendeTraPlugin : BaseUnityPlugin
{
    #region Config values
    /// <summary>
    /// Uses Harmony's __instance/__result convention to rewrite the float getter's return value in
    /// place. The YAML postfix runs first, so the finiteness check sees its result.
    /// </summary>
    public static void ConfigEntryFloatValueGetterPostfix(ConfigEntry<float> __instance, ref float __result)
    {
        ConfigEntryYamlValueGetterPostfix(__instance, ref __result);
        // Only entries in GcoOwnedConfigEntries are guarded. For one of those, a NaN or infinite
        // result (for example from a value of "Infinity") is replaced by the entry's own default,
        // so callers never receive a non-finite number.
        if ((float.IsNaN(__result) || float.IsInfinity(__result))
            && __instance != null && GcoOwnedConfigEntries.Contains(__instance)
            && __instance.DefaultValue is float fallback)
        {
            __result = fallback;
        }
    }

    /// <summary>
    /// Builds the lookup key for the raw snapshot as trimmed section, a newline, then trimmed key,
    /// with null treated as empty. For example, (" Lock On ", "Range ") becomes "Lock On\nRange".
    /// The newline cannot occur inside a parsed key, because the parser reads the file line by
    /// line.
    /// </summary>
    private static string StartupConfigKey(string section, string key)
    {
        return (section ?? string.Empty).Trim() + "\n" + (key ?? string.Empty).Trim();
    }

    private void LoadStartupRawConfigSnapshot()
    {
        // The flag is set before any reading, so a missing file or a read error still counts as
        // loaded. CaptureStartupInheritedConfigValue only needs the flag, so it will then simply
        // find no values.
        if (_startupRawConfigSnapshotLoaded) return;
        _startupRawConfigSnapshotLoaded = true;

        string path = Config.ConfigFilePath;
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return;

        try
        {
            string section = string.Empty;
            foreach (string rawLine in File.ReadLines(path))
            {
                string line = rawLine.Trim();
                // Blank lines and lines starting with '#' or ';' are treated as comments and
                // skipped.
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal) || line.StartsWith(";", StringComparison.Ordinal)) continue;

                // A "[Name]" line switches the current section. Lines before the first header have
                // an empty section and are dropped by the check below.
                if (line.Length >= 2 && line[0] == '[' && line[line.Length - 1] == ']')
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }

                int equals = line.IndexOf('=');
                // An index of 0 means the line starts with '=', which has no key, and -1 means
                // there is no '=' at all, so both are ignored.
                if (equals <= 0 || string.IsNullOrWhiteSpace(section)) continue;

                string key = line.Substring(0, equals).Trim();
                // Only the first '=' splits the line, so "a = b = c" stores "b = c" as the value.
                string value = line.Substring(equals + 1).Trim();
                // A key repeated within one section overwrites the earlier value, so the last
                // occurrence in the file wins.
                if (key.Length > 0) _startupRawConfigValues[StartupConfigKey(section, key)] = value;
            }
            // An existing but empty or comment-only file counts as no prior config.
            _startupHadExistingConfigFile = _startupRawConfigValues.Count > 0;
        }
        catch (Exception exception)
        {
            // On a read failure the file is still treated as existing. Any pairs parsed before the
            // failure stay in the map.
            _startupHadExistingConfigFile = true;
            Logger.LogWarning("Could not read the existing config for inheritance-safe migration: " + exception.Message);
        }
    }

    /// <summary>
    /// Returns the first candidate key, in the order given, that has a snapshot value in the
    /// section. On a miss both out values are empty strings.
    /// </summary>
    private bool TryGetStartupRawConfigValue(string section, IEnumerable<string> candidateKeys, out string rawValue, out string matchedKey)
    {
        rawValue = string.Empty;
        matchedKey = string.Empty;
        // Blank candidates are skipped, and case-insensitive duplicates collapse to their first
        // spelling. Passing (pretty, raw, legacy) where two differ only in case therefore looks
        // each one up once.
        foreach (string key in candidateKeys.Where(key => !string.IsNullOrWhiteSpace(key)).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (_startupRawConfigValues.TryGetValue(StartupConfigKey(section, key), out string found))
            {
                rawValue = found;
                matchedKey = key;
                return true;
            }
        }
        return false;
    }

    private static bool IsLegacyBalancedHyperArmorText(string raw)
    {
        return string.Equals(raw?.Trim(), LegacyBalancedHyperArmorName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Maps the legacy hyper-armor name to BeforeHitRayEnd, only when the target type is
    /// HyperArmorMode. Every other type gets its raw text back unchanged, so converting an old file
    /// yields a current enum member.
    /// </summary>
    private static string CanonicalConfigValueText(Type settingType, string raw)
    {
        return settingType == typeof(HyperArmorMode) && IsLegacyBalancedHyperArmorText(raw)
            ? HyperArmorMode.BeforeHitRayEnd.ToString()
            : raw;
    }

    /// <summary>
    /// Copies one old file value into a freshly bound entry. It returns silently when the entry is
    /// null, the snapshot was never loaded, or none of the candidate keys exists.
    /// </summary>
    private void CaptureStartupInheritedConfigValue<T>(ConfigEntry<T> entry, string section, params string[] candidateKeys)
    {
        if (entry == null || !_startupRawConfigSnapshotLoaded) return;
        if (!TryGetStartupRawConfigValue(section, candidateKeys, out string rawValue, out string matchedKey)) return;
        try
        {
            // Conversion and the finiteness check both throw on bad text. For example, "abc" for a
            // float, or "NaN", which converts but is rejected, ends in the catch block rather than
            // being assigned.
            object converted = TomlTypeConverter.ConvertToValue(CanonicalConfigValueText(entry.SettingType, rawValue), entry.SettingType);
            if (converted is float number && (float.IsNaN(number) || float.IsInfinity(number)))
            {
                throw new FormatException("'" + rawValue + "' is not a finite number");
            }
            entry.BoxedValue = converted;
            // Records the text the entry serializes after assignment rather than the raw file
            // text. Later steps can then tell inherited entries apart from the rest.
            _startupInheritedConfigValues[entry] = entry.GetSerializedValue();
        }
        catch (Exception exception)
        {
            // A failed conversion removes any earlier inherited record for the entry. The entry is
            // then treated as not inherited and receives the migration default in
            // ApplyVanillaFallbackThenRestoreInheritedValues.
            _startupInheritedConfigValues.Remove(entry);
            _startupConfigInheritanceFailures.Add("[" + section + "] " + matchedKey + ": " + exception.Message);
        }
    }

    /// <summary>
    /// Runs after binding. Every preset target is applied except to the version entry, entries that
    /// inherited a value, and weapon feature controls, so inherited values are left as read from
    /// the old file.
    /// </summary>
    private void ApplyVanillaFallbackThenRestoreInheritedValues()
    {
        // Works on a copy of the inherited map, so the counts and filters below use one fixed set.
        var inherited = new Dictionary<ConfigEntryBase, string>(_startupInheritedConfigValues);
        Dictionary<ConfigEntryBase, object> presetTargets = CapturePresetTargetValues(ApplyVanillaPresetValues);
        // Lock-on entries that are not inherited receive the recommended lock-on defaults.
        foreach (ConfigEntryBase entry in presetTargets.Keys.ToArray())
        {
            // The section match here is ordinal and case-sensitive. Lock-on entries get their
            // declared defaults as targets in place of the vanilla preset value.
            if (entry.Definition.Section.Equals(LockOnSection, StringComparison.Ordinal))
            {
                presetTargets[entry] = entry.DefaultValue;
            }
        }
        // The version entry is excluded from the inherited count, so a file holding only the
        // version reports 0 inherited entries.
        int inheritedCount = inherited.Keys.Count(entry => !ReferenceEquals(entry, ConfigVersion));
        // The returned list holds only entries whose value actually had to change. Its count is
        // therefore at most the newlyDefaulted figure computed below.
        List<ConfigEntryBase> changed = ApplyPresetTargetValues(
            presetTargets,
            entry => !ReferenceEquals(entry, ConfigVersion)
                     && !inherited.ContainsKey(entry)
                     && !IsWeaponFeatureControl(entry));
        // Counts the entries eligible for a default, whether or not their value changed. With 10
        // eligible entries and 3 already at target, the log reads "Set 10 ... (3 required a value
        // change)".
        int newlyDefaulted = presetTargets.Keys.Count(entry => !ReferenceEquals(entry, ConfigVersion) && !inherited.ContainsKey(entry) && !IsWeaponFeatureControl(entry));
        int newlyDefaultedLockOn = presetTargets.Keys.Count(entry =>
            entry.Definition.Section == LockOnSection && !inherited.ContainsKey(entry));
        Logger.LogInfo("Inherited " + inheritedCount + " compatible config entries. Set " + newlyDefaulted + " newly added or non-inherited entries to migration defaults: " + newlyDefaultedLockOn + " lock-on entries use recommended defaults; all others use the vanilla settings (" + changed.Count + " required a value change).");
        if (_startupConfigInheritanceFailures.Count > 0)
        {
            Logger.LogWarning(_startupConfigInheritanceFailures.Count + " config entr" + (_startupConfigInheritanceFailures.Count == 1 ? "y" : "ies") + " could not be inherited and received migration defaults (recommended for lock-on, vanilla otherwise). First failure: " + _startupConfigInheritanceFailures[0]);
        }
    }

    private ConfigEntry<T> BindConfig<T>(string section, string key, T defaultValue, string description)
    {
        return BindConfig(section, key, defaultValue, description, null);
    }

    /// <summary>
    /// The section may be moved by GetOrganizedGlobalConfigSection, and the entry is stored under
    /// the prettified key. Both migration and inheritance therefore search old spellings against
    /// the new section.
    /// </summary>
    private ConfigEntry<T> BindConfig<T>(string section, string key, T defaultValue, string description, AcceptableValueBase acceptableValues)
    {
        string originalSection = section;
        section = GetOrganizedGlobalConfigSection(section, key);
        string prettyKey = PrettyConfigKey(key);
        ConfigEntry<T> entry = BindConfigEntry(section, prettyKey, defaultValue, description, acceptableValues);
        RegisterCommandConfigEntry(entry);
        string legacyTitleKey = LegacyTitleConfigKey(key);

        if (ShouldRunConfigMigration())
        {
            MigrateCompactConfigValue(section, key, prettyKey, entry);
            // The legacy title key is migrated only when it differs from both the raw and the
            // pretty key, which avoids a second identical migration.
            if (!string.Equals(legacyTitleKey, key, StringComparison.Ordinal) && !string.Equals(legacyTitleKey, prettyKey, StringComparison.Ordinal))
            {
                MigrateCompactConfigValue(section, legacyTitleKey, prettyKey, entry);
            }
        }

        // Runs after the compact migrations. A value found in the startup snapshot is assigned
        // last among these three steps. Candidates are tried in the order pretty key, raw key,
        // then legacy title key.
        CaptureStartupInheritedConfigValue(entry, section, prettyKey, key, legacyTitleKey);
        // Receives the section as the caller passed it, before reorganizing, while the capture
        // above used the reorganized section.
        InheritOrganizedGlobalConfig(entry, originalSection, key);
        InheritSwingStaminaConfig(entry);

        return entry;
    }

    /// <summary>
    /// Binds under the section exactly as given, skipping section reorganizing, compact migration
    /// and the organized and swing-stamina inheritance steps. The entry still takes part in startup
    /// snapshot inheritance.
    /// </summary>
    private ConfigEntry<T> BindBootstrapConfig<T>(string section, string key, T defaultValue, string description, AcceptableValueBase acceptableValues = null)
    {
        string prettyKey = PrettyConfigKey(key);
        ConfigEntry<T> entry = BindConfigEntry(section, prettyKey, defaultValue, description, acceptableValues);
        RegisterCommandConfigEntry(entry);
        CaptureStartupInheritedConfigValue(entry, section, prettyKey, key, LegacyTitleConfigKey(key));
        return entry;
    }

    private static void InitializeEffectDisplayNames()
    {
        // Removing the handler before adding it keeps exactly one subscription no matter how often
        // this runs. The immediate refresh applies the current mode without waiting for a change.
        EffectApplicationModeConfig.SettingChanged -= RefreshEffectDisplayNames;
        EffectApplicationModeConfig.SettingChanged += RefreshEffectDisplayNames;
        RefreshEffectDisplayNames();
    }

    /// <summary>
    /// The optional parameters let the same method serve as a SettingChanged handler and as a
    /// direct call.
    /// </summary>
    private static void RefreshEffectDisplayNames(object sender = null, EventArgs args = null)
    {
        foreach (ConfigEntryBase entry in GcoOwnedConfigEntries)
        {
            GcoLayoutPlacement layout = GetConfigLayout(entry);
            // Only entries with a layout and a non-empty random-chance label get a display name
            // that depends on the effect mode. Each ConfigurationManagerAttributes tag on such an
            // entry is rewritten.
            if (layout == null || layout.RandomChanceLabel.Length == 0) continue;
            foreach (ConfigurationManagerAttributes attributes in entry.Description.Tags.OfType<ConfigurationManagerAttributes>())
            {
                attributes.DispName = layout.DisplayNameForLabel(CurrentEffectLabel(layout));
            }
        }
        QueueConfigurationViewRefresh();
        OnGcoTextChanged();
    }

    private ConfigEntry<T> BindConfigEntry<T>(string section, string prettyKey, T defaultValue, string description, AcceptableValueBase acceptableValues)
    {
        bool hasSdwGooDefault = TryGetSdwGooDefault(section, prettyKey, out object sdwGooDefaultObject);
        // The SDW default takes precedence and is cast straight to T, so a value of the wrong type
        // throws here. The alternate spear default is used only when it already has type T.
        if (hasSdwGooDefault)
        {
            defaultValue = (T)sdwGooDefaultObject;
        }
        else if (TryGetAlternateSpearGooOverride(section, prettyKey, out object alternateSpearGooDefault) && alternateSpearGooDefault is T alternateSpearGooTypedDefault)
        {
            defaultValue = alternateSpearGooTypedDefault;
        }
        description = DescribeSdwConfigEntry(section, prettyKey, description);
        bool isSdwConfigEntry = IsSdwConfigEntry(section, NormalizeCommandKey(prettyKey));
        // The marker is prepended after DescribeSdwConfigEntry, so it sits in front of the
        // complete description text.
        if (isSdwConfigEntry) description = SdwConfigMarker + description;
        GcoLayoutPlacement layout = ResolveConfigLayout(section, prettyKey);
        // Value getter hooks are normally installed for every setting type up front. A new T is
        // patched here on demand and a warning is logged.
        if (!ConfigValueAccessorSettingTypes.Contains(typeof(T)))
        {
            Logger.LogWarning("Config value hooks for " + typeof(T).FullName + " were installed late, at binding; add a field of that type or extend the startup scan.");
            PatchConfigEntryValueAccessorsFor(typeof(T));
        }
        // For numeric T, AcceptableValueRange is set to a non-null pair whose key and value are
        // both null. For other types it is left null.
        ConfigDescription configDescription = new ConfigDescription(
            description,
            acceptableValues,
            new ConfigurationManagerAttributes
            {
                Order = GetConfigManagerOrder(layout),
                DispName = layout.DisplayName,
                Category = layout.Category,
                AcceptableValueRange = IsNumericConfigType(typeof(T)) ? default(KeyValuePair<object, object>) : (KeyValuePair<object, object>?)null
            });
        // Migrate/read *before* binding: Bind() returns the existing entry
        // with the old serialized value still in place, discarding our default.
        if (typeof(T) == typeof(HyperArmorMode))
        {
            try
            {
                // Rewriting the orphaned legacy text in BepInEx's orphan table before Bind makes
                // Bind parse the canonical name. Any failure in this lookup is swallowed and
                // binding proceeds.
                IDictionary orphans = OrphanedConfigEntries();
                if (orphans != null)
                {
                    var definition = new ConfigDefinition(section, prettyKey);
                    if (orphans.Contains(definition) && orphans[definition] is string raw && IsLegacyBalancedHyperArmorText(raw))
                    {
                        orphans[definition] = HyperArmorMode.BeforeHitRayEnd.ToString();
                    }
                }
            }
            catch
            {
            }
        }
        // Bind returns the existing entry if one is already registered under this definition, so
        // the policy is fetched or created, never duplicated.
        ConfigEntry<T> configEntry = Config.Bind(section, prettyKey, defaultValue, configDescription);
        ConfigEntryPolicy policy = GetOrCreateConfigEntryPolicy(configEntry);
        policy.Layout = layout;
        policy.Sdw = isSdwConfigEntry;
        // Only entries whose default came from the SDW lookup are recorded, keeping the untyped
        // default for later comparison.
        if (hasSdwGooDefault) SdwGooDefaultValues[configEntry] = sdwGooDefaultObject;
        RegisterConfigEntryForMultiplayerSync(configEntry);
        return configEntry;
    }

    /// <summary>
    /// Creates the policy lazily, so each entry has at most one policy object.
    /// </summary>
    private static ConfigEntryPolicy GetOrCreateConfigEntryPolicy(ConfigEntryBase entry)
    {
        if (!ConfigEntryPolicies.TryGetValue(entry, out ConfigEntryPolicy policy))
        {
            policy = new ConfigEntryPolicy(entry);
            ConfigEntryPolicies.Add(entry, policy);
        }
        return policy;
    }

    /// <summary>
    /// Once RuntimePolicyReady is set, the weapon-profile queries read these stored flags instead
    /// of recomputing them. WeaponProfileExcluded is true for any non-weapon-scoped entry and for
    /// any entry in a weapon-profile global section.
    /// </summary>
    private static void FinalizeConfigEntryPolicies()
    {
        foreach (ConfigEntryBase entry in GcoOwnedConfigEntries)
        {
            ConfigEntryPolicy policy = GetOrCreateConfigEntryPolicy(entry);
            policy.NonWeaponScoped = ComputeNonWeaponScopedPolicy(entry);
            policy.WeaponProfileExcluded = policy.NonWeaponScoped || IsWeaponProfileGlobalEntry(entry);
            policy.RefreshFlags = ComputeRuntimeRefreshFlags(entry);
            policy.RuntimePolicyReady = true;
        }
    }

    /// <summary>
    /// Succeeds only when a policy exists and has a command path assigned. Otherwise path is null.
    /// </summary>
    private static bool TryGetRegisteredCommandPath(ConfigEntryBase entry, out string path)
    {
        if (ConfigEntryPolicies.TryGetValue(entry, out ConfigEntryPolicy policy) && policy.CommandPath != null)
        {
            path = policy.CommandPath;
            return true;
        }
        path = null;
        return false;
    }

    /// <summary>
    /// Before finalization the result is computed each time from the same two rules, so callers get
    /// the same answer either way.
    /// </summary>
    private static bool IsWeaponProfileExcludedEntry(ConfigEntryBase entry)
    {
        if (ConfigEntryPolicies.TryGetValue(entry, out ConfigEntryPolicy policy) && policy.RuntimePolicyReady)
        {
            return policy.WeaponProfileExcluded;
        }
        return IsWeaponProfileGlobalEntry(entry) || ComputeNonWeaponScopedPolicy(entry);
    }

    private static bool IsWeaponProfileGlobalEntry(ConfigEntryBase entry)
    {
        return IsWeaponProfileGlobalSection(entry.Definition.Section ?? string.Empty);
    }

    /// <summary>
    /// Section names match case-insensitively. Keys are passed through NormalizeCommandKey and
    /// compared against fixed lowercase names. In the Hold Lock-On section, every key except
    /// focuslosstime is local to the client.
    /// </summary>
    private static bool ComputeClientLocalConfigPolicy(ConfigEntryBase entry)
    {
        if (entry == null) return false;
        string section = entry.Definition.Section ?? string.Empty;
        string key = NormalizeCommandKey(entry.Definition.Key ?? string.Empty);
        if (IsConfigViewEntry(entry)) return true;
        if (section.Equals(HoldLockOnSection, StringComparison.OrdinalIgnoreCase) && key != "focuslosstime") return true;
        if (section.Equals(CrosshairSection, StringComparison.OrdinalIgnoreCase) || section.Equals(ControllerSection, StringComparison.OrdinalIgnoreCase)) return true;
        // In the Lock-On section every key is client-local except the five listed, which cover
        // ranged lock-on, both ranges, focus loss and projectile drop.
        if (section.Equals(LockOnSection, StringComparison.OrdinalIgnoreCase) &&
            key != "allowlockonwithrangedweapon" && key != "meleelockonrange" && key != "rangedlockonrange" && key != "focuslosstime" && key != "compensateprojectiledrop") return true;
        if (section.Equals("General", StringComparison.OrdinalIgnoreCase) &&
            (key == "beavanillaviking" || key == "configmenukey" || key == "pausewhileconfigmenuisopen" || key == "language")) return true;
        if (section.Equals(MiscSection, StringComparison.OrdinalIgnoreCase) && key == "disableweaponparticles") return true;
        return section.Equals(JumpAttackSection, StringComparison.OrdinalIgnoreCase) && key == "disablejumpblockroll";
    }

    private static GcoLayoutPlacement GetConfigLayout(ConfigEntryBase entry)
    {
        return ConfigEntryPolicies.TryGetValue(entry, out ConfigEntryPolicy policy) ? policy.Layout : null;
    }

    /// <summary>
    /// Whenever a policy object exists, its stored ClientLocal flag is returned even before
    /// finalization. The flag is computed only for entries without a policy.
    /// </summary>
    private static bool IsClientLocalConfigEntryByDefinition(ConfigEntryBase entry)
    {
        if (entry == null) return false;
        return ConfigEntryPolicies.TryGetValue(entry, out ConfigEntryPolicy policy)
            ? policy.ClientLocal
            : ComputeClientLocalConfigPolicy(entry);
    }

    /// <summary>
    /// Decides whether a value is sent to other players. KeyCode bindings, client-local entries and
    /// runnable commands are never synced.
    /// </summary>
    private static bool ComputeMultiplayerSyncPolicy(ConfigEntryBase entry)
    {
        if (entry == null || entry.SettingType == typeof(KeyCode)) return false;
        string section = entry.Definition.Section ?? string.Empty;
        string key = NormalizeCommandKey(entry.Definition.Key ?? string.Empty);
        if (IsClientLocalConfigEntryByDefinition(entry)) return false;
        if (IsRunnableCommandEntry(entry)) return false;
        if (section.Equals("Debug", StringComparison.OrdinalIgnoreCase))
        {
            if (key == "debuglogging" || key == "verbosedebuglogging") return false;
            string ignored;
            int ignoredCode;
            if (TryGetDebugLogPresentation(key, out ignored, out ignoredCode)) return false;
        }
        // In the YAML Configs section only the use-YAML toggle syncs, and this return skips every
        // later rule for that section.
        if (section.Equals("YAML Configs", StringComparison.OrdinalIgnoreCase))
            return key == "useyamlconfigs";
        if (IsScopedVanillaResetKey(entry.Definition.Key)) return false;
        if (section.Equals("UI and Icons", StringComparison.OrdinalIgnoreCase) && key == "broadcastconfigchanges") return false;
        if (section.Equals("General", StringComparison.OrdinalIgnoreCase) &&
            (key == "syncconfig" || key == "configversion" || key == "settogooruleset" || key == "settogoosruleset" || key == "resettovanilla" || key == "settovanillaruleset")) return false;
        // Anything not excluded above is synced by default.
        return true;
    }

    private static bool IsMultiplayerSyncEntry(ConfigEntryBase entry)
    {
        if (entry == null) return false;
        return ConfigEntryPolicies.TryGetValue(entry, out ConfigEntryPolicy policy)
            ? policy.MultiplayerSynced
            : ComputeMultiplayerSyncPolicy(entry);
    }

    /// <summary>
    /// Only bool entries can be commands. The three layout keys count only inside the controller
    /// section, matched ordinally, because &amp;&amp; binds tighter than the surrounding ||.
    /// </summary>
    private static bool ComputeRunnableCommandPolicy(ConfigEntryBase entry)
    {
        if (entry == null || entry.SettingType != typeof(bool)) return false;
        string key = NormalizeCommandKey(entry.Definition.Key);
        return key == "settogooruleset" || key == "resettovanilla" || key == "spawnsparringpartner" || key == "clearsparringpartners" || key == "spawnpvptestdummy" || key == "removepvptestdummies" || key == "toggledebugfly" || key == "togglenoplacementcost" || key == "toggleghostmode" || key == "debugmodeheal" || key == "debugmodeaddrested" || key == "debugmodekillallcreatures" || key == "debugmoderemoveloots" || key == "generateweaponyaml" || key == "generatemoddedweaponyaml" || key == "reloadyamlconfigs" || key == "installdefaultyamlconfigs" || entry.Definition.Section == ControllerSection && (key == "settoclassiclayout" || key == "settodefaultlayout" || key == "settodefault2layout") || IsScopedVanillaResetKey(entry.Definition.Key);
    }

    private static bool IsRunnableCommandEntry(ConfigEntryBase entry)
    {
        if (entry == null) return false;
        return ConfigEntryPolicies.TryGetValue(entry, out ConfigEntryPolicy policy)
            ? policy.RunnableCommand
            : ComputeRunnableCommandPolicy(entry);
    }

    /// <summary>
    /// A null entry counts as non-weapon-scoped. Most checks compare entry references, and a
    /// missing group object (for example JumpAttackGlobals being null) makes its comparison false
    /// rather than throwing.
    /// </summary>
    private static bool ComputeNonWeaponScopedPolicy(ConfigEntryBase entry)
    {
        if (entry == null) return true;
        // Besides the listed sections and entries, any key whose normalized form ends in
        // "pvpcanbeparried" counts as non-weapon-scoped.
        if (IsConfigViewEntry(entry) ||
            entry.Definition.Section.Equals(HoldLockOnSection, StringComparison.OrdinalIgnoreCase) ||
            entry.Definition.Section.Equals(CrosshairSection, StringComparison.OrdinalIgnoreCase) ||
            entry.Definition.Section.Equals(ControllerSection, StringComparison.OrdinalIgnoreCase) ||
            entry.Definition.Section.Equals(LockOnSection, StringComparison.OrdinalIgnoreCase) ||
            entry == BeAVanillaViking || entry == DisableJumpBlockRoll || entry == BlockEmoteCanceling ||
            entry == OneActionAtATime || entry == AttackCancelsRollRecovery ||
            entry == CrossbowContinueReloadWhileRolling || entry == DundrContinueReloadWhileRolling ||
            entry == BowContinueChargingWhileRolling || entry == JumpInvincibilityFrames ||
            entry == PrimaryAttackBufferSeconds || entry == SecondaryAttackBufferSeconds ||
            entry == DodgeBufferSeconds || entry == JumpBufferSeconds || entry == ItemUseBufferSeconds ||
            entry == FreezeBuffersDuringActions || entry == FreezeAttackBuffersDuringRolls ||
            entry == JumpInvincibilitySeconds || entry == GlobalParryStaminaConsumptionRate ||
            entry == GlobalPvpParryStaminaConsumptionRate || entry == JumpInvincibilityStaminaCost ||
            entry == CheatFest || entry == FallenWarriorsFollowPvpRules ||
            IsWeaponFeatureControl(entry) || IsFormerPlayerGlobalEntry(entry) ||
            entry == DrainRunStaminaDuringAttacksAndAirborne || entry == JumpAttackGlobals?.Enabled ||
            entry == RunningAttackGlobals?.Enabled || entry == RollAttackGlobals?.Enabled ||
            entry == JumpAttackMinimumTimeAfterJumpSeconds || entry == JumpAttackMinimumTimeWithoutJumpSeconds ||
            entry == AlternateEnvironmentHitRay || entry == CloseRangeHitRay ||
            entry == GlobalPvpDamageTakenMultiplier ||
            entry == UseDamageCurveInPve || entry == PveAlternateDamageCurveBaseRawDamage ||
            entry == PveAlternateDamageCurveExponent || entry == PveAlternateDamageCurveMinimumMultiplier ||
            entry == PveAlternateDamageCurveMaximumMultiplier ||
            entry == ClearStaggerMeterWhenStaggered || entry == ClearEnemyStaggerMeterWhenStaggered ||
            entry == MobMaintainDirectionWhenStaggered ||
            entry == PlayerMaintainDirectionWhenStaggered || entry == PvpPlayerMaintainDirectionWhenStaggered ||
            entry == KeepFacingWhenStaggeredByFlank || entry == FlankDoesNotTriggerOnStaggeredInPvp ||
            IsEquipmentActionSetting(entry) ||
            entry == EnemyStaggerDamageDealtMultiplier ||
            entry == EnemyPoiseMultiplier || entry == EnemyStaggerDecaySpeedMultiplier ||
            entry == EnemyStaggerDecayCooldownSeconds || entry == PlayerPoiseMultiplier ||
            entry == PlayerStaggerDecaySpeedMultiplier || entry == PlayerStaggerDecayCooldownSeconds ||
            entry == PvpStaggerDecayCooldownSeconds ||
            entry == NoStaggerBuildUpWhileStaggered || entry == PvpNoStaggerBuildUpWhileStaggered ||
            entry == EnemyKnockbackDealtMultiplier || entry == EnemyProjectileKnockbackMultiplier ||
            entry == ProjectileLandingAlertModeConfig || entry == StraightProjectileAlertRadiusMeters ||
            entry == ExplosiveProjectileAlertRadiusMeters || entry == LungesStopAtTargets ||
            entry == NoReimmobilizeWhileImmobilized ||
            IsStatusMeterGlobalEntry(entry) || NormalizeCommandKey(entry.Definition.Key).EndsWith("pvpcanbeparried", StringComparison.Ordinal) ||
            IsPvpParryStaggerPermission(entry)) return true;
        return false;
    }

    /// <summary>
    /// Unlike the client-local and sync queries, the cached flag is trusted only after
    /// FinalizeConfigEntryPolicies has marked the policy ready.
    /// </summary>
    private static bool IsWeaponProfileNonWeaponScopedEntry(ConfigEntryBase entry)
    {
        if (entry == null) return true;
        return ConfigEntryPolicies.TryGetValue(entry, out ConfigEntryPolicy policy) && policy.RuntimePolicyReady
            ? policy.NonWeaponScoped
            : ComputeNonWeaponScopedPolicy(entry);
    }
    #endregion
}
