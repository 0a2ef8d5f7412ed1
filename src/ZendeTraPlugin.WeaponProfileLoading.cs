/*
 * Loads weapon profile YAML files from a folder under the BepInEx config path, checks them against
 * the game's item database, keeps one file per prefab and swaps the result into the local profile
 * set. InitializeWeaponProfiles creates the folder, installs bundled default batches and then
 * loads directly or queues a reload. QueueWeaponProfileReload and ProcessWeaponProfileReloadQueue
 * form a timed queue around ReloadLocalWeaponProfiles that retries while files are busy. Shared
 * static state (local and synced profile sets, file stamps, validation errors, the raw overlay
 * stack) is read through ActiveWeaponProfiles and cleared by ShutdownWeaponProfiles. Raw overlay
 * frames can be popped out of order, or suspended and later resumed in their stacked order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace ZendeTra
{
    public sealed partial class ZendeTraPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Collects every problem instead of stopping at the first one, and returns true only when
        /// the list stays empty. Without ObjectDB, a prefab, an ItemDrop or its shared data, item
        /// ends up null, so the prefab error is added.
        /// </summary>
        private static bool ValidateWeaponProfile(WeaponProfileDefinition profile, out List<string> errors)
        {
            errors = new List<string>();
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(profile.PrefabName) : null;
            ItemDrop itemDrop = prefab?.GetComponent<ItemDrop>();
            ItemDrop.ItemData item = itemDrop?.m_itemData;
            if (item?.m_shared == null)
                errors.Add("prefab is not registered in ObjectDB");

            // Pairs each native target (shared data, primary attack, secondary attack) with its
            // override dictionary; the label prefixes errors, e.g. "native.primary.m_foo: field
            // not found".
            foreach (var native in new (string Label, object Target, Dictionary<string, string> Values)[]
                     {
                         ("native.shared", item?.m_shared, profile.NativeSharedOverrides),
                         ("native.primary", item?.m_shared?.m_attack, profile.NativePrimaryOverrides),
                         ("native.secondary", item?.m_shared?.m_secondaryAttack, profile.NativeSecondaryOverrides)
                     })
            {
                // A missing target is only an error when overrides exist for it; an empty group
                // for an absent target passes.
                if (native.Target == null && native.Values.Count > 0)
                {
                    errors.Add(native.Label + " target is unavailable");
                    continue;
                }
                if (native.Target == null)
                    continue;
                // Each override is checked on its own, so one bad key does not hide errors in the
                // others.
                foreach (var value in native.Values)
                {
                    if (!ValidateNativeFieldOverride(native.Target, value.Key, value.Value, out string reason))
                        errors.Add(native.Label + "." + value.Key + ": " + reason);
                }
            }

            // GCO overrides and both chains are checked even when the prefab is missing;
            // ValidateAttackChain then skips its per-step template checks.
            ValidateWeaponProfileGcoOverrides(profile, profile.GcoOverrides, "gco", errors);
            ValidateAttackChain(profile, profile.PrimaryChain, "primary", errors);
            ValidateAttackChain(profile, profile.SecondaryChain, "secondary", errors);
            return errors.Count == 0;
        }

        /// <summary>
        /// Legacy paths are passed over silently; every other key must resolve through
        /// TryResolveWeaponProfileConfigValue, whose resolved outputs are discarded because only
        /// success matters here.
        /// </summary>
        private static void ValidateWeaponProfileGcoOverrides(
            WeaponProfileDefinition profile,
            Dictionary<string, string> overrides,
            string label,
            List<string> errors)
        {
            foreach (var value in overrides)
            {
                if (IsIgnoredLegacyWeaponProfilePath(value.Key))
                    continue;
                if (!TryResolveWeaponProfileConfigValue(
                        profile,
                        value.Key,
                        value.Value,
                        out _,
                        out _,
                        out string reason))
                {
                    // Keys join path segments with the U+001F control character, which is shown as
                    // " / " in the message.
                    errors.Add(label + "." + value.Key.Replace('\u001F'.ToString(), " / ") + ": " + reason);
                }
            }
        }

        /// <summary>
        /// Accepts two path shapes: a two-part damage path such as "m_damages.m_fire", or a single
        /// field name on the target. Field lookups ignore case and include non-public instance
        /// fields. The converted value is never kept; only whether conversion succeeds matters.
        /// </summary>
        private static bool ValidateNativeFieldOverride(object target, string fieldPath, string raw, out string error)
        {
            error = string.Empty;
            // The chance field is refused before the path is parsed, so any value for it fails.
            if (IsNativeStatusEffectChanceField(target.GetType(), fieldPath))
            {
                error = "use the weapon category's Effects chance controls (multiplier or per-effect percentages); raw native chance overrides are not supported";
                return false;
            }
            string[] path = fieldPath.Split('.');
            // Only m_damages and m_damagesPerLevel may use a dotted path, and both the container
            // and the component are checked by type: the container must be HitData.DamageTypes and
            // the component a float.
            if (path.Length == 2 && (path[0].Equals("m_damages", StringComparison.OrdinalIgnoreCase) || path[0].Equals("m_damagesPerLevel", StringComparison.OrdinalIgnoreCase)))
            {
                FieldInfo container = target.GetType().GetField(path[0], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.IgnoreCase);
                FieldInfo component = typeof(HitData.DamageTypes).GetField(path[1], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.IgnoreCase);
                if (container?.FieldType != typeof(HitData.DamageTypes) || component?.FieldType != typeof(float))
                {
                    error = "damage container/component was not found";
                    return false;
                }
                // AllowThousands with the invariant culture makes "1,000" parse as 1000; a value
                // that parses but fails IsFiniteProfileFloat gets the same message.
                if (!float.TryParse(raw, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out float damage) || !IsFiniteProfileFloat(damage))
                {
                    error = "expected finite float";
                    return false;
                }
                return true;
            }
            // Any other dotted path, such as "m_attack.m_speed", and a blank name end here.
            if (path.Length != 1 || string.IsNullOrWhiteSpace(path[0]))
            {
                error = "unsupported native field path";
                return false;
            }
            FieldInfo direct = target.GetType().GetField(path[0], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.IgnoreCase);
            if (direct == null)
            {
                error = "field not found";
                return false;
            }
            // Conversion rules for the field's type live in TryConvertNativeProfileValue, which
            // also fills the error.
            return TryConvertNativeProfileValue(direct.FieldType, raw, out _, out error);
        }

        /// <summary>
        /// Matches only SharedData and its subclasses, so a field of the same name on another type
        /// is not blocked here.
        /// </summary>
        private static bool IsNativeStatusEffectChanceField(Type type, string fieldName) =>
            typeof(ItemDrop.ItemData.SharedData).IsAssignableFrom(type) &&
            fieldName.Equals("m_attackStatusEffectChance", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// A disabled chain is never checked, even if it has steps; an enabled chain with no steps
        /// is one error. Step messages are numbered from 1, e.g. "secondary step2: ..." and
        /// "primary step1.gco.&lt;key&gt;: ...".
        /// </summary>
        private static void ValidateAttackChain(
            WeaponProfileDefinition profile,
            WeaponProfileAttackChain chain,
            string label,
            List<string> errors)
        {
            if (!chain.Enabled)
                return;
            if (chain.Steps.Count == 0)
            {
                errors.Add(label + " chain is enabled but has no steps");
                return;
            }
            ItemDrop.ItemData item = ObjectDB.instance?.GetItemPrefab(profile.PrefabName)?.GetComponent<ItemDrop>()?.m_itemData;
            // Without the item, step templates cannot be built; when called from
            // ValidateWeaponProfile the missing prefab has already been reported.
            if (item == null)
                return;
            for (int i = 0; i < chain.Steps.Count; i++)
            {
                WeaponProfileAttackStep step = chain.Steps[i];
                if (!TryBuildWeaponProfileTemplateAttack(profile, step, item, out _, out string reason))
                    errors.Add(label + " step" + (i + 1).ToString(CultureInfo.InvariantCulture) + ": " + reason);
                // A step's GCO overrides are checked even when its template failed, so both kinds
                // of errors show up together.
                ValidateWeaponProfileGcoOverrides(profile, step.GcoOverrides, label + " step" + (i + 1).ToString(CultureInfo.InvariantCulture) + ".gco", errors);
            }
        }

        /// <summary>
        /// Removes one frame from the shared overlay stack. When the frame is on top it is simply
        /// popped; otherwise the stack is rebuilt without it, and frames no longer applied are
        /// dropped along the way.
        /// </summary>
        private static void PopWeaponProfileRawOverlay(RawOverlayFrame frame)
        {
            if (WeaponProfileRawOverlayStack == null || WeaponProfileRawOverlayStack.Count == 0)
                return;
            if (ReferenceEquals(WeaponProfileRawOverlayStack.Peek(), frame))
            {
                WeaponProfileRawOverlayStack.Pop();
                return;
            }
            // ToArray lists the stack top first, so walking it backwards pushes the bottom first
            // and keeps the order. Example: bottom A, B, top C, popping B gives snapshot [C, B,
            // A], pushes A then C, leaving A under C.
            RawOverlayFrame[] snapshot = WeaponProfileRawOverlayStack.ToArray();
            WeaponProfileRawOverlayStack.Clear();
            for (int index = snapshot.Length - 1; index >= 0; index--)
            {
                if (ReferenceEquals(snapshot[index], frame))
                    continue;
                if (snapshot[index].IsApplied)
                    WeaponProfileRawOverlayStack.Push(snapshot[index]);
            }
        }

        /// <summary>
        /// Undoes every applied overlay and hands the frames back for
        /// ResumeWeaponProfileRawOverlays. Stack enumeration runs top first, so later overlays are
        /// restored before earlier ones. Returns null when nothing is stacked, and leaves the stack
        /// empty.
        /// </summary>
        private static List<SuspendedRawOverlay> SuspendWeaponProfileRawOverlays()
        {
            if (WeaponProfileRawOverlayStack == null || WeaponProfileRawOverlayStack.Count == 0)
                return null;
            var suspended = new List<SuspendedRawOverlay>(WeaponProfileRawOverlayStack.Count);
            foreach (RawOverlayFrame frame in WeaponProfileRawOverlayStack)
            {
                frame.Restore();
                suspended.Add(new SuspendedRawOverlay(frame));
            }
            WeaponProfileRawOverlayStack.Clear();
            suspended.Reverse(); // bottom-to-top: resume restores the stack exactly
            return suspended;
        }

        /// <summary>
        /// Pushes frames in list order, bottom first, which rebuilds the stack as it was. A frame
        /// whose Resume returns false is left out.
        /// </summary>
        private static void ResumeWeaponProfileRawOverlays(List<SuspendedRawOverlay> overlays)
        {
            if (overlays == null || overlays.Count == 0)
                return;
            // The stack may not exist yet, so it is created here before anything is pushed.
            if (WeaponProfileRawOverlayStack == null)
                WeaponProfileRawOverlayStack = new Stack<RawOverlayFrame>();
            foreach (SuspendedRawOverlay suspended in overlays)
            {
                // The stamp recorded at suspension no longer matching the frame's stamp marks the
                // frame as changed.
                if (suspended.Frame.Stamp != suspended.Stamp)
                    continue; // edited while suspended: stay vanilla until recomputed
                if (suspended.Frame.Resume())
                    WeaponProfileRawOverlayStack.Push(suspended.Frame);
            }
            // Clearing the list makes a second resume with the same list do nothing.
            overlays.Clear();
        }

        /// <summary>
        /// Returns null when the typed field accessor is unavailable, the entry is not
        /// ConfigEntry&lt;T&gt;, or the value is not a T; a null value fails the "is T" test and
        /// also gives null.
        /// </summary>
        private static RawOverrideTarget CreateRawOverrideTarget<T>(ConfigEntryBase entry, object value)
        {
            AccessTools.FieldRef<ConfigEntry<T>, T> field = RawTypedValue<T>.Field;
            return field != null && entry is ConfigEntry<T> typed && value is T typedValue
                ? new RawOverrideTarget<T>(typed, typedValue, field)
                : null;
        }

        private static string WeaponProfileDirectory =>
            Path.Combine(Paths.ConfigPath, "ZendeTra", "YAML", WeaponProfileFolderName);

        private static bool DebugYamlEnabled() => IsDebugLogChannelEnabled("YAMLConfigs");

        /// <summary>
        /// Profiles take effect only when at least one is active, the YAML setting exists and is
        /// on, and gameplay is enabled.
        /// </summary>
        private static bool WeaponProfilesEnabled => ActiveWeaponProfiles.Count > 0 && UseYamlConfigs != null && UseYamlConfigs.Value && GcoGameplayEnabled;

        /// <summary>
        /// Every failure inside is logged as a warning and never thrown to the caller.
        /// </summary>
        private static void InitializeWeaponProfiles()
        {
            try
            {
                Directory.CreateDirectory(WeaponProfileDirectory);
                TryInstallDefaultWeaponProfiles();
                if (DebugYamlEnabled())
                    Log.LogInfo("[YAML] " + string.Format(CultureInfo.InvariantCulture, "Initialize: directory='{0}', raw Use YAML Configs={1}, clientSyncActive={2}.", WeaponProfileDirectory, GetRawLocalYamlUseEnabled(), _clientMultiplayerConfigSyncActive));
                if (UseYamlConfigs != null && UseYamlConfigs.Value)
                {
                    // The startup load does not reapply runtime state; when it is incomplete (a
                    // busy file or an unreadable folder), a full reload is queued to try again.
                    if (!ReloadLocalWeaponProfiles(reapplyRuntime: false, throttleBusyFiles: false, reason: "startup"))
                        QueueWeaponProfileReload(onlyIfFilesChanged: false);
                }
                else
                {
                    if (DebugYamlEnabled())
                        Log.LogInfo("[YAML] Startup load skipped because Use YAML Configs is disabled.");
                    Log.LogInfo("YAML Configs are disabled; weapon YAML files were not loaded at startup.");
                }
                Log.LogInfo(string.Format(
                    CultureInfo.InvariantCulture,
                    "Weapon Profiles initialized at '{0}'. Loaded {1} valid local profile(s); skipped {2} file(s). Files edited outside the game reload when the game regains focus (on a server: when a player joins or the world is saved), or with gco_yaml_reload.",
                    WeaponProfileDirectory,
                    LocalWeaponProfiles.Count,
                    WeaponProfileValidationErrors.Count));
            }
            catch (Exception e)
            {
                Log.LogWarning("Weapon Profiles could not initialize: " + e.Message);
            }
        }

        /// <summary>
        /// Native overrides are restored before any profile state is cleared; after that every
        /// collection, counter and queue flag is reset, so a later start begins from empty.
        /// </summary>
        private static void ShutdownWeaponProfiles()
        {
            RestoreAllWeaponProfileNativeOverrides();
            ReplaceLocalWeaponProfiles(null);
            LocalWeaponProfileRawYaml.Clear();
            ReplaceSyncedWeaponProfiles(null);
            SyncedWeaponProfileRawYaml.Clear();
            WeaponProfileValidationErrors.Clear();
            WeaponProfileFileStamps.Clear();
            WeaponProfileBusyFiles = 0;
            WeaponProfileInstallWarnings.Clear();
            LegacyYamlValueWarnings.Clear();
            WeaponProfileObjectDbReady = false;
            WeaponProfileReloadQueued = false;
            WeaponProfileReloadOnlyIfChanged = false;
            WeaponProfileReloadRetry = 0;
            ResetWeaponProfileRuntimeState();
        }

        /// <summary>
        /// A null sequence just clears the set; a repeated key keeps the last value. Gear
        /// identities are invalidated on every call, including a clear.
        /// </summary>
        private static void ReplaceLocalWeaponProfiles(IEnumerable<KeyValuePair<string, WeaponProfileDefinition>> profiles)
        {
            LocalWeaponProfiles.Clear();
            if (profiles != null)
                foreach (var profile in profiles)
                    LocalWeaponProfiles[profile.Key] = profile.Value;
            InvalidateGearIdentities();
        }

        /// <summary>
        /// Same as the local version, but for profiles received through multiplayer sync.
        /// </summary>
        private static void ReplaceSyncedWeaponProfiles(IEnumerable<KeyValuePair<string, WeaponProfileDefinition>> profiles)
        {
            SyncedWeaponProfiles.Clear();
            if (profiles != null)
                foreach (var profile in profiles)
                    SyncedWeaponProfiles[profile.Key] = profile.Value;
            InvalidateGearIdentities();
        }

        private static bool IsWeaponProfileYamlPath(string path)
        {
            // A null path counts as empty and so is not YAML; the extension check ignores case, so
            // ".YML" matches.
            string extension = Path.GetExtension(path ?? string.Empty);
            return extension.Equals(".yml", StringComparison.OrdinalIgnoreCase) ||
                   extension.Equals(".yaml", StringComparison.OrdinalIgnoreCase);
        }

        private static void QueueWeaponProfileReload(bool onlyIfFilesChanged = false)
        {
            // A forced reload already queued is not downgraded to a
            // changed-files check.
            WeaponProfileReloadOnlyIfChanged = onlyIfFilesChanged
                && (!WeaponProfileReloadQueued || WeaponProfileReloadOnlyIfChanged);
            WeaponProfileReloadQueued = true;
            // A new request starts a fresh retry budget for ProcessWeaponProfileReloadQueue.
            WeaponProfileReloadRetry = 0;
            // Stopwatch.Frequency / 5 ticks is 0.2 s from now; each new request pushes the time
            // back, so a burst of events ends in one reload.
            WeaponProfileReloadDueTimestamp = Stopwatch.GetTimestamp() + Stopwatch.Frequency / 5L;
        }

        /// <summary>
        /// Only a server with the local YAML setting on queues anything, and it only asks for a
        /// changed-files check.
        /// </summary>
        private static void QueueServerWeaponProfileCheck(ZNet zNet)
        {
            if (zNet != null && zNet.IsServer() && GetRawLocalYamlUseEnabled())
                QueueWeaponProfileReload(onlyIfFilesChanged: true);
        }

        /// <summary>
        /// Runs a queued reload once its due time has passed. Flags are cleared before the work, so
        /// a request made during the reload queues a new one. An incomplete reload is retried up to
        /// three more times, four reloads at most.
        /// </summary>
        private static void ProcessWeaponProfileReloadQueue()
        {
            if (!WeaponProfileReloadQueued || Stopwatch.GetTimestamp() < WeaponProfileReloadDueTimestamp)
                return;
            WeaponProfileReloadQueued = false;
            bool onlyIfFilesChanged = WeaponProfileReloadOnlyIfChanged;
            WeaponProfileReloadOnlyIfChanged = false;
            int attempts = WeaponProfileReloadRetry;
            // While YAML is off or the client uses synced profiles, the queued reload is dropped,
            // but the config menu's editor is still refreshed.
            if (!GetRawLocalYamlUseEnabled() || _clientMultiplayerConfigSyncActive)
            {
                if (DebugYamlEnabled())
                    Log.LogInfo("[YAML] " + string.Format(
                        CultureInfo.InvariantCulture,
                        "Queued file reload ignored: rawEnabled={0}, clientSyncActive={1}.",
                        GetRawLocalYamlUseEnabled(),
                        _clientMultiplayerConfigSyncActive));
                RefreshConfigMenuYamlEditor();
                return;
            }
            // When the folder still matches the stamps from the last load, nothing is read at all.
            if (onlyIfFilesChanged && WeaponProfileFilesMatchLastLoad(WeaponProfileDirectory, WeaponProfileFileStamps))
            {
                if (DebugYamlEnabled())
                    Log.LogInfo("[YAML] Changed-file check: no YAML file changed since the last reload; nothing was read.");
                return;
            }
            bool complete = ReloadLocalWeaponProfiles(
                reapplyRuntime: true,
                throttleBusyFiles: true,
                reason: "file change");
            RefreshConfigMenuYamlEditor();
            if (complete || attempts >= 3)
                return;
            // The retry runs 0.25 s later as a full reload, because the changed-only flag was
            // already cleared above.
            WeaponProfileReloadQueued = true;
            WeaponProfileReloadRetry = attempts + 1;
            WeaponProfileReloadDueTimestamp = Stopwatch.GetTimestamp() + Stopwatch.Frequency / 4L;
        }

        // true iff the folder still holds exactly the files (names, sizes,
        // write times) the last load scanned — additions, removals and edits
        // all disturb it. Only as good as the filesystem's write timestamps.
        private static bool WeaponProfileFilesMatchLastLoad(
            string directory,
            Dictionary<string, (long Length, DateTime LastWriteUtc)> stamps)
        {
            try
            {
                int count = 0;
                foreach (FileInfo file in new DirectoryInfo(directory).EnumerateFiles("*.*", SearchOption.TopDirectoryOnly))
                {
                    // Non-YAML files are ignored both here and in the stamps, so they never count
                    // as changes.
                    if (!IsWeaponProfileYamlPath(file.Name))
                        continue;
                    count++;
                    if (!stamps.TryGetValue(file.Name, out var stamp) ||
                        stamp.Length != file.Length ||
                        stamp.LastWriteUtc != file.LastWriteTimeUtc)
                        return false;
                }
                // The count detects removed files: three stamps but only two matching files on
                // disk gives false.
                return count == stamps.Count;
            }
            catch
            {
                // Any error while listing counts as a change, so the next step does a real reload.
                return false;
            }
        }
        /// <summary>
        /// Clients under multiplayer config sync read the synced set; everyone else reads the local
        /// one.
        /// </summary>
        private static IReadOnlyDictionary<string, WeaponProfileDefinition> ActiveWeaponProfiles => _clientMultiplayerConfigSyncActive ? SyncedWeaponProfiles : LocalWeaponProfiles;

        /// <summary>
        /// Reads every YAML file of the profile folder and replaces the local profile set. A folder
        /// that cannot be listed keeps every previous profile and returns false. A busy file keeps
        /// the profile it gave last time, is counted in WeaponProfileBusyFiles and makes the reload
        /// incomplete (false), so the callers retry. Unparsable, invalid and shadowed files are
        /// skipped into WeaponProfileValidationErrors, keyed by file name. reapplyRuntime applies
        /// the new set to ObjectDB and publishes it; throttleBusyFiles rate-limits the busy-file
        /// warning for repeated automatic reloads.
        /// </summary>
        private static bool ReloadLocalWeaponProfiles(bool reapplyRuntime, bool throttleBusyFiles, string reason)
        {
            List<FileInfo> files;
            try
            {
                Directory.CreateDirectory(WeaponProfileDirectory);
                // Sorting by name, ignoring case, fixes the order in which files are read and
                // errors are collected.
                files = new DirectoryInfo(WeaponProfileDirectory).EnumerateFiles("*.*", SearchOption.TopDirectoryOnly)
                    .Where(file => IsWeaponProfileYamlPath(file.Name))
                    .OrderBy(file => file.Name, StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }
            catch (Exception e)
            {
                WeaponProfileLastReload = e.Message;
                Log.LogWarning("Weapon YAML reload (" + reason + ") could not read '" + WeaponProfileDirectory + "'; the previous profiles were kept. " + e.Message);
                return false;
            }

            // Validation needs the item database; before it exists, files are only parsed and the
            // native checks wait for ApplyActiveWeaponProfilesToObjectDb.
            bool validate = IsWeaponProfileObjectDbReady();
            var parsed = new Dictionary<string, WeaponProfileDefinition>(StringComparer.OrdinalIgnoreCase);
            var candidates = new List<(string FileName, string Prefab)>();
            var errors = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var stamps = new Dictionary<string, (long, DateTime)>(StringComparer.OrdinalIgnoreCase);
            int busy = 0;
            foreach (FileInfo file in files)
            {
                string yaml;
                try
                {
                    yaml = ReadTextFileStable(file.FullName);
                }
                catch (IOException e) when (!(e is FileNotFoundException) && !(e is DirectoryNotFoundException))
                {
                    busy++;
                    if (!throttleBusyFiles || TryBeginDebugLog("yaml:busy:" + file.Name, 5f))
                        Log.LogWarning("Weapon YAML file '" + file.Name + "' is busy and is read again later: " + e.Message);
                    // No stamp is kept, so the changed-file check reads the file again.
                    WeaponProfileDefinition previous = LocalWeaponProfiles.Values.FirstOrDefault(profile =>
                        profile.SourcePath.Equals(file.FullName, StringComparison.OrdinalIgnoreCase));
                    // The previous profile is found by its source path, so a busy file keeps what
                    // it gave last time instead of dropping out.
                    if (previous != null)
                    {
                        parsed[file.Name] = previous;
                        candidates.Add((file.Name, previous.PrefabName));
                    }
                    continue;
                }
                catch (Exception e)
                {
                    // Other read failures record an error and no stamp, so the next changed-files
                    // check reads the file again.
                    errors[file.Name] = "could not be read: " + e.Message;
                    continue;
                }
                // The stamp is taken before parsing, so a file that fails to parse or validate is
                // not read again by the changed-files check until it changes.
                stamps[file.Name] = (file.Length, file.LastWriteTimeUtc);

                // A parse that reports success but yields no definition is treated as a failure.
                if (!TryParseWeaponProfileYaml(yaml, file.FullName, out WeaponProfileDefinition profileDefinition, out string error) || profileDefinition == null)
                {
                    errors[file.Name] = error;
                    continue;
                }
                // With ObjectDB not ready, validate is false and parsed profiles are accepted
                // unchecked.
                if (validate && !ValidateWeaponProfile(profileDefinition, out List<string> issues))
                {
                    errors[file.Name] = string.Join("; ", issues);
                    continue;
                }
                parsed[file.Name] = profileDefinition;
                candidates.Add((file.Name, profileDefinition.PrefabName));
            }

            // kept maps prefab to file name; each shadowed file turns into an error naming the
            // file that won.
            Dictionary<string, string> kept = PickWeaponProfileFiles(candidates, out List<(string FileName, string Prefab, string Kept)> shadowed);
            foreach ((string fileName, string prefab, string keptFile) in shadowed)
                errors[fileName] = "also holds " + prefab + "; GCO loads " + keptFile + " and skips this file";

            // The profile set ends up keyed by prefab name, while errors and stamps stay keyed by
            // file name.
            ReplaceLocalWeaponProfiles(kept.Select(pair => new KeyValuePair<string, WeaponProfileDefinition>(pair.Key, parsed[pair.Value])));
            LocalWeaponProfileRawYaml.Clear();
            foreach (KeyValuePair<string, WeaponProfileDefinition> pair in LocalWeaponProfiles)
                LocalWeaponProfileRawYaml[pair.Key] = pair.Value.RawYaml;
            // Errors are replaced wholesale and logged again on every reload, not only when they
            // are new.
            WeaponProfileValidationErrors.Clear();
            foreach (KeyValuePair<string, string> pair in errors)
            {
                WeaponProfileValidationErrors[pair.Key] = pair.Value;
                Log.LogWarning("Weapon YAML file '" + pair.Key + "' skipped: " + pair.Value);
            }
            // Busy files have no stamp here, which makes the next changed-files check fail and
            // reread them.
            WeaponProfileFileStamps.Clear();
            foreach (KeyValuePair<string, (long, DateTime)> pair in stamps)
                WeaponProfileFileStamps[pair.Key] = pair.Value;
            WeaponProfileBusyFiles = busy;
            WeaponProfileLastReload = string.Format(
                CultureInfo.InvariantCulture,
                "{0}: {1} profile(s), {2} skipped, {3} busy",
                reason,
                LocalWeaponProfiles.Count,
                errors.Count,
                busy);
            if (DebugYamlEnabled())
                Log.LogInfo("[YAML] Reload " + WeaponProfileLastReload + ", reapplyRuntime=" + reapplyRuntime + ".");

            if (reapplyRuntime)
            {
                RefreshWeaponProfileNativeActivationIfReady(reason);
                PublishConditionalWeaponProfiles();
            }
            // Parse, validation and read errors still count as complete; only busy files make this
            // false.
            return busy == 0;
        }

        /// <summary>
        /// Reads a whole text file while another program may still be writing it. The file is
        /// opened shared and read until two reads in a row agree; a file that keeps changing over
        /// three reads throws an IOException, which the reload counts as busy.
        /// </summary>
        private static string ReadTextFileStable(string path)
        {
            string previous = null;
            // The first read only sets the baseline. Example: reads giving A, B, B return B on the
            // third read; A, B, C throw.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                string text;
                // FileShare.ReadWrite | Delete lets the file be opened while another program still
                // holds it open for writing.
                using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (StreamReader reader = new StreamReader(stream, new UTF8Encoding(false), true))
                    text = reader.ReadToEnd();
                if (previous != null && string.Equals(previous, text, StringComparison.Ordinal))
                    return text;
                previous = text;
            }
            throw new IOException("'" + path + "' kept changing while it was read.");
        }

        /// <summary>
        /// Chooses one file per prefab among (file name, prefab) pairs and returns prefab to file
        /// name. The file named after its prefab wins; otherwise the first name in
        /// case-insensitive order does. The other files for the same prefab come back in shadowed
        /// with the file that was kept.
        /// </summary>
        private static Dictionary<string, string> PickWeaponProfileFiles(
            IEnumerable<(string FileName, string Prefab)> files,
            out List<(string FileName, string Prefab, string Kept)> shadowed)
        {
            var kept = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            shadowed = new List<(string FileName, string Prefab, string Kept)>();
            // Prefabs are grouped ignoring case, so "SwordIron" and "swordiron" compete for one
            // slot.
            foreach (var group in files.GroupBy(file => file.Prefab, StringComparer.OrdinalIgnoreCase))
            {
                // A file named after its prefab sorts first, then names ignoring case, then by
                // exact ordinal order for names that differ only in case. Example: for prefab Foo,
                // "Foo.yaml" beats "Foo.yml" ('a' before 'm'), and both beat "a.yml".
                var ordered = group
                    .OrderBy(file => Path.GetFileNameWithoutExtension(file.FileName).Equals(group.Key, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                    .ThenBy(file => file.FileName, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(file => file.FileName, StringComparer.Ordinal)
                    .ToList();
                kept[group.Key] = ordered[0].FileName;
                for (int i = 1; i < ordered.Count; i++)
                    shadowed.Add((ordered[i].FileName, group.Key, ordered[0].FileName));
            }
            return kept;
        }

        private static void TryInstallDefaultWeaponProfiles()
        {
            try
            {
                InstallDefaultWeaponProfiles(WeaponProfileDirectory);
            }
            catch (Exception e)
            {
                // A filesystem or encoding failure before/while installing defaults must
                // never delete, truncate, or overwrite existing user weapon profiles - just report it.
                if (WeaponProfileInstallWarnings.Add(e.Message))
                    Log.LogWarning("Bundled weapon YAML could not be installed; existing files were preserved. " + e.Message);
            }
        }

        private static void InstallDefaultWeaponProfiles(string directory)
        {
            foreach ((string markerName, string batchPrefix, bool firstStartupOnly) in DefaultWeaponProfileBatches)
            {
                // A first-startup-only batch is installed only when the plugin instance exists and
                // no config file existed at startup.
                if (firstStartupOnly && (Instance == null || Instance._startupHadExistingConfigFile))
                    continue;
                InstallDefaultWeaponProfileBatch(directory, markerName, batchPrefix);
            }
        }

        // The longest batch prefix (ordinal) the file name starts with, or
        // empty when none matches.
        private static string DefaultWeaponProfileBatchOf(string fileName) =>
            DefaultWeaponProfileBatches.Select(batch => batch.Item2)
                .Where(batchPrefix => batchPrefix.Length > 0 && fileName.StartsWith(batchPrefix, StringComparison.Ordinal))
                .OrderByDescending(batchPrefix => batchPrefix.Length)
                .FirstOrDefault() ?? string.Empty;

        private static void InstallDefaultWeaponProfileBatch(string directory, string markerName, string batchPrefix)
        {
            // The marker file makes each batch one-time: once it exists, the batch is skipped even
            // if its files were deleted.
            string marker = Path.Combine(directory, markerName);
            if (File.Exists(marker))
                return;

            Assembly assembly = typeof(ZendeTraPlugin).Assembly;
            // Takes bundled resources with the resource prefix and an exact ".yml" ending whose
            // longest matching batch prefix is this batch's prefix. With prefixes "A" and "AB",
            // "ABC.yml" belongs only to "AB"; a batch with an empty prefix gets the files that
            // match none.
            string[] defaultResources = assembly.GetManifestResourceNames()
                .Where(name => name.StartsWith(DefaultWeaponProfileResourcePrefix, StringComparison.Ordinal) &&
                               name.EndsWith(".yml", StringComparison.Ordinal) &&
                               DefaultWeaponProfileBatchOf(name.Substring(DefaultWeaponProfileResourcePrefix.Length)) == batchPrefix)
                .OrderBy(name => name, StringComparer.Ordinal)
                .ToArray();
            // This throws to TryInstallDefaultWeaponProfiles, and because the marker is not
            // written, the batch is tried again next time.
            if (defaultResources.Length == 0)
                throw new InvalidDataException("Bundled weapon profile defaults are missing from the plugin.");

            // Dedup by prefab name AND by filename: a file the user renamed
            // but kept the prefab in has the same prefab either way; a
            // rename-edit that drifted the parsed prefab from the filename
            // would otherwise be shadowed by the bundled file of the
            // original name.
            var installedPrefabs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var installedFileNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Every existing YAML file is parsed first; an unreadable or unparsable user file
            // throws before anything is copied, so the batch writes neither files nor its marker.
            foreach (string path in Directory.EnumerateFiles(directory).Where(IsWeaponProfileYamlPath))
            {
                if (!TryParseFlatYaml(ReadTextFileStable(path), out FlatYamlDocument document, out string documentError))
                    throw new InvalidDataException(Path.GetFileName(path) + ": " + documentError);
                // The prefab comes from the file's "prefab" key, falling back to the file's base
                // name, and is trimmed before it is recorded.
                installedPrefabs.Add((ReadYamlString(document, FlatYamlDocument.Path("prefab")) ?? Path.GetFileNameWithoutExtension(path)).Trim());
                installedFileNames.Add(Path.GetFileNameWithoutExtension(path));
            }

            int installed = 0;
            foreach (string resource in defaultResources)
            {
                string fileName = resource.Substring(DefaultWeaponProfileResourcePrefix.Length);
                string prefabBase = Path.GetFileNameWithoutExtension(fileName);
                // A bundled file is skipped when its base name matches an existing prefab or file
                // base name, ignoring case; e.g. a user "foo.yaml" blocks a bundled "Foo.yml".
                if (installedPrefabs.Contains(prefabBase) || installedFileNames.Contains(prefabBase))
                    continue;

                using (Stream source = assembly.GetManifestResourceStream(resource))
                using (FileStream destination = new FileStream(Path.Combine(directory, fileName), FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    source.CopyTo(destination);
                    installed++;
                }
            }

            // The marker is written only after every copy succeeded, even when nothing needed
            // installing.
            File.WriteAllText(
                marker,
                "Default weapon profiles installed. Existing profiles were preserved.\n",
                new UTF8Encoding(false));
            Log.LogInfo(string.Format(CultureInfo.InvariantCulture, "Installed {0} default weapon YAML profile(s) ({1}); existing profiles were preserved.", installed, markerName));
        }
    }
}
