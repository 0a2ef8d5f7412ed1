/*
 * Handles weapon profile YAML for multiplayer sync and for an in-game draft editor. Raw YAML from
 * the host is parsed and checked per prefab key, swapped in as the synced profile set, and applied
 * to the object database when it is ready; leaving sync clears that set and reloads or reapplies
 * the local profiles. The editor side lists and matches profile files, loads one into a draft with
 * newlines normalized to LF, edits values in place by scanning lines into key paths, and writes
 * the draft back in its original line-ending style. Drafts need CommitText before their Lines are
 * scanned or their Text is written, and SetYamlDraftValue and TryWriteYamlDraft both call it
 * first.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using ConditionalConfigSync;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Logger = BepInEx.Logging.Logger;

namespace ZendeTra;

public sealed partial class ZendeTraPlugin : BaseUnityPlugin
{
    /// <summary>
    /// The incoming bundle is compared with the stored raw copy. If nothing differs and no native
    /// apply is forced, the method returns before parsing, so repeated identical bundles have no
    /// effect.
    /// </summary>
    private static void ActivateSyncedWeaponProfiles(Dictionary<string, string> rawProfiles, bool forceNativeApply)
    {
        bool changed = !WeaponProfileRawYamlMatches(SyncedWeaponProfileRawYaml, rawProfiles);
        if (ShouldLogDebug("Sync", "yaml-received", 0.5f))
        {
            WriteDebugEvent(
                "Sync",
                $"YAML bundle profiles={rawProfiles.Count}, changed={changed}, " +
                $"forceNativeApply={forceNativeApply}, clientReplica={_clientMultiplayerConfigSyncActive}.");
        }
        if (DebugYamlEnabled())
        {
            Log.LogInfo(
                "[YAML] " +
                $"Activate synchronized YAML: incoming={rawProfiles.Count}, changed={changed}, " +
                $"forceNativeApply={forceNativeApply}, clientSyncActive={_clientMultiplayerConfigSyncActive}, objectDbReady={WeaponProfileObjectDbReady}.");
        }
        if (!changed && !forceNativeApply)
        {
            return;
        }

        // Every profile is parsed before anything is replaced. One invalid entry throws and leaves
        // the previous synced set and raw copy as they were.
        var parsed = new Dictionary<string, WeaponProfileDefinition>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in rawProfiles)
        {
            if (!TryParseWeaponProfileYaml(raw.Value, "<host:" + raw.Key + ">", out var profile, out var error, raw.Key, false) ||
                profile == null)
            {
                throw new InvalidDataException("Host weapon profile '" + raw.Key + "' is invalid: " + error);
            }
            // The dictionary key must name the same prefab as the YAML, ignoring case. For
            // example, key "SwordIron" with prefab "swordiron" passes, while key "SwordIron" with
            // prefab "AxeBronze" throws.
            if (!string.Equals(profile.PrefabName, raw.Key, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("Host weapon profile key/prefab mismatch for " + raw.Key + ".");
            }
            parsed[raw.Key] = profile;
        }

        ReplaceSyncedWeaponProfiles(parsed);
        // The raw copy is refreshed only after the parsed set has been installed. The comparison
        // on the next call therefore reflects what is active.
        SyncedWeaponProfileRawYaml.Clear();
        foreach (var raw in rawProfiles)
        {
            SyncedWeaponProfileRawYaml[raw.Key] = raw.Value;
        }
        // Readiness is re-read here. Profiles are pushed into the object database only when client
        // sync is active and the database is ready; otherwise they are only stored.
        WeaponProfileObjectDbReady = IsWeaponProfileObjectDbReady();
        if (_clientMultiplayerConfigSyncActive && WeaponProfileObjectDbReady)
        {
            ApplyActiveWeaponProfilesToObjectDb("host profile sync");
        }
        bool hostEnabled = _clientMultiplayerConfigSyncActive && UseYamlConfigs != null && UseYamlConfigs.Value;
        Log.LogInfo(
            $"Weapon Profile multiplayer sync {(changed ? "updated" : "refreshed")}: host YAML enabled={hostEnabled}, received {parsed.Count} enabled profile(s). Guest-local YAML files were not modified.");
    }

    private static void RestoreLocalWeaponProfilesAfterSync(string reason)
    {
        // Passing null drops the synced set. Clearing the raw copy makes the next host bundle
        // count as changed, even if it matches the last one.
        ReplaceSyncedWeaponProfiles(null);
        SyncedWeaponProfileRawYaml.Clear();
        if (GetRawLocalYamlUseEnabled())
        {
            // If the local reload fails, a reload is queued. The currently held profiles are
            // reapplied only when no files are busy and the database is ready.
            if (!ReloadLocalWeaponProfiles(true, false, "return to local YAML configs after " + reason))
            {
                QueueWeaponProfileReload(false);
                if (WeaponProfileBusyFiles == 0 && WeaponProfileObjectDbReady)
                {
                    ApplyActiveWeaponProfilesToObjectDb("restore retained local profiles after " + reason);
                }
            }
        }
        else if (WeaponProfileObjectDbReady)
        {
            ApplyActiveWeaponProfilesToObjectDb("return to local YAML-disabled state after " + reason);
        }
    }

    private static List<string> ListYamlProfileFiles()
    {
        // A missing directory or any enumeration error yields an empty list. Sorting by file name,
        // ignoring case, gives the selector and PickYamlProfileFile a stable order.
        try
        {
            return Directory.Exists(WeaponProfileDirectory)
                ? Directory.EnumerateFiles(WeaponProfileDirectory).Where(IsWeaponProfileYamlPath)
                    .OrderBy(file => Path.GetFileName(file), StringComparer.OrdinalIgnoreCase).ToList()
                : new List<string>();
        }
        catch (Exception ex)
        {
            Log.LogWarning("YAML editor could not list " + WeaponProfileDirectory + ": " + ex.Message);
            return new List<string>();
        }
    }

    private static List<string> FindYamlProfileFiles(string prefabName)
    {
        // A file matches by the trimmed, non-empty prefab key it declares, or else by its name
        // without extension. For example, "bow.yaml" declaring prefab "BowFineWood" matches
        // "BowFineWood" and not "bow".
        var matches = new List<string>();
        foreach (string file in ListYamlProfileFiles())
        {
            string sourcePrefab = Path.GetFileNameWithoutExtension(file);
            try
            {
                if (TryParseFlatYaml(ReadTextFileStable(file), out FlatYamlDocument doc, out _))
                {
                    string? declared = ReadYamlString(doc, FlatYamlDocument.Path("prefab"));
                    if (declared != null && declared.Trim().Length > 0)
                    {
                        sourcePrefab = declared.Trim();
                    }
                }
            }
            catch
            {
                // Parsing errors stay attached to the actual file instead of hiding it from the selector.
            }
            if (sourcePrefab.Equals(prefabName, StringComparison.OrdinalIgnoreCase))
            {
                matches.Add(file);
            }
        }
        return matches;
    }

    private static bool IsLoadableYamlProfileFile(string file, string prefabName)
    {
        // A local profile that is already loaded with this path and prefab is accepted without
        // rereading the file. Otherwise the file is fully parsed, and any exception means false.
        if (LocalWeaponProfiles.Values.Any(loaded =>
                loaded.SourcePath.Equals(file, StringComparison.OrdinalIgnoreCase) &&
                loaded.PrefabName.Equals(prefabName, StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }
        try
        {
            return TryParseWeaponProfileYaml(
                       ReadTextFileStable(file), file, out WeaponProfileDefinition? profile, out _, null, true) &&
                profile != null &&
                profile.PrefabName.Equals(prefabName, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    private static string? LoadedYamlProfilePrefab(string file)
    {
        // Returns the prefab of the first loaded local profile whose source path equals the file,
        // ignoring case, or null when none was loaded from it.
        return LocalWeaponProfiles.Values.FirstOrDefault(loaded =>
            loaded.SourcePath.Equals(file, StringComparison.OrdinalIgnoreCase))?.PrefabName;
    }

    private static string? PickYamlProfileFile(string prefabName, IEnumerable<string> files, string? extra = null)
    {
        // Any entry with the same full path as extra is dropped, and extra is appended last, so it
        // is offered exactly once.
        var options = files.Where(file => extra == null || !SameYamlPath(file, extra)).ToList();
        if (extra != null)
        {
            options.Add(extra);
        }
        if (options.Count == 0)
        {
            return null;
        }
        // PickWeaponProfileFiles chooses one file name for the prefab. That name is then mapped
        // back to the first option path with the same file name.
        string kept = PickWeaponProfileFiles(
            options.Select(file => (Path.GetFileName(file), prefabName)), out _)[prefabName];
        return options.First(file => Path.GetFileName(file).Equals(kept, StringComparison.OrdinalIgnoreCase));
    }

    private static bool SameYamlPath(string left, string right)
    {
        // Both paths are made absolute before comparing, so a relative path and its full form
        // count as the same file.
        return string.Equals(Path.GetFullPath(left), Path.GetFullPath(right), StringComparison.OrdinalIgnoreCase);
    }

    private static string NormalizeYamlNewlines(string text)
    {
        // CRLF is replaced before lone CR, so "a\r\nb\rc" becomes "a\nb\nc". Replacing CR first
        // would turn each CRLF into two newlines.
        return text.Replace("\r\n", "\n").Replace('\r', '\n');
    }

    private static bool TryOpenYamlDraft(string path, out YamlProfileDraft draft, out string error)
    {
        draft = null!;
        error = string.Empty;
        try
        {
            string disk = ReadTextFileStable(path);
            string normalized = NormalizeYamlNewlines(disk);
            draft = new YamlProfileDraft
            {
                FilePath = path,
                DiskText = normalized,
                CrLf = disk.Contains("\r\n"),
                Lines = normalized.Split('\n').ToList()
            };
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    private static bool TryWriteYamlDraft(YamlProfileDraft draft, out string error)
    {
        error = string.Empty;
        // Pending edits are committed before Text is read. With CrLf set, every LF is written as
        // CRLF, even where the original file mixed styles.
        draft.CommitText();
        string text = draft.Text;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(draft.FilePath)!);
            WriteTextFileReplacing(
                draft.FilePath,
                draft.CrLf ? text.Replace("\n", "\r\n") : text);
            // DiskText stores the LF form, which is the same form YamlDraftFileChanged compares
            // against after normalizing the file.
            draft.DiskText = text;
            Log.LogInfo("YAML editor saved " + draft.FilePath + ".");
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    private static bool IsExternalYamlProfilePath(string path, string directory)
    {
        try
        {
            // Only an existing profile YAML file directly inside the directory is accepted; files
            // in subfolders are rejected. Trailing separators are trimmed so the value compares
            // equal to GetDirectoryName output.
            string candidate = Path.GetFullPath(path);
            string expected = Path.GetFullPath(directory).TrimEnd(
                Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return IsWeaponProfileYamlPath(candidate) && File.Exists(candidate) &&
                string.Equals(Path.GetDirectoryName(candidate), expected, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    private static bool TryOpenYamlProfileExternally(
        string path, out string error, GcoUiLanguage language = GcoUiLanguage.English)
    {
        error = string.Empty;
        if (!IsExternalYamlProfilePath(path, WeaponProfileDirectory))
        {
            error = OnlyYamlInFolder.In(language, WeaponProfileDirectory);
            return false;
        }
        try
        {
            string full = Path.GetFullPath(path);
            // Unity's desktop launcher is the cross-platform software
            // association entry point. Keep this fallback Windows-only instead
            // of replacing our broader Mono/Linux compatibility floor.
            if (Application.platform != RuntimePlatform.WindowsPlayer)
            {
                Application.OpenURL(new Uri(full).AbsoluteUri);
                return true;
            }
            try
            {
                Process.Start(new ProcessStartInfo(full) { UseShellExecute = true })?.Dispose();
            }
            catch (Win32Exception)
            {
                Process.Start(new ProcessStartInfo("notepad.exe", "\"" + full + "\"") { UseShellExecute = true })?.Dispose();
            }
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    private static string ExternalYamlOpenedText(string path, GcoUiLanguage language = GcoUiLanguage.English)
    {
        return ExternalOpened.In(language, Path.GetFileName(path), path);
    }

    private static string ExternalYamlFailedText(string path, string error, GcoUiLanguage language = GcoUiLanguage.English)
    {
        // Trailing whitespace and periods are removed from the error before formatting, so "Access
        // denied. " becomes "Access denied".
        return ExternalFailed.In(language,
            Path.GetFileName(path),
            error.TrimEnd().TrimEnd('.'),
            path);
    }

    private static bool YamlDraftFileChanged(YamlProfileDraft draft, string shownSkipError)
    {
        string currentError;
        // When the file has no entry, TryGetValue leaves currentError null, so a null
        // shownSkipError compares equal to it. A different validation error counts as a change at
        // once.
        WeaponProfileValidationErrors.TryGetValue(draft.FileName, out currentError!);
        if (!string.Equals(currentError, shownSkipError, StringComparison.Ordinal))
        {
            return true;
        }
        try
        {
            // A missing file, or disk text that differs once normalized, counts as changed. A read
            // failure counts as unchanged.
            return !File.Exists(draft.FilePath) ||
                NormalizeYamlNewlines(ReadTextFileStable(draft.FilePath)) != draft.DiskText;
        }
        catch
        {
            return false;
        }
    }

    private static bool TryParseYamlDraft(
        YamlProfileDraft draft, out FlatYamlDocument doc,
        out WeaponProfileDefinition profile, out string error)
    {
        profile = null!;
        string text = draft.Text;
        // Parsing has two stages: the flat document serves editor field lookups, and the typed
        // profile validates the content. Either failure returns false with its error.
        if (!TryParseFlatYaml(text, out doc, out error))
        {
            return false;
        }
        if (!TryParseWeaponProfileYaml(text, draft.FilePath, out WeaponProfileDefinition? typedProfile, out error, null, true) ||
            typedProfile == null)
        {
            return false;
        }
        profile = typedProfile;
        return true;
    }

    private static bool YamlTextFits(string text)
    {
        // Only characters that are not whitespace count toward the limit, so indentation and blank
        // lines never make a text too large. Counting stops as soon as the limit is passed.
        int budget = 0;
        foreach (char ch in text)
        {
            if (!char.IsWhiteSpace(ch) && ++budget > YamlEditorTextViewLimit)
            {
                return false;
            }
        }
        return true;
    }

    // ---- Format-preserving in-place value replacement ---------------

    private static List<YamlDraftLine> ScanYamlDraft(List<string> lines)
    {
        // Each key line becomes a row holding its nesting path, at two spaces per level. Blank,
        // tab-indented, odd-indented and comment-only lines are skipped. A key with nothing after
        // its separator is a block and opens a level. For "  damage: 12" under "stats:", with the
        // colon at 6, the path is [stats, damage], ValueStart is 10 and ValueEnd is 12, so a
        // replacement keeps the indent and any trailing text.
        var rows = new List<YamlDraftLine>();
        var pathStack = new List<string>();
        for (int index = 0; index < lines.Count; ++index)
        {
            string line = lines[index];
            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }
            int indent = 0;
            while (indent < line.Length && line[indent] == ' ')
            {
                ++indent;
            }
            if (indent < line.Length && line[indent] == '\t' || indent % 2 != 0)
            {
                continue;
            }
            string text = StripYamlComment(line.Substring(indent)).TrimEnd();
            if (string.IsNullOrWhiteSpace(text))
            {
                continue;
            }
            int separator = FindYamlColon(text);
            int depth = indent / 2;
            // A line indented deeper than the open block parents allow has no parent and is
            // skipped.
            if (separator <= 0 || depth > pathStack.Count)
            {
                continue;
            }
            string? key = UnquoteYamlScalar(text.Substring(0, separator).Trim());
            if (string.IsNullOrWhiteSpace(key))
            {
                continue;
            }
            // Cutting the stack to this depth closes deeper blocks before the path is built, so a
            // sibling line does not inherit its neighbour's children.
            pathStack.RemoveRange(depth, pathStack.Count - depth);
            int valueStart = separator + 1;
            while (valueStart < text.Length && char.IsWhiteSpace(text[valueStart]))
            {
                ++valueStart;
            }
            bool block = valueStart >= text.Length;
            string[] path = new string[depth + 1];
            pathStack.CopyTo(path);
            path[depth] = key!;
            rows.Add(new YamlDraftLine(index, depth, path, block, indent + valueStart, indent + text.Length));
            if (block)
            {
                pathStack.Add(key!);
            }
        }
        return rows;
    }

    private static bool YamlPathEquals(string[] line, string[] target, int length)
    {
        // The line's path must have exactly this length and match the first length segments of
        // target, ignoring case. Target may be longer, which is how InsertYamlDraftValue finds
        // ancestors.
        if (line.Length != length || target.Length < length)
        {
            return false;
        }
        for (int index = 0; index < length; ++index)
        {
            if (!string.Equals(line[index], target[index], StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }
        return true;
    }

    private static bool YamlDraftLineMatches(string[] line, string[] target)
    {
        // For three-segment gco paths, the section and key on the line are normalized before
        // comparing, so a spelling normalized to the target's section and key still matches.
        // Target's first segment must be literally "gco".
        if (target.Length == 3 && line.Length == 3 && target[0] == "gco" &&
            line[0].Equals("gco", StringComparison.OrdinalIgnoreCase))
        {
            string? normalizedSection = NormalizeWeaponProfileGcoSection(line[1], line[2]);
            return normalizedSection!.Equals(target[1], StringComparison.OrdinalIgnoreCase) &&
                NormalizeWeaponProfileGcoKey(normalizedSection, line[2])
                    .Equals(target[2], StringComparison.OrdinalIgnoreCase);
        }
        return YamlPathEquals(line, target, target.Length);
    }

    private static void SetYamlDraftValue(YamlProfileDraft draft, string[] path, string? value)
    {
        // Only the first matching scalar line is rewritten, and only its value span, so indent,
        // key spelling and trailing text are kept. A null value writes "null" over an existing
        // line but inserts nothing when no line matches.
        draft.CommitText();
        var file = draft.Lines;
        var scan = ScanYamlDraft(file);
        string scalar = value ?? "null";
        foreach (var line in scan)
        {
            if (line.Block || !YamlDraftLineMatches(line.Path, path))
            {
                continue;
            }
            string text = file[line.Index];
            file[line.Index] = text.Substring(0, line.ValueStart) + scalar +
                text.Substring(line.ValueEnd);
            return;
        }
        if (value != null)
        {
            InsertYamlDraftValue(file, scan, path, scalar);
        }
    }

    private static void InsertYamlDraftValue(
        List<string> lines, List<YamlDraftLine> scan, string[] path, string scalar)
    {
        int parentDepth = 0;
        int parentIndex = -1;
        // The deepest existing ancestor is searched for, longest prefix first. For path [native,
        // primary, damage] where only "native:" exists, parentDepth is 1 and "  primary:" and "
        // damage: v" are inserted.
        for (int length = path.Length - 1; length >= 1 && parentIndex < 0; --length)
        {
            parentIndex = scan.FindIndex(line => YamlPathEquals(line.Path, path, length));
            if (parentIndex >= 0)
            {
                parentDepth = length;
            }
        }

        int insertAt;
        if (parentIndex >= 0)
        {
            var parent = scan[parentIndex];
            if (!parent.Block)
            {
                // A hand-written null child is converted to a block parent so
                // deeper nested entries keep YAML's structural meaning.
                string text = lines[parent.Index];
                // Text before the value and after ValueEnd is kept, and only the scalar itself is
                // removed.
                lines[parent.Index] = text.Substring(0, parent.ValueStart).TrimEnd() +
                    text.Substring(parent.ValueEnd);
            }
            // The new lines go after the parent's last descendant, found by walking the following
            // rows while they are deeper than the parent.
            insertAt = parent.Index + 1;
            for (int candidate = parentIndex + 1;
                 candidate < scan.Count && scan[candidate].Depth > parent.Depth;
                 ++candidate)
            {
                insertAt = scan[candidate].Index + 1;
            }
        }
        else if (path.Length == 1)
        {
            int firstTopLevel = scan.FindIndex(line => line.Depth == 0 && line.Block);
            int lastTopLevelScalar = scan.FindLastIndex(
                firstTopLevel < 0 ? scan.Count - 1 : firstTopLevel, line => line.Depth == 0 && !line.Block);
            insertAt = lastTopLevelScalar >= 0
                ? scan[lastTopLevelScalar].Index + 1
                : firstTopLevel >= 0 ? scan[firstTopLevel].Index : 0;
        }
        else
        {
            // A nested path with no existing ancestor goes at the end. Trailing blank lines are
            // trimmed, one blank separator is added when the file is not empty, and a final empty
            // line keeps the trailing newline.
            while (lines.Count > 0 && lines[lines.Count - 1].Length == 0)
            {
                lines.RemoveAt(lines.Count - 1);
            }
            if (lines.Count > 0)
            {
                lines.Add(string.Empty);
            }
            insertAt = lines.Count;
            lines.Add(string.Empty);
        }

        var inserted = new List<string>();
        // Missing intermediate block keys are emitted from parentDepth down, indented two spaces
        // per level, followed by the leaf with its scalar.
        for (int depth = parentDepth; depth < path.Length - 1; ++depth)
        {
            inserted.Add(new string(' ', depth * 2) + YamlEditorKey(path[depth]) + ":");
        }
        inserted.Add(new string(' ', (path.Length - 1) * 2) +
            YamlEditorKey(path[path.Length - 1]) + ": " + scalar);
        lines.InsertRange(insertAt, inserted);
    }

    private static string YamlEditorKey(string key)
    {
        return YamlNeedsQuotes(key) ? QuoteYaml(key) : key;
    }

    private static bool YamlNeedsQuotes(string text)
    {
        // Quoting applies to empty text, leading or trailing whitespace, special characters, and
        // text that reads as null.
        return text.Length == 0 || text.Trim().Length != text.Length ||
            text.IndexOfAny(YamlSpecialChars) >= 0 || IsYamlNull(text);
    }

    private static string YamlEditorScalar(object value)
    {
        // Floats keep up to six decimals in invariant culture, so 1.5f gives "1.5" and 2f gives
        // "2". Bools are written in lower case.
        string text = value switch
        {
            bool flag => flag ? "true" : "false",
            float number => number.ToString("0.######", CultureInfo.InvariantCulture),
            int number => number.ToString(CultureInfo.InvariantCulture),
            _ => FormatNativeProfileValue(value)
        };
        return YamlNeedsQuotes(text) ? QuoteYaml(text) : text;
    }

    private static string FormatYamlEditorDisplay(object? value)
    {
        // This is display text rather than YAML: null shows as "none" and bools as On or Off.
        return value switch
        {
            null => "none",
            bool flag => flag ? "On" : "Off",
            _ => FormatNativeProfileValue(value)
        };
    }

    private static string? GetYamlEditorExplicit(
        FlatYamlDocument doc,
        WeaponProfileDefinition profile,
        YamlEditorField field)
    {
        // gco and native fields are read from the typed profile's override maps, so their keys are
        // already normalized. Native maps are chosen as shared, primary, or otherwise secondary,
        // with the remaining segments joined by dots. Other paths are read from the flat document.
        string[] path = field.Path;
        if (path[0] == "gco")
        {
            return profile.GcoOverrides.TryGetValue(BuildConfigSyncPath(path[1], path[2]), out string value)
                ? value
                : null;
        }
        if (path[0] == "native")
        {
            var map = path[1] == "shared" ? profile.NativeSharedOverrides :
                path[1] == "primary" ? profile.NativePrimaryOverrides : profile.NativeSecondaryOverrides;
            return map.TryGetValue(string.Join(".", path.Skip(2)), out string value) ? value : null;
        }
        return ReadYamlString(doc, FlatYamlDocument.Path(path));
    }

    private static object YamlEditorStartValue(YamlEditorField field)
    {
        // The start value comes from the inherited value, then the first choice, then a zero value
        // for bool, int, float or Vector3, and otherwise an empty string.
        if (field.Inherited != null)
        {
            return field.Inherited;
        }
        if (field.Choices is { Length: > 0 })
        {
            return field.Choices[0];
        }
        return field.Type == typeof(bool)
            ? false
            : field.Type == typeof(int)
                ? 0
                : field.Type == typeof(float)
                    ? 0f
                    : field.Type == typeof(Vector3)
                        ? Vector3.zero
                        : (object)string.Empty;
    }

    private static bool TryParseYamlEditorInput(
        YamlEditorField field, string text, out object? value, out string error)
    {
        value = null;
        error = string.Empty;
        Type type = field.Type;
        text = text.Trim();
        // A comma is read as a decimal point for numbers, so "1,5" becomes "1.5".
        if (type == typeof(float) || type == typeof(int))
        {
            text = text.Replace(',', '.');
        }
        if (field.Entry != null)
        {
            // Config-backed fields reject values that fail to parse, are null, or are floats that
            // are not finite. They are clamped when the entry declares acceptable values.
            if (!TryParseWeaponProfileConfigValue(type, text, out object parsed) || parsed == null ||
                parsed is float number && !IsFiniteProfileFloat(number))
            {
                error = type.IsEnum
                    ? GcoText.T("expected one of its choices")
                    : ExpectedType.Format(type.Name);
                return false;
            }
            value = field.Entry.Description?.AcceptableValues is { } acceptable ? acceptable.Clamp(parsed) : parsed;
            return true;
        }
        // Native fields use the converter's own error when it gives one, and otherwise a generic
        // expected-type message.
        if (!TryConvertNativeProfileValue(type, text, out object? native, out error) || native == null)
        {
            error = string.IsNullOrEmpty(error)
                ? ExpectedType.Format(type.Name)
                : error;
            return false;
        }
        value = native;
        return true;
    }
}
