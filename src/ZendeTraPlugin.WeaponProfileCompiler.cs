/*
 * Validates flattened weapon profile YAML, compiles each profile's text overrides into typed
 * config values and raw overlay plans, and runs the default YAML install from the console. Each
 * YAML key arrives as one path whose segments are joined by U+001F. The first segment of that path
 * decides which validation rule applies. Compiling resolves the profile-level gco map first, then
 * the step maps of each enabled chain, and then merges profile and step values into one overlay
 * plan per step. Problems are collected on the profile as errors and warnings rather than thrown.
 * The install command either previews the plan or runs the install, locally or on the connected
 * server.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Cryptography;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ZendeTra
{
    public sealed partial class ZendeTraPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Builds the one-line install summary. Blocked and Failed actions both count as not
        /// installed. For example, a reloaded plan with 2 overwrites, 3 creates and 1 blocked file
        /// gives the installed text with those counts plus a not-installed note of 1. A plan that
        /// was not reloaded and has nothing blocked reads "already up to date".
        /// </summary>
        private static string DescribeDefaultYamlInstallBrief(
            DefaultYamlInstallPlan plan,
            GcoUiLanguage language = GcoUiLanguage.English)
        {
            int blocked = plan.Count(DefaultYamlInstallAction.Blocked) + plan.Count(DefaultYamlInstallAction.Failed);
            string text = plan.Reloaded
                ? BriefInstalled.In(
                    language,
                    CountText(plan, DefaultYamlInstallAction.Overwrite),
                    CountText(plan, DefaultYamlInstallAction.Create))
                : blocked == 0
                    ? GcoText.T(language, "default YAML already up to date")
                    : GcoText.T(language, "nothing installed");
            if (blocked > 0)
                text += BriefNotInstalled.In(
                    language,
                    blocked.ToString(CultureInfo.InvariantCulture));
            // Only one trailing note is added. The Use-YAML-Off note takes precedence over the
            // server-sync note because of the else-if.
            if (plan.Reloaded && !GetRawLocalYamlUseEnabled())
                text += GcoText.T(language, "; Use YAML profiles is Off, so they stay inactive");
            else if (plan.Reloaded && IsConditionalSyncClientReplica())
                text += GcoText.T(language, "; the server's YAML stays in effect while you are connected");
            return text;
        }

        /// <summary>
        /// Installs into WeaponProfileDirectory and logs the English details, tagged with the
        /// caller's source label. An exception from the install is caught here, so callers get a
        /// run object instead of a throw.
        /// </summary>
        private static DefaultYamlInstallRun RunDefaultYamlInstallCore(string source)
        {
            var run = new DefaultYamlInstallRun();
            try
            {
                run.Plan = InstallDefaultYaml(WeaponProfileDirectory);
                string full = run.Details(GcoUiLanguage.English);
                Log.LogInfo(
                    "Install default YAML configs (" + source + "): " + full);
            }
            catch (Exception error)
            {
                // The plan is dropped and only the exception message is kept in Error. The warning
                // logged is whatever Details builds from that state.
                run.Plan = null;
                run.Error = error.Message;
                string failure = run.Details(GcoUiLanguage.English);
                Log.LogWarning(failure);
            }
            return run;
        }

        /// <summary>
        /// Both texts are always built in English. The console command uses only the second one,
        /// the full details.
        /// </summary>
        private static (string brief, string full) RunDefaultYamlInstall(string source)
        {
            DefaultYamlInstallRun run = RunDefaultYamlInstallCore(source);
            return (
                run.Brief(GcoUiLanguage.English),
                run.Details(GcoUiLanguage.English));
        }

        /// <summary>
        /// Scans without installing. On success the error is empty. On an exception it returns null
        /// and the error holds the localized folder-unreadable text with the exception message.
        /// </summary>
        private static DefaultYamlInstallPlan TryPlanDefaultYamlInstall(
            out string error,
            GcoUiLanguage language = GcoUiLanguage.English)
        {
            error = string.Empty;
            try { return PlanDefaultYamlInstall(WeaponProfileDirectory); }
            catch (Exception exception)
            {
                error = FolderUnreadable.In(language, exception.Message);
                return null;
            }
        }

        /// <summary>
        /// The command word is skipped, and the remaining words are trimmed with empty ones
        /// dropped. An optional leading "server" comes first, then an optional single "confirm".
        /// "server confirm" is accepted, while "confirm server" leaves two words and prints the
        /// usage text, as does any unknown word.
        /// </summary>
        private static void WeaponProfileInstallDefaultsCommand(Terminal.ConsoleEventArgs args)
        {
            List<string> words = args.Args
                .Skip(1)
                .Select(word => word.Trim())
                .Where(word => word.Length > 0)
                .ToList();
            bool server = words.Count > 0
                && words[0].Equals("server", StringComparison.OrdinalIgnoreCase);
            if (server) words.RemoveAt(0);
            bool commit = words.Count == 1
                && words[0].Equals("confirm", StringComparison.OrdinalIgnoreCase);
            if (words.Count > 1 || (words.Count == 1 && !commit))
            {
                args.Context.AddString(
                    "Usage: gco_yaml_installdefaults [server] [confirm]. Without confirm it shows what would change; confirm installs.");
                return;
            }

            // The remote branch applies only to a connected client. With no ZNet instance, or on
            // the host itself, "server" is ignored and the command runs locally.
            if (server && ZNet.instance != null && !ZNet.instance.IsServer())
            {
                if (!commit)
                {
                    args.Context.AddString(
                        "gco_yaml_installdefaults server confirm sends the install to the server you are connected to. Valheim runs it there only for its admins, and the counts are written to the server's LogOutput.log, so nothing is sent without confirm.");
                }
                else
                {
                    // The forwarded text omits "server", so on the receiving side it takes the
                    // local confirm path.
                    ZNet.instance.RemoteCommand(
                        "gco_yaml_installdefaults confirm");
                    args.Context.AddString(
                        "Sent to the server. Valheim runs it there only for its admins. The result is in the server's LogOutput.log, and its profiles reach you when the server publishes them (gco_yaml_list then shows source=host sync).");
                }
                return;
            }

            // Without confirm this is a dry run: it shows the preview, or the scan error when
            // planning failed.
            if (!commit)
            {
                DefaultYamlInstallPlan plan = TryPlanDefaultYamlInstall(
                    out string scanError);
                args.Context.AddString(plan != null
                    ? DescribeDefaultYamlInstallPreview(plan, true, GcoUiLanguage.English)
                    : scanError);
                return;
            }
            args.Context.AddString(RunDefaultYamlInstall("console").Item2);
        }

        /// <summary>
        /// Checks every flattened key of a parsed document and stops at the first bad entry,
        /// reporting its path with dots in place of U+001F. Entries whose value is null are
        /// skipped. Values under gco and native are not type-checked here. Gco values are parsed
        /// later against each config entry's type.
        /// </summary>
        private static bool ValidateWeaponProfileDocument(FlatYamlDocument doc, out string error)
        {
            // A document with no key-value pairs at all is rejected before the loop, so an empty
            // or comment-only file never passes.
            if (doc.Values.Count == 0)
            {
                error = "the file has no 'key: value' line (it is empty or holds only comments)";
                return false;
            }

            error = string.Empty;
            foreach (KeyValuePair<string, string> value in doc.Values)
            {
                if (value.Value == null) continue;
                string[] parts = value.Key.Split('\u001F');
                string key = parts[0];
                string text = value.Value;
                bool recognized = false;
                bool shape = true;
                bool ignored;

                // Single-segment keys must be header keys. "enabled" and the ignore key must parse
                // as bool, and schemaVersion must parse as an integer. Any other header key
                // accepts any text.
                if (parts.Length == 1)
                {
                    recognized = WeaponProfileHeaderKeys.Any(name => KeyEquals(key, name));
                    if (KeyEquals(key, "enabled") || KeyEquals(key, IgnoreWeaponYamlKey))
                        shape = bool.TryParse(text, out ignored);
                    if (KeyEquals(key, "schemaVersion"))
                        shape = int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int ignoredInt);
                }
                else if (!WeaponProfileBlockKeys.Any(name => KeyEquals(key, name)))
                {
                    recognized = false;
                }
                else if (KeyEquals(key, "gco"))
                {
                    // A gco path needs at least three segments.
                    recognized = parts.Length >= 3;
                }
                else if (KeyEquals(key, PhysicalDamageTypeYamlKey))
                {
                    // The physical and elemental branches both parse their value with
                    // TryParsePhysicalDamageWeight. Only the path check differs between them.
                    recognized = IsPhysicalDamageTypePath(parts);
                    shape = TryParsePhysicalDamageWeight(text, out float ignoredWeight);
                }
                else if (KeyEquals(key, ElementalDamageTypeYamlKey))
                {
                    recognized = IsElementalDamageTypePath(parts);
                    shape = TryParsePhysicalDamageWeight(text, out float ignoredWeight);
                }
                else if (KeyEquals(key, "native"))
                {
                    // A native path needs a known group name as its second segment and at least
                    // one more segment after it.
                    recognized = parts.Length >= 3 && WeaponProfileNativeGroups.Any(name => KeyEquals(parts[1], name));
                }
                else if (KeyEquals(key, "chains") && WeaponProfileChainNames.Any(name => KeyEquals(parts[1], name)))
                {
                    // For chain-level keys, "enabled" must be a bool. Every other key must be a
                    // float that is neither NaN nor infinite.
                    if (parts.Length == 3)
                    {
                        recognized = WeaponProfileChainKeys.Any(name => KeyEquals(parts[2], name));
                        shape = KeyEquals(parts[2], "enabled")
                            ? bool.TryParse(text, out ignored)
                            : float.TryParse(
                                text,
                                NumberStyles.Float,
                                CultureInfo.InvariantCulture,
                                out float ignoredNumber)
                              && IsFiniteProfileFloat(ignoredNumber);
                    }
                    else if (parts.Length >= 5 && KeyEquals(parts[2], "steps"))
                    {
                        // Only the digits of the step segment are kept: "step2" gives 2 and
                        // passes, "step0" gives 0 and fails, and "step" gives an empty string and
                        // fails to parse. A bad step number makes the value invalid even when the
                        // key is recognized.
                        string digits = new string(parts[3].Where(char.IsDigit).ToArray());
                        shape = int.TryParse(
                                    digits,
                                    NumberStyles.Integer,
                                    CultureInfo.InvariantCulture,
                                    out int ignoredStep)
                                && ignoredStep > 0;
                        string stepKey = parts[4];

                        // The &= keeps an earlier step-number failure. templateAttack must name a
                        // defined ProfileTemplateAttackKind, matched case-insensitively, and
                        // IsDefined rejects a numeric string that matches no member.
                        // templateChainStep must be a non-negative integer.
                        if (parts.Length == 5)
                        {
                            recognized = WeaponProfileStepKeys.Any(name => KeyEquals(stepKey, name));
                            if (KeyEquals(stepKey, "templateAttack"))
                                shape &= Enum.TryParse(
                                             text,
                                             true,
                                             out ProfileTemplateAttackKind ignoredTemplateKind)
                                         && Enum.IsDefined(
                                             typeof(ProfileTemplateAttackKind),
                                             ignoredTemplateKind);
                            if (KeyEquals(stepKey, "templateChainStep"))
                                shape &= int.TryParse(
                                             text,
                                             NumberStyles.Integer,
                                             CultureInfo.InvariantCulture,
                                             out int ignoredTemplateStep)
                                         && ignoredTemplateStep >= 0;
                        }
                        else
                        {
                            // Deeper step paths must be native with at least six segments or gco
                            // with at least seven. && binds tighter than ||, so each length test
                            // pairs with its own key.
                            recognized = KeyEquals(stepKey, "native") && parts.Length >= 6
                                         || KeyEquals(stepKey, "gco") && parts.Length >= 7;
                        }
                    }
                }

                // An unrecognized path is reported ahead of a bad value. For example, segments
                // chains, X, enabled with value "yes" give "chains.X.enabled: invalid value
                // 'yes'".
                if (!recognized || !shape)
                {
                    error = value.Key.Replace('\u001F', '.') + ": " +
                            (!recognized
                                ? "unrecognized YAML path; check spelling and indentation"
                                : "invalid value '" + text + "'");
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Resets every compile output on the profile and on the steps of both chains, disabled
        /// chains included. The source maps such as GcoOverrides are kept, so the profile can be
        /// compiled again from them.
        /// </summary>
        private static void ClearCompiledWeaponProfile(WeaponProfileDefinition profile)
        {
            profile.TypedGcoOverrides.Clear();
            profile.RawConfigOverrides = RawOverlayPlan.Empty;
            profile.ApplicationErrors.Clear();
            profile.ApplicationWarnings.Clear();
            profile.AppliedNativeFields = 0;
            profile.RuntimeOverrideReads = 0;
            profile.Compiled = false;
            foreach (WeaponProfileAttackStep step in profile.PrimaryChain.Steps)
            {
                step.TypedGcoOverrides.Clear();
                step.RawConfigOverrides = RawOverlayPlan.Empty;
            }
            foreach (WeaponProfileAttackStep step in profile.SecondaryChain.Steps)
            {
                step.TypedGcoOverrides.Clear();
                step.RawConfigOverrides = RawOverlayPlan.Empty;
            }
        }

        /// <summary>
        /// Does not reset earlier results itself, so errors from a previous compile stay unless
        /// ClearCompiledWeaponProfile ran first. Raw plans are built for every step, even in a
        /// disabled chain. Such a step has no typed overrides of its own, so its plan carries only
        /// the profile-level values.
        /// </summary>
        private static void CompileWeaponProfile(WeaponProfileDefinition profile)
        {
            CompileWeaponProfileMap(profile, profile.GcoOverrides, profile.TypedGcoOverrides, "gco");
            CompileWeaponProfileChain(profile, profile.PrimaryChain, "primaryChain");
            CompileWeaponProfileChain(profile, profile.SecondaryChain, "secondaryChain");
            profile.RawConfigOverrides = CompileWeaponProfileRawOverrides(profile.TypedGcoOverrides, null);
            foreach (WeaponProfileAttackStep step in profile.PrimaryChain.Steps)
                step.RawConfigOverrides = CompileWeaponProfileRawOverrides(profile.TypedGcoOverrides, step.TypedGcoOverrides);
            foreach (WeaponProfileAttackStep step in profile.SecondaryChain.Steps)
                step.RawConfigOverrides = CompileWeaponProfileRawOverrides(profile.TypedGcoOverrides, step.TypedGcoOverrides);
            // The profile is marked compiled even when application errors were recorded. Those
            // errors are only logged as warnings.
            profile.Compiled = true;
            foreach (string error in profile.ApplicationErrors)
                Log.LogWarning("[YAML] '" + profile.PrefabName + "': " + error);
            if (DebugYamlEnabled())
                Log.LogInfo("[YAML] " + string.Format(
                    "Compiled '{0}': gco={1}, nativeWrites={2}, issues={3}.",
                    profile.PrefabName,
                    profile.TypedGcoOverrides.Count,
                    profile.AppliedNativeFields,
                    profile.ApplicationErrors.Count));
            // Self-probe, run only with debug on and at least one patched getter. Each override is
            // read back under a profile context with no step, and the log shows whether the value
            // read equals the requested one.
            if (DebugYamlEnabled() && PatchedConfigEntryValueGetters.Count > 0)
            {
                foreach (KeyValuePair<ConfigEntryBase, object> pair in profile.TypedGcoOverrides)
                {
                    try
                    {
                        object actual;
                        // The using block ends the pushed context right after the single read, so
                        // the scope does not leak into later code.
                        using (PushWeaponProfileContext(new WeaponProfileRuntimeContext(profile, null, null, false), false))
                            actual = ReadWeaponProfileDiagnosticValue(pair.Key);
                        if (DebugYamlEnabled())
                            Log.LogInfo("[YAML] " + string.Format(
                                "Getter self-probe '{0}' {1}/{2}: requested='{3}', scopedRead='{4}', match={5}.",
                                profile.PrefabName,
                                pair.Key.Definition.Section,
                                pair.Key.Definition.Key,
                                pair.Value,
                                actual,
                                object.Equals(actual, pair.Value)));
                    }
                    catch (Exception error)
                    {
                        if (DebugYamlEnabled())
                            Log.LogInfo("[YAML] " + string.Format(
                                "Getter self-probe FAILED '{0}' {1}/{2}: {3}",
                                profile.PrefabName,
                                pair.Key.Definition.Section,
                                pair.Key.Definition.Key,
                                (error.InnerException ?? error).Message));
                    }
                }
            }
        }

        /// <summary>
        /// Copies the profile-level overrides, and step values replace matching entries. For
        /// example, base {A:1, B:2} with step {B:5} gives {A:1, B:5}. One raw target is built per
        /// merged entry through the generic CreateRawOverrideTarget, closed over the entry's
        /// SettingType. Entries that yield no target are left out. If nothing remains, the shared
        /// Empty plan is returned.
        /// </summary>
        private static RawOverlayPlan CompileWeaponProfileRawOverrides(
            Dictionary<ConfigEntryBase, object> baseOverrides,
            Dictionary<ConfigEntryBase, object> stepOverrides)
        {
            // A new dictionary is built so merging never alters the profile's own
            // TypedGcoOverrides.
            var merged = new Dictionary<ConfigEntryBase, object>(baseOverrides);
            if (stepOverrides != null)
            {
                foreach (KeyValuePair<ConfigEntryBase, object> pair in stepOverrides)
                    merged[pair.Key] = pair.Value;
            }
            if (merged.Count == 0)
                return RawOverlayPlan.Empty;
            var targets = new List<RawOverrideTarget>(merged.Count);
            MethodInfo factory = typeof(ZendeTraPlugin)
                .GetMethod("CreateRawOverrideTarget", BindingFlags.NonPublic | BindingFlags.Static);
            foreach (KeyValuePair<ConfigEntryBase, object> pair in merged)
            {
                var target = factory.MakeGenericMethod(pair.Key.SettingType)
                    .Invoke(null, new object[] { pair.Key, pair.Value }) as RawOverrideTarget;
                if (target != null)
                {
                    targets.Add(target);
                }
                else if (DebugYamlEnabled()
                         && TryBeginDebugLog(
                             "yaml:raw-field-missing:" + pair.Key.SettingType.FullName,
                             10f))
                {
                    Log.LogInfo("[YAML] Scoped raw override could not find ConfigEntry backing field for '" +
                                pair.Key.Definition.Section + "/" + pair.Key.Definition.Key +
                                "'. Getter compatibility path remains active.");
                }
            }
            return targets.Count == 0 ? RawOverlayPlan.Empty : new RawOverlayPlan(targets.ToArray());
        }

        /// <summary>
        /// A disabled chain is skipped entirely. Each step's gco map is labelled, for example
        /// "primaryChain.step2.gco", so errors point to the step.
        /// </summary>
        private static void CompileWeaponProfileChain(
            WeaponProfileDefinition profile,
            WeaponProfileAttackChain chain,
            string label)
        {
            if (!chain.Enabled)
                return;
            foreach (WeaponProfileAttackStep step in chain.Steps)
            {
                CompileWeaponProfileMap(
                    profile,
                    step.GcoOverrides,
                    step.TypedGcoOverrides,
                    label + ".step" + step.Number + ".gco");
            }
        }

        /// <summary>
        /// Each source path passes up to three gates in order. Retired paths are skipped, then
        /// entries marked non-weapon-scoped are skipped, and only then is the value resolved. Skips
        /// are logged only when debug is on. A resolve failure becomes an application error with
        /// the path shown as " / "-joined segments.
        /// </summary>
        private static void CompileWeaponProfileMap(
            WeaponProfileDefinition profile,
            Dictionary<string, string> source,
            Dictionary<ConfigEntryBase, object> destination,
            string label)
        {
            foreach (KeyValuePair<string, string> pair in source)
            {
                if (IsIgnoredLegacyWeaponProfilePath(pair.Key))
                {
                    if (DebugYamlEnabled())
                        Log.LogInfo("[YAML] Ignoring retired YAML override '" +
                                    profile.PrefabName + "' " + label + ": " +
                                    pair.Key.Replace('\u001F'.ToString(), " / ") + ".");
                    continue;
                }
                ConfigEntryBase skippedEntry;
                if (GcoConfigSyncEntries.TryGetValue(pair.Key, out skippedEntry)
                    && skippedEntry != null
                    && IsWeaponProfileNonWeaponScopedEntry(skippedEntry))
                {
                    if (DebugYamlEnabled())
                        Log.LogInfo("[YAML] Ignoring non-weapon YAML override '" +
                                    profile.PrefabName + "' " + label + ": " +
                                    pair.Key.Replace('\u001F'.ToString(), " / ") + ".");
                    continue;
                }
                ConfigEntryBase entry;
                object typedValue;
                string error;
                if (TryResolveWeaponProfileConfigValue(profile, pair.Key, pair.Value, out entry, out typedValue, out error))
                {
                    destination[entry] = typedValue;
                    // The legacy Balanced warning is stored once per profile through the Contains
                    // check. It is logged once per source file and path, because the set's Add
                    // returns false on repeats.
                    if (entry.SettingType == typeof(HyperArmorMode)
                        && IsLegacyBalancedHyperArmorText(pair.Value))
                    {
                        string warning = profile.PrefabName + " " + label + "." +
                                         pair.Key.Replace('\u001F'.ToString(), " / ") +
                                         ": legacy value Balanced read as BeforeHitRayEnd; write BeforeHitRayEnd (or PercentToHitRayEnd for Balanced [Beta]).";
                        if (!profile.ApplicationWarnings.Contains(warning))
                            profile.ApplicationWarnings.Add(warning);
                        if (LegacyYamlValueWarnings.Add(profile.SourcePath + "|" + pair.Key))
                            Log.LogWarning("[YAML] " + warning);
                    }
                    if (DebugYamlEnabled())
                        Log.LogInfo("[YAML] " + string.Format(
                            "Compiled GCO override '{0}' {1}: {2}/{3} <- '{4}' (typed='{5}').",
                            profile.PrefabName,
                            label,
                            entry.Definition.Section,
                            entry.Definition.Key,
                            pair.Value,
                            typedValue));
                }
                else
                {
                    profile.ApplicationErrors.Add(label + "." + pair.Key.Replace('\u001F'.ToString(), " / ") + ": " + error);
                }
            }
        }

        /// <summary>
        /// Treats the last segment as the key and everything before it as the section. A null or
        /// blank path is never ignored. The spear jump-attack ray range and the retired SDW and
        /// staff-summon entries need a section. A key ending in FullAttackAnimationDurationSeconds,
        /// or normalizing to end in prefabhitrayrangemultiplier, is ignored in any section or with
        /// none.
        /// </summary>
        private static bool IsIgnoredLegacyWeaponProfilePath(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return false;
            int separator = path.LastIndexOf('\u001F');
            string key = separator < 0 ? path : path.Substring(separator + 1);

            if (separator >= 0
                && path.Substring(0, separator).Equals(
                       "Spears - Jump Attack",
                       StringComparison.OrdinalIgnoreCase)
                && NormalizeCommandKey(key) == "jumpattackhitrayrange")
                return true;

            if (separator >= 0
                && (IsRetiredSdwConfigEntry(path.Substring(0, separator), key) ||
                    IsRetiredStaffSummonCapEntry(path.Substring(0, separator), key)))
                return true;

            return key.EndsWith("FullAttackAnimationDurationSeconds", StringComparison.OrdinalIgnoreCase)
                   || NormalizeCommandKey(key).EndsWith(
                          "prefabhitrayrangemultiplier",
                          StringComparison.Ordinal)
                   || NormalizeCommandKey(key) == "morelightningvisualeffectsonhit";
        }

        /// <summary>
        /// Checks run in order and only the first failure's message is kept: the entry must be
        /// known, applicable to this profile, parseable as its setting type, and finite if it is a
        /// float. Success is exactly an empty error. On a finiteness failure, value still holds the
        /// parsed number.
        /// </summary>
        private static bool TryResolveWeaponProfileConfigValue(
            WeaponProfileDefinition profile,
            string path,
            string raw,
            out ConfigEntryBase entry,
            out object value,
            out string error)
        {
            value = null;
            error = string.Empty;
            if (!GcoConfigSyncEntries.TryGetValue(path, out entry) || entry == null)
            {
                error = "unknown GCO config entry";
            }
            else if (!IsWeaponProfileGcoEntryApplicable(profile, entry))
            {
                error = "entry is not applicable to this prefab/category";
            }
            else if (!TryParseWeaponProfileConfigValue(entry.SettingType, raw, out value) || value == null)
            {
                error = "value cannot be parsed as " + entry.SettingType.Name;
            }
            else
            {
                object boxed = value;
                if (boxed is float && !IsFiniteProfileFloat((float)boxed))
                    error = "value must be finite";
            }
            return error.Length == 0;
        }

        /// <summary>
        /// Strings pass through unchanged. Integers and floats use the invariant culture, and
        /// floats accept surrounding spaces, a sign, a decimal point, thousands separators and an
        /// exponent, so "1,000.5" gives 1000.5 and "1e3" gives 1000. Enum text is canonicalized
        /// first, then matched case-insensitively. Any other type, or any exception while parsing,
        /// returns false.
        /// </summary>
        private static bool TryParseWeaponProfileConfigValue(
            Type type,
            string serialized,
            out object value)
        {
            value = null;
            try
            {
                if (type == typeof(string)) value = serialized;
                else if (type == typeof(bool)) value = bool.Parse(serialized);
                else if (type == typeof(int)) value = int.Parse(serialized, NumberStyles.Integer, CultureInfo.InvariantCulture);
                else if (type == typeof(float)) value = float.Parse(
                    serialized,
                    NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite |
                    NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint |
                    NumberStyles.AllowThousands | NumberStyles.AllowExponent,
                    CultureInfo.InvariantCulture);
                else if (type.IsEnum)
                {
                    value = Enum.Parse(
                        type,
                        CanonicalConfigValueText(type, serialized),
                        true);
                }
                else return false;
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Rejects NaN and both infinities.
        /// </summary>
        private static bool IsFiniteProfileFloat(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        /// <summary>
        /// Each override map adds its entry count, and a set category or IgnoreWeapon adds one
        /// each. Chain steps count only when their chain is enabled. For example, 3 gco values, a
        /// category and an enabled primary chain with 2 steps give 6.
        /// </summary>
        private static int CountExplicitWeaponProfileValues(WeaponProfileDefinition profile)
        {
            return profile.GcoOverrides.Count +
                   profile.NativeSharedOverrides.Count +
                   profile.NativePrimaryOverrides.Count +
                   profile.NativeSecondaryOverrides.Count +
                   (profile.CategoryOverride.HasValue ? 1 : 0) +
                   (profile.IgnoreWeapon ? 1 : 0) +
                   profile.PhysicalDamageTypes.Count +
                   profile.ElementalDamageTypes.Count +
                   (profile.PrimaryChain.Enabled ? profile.PrimaryChain.Steps.Count : 0) +
                   (profile.SecondaryChain.Enabled ? profile.SecondaryChain.Steps.Count : 0);
        }

        /// <summary>
        /// The target defaults to "held". An exception while building the report becomes a report
        /// line, so the log's BEGIN and END markers are always written. The console shows at most
        /// the first 16 lines, and the full report goes to the log.
        /// </summary>
        private static void WeaponProfileDiagnoseCommand(Terminal.ConsoleEventArgs args)
        {
            string target = args.Length > 1 ? args[1] : "held";
            var lines = new List<string>();
            try { BuildWeaponProfileDiagnostic(target, lines); }
            catch (Exception error) { lines.Add("REPORT ERROR: " + error); }
            Log.LogInfo("[YAML-DIAG] BEGIN GCO 2.3.0 / " + target);
            foreach (string line in lines) Log.LogInfo("[YAML-DIAG] " + line);
            Log.LogInfo("[YAML-DIAG] END");
            foreach (string line in lines.Take(16)) args.Context.AddString(line);
            args.Context.AddString("Full YAML diagnostic written to BepInEx/LogOutput.log. For gameplay traces, enable DebugYAMLConfigs, reproduce once, then run this command again.");
        }

        /// <summary>
        /// Formats a fraction as a percent with at most one decimal: 0.125 gives "12.5%", 0.5 gives
        /// "50%", and 0.12345 gives "12.3%".
        /// </summary>
        private static string Percent(float share)
        {
            return (share * 100f).ToString("0.#", CultureInfo.InvariantCulture) + "%";
        }

        /// <summary>
        /// Lists all errors before all warnings, each with its own prefix.
        /// </summary>
        private static void AppendWeaponProfileApplicationDiagnostics(
            WeaponProfileDefinition profile,
            List<string> lines)
        {
            foreach (string message in profile.ApplicationErrors)
                lines.Add("APPLICATION ISSUE: " + message);
            foreach (string message in profile.ApplicationWarnings)
                lines.Add("APPLICATION WARNING: " + message);
        }
    }
}
