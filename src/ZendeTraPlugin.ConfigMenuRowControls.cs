/*
 * Builds the rows of the config menu: headings, notes and one row per config entry, each with a
 * control picked from the entry's setting type and acceptable values. AddRow lays out a row, calls
 * BuildControl to choose its kind and controls, stores it in _rows and calls RefreshRow to load
 * the current value. Every edit goes through SetValue, which rechecks CanEditRow, assigns
 * BoxedValue only when the value changed, and then refreshes the row so the control shows what the
 * entry actually holds. A slider drag skips saving and chat broadcast until ReleaseSlider saves
 * and broadcasts once. Choice lists are inserted as sibling rows under their owner and torn down
 * by CloseChoices.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ZendeTra
{
    public sealed partial class ZendeTraPlugin : BaseUnityPlugin
    {
        #region Plugin
        private sealed partial class ConfigMenuView
        {
            #region Elements

            /// <summary>Section heading: tab-label text; when clickable, the whole panel opens its page.</summary>
            private void AddHeading(string text, Action onClick)
            {
                // Headings go into the same _rowsContent as rows, so they keep their place in the
                // vertical order.
                RectTransform obj = NewRect("Heading", _rowsContent);
                // The heading uses the selected-tab text style, enlarged by ReadingBoost like
                // every other text in the menu.
                GcoTextStyle headingStyle = _style.TabSelectedText.OnPanel(_style.TabSelectedText.Size + ReadingBoost);
                AddLayoutHeight(obj, FitHeight(34, headingStyle.Size));
                TextMeshProUGUI text2 = AddText(obj, "Text", text, headingStyle, TextAlignmentOptions.BottomLeft);
                // The text fills the heading, inset 6 on the left and right and 2 at the bottom,
                // and sits on the bottom-left so it reads as a caption over the rows below.
                Anchor(text2.rectTransform, 0, 0, 1, 1, 6, 2, -6, 0);
                // A heading with no callback stays plain text, with no Button and no Image to
                // catch clicks.
                if (onClick == null)
                    return;
                Button button = obj.gameObject.AddComponent<Button>();
                Image image = obj.gameObject.AddComponent<Image>();
                // Fully transparent, so nothing is drawn, but the Image still gives the Button a
                // graphic that receives clicks over the whole heading.
                image.color = new Color(1, 1, 1, 0);
                button.targetGraphic = image;
                button.onClick.AddListener(delegate { onClick(); });
                // Only clickable headings have their text passed through OpenPageHeading; plain
                // headings keep the raw text.
                text2.text = OpenPageHeading.Format(text);
            }

            /// <summary>Explanatory note.</summary>
            private void AddNote(string text)
            {
                RectTransform rectTransform = NewRect("Note", _rowsContent);
                // Note text is the scaled 16 label size plus ReadingBoost.
                float noteSize = LabelScaled(16f) + ReadingBoost;
                LayoutElement orAddComponent = rectTransform.gameObject.AddComponent<LayoutElement>();
                // The minimum height comes from FitHeight with a base of 40, and flexibleWidth
                // lets the note take the full row width.
                orAddComponent.minHeight = FitHeight(40, noteSize);
                orAddComponent.flexibleWidth = 1f;
                // The vertical layout group sizes the text child to the width minus 10 px padding
                // per side, so a wrapped note grows the note's height instead of overflowing it.
                VerticalLayoutGroup obj = rectTransform.gameObject.AddComponent<VerticalLayoutGroup>();
                obj.padding = new RectOffset(10, 10, 4, 4);
                obj.childAlignment = TextAnchor.MiddleLeft;
                obj.childControlWidth = obj.childControlHeight = true;
                obj.childForceExpandWidth = true;
                obj.childForceExpandHeight = false;
                // Normal wrapping lets long notes break over several lines within the padded
                // width.
                AddText(rectTransform, "Text", text, _style.Body.OnPanel(noteSize), TextAlignmentOptions.MidlineLeft).textWrappingMode =
                    TextWrappingModes.Normal;
            }

            /// <summary>One [synced] entry: a fixed-height highlight strip, the label filling
            /// the left, and the control anchored to the right EDGE — so wider rows (0.5) push
            /// the controls right instead of swelling the middle label.</summary>
            private void AddRow(ConfigEntryBase entry, GcoLayoutPlacement layout)
            {
                RectTransform rowRect = NewRect("Row", _rowsContent);
                // Row height is the larger of the label-based height and the control height plus
                // 6, so a tall control never spills out of its row.
                float labelSize = _style.LabelSize + ReadingBoost;
                float controlHeight = ControlHeight;
                AddLayoutHeight(rowRect, Math.Max(FitHeight(38, labelSize), controlHeight + 6f));

                // Sharp highlight panel, tinted on hover.
                Image rowHover = rowRect.gameObject.AddComponent<Image>();
                // Transparent at rest; the pointer Enter handler raises the alpha to 0.05 for the
                // hover tint.
                rowHover.color = new Color(1, 1, 1, 0);
                // The row record starts with entry, layout and rect; BuildControl later fills in
                // Kind, the controls and their references.
                ConfigMenuRow row = new ConfigMenuRow { Entry = entry, Layout = layout, Rect = rowRect };

                // Server marker for real server-action entries only.
                if (IsMultiplayerSyncEntry(entry) || IsServerSparringAction(entry))
                {
                    // A bold "*" in a 16 px strip at the left edge marks sync and server sparring
                    // entries.
                    TextMeshProUGUI server = AddText(rowRect, "Server", "*", _style.Body.OnPanel(LabelScaled(18f) + ReadingBoost, FontStyles.Bold), TextAlignmentOptions.Center);
                    Anchor(server.rectTransform, 0, 0, 0, 1, 0, 0, 16, 0);
                }
                // The slot tag is shown only when the layout has slot text; a modded slot appends
                // " mod" before translation. It occupies 16 to 68 px from the left.
                if (layout.Slot.Length > 0)
                {
                    TextMeshProUGUI slot = AddText(rowRect, "Slot", layout.ModdedSlot ? GcoText.T(layout.Slot + " mod") : GcoText.T(layout.Slot), _style.TabSelectedText.OnPanel(LabelScaled(15f) + ReadingBoost), TextAlignmentOptions.Center);
                    Anchor(slot.rectTransform, 0, 0, 0, 1, 16, 0, 68, 0);
                    ShrinkToFit(slot);
                }

                // While searching, rows that carry their heading in the name read e.g.
                // "Block Charge Speeds [Can Interrupt] Left Hand".
                string rowLabel = layout.HeadingInName && GcoText.IsSearchQuery(_searchText)
                    ? SafeText(HeadingName.Format(GcoText.T(layout.Heading), RowLabel(layout, false)))
                    : RowLabel(layout, false);
                // The label runs from SliderValueWidth on the left to 460 px short of the right
                // edge and ends in an ellipsis when too long, so it never reaches the badge and
                // control columns.
                TextMeshProUGUI label = AddText(rowRect, "Label", rowLabel, _style.Body.OnPanel(labelSize), TextAlignmentOptions.MidlineLeft);
                Anchor(label.rectTransform, 0, 0, 1, 1, SliderValueWidth, 0, -460, 0);
                label.overflowMode = TextOverflowModes.Ellipsis;

                // 'BETA' and 'PVP' badges sit just left of the control; a server lock adds
                // the 'HOST' badge to the same text when the row is refreshed.
                List<string> badges = new List<string>();
                if (layout.Beta) badges.Add(GcoText.T("BETA"));
                if (layout.Pvp)  badges.Add(GcoText.T("PVP"));
                // BadgeText keeps the base badges (empty when neither flag is set) so RefreshRow
                // can rebuild the shown text with or without the host badge.
                row.BadgeText = string.Join(" ", badges.ToArray());
                row.Badges = AddText(rowRect, "Badges", row.BadgeText,
                    _style.Body.OnPanel(LabelScaled(LockOnCameraTurnRate) + ReadingBoost, FontStyles.Bold),
                    TextAlignmentOptions.MidlineRight);
                // The badge column spans 456 to 336 px from the right edge, just left of the
                // control area that starts at 330.
                Anchor(row.Badges.rectTransform, 1, 0, 1, 1, -456, 0, -336, 0);
                ShrinkToFit(row.Badges);

                // Control area ends before the unit column, so digit boxes end before the text
                RectTransform control = NewRect("Control", rowRect);
                // The control area is vertically centred, controlHeight tall, and spans 330 to 46
                // px from the right edge, leaving the last 46 px for the unit column at 40 to 2.
                Anchor(control, 1, 0.5f, 1, 0.5f, -330, -controlHeight * 0.5f, -46, controlHeight * 0.5f);
                // BuildControl must run before the unit check below, since that check reads the
                // Kind it sets.
                BuildControl(row, control);

                // Units appear only beside numeric and slider controls; a unit on a toggle or
                // choice row is not drawn.
                if ((layout.Unit.Length > 0) && (row.Kind == ConfigMenuControl.Number || row.Kind == ConfigMenuControl.Slider))
                {
                    TextMeshProUGUI unit = AddText(rowRect, "Unit", UnitText(layout.Unit), _style.Body.OnPanel(LabelScaled(16f) + ReadingBoost), TextAlignmentOptions.MidlineLeft);
                    Anchor(unit.rectTransform, 1, 0, 1, 1, -40, 0, -2, 0);
                }

                ConfigMenuHover pointer = rowRect.gameObject.AddComponent<ConfigMenuHover>();
                // Enter records this row as pointed at and tints it; the description panel changes
                // only while no description is kept.
                pointer.Enter = delegate { _pointerRow = pointer; rowHover.color = new Color(1, 1, 1, 0.05f); if (_keptPointer is null) WriteDescription(LocalDisplayName(layout, false), DescribeEntry(entry, layout)); };
                // Exit clears _pointerRow only if it still points at this row, and leaves the tint
                // on when this row holds the kept description.
                pointer.Exit = delegate { if (ReferenceEquals(_pointerRow, pointer)) _pointerRow = null; if (!ReferenceEquals(_keptPointer, pointer)) rowHover.color = new Color(1, 1, 1, 0); };
                // Clicking a row toggles whether its description stays in the panel.
                pointer.Click = delegate { ToggleKeptDescription(pointer, rowHover, LocalDisplayName(layout, false), DescribeEntry(entry, layout)); };
                // Rows are keyed by entry, so building a second row for the same entry replaces
                // the earlier one in _rows.
                _rows[entry] = row;
                // The first refresh fills the control, sets interactable state and applies any
                // host badge.
                RefreshRow(row);
            }

            #endregion

            #region Controls

            private void BuildControl(ConfigMenuRow row, RectTransform parent)
            {
                ConfigEntryBase entry = row.Entry;
                Type settingType = entry.SettingType;

                // A command check comes before the plain bool check, so a runnable bool entry
                // becomes a button rather than a toggle.
                if (settingType == typeof(bool) && IsRunnableCommandEntry(entry))
                {
                    row.Kind = ConfigMenuControl.Action;
                    Button button = AddButton(parent, "Run", GcoText.T(ActionLabel(entry)), out RectTransform runRect, ReadingBoost);
                    Stretch(runRect);
                    // The button only starts RunAction; confirmations and the actual set happen
                    // there.
                    button.onClick.AddListener(delegate { RunAction(row); });
                    row.Controls.Add(button);
                }
                else if (settingType == typeof(bool))
                {
                    row.Kind = ConfigMenuControl.Toggle;
                    row.Toggle = AddToggle(parent, "Toggle", out RectTransform toggleRect);
                    // The toggle is a 30 by 30 box at the left of the control area, vertically
                    // centred.
                    Anchor(toggleRect, 0, 0.5f, 0, 0.5f, 0, -15, 30, 15);
                    // Each user toggle goes through SetValue; RefreshRow uses
                    // SetIsOnWithoutNotify, so refreshing does not fire this listener again.
                    row.Toggle.onValueChanged.AddListener(delegate (bool value) { SetValue(row, value); });
                    row.Controls.Add(row.Toggle);
                }
                else if (settingType == typeof(KeyCode))
                {
                    row.Kind = ConfigMenuControl.Key;
                    Button button = AddButton(parent, "Key", string.Empty, out RectTransform keyRect, ReadingBoost);
                    Stretch(keyRect);
                    // The button's child text is the value label that RefreshRow fills with the
                    // key name or the capture prompt.
                    row.Value = button.GetComponentInChildren<TextMeshProUGUI>();
                    button.onClick.AddListener(delegate { BeginCapture(row); });
                    row.Controls.Add(button);
                }
                else
                {
                    // For the remaining types a non-empty choice list wins over a slider, so an
                    // entry with a list of acceptable values always gets the pick-one control.
                    object[] choices = GetChoices(entry);
                    if (choices != null && choices.Length > 0)
                    {
                        row.Kind = ConfigMenuControl.Choice;
                        row.Choices = choices;
                        var panel = NewRect("Value", parent);
                        Stretch(panel);
                        Image image = panel.gameObject.AddComponent<Image>();
                        _style.Field.Apply(image);
                        Button button = panel.gameObject.AddComponent<Button>();
                        button.targetGraphic = image;
                        AddSfx(panel.gameObject);
                        GcoTextStyle body = _style.Body.With(_style.Body.Size + ReadingBoost);
                        row.Value = AddText(panel, "Text", string.Empty, body, TextAlignmentOptions.Center);
                        // The value text leaves 30 px on the right for the expand marker, which
                        // sits from 28 to 6 px from the edge.
                        Anchor(row.Value.rectTransform, 0, 0, 1, 1, 8, 0, -30, 0);
                        row.Value.overflowMode = TextOverflowModes.Ellipsis;
                        ShrinkToFit(row.Value);
                        // The marker reads "+" when closed; ToggleChoices sets it to "-" and
                        // CloseChoices back to "+".
                        row.Expand = AddText(panel, "Expand", "+", body, TextAlignmentOptions.Center);
                        Anchor(row.Expand.rectTransform, 1, 0, 1, 1, -28, 0, -6, 0);
                        button.onClick.AddListener(delegate { ToggleChoices(row); });
                        row.Controls.Add(button);
                    }
                    else if (TryGetSliderRange(entry, out float min, out float max, out float step))
                    {
                        row.Kind = ConfigMenuControl.Slider;
                        row.SliderMin = min;
                        row.SliderStep = step;
                        // The slider is built with the number of steps in the range; for min 0,
                        // max 2 and step 0.25 that is 8, and positions 0 to 8 are mapped back to
                        // values in SlideTo.
                        row.Slider = AddSlider(parent, "Slider", Mathf.RoundToInt((max - min) / step), out RectTransform sliderRect, out row.Hold);
                        // The slider stops 82 px short of the right edge, leaving room for the 72
                        // px number box anchored there.
                        Anchor(sliderRect, 0, 0.5f, 1, 0.5f, 0, -10, -82, 10);
                        row.Slider.onValueChanged.AddListener(delegate (float position) { SlideTo(row, position); });
                        // Releasing the slider hands off to ReleaseSlider, which saves and
                        // broadcasts the drag's final value.
                        row.Hold.Released = ReleaseSlider;
                        row.Input = AddInput(parent, "Input", string.Empty, out RectTransform inputRect, ReadingBoost);
                        Anchor(inputRect, 1, 0, 1, 1, -72, 0, 0, 0);
                        row.Input.contentType = TMP_InputField.ContentType.DecimalNumber;
                        // Typed numbers go through CommitText, which parses, clamps and then calls
                        // SetValue.
                        row.Input.onEndEdit.AddListener(delegate (string text) { CommitText(row, text); });
                        row.Controls.Add(row.Slider);
                        row.Controls.Add(row.Input);
                    }
                    else
                    {
                        bool numeric = IsNumericConfigType(settingType);
                        bool color = settingType == typeof(Color);
                        // Anything else is a numeric box, a colour box with swatch, or plain text,
                        // in that order of preference.
                        row.Kind = numeric ? ConfigMenuControl.Number : (color ? ConfigMenuControl.Color : ConfigMenuControl.Text);
                        row.Input = AddInput(parent, "Input", string.Empty, out RectTransform inputRect, ReadingBoost);
                        Stretch(inputRect);
                        if (color)
                        {
                            // The colour box gives up 40 px on the right for the 32 px swatch
                            // anchored there.
                            inputRect.offsetMax = new Vector2(-40f, 0f);
                            RectTransform swatch = NewRect("Swatch", parent);
                            Anchor(swatch, 1, 0.5f, 1, 0.5f, -32, -14, 0, 14);
                            row.Swatch = swatch.gameObject.AddComponent<Image>();
                        }

                        // float, double and decimal accept decimals; every other numeric type gets
                        // integer-only input.
                        if (numeric)
                            row.Input.contentType = settingType == typeof(float) || settingType == typeof(double) || settingType == typeof(decimal)
                                ? TMP_InputField.ContentType.DecimalNumber
                                : TMP_InputField.ContentType.IntegerNumber;
                        row.Input.onEndEdit.AddListener(delegate (string text) { CommitText(row, text); });
                        row.Controls.Add(row.Input);
                    }
                }
            }

            private void RefreshRow(ConfigMenuRow row)
            {
                // The value is read from the local config each time, so the row always shows the
                // stored value, not what was typed.
                object value = GetRawLocalConfigValue(row.Entry);
                switch (row.Kind)
                {
                    case ConfigMenuControl.Toggle:
                        // A non-bool value shows as off.
                        row.Toggle.SetIsOnWithoutNotify(value is bool && (bool)value);
                        break;
                    case ConfigMenuControl.Key:
                        // The row currently waiting for a key press shows the prompt instead of
                        // its key.
                        row.Value.text = _capturing == row
                            ? GcoText.T("Press a key...")
                            : KeyDisplay(value is KeyCode ? (KeyCode)value : KeyCode.None);
                        break;
                    case ConfigMenuControl.Choice:
                        row.Value.text = ChoiceText(value);
                        // Refreshing the row whose list is open closes that list, so a pick or an
                        // outside change collapses it.
                        if (_choicesRow == row) CloseChoices();
                        break;
                    case ConfigMenuControl.Number:
                        // A focused box is not overwritten, so a refresh while typing does not
                        // replace the user's text.
                        if (!row.Input.isFocused) row.Input.SetTextWithoutNotify(FormatNumber(value));
                        break;
                    case ConfigMenuControl.Slider:
                        // The slider moves only for float values: value 1.3 with min 0 and step
                        // 0.25 gives 5.2, rounded to position 5.
                        if (value is float) row.Slider.SetValueWithoutNotify(Mathf.Round(((float)value - row.SliderMin) / row.SliderStep));
                        if (!row.Input.isFocused) row.Input.SetTextWithoutNotify(FormatNumber(value));
                        break;
                    case ConfigMenuControl.Text:
                    case ConfigMenuControl.Color:
                        // Strings show directly; other types, such as Color, show their serialized
                        // config text.
                        if (!row.Input.isFocused) row.Input.SetTextWithoutNotify(value as string ?? GetRawLocalSerializedValue(row.Entry));
                        // The swatch exists only on colour rows and takes the parsed colour.
                        if (row.Swatch != null && value is Color)
                        {
                            Color c = (Color)value;
                            row.Swatch.color = c;
                        }
                        break;
                }

                // All controls of a row share one interactable state.
                bool editable = CanEditRow(row, out bool serverLocked);
                foreach (Selectable selectable in row.Controls)
                    selectable.interactable = editable;
                // A server-locked row shows the host badge, combined with any base badges through
                // HostBadge, or "HOST" alone when there are none.
                if (row.Badges != null)
                    row.Badges.text = serverLocked
                        ? (row.BadgeText.Length > 0 ? HostBadge.Format(row.BadgeText) : GcoText.T("HOST"))
                        : row.BadgeText;
            }

            private bool CanEditRow(ConfigMenuRow row, out bool serverLocked)
            {
                ConfigEntryBase entry = row.Entry;
                // serverLocked covers both a failed config permission check and read-only tags.
                serverLocked = !CanEditConfigEntry(entry) || IsReadOnlyByTags(entry);
                if (serverLocked)
                    return false;

                // Ruleset / bulk reset buttons must stay host/solo only: never show them
                // editable on a connected client without server config permission.
                if (row.Kind == ConfigMenuControl.Action &&
                    (entry == SetToGoosRuleset || entry == SetToVanillaRuleset ||
                     IsScopedVanillaResetKey(entry.Definition.Key)))
                {
                    // On a client replica without server config permission, ruleset and bulk reset
                    // buttons count as server-locked, so they also get the host badge.
                    if (IsConditionalSyncClientReplica() && !HasGcoServerConfigPermission())
                    {
                        serverLocked = true;
                        return false;
                    }
                }

                // Debug cheat entries need cheat permission, but this refusal leaves serverLocked
                // false, so no host badge appears.
                return !IsGcoDebugCheatConfigEntry(entry) || HasGcoDebugCheatPermission();
            }

            private void SetValue(ConfigMenuRow row, object value)
            {
                // Permission is checked again at write time, since it can change after the row was
                // built; the refresh puts the control back to the stored value.
                if (!CanEditRow(row, out _))
                {
                    RefreshRow(row);
                    return;
                }
                try
                {
                    // An equal value is not reassigned, so no set happens when nothing changed.
                    if (!Equals(GetRawLocalConfigValue(row.Entry), value))
                        row.Entry.BoxedValue = value;
                }
                catch (Exception error)
                {
                    // A failed set is logged as a warning, and the refresh below reverts the
                    // control.
                    Log.LogWarning("GCO config menu could not set [" + row.Entry.Definition.Section + "] " + row.Entry.Definition.Key + ": " + error.Message);
                }
                RefreshRow(row);
            }

            /// <summary>The slider range comes from the entry's own declared acceptable range
            /// and a registered slider step; anything else gets no slider.</summary>
            private static bool TryGetSliderRange(ConfigEntryBase entry, out float min, out float max, out float step)
            {
                // The outs are zeroed for the early exit; when the step or range check fails, min
                // and max still hold the range.
                min = max = 0f;
                if (!ConfigSliderSteps.TryGetValue(entry, out step) ||
                    entry.Description.AcceptableValues is not AcceptableValueRange<float> range)
                    return false;
                min = range.MinValue;
                max = range.MaxValue;
                // A zero or negative step, or an empty or inverted range, gets no slider.
                return step > 0f && max > min;
            }

            private void SlideTo(ConfigMenuRow row, float position)
            {
                // Position becomes min plus position times step, rounded to 4 places to drop float
                // drift: min 0.5, step 0.1, position 3 gives 0.8.
                float value = (float)Math.Round(row.SliderMin + position * row.SliderStep, 4);
                // When the slider is not held, for example when moved by keyboard or gamepad, or
                // when there is no plugin instance, the change saves and broadcasts normally.
                if (row.Hold == null || !row.Hold.Held || Instance == null)
                {
                    SetValue(row, value);
                    return;
                }

                // While the mouse is held, keep the drag local: set the value but skip the
                // per-change file write and the broadcast to the rest of the server.
                ConfigFile file = Instance.Config;
                // The original SaveOnConfigSet is restored in the finally block even when SetValue
                // throws.
                bool saveOnSet = file.SaveOnConfigSet;
                file.SaveOnConfigSet = false;
                _suppressGcoChatBroadcast = true;
                try { SetValue(row, value); }
                finally { _suppressGcoChatBroadcast = false; file.SaveOnConfigSet = saveOnSet; }
                // The dragged row is remembered so ReleaseSlider knows which entry to save and
                // broadcast.
                _slidRow = row;
            }

            /// <summary>Mouse released: persist the final value once and broadcast it once.</summary>
            private void ReleaseSlider()
            {
                ConfigMenuRow row = _slidRow;
                // The row is cleared first, so a second release with no drag in between does
                // nothing.
                _slidRow = null;
                if (row == null || Instance == null)
                    return;
                // One save on release writes the whole config file with the drag's final value.
                Instance.Config.Save();
                if (!ShouldSkipGcoConfigChangeBroadcast(row.Entry))
                    BroadcastGcoConfigChange(row.Entry);
            }

            private void CommitText(ConfigMenuRow row, string text)
            {
                // Null becomes empty, and surrounding spaces are trimmed before parsing.
                text = (text ?? string.Empty).Trim();
                Type settingType = row.Entry.SettingType;
                try
                {
                    object value;
                    if (row.Kind == ConfigMenuControl.Number || row.Kind == ConfigMenuControl.Slider)
                    {
                        double number;
                        // Commas count as decimal points and parsing uses the invariant culture,
                        // so "1,5" reads as 1.5; unparsable, NaN or infinite input restores the
                        // stored text.
                        if (!double.TryParse(text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out number) ||
                            double.IsNaN(number) || double.IsInfinity(number))
                        {
                            RefreshRow(row);
                            return;
                        }
                        // Integer types round to the nearest whole number before conversion;
                        // Math.Round rounds halves to even, so 2.5 becomes 2 and 3.5 becomes 4. A
                        // value outside the type's range throws and is caught below.
                        value = settingType == typeof(float) ? (object)(float)number
                            : settingType == typeof(double) ? (object)number
                            : settingType == typeof(decimal) ? (object)(decimal)number
                            : Convert.ChangeType(Math.Round(number), settingType, CultureInfo.InvariantCulture);
                    }
                    else if (settingType == typeof(string))
                        value = text;
                    else
                        value = TomlTypeConverter.ConvertToValue(settingType == typeof(Color) ? text.TrimStart('#') : text, settingType);

                    AcceptableValueBase acceptable = row.Entry.Description.AcceptableValues;
                    // Declared acceptable values clamp the result, so a number beyond a range
                    // lands on its nearest bound.
                    if (acceptable != null)
                        value = acceptable.Clamp(value);
                    SetValue(row, value);
                }
                catch
                {
                    // Any conversion or clamp failure just restores the stored value.
                    RefreshRow(row);
                }
            }

            private void ToggleChoices(ConfigMenuRow row)
            {
                // Clicking the row whose list is open closes it; clicking another row's button
                // moves the list there.
                bool open = _choicesRow != row;
                CloseChoices();
                // Permission is checked after closing, so a locked row still closes an open list
                // but never opens one.
                if (!open || row.Choices == null || !CanEditRow(row, out _))
                    return;
                _choicesRow = row;
                row.Expand.text = "-";
                object current = GetRawLocalConfigValue(row.Entry);
                float height = ControlHeight;
                // Each option is inserted directly after the row, in choice order, by bumping the
                // sibling index.
                int index = row.Rect.GetSiblingIndex();
                foreach (object choice in row.Choices)
                {
                    object picked = choice;
                    RectTransform choiceRect = NewRect("Choice", _rowsContent);
                    choiceRect.SetSiblingIndex(++index);
                    AddLayoutHeight(choiceRect, height + 4);
                    Button button = AddButton(choiceRect, "Option", ChoiceText(choice), out RectTransform buttonRect, ReadingBoost, true);
                    // Option buttons line up with the row's control column, 330 to 46 px from the
                    // right.
                    Anchor(buttonRect, 1, 0.5f, 1, 0.5f, -330, -height * 0.5f, -46, height * 0.5f);
                    // The option equal to the current value gets a mark.
                    if (Equals(choice, current))
                        AddCurrentMark(buttonRect);
                    button.onClick.AddListener(delegate
                    {
                        // The list is closed before SetValue, since the option button clicked is
                        // among the items destroyed.
                        CloseChoices();
                        SetValue(row, picked);
                        // With a gamepad, focus returns to the row's first control because the
                        // focused option no longer exists.
                        if (ZInput.IsExclusiveGamepadActive())
                            SelectIfUsable(row.Controls.Count > 0 ? row.Controls[0] : null);
                    });

                    // Pointing at an option shows the parent setting's panel copy, unless a
                    // description is kept.
                    choiceRect.gameObject.AddComponent<ConfigMenuHover>().Enter =
                        delegate { if (_keptPointer is null) WriteDescription(LocalDisplayName(row.Layout, false), DescribeEntry(row.Entry, row.Layout)); };
                    // Options are tracked so CloseChoices can remove them.
                    _choiceItems.Add(choiceRect);
                }
            }

            private void CloseChoices()
            {
                if (_choicesRow?.Expand != null)
                    _choicesRow.Expand.text = "+";
                _choicesRow = null;
                foreach (RectTransform item in _choiceItems)
                {
                    // Items already destroyed elsewhere are skipped.
                    if (item == null)
                        continue;
                    // Destroy takes effect only at the end of the frame, so deactivating first
                    // drops the item from layout at once.
                    item.gameObject.SetActive(false);
                    UnityEngine.Object.Destroy(item.gameObject);
                }
                _choiceItems.Clear();
            }

            internal static object[] GetChoices(ConfigEntryBase entry)
            {
                AcceptableValueBase acceptable = entry.Description.AcceptableValues;
                if (acceptable != null)
                {
                    // Reflection reads any public AcceptableValues property, such as the one on a
                    // generic acceptable-value list, regardless of its element type.
                    System.Reflection.PropertyInfo property = acceptable.GetType().GetProperty("AcceptableValues", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                    if (property?.GetValue(acceptable) is Array list)
                        return list.Cast<object>().ToArray();
                }

                Type type = entry.SettingType;
                // Non-flags enums offer every value; Distinct removes repeats from names that
                // share a value. Flags enums and other types return null and get no choice
                // control.
                if (type.IsEnum && type.GetCustomAttributes(typeof(FlagsAttribute), false).Length == 0)
                    return Enum.GetValues(type).Cast<object>().Distinct().ToArray();
                return null;
            }
            #endregion

            #region Actions

            private void RunAction(ConfigMenuRow row)
            {
                ConfigEntryBase entry = row.Entry;
                // Ruleset and reset actions are refused with a message while config value hooks
                // are unverified.
                if (!ConfigValueHooksVerified && IsRulesetOrResetAction(entry))
                {
                    SetDescription(RowLabel(row.Layout, false), GcoText.T(ConfigValueHooksRefusal));
                    return;
                }

                if (IsScopedVanillaResetKey(entry.Definition.Key))
                {
                    // Scoped resets, ruleset switches, layout switches and the YAML install each
                    // ask for confirmation first; any other command runs at once.
                    Confirm(ResetConfirm.Format(RowLabel(row.Layout, false)), GcoText.T("Set"), Run);
                    return;
                }

                if (entry == SetToGoosRuleset || entry == SetToVanillaRuleset)
                {
                    ConfirmRuleset(entry == SetToGoosRuleset);
                    return;
                }

                if (entry == SetToClassicLayout || entry == SetToDefaultLayout || entry == SetToDefault2Layout)
                {
                    Confirm(LayoutConfirm.Format(RowLabel(row.Layout, false)), GcoText.T("Set"), Run);
                    return;
                }

                if (entry == InstallDefaultYamlConfigs)
                {
                    ConfirmDefaultYamlInstall(row);
                    return;
                }

                Run();

                void Run()
                {
                    // Running a command means setting its bool entry to true; the confirmations
                    // receive Run as their callback.
                    row.Entry.BoxedValue = true;
                }
            }
            #endregion
        }
    #endregion
    }
}
