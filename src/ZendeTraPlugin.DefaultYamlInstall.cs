/*
 * Plans and performs the install of weapon profile YAML files bundled as embedded resources, and
 * provides console commands that show and validate active weapon profiles. PlanDefaultYamlInstall
 * scans the profile directory and maps each YAML file to the prefab it names. It then pairs each
 * bundled resource with a target and gives it an action: Create, Overwrite, Unchanged, Blocked or
 * Failed. InstallDefaultYaml builds that plan again and writes only the Create and Overwrite
 * items, keeping a .bak copy of each overwritten file, then reloads local profiles if the plan
 * reports writes. The Describe methods turn the same plan into the confirmation question, the
 * preview and the result text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace ZendeTra
{
    public sealed partial class ZendeTraPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Prints a summary line of counts for one active profile. Each GCO override is then marked
        /// COMPILED when its synced config entry has a typed override, NOT-COMPILED when the entry
        /// exists but has none, and UNKNOWN when no synced entry matches the key. Native overrides
        /// follow, section by section. With no argument the held weapon is used.
        /// </summary>
        static void WeaponProfileShowCommand(Terminal.ConsoleEventArgs args)
        {
            // Without an argument the token is "held", which resolves the local player's current
            // weapon; any other token is looked up as a prefab name.
            if (!TryResolveProfileCommandPrefab(args.Length > 1 ? args[1] : "held", out GameObject prefab, out _,
                    out string error) || prefab == null)
            {
                args.Context.AddString("Could not resolve weapon: " + error);
                return;
            }

            // Profiles are keyed by the prefab's name, so an item resolved through its drop prefab
            // is looked up under that prefab's name.
            if (!TryGetActiveWeaponProfile(prefab.name, out WeaponProfileDefinition profile))
            {
                args.Context.AddString(prefab.name + " has no active GCO weapon profile.");
                return;
            }

            args.Context.AddString(
                $"{profile.PrefabName}: source='{profile.SourcePath}', enabled={profile.Enabled}, categoryOverride={profile.CategoryOverride?.ToString() ?? "null"}, gcoOverrides={profile.GcoOverrides.Count}, nativeShared={profile.NativeSharedOverrides.Count}, nativePrimary={profile.NativePrimaryOverrides.Count}, nativeSecondary={profile.NativeSecondaryOverrides.Count}, primarySteps={profile.PrimaryChain.Steps.Count}, secondarySteps={profile.SecondaryChain.Steps.Count}.");
            // Each list is sorted case-insensitively by key, so repeated runs print overrides in
            // the same order.
            foreach (KeyValuePair<string, string> gco in profile.GcoOverrides.OrderBy(p => p.Key, StringComparer.OrdinalIgnoreCase))
            {
                // Keys join their path segments with the U+001F separator, which is shown here as
                // " / " for reading.
                string displayKey = gco.Key.Replace("\u001F", " / ");
                string state = GcoConfigSyncEntries.TryGetValue(gco.Key, out ConfigEntryBase entry) && entry != null
                    ? profile.TypedGcoOverrides.ContainsKey(entry) ? "COMPILED" : "NOT-COMPILED (see gco_yaml_diagnose)"
                    : "UNKNOWN";
                args.Context.AddString("  GCO " + state + ": " + displayKey + " = " + gco.Value);
            }

            foreach (KeyValuePair<string, string> native in profile.NativeSharedOverrides.OrderBy(p => p.Key, StringComparer.OrdinalIgnoreCase))
                args.Context.AddString("  native.shared: " + native.Key + " = " + native.Value);
            foreach (KeyValuePair<string, string> native in profile.NativePrimaryOverrides.OrderBy(p => p.Key, StringComparer.OrdinalIgnoreCase))
                args.Context.AddString("  native.primary: " + native.Key + " = " + native.Value);
            foreach (KeyValuePair<string, string> native in profile.NativeSecondaryOverrides.OrderBy(p => p.Key, StringComparer.OrdinalIgnoreCase))
                args.Context.AddString("  native.secondary: " + native.Key + " = " + native.Value);
        }

        /// <summary>
        /// The argument is either "all" (the default) or a weapon token. Each invalid profile
        /// prints at most its first eight errors, and a final line gives the valid and invalid
        /// totals.
        /// </summary>
        static void WeaponProfileValidateCommand(Terminal.ConsoleEventArgs args)
        {
            string token = args.Length > 1 ? args[1] : "all";
            IEnumerable<WeaponProfileDefinition> selected = ActiveWeaponProfiles.Values;
            if (!token.Equals("all", StringComparison.OrdinalIgnoreCase))
            {
                if (!TryResolveProfileCommandPrefab(token, out GameObject prefab, out _, out string error) || prefab == null)
                {
                    args.Context.AddString("Could not resolve weapon: " + error);
                    return;
                }

                // The filter is lazy; it is applied only when the sorted loop below enumerates the
                // selection.
                selected = selected.Where(p => p.PrefabName.Equals(prefab.name, StringComparison.OrdinalIgnoreCase));
            }

            int valid = 0, invalid = 0;
            foreach (WeaponProfileDefinition profile in selected.OrderBy(p => p.PrefabName, StringComparer.OrdinalIgnoreCase))
            {
                if (ValidateWeaponProfile(profile, out List<string> errors))
                {
                    valid++;
                    args.Context.AddString("OK " + profile.PrefabName);
                }
                else
                {
                    invalid++;
                    args.Context.AddString("INVALID " + profile.PrefabName + ": " + string.Join("; ", errors.Take(8)));
                }
            }

            args.Context.AddString($"Weapon Profile validation complete: {valid} valid, {invalid} invalid.");
        }


        /// <summary>
        /// The token must not be null, because Equals is called on it. On success error stays empty
        /// and item is set. For "held", the prefab comes from ObjectDB by the exact resolved name,
        /// or from the item's drop prefab when ObjectDB is absent or lacks it. Any other token must
        /// name an ObjectDB prefab that carries an ItemDrop.
        /// </summary>
        static bool TryResolveProfileCommandPrefab(string token, out GameObject prefab, out ItemDrop.ItemData item, out string error)
        {
            prefab = null;
            item = null;
            error = string.Empty;
            if (token.Equals("held", StringComparison.OrdinalIgnoreCase))
            {
                Player player = Player.m_localPlayer;
                item = player != null ? GetCurrentWeapon(player) : null;
                if (item?.m_shared == null)
                {
                    error = "no weapon is currently held";
                    return false;
                }

                if (!TryResolveExactWeaponPrefabName(item, out string prefabName))
                {
                    error = "held weapon prefab could not be resolved";
                    return false;
                }

                // ObjectDB.instance can be null, for example before a world is loaded; the
                // null-conditional makes that case fall through to m_dropPrefab.
                prefab = ObjectDB.instance?.GetItemPrefab(prefabName) ?? item.m_dropPrefab;
                if (prefab == null)
                {
                    error = "held weapon prefab is not registered";
                    return false;
                }

                return true;
            }

            prefab = ObjectDB.instance?.GetItemPrefab(token);
            item = prefab?.GetComponent<ItemDrop>()?.m_itemData;
            if (prefab == null || item == null)
            {
                error = "prefab not found in ObjectDB: " + token;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Three maps are keyed by file path, case-insensitively: prefabOf gives each file's prefab
        /// and text gives its contents. A third map, files, groups paths by prefab name. invalid
        /// collects files that neither parse nor map to a loaded profile.
        /// </summary>
        static DefaultYamlInstallPlan PlanDefaultYamlInstall(string directory)
        {
            Dictionary<string, string> prefabOf = new(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, string> text = new(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, List<string>> files = new(StringComparer.OrdinalIgnoreCase);
            List<string> invalid = new();
            if (Directory.Exists(directory))
            {
                // Files are sorted by name, so each prefab's list and the later target pick come
                // out the same from run to run.
                foreach (string file in Directory.EnumerateFiles(directory, "*.*").Where(IsWeaponProfileYamlPath)
                             .OrderBy(file => Path.GetFileName(file), StringComparer.OrdinalIgnoreCase))
                {
                    // The file name is the default prefab. A parsed, non-blank "prefab" value
                    // replaces it; for example, Axe.yml containing prefab: AxeBronze is grouped
                    // under AxeBronze.
                    string prefab = Path.GetFileNameWithoutExtension(file);
                    string onDisk = null;
                    bool valid = false;
                    // Any exception is swallowed. If the read itself failed, onDisk stays null; if
                    // parsing threw, onDisk holds the text and valid stays false.
                    try
                    {
                        onDisk = ReadTextFileStable(file);
                        if (TryParseFlatYaml(onDisk, out FlatYamlDocument document, out _))
                        {
                            valid = true;
                            string name = ReadYamlString(document, FlatYamlDocument.Path("prefab"));
                            if (name != null && name.Trim().Length > 0)
                                prefab = name.Trim();
                        }
                    }
                    catch
                    {
                    }

                    // A file that did not parse may still be known to the loader. Only when it is
                    // not known is it marked invalid, and it stays grouped under its file-name
                    // prefab.
                    if (!valid)
                    {
                        string name = LoadedYamlProfilePrefab(file);
                        if (name != null)
                            prefab = name;
                        else
                            invalid.Add(file);
                    }

                    // Every catalogued file gets an entry in text, even when the read failed. The
                    // null entry later marks a chosen target unreadable.
                    prefabOf[file] = prefab;
                    text[file] = onDisk;
                    if (!files.TryGetValue(prefab, out List<string> list))
                        files[prefab] = list = new List<string>();
                    list.Add(file);
                }
            }

            DefaultYamlInstallPlan plan = new();
            // Resources are ordered ordinally, which fixes the order of plan items and of every
            // list built from them.
            foreach (string resource in typeof(ZendeTraPlugin).Assembly.GetManifestResourceNames()
                         .Where(name => name.StartsWith(DefaultWeaponProfileResourcePrefix, StringComparison.Ordinal) &&
                                        name.EndsWith(".yml", StringComparison.Ordinal))
                         .OrderBy(name => name, StringComparer.Ordinal))
            {
                // The file name is whatever follows the prefix. For example, prefix plus "Axe.yml"
                // gives the target name "Axe.yml" and the prefab "Axe". The bundled bytes are read
                // once here and reused for both the comparison and the write.
                string fileName = resource.Substring(DefaultWeaponProfileResourcePrefix.Length);
                DefaultYamlInstallItem item = new()
                {
                    Prefab = Path.GetFileNameWithoutExtension(fileName),
                    Resource = resource,
                    Bundled = ReadDefaultWeaponProfileResource(resource)
                };
                plan.Items.Add(item);
                // No file on disk names this prefab, so the bundled file name is the target. If
                // that path is already held by a catalogued file naming another prefab
                // (BlockedByOther), or by any other existing file (BlockedByUnknown), the item is
                // blocked and nothing is written.
                if (!files.TryGetValue(item.Prefab, out List<string> targets))
                {
                    item.Target = Path.Combine(directory, fileName);
                    string other = prefabOf.Keys.FirstOrDefault(file => SameYamlPath(file, item.Target));
                    if (other != null || File.Exists(item.Target))
                    {
                        item.Action = DefaultYamlInstallAction.Blocked;
                        item.NoteKind = other != null ? DefaultYamlInstallNote.BlockedByOther : DefaultYamlInstallNote.BlockedByUnknown;
                        // The argument arrays must keep the order
                        // DescribeDefaultYamlInstallItemNote reads: file name, the other prefab if
                        // there is one, then this prefab.
                        item.NoteArgs = other != null
                            ? new[] { fileName, prefabOf[other], item.Prefab }
                            : new[] { fileName, item.Prefab };
                    }
                    else
                        item.Action = DefaultYamlInstallAction.Create;

                    continue;
                }

                // Files the loader would load for this prefab are preferred. If there are none,
                // the pick falls back to all files that claim it. The remaining files are recorded
                // in Others for a note only and are never written.
                List<string> matchingTargets = targets.Where(file => IsLoadableYamlProfileFile(file, item.Prefab)).ToList();
                item.Target = PickYamlProfileFile(item.Prefab, matchingTargets.Count > 0 ? matchingTargets : targets);
                item.Others.AddRange(targets.Where(file => !SameYamlPath(file, item.Target)));
                // A target whose read failed has null text and is marked Failed; it is not
                // compared or overwritten.
                string current = text[item.Target];
                if (current == null)
                {
                    item.Action = DefaultYamlInstallAction.Failed;
                    item.NoteKind = DefaultYamlInstallNote.TargetUnreadable;
                    item.NoteArgs = new[] { Path.GetFileName(item.Target) };
                    continue;
                }

                // Text equal to the bundled profile after normalisation counts as Unchanged, so
                // reinstalling over an identical file writes nothing.
                item.Action = SameDefaultYamlText(current, item.Bundled)
                    ? DefaultYamlInstallAction.Unchanged
                    : DefaultYamlInstallAction.Overwrite;
            }

            // An invalid file is listed as unknown only when no bundled item has the same prefab
            // as its file-name prefab. The bool records whether the file could not be read at all.
            foreach (string file in invalid.Where(file => !plan.Items.Any(item => item.Prefab.Equals(prefabOf[file], StringComparison.OrdinalIgnoreCase))))
                plan.Unknown.Add((Path.GetFileName(file), text[file] == null));

            return plan;
        }

        /// <summary>The bundled profile exactly as shipped. Read once; the plan compares
        /// against these bytes and the install writes them, so what the admin was asked
        /// about is what lands.</summary>
        static byte[] ReadDefaultWeaponProfileResource(string resource)
        {
            using System.IO.Stream input = typeof(ZendeTraPlugin).Assembly.GetManifestResourceStream(resource)
                                           ?? throw new InvalidDataException(resource + " is missing from the plugin.");
            using MemoryStream memory = new();
            input.CopyTo(memory);
            return memory.ToArray();
        }

        /// <summary>Whether a catalogued YAML profile on disk is the file the plugin bundles
        /// (see <see cref="ReadDefaultWeaponProfileResource"/>). Both sides drop a leading
        /// byte order mark and go through the plugin's own newline normalisation.</summary>
        static bool SameDefaultYamlText(string onDisk, byte[] bundled)
        {
            // UTF8Encoding.GetString keeps a leading byte order mark as U+FEFF in the string, so
            // both sides are trimmed before comparing.
            return NormalizeYamlNewlines(onDisk.TrimStart('\ufeff')) ==
                   NormalizeYamlNewlines(new UTF8Encoding(false).GetString(bundled).TrimStart('\ufeff'));
        }

        /// <summary>Write every catalogued bundled profile: the same name is overwritten
        /// (the previous version kept as the same name plus .bak), a missing one is
        /// created. Files whose action is neither are left as they are.</summary>
        static DefaultYamlInstallPlan InstallDefaultYaml(string directory)
        {
            // The directory is created first so the plan scans an existing folder and Create
            // targets have somewhere to land.
            Directory.CreateDirectory(directory);
            // The plan is rebuilt here instead of reusing the one shown to the admin, so actions
            // reflect the directory as it is at write time.
            DefaultYamlInstallPlan plan = PlanDefaultYamlInstall(directory);
            foreach (DefaultYamlInstallItem item in plan.Items)
            {
                // Unchanged, Blocked and Failed items are skipped.
                if (item.Action is not (DefaultYamlInstallAction.Create or DefaultYamlInstallAction.Overwrite))
                    continue;
                try
                {
                    if (item.Action == DefaultYamlInstallAction.Overwrite)
                    {
                        // One backup, overwritten on each install.
                        byte[] previous;
                        // The file is opened with ReadWrite and Delete sharing, so a profile
                        // another process holds open can still be read for its backup.
                        using (FileStream source = new FileStream(item.Target, FileMode.Open, FileAccess.Read,
                                   FileShare.ReadWrite | FileShare.Delete))
                        using (MemoryStream memory = new MemoryStream())
                        {
                            source.CopyTo(memory);
                            previous = memory.ToArray();
                        }

                        string backup = item.Target + ".bak";
                        // The backup goes through a temporary file and a replace. If this step
                        // throws, the target write below is skipped, the item is marked Failed,
                        // and the original stays in place.
                        ReplaceFileWithTemporary(backup, WriteTemporaryFile(backup, stream =>
                            stream.Write(previous, 0, previous.Length)));
                    }

                    // The target is also written to a temporary file first and then swapped in,
                    // rather than being truncated in place.
                    ReplaceFileWithTemporary(item.Target, WriteTemporaryFile(item.Target, stream =>
                        stream.Write(item.Bundled, 0, item.Bundled.Length)));
                    if (DebugYamlEnabled())
                        Log.LogInfo($"[YAML] Install default YAML configs: {(item.Action == DefaultYamlInstallAction.Overwrite ? "overwrote " : "created ")}{item.Target}.");
                }
                catch (Exception e)
                {
                    // The item is switched to Failed so that counts and the "not installed" note
                    // include it. The exception message loses its trailing period so it can sit
                    // inside a sentence.
                    item.Action = DefaultYamlInstallAction.Failed;
                    item.NoteKind = DefaultYamlInstallNote.TargetWriteFailed;
                    item.NoteArgs = new[] { Path.GetFileName(item.Target), e.Message.TrimEnd().TrimEnd('.') };
                }
            }

            // Reloaded records that a reload was attempted. ReloadLoaded records whether it
            // succeeded, and the result text picks its status from both.
            if (plan.HasWrites)
            {
                plan.Reloaded = true;
                plan.ReloadLoaded = ReloadWeaponProfilesAfterLocalWrite(
                    "Install default YAML configs",
                    "guest fallback Install default YAML configs");
            }

            return plan;
        }

        /// <summary>
        /// Raw YAML use and local-file reading are requested only when local YAML is enabled and
        /// this instance is not a sync client replica; a replica also gets the guest reason. A
        /// failed reload queues a later one. The config menu editor is refreshed in both cases.
        /// </summary>
        static bool ReloadWeaponProfilesAfterLocalWrite(string reason, string guestReason)
        {
            bool guest = IsConditionalSyncClientReplica();
            bool reloaded = ReloadLocalWeaponProfiles(
                GetRawLocalYamlUseEnabled() && !guest,
                GetRawLocalYamlUseEnabled() && !guest,
                guest ? guestReason : reason);
            if (!reloaded)
                QueueWeaponProfileReload(false);

            RefreshConfigMenuYamlEditor();
            return reloaded;
        }

        /// <summary>
        /// Turns the stored note kind and arguments into localized text. The argument count per
        /// kind must match the planner: three for BlockedByOther, two for BlockedByUnknown and
        /// TargetWriteFailed, one for TargetUnreadable. An item with no note kind gives an empty
        /// string.
        /// </summary>
        static string DescribeDefaultYamlInstallItemNote(DefaultYamlInstallItem item, GcoUiLanguage language)
        {
            string[] args = item.NoteArgs;
            switch (item.NoteKind)
            {
                case DefaultYamlInstallNote.BlockedByOther:
                    return BlockedByOther.In(language, args[0], args[1], args[2]);
                case DefaultYamlInstallNote.BlockedByUnknown:
                    return BlockedByUnknown.In(language, args[0], args[1]);
                case DefaultYamlInstallNote.TargetUnreadable:
                    return TargetUnreadable.In(language, args[0]);
                case DefaultYamlInstallNote.TargetWriteFailed:
                    return TargetWriteFailed.In(language, args[0], args[1]);
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// installed is false for the question and the preview and true for the result. The
        /// YAML-off and guest notes are added only when it is false, because the result's status
        /// line reports those states.
        /// </summary>
        static List<string> DescribeDefaultYamlInstallNotes(DefaultYamlInstallPlan plan, bool installed,
            GcoUiLanguage language = GcoUiLanguage.English)
        {
            List<string> notes = new();
            foreach (DefaultYamlInstallItem item in plan.Items)
            {
                // Other files targeting the same prefab are not touched.
                foreach (string file in item.Others)
                    notes.Add(AlsoHoldsTarget.In(language, Path.GetFileName(file), item.Prefab, Path.GetFileName(item.Target)));
            }

            // Unknown files are mentioned only when at least one file would be created.
            if (plan.Count(DefaultYamlInstallAction.Create) > 0)
            {
                foreach ((string file, bool unreadable) in plan.Unknown)
                    notes.Add(unreadable ? UnknownUnreadable.In(language, file) : UnknownInvalid.In(language, file));
            }

            // All Blocked and Failed items are joined into one note with a localized separator.
            string[] notInstalled = plan.Items
                .Where(item => item.Action is DefaultYamlInstallAction.Blocked or DefaultYamlInstallAction.Failed)
                .Select(item => DescribeDefaultYamlInstallItemNote(item, language))
                .ToArray();
            if (notInstalled.Length > 0)
                notes.Add(NotInstalled.In(language, string.Join(GcoText.T(language, "; "), notInstalled)));

            // The editor works on its own loaded text, which the reload does not refresh.
            YamlProfileDraft draft = YamlEditorDraft;
            // The warning applies only to a dirty draft whose file is a Create or Overwrite
            // target, since saving that draft would replace the installed profile.
            if (draft != null && draft.Dirty &&
                plan.Items.Any(item => (item.Action == DefaultYamlInstallAction.Overwrite ||
                                       item.Action == DefaultYamlInstallAction.Create) &&
                                      SameYamlPath(item.Target, draft.FilePath)))
                notes.Add(UnsavedEdits.In(language, draft.FileName));

            if (!installed)
            {
                if (!GetRawLocalYamlUseEnabled())
                    notes.Add(GcoText.T(language, YamlOffFiles));
                if (IsConditionalSyncClientReplica())
                    notes.Add(GcoText.T(language, DefaultYamlInstallGuestNote));
            }

            return notes;
        }

        static string DescribeDefaultYamlInstallQuestion(DefaultYamlInstallPlan plan,
            GcoUiLanguage language = GcoUiLanguage.English)
        {
            // Counts fill the question in the order overwrite, create, unchanged. Each note
            // follows after a blank line.
            return InstallQuestion.In(language,
                     CountText(plan, DefaultYamlInstallAction.Overwrite),
                     CountText(plan, DefaultYamlInstallAction.Create),
                     CountText(plan, DefaultYamlInstallAction.Unchanged))
                 + string.Concat(DescribeDefaultYamlInstallNotes(plan, false, language).Select(note => "\n\n" + note));
        }

        static string CountText(DefaultYamlInstallPlan plan, DefaultYamlInstallAction action)
        {
            // InvariantCulture keeps the counts free of locale-specific formatting.
            return plan.Count(action).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>What a write would do, per file. Same plan as the write itself.</summary>
        static string DescribeDefaultYamlInstallPreview(DefaultYamlInstallPlan plan, bool console,
            GcoUiLanguage language = GcoUiLanguage.English)
        {
            List<string> parts = new();
            // With no writes, the preview says everything is up to date only when every item is
            // Unchanged. For example, five items with three unchanged and two blocked give
            // NothingToInstall with the count 3.
            if (!plan.HasWrites)
            {
                parts.Add(plan.Count(DefaultYamlInstallAction.Unchanged) != plan.Items.Count
                    ? NothingToInstall.In(language, CountText(plan, DefaultYamlInstallAction.Unchanged))
                    : AllUpToDate.In(language, plan.Items.Count.ToString(CultureInfo.InvariantCulture)));
            }
            else
            {
                parts.Add($"Install default YAML configs would overwrite {plan.Count(DefaultYamlInstallAction.Overwrite)} file(s) (each previous version kept as the same name plus .bak), " +
                          $"create {plan.Count(DefaultYamlInstallAction.Create)} and leave {plan.Count(DefaultYamlInstallAction.Unchanged)} as they are (already the default). Other files are not touched.");
                (DefaultYamlInstallAction action, string label)[] show =
                {
                    (DefaultYamlInstallAction.Overwrite, "Overwrite: "),
                    (DefaultYamlInstallAction.Create, "Create: ")
                };
                foreach ((DefaultYamlInstallAction action, string label) in show)
                {
                    // Target file names are listed per action, overwrites first, in plan order.
                    string[] names = plan.Items.Where(item => item.Action == action).Select(item => Path.GetFileName(item.Target)).ToArray();
                    if (names.Length > 0)
                        parts.Add(label + string.Join(", ", names));
                }
            }

            parts.AddRange(DescribeDefaultYamlInstallNotes(plan, false, language));
            // The confirm hint appears only in the console and only when something would be
            // written. Console output joins parts with single newlines, the menu with blank lines.
            if (console && plan.HasWrites)
                parts.Add("Run gco_yaml_installdefaults confirm to install.");
            return string.Join(console ? "\n" : "\n\n", parts);
        }

        static string DescribeDefaultYamlInstallResult(DefaultYamlInstallPlan plan,
            GcoUiLanguage language = GcoUiLanguage.English)
        {
            // Without a reload, nothing was written, so only the unchanged count is reported; the
            // notes are still appended.
            string message = plan.Reloaded
                ? Installed.In(language,
                    CountText(plan, DefaultYamlInstallAction.Overwrite),
                    CountText(plan, DefaultYamlInstallAction.Create),
                    CountText(plan, DefaultYamlInstallAction.Unchanged))
                : NothingWritten.In(language, CountText(plan, DefaultYamlInstallAction.Unchanged));
            foreach (string note in DescribeDefaultYamlInstallNotes(plan, true, language))
                message = GcoText.JoinSentences(language, message, note);

            if (!plan.Reloaded)
                return message;

            string status;
            // These counts are read from the state the reload just left behind.
            int errors = WeaponProfileValidationErrors.Count;
            bool busy = WeaponProfileBusyFiles > 0;
            string loaded = LocalWeaponProfiles.Count.ToString(CultureInfo.InvariantCulture);
            string invalid = errors.ToString(CultureInfo.InvariantCulture);
            // Status is chosen in priority order: YAML off, guest replica, a failed reload with no
            // busy files (the previous profiles are kept), then reload lines with an invalid
            // count, and finally plain reload lines. Each reload line has a busy-files variant.
            if (!GetRawLocalYamlUseEnabled())
                status = GcoText.T(language, YamlOffFiles);
            else if (IsConditionalSyncClientReplica())
                status = GcoText.T(language, DefaultYamlInstallGuestNote);
            else if (!plan.ReloadLoaded && !busy)
                status = KeptPrevious.In(language, WeaponProfileLastReload);
            else if (errors > 0)
                status = busy ? ReloadedFilesBusy.In(language, loaded, invalid) : ReloadedFiles.In(language, loaded, invalid);
            else
                status = busy ? ReloadedBusy.In(language, loaded) : Reloaded.In(language, loaded);
            return GcoText.JoinSentences(language, message, status);
        }
    }
}
