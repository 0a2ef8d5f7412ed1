/*
 * Keeps the plugin's cfg file and its in-game settings menu in step. Setting changes only mark a
 * save as pending, and FlushGcoConfigSave later writes every bound and orphaned row at once,
 * through a temporary-file swap, an in-place write or BepInEx's own Save. On failure it keeps the
 * save pending and arms a half-second retry. The menu opens from a hotkey or a console command and
 * hides Valheim's main or Esc menu while it is showing. Harmony patches make Valheim treat it as a
 * visible menu, and it can pause the game. Any exception from the view goes to AbandonConfigMenu,
 * which drops the view so the next open builds a fresh one.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using ConditionalConfigSync;
using ZendeTra;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ZendeTra
{
    public sealed partial class ZendeTraPlugin
    {
        /// <summary>
        /// Returns true when no save is pending or the write succeeds, and false when it fails. The
        /// pending flag and request count are cleared before writing and put back on failure, so a
        /// failed save is never lost unless final is set. With final set, the error is logged and
        /// the save stays dropped, because there is no later flush to retry it.
        /// </summary>
        private static bool FlushGcoConfigSave(bool final = false)
        {
            if (!_configSavePending || Instance == null) return true;
            _configSavePending = false;
            _configSaveTimerArmed = false;
            int requests = _configSaveRequests;
            _configSaveRequests = 0;

            try
            {
                // The first ordinary attempt only tries the temporary-file swap. After any earlier
                // failure, once a swap has been blocked, or on the final flush, an in-place write
                // is allowed as the fallback.
                Instance.WriteGcoConfigFile(inPlaceFallback: final || _configSaveFailures > 0 || _configSaveSwapBlocked);
                // A success resets the failure count, so the next failure again gets the short
                // timed retry.
                _configSaveFailures = 0;
                if (IsDebugLogChannelEnabled("Configuration"))
                    WriteDebugEvent("Configuration", $"Saved the cfg ({requests} save request(s)).");
                return true;
            }
            catch (Exception ex)
            {
                _configSaveFailures++;
                string fileName = Path.GetFileName(Instance.Config.ConfigFilePath);
                if (final)
                {
                    Log.LogError($"Could not save {fileName}: {ex.Message}. The last setting changes were not saved.");
                    return false;
                }

                // Only the first two failures in a row are logged, so a file that stays locked
                // does not flood the log. The wording matches what happens next: the first failure
                // retries shortly, and later ones wait for the next trigger.
                if (_configSaveFailures <= 2)
                    Log.LogWarning($"Could not save {fileName}: {ex.Message}. GCO tries again {(_configSaveFailures == 1 ? "shortly" : "at the next change, when the GCO menu closes and at quit")}.");
                _configSavePending = true;
                _configSaveRequests = requests;
                // Only the first failure arms the timer. Example: with Stopwatch.Frequency at
                // 10,000,000 ticks per second, the retry falls due 5,000,000 ticks after now. A
                // second failure leaves the timer unarmed, so the save waits for the next change,
                // the menu closing, or quit.
                if (_configSaveFailures == 1)
                {
                    _configSaveDueAt = Stopwatch.GetTimestamp() + (long)(Stopwatch.Frequency * 0.5);
                    _configSaveTimerArmed = true;
                }
                return false;
            }
        }

        /// <summary>
        /// Runs before every write so that retired or moved keys are not written back into the
        /// file.
        /// </summary>
        private void RemoveRetiredConfigRows()
        {
            RemoveOrphanedConfigSection(LegacyEffectApplyingSection);
            RemoveScopedPresetEntryVariants("Animation", "MoreLightningVisualEffectsOnHit");
            RemoveRetiredPrefabHitRayRangeEntries();
            RemoveRetiredSdwConfigEntries();
            RemoveRetiredSwingStaminaConfigEntries();
            RemoveRetiredStaffSummonCapEntries();
            RemoveRetiredWeaponEffectDurationEntries();
            RemoveRelocatedConfigEntries();
        }

        /// <summary>
        /// Saves and restores the previous suppression flag rather than clearing it, so a nested
        /// call keeps the outer caller's state. When the reflected orphan table, owner field or IO
        /// lock is missing, it falls back to Config.Save. That fallback writes sections in
        /// BepInEx's own order and logs a warning once per session.
        /// </summary>
        private void WriteGcoConfigFile(bool inPlaceFallback)
        {
            bool priorSuppression = ConfigValueGetterOverlaySuppressed;
            ConfigValueGetterOverlaySuppressed = true;
            try
            {
                RemoveRetiredConfigRows();
                IDictionary orphans = OrphanedConfigEntries();
                object ioLock = ConfigFileIoLockField?.GetValue(Config);
                if (orphans == null || ConfigFileOwnerField == null || ioLock == null)
                {
                    if (!_configWriterFallbackReported)
                    {
                        _configWriterFallbackReported = true;
                        Logger.LogWarning("This BepInEx build's ConfigFile differs from 5.4.23, so BepInEx writes GCO's cfg itself (sections in BepInEx's order).");
                    }
                    // The bypass flag is raised only around Config.Save and is cleared in finally
                    // even if Save throws.
                    _configSaveBypass = true;
                    try { Config.Save(); }
                    finally { _configSaveBypass = false; }
                    return;
                }

                // Holding ConfigFile's own IO lock keeps this write from overlapping a BepInEx
                // read or save of the same file.
                lock (ioLock)
                {
                    BepInPlugin owner = ConfigFileOwnerField.GetValue(Config) as BepInPlugin;
                    List<ConfigFileSection> sections = CollectConfigFileSections(orphans);
                    string destination = Config.ConfigFilePath;
                    string directory = Path.GetDirectoryName(destination);
                    if (directory != null) Directory.CreateDirectory(directory);
                    // The full text goes to a temporary file first, so a failed write leaves the
                    // existing cfg untouched until the swap.
                    string temporary = WriteTemporaryFile(destination, stream => WriteConfigFile(stream, owner, sections));
                    // Without inPlaceFallback the replace error reaches FlushGcoConfigSave, which
                    // counts it and schedules a retry.
                    try { ReplaceFileWithTemporary(destination, temporary); }
                    catch (Exception replaceException) when (inPlaceFallback)
                    {
                        // FileMode.Create truncates the destination before writing. Setting
                        // _configSaveSwapBlocked afterwards makes every later save allow this
                        // in-place path as well.
                        using (FileStream stream = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.Read))
                            WriteConfigFile(stream, owner, sections);
                        _configSaveSwapBlocked = true;
                        Logger.LogWarning($"Could not replace {Path.GetFileName(destination)} ({replaceException.Message}); wrote it in place.");
                    }
                }
            }
            finally
            {
                ConfigValueGetterOverlaySuppressed = priorSuppression;
            }
        }

        /// <summary>
        /// Bound entries come first with their current serialized values, then orphaned entries,
        /// which were read from the file but never bound, with their raw strings. Orphans carry no
        /// entry, so they are written without a description. byName keeps one section object per
        /// name, so both sources share sections.
        /// </summary>
        private List<ConfigFileSection> CollectConfigFileSections(IDictionary orphans)
        {
            var sections = new List<ConfigFileSection>();
            var byName = new Dictionary<string, ConfigFileSection>();
            foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> bindingEntry in Config)
                AddConfigFileRow(bindingEntry.Key, bindingEntry.Value, bindingEntry.Value.GetSerializedValue(), byName, sections);
            foreach (DictionaryEntry orphan in orphans)
                AddConfigFileRow((ConfigDefinition)orphan.Key, null, (string)orphan.Value, byName, sections);
            return sections;
        }

        private static void WriteConfigFile(Stream stream, BepInPlugin owner, List<ConfigFileSection> sections)
        {
            // UTF-8 without a byte-order mark and a 64 KiB buffer. leaveOpen keeps the stream
            // alive for its owner to dispose, while disposing the writer still flushes the text
            // into it.
            using (StreamWriter writer = new StreamWriter(stream, Utility.UTF8NoBom, 1 << 16, leaveOpen: true))
                WriteConfigFileText(writer, owner, sections);
        }

        private static void WriteConfigFileText(StreamWriter writer, BepInPlugin owner, List<ConfigFileSection> sections)
        {
            // The two header lines and the blank line appear only when the plugin owner could be
            // read.
            if (owner != null)
            {
                writer.WriteLine($"## Settings file was created by plugin {owner.Name} v{owner.Version}{owner.VersionExtra}");
                writer.WriteLine($"## Plugin GUID: {owner.GUID}");
                writer.WriteLine();
            }

            // LINQ OrderBy is a stable sort, so the second sort by bottom rank keeps names
            // alphabetical within each rank. Example: Alpha (rank 0), Beta (rank 1) and Gamma
            // (rank 0) come out as Alpha, Gamma, Beta.
            foreach (ConfigFileSection section in sections.OrderBy(s => s.Name).OrderBy(s => GetConfigBottomSectionRank(s.Name)))
            {
                writer.WriteLine($"[{section.Name}]");
                // Sections with a set row order sort by display order, highest first. Other
                // sections keep collection order: bound entries as enumerated, then orphans.
                IEnumerable<ConfigFileRow> rows = IsOrderedConfigRowSection(section.Name)
                    ? section.Rows.OrderByDescending(r => GetConfigKeyDisplayOrder(section.Name, r.Key))
                    : section.Rows;
                foreach (ConfigFileRow row in rows)
                {
                    writer.WriteLine();
                    // Only bound rows have a description; orphan rows print just the key and
                    // value.
                    row.Entry?.WriteDescription(writer);
                    writer.WriteLine($"{row.Key} = {row.Value}");
                }
                writer.WriteLine();
            }
        }

        private static bool ConfigMenuOpen =>
            _configMenu != null && _configMenu.IsAlive && _configMenu.IsOpen;

        /// <summary>
        /// Counts the Esc menu as open while the config menu has hidden it as well, so closing the
        /// config menu does not unpause a game that the Esc menu should keep paused.
        /// </summary>
        private static bool PauseMenuOpen =>
            Menu.instance != null &&
            (Menu.instance.m_root.gameObject.activeSelf || _configMenuHiddenMenu == Menu.instance.m_root.gameObject);

        /// <summary>
        /// The handler is removed before it is added, so calling this twice leaves a single
        /// subscription. If the m_hiddenFrames accessor is missing, the menu still works, with the
        /// Escape side effect named in the warning.
        /// </summary>
        private void PatchConfigMenuIntegration()
        {
            GcoText.Changed -= OnGcoTextChanged;
            GcoText.Changed += OnGcoTextChanged;
            try { _menuHiddenFrames = AccessTools.FieldRefAccess<Menu, int>("m_hiddenFrames"); }
            catch (Exception ex) { Logger.LogWarning("GCO config menu: Menu.m_hiddenFrames not found; Escape may also open Valheim's menu. " + ex.Message); }
            // Both IsVisible and IsActive get the same postfix, so game code that asks either one
            // sees a menu up while the config menu is open.
            PatchExactMethod(typeof(Menu), "IsVisible", Type.EmptyTypes, postfix: nameof(ConfigMenuVisiblePostfix));
            PatchExactMethod(typeof(Menu), "IsActive", Type.EmptyTypes, postfix: nameof(ConfigMenuVisiblePostfix));
            // The prefix resets Valheim's hidden-frame counter before Menu.Update runs.
            PatchExactMethod(typeof(Menu), "Update", Type.EmptyTypes, prefix: nameof(ConfigMenuMenuUpdatePrefix));
            // Runs after the start screen hides all its panels, which happens when it switches to
            // another panel.
            PatchExactMethod(typeof(FejdStartup), "HideAll", Type.EmptyTypes, postfix: nameof(ConfigMenuStartScreenSwitchPostfix));
        }

        /// <summary>
        /// Only ever turns false into true; it never hides a menu Valheim reports as visible.
        /// </summary>
        public static void ConfigMenuVisiblePostfix(ref bool __result)
        {
            if (!__result && ConfigMenuOpen) __result = true;
        }

        /// <summary>
        /// Clears the hidden-menu reference before closing. Otherwise RestoreAfterConfigMenu would
        /// turn the main menu back on over the panel the start screen just switched to. It does
        /// nothing when the config menu was opened over some other object.
        /// </summary>
        public static void ConfigMenuStartScreenSwitchPostfix(FejdStartup __instance)
        {
            try
            {
                if (ConfigMenuOpen && _configMenuHiddenMenu == __instance.m_mainMenu)
                {
                    _configMenuHiddenMenu = null;
                    CloseConfigMenu();
                }
            }
            catch (Exception ex) { Log.LogWarning("GCO config menu: could not close for the start screen's new panel. " + ex.Message); }
        }

        /// <summary>
        /// Zeroes the counter while the menu is open and on the close frame and the one after.
        /// Example: closed on frame 100, so frames 100 and 101 are zeroed and frame 102 is left
        /// alone.
        /// </summary>
        public static void ConfigMenuMenuUpdatePrefix(Menu __instance)
        {
            if (_menuHiddenFrames != null && (ConfigMenuOpen || Time.frameCount - _configMenuClosedFrame <= 1))
                _menuHiddenFrames(__instance) = 0;
        }

        /// <summary>
        /// Called every frame. A view that is no longer alive is released first, an open view is
        /// ticked, and then the hotkey toggles the menu.
        /// </summary>
        private void ProcessConfigMenuInput()
        {
            if (_configMenu != null && !_configMenu.IsAlive) ReleaseConfigMenu();
            // Captured before the key check, so a press that opens the menu cannot close it in the
            // same frame.
            bool wasOpen = ConfigMenuOpen;
            if (wasOpen)
            {
                try { _configMenu.Tick(); }
                catch (Exception ex) { AbandonConfigMenu("updating", ex); return; }
            }

            KeyCode key = ConfigMenuKey?.Value ?? KeyCode.None;
            // The hotkey is ignored while either Ctrl key is held, so Ctrl plus the key stays with
            // Valheim's HUD toggle.
            if (key == KeyCode.None || !ZInput.GetKeyDown(key) || ZInput.GetKey(KeyCode.LeftControl) || ZInput.GetKey(KeyCode.RightControl)) return;
            if (wasOpen)
            {
                // While the view reports that it blocks hotkeys, the key does not close it.
                if (_configMenu != null && !_configMenu.BlocksHotkeys) CloseConfigMenu();
            }
            else if (CanOpenConfigMenu(false)) OpenConfigMenu();
        }

        /// <summary>
        /// The console check is skipped for console calls, because the console is open when its
        /// command runs. On the start screen only the main menu panel counts. Over the Esc menu,
        /// only its top dialog with no settings, player list or feedback window counts. In game, no
        /// inventory, map, store, build menu or radial may be open.
        /// </summary>
        private static bool CanOpenConfigMenu(bool fromConsole)
        {
            if (TextInput.IsVisible() || UnifiedPopup.IsVisible() || (!fromConsole && Console.IsVisible()) ||
                (Chat.instance != null && Chat.instance.HasFocus()))
                return false;

            GameObject selected = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
            if (selected != null)
            {
                TMP_InputField input = selected.GetComponent<TMP_InputField>();
                if (input != null && input.isFocused) return false;
            }

            if (FejdStartup.instance != null)
                return FejdStartup.instance.m_mainMenu != null && FejdStartup.instance.m_mainMenu.activeInHierarchy;
            if (Menu.instance == null) return false;
            if (Menu.instance.m_root.gameObject.activeSelf)
                return Menu.instance.m_menuDialog.gameObject.activeSelf && Settings.instance == null &&
                       !Menu.instance.PlayerListActive && !Feedback.IsVisible();
            return !InventoryGui.IsVisible() && !Minimap.IsOpen() && !StoreGui.IsVisible() &&
                   !Hud.IsPieceSelectionVisible() && !Hud.InRadial();
        }

        /// <summary>
        /// Anchors on the start screen's main menu when there is one, or else on the Esc menu root,
        /// and returns that anchor's root canvas. It is null in scenes with neither.
        /// </summary>
        private static Transform FindConfigMenuCanvas()
        {
            Transform anchor = FejdStartup.instance != null && FejdStartup.instance.m_mainMenu != null
                ? FejdStartup.instance.m_mainMenu.transform
                : (Menu.instance != null ? Menu.instance.m_root : null);
            Canvas canvas = anchor != null ? anchor.GetComponentInParent<Canvas>(true) : null;
            return canvas != null ? canvas.rootCanvas.transform : null;
        }

        /// <summary>
        /// The prefab is handed to ConfigMenuStyle.Capture when a new view is built.
        /// </summary>
        private static GameObject FindSettingsPrefab()
        {
            if (FejdStartup.instance != null) return FejdStartup.instance.m_settingsPrefab;
            return Menu.instance != null ? Menu.instance.m_settingsPrefab : null;
        }

        private static void OpenConfigMenu()
        {
            Transform canvas = FindConfigMenuCanvas();
            if (canvas == null)
            {
                Log.LogWarning("GCO config menu: no Valheim GUI canvas is available in this scene.");
                return;
            }

            try
            {
                // A new view is built when there is none, the old one is gone, or the canvas
                // changed, for example after a scene switch. The field is cleared before Destroy,
                // so a throw there reaches AbandonConfigMenu without a stale view.
                if (_configMenu == null || !_configMenu.IsAlive || _configMenu.CanvasRoot != canvas)
                {
                    ConfigMenuView old = _configMenu;
                    _configMenu = null;
                    old?.Destroy();
                    _configMenu = new ConfigMenuView(canvas, ConfigMenuStyle.Capture(FindSettingsPrefab()));
                }

                GameObject mainMenu = FejdStartup.instance != null
                    ? FejdStartup.instance.m_mainMenu
                    : (Menu.instance != null ? Menu.instance.m_root.gameObject : null);
                // Only an active menu is remembered, so closing reactivates just what this method
                // hid.
                if (mainMenu != null && mainMenu.activeSelf)
                {
                    _configMenuHiddenMenu = mainMenu;
                    mainMenu.SetActive(false);
                }

                _configMenu.Open();
                // Must come after Open, because ApplyConfigMenuPause only pauses while
                // ConfigMenuOpen is true.
                ApplyConfigMenuPause();
            }
            catch (Exception ex)
            {
                AbandonConfigMenu("opening", ex);
                return;
            }
            if (IsDebugLogChannelEnabled("Configuration"))
                WriteDebugEvent("Configuration", "GCO config menu opened.");
        }

        /// <summary>
        /// After the view closes, it records the close frame for the Escape guard, then brings back
        /// the hidden menu and lifts the pause. It flushes any pending cfg save, and with a gamepad
        /// it delays player input by 0.1 seconds.
        /// </summary>
        private static void CloseConfigMenu()
        {
            if (_configMenu == null || !ConfigMenuOpen) return;
            try { _configMenu.Close(); }
            catch (Exception ex) { AbandonConfigMenu("closing", ex); return; }
            _configMenuClosedFrame = Time.frameCount;
            RestoreAfterConfigMenu();
            FlushGcoConfigSave();
            if (ZInput.IsGamepadActive())
                PlayerController.SetTakeInputDelay(0.1f);
            if (IsDebugLogChannelEnabled("Configuration"))
                WriteDebugEvent("Configuration", "GCO config menu closed.");
        }

        /// <summary>
        /// Reactivates whatever OpenConfigMenu hid. The menu is already closed at this point, so
        /// ApplyConfigMenuPause lifts a pause this code started.
        /// </summary>
        private static void RestoreAfterConfigMenu()
        {
            if (_configMenuHiddenMenu != null) _configMenuHiddenMenu.SetActive(true);
            _configMenuHiddenMenu = null;
            ApplyConfigMenuPause();
        }

        /// <summary>
        /// Nulls the field first, so ConfigMenuOpen turns false and the restore step unpauses. The
        /// UI selection is cleared unless the EventSystem is mid-selection. A failed Destroy is
        /// only a warning; the original exception is logged in full.
        /// </summary>
        private static void AbandonConfigMenu(string stage, Exception ex)
        {
            ConfigMenuView menu = _configMenu;
            _configMenu = null;
            _configMenuClosedFrame = Time.frameCount;
            if (EventSystem.current != null && !EventSystem.current.alreadySelecting)
                EventSystem.current.SetSelectedGameObject(null);
            RestoreAfterConfigMenu();
            if (ZInput.IsGamepadActive())
                PlayerController.SetTakeInputDelay(0.1f);
            try { menu?.Destroy(); }
            catch (Exception destroyEx) { Log.LogWarning("GCO config menu: could not remove the failed menu. " + destroyEx.Message); }
            Log.LogError($"GCO config menu failed while {stage} and was closed; the next open builds it again. {ex}");
        }

        /// <summary>
        /// For a view that died or closed without CloseConfigMenu. The hidden-menu reference is
        /// dropped without reactivating it. A pause this code started is lifted directly, without
        /// the Esc-menu check in ApplyConfigMenuPause.
        /// </summary>
        private static void ReleaseConfigMenu()
        {
            ConfigMenuView menu = _configMenu;
            _configMenu = null;
            _configMenuHiddenMenu = null;
            if (_configMenuPausedGame)
            {
                _configMenuPausedGame = false;
                Game.Unpause();
            }
            try { menu?.Destroy(); }
            catch (Exception ex) { Log.LogWarning("GCO config menu: could not release the closed menu. " + ex.Message); }
        }

        /// <summary>
        /// Pauses only while the menu is open, the setting is on, and a local player and the Esc
        /// menu exist. _configMenuPausedGame records that this code started the pause, so it never
        /// lifts a pause it did not start. That pause also stays while Valheim's Esc menu counts as
        /// open.
        /// </summary>
        private static void ApplyConfigMenuPause()
        {
            bool pause = ConfigMenuOpen && PauseWhileConfigMenuOpen?.Value == true &&
                         Player.m_localPlayer != null && Menu.instance != null;
            if (pause && !_configMenuPausedGame)
            {
                Game.Pause();
                _configMenuPausedGame = true;
            }
            else if (!pause && _configMenuPausedGame)
            {
                _configMenuPausedGame = false;
                if (!PauseMenuOpen) Game.Unpause();
            }
        }

        private static void OnConfigMenuSettingChanged(ConfigEntryBase changed)
        {
            if (!ConfigMenuOpen) return;
            // Toggling the pause setting from inside the menu takes effect at once instead of at
            // the next open or close.
            if (ReferenceEquals(changed, PauseWhileConfigMenuOpen)) ApplyConfigMenuPause();
            try { _configMenu.OnSettingChanged(changed); }
            catch (Exception ex) { AbandonConfigMenu("refreshing a changed setting", ex); }
        }

        /// <summary>
        /// A closed view is released, so the next open builds it with the new language. An open
        /// view rebuilds in place.
        /// </summary>
        private static void OnGcoTextChanged()
        {
            if (_configMenu == null) return;
            if (!ConfigMenuOpen)
            {
                ReleaseConfigMenu();
                return;
            }
            try { _configMenu.RequestLanguageRebuild(); }
            catch (Exception ex) { AbandonConfigMenu("switching language", ex); }
        }

        private static void ToggleConfigMenuFromConsole(Terminal.ConsoleEventArgs args)
        {
            if (ConfigMenuOpen)
            {
                CloseConfigMenu();
                args.Context.AddString("Closed the GCO config menu.");
            }
            else if (CanOpenConfigMenu(fromConsole: true))
            {
                OpenConfigMenu();
                // Checked again after opening because OpenConfigMenu can return without opening,
                // for example when there is no canvas.
                args.Context.AddString(ConfigMenuOpen
                    ? "Opened the GCO config menu. Close the console to use it."
                    : "The GCO config menu could not open here.");
            }
            else
            {
                args.Context.AddString("The GCO config menu opens from the main menu, from Valheim's Esc menu, or in game when no other window is open.");
            }
        }

        /// <summary>
        /// Unsubscribes first so a late language change cannot touch a released view. Then it
        /// closes, which flushes once, releases, and runs the final flush, which allows in-place
        /// writing and does not retry.
        /// </summary>
        private static void ShutdownConfigMenu()
        {
            GcoText.Changed -= OnGcoTextChanged;
            if (ConfigMenuOpen) CloseConfigMenu();
            ReleaseConfigMenu();
            FlushGcoConfigSave(final: true);
        }

        private void BindConfigMenuConfig()
        {
            ConfigMenuKey = BindConfig("General", "ConfigMenuKey", KeyCode.F3,
                "Opens and closes the GCO config menu in game, over Valheim's Esc menu and on the main menu. Ctrl+F3 remains Valheim's HUD toggle. The console command gco_menu does the same. Local keybind; rulesets and server sync do not change it.");
            PauseWhileConfigMenuOpen = BindConfig("General", "PauseWhileConfigMenuIsOpen", true,
                "Pause a single-player game while the GCO config menu is open, as Valheim's own menu does. Multiplayer sessions never pause. Local preference; rulesets and server sync do not change it.");
        }

        /// <summary>
        /// The translation context for row labels: "bind" on the controller tab outside its Setup
        /// group, "body" on the player and enemy tabs, and empty elsewhere.
        /// </summary>
        internal static string LabelContext(GcoLayoutPlacement p)
        {
            if (p.Tab == GcoLayoutTab.Controller && p.Group != "Setup") return "bind";
            if (p.Tab == GcoLayoutTab.Player || p.Tab == GcoLayoutTab.Enemies) return "body";
            return string.Empty;
        }

        /// <summary>
        /// The random-chance label is used only when the placement has one and the effect mode is
        /// RandomChance.
        /// </summary>
        internal static string CurrentEffectLabel(GcoLayoutPlacement p) =>
            p.RandomChanceLabel.Length > 0 && EffectApplicationModeConfig?.Value == EffectApplicationMode.RandomChance
                ? p.RandomChanceLabel
                : p.Label;

        /// <summary>
        /// English returns the label unchanged. index picks the TIndex lookup over T.
        /// </summary>
        internal static string RowLabel(GcoLayoutPlacement p, bool index = false)
        {
            string label = CurrentEffectLabel(p);
            if (!GcoText.Chinese) return label;
            return index ? GcoText.TIndex(LabelContext(p), label) : GcoText.T(LabelContext(p), label);
        }

        /// <summary>
        /// In Chinese the name is built inside out: the translated label, then the slot wrap, then
        /// the heading wrap, then the beta prefix. Example: with a slot, a heading in the name and
        /// beta set, the result is BetaPrefix(HeadingName(heading, SlotName(zone, label))), using
        /// ModdedSlotName for modded slots.
        /// </summary>
        internal static string LocalDisplayName(GcoLayoutPlacement p, bool index = false)
        {
            if (!GcoText.Chinese) return p.DisplayNameForLabel(CurrentEffectLabel(p));

            string label = RowLabel(p, index);
            if (p.Slot.Length > 0)
            {
                string zoneName = index ? GcoText.TIndex(p.Slot) : GcoText.T(p.Slot);
                label = p.ModdedSlot ? ModdedSlotName.Format(zoneName, label) : SlotName.Format(zoneName, label);
            }
            if (p.HeadingInName && p.Heading.Length > 0)
                label = HeadingName.Format(index ? GcoText.TIndex(p.Heading) : GcoText.T(p.Heading), label);
            return p.Beta ? BetaPrefix.Format(label) : label;
        }

        /// <summary>
        /// English returns the stored group title. Chinese translates the group under the "group"
        /// context and wraps it with SdwTitle when Sdw is set.
        /// </summary>
        internal static string LocalGroupTitle(GcoLayoutPlacement p, bool index = false)
        {
            if (!GcoText.Chinese) return p.GroupTitle;
            string title = index ? GcoText.TIndex("group", p.Group) : GcoText.T("group", p.Group);
            return p.Sdw ? SdwTitle.Format(title) : title;
        }

        /// <summary>
        /// Weapon pages join the group and an optional page, each beta-marked on its own flag; with
        /// an empty page the group alone is returned. Other tabs join the tab title and the group
        /// title.
        /// </summary>
        internal static string LocalPageTitle(GcoLayoutPlacement p, bool index = false)
        {
            if (!GcoText.Chinese) return p.Category;
            if (p.Tab == GcoLayoutTab.Weapons)
            {
                string group = LocalGroupTitle(p, index);
                if (p.GroupBeta) group = BetaMark.Format(group);
                if (p.Page.Length == 0) return group;
                string page = index ? GcoText.TIndex(p.Page) : GcoText.T(p.Page);
                return GroupPageTitle.Format(group, p.PageBeta ? BetaMark.Format(page) : page);
            }
            string tabTitle = index ? GcoText.TIndex(p.TabTitle) : GcoText.T(p.TabTitle);
            string groupTitle = index ? GcoText.TIndex("group", p.Group) : GcoText.T("group", p.Group);
            return TabGroupTitle.Format(p.TabBeta ? BetaMark.Format(tabTitle) : tabTitle,
                                        p.GroupBeta ? BetaMark.Format(groupTitle) : groupTitle);
        }

        /// <summary>
        /// Language choices show fixed names, and only Auto is translated. Weapon categories use
        /// their display names. Any other value is turned into invariant text, with null giving an
        /// empty string looked up under the string type.
        /// </summary>
        internal static string ChoiceText(object value)
        {
            if (value is GcoLanguageSetting)
                return (GcoLanguageSetting)value == GcoLanguageSetting.English ? "English" :
                       (GcoLanguageSetting)value == GcoLanguageSetting.ChineseSimplified ? "简体中文" : GcoText.T("Auto");
            if (value is WeaponCategory)
                return CategoryDisplayName((WeaponCategory)value);
            string raw = Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;
            Type mapType = value?.GetType() ?? typeof(string);
            return GcoText.Chinese ? GcoText.ChineseChoice(mapType, raw) : GcoText.EnglishChoice(mapType, raw);
        }

        /// <summary>
        /// Opens the menu first if it is closed and allowed, the way a console call is allowed.
        /// Returns false when the menu is not open or the editor fails.
        /// </summary>
        private static bool OpenConfigMenuYamlEditor(string path)
        {
            if (!ConfigMenuOpen && CanOpenConfigMenu(fromConsole: true)) OpenConfigMenu();
            if (!ConfigMenuOpen) return false;
            try { _configMenu.ShowYamlEditor(path); }
            catch (Exception ex) { AbandonConfigMenu("opening the YAML editor", ex); return false; }
            return true;
        }

        /// <summary>
        /// Up to three notices in a set order: server sync replaces local YAML, YAML profiles are
        /// off, and the draft's file failed validation at reload.
        /// </summary>
        private static List<string> YamlEditorNotices(YamlProfileDraft draft, GcoUiLanguage language = GcoUiLanguage.English)
        {
            var notices = new List<string>();
            if (IsConditionalSyncClientReplica())
                notices.Add(GcoText.T(language, "Connected to a server that syncs GCO: its YAML is in effect here. Your edits are saved to your own files and apply when you play without that server's sync."));
            if (!GetRawLocalYamlUseEnabled())
                notices.Add(GcoText.T(language, "Use YAML profiles is Off (Weapon YAML > Profiles), so saved profiles stay inactive until it is On."));
            if (draft != null && WeaponProfileValidationErrors.TryGetValue(draft.FileName, out string error))
                notices.Add(SkippedAtReload.In(language, error));
            return notices;
        }

        /// <summary>
        /// Only an open menu refreshes; a closed view picks up the files when it opens again.
        /// </summary>
        private static void RefreshConfigMenuYamlEditor()
        {
            if (!ConfigMenuOpen) return;
            try { _configMenu.OnYamlFilesChanged(); }
            catch (Exception ex) { AbandonConfigMenu("following a YAML file change", ex); }
        }

        private void BindBootstrapGeneralConfig()
        {
            // Sync mode and the vanilla-viking settings are bound before the general entries
            // below.
            BindSyncModeConfig();
            BindVanillaVikingConfig();
            Enabled = this.BindBootstrapConfig("General", "ApplyModOptions", true,
                "Turns GCO on or off. Off plays as vanilla Valheim: GCO changes no stats, stamina, attacks, damage, stagger, blocking, movement, lock-on, HUD bars or weapon effects; weapon YAML, Cheat Fest and debug tools stop. Off preserves settings. With Sync config Off, hits from players with GCO On keep their GCO effects on you. Still active while Off: One action at a time, No emote canceling and Input buffering (each by its own setting), the jump-cut and full-dodge fixes, menu, console, Controller Overrides, crosshair and sync. Server-authoritative when Sync config is On; both rulesets keep it.", null);
            ConfigVersion = this.BindBootstrapConfig("General", "ConfigVersion", "0.0.0",
                "Internal config schema version. Fresh configs use the recommended settings. Older-version configs preserve every compatible value; newly added or failed-to-inherit tuning entries use vanilla values, except lock-on entries use recommended defaults. Saved lock-on choices are preserved. New per-weapon feature permission gates default to on to preserve the inherited output. Same-version configs are not rewritten.", null);
            // The entry is then registered as the Conditional Config Sync locking entry.
            LockConfiguration = this.BindBootstrapConfig("General", "LockConfiguration", true,
                "While Sync config is On, locks server-controlled GCO configuration to the host and Valheim server administrators. This lock has no effect in local-settings mode. Ordinary guests cannot edit synchronized gameplay settings. Valheim admins remain authorized through Conditional Config Sync. Recommended and vanilla defaults are enabled.", null);
            ((ConditionalConfigSync.ConditionalConfigSync)ConditionalSync).AddLockingConfigEntry(LockConfiguration);
            SetToGoosRuleset = this.BindBootstrapConfig("General", "SetToGooRuleset", false,
                "One-shot button: sets every gameplay setting to the recommended ruleset. Fresh configs already use it; set true to rewrite combat/balance entries back to it after manual edits or Set to vanilla (All). Preferences (keybinds, debug and cheat options, purely visual settings) are kept. This automatically returns to false. Enable mod decides whether GCO is on. Because GCO now contains a very large config, setting every value may take several minutes; the game may appear temporarily unresponsive, so do not close it while the operation is running.", null);
            SetToVanillaRuleset = this.BindBootstrapConfig("General", "ResetToVanilla", false,
                "One-shot button: sets every gameplay setting to the vanilla ruleset, then returns to false. Valheim's own attack slots and systems get vanilla behaviour; mod-added attack slots, running and jump attacks and alternate movesets keep their values but are turned off. Preferences (keybinds, debug and cheat options, purely visual settings) are kept. Setting every value may take several minutes and the game may seem frozen; do not close it meanwhile.", null);
        }

        /// <summary>
        /// With no ConfigVersion entry the decision stays uninitialized, so
        /// ShouldRunConfigMigration returns false. Otherwise the stored version is compared once
        /// with 2.3.0 at startup.
        /// </summary>
        private void EvaluateStartupConfigVersionDecision()
        {
            if (ConfigVersion == null)
            {
                return;
            }

            string originalVersion = ConfigVersion.Value;
            _startupConfigVersionNeedsBump = IsVersionOlderThan(originalVersion, "2.3.0");
            _startupConfigVersionDecisionInitialized = true;
        }

        /// <summary>
        /// True only when the startup check ran and found the stored version older than 2.3.0.
        /// </summary>
        private bool ShouldRunConfigMigration() =>
            _startupConfigVersionDecisionInitialized && _startupConfigVersionNeedsBump;
    }
}
