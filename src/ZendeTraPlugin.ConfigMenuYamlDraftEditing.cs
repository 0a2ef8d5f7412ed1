/*
 * Builds and drives a weapon profile YAML draft editor in the config menu, with a rows view and a
 * raw text view. Each row pairs an Inherit toggle with a bool toggle, a choice list or a text
 * input, and every row edit goes through WriteYamlValue. WriteYamlValue writes into the shared
 * YamlEditorDraft, reparses it, and refreshes the row, its group heading and the toolbar. Text
 * view edits are stored as PendingText with a half-second check deadline, and switching back to
 * rows needs a clean parse. Opening, reverting, following disk changes and saving all work on that
 * same draft. Opening another file over a dirty draft asks for confirmation, and a save is refused
 * when another loadable file for the same weapon would be picked instead.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection.Emit;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using ConditionalConfigSync;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace ZendeTra
{
    public sealed partial class ZendeTraPlugin
    {
        private sealed partial class ConfigMenuView
        {
            /// <summary>
            /// Adds one editor row under _rowsContent for a field; explicitValue is the draft's own
            /// scalar, and null means the field is inherited.
            /// </summary>
            private void AddYamlRow(YamlEditorGroup group, YamlEditorField field,
                string explicitValue)
            {
                RectTransform rect = NewRect("YamlRow", _rowsContent);
                float labelSize = _style.LabelSize + ReadingBoost;
                float height = ControlHeight;
                // The row takes the larger of the fitted label height and the control height plus
                // 6 units of padding; with a ControlHeight of 40, for example, the row is at least
                // 46 tall.
                AddLayoutHeight(rect, Math.Max(FitHeight(38f, labelSize), height + 6f));
                Image hover = rect.gameObject.AddComponent<Image>();
                // The highlight starts fully transparent, but as a UI Graphic it still catches
                // pointer events over the row's empty areas, which the hover handler below relies
                // on.
                hover.color = new Color(1f, 1f, 1f, 0f);
                var row = new YamlEditorRow { Field = field, Group = group, Rect = rect, Explicit = explicitValue };

                TextMeshProUGUI label = AddText(rect, "Label", YamlFieldLabel(field),
                    _style.Body.OnPanel(labelSize), TextAlignmentOptions.Left);
                // The label spans the row with a 460-unit right inset, leaving room for the
                // Inherit toggle (-452 to -422), its caption (-414 to -336) and the value control
                // (-330 to -46).
                Anchor(label.rectTransform, 0f, 0f, 1f, 1f, 16f, 0f, -460f, 0f);
                label.overflowMode = TextOverflowModes.Ellipsis;

                row.Inherit = AddToggle(rect, "Inherit", out RectTransform inheritBox);
                Anchor(inheritBox, 1f, 0.5f, 1f, 0.5f, -452f, -15f, -422f, 15f);
                Anchor(AddText(rect, "InheritLabel", GcoText.T("Inherit"),
                    _style.Body.OnPanel(LabelScaled(15f) + ReadingBoost), TextAlignmentOptions.Left)
                    .rectTransform, 1f, 0f, 1f, 1f, -414f, 0f, -336f, 0f);
                // This fires only on user clicks, because RefreshYamlRow sets the toggle with
                // SetIsOnWithoutNotify.
                row.Inherit.onValueChanged.AddListener(inherit =>
                {
                    SetYamlInherit(row, inherit);
                });

                RectTransform controlBox = NewRect("Control", rect);
                Anchor(controlBox, 1f, 0.5f, 1f, 0.5f, -330f, -height * 0.5f, -46f, height * 0.5f);
                BuildYamlControl(row, controlBox);

                // A click keeps the help; hovering shows it too, but never replaces one that is kept.
                ConfigMenuHover pointer = rect.gameObject.AddComponent<ConfigMenuHover>();
                pointer.Enter = () =>
                {
                    // The row under the pointer is tracked so that Exit clears it only if this row
                    // is still the current one.
                    _pointerRow = pointer;
                    hover.color = new Color(1f, 1f, 1f, 0.05f);
                    if (ReferenceEquals(_keptPointer, null))
                    {
                        WriteDescription(YamlFieldLabel(field), YamlRowDescription(group, field));
                    }
                };
                pointer.Exit = () =>
                {
                    if (ReferenceEquals(_pointerRow, pointer))
                    {
                        _pointerRow = null;
                    }
                    // A kept row keeps its highlight after the pointer leaves, so the highlight is
                    // cleared only for rows that are not kept.
                    if (!ReferenceEquals(_keptPointer, pointer))
                    {
                        hover.color = new Color(1f, 1f, 1f, 0f);
                    }
                };
                pointer.Click = () =>
                {
                    ToggleKeptDescription(pointer, hover, YamlFieldLabel(field),
                        YamlRowDescription(group, field));
                };
                // CommitYamlText checks membership in _yamlRows, so text edits that end on rows no
                // longer in this list are ignored.
                _yamlRows.Add(row);
                RefreshYamlRow(row);
            }

            private static string YamlRowDescription(YamlEditorGroup group, YamlEditorField field)
            {
                // The text is the inherited value with the dotted path, such as "weapon > damage",
                // and the help follows on a new line only when the field has help text.
                return InheritPath.Format(YamlInheritedText(field),
                    string.Join(" > ", field.Path)) +
                    (field.Help.Length > 0 ? "\n" + YamlFieldHelp(group, field) : string.Empty);
            }

            /// <summary>
            /// Picks the control by field shape: bool fields get a toggle, fields with Choices get
            /// a button that opens a choice list, and every other field gets a text input, limited
            /// to integers or decimals for int and float fields.
            /// </summary>
            private void BuildYamlControl(YamlEditorRow row, RectTransform parent)
            {
                Type type = row.Field.Type;
                if (type == typeof(bool))
                {
                    row.Toggle = AddToggle(parent, "Toggle", out RectTransform box);
                    Anchor(box, 0f, 0.5f, 0f, 0.5f, 0f, -15f, 30f, 15f);
                    row.Toggle.onValueChanged.AddListener(on =>
                    {
                        // Each toggle change is written straight into the draft as a YAML scalar.
                        WriteYamlValue(row, YamlEditorScalar(on));
                    });
                    row.Control = row.Toggle;
                    return;
                }

                if (row.Field.Choices != null)
                {
                    RectTransform shown = NewRect("Value", parent);
                    Stretch(shown);
                    Image plate = shown.gameObject.AddComponent<Image>();
                    _style.Field.Apply(plate);
                    Button button = shown.gameObject.AddComponent<Button>();
                    button.targetGraphic = plate;
                    AddSfx(shown.gameObject);
                    GcoTextStyle body = _style.Body.With(_style.Body.Size + ReadingBoost);
                    row.Value = AddText(shown, "Text", string.Empty, body, TextAlignmentOptions.Center);
                    Anchor(row.Value.rectTransform, 0f, 0f, 1f, 1f, 8f, 0f, -30f, 0f);
                    row.Value.overflowMode = TextOverflowModes.Ellipsis;
                    ShrinkToFit(row.Value);
                    // The "+" mark switches to "-" while the row's choice list is open.
                    row.Expand = AddText(shown, "Expand", "+", body, TextAlignmentOptions.Center);
                    Anchor(row.Expand.rectTransform, 1f, 0f, 1f, 1f, -28f, 0f, -6f, 0f);
                    button.onClick.AddListener(() => ToggleYamlChoices(row));
                    row.Control = button;
                    return;
                }

                row.Input = AddInput(parent, "Input", string.Empty, out RectTransform field,
                    textBoost: ReadingBoost);
                Stretch(field);
                if (type == typeof(int))
                {
                    row.Input.contentType = TMP_InputField.ContentType.IntegerNumber;
                }
                else if (type == typeof(float))
                {
                    row.Input.contentType = TMP_InputField.ContentType.DecimalNumber;
                }
                // Text is committed only when editing ends, not on each keystroke.
                row.Input.onEndEdit.AddListener(text =>
                {
                    CommitYamlText(row, text);
                });
                row.Control = row.Input;
            }

            /// <summary>
            /// Pushes the row's state into its controls without firing their listeners, so
            /// refreshing never writes back into the draft.
            /// </summary>
            private void RefreshYamlRow(YamlEditorRow row)
            {
                YamlEditorField field = row.Field;
                bool inherited = row.Explicit == null;
                row.Inherit.SetIsOnWithoutNotify(inherited);
                if (row.Toggle != null)
                {
                    // An inherited toggle shows the inherited value only if it is a bool. An
                    // explicit value that does not parse as a bool, such as "yes", shows as off.
                    bool on = inherited ? field.Inherited is bool && (bool)field.Inherited :
                        bool.TryParse(row.Explicit, out bool parsed) && parsed;
                    row.Toggle.SetIsOnWithoutNotify(on);
                }
                else if (row.Value != null)
                {
                    // Explicit choices are shown in the spelling used in Choices, so "sword" is
                    // shown as a choice named "Sword".
                    row.Value.text = inherited ? YamlInheritedText(field) :
                        YamlChoiceDisplay(field, YamlChoiceName(field, row.Explicit));
                }
                else if (row.Input != null && !row.Input.isFocused)
                {
                    // A focused input is left alone so that a refresh does not overwrite text the
                    // user is still typing.
                    row.Input.SetTextWithoutNotify(inherited ? YamlInheritedText(field) : row.Explicit);
                }
                // Inherited rows are read-only until Inherit is unchecked.
                row.Control.interactable = !inherited;
            }

            /// <summary>
            /// Matches raw against the choices ignoring case and returns the choice's own spelling.
            /// Raw is returned unchanged when nothing matches, including when raw is null.
            /// </summary>
            private static string YamlChoiceName(YamlEditorField field, string raw)
            {
                foreach (object choice in field.Choices)
                {
                    string name = Convert.ToString(choice, CultureInfo.InvariantCulture) ?? string.Empty;
                    if (name.Equals(raw, StringComparison.OrdinalIgnoreCase))
                    {
                        return name;
                    }
                }
                return raw;
            }

            private void SetYamlInherit(YamlEditorRow row, bool inherit)
            {
                // Checking Inherit writes null for the field. Unchecking it writes the field's
                // start value, so the row becomes explicit with a concrete value.
                WriteYamlValue(row, inherit ? null :
                    YamlEditorScalar(YamlEditorStartValue(row.Field)));
            }

            private void CommitYamlText(YamlEditorRow row, string text)
            {
                // Inherited rows have nothing to commit, and rows dropped from _yamlRows by a
                // rebuild can still send a late end-edit event.
                if (row.Explicit == null || !_yamlRows.Contains(row))
                {
                    return;
                }
                if (!TryParseYamlEditorInput(row.Field, text ?? string.Empty, out object parsed,
                    out string raw))
                {
                    // When parsing fails, the draft is left unchanged, the rejected text is
                    // reported, and the refresh restores the last valid value in the input.
                    SetDescription(YamlFieldLabel(row.Field),
                        NotChanged.Format(raw, YamlRowDescription(row.Group, row.Field)));
                    RefreshYamlRow(row);
                    return;
                }
                WriteYamlValue(row, YamlEditorScalar(parsed));
            }

            private void WriteYamlValue(YamlEditorRow row, string scalar)
            {
                // Without an open draft, edits are dropped.
                YamlProfileDraft draft = YamlEditorDraft;
                if (draft == null)
                {
                    return;
                }
                SetYamlDraftValue(draft, row.Field.Path, scalar);
                // A write to the top-level categoryOverride key rebuilds all rows instead of
                // refreshing only this one.
                if (row.Field.Path.Length == 1 && row.Field.Path[0] == "categoryOverride")
                {
                    RebuildYamlRowsKeepingScroll();
                    return;
                }
                FlatYamlDocument document;
                WeaponProfileDefinition profile;
                if (TryParseYamlDraft(draft, out document, out profile, out string parseError))
                {
                    // After a clean parse, Explicit is read back from the parsed document, so the
                    // row shows what the parser sees rather than the scalar that was typed.
                    row.Explicit = GetYamlEditorExplicit(document, profile, row.Field);
                    if (_yamlHeadings.TryGetValue(row.Group.Id, out var heading))
                    {
                        // The group heading is recounted as the number of the group's fields that
                        // now have an explicit value.
                        heading.Item1.text = YamlHeadingText(row.Group,
                            row.Group.Fields.Count(field => GetYamlEditorExplicit(document, profile,
                                field) != null), true);
                    }
                }
                else
                {
                    // If the draft no longer parses, the written scalar is kept as-is and the
                    // parse error is shown, so the user can go on fixing other rows.
                    row.Explicit = scalar;
                    SetDescription(YamlFieldLabel(row.Field), LeavesYamlError.Format(parseError));
                }
                RefreshYamlRow(row);
                UpdateYamlToolbar();
            }

            private void ToggleYamlChoices(YamlEditorRow row)
            {
                // Any open list is closed first. Clicking the row whose list is open only closes
                // it, and inherited rows or rows without choices never open a list.
                bool opening = _yamlChoicesRow != row;
                CloseYamlChoices();
                if (!opening || row.Field.Choices == null || row.Explicit == null)
                {
                    return;
                }
                _yamlChoicesRow = row;
                row.Expand.text = "-";
                float height = ControlHeight;
                // Each choice row is placed right below the previous one by raising the sibling
                // index, so the list appears under the field in Choices order.
                int index = row.Rect.GetSiblingIndex();
                string current = YamlChoiceName(row.Field, row.Explicit);
                foreach (object choice in row.Field.Choices)
                {
                    // Copied into a per-iteration local so each button's listener writes its own
                    // choice.
                    object picked = choice;
                    string name = Convert.ToString(choice, CultureInfo.InvariantCulture) ?? string.Empty;
                    RectTransform rect = NewRect("Choice", _rowsContent);
                    rect.SetSiblingIndex(++index);
                    AddLayoutHeight(rect, height + 4f);
                    Button button = AddButton(rect, "Option", YamlChoiceDisplay(row.Field, name),
                        out RectTransform part, textBoost: ReadingBoost, fitText: true);
                    Anchor(part, 1f, 0.5f, 1f, 0.5f, -330f, -height * 0.5f, -46f, height * 0.5f);
                    // The current choice is compared in its canonical spelling, so an explicit
                    // "sword" still marks "Sword".
                    if (name == current)
                    {
                        AddCurrentMark(part);
                    }
                    button.onClick.AddListener(() =>
                    {
                        CloseYamlChoices();
                        WriteYamlValue(row, YamlEditorScalar(picked));
                        // The clicked option is destroyed by CloseYamlChoices, so with a gamepad
                        // the selection goes back to the row's control instead of being lost.
                        if (ZInput.IsExclusiveGamepadActive())
                        {
                            SelectIfUsable(row.Control);
                        }
                    });
                    _yamlChoiceItems.Add(rect);
                }
            }

            private void CloseYamlChoices()
            {
                // The "+" mark is restored only if the row still has its Expand text.
                if (_yamlChoicesRow?.Expand != null)
                {
                    _yamlChoicesRow.Expand.text = "+";
                }
                _yamlChoicesRow = null;
                foreach (RectTransform item in _yamlChoiceItems)
                {
                    // Items already destroyed by a rebuild compare equal to null in Unity and are
                    // skipped.
                    if (item == null)
                    {
                        continue;
                    }
                    // Destroy only takes effect later in the frame, so deactivating first removes
                    // the item from the layout right away.
                    item.gameObject.SetActive(false);
                    UnityEngine.Object.Destroy(item.gameObject);
                }
                _yamlChoiceItems.Clear();
            }

            private void ShowYamlText(YamlProfileDraft draft, List<string> notices)
            {
                SetYamlChrome(true);
                string text = draft.Text;
                // The text is set without notifying listeners, and only when it differs, so
                // showing the draft does not feed back into OnYamlTextChanged.
                if (!string.Equals(_yamlText.text, text, StringComparison.Ordinal))
                {
                    _yamlText.SetTextWithoutNotify(text);
                }
                DescribeYamlText(draft, notices);
            }

            /// <summary>
            /// Builds the text view's side panel: a parse error if there is one, then the given
            /// notices, then the general text-view help, under a topic naming the file.
            /// </summary>
            private void DescribeYamlText(YamlProfileDraft draft, List<string> notices)
            {
                var lines = new List<string>();
                FlatYamlDocument document;
                WeaponProfileDefinition profile;
                if (!TryParseYamlDraft(draft, out document, out profile, out string fault))
                {
                    lines.Add(YamlErrorNote.Format(fault));
                }
                lines.AddRange(notices);
                lines.Add(GcoText.T(YamlTextHelp));
                string topic = YamlTextTopic.Format(draft.FileName);
                string body = string.Join("\n", lines);
                // Both strings are compared in their SafeText form, the form the panel holds, so
                // an unchanged description is not set again.
                if (string.Equals(_descriptionTopic.text, SafeText(topic), StringComparison.Ordinal) &&
                    string.Equals(_description.text, SafeText(body), StringComparison.Ordinal))
                {
                    return;
                }
                SetDescription(topic, body);
            }

            private void OnYamlTextChanged(string text)
            {
                YamlProfileDraft draft = YamlEditorDraft;
                if (draft == null)
                {
                    return;
                }
                // Typed text stays pending in the draft, and each keystroke pushes the check
                // deadline half a second later. Unscaled time keeps the deadline moving even when
                // the game's time scale is zero.
                draft.PendingText = text;
                _yamlCheckDueAt = Time.unscaledTime + 0.5f;
                UpdateYamlToolbar();
            }

            private void ToggleYamlView()
            {
                YamlProfileDraft draft = YamlEditorDraft;
                if (draft == null)
                {
                    return;
                }
                // Going from text to rows commits the pending text and stays in text view, with
                // the parse error shown, if the draft does not parse.
                if (YamlEditorTextView)
                {
                    draft.CommitText();
                    FlatYamlDocument document;
                    WeaponProfileDefinition profile;
                    if (!TryParseYamlDraft(draft, out document, out profile, out string fault))
                    {
                        SetDescription(GcoText.T("Rows view"), FixYamlFirst.Format(fault));
                        return;
                    }
                    YamlEditorTextView = false;
                }
                else
                {
                    // Going to text view is refused above YamlEditorTextViewLimit. The limit is
                    // shown with group separators, for example 200000 as "200,000", and the
                    // message differs when the draft has unsaved changes.
                    if (!YamlTextFits(draft.Text))
                    {
                        string maximum = YamlEditorTextViewLimit.ToString("N0", CultureInfo.InvariantCulture);
                        SetDescription(GcoText.T("Text view"), draft.Dirty
                            ? TooLongDirty.Format(maximum, draft.FilePath)
                            : TooLong.Format(maximum, draft.FilePath));
                        return;
                    }
                    YamlEditorTextView = true;
                }
                // -1 cancels any pending text check, since the view is being rebuilt from the
                // current draft.
                _yamlCheckDueAt = -1f;
                if (EventSystem.current != null)
                {
                    // Clearing the selection keeps a control from the old view from staying
                    // selected across the rebuild.
                    EventSystem.current.SetSelectedGameObject(null);
                }
                RebuildRows();
            }

            private void ShowYamlEditorPage()
            {
                // Uses the first layout page flagged as the YAML editor; if there is none, nothing
                // is shown.
                GcoLayoutPage page = LayoutPages.FirstOrDefault(candidate => candidate.YamlEditor);
                if (page != null)
                {
                    ShowPage(page);
                }
            }

            private void RequestYamlProfile(string path)
            {
                YamlProfileDraft current = YamlEditorDraft;
                // Requesting the file already open only brings the editor page forward and keeps
                // the draft as it is.
                if (current != null && SameYamlPath(current.FilePath, path))
                {
                    ShowYamlEditorPage();
                    return;
                }
                // A dirty draft is replaced only after the user confirms the discard.
                if (current != null && current.Dirty)
                {
                    Confirm(DiscardAndOpen.Format(current.FileName, Path.GetFileName(path)),
                        GcoText.T("Discard"), () => OpenYamlProfile(path));
                    return;
                }
                OpenYamlProfile(path);
            }

            private void OpenYamlProfile(string path)
            {
                YamlProfileDraft draft;
                // If the file cannot be opened, the current draft stays open and only the problem
                // is reported.
                if (!TryOpenYamlDraft(path, out draft, out string problem))
                {
                    SetDescription(GcoText.T("YAML editor"), CouldNotOpen.Format(
                        Path.GetFileName(path), problem));
                    return;
                }
                YamlEditorDraft = draft;
                // A new file starts with no cached groups and empty _yamlOpened and _yamlClosed
                // sets, so nothing carries over from the previous file.
                _yamlGroups = null;
                _yamlOpened.Clear();
                _yamlClosed.Clear();
                // A file too long for the text view opens in rows view even if text view was
                // active.
                if (YamlEditorTextView && !YamlTextFits(draft.Text))
                {
                    YamlEditorTextView = false;
                }
                ShowYamlEditorPage();
            }

            private void OpenYamlDraftExternally()
            {
                YamlProfileDraft draft = YamlEditorDraft;
                // Only a clean draft is handed to the external editor.
                if (draft == null || draft.Dirty)
                {
                    return;
                }
                // If the file was deleted, the rows and the file list are rebuilt before reporting
                // that the file is missing.
                if (!File.Exists(draft.FilePath))
                {
                    RebuildYamlRowsKeepingScroll();
                    RebuildList(true);
                    SetDescription(GcoText.T("Open in text editor"), NoLongerExists.Format(draft.FileName));
                    return;
                }
                string failure;
                SetDescription(GcoText.T("Open in text editor"),
                    TryOpenYamlProfileExternally(draft.FilePath, out failure, GcoText.Current)
                    ? ExternalYamlOpenedText(draft.FilePath, GcoText.Current)
                    : ExternalYamlFailedText(draft.FilePath, failure, GcoText.Current));
            }

            /// <summary>
            /// Called when the profile files change on disk: the list refreshes, and the open editor
            /// follows the disk unless an unsaved edit is waiting or another field is being edited.
            /// </summary>
            public void OnYamlFilesChanged()
            {
                // The follow-later flag is cleared on every call and set again below only when
                // following must wait.
                _yamlFollowPending = false;
                if (!IsOpen || _tab != GcoLayoutTab.Yaml)
                {
                    return;
                }
                YamlProfileDraft draft = YamlEditorDraft;
                if (_page?.YamlEditor == true && !GcoText.IsSearchQuery(_searchText))
                {
                    if (draft == null || (!draft.Dirty && YamlDraftFileChanged(draft, _yamlShownSkip)))
                    {
                        EventSystem current = EventSystem.current;
                        bool typing = draft != null && current != null &&
                            current.currentSelectedGameObject == _yamlText.gameObject;
                        // The disk is followed unless some other field has focus. If the YAML text
                        // box has focus, it is deselected first so the rebuild can replace its
                        // text.
                        if (!IsEditingField() || typing)
                        {
                            if (typing)
                            {
                                EventSystem.current.SetSelectedGameObject(null);
                            }
                            RebuildYamlRowsKeepingScroll();
                        }
                        else
                        {
                            _yamlFollowPending = true;
                        }
                    }
                }
                // The list is rebuilt when the open draft changed or the listed files no longer match.
                YamlProfileDraft shown = YamlEditorDraft;
                // Comparing by path as well as by reference keeps a reopened draft of the same
                // file from counting as a different draft.
                if ((!ReferenceEquals(draft, shown) && !(draft != null && shown != null &&
                    SameYamlPath(draft.FilePath, shown.FilePath))) ||
                    (_expanded.Contains(YamlEditorListId) &&
                    !YamlListMatches(ListYamlProfileFiles())))
                {
                    RebuildList(true);
                }
            }

            /// <summary>
            /// The listed names must match the files' names in the same order and case. For
            /// example, listed "a.yaml","b.yaml" does not match files ending in b.yaml then a.yaml.
            /// </summary>
            private bool YamlListMatches(List<string> files)
            {
                if (files.Count != _yamlListedFiles.Count)
                {
                    return false;
                }
                for (int index = 0; index < files.Count; index++)
                {
                    if (!string.Equals(Path.GetFileName(files[index]), _yamlListedFiles[index],
                        StringComparison.Ordinal))
                    {
                        return false;
                    }
                }
                return true;
            }

            private void ConfirmYamlRevert()
            {
                YamlProfileDraft draft = YamlEditorDraft;
                if (draft == null || !draft.Dirty)
                {
                    return;
                }
                // The path is captured before confirming, so the callback reverts the file that
                // was open when the prompt was shown.
                string path = draft.FilePath;
                Confirm(DiscardChanges.Format(draft.FileName), GcoText.T("Discard"), () =>
                {
                    // Reverting reopens the file from disk. If the file has since been deleted,
                    // the draft is dropped and the whole menu is rebuilt.
                    if (File.Exists(path))
                    {
                        OpenYamlProfile(path);
                        return;
                    }
                    YamlEditorDraft = null;
                    RebuildAll(true);
                });
            }

            private void SaveYamlDraft()
            {
                YamlProfileDraft draft = YamlEditorDraft;
                if (draft == null)
                {
                    return;
                }
                // Pending text is committed first so the save covers what the text view shows.
                draft.CommitText();
                WeaponProfileDefinition profile;
                string problem;
                // A draft that fails to parse, or parses to no profile, is never written.
                if (!TryParseWeaponProfileYaml(draft.Text, draft.FilePath, out profile, out problem, null, true) ||
                    profile == null)
                {
                    SetDescription(GcoText.T("Not saved"), WouldSkip.Format(problem));
                    return;
                }
                // Another loadable file for the same weapon may be the one GCO loads.
                var elsewhere = FindYamlProfileFiles(profile.PrefabName)
                    .Where(file => !SameYamlPath(file, draft.FilePath) &&
                        IsLoadableYamlProfileFile(file, profile.PrefabName)).ToList();
                // The file chosen from the other loadable files plus this one must be this draft,
                // or the save is refused.
                string winner = PickYamlProfileFile(profile.PrefabName, elsewhere, draft.FilePath);
                if (!SameYamlPath(winner, draft.FilePath))
                {
                    SetDescription(GcoText.T("Not saved"), HoldsLoadedProfile.Format(
                        Path.GetFileName(winner), profile.PrefabName));
                    return;
                }
                // Each other file for the same weapon becomes a warning, so a save that would
                // leave duplicates needs confirmation.
                var warnings = new List<string>();
                foreach (string other in elsewhere)
                {
                    warnings.Add(AlsoHoldsWeapon.Format(Path.GetFileName(other), profile.PrefabName));
                }
                try
                {
                    // Newline style is normalized before comparing, so only real content changes
                    // on disk since opening raise a warning.
                    if (File.Exists(draft.FilePath) &&
                        NormalizeYamlNewlines(ReadTextFileStable(draft.FilePath)) != draft.DiskText)
                    {
                        warnings.Add(GcoText.T(ChangedOnDisk));
                    }
                }
                catch (Exception exception)
                {
                    // A failed read-back becomes a warning instead of stopping the save.
                    warnings.Add(ReadBackFailed.Format(exception.Message));
                }
                List<string> errors;
                // Validation runs only while ObjectDB.instance exists, and at most the first four
                // errors are listed.
                if (ObjectDB.instance != null &&
                    !ValidateWeaponProfile(profile, out errors))
                {
                    warnings.AddRange(errors.Take(4).Select(error => WillSkip.Format(error)));
                }
                // With no warnings the draft is written at once; otherwise writing waits for the
                // user to confirm.
                if (warnings.Count == 0)
                {
                    WriteYamlDraftToDisk(draft);
                    return;
                }
                Confirm(SaveAnyway.Format(draft.FileName, string.Join("\n", warnings)),
                    GcoText.T("Save"), () => WriteYamlDraftToDisk(draft));
            }

            /// <summary>
            /// Writes the draft, reloads local weapon profiles when local YAML use is on, rebuilds
            /// the rows, and reports the outcome.
            /// </summary>
            private void WriteYamlDraftToDisk(YamlProfileDraft draft)
            {
                string problem;
                if (!TryWriteYamlDraft(draft, out problem))
                {
                    SetDescription(GcoText.T("Not saved"), CouldNotWrite.Format(draft.FilePath, problem));
                    return;
                }
                string reload;
                if (!GetRawLocalYamlUseEnabled())
                {
                    // GCO cannot apply it, and saying the profile was reloaded would mislead.
                    reload = GcoText.T(YamlOffProfile);
                }
                else
                {
                    bool clientReplica = IsConditionalSyncClientReplica();
                    // A client replica passes false for both reload flags and tags the reload as a
                    // guest fallback.
                    bool loaded = ReloadLocalWeaponProfiles(!clientReplica, !clientReplica,
                        clientReplica ? "guest fallback YAML editor save" : "YAML editor save");
                    if (!loaded)
                    {
                        // If the reload did not take place, it is queued for later.
                        QueueWeaponProfileReload(false);
                    }
                    int rejected = WeaponProfileValidationErrors.Count;
                    string count = LocalWeaponProfiles.Count.ToString(CultureInfo.InvariantCulture);
                    string skipped = rejected.ToString(CultureInfo.InvariantCulture);
                    bool busy = WeaponProfileBusyFiles > 0;
                    string verdict;
                    // The report takes the first case that applies: this file was rejected, the
                    // previous profiles were kept (not loaded and no busy files), the server's
                    // YAML is in effect, some files were skipped, or a plain reload. For example,
                    // 5 loaded with 1 skipped and no busy files uses ReloadedSkipped.
                    if (WeaponProfileValidationErrors.TryGetValue(draft.FileName, out verdict))
                    {
                        reload = SkippedAtSave.Format(verdict);
                    }
                    else if (!loaded && !busy)
                    {
                        reload = KeptPrevious.Format(WeaponProfileLastReload);
                    }
                    else if (clientReplica)
                    {
                        reload = GcoText.T(ServerYamlInEffect);
                    }
                    else if (rejected > 0)
                    {
                        reload = busy
                            ? ReloadedSkippedBusy.Format(count, skipped)
                            : ReloadedSkipped.Format(count, skipped);
                    }
                    else
                    {
                        reload = busy
                            ? ReloadedBusy.Format(count)
                            : Reloaded.Format(count);
                    }
                }
                // The group cache is dropped so the rows are rebuilt from the saved file.
                _yamlGroups = null;
                RebuildYamlRowsKeepingScroll();
                SetDescription(GcoText.T("Saved"), GcoText.JoinSentences(
                    SavedFile.Format(draft.FileName), reload));
            }
        }
    }
}
