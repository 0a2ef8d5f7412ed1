/*
 * Lets a gamepad drive Valheim's ZInput actions through configured buttons and two-button combos,
 * and also handles counter-damage and crosshair settings. Config changes mark the bindings dirty,
 * install the Harmony patches on first enable, or shut everything down when overrides are turned
 * off. An IL patch calls TickControllerOverrides from ZInput's update and fixed update. Each tick
 * rebuilds the override table when needed, reads the pad, resolves combos and updates every
 * action's state. Postfixes on ZInput's button queries then merge that state into, or swap it for,
 * Valheim's results. Static flags shared by all these paths are reset by
 * ShutdownControllerOverrides, which also restores the layout recorded as native.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace ZendeTra
{
    public sealed partial class ZendeTraPlugin : BaseUnityPlugin
    {
        #region Controller overrides
        /// <summary>
        /// Clears and refills two shared collections. ControllerBindings maps each name in
        /// ControllerActionNames to a "Bind"+name string entry, and ControllerLayoutEntries holds
        /// the preset entry plus every bind entry, so calling this again replaces entries rather
        /// than duplicating them.
        /// </summary>
        private void BindControllerConfig()
        {
            EnableControllerOverrides = BindConfig(ControllerSection, "EnableControllerOverrides", false,
                "[Beta] Turns GCO's controller action overrides on; the section shows with Show beta content. Off leaves "
                + "Valheim's input untouched, and turning it off releases held input and restores Valheim's layout. Keyboard "
                + "and mouse binds and stick movement and look stay intact. Valheim's own context, modifier and gameplay "
                + "checks still apply (a zoom button keeps its Alt Keys need); use the non-Joy action for a keyboard-style "
                + "action without a gamepad modifier. Local input preference (vanilla Viking too), not synced or set by "
                + "weapon YAML; both rulesets leave this section alone.");
            ControllerLayoutPreset = BindConfig(ControllerSection, "ControllerLayoutPreset", ControllerPreset.Native,
                "Base gamepad layout: Native follows Valheim's setting; Classic, Default and Default2 use Valheim's "
                + "presets of those names. GCO changes the active layout only while overrides are enabled and never writes "
                + "Valheim's saved choice; changing Valheim's setting meanwhile updates the layout restored when overrides "
                + "turn off. Local input preference (vanilla Viking too), not synced or set by weapon YAML; the rulesets "
                + "and page buttons keep it, and the Set to Classic/Default/Default 2 layout buttons change it with every "
                + "bind.");
            // The three SetTo entries are booleans used as one-shot buttons:
            // ProcessControllerLayoutAction acts only when one turns true, then writes it back to
            // false.
            SetToClassicLayout = BindConfig(ControllerSection, "SetToClassicLayout", false,
                $"One-shot button. Sets Layout preset to Valheim's {ControllerPreset.Classic} layout and puts every gamepad bind "
                + $"back to Preset, so the whole controller layout follows {ControllerPreset.Classic}. Enabled and Combo window stay "
                + "as they are. Local input preference; never server-synced. GCO resets this back to false after running it.");
            SetToDefaultLayout = BindConfig(ControllerSection, "SetToDefaultLayout", false,
                $"One-shot button. Sets Layout preset to Valheim's {ControllerPreset.Default} layout and puts every gamepad bind "
                + $"back to Preset, so the whole controller layout follows {ControllerPreset.Default}. Enabled and Combo window stay "
                + "as they are. Local input preference; never server-synced. GCO resets this back to false after running it.");
            SetToDefault2Layout = BindConfig(ControllerSection, "SetToDefault2Layout", false,
                "One-shot button. Sets Layout preset to Valheim's Default 2 layout and puts every gamepad bind "
                + "back to Preset, so the whole controller layout follows Default 2. Enabled and Combo window stay "
                + "as they are. Local input preference; never server-synced. GCO resets this back to false after running it.");
            // Defaults to SpearSeatBlendSeconds; the acceptable range limits the window to 0
            // through 0.5 seconds.
            ControllerComboWindow = BindConfig(ControllerSection, "ControllerComboWindow", SpearSeatBlendSeconds,
                "Longest time, in seconds, between the first and second button of a two-button combo; only buttons in a combo "
                + "that can fire wait. A quick tap fires on release, a hold after the window. "
                + "A finished combo blocks its single actions until both buttons are released; once a single action fired, the "
                + "second button cannot make it a combo. 0 needs both in the same input sample. Overlapping combos use the "
                + "first action alphabetically; identical combos can drive several actions. Local input preference (vanilla "
                + "Viking too), not synced or set by weapon YAML; both rulesets keep it.", new AcceptableValueRange<float>(0f, 0.5f));
            ControllerBindings.Clear();
            foreach (string name in ControllerActionNames)
            {
                // The two GCO lock-on names get their own text; every other action name gets the
                // generic Valheim action description.
                string description = name == "GcoLockOn"
                    ? "GCO's toggle lock-on; needs Enable target lock-on, and every lock-on rule and server gate still applies."
                    : name == "GcoLockOnHold"
                        ? "GCO's hold lock-on; needs Enable target lock-on (hold). Hold to acquire once, release to clear; lock-on rules and the server's ranged gate still apply."
                        : $"Valheim action {name}: a Joy action replaces its pad button in the layout; others add a pad bind beside keyboard and mouse.";
                // Each bind defaults to ControllerBindInherit, the same value the layout buttons
                // write back when they reset binds.
                ControllerBindings.Add(name, BindConfig(ControllerSection, "Bind" + name, ControllerBindInherit,
                    description + " Enter Preset, None, a button or two joined by + (A + B): A, B, X, Y, LB, RB, LT, RT, Back, Start, LS, RS, Touchpad, or DPad, LS or RS plus Up, Down, Left or Right (DPadUp). Names are Xbox positions on every pad; triggers and stick directions press at Valheim's 0.4. Preset on an action the layout lacks leaves it unbound; invalid text reads as Preset. Local input preference (vanilla Viking too), not synced or set by weapon YAML; the rulesets and page buttons keep it, and the Set to Classic/Default/Default 2 layout buttons reset it to Preset."));
            }

            // This set lists only the preset and the bind entries; the enable flag, the combo
            // window and the three buttons are not in it.
            ControllerLayoutEntries.Clear();
            ControllerLayoutEntries.Add(ControllerLayoutPreset);
            foreach (ConfigEntry<string> entry in ControllerBindings.Values) ControllerLayoutEntries.Add(entry);
        }

        /// <summary>
        /// True only for the preset entry or one of the bind entries collected by
        /// BindControllerConfig.
        /// </summary>
        private static bool IsControllerLayoutEntry(ConfigEntryBase entry)
        {
            return ControllerLayoutEntries.Contains(entry);
        }

        /// <summary>
        /// Returns false when the change is not one of the three layout buttons, so the caller
        /// handles it in the usual way. Otherwise it returns true, even when the button was set to
        /// false or when this method is re-entered while writing. A button turning true sets the
        /// matching preset, resets every customised bind, saves once and logs the count.
        /// </summary>
        private bool ProcessControllerLayoutAction(ConfigEntryBase changed)
        {
            ControllerPreset preset;
            if (ReferenceEquals(changed, SetToClassicLayout)) preset = ControllerPreset.Classic;
            else if (ReferenceEquals(changed, SetToDefaultLayout)) preset = ControllerPreset.Default;
            else if (ReferenceEquals(changed, SetToDefault2Layout)) preset = ControllerPreset.Default2;
            else return false;
            // The processing flag stops re-entry: writing the button, preset and binds below may
            // raise further change events, and any that route back here return without doing
            // anything.
            if (_processingControllerLayoutAction || !(changed.BoxedValue is bool active && active)) return true;

            // Counts only entries whose value really changes. For example, if the preset already
            // matches and three binds were customised, the log reports 3 settings.
            int changes = 0;
            _processingControllerLayoutAction = true;
            // These flags and the refresh batch cover only the writes below. The finally block
            // clears them and ends the batch, even if a write throws.
            _processingScopedPreset = true;
            _suppressGcoChatBroadcast = true;
            BeginConfigRuntimeRefreshBatch();
            try
            {
                // The button is written back to false before the other writes and again in
                // finally, so it reads false even if a later write fails.
                changed.BoxedValue = false;
                if (ControllerLayoutPreset.Value != preset)
                {
                    ControllerLayoutPreset.Value = preset;
                    changes++;
                }
                foreach (ConfigEntry<string> bind in ControllerBindings.Values)
                {
                    if (string.Equals(bind.Value, ControllerBindInherit, StringComparison.Ordinal)) continue;
                    bind.Value = ControllerBindInherit;
                    changes++;
                }
                // Saves once after all writes rather than once for each changed entry.
                Config.Save();
            }
            finally
            {
                changed.BoxedValue = false;
                _suppressGcoChatBroadcast = false;
                _processingScopedPreset = false;
                _processingControllerLayoutAction = false;
                EndConfigRuntimeRefreshBatch();
            }

            // Dirty makes the next tick rebuild the override table from the new preset and binds.
            ControllerBindingsDirty = true;
            // The Default2 enum name is shown as "Default 2". Pluralisation follows the count: 1
            // gives "1 setting changed" and 0 gives "0 settings changed".
            string layout = preset == ControllerPreset.Default2 ? "Default 2" : preset.ToString();
            Logger.LogInfo($"Set the controller layout to {layout}: {changes} setting{(changes == 1 ? "" : "s")} changed.");
            return true;
        }

        /// <summary>
        /// Static handler for any setting in the controller section. It marks the bindings dirty
        /// and logs the new value. It then shuts the overrides down when the enable entry is off or
        /// unbound, or installs the patches through Instance the first time the entry is on.
        /// </summary>
        private static void OnControllerConfigChanged(ConfigEntryBase entry)
        {
            // A null entry gives a null section, which does not equal ControllerSection, so null
            // returns here too.
            if (entry?.Definition.Section != ControllerSection) return;
            ControllerBindingsDirty = true;
            if (IsDebugLogChannelEnabled("Controller"))
                WriteDebugEvent("Controller",
                    $"config {entry.Definition.Key}={GetRawLocalSerializedValue(entry)}");
            // Comparing with != true treats both an unbound entry (null) and false as disabled.
            if (EnableControllerOverrides?.Value != true)
            {
                ShutdownControllerOverrides();
                return;
            }
            if (!ControllerHooksInstalled)
                Instance.InstallControllerOverridesIfEnabled();
        }

        /// <summary>
        /// The installed flag is set before patching, so later toggles never patch a second time,
        /// even if this attempt failed partway.
        /// </summary>
        private void InstallControllerOverridesIfEnabled()
        {
            if (ControllerHooksInstalled || EnableControllerOverrides?.Value != true) return;
            ControllerHooksInstalled = true;
            PatchControllerOverrides();
        }

        /// <summary>
        /// Patching stops early if the private ZInput members cannot be resolved. A failed tick
        /// patch clears its ready flag, which keeps ControllerHooksReady false. The surviving tick
        /// then shuts the overrides down, so both tick patches must succeed for overrides to run.
        /// </summary>
        private void PatchControllerOverrides()
        {
            if (!ResolveControllerMembers()) return;
            if (!PatchExactMethod(typeof(ZInput),
                "InternalUpdate", new[] { typeof(float) },
                null, null, nameof(ControllerTickTranspiler), null, null))
                ControllerUpdateTickReady = false;
            if (!PatchExactMethod(typeof(ZInput),
                "InternalUpdateFixed", new[] { typeof(float) },
                null, null, nameof(ControllerTickTranspiler), null, null))
                ControllerFixedTickReady = false;

            // These postfixes adjust results after Valheim computes them. The reset and layout
            // postfixes change no result; they reset override state or mark the table for rebuild.
            PatchPostfix(typeof(ZInput), "GetButton", new[] { typeof(string) }, "ControllerHeldPostfix");
            PatchPostfix(typeof(ZInput), "GetButtonDown", new[] { typeof(string) }, "ControllerDownPostfix");
            PatchPostfix(typeof(ZInput), "GetButtonUp", new[] { typeof(string) }, "ControllerUpPostfix");
            PatchPostfix(typeof(ZInput), "GetButtonPressedTimer", new[] { typeof(string) }, "ControllerTimerPostfix");
            PatchPostfix(typeof(ZInput), "GetButtonLastPressedTimer", new[] { typeof(string) }, "ControllerLastTimerPostfix");
            PatchPostfix(typeof(ZInput), "GetBoundKeyString", new[] { typeof(string), typeof(bool) }, "ControllerHintPostfix");
            PatchPostfix(typeof(ZInput), "ResetButtonStatus", new[] { typeof(string) }, "ControllerResetButtonPostfix");
            PatchPostfix(typeof(ZInput), "ResetAllButtonStates", Type.EmptyTypes, "ControllerResetAllPostfix");
            PatchPostfix(typeof(ZInput), "UpdateGamepadInputLayout", new[] { typeof(bool) }, "ControllerLayoutPostfix");
            PatchPostfix(typeof(ZInput), "ChangeInputLayout", new[] { typeof(InputLayout) }, "ControllerNativePresetPostfix");
        }

        /// <summary>
        /// Inserts a call to TickControllerOverrides(this, dt) just before the method's only
        /// ldarg.0 plus m_buttons load, so override state is current before native code reads its
        /// buttons. The ready flag is cleared first and set only after a successful insert. If the
        /// field is missing, loaded more than once, or not preceded by ldarg.0, SkipTranspiler
        /// returns the code unchanged and that tick stays not ready.
        /// </summary>
        public static IEnumerable<CodeInstruction> ControllerTickTranspiler(
            IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        {
            List<CodeInstruction> code = instructions.ToList();
            bool fixedUpdate = __originalMethod.Name == "InternalUpdateFixed";
            if (fixedUpdate) ControllerFixedTickReady = false; else ControllerUpdateTickReady = false;
            FieldInfo buttons = AccessTools.Field(typeof(ZInput), "m_buttons");
            int boundary = buttons == null ? -1 : code.FindIndex(c => c.LoadsField(buttons));
            // boundary < 1 rejects both -1 (field not found) and a load at index 0, which has no
            // preceding ldarg.0.
            if (boundary < 1 || code[boundary - 1].opcode != OpCodes.Ldarg_0 ||
                code.Count(c => c.LoadsField(buttons)) != 1)
                return SkipTranspiler(code, $"Controller overrides disabled: native ZInput.{__originalMethod.Name} input update boundary did not match.");

            // The old ldarg.0's labels and exception blocks move to the new first instruction.
            // Branches into this point then run the inserted call too, and try regions still start
            // at the same place.
            CodeInstruction instance = new CodeInstruction(OpCodes.Ldarg_0);
            instance.labels.AddRange(code[boundary - 1].labels);
            instance.blocks.AddRange(code[boundary - 1].blocks);
            code[boundary - 1].labels.Clear();
            code[boundary - 1].blocks.Clear();
            // Inserting at boundary - 1 places the three instructions ahead of the original
            // ldarg.0; ldarg.1 is the method's float argument, passed on as dt.
            code.InsertRange(boundary - 1, new[]
            {
                instance,
                new CodeInstruction(OpCodes.Ldarg_1),
                new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(ZendeTraPlugin), nameof(TickControllerOverrides)))
            });
            if (fixedUpdate) ControllerFixedTickReady = true; else ControllerUpdateTickReady = true;
            return code;
        }

        /// <summary>
        /// Looks up the private ZInput members used by other methods here: the repeat delay and
        /// interval fields, delegates for the layout refresh and source-acceptance methods, and the
        /// layout-changed event field. The outcome is stored in ControllerMembersReady.
        /// </summary>
        private static bool ResolveControllerMembers()
        {
            return ControllerMembersReady = TryResolveFeature("Controller overrides", () =>
            {
                ControllerRepeatDelay = NativeMemberLookup.FieldRef<ZInput.ButtonDef, float>("m_repeatDelay");
                ControllerRepeatInterval = NativeMemberLookup.FieldRef<ZInput.ButtonDef, float>("m_repeatInterval");
                ControllerRefreshNative = NativeMemberLookup.MethodDelegate<Action<ZInput, bool>>(
                    NativeMemberLookup.Method(typeof(ZInput), "UpdateGamepadInputLayout"), "ZInput.UpdateGamepadInputLayout");
                ControllerNativeAccepts = NativeMemberLookup.MethodDelegate<Func<ZInput.InputSource, bool>>(
                    NativeMemberLookup.Method(typeof(ZInput), "ShouldAcceptInputFromSource"), "ZInput.ShouldAcceptInputFromSource");
                ControllerNativeLayoutEvent = NativeMemberLookup.Field(typeof(ZInput), "OnInputLayoutChanged");
            });
        }

        /// <summary>
        /// Requires all three: members resolved and both tick methods patched.
        /// </summary>
        private static bool ControllerHooksReady
        {
            get { return ControllerMembersReady && ControllerUpdateTickReady && ControllerFixedTickReady; }
        }

        /// <summary>
        /// The check order sets priority: open chat or console wins over any menu, and a missing
        /// local player counts as Menu. That case returns before Map, Radial and Build are tested,
        /// so InPlaceMode is never called on null.
        /// </summary>
        private static ControllerContext CurrentControllerContext()
        {
            if (Console.IsVisible() || Chat.instance != null && Chat.instance.HasFocus()) return ControllerContext.Chat;
            if (TextInput.IsVisible() || Minimap.InTextInput()) return ControllerContext.Menu;
            if (Menu.IsVisible() || InventoryGui.IsVisible() || StoreGui.IsVisible() ||
                Hud.IsPieceSelectionVisible() || PlayerCustomizaton.IsBarberGuiVisible() || Player.m_localPlayer == null)
                return ControllerContext.Menu;
            if (Minimap.IsOpen()) return ControllerContext.Map;
            if (Hud.InRadial()) return ControllerContext.Radial;
            return Player.m_localPlayer.InPlaceMode() ? ControllerContext.Build : ControllerContext.Play;
        }

        /// <summary>
        /// Does nothing when the layout already matches. Otherwise it sets Valheim's static layout,
        /// runs the native refresh and raises the layout-changed event if it has handlers.
        /// ControllerApplyingLayout is raised meanwhile so the layout postfixes ignore this change
        /// as GCO's own.
        /// </summary>
        private static void SetControllerRuntimeLayout(ZInput input, InputLayout layout)
        {
            if (ZInput.InputLayout == layout) return;
            ControllerApplyingLayout = true;
            try
            {
                ZInput.InputLayout = layout;
                ControllerRefreshNative(input, true);
                if (ControllerNativeLayoutEvent.GetValue(null) is Action action) action();
            }
            finally
            {
                ControllerApplyingLayout = false;
            }
        }

        /// <summary>
        /// Rebuilds the override table for the given ZInput instance from the current preset and
        /// bind entries.
        /// </summary>
        private static void RefreshControllerOverrides(ZInput input)
        {
            // A different ZInput instance starts over: its current layout becomes the one to
            // restore, and running is cleared.
            if (!ReferenceEquals(ControllerInput, input))
            {
                ControllerInput = input;
                ControllerNativeLayout = ZInput.InputLayout;
                ControllerRunning = false;
            }
            // Only while not running is ZInput.InputLayout surely Valheim's own choice, so it is
            // captured then. Once running, the field may hold GCO's layout and the captured value
            // is kept.
            if (!ControllerRunning) ControllerNativeLayout = ZInput.InputLayout;
            ControllerAppliedPreset = ControllerLayoutPreset.Value;
            // GCO names map to Valheim's enum as Classic to Default, Default to Alternative1 and
            // Default2 to Alternative2; Native keeps the captured layout.
            InputLayout layout = ControllerAppliedPreset switch
            {
                ControllerPreset.Classic => InputLayout.Default,
                ControllerPreset.Default => InputLayout.Alternative1,
                ControllerPreset.Default2 => InputLayout.Alternative2,
                _ => ControllerNativeLayout
            };
            SetControllerRuntimeLayout(input, layout);
            ControllerRunning = true;
            // Both are refilled in ControllerActionNames order: the list drives the ordered
            // per-tick loop, and the dictionary serves the postfixes' lookups by name.
            ControllerOverrides.Clear();
            ControllerOverrideList.Clear();

            foreach (string name in ControllerActionNames)
            {
                ConfigEntry<string> entry = ControllerBindings[name];
                // Text that fails to parse logs a warning and is handled exactly like Preset.
                if (!ControllerBinding.TryParse(entry.Value, out bool inherit, out uint mask))
                {
                    Log.LogWarning($"Controller overrides: invalid {entry.Definition.Key}; using Preset. "
                        + "Expected one or two distinct controller buttons.");
                    inherit = true;
                    mask = 0;
                }

                ZInput.ButtonDef definition = input.GetButtonDef(name);
                // Custom actions are names starting with Joy plus the two lock-on actions. Only
                // these are filtered by context, offered as combos, and have their hints swapped.
                bool custom = name.StartsWith("Joy", StringComparison.Ordinal) ||
                              name == "GcoLockOn" || name == "GcoLockOnHold";
                // Preset takes its mask from the native joystick binding path. An action that has
                // no definition, a non-joystick source, no bindings, or a path mapping to no known
                // button gets no entry at all and keeps purely native behaviour.
                if (inherit)
                {
                    if (definition == null || definition.Source != ZInput.InputSource.Joystick ||
                        definition.ButtonAction.bindings.Count == 0)
                        continue;
                    mask = ControllerBinding.FromPath(definition.GetActionPath(true));
                    if (mask == 0) continue;
                }

                // Repeat delay and interval are copied from the native definition, or 0 when
                // Valheim defines no such action.
                ControllerActionOverride action = new ControllerActionOverride(
                    name, mask, !inherit, custom,
                    definition == null ? 0f : ControllerRepeatDelay(definition),
                    definition == null ? 0f : ControllerRepeatInterval(definition));
                ControllerOverrides.Add(name, action);
                ControllerOverrideList.Add(action);
            }

            // Nulling the device makes the next read redo control lookups. The quarantining reset
            // uses the buttons read on the previous tick, so buttons held across a rebuild must be
            // released before they fire.
            ControllerBindingsDirty = false;
            ControllerDevice = null;
            ResetControllerInputState(true);
            if (IsDebugLogChannelEnabled("Controller"))
                WriteDebugEvent("Controller",
                    $"Bindings rebuilt: layout={layout}, actions={ControllerOverrideList.Count}, comboWindow={ControllerComboWindow.Value:0.000}s. "
                    + $"Native modifiers retained.");
        }

        /// <summary>
        /// Returns a bitmask whose bit i is set when the control at ControllerBinding.Paths[i]
        /// counts as pressed. An unpressed bit needs a value of 0.4 to press, while a pressed bit
        /// stays set until the value drops below 0.4 × the release threshold. With a threshold of
        /// 0.75, a trigger pressed at 0.5 stays down until it falls under 0.3.
        /// </summary>
        private static uint ReadControllerButtons()
        {
            Gamepad device = Gamepad.current;
            // Lookups are redone whenever Gamepad.current changes, including to or from none.
            // Controls the pad lacks stay null and read as released.
            if (!ReferenceEquals(device, ControllerDevice))
            {
                ControllerDevice = device;
                for (int i = 0; i < ControllerControls.Length; i++)
                    ControllerControls[i] = device?.TryGetChildControl<ButtonControl>(ControllerBinding.Paths[i]);
                // Clearing this makes the next tick see an acceptance change and quarantine
                // whatever is held.
                ControllerPreviouslyAccepted = false;
                if (IsDebugLogChannelEnabled("Controller"))
                    WriteDebugEvent("Controller", device == null
                        ? "Controller disconnected; input released."
                        : "Controller connected/changed; held buttons quarantined until release.");
            }

            uint raw = 0;
            // Clamp01 keeps the release level between 0 and 0.4, so it can never exceed the press
            // level.
            float releaseThreshold = 0.4f * Mathf.Clamp01(InputSystem.settings.buttonReleaseThreshold);
            for (int i = 0; i < ControllerControls.Length; i++)
            {
                ButtonControl control = ControllerControls[i];
                if (control != null && control.ReadValue() >= (((ControllerRaw & (1u << i)) == 0) ? 0.4f : releaseThreshold))
                    raw |= 1u << i;
            }

            return raw;
        }

        /// <summary>
        /// With quarantine, the chord resolver restarts knowing the currently held buttons, and
        /// each action using any of them waits for release. Without it, every action is cleared
        /// with nothing held back.
        /// </summary>
        private static void ResetControllerInputState(bool quarantine)
        {
            ControllerChord.Reset(quarantine ? ControllerRaw : 0);
            foreach (ControllerActionOverride action in ControllerOverrideList)
            {
                action.State.Reset();
                action.WaitForRelease = quarantine && (ControllerRaw & action.Mask) != 0;
            }
            ControllerPreviouslyAccepted = false;
        }

        /// <summary>
        /// Runs from both native update paths. It shuts down when disabled or not fully patched,
        /// and rebuilds when not running, dirty or on a new instance. It then reads the pad and
        /// decides whether input is accepted, resetting on any change. Next it offers eligible
        /// combos to the chord resolver and sets each action's state from the result.
        /// </summary>
        private static void TickControllerOverrides(ZInput input, float dt)
        {
            if (EnableControllerOverrides?.Value != true || !ControllerHooksReady)
            {
                if (ControllerRunning) ShutdownControllerOverrides();
                return;
            }
            if (!ControllerRunning || ControllerBindingsDirty || !ReferenceEquals(ControllerInput, input))
                RefreshControllerOverrides(input);

            ControllerRaw = ReadControllerButtons();
            // Pad input counts only with a device, a focused window, gamepad enabled, no rebind in
            // progress, and Valheim accepting joystick input.
            bool accepted = ControllerDevice != null && Application.isFocused && ZInput.IsGamepadEnabled() &&
                            !ZInput.s_IsRebindActive && ControllerNativeAccepts(ZInput.InputSource.Joystick);
            ControllerContext context = CurrentControllerContext();
            bool contextChange = accepted != ControllerPreviouslyAccepted || context != ControllerPreviousContext;
            // Any reset here quarantines held buttons. A button still held when the inventory
            // closes will not fire in Play until it is released and pressed again.
            if (!accepted || contextChange)
            {
                ResetControllerInputState(true);
                if (contextChange && IsDebugLogChannelEnabled("Controller"))
                    WriteDebugEvent("Controller",
                        $"Input context={context}, accepted={accepted}; pending actions cleared.");
            }
            ControllerPreviouslyAccepted = accepted;
            ControllerPreviousContext = context;
            if (!accepted) return;

            // Only custom combo actions valid in this context and not waiting for release are
            // offered. ControllerChords is a reused array filled up to chordCount.
            int chordCount = 0;
            foreach (ControllerActionOverride action in ControllerOverrideList)
                if (action.Custom && action.Chord && (action.Context & context) != 0 && !action.WaitForRelease)
                    ControllerChords[chordCount++] = action.Mask;
            // Combo timing uses real time since startup, so time scale does not affect the window.
            ControllerChord.Step(ControllerRaw, Time.realtimeSinceStartup, ControllerComboWindow.Value, ControllerChords, chordCount);

            bool fixedStep = Time.inFixedTimeStep;
            bool tracing = IsDebugLogChannelEnabled("Controller");
            foreach (ControllerActionOverride action in ControllerOverrideList)
            {
                // Quarantine ends once none of the action's buttons are held.
                if ((ControllerRaw & action.Mask) == 0) action.WaitForRelease = false;
                // Non-custom actions ignore context. A combo action follows the resolver's chord
                // state, and a single-button action is active when any of its mask bits is among
                // the resolver's singles.
                bool active = !action.WaitForRelease && (!action.Custom || (action.Context & context) != 0)
                              && (action.Chord ? ControllerChord.IsChordActive(action.Mask) : (ControllerChord.Singles & action.Mask) != 0);
                bool previous = action.State.Held;
                action.State.Set(active);
                action.State.Tick(fixedStep, dt);
                // Traces only custom actions and only on a change in held state, so a held button
                // logs once.
                if (tracing && action.Custom && active != previous)
                    WriteDebugEvent("Controller",
                        $"{action.Name} {(active ? "pressed" : "released")}: {action.Hint}{(action.Chord ? " (combo consumes singles)" : "")}; context={context}.");
            }
        }

        /// <summary>
        /// The native layout is restored only when overrides were running and the stored instance
        /// is still the live ZInput. All tables, cached controls and pad state are then cleared,
        /// and dirty is set so a later enable rebuilds from scratch.
        /// </summary>
        private static void ShutdownControllerOverrides()
        {
            bool wasRunning = ControllerRunning;
            ControllerRunning = false;
            if (wasRunning && ControllerInput != null && ReferenceEquals(ControllerInput, ZInput.instance))
                SetControllerRuntimeLayout(ControllerInput, ControllerNativeLayout);
            ControllerOverrides.Clear();
            ControllerOverrideList.Clear();
            // ResetAllButtonStates triggers ControllerResetAllPostfix, but running is already
            // false, so that postfix does nothing here.
            if (wasRunning && ZInput.instance != null) ZInput.ResetAllButtonStates();
            ControllerChord.Reset(0);
            ControllerRaw = 0;
            ControllerInput = null;
            ControllerDevice = null;
            Array.Clear(ControllerControls, 0, ControllerControls.Length);
            ControllerBindingsDirty = true;
            ControllerPreviouslyAccepted = false;
            if (wasRunning && IsDebugLogChannelEnabled("Controller"))
                WriteDebugEvent("Controller",
                    "Overrides disabled; native layout restored and pending inputs cleared.");
        }

        /// <summary>
        /// Overrides apply only while running, enabled and built for the live ZInput; a stale
        /// instance leaves every query native.
        /// </summary>
        private static bool HasControllerOverrides
        {
            get { return ControllerRunning && (EnableControllerOverrides?.Value ?? false) &&
                         ReferenceEquals(ControllerInput, ZInput.instance); }
        }

        /// <summary>
        /// kind is 0 for held, 1 for down and 2 for up, matching the three postfixes below. A
        /// replacing action overwrites Valheim's result; others OR into it. For example, native
        /// true with override false gives false when replacing and true otherwise.
        /// </summary>
        private static void ReadControllerOverride(string name, int kind, ref bool result)
        {
            if (!HasControllerOverrides || !ControllerOverrides.TryGetValue(name, out ControllerActionOverride action)) return;
            bool value = action.State.Read(kind, Time.inFixedTimeStep);
            result = action.Replace ? value : result || value;
        }

        public static void ControllerHeldPostfix(string name, ref bool __result) { ReadControllerOverride(name, 0, ref __result); }
        public static void ControllerDownPostfix(string name, ref bool __result) { ReadControllerOverride(name, 1, ref __result); }
        public static void ControllerUpPostfix(string name, ref bool __result) { ReadControllerOverride(name, 2, ref __result); }

        /// <summary>
        /// A replacing action reports its own timer; otherwise the larger of the native and
        /// override timers wins.
        /// </summary>
        public static void ControllerTimerPostfix(string name, ref float __result)
        {
            if (HasControllerOverrides && ControllerOverrides.TryGetValue(name, out ControllerActionOverride action))
                __result = action.Replace ? action.State.PressedTimer : Mathf.Max(__result, action.State.PressedTimer);
        }

        public static void ControllerLastTimerPostfix(string name, ref float __result)
        {
            if (HasControllerOverrides && ControllerOverrides.TryGetValue(name, out ControllerActionOverride action))
                __result = action.Replace ? action.State.LastPressedTimer : Mathf.Max(__result, action.State.LastPressedTimer);
        }

        /// <summary>
        /// Hints change only for custom actions and only while a gamepad is the active device.
        /// </summary>
        public static void ControllerHintPostfix(string name, ref string __result)
        {
            if (HasControllerOverrides && ZInput.IsGamepadActive() &&
                ControllerOverrides.TryGetValue(name, out ControllerActionOverride action) && action.Custom)
                __result = action.Hint;
        }

        /// <summary>
        /// When Valheim resets one button, its override resets too and waits for release if its
        /// buttons are still down.
        /// </summary>
        public static void ControllerResetButtonPostfix(string name)
        {
            if (HasControllerOverrides && ControllerOverrides.TryGetValue(name, out ControllerActionOverride action))
            {
                action.State.Reset();
                action.WaitForRelease = (ControllerRaw & action.Mask) != 0;
            }
        }

        public static void ControllerResetAllPostfix()
        {
            if (HasControllerOverrides) ResetControllerInputState(true);
        }

        /// <summary>
        /// A layout refresh not made by SetControllerRuntimeLayout, such as one from Valheim, marks
        /// the table for rebuild.
        /// </summary>
        public static void ControllerLayoutPostfix(ZInput __instance)
        {
            if (ControllerApplyingLayout) return;
            ControllerBindingsDirty = true;
        }

        /// <summary>
        /// A layout change by Valheim while running becomes the layout to restore on shutdown. The
        /// table is marked dirty in every case.
        /// </summary>
        public static void ControllerNativePresetPostfix(ZInput __instance)
        {
            if (ControllerRunning && !ControllerApplyingLayout && ReferenceEquals(ControllerInput, __instance))
                ControllerNativeLayout = ZInput.InputLayout;
            ControllerBindingsDirty = true;
        }

        /// <summary>
        /// Reads the hold action's held state, passing false for the fixed-step argument.
        /// </summary>
        private static bool ControllerLockOnHeld()
        {
            return HasControllerOverrides && ControllerOverrides.TryGetValue("GcoLockOnHold", out ControllerActionOverride hold) && hold.State.Read(0, false);
        }

        /// <summary>
        /// Reads the toggle action's pressed-this-step state (kind 1), passing false for the
        /// fixed-step argument.
        /// </summary>
        private static bool ControllerLockOnPressed()
        {
            return HasControllerOverrides && ControllerOverrides.TryGetValue("GcoLockOn", out ControllerActionOverride toggle) && toggle.State.Read(1, false);
        }

        #endregion

        #region Counter damage domains
        /// <summary>
        /// Registers the global PvP counter multiplier with a default of 1.0.
        /// </summary>
        private void BindCounterDamageDomains()
        {
            GlobalPvpCounterDamageMultiplier = BindConfig("Counter Damage", nameof(GlobalPvpCounterDamageMultiplier), 1.0f,
                "Global PvP counter-damage multiplier. Multiplies the attack's PvP counter multiplier before the PvP damage curve. "
                + "PvE counter settings do not apply. 1 leaves the per-attack value unchanged. Ignored while the attacker's weapon "
                + "type's Apply GCO PvP is Off.");
        }
        #endregion

        #region Crosshair configuration
        /// <summary>
        /// Any crosshair setting marks the custom crosshair dirty, and the lock-on marker too when
        /// it draws from CrosshairSettings. Only the vanilla-crosshair, charge-bar and
        /// dynamic-crosshair entries change which crosshair shows, so only they recompute
        /// visibility.
        /// </summary>
        private static void OnCrosshairConfigChanged(ConfigEntryBase entry)
        {
            if (entry?.Definition.Section != CrosshairSection) return;
            if (IsDebugLogChannelEnabled(CrosshairSection))
                WriteDebugEvent(CrosshairSection, $"config {entry.Definition.Key}={GetRawLocalSerializedValue(entry)}");
            CustomCrosshair.Dirty = true;
            if (ReferenceEquals(LockOnMarkerSource, CrosshairSettings)) LockOnMarker.Dirty = true;
            if (ReferenceEquals(entry, UseVanillaCrosshair) || ReferenceEquals(entry, ShowArrowChargeBar) || ReferenceEquals(entry, DynamicCrosshair))
                UpdateLockOnCrosshairVisibility();
        }

        /// <summary>
        /// Shows the custom crosshair only when asked to, with the HUD visible and not user-hidden,
        /// the native crosshair active in the hierarchy, and LockOnCrosshairWasEnabled set. It logs
        /// only on a change of that state, and hides the crosshair whenever a centre cannot be
        /// found.
        /// </summary>
        private static void UpdateCustomCrosshair(Hud hud, bool show)
        {
            Image source = hud == null ? null : hud.m_crosshair;
            bool active = show && hud != null && hud.IsVisible() && !Hud.IsUserHidden() &&
                          source != null && source.gameObject.activeInHierarchy && LockOnCrosshairWasEnabled;
            if (active != CustomCrosshairWasActive)
            {
                CustomCrosshairWasActive = active;
                if (IsDebugLogChannelEnabled(CrosshairSection))
                    WriteDebugEvent(CrosshairSection, active
                        ? "Custom crosshair replaces the native crosshair."
                        : "Custom crosshair hidden; native display follows the current preference and HUD state.");
            }

            if (!active || source == null ||
                !TryGetCrosshairCentre(source, out RectTransform parent, out Vector2 centre))
            {
                CustomCrosshair.Hide();
                return;
            }

            // Placed under the native crosshair's parent and on its layer, at the native
            // crosshair's centre, with its spread set from RangedSpreadLocalRadius. SetActive runs
            // only when the image is inactive.
            CustomCrosshair.Ensure(parent, source.gameObject.layer, CrosshairSettings, "GCO Custom Crosshair");
            CustomCrosshair.Image.rectTransform.anchoredPosition = centre;
            CustomCrosshair.SetSpread(CrosshairSettings, RangedSpreadLocalRadius);
            if (!CustomCrosshair.Image.gameObject.activeSelf) CustomCrosshair.Image.gameObject.SetActive(true);
        }

        /// <summary>
        /// Projects the native crosshair's world position to screen space through the UI camera,
        /// then into the parent's local space. It returns false with a default centre when the
        /// parent is not a RectTransform or the conversion fails.
        /// </summary>
        private static bool TryGetCrosshairCentre(Image source, out RectTransform parent, out Vector2 centre)
        {
            centre = default;
            parent = source.transform.parent as RectTransform;
            if (parent == null) return false;
            Camera camera = GetLockOnUiCamera(source);
            return RectTransformUtility.ScreenPointToLocalPointInRectangle(
                parent, RectTransformUtility.WorldToScreenPoint(camera, source.transform.position), camera, out centre);
        }
        #endregion
    }
}
