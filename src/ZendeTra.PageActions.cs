/*
 * Groups the plugin's config entries into layout pages and registers each page's commands, by
 * branch and token, in GcoPageCommands. It applies vanilla or recommended page actions to a page's
 * entries. It also hooks BepInEx's ConfigEntry<T>.Value getter and setter through Harmony, then
 * probes every setting type to check that those hooks fire. While PresetValueStagingActive is set,
 * the setter hook records writes into StagedPresetValues and the getter hook returns those staged
 * values. ConfigValueHooksVerified is written only by the probe, and it gates vanilla lookups,
 * preference checks and page actions, so patching and verifying must run before any of them is
 * used.
 */
namespace ZendeTra
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using BepInEx;
    using BepInEx.Configuration;
    using HarmonyLib;
    using UnityEngine;

    /// <summary>
    /// Layout pages, their page actions and page commands, and the config value accessor
    /// hooks that page actions and presets rely on.
    /// </summary>
    public sealed partial class ZendeTraPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Rebuilds every page from scratch. Non-hidden entries are grouped by tab, group id and
        /// page, the YAML editor page is appended, and pages are sorted by CategoryRank. List.Sort
        /// is not stable, so pages with equal ranks may come out in any order. Each page's rows are
        /// then sorted and its actions set up.
        /// </summary>
        private static void BuildLayoutPages()
        {
            // Both collections are cleared first, so a second call replaces pages and commands
            // instead of adding duplicates.
            LayoutPages.Clear();
            GcoPageCommands.Clear();

            var byPage = new Dictionary<string, GcoLayoutPage>(StringComparer.Ordinal);

            foreach (var entry in GcoOwnedConfigEntries)
            {
                var layout = GetConfigLayout(entry);
                if (layout == null || layout.Hidden)
                {
                    continue;
                }

                // Entries share a page only when tab number, group id and page all match. For
                // example, tab 2, group "Bows" and page "Draw" give the key "2\nBows\nDraw".
                var key = ((int)layout.Tab).ToString() + "\n" + layout.GroupId + "\n" + layout.Page;
                GcoLayoutPage? page;
                if (!byPage.TryGetValue(key, out page))
                {
                    // The first entry met for a key supplies the page's Head, so that entry
                    // decides the page's tab, branch, category and rank.
                    page = new GcoLayoutPage { Head = layout };
                    byPage[key] = page;
                    LayoutPages.Add(page);
                }

                page.Entries.Add(entry);
            }

            // The YAML editor page has no entries, so TryGetPageCommandPrefix finds no reset
            // target on it and the page gets no actions.
            LayoutPages.Add(new GcoLayoutPage { Head = GcoConfigLayout.YamlEditorPlacement(), YamlEditor = true });
            LayoutPages.Sort((left, right) => left.Head.CategoryRank.CompareTo(right.Head.CategoryRank));

            foreach (var page in LayoutPages)
            {
                // Rows order by RowRank and then by display name, ignoring case. For example,
                // "beta" and "Alpha" with rank 5 both sort as Alpha, beta.
                page.Entries.Sort((left, right) =>
                {
                    var leftLayout = GetConfigLayout(left);
                    var rightLayout = GetConfigLayout(right);
                    var rank = leftLayout.RowRank.CompareTo(rightLayout.RowRank);
                    return rank != 0
                        ? rank
                        : string.Compare(leftLayout.DisplayName, rightLayout.DisplayName, StringComparison.OrdinalIgnoreCase);
                });
                SetUpPageActions(page);
            }

            // This runs after the clear at the top, so its commands survive the rebuild.
            RegisterLegacyDebugOverlayPageCommands();
        }

        /// <summary>
        /// Builds a page that is not added to LayoutPages and holds only the two overlay entries.
        /// Its commands are registered only when both entries are present in GcoOwnedConfigEntries.
        /// </summary>
        private static void RegisterLegacyDebugOverlayPageCommands()
        {
            var overlays = new GcoLayoutPage
            {
                Head = new GcoLayoutPlacement { Tab = GcoLayoutTab.Debug, Group = "Overlays", GroupId = "Overlays", Branch = "Debug" },
                HasActions = true,
                CommandPrefix = "Overlays_",
            };

            foreach (var entry in GcoOwnedConfigEntries)
            {
                if (ReferenceEquals(entry, ShowStaggerBars) || ReferenceEquals(entry, ShowStatusMeters))
                {
                    overlays.Entries.Add(entry);
                }
            }

            if (overlays.Entries.Count != 2)
            {
                return;
            }

            // Each token is registered twice, as "Overlays_" plus the token under Debug and as
            // "Debug_Overlays_" plus the token under the all-command branch. Both are unlisted, so
            // TryGetPageCommand resolves them but GetPageCommandOptions never offers them.
            foreach (var (command, token, _) in PageCommandTokens)
            {
                RegisterPageCommand("Debug", overlays.CommandPrefix + token, overlays, command, false);
                RegisterPageCommand(AllCommandBranch, "Debug_" + overlays.CommandPrefix + token, overlays, command, false);
            }
        }

        /// <summary>
        /// The prefix is written straight into page.CommandPrefix. HasActions stays false, and
        /// nothing is registered, when no prefix applies.
        /// </summary>
        private static void SetUpPageActions(GcoLayoutPage page)
        {
            page.HasActions = TryGetPageCommandPrefix(page, out page.CommandPrefix);
            if (!page.HasActions)
            {
                return;
            }

            // With branch B, prefix P and token T, this registers "PT" under B and "B_PT" under
            // the all-command branch, keeping each token's listed flag.
            foreach (var (command, token, listed) in PageCommandTokens)
            {
                RegisterPageCommand(page.Head.Branch, page.CommandPrefix + token, page, command, listed);
                RegisterPageCommand(AllCommandBranch, page.Head.Branch + "_" + page.CommandPrefix + token, page, command, listed);
            }
        }

        /// <summary>
        /// Retries pages that have no actions and contain SDW entries. A page refused only because
        /// every reset target was an unavailable SDW entry gains actions here once
        /// IsUnavailableSdwEntry stops reporting them.
        /// </summary>
        private static void OfferSdwPageActions()
        {
            foreach (var page in LayoutPages)
            {
                if (!page.HasActions && page.Entries.Any(IsSdwEntry))
                {
                    SetUpPageActions(page);
                }
            }
        }

        /// <summary>
        /// Registers one command token under a branch. Branch keys are normalized, and tokens
        /// within a branch match without regard to case. A later registration of the same token
        /// overwrites the earlier one, so when two pages yield the same prefix, the last page
        /// registered wins.
        /// </summary>
        private static void RegisterPageCommand(string branch, string token, GcoLayoutPage page, PageCommand command, bool listed)
        {
            var branchKey = NormalizeCommandKey(branch);
            Dictionary<string, (GcoLayoutPage Page, PageCommand Command, bool Listed)> commands;
            if (!GcoPageCommands.TryGetValue(branchKey, out commands))
            {
                commands = new Dictionary<string, (GcoLayoutPage Page, PageCommand Command, bool Listed)>(StringComparer.OrdinalIgnoreCase);
                GcoPageCommands[branchKey] = commands;
            }

            commands[token] = (page, command, listed);
        }

        /// <summary>
        /// Refuses the YAML tab, the "Legacy Weapon Switches" group on Misc, the "Feature Switches"
        /// page on Weapons, and any page without at least one available reset target. Non-weapon
        /// pages use the group id as their prefix. Weapon pages use the item id for a staff item,
        /// otherwise the page's command token. A weapons page that has neither still returns true
        /// with an empty prefix, so its tokens register bare.
        /// </summary>
        private static bool TryGetPageCommandPrefix(GcoLayoutPage page, out string prefix)
        {
            prefix = string.Empty;
            var layout = page.Head;

            if (layout.Tab == GcoLayoutTab.Yaml
                || (layout.Tab == GcoLayoutTab.Misc && layout.Group == "Legacy Weapon Switches")
                || (layout.Tab == GcoLayoutTab.Weapons && layout.Page == "Feature Switches")
                || !page.Entries.Any(entry => IsPageResetTarget(entry) && !IsUnavailableSdwEntry(entry)))
            {
                return false;
            }

            if (layout.Tab != GcoLayoutTab.Weapons)
            {
                prefix = layout.GroupId + "_";
            }
            else
            {
                var item = GcoConfigLayout.ItemById(layout.ItemId);
                if (item != null && item.Staff)
                {
                    prefix = item.Id + "_";
                }
                else if (layout.Page.Length > 0)
                {
                    prefix = GcoConfigLayout.Token(GcoConfigLayout.PageCommandName(layout.Page)) + "_";
                }
            }

            return true;
        }

        /// <summary>
        /// Runnable command entries, the config version entry and controller layout entries are
        /// never changed by page actions.
        /// </summary>
        private static bool IsPageResetTarget(ConfigEntryBase entry)
        {
            return !IsRunnableCommandEntry(entry)
                && !ReferenceEquals(entry, ConfigVersion)
                && !IsControllerLayoutEntry(entry);
        }

        private static bool IsKeybindEntry(ConfigEntryBase entry)
        {
            return entry.SettingType == typeof(KeyCode);
        }

        /// <summary>Resolves a page-command token registered for a branch.</summary>
        private static bool TryGetPageCommand(string branchKey, string token, out GcoLayoutPage? page, out PageCommand command)
        {
            page = null;
            command = PageCommand.Recommended;
            if (!GcoPageCommands.TryGetValue(branchKey, out var commands) ||
                !commands.TryGetValue(token.Trim(), out var entry))
            {
                return false;
            }

            (page, command, _) = entry;
            return true;
        }

        /// <summary>Page-command tokens of a branch that are listed and whose action applies to
        /// their page.</summary>
        private static IEnumerable<string> GetPageCommandOptions(string branchKey)
        {
            if (!GcoPageCommands.TryGetValue(branchKey, out var commands))
            {
                return Enumerable.Empty<string>();
            }

            // The applicability check casts the command straight to PageAction by number. It does
            // not go through ResolvePageCommand.
            return commands.Where(pair => pair.Value.Listed && PageActionApplies(pair.Value.Page, (PageAction)pair.Value.Command)).Select(pair => pair.Key);
        }

        /// <summary>Resolves a page command to the action it performs; the former reset verb
        /// sets vanilla values where the page has any and recommended values otherwise.</summary>
        private static PageAction ResolvePageCommand(GcoLayoutPage page, PageCommand command)
        {
            // For example, FormerReset on a page with no vanilla preset entries resolves to
            // Recommended. Commands other than the two former verbs are cast by number.
            return command switch
            {
                PageCommand.FormerReset => PageActionApplies(page, PageAction.Vanilla) ? PageAction.Vanilla : PageAction.Recommended,
                PageCommand.FormerApplyGoo => PageAction.Recommended,
                _ => (PageAction)command,
            };
        }

        /// <summary>
        /// While the hooks are unverified this returns a fresh empty set. Otherwise it computes,
        /// once, the set of entries the vanilla preset writes and caches it in
        /// _vanillaPresetEntries.
        /// </summary>
        private static HashSet<ConfigEntryBase> GetVanillaPresetEntries()
        {
            return !ConfigValueHooksVerified
                ? new HashSet<ConfigEntryBase>()
                : _vanillaPresetEntries ?? (_vanillaPresetEntries = new HashSet<ConfigEntryBase>(CapturePresetTargetValues(ApplyVanillaPresetValues).Keys));
        }

        private static bool IsPreferenceEntry(ConfigEntryBase entry)
        {
            // A preference is any entry the recommended preset does not write; the set is computed
            // once and cached. While the hooks are unverified, every entry counts as a preference.
            return !ConfigValueHooksVerified
                || !(_recommendedPresetEntries ?? (_recommendedPresetEntries = new HashSet<ConfigEntryBase>(CapturePresetTargetValues(SetToGooRulesetValues).Keys))).Contains(entry);
        }

        private static bool PageActionApplies(GcoLayoutPage page, PageAction action)
        {
            if (!page.HasActions)
            {
                return false;
            }

            // Recommended applies to every page with actions. Vanilla applies only when some entry
            // is a vanilla preset target. The answer is cached in page.Vanilla on first use, and
            // because pages are recreated on each rebuild, a rebuild starts a fresh cache.
            return action == PageAction.Recommended
                || (page.Vanilla ??= page.Entries.Any(GetVanillaPresetEntries().Contains));
        }

        private static string PageActionLabel(PageAction action)
        {
            return action == PageAction.Vanilla
                ? "Set to vanilla (Page)"
                : "Set to recommended (Page)";
        }

        /// <summary>Whether this session may change a setting: on a multiplayer client a
        /// server-shared setting needs the server's config permission.</summary>
        private static bool CanEditConfigEntry(ConfigEntryBase entry)
        {
            // Edits are allowed when this session is not a conditional-sync client replica, when
            // the entry is not multiplayer-synced, or when the server grants config permission.
            return !IsConditionalSyncClientReplica() || !IsMultiplayerSyncEntry(entry) || HasGcoServerConfigPermission();
        }

        private static string GetPageTitle(GcoLayoutPage page)
        {
            return page.Head.Category;
        }

        private bool ApplyLayoutPageAction(GcoLayoutPage page, PageAction action, out string message)
        {
            // Returns whether any value changed; message always gets the English description.
            var changed = ApplyLayoutPageActionCore(page, action, out var outcome);
            message = DescribePageActionResult(outcome, GcoUiLanguage.English);
            return changed;
        }

        /// <summary>Applies a page action to the page's reset targets; server-shared settings
        /// this session may not edit are skipped and counted.</summary>
        private bool ApplyLayoutPageActionCore(GcoLayoutPage page, PageAction action, out PageActionOutcome outcome)
        {
            if (!ConfigValueHooksVerified)
            {
                // Without verified hooks, nothing is touched and the outcome is marked refused.
                outcome = new PageActionOutcome(page, action, 0, 0, refused: true);
                return false;
            }

            var recommended = action == PageAction.Recommended;
            // The preset's target values are captured for the chosen verb. Entries missing from
            // the result are handled by the fallback below.
            var targetValues = CapturePresetTargetValues(recommended ? SetToGooRulesetValues : ApplyVanillaPresetValues);
            var changed = 0;
            var skipped = 0;

            // Preset processing is flagged, chat broadcasts are muted and runtime refreshes are
            // batched around the writes. The finally block clears all three even if a write
            // throws.
            _processingScopedPreset = true;
            _suppressGcoChatBroadcast = true;
            BeginConfigRuntimeRefreshBatch();
            try
            {
                foreach (var entry in page.Entries.Where(IsPageResetTarget))
                {
                    // Settings the preset leaves alone go back to their default when they are
                    // preferences; the vanilla verb leaves keybinds alone.
                    if (!targetValues.TryGetValue(entry, out var targetValue))
                    {
                        // For example, a keybind preference missing from the vanilla targets is
                        // left alone but reset to its default by the recommended verb. A
                        // non-preference entry missing from the targets is never touched.
                        if (!IsPreferenceEntry(entry) || (!recommended && IsKeybindEntry(entry)))
                        {
                            continue;
                        }

                        targetValue = entry.DefaultValue;
                    }

                    // Entries already holding the target raw local value are neither written nor
                    // counted. Equals compares boxed values by value.
                    if (Equals(GetRawLocalConfigValue(entry), targetValue))
                    {
                        continue;
                    }

                    // Only entries that would really change count as skipped when the session
                    // lacks permission.
                    if (!CanEditConfigEntry(entry))
                    {
                        skipped++;
                        continue;
                    }

                    entry.BoxedValue = targetValue;
                    changed++;
                }

                // The file is saved only when at least one entry changed.
                if (changed > 0)
                {
                    Config.Save();
                }
            }
            finally
            {
                _suppressGcoChatBroadcast = false;
                _processingScopedPreset = false;
                EndConfigRuntimeRefreshBatch();
            }

            outcome = new PageActionOutcome(page, action, changed, skipped, refused: false);
            var message = DescribePageActionResult(outcome, GcoUiLanguage.English);
            // The English result is always logged, and chat gets a plain-text notice tagged "
            // <GCO>" only when something changed.
            Logger.LogInfo(message);
            if (changed > 0)
            {
                BroadcastGcoChatMessage(ToChatText(PageDoneText(outcome, GcoUiLanguage.English)) + " <GCO>", false);
            }

            return changed > 0;
        }

        /// <summary>Describes a page action's outcome in the given language.</summary>
        private static string DescribePageActionResult(PageActionOutcome outcome, GcoUiLanguage language)
        {
            // Builds the result sentence. For example, 1 changed and 0 skipped gives
            // PageChangedOne finished by SentenceEnd, while 3 changed and 2 skipped gives
            // PageChangedMany followed by PageSkippedMany without SentenceEnd. Counts use
            // invariant culture.
            if (outcome.Refused)
            {
                return GcoText.T(language, ConfigValueHooksRefusal);
            }

            var done = PageDoneText(outcome, language);
            var number = outcome.Changed.ToString(CultureInfo.InvariantCulture);
            var sentence = outcome.Changed == 1
                ? PageChangedOne.In(language, done, number)
                : PageChangedMany.In(language, done, number);
            if (outcome.Skipped == 0)
            {
                return SentenceEnd.In(language, sentence);
            }

            var skipped = outcome.Skipped.ToString(CultureInfo.InvariantCulture);
            return sentence + (outcome.Skipped == 1
                ? PageSkippedOne.In(language, skipped)
                : PageSkippedMany.In(language, skipped));
        }

        /// <summary>Done text for a page action, with the page's title.</summary>
        private static string PageDoneText(PageActionOutcome outcome, GcoUiLanguage language)
        {
            // English uses the page's category as its title; other languages use LocalPageTitle.
            var title = language == GcoUiLanguage.English
                ? GetPageTitle(outcome.Page)
                : LocalPageTitle(outcome.Page.Head, false);
            return outcome.Action == PageAction.Vanilla
                ? PageDoneVanilla.In(language, title)
                : PageDoneRecommended.In(language, title);
        }

        /// <summary>Plain form for chat: dashes, middle dots, multiplication and degree signs
        /// become ASCII.</summary>
        private static string ToChatText(string text)
        {
            // Replacements run in this order. For example, "Speed × 2 — 90°" becomes "Speed x 2 -
            // 90 deg". Dashes and middle dots change only when surrounded by single spaces.
            return text
                .Replace(" — ", " - ")
                .Replace(" · ", " ")
                .Replace("×", "x")
                .Replace("°", " deg");
        }

        /// <summary>
        /// Inlining is blocked first, before any closed ConfigEntry&lt;T&gt; accessor is patched
        /// for each setting type found in the assembly.
        /// </summary>
        private void PatchConfigEntryValueAccessors()
        {
            DisableSharedConfigValueAccessorInlining();
            foreach (var settingType in FindGcoConfigSettingTypes())
            {
                PatchConfigEntryValueAccessorsFor(settingType);
            }
        }

        private void DisableSharedConfigValueAccessorInlining()
        {
            // The flag write below runs only under Mono, detected by the presence of the
            // Mono.Runtime type.
            if (Type.GetType("Mono.Runtime") == null)
            {
                return;
            }

            try
            {
                var valueProperty = typeof(ConfigEntry<>).GetProperty("Value") ?? throw new MissingMemberException("ConfigEntry<T>", "Value");
                foreach (var accessor in new[] { valueProperty.GetGetMethod(), valueProperty.GetSetMethod() })
                {
                    if (accessor == null)
                    {
                        throw new MissingMethodException("ConfigEntry<T>", "Value accessor");
                    }

                    // Reads the 16-bit value two bytes into the runtime record behind the open
                    // generic accessor's handle, ORs in NoInlining and writes it back. Per the
                    // warning below, the goal is to keep generic code from inlining Value past the
                    // hooks.
                    IntPtr handle = accessor.MethodHandle.Value;
                    var implFlags = Marshal.ReadInt16(handle, 2);
                    Marshal.WriteInt16(handle, 2, (short)(implFlags | (short)MethodImplAttributes.NoInlining));
                }
            }
            catch (Exception ex)
            {
                // A failure here is only logged; VerifyConfigValueAccessors later reports any
                // setting type whose hooks are not reached.
                Logger.LogWarning("Could not keep Mono from inlining ConfigEntry<T>.Value into generic code: " + ex.Message + ". The config value hook check below reports any setting type this affects.");
            }
        }

        /// <summary>
        /// Each setting type is handled once, because the set rejects repeats. Float getters get
        /// their own postfix, other getters get the generic one closed over the type, and setters
        /// get the staging prefix. A method is recorded as patched only when ApplyHarmonyPatch
        /// succeeds. Exceptions from the RequireMethod lookups escape; those inside the try are
        /// only logged.
        /// </summary>
        private void PatchConfigEntryValueAccessorsFor(Type settingType)
        {
            if (!ConfigValueAccessorSettingTypes.Add(settingType))
            {
                return;
            }

            var getterPostfix = RequireMethod(typeof(ZendeTraPlugin), "ConfigEntryYamlValueGetterPostfix", null);
            var setterPrefix = RequireMethod(typeof(ZendeTraPlugin), "ConfigEntryPresetValueSetterPrefix", null);
            try
            {
                var valueProperty = typeof(ConfigEntry<>).MakeGenericType(settingType).GetProperty("Value", BindingFlags.Instance | BindingFlags.Public);
                var getter = valueProperty?.GetGetMethod();
                var setter = valueProperty?.GetSetMethod();

                if (getter != null && !PatchedConfigEntryValueGetters.Contains(getter))
                {
                    var postfix = settingType == typeof(float)
                        ? RequireMethod(typeof(ZendeTraPlugin), "ConfigEntryFloatValueGetterPostfix", null)
                        : getterPostfix.MakeGenericMethod(settingType);
                    if (ApplyHarmonyPatch(getter, null, new HarmonyMethod(postfix), null, null))
                    {
                        PatchedConfigEntryValueGetters.Add(getter);
                    }
                }

                if (setter != null && !PatchedConfigEntryValueSetters.Contains(setter))
                {
                    var prefix = setterPrefix.MakeGenericMethod(settingType);
                    if (ApplyHarmonyPatch(setter, new HarmonyMethod(prefix), null, null, null))
                    {
                        PatchedConfigEntryValueSetters.Add(setter);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Could not patch GCO config accessors for " + settingType.FullName + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Scans the fields of every non-open type in the plugin assembly. It descends through
        /// arrays and generic arguments, so a Dictionary&lt;string, ConfigEntry&lt;float&gt;[]&gt;
        /// field yields float. Closed generic types from this assembly have their own fields
        /// scanned once each, tracked in visitedHolders.
        /// </summary>
        private static HashSet<Type> FindGcoConfigSettingTypes()
        {
            var gco = typeof(ZendeTraPlugin).Assembly;
            var settingTypes = new HashSet<Type>();
            var visitedHolders = new HashSet<Type>();

            void VisitFields(Type holder)
            {
                try
                {
                    foreach (var field in holder.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                    {
                        VisitType(field.FieldType);
                    }
                }
                catch (Exception)
                {
                }
            }

            void VisitType(Type type)
            {
                if (type.IsArray)
                {
                    VisitType(type.GetElementType());
                    return;
                }

                if (!type.IsGenericType || type.ContainsGenericParameters)
                {
                    return;
                }

                if (type.GetGenericTypeDefinition() == typeof(ConfigEntry<>))
                {
                    settingTypes.Add(type.GetGenericArguments()[0]);
                    return;
                }

                foreach (var argument in type.GetGenericArguments())
                {
                    VisitType(argument);
                }

                if (type.Assembly == gco && visitedHolders.Add(type))
                {
                    VisitFields(type);
                }
            }

            Type[] types;
            try
            {
                types = gco.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                // If some types fail to load, the scan continues over those that did.
                types = ex.Types.Where(type => type != null).ToArray();
            }

            foreach (var type in types)
            {
                if (!type.ContainsGenericParameters)
                {
                    VisitFields(type);
                }
            }

            return settingTypes;
        }

        /// <summary>
        /// Probes one entry per setting type. With staging on, the probe writes the entry's current
        /// value back, and the setter hook must stage exactly that value. The probe then reads
        /// Value, and the getter hook must mark the probe entry as hit. Hooks count as verified
        /// only when no type fails, which is also true when there are no owned entries.
        /// </summary>
        private void VerifyConfigValueAccessors()
        {
            var probeSet = RequireMethod(typeof(ZendeTraPlugin), "ProbeConfigValueSet", null);
            var probeGet = RequireMethod(typeof(ZendeTraPlugin), "ProbeConfigValueGet", null);
            var failures = new List<string>();
            var verified = 0;

            foreach (var entry in GcoOwnedConfigEntries.GroupBy(setting => setting.SettingType).Select(group => group.First()))
            {
                StagedPresetValues.Clear();
                PresetValueStagingActive = true;
                ConfigGetterProbeEntry = entry;
                ConfigGetterProbeHit = false;
                string? failure;
                try
                {
                    var written = probeSet.MakeGenericMethod(entry.SettingType).Invoke(null, new object[] { entry });
                    var staged = StagedPresetValues.TryGetValue(entry, out var stagedValue) && Equals(stagedValue, written);
                    probeGet.MakeGenericMethod(entry.SettingType).Invoke(null, new object[] { entry });
                    failure = staged && ConfigGetterProbeHit
                        ? null
                        : !staged && !ConfigGetterProbeHit
                            ? "write and read hooks not reached"
                            : !staged
                                ? "write hook not reached"
                                : "read hook not reached";
                }
                catch (Exception ex)
                {
                    // Reflection wraps probe exceptions in TargetInvocationException, so the inner
                    // cause is reported.
                    var cause = (ex as TargetInvocationException)?.InnerException ?? ex;
                    failure = "threw " + cause.GetType().Name + ": " + cause.Message;
                }
                finally
                {
                    // Probe state is reset even on failure, so normal getter and setter calls are
                    // not left staging.
                    ConfigGetterProbeEntry = null;
                    PresetValueStagingActive = false;
                    StagedPresetValues.Clear();
                }

                if (failure == null)
                {
                    verified++;
                }
                else
                {
                    failures.Add((entry.SettingType.FullName ?? entry.SettingType.Name) + " (" + failure + ")");
                }
            }

            ConfigValueHooksVerified = failures.Count == 0;
            if (ConfigValueHooksVerified)
            {
                Logger.LogInfo(string.Format("Config value hooks verified for {0} setting types.", verified));
                return;
            }

            Logger.LogWarning(string.Format("Config value hooks failed for: {0}; verified for {1} other setting types. GCO still starts and still creates or migrates its cfg without them, but rulesets, page actions and resets are off for this session. Individual settings still work.", string.Join(", ", failures.ToArray()), verified));
        }

        /// <summary>
        /// Reads the backing value through RawTypedValue&lt;T&gt;.Field when available, so the read
        /// skips the getter postfix; otherwise it falls back to Value. Writing that same value back
        /// triggers the setter hook.
        /// </summary>
        private static object ProbeConfigValueSet<T>(ConfigEntry<T> entry)
        {
            var rawField = RawTypedValue<T>.Field;
            T value = rawField != null ? rawField(entry) : entry.Value;
            entry.Value = value;
            return value!;
        }

        private static object ProbeConfigValueGet<T>(ConfigEntry<T> entry)
        {
            return entry.Value!;
        }

        private void PatchGcoConfigFileSave()
        {
            var save = AccessTools.Method(typeof(ConfigFile), "Save");
            var prefix = AccessTools.Method(typeof(ZendeTraPlugin), "GcoConfigFileSavePrefix");
            // A missing method or a failed patch only logs a warning.
            if (save == null || prefix == null || !ApplyHarmonyPatch(save, new HarmonyMethod(prefix), null, null, null))
            {
                Logger.LogWarning("Could not hook GCO's config saves: BepInEx writes the cfg itself, in its own section order, and may save a held weapon's YAML values.");
            }
        }

        /// <summary>
        /// Harmony setter prefix where __0 is the value being assigned. Outside staging, or for
        /// entries this plugin does not own, the original setter runs. During staging the value is
        /// recorded, and PresetValueWriteThrough decides whether the real setter still runs.
        /// </summary>
        public static bool ConfigEntryPresetValueSetterPrefix<T>(ConfigEntry<T> __instance, T __0)
        {
            if (!PresetValueStagingActive || __instance == null || !GcoOwnedConfigEntries.Contains(__instance))
            {
                return true;
            }

            StagedPresetValues[__instance] = __0!;
            return PresetValueWriteThrough;
        }

        /// <summary>
        /// Harmony getter postfix. During staging it flags the probe entry and returns any staged
        /// value, so preset code reads back what it has staged. Otherwise excluded entries keep
        /// their value once their policy is ready. Inside a weapon-profile context, only the
        /// ambient override is consulted; outside one, the local player's profile override is used
        /// when any profile is active.
        /// </summary>
        public static void ConfigEntryYamlValueGetterPostfix<T>(ConfigEntry<T> __instance, ref T __result)
        {
            if (ConfigValueGetterOverlaySuppressed || __instance == null || !ConfigEntryPolicies.TryGetValue(__instance, out var policy))
            {
                return;
            }

            if (PresetValueStagingActive)
            {
                if (ReferenceEquals(__instance, ConfigGetterProbeEntry))
                {
                    ConfigGetterProbeHit = true;
                }

                if (StagedPresetValues.TryGetValue(__instance, out var staged) && staged is T stagedValue)
                {
                    __result = stagedValue;
                }

                return;
            }

            if (policy.RuntimePolicyReady && policy.WeaponProfileExcluded)
            {
                return;
            }

            if (HasWeaponProfileConfigContext())
            {
                if (TryGetAmbientWeaponProfileConfigOverride<T>(__instance, out var ambientValue))
                {
                    __result = ambientValue;
                }
            }
            else if (ActiveWeaponProfiles.Count > 0 && TryGetLocalPlayerWeaponProfileConfigOverride<T>(__instance, out var localValue))
            {
                __result = localValue;
            }
        }
    }
}
