/*
 * Builds the config menu's widgets (sliders, text inputs, scroll views, list headings and items)
 * out of plain RectTransforms, and drives the YAML profile editor page on top of them.
 * ShowYamlEditor either asks for a specific profile or shows the page. BuildYamlEditor reloads a
 * clean draft from disk, picks between the text view and the grouped rows view, and hands off to
 * ShowYamlText or BuildYamlEditorRows. The views share state: YamlEditorDraft, the
 * YamlEditorTextView flag, the group cache (_yamlGroups keyed by _yamlGroupsKey), the explicit
 * open and closed group sets, and the _yamlKeepScroll flag read by FinishYamlRows.
 * BuildYamlEditorChrome must run before SetYamlChrome or UpdateYamlToolbar, because both
 * dereference the buttons and text root it creates.
 */
using System;
using System.Linq;
using System.Globalization;
using System.IO;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TMPro;
using System.CodeDom.Compiler;
using System.ComponentModel;

namespace ZendeTra
{
    public sealed partial class ZendeTraPlugin : BaseUnityPlugin
    {
        private sealed partial class ConfigMenuView
        {
            /// <summary>
            /// Assembles a Unity Slider by hand. Background and fill area share the same anchors, a
            /// horizontal band starting at a quarter of the height. The handle slide area is inset
            /// 5 px at each end. With wholeNumbers on and a range of 0 to positions, the slider has
            /// positions + 1 stops; for example, positions 4 gives the values 0, 1, 2, 3 and 4.
            /// </summary>
            private Slider AddSlider(Transform parent, string name, int positions, out RectTransform rect, out ConfigMenuSliderHold hold)
            {
                rect = NewRect(name, parent);

                RectTransform background = NewRect("Background", rect);
                Anchor(background, 0f, 0.25f, 1f, AtgeirGripFromButtMeters, 0f, 0f, 0f, 0f);
                Image backgroundImage = background.gameObject.AddComponent<Image>();

                RectTransform fillArea = NewRect("Fill Area", rect);
                Anchor(fillArea, 0f, 0.25f, 1f, AtgeirGripFromButtMeters, 0f, 0f, 0f, 0f);
                RectTransform fill = NewRect("Fill", fillArea);
                // A sizeDelta of -4 shrinks the fill by 4 px in each dimension, so it sits 2 px
                // inside the fill area on every side.
                fill.sizeDelta = new Vector2(-4f, -4f);
                Image fillImage = fill.gameObject.AddComponent<Image>();
                _style.SliderFill.Apply(fillImage);
                // The fill does not take raycasts, so pointer presses over it still reach the
                // slider.
                fillImage.raycastTarget = false;

                RectTransform handleArea = NewRect("Handle Slide Area", rect);
                Anchor(handleArea, 0f, 0f, 1f, 1f, 5f, 0f, -5f, 0f);
                RectTransform handle = NewRect("Handle", handleArea);
                handle.sizeDelta = _style.SliderHandleSize;
                _style.SliderHandle.Apply(handle.gameObject.AddComponent<Image>());

                // The hold component goes on the same GameObject as the Slider and is handed back
                // through the out parameter for the caller to wire up.
                hold = rect.gameObject.AddComponent<ConfigMenuSliderHold>();
                Slider slider = rect.gameObject.AddComponent<Slider>();
                _style.Slider.Apply(slider, backgroundImage);
                slider.fillRect = fill;
                slider.handleRect = handle;
                slider.direction = Slider.Direction.LeftToRight;
                // Whole numbers keep the value an integer index into the positions, never a
                // fraction.
                slider.wholeNumbers = true;
                slider.minValue = 0f;
                slider.maxValue = positions;
                AddSfx(rect.gameObject);

                return slider;
            }

            /// <summary>
            /// Non-generic shortcut for a plain single-line TMP_InputField.
            /// </summary>
            private TMP_InputField AddInput(Transform parent, string name, string placeholder, out RectTransform rect, float textBoost = 0f)
            {
                return AddInput<TMP_InputField>(parent, name, placeholder, out rect, textBoost);
            }

            /// <summary>
            /// Builds the field background, a masked viewport inset 10 px horizontally and 2 px
            /// vertically, and placeholder and text labels. It then attaches the input component of
            /// type T. textBoost is added to the body text size, so callers can enlarge the text
            /// without a separate style.
            /// </summary>
            private T AddInput<T>(Transform parent, string name, string placeholder, out RectTransform rect, float textBoost = 0f)
                where T : TMP_InputField
            {
                rect = NewRect(name, parent);
                Image background = rect.gameObject.AddComponent<Image>();
                _style.Field.Apply(background);

                RectTransform viewport = NewRect("Text Area", rect);
                Stretch(viewport);
                viewport.offsetMin = new Vector2(10f, 2f);
                viewport.offsetMax = new Vector2(-10f, -2f);
                viewport.gameObject.AddComponent<RectMask2D>();

                float size = _style.Body.Size + textBoost;
                // The placeholder uses the body colour with its alpha scaled by a shared constant,
                // and is drawn italic.
                Color hint = _style.Body.Color; hint.a *= GooTowerShieldSoulsLikeBlockStaminaBaseRate;
                TextMeshProUGUI placeholderText = AddText(viewport, "Placeholder", placeholder, _style.Body.With(size, hint, FontStyles.Italic), TextAlignmentOptions.Left);
                TextMeshProUGUI text = AddText(viewport, "Text", string.Empty, _style.Body.With(size, null), TextAlignmentOptions.Left);

                rect.gameObject.SetActive(false);
                T input = rect.gameObject.AddComponent<T>();
                input.textViewport = viewport;
                input.textComponent = text;
                input.placeholder = placeholderText;
                input.targetGraphic = background;
                input.pointSize = size;
                input.lineType = TMP_InputField.LineType.SingleLine;
                input.richText = false;
                input.customCaretColor = true;
                input.caretColor = _style.Body.Color;
                input.selectionColor = new Color(1f, 1f, 1f, 0.3f);
                // These defaults suit one-line fields; the YAML text editor overrides line type,
                // escape restore and select-all afterwards.
                input.restoreOriginalTextOnEscape = true;
                input.onFocusSelectAll = true;
                input.shouldActivateOnSelect = false;
                // The font is only replaced when the style supplies one; otherwise the component
                // keeps its own default.
                if (_style.Body.Font != null)
                {
                    input.fontAsset = _style.Body.Font;
                }

                rect.gameObject.SetActive(true);
                return input;
            }

            /// <summary>
            /// Creates a vertical-only scroll view inside a bracket frame. FrameInset returns the
            /// frame's left (x), bottom (y), right (z) and top (w) insets. The viewport adds 6 px
            /// to each and reserves 20 px on the right for the bar. With an inset of 8 on every
            /// side, the viewport spans from 14 px on the left to 28 px from the right edge, and
            /// the bar from 22 to 12 px from the right.
            /// </summary>
            private ScrollRect AddScroll(Transform parent, string name, out RectTransform content)
            {
                RectTransform rect = NewRect(name, parent);
                Vector4 inset = FrameInset(AddBrackets(rect));

                ConfigMenuScrollRect scroll = rect.gameObject.AddComponent<ConfigMenuScrollRect>();
                scroll.horizontal = false;
                scroll.movementType = ScrollRect.MovementType.Clamped;
                // Scroll distance per mouse-wheel unit; it is large because content is measured in
                // pixels.
                scroll.scrollSensitivity = 160f;

                RectTransform viewport = NewRect("Viewport", rect);
                Stretch(viewport);
                viewport.offsetMin = new Vector2(inset.x + 6f, inset.y + 6f);
                viewport.offsetMax = new Vector2(-inset.z - 20f, -inset.w - 6f);
                viewport.gameObject.AddComponent<RectMask2D>();

                // Content is anchored and pivoted at the top, so it grows downward. The
                // ContentSizeFitter sets its height to the vertical layout's preferred height, and
                // the ScrollRect uses that height to decide how far it can scroll.
                content = NewRect("Content", viewport);
                content.anchorMin = new Vector2(0f, 1f);
                content.anchorMax = new Vector2(1f, 1f);
                content.pivot = new Vector2(0.5f, 1f);
                content.offsetMin = content.offsetMax = Vector2.zero;

                VerticalLayoutGroup layout = content.gameObject.AddComponent<VerticalLayoutGroup>();
                layout.spacing = 2f;
                layout.childControlWidth = layout.childControlHeight = true;
                layout.childForceExpandWidth = true;
                // Children take their own preferred heights instead of being stretched to fill the
                // content.
                layout.childForceExpandHeight = false;
                ContentSizeFitter fitter = content.gameObject.AddComponent<ContentSizeFitter>();
                fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

                scroll.viewport = viewport;
                scroll.content = content;

                RectTransform bar = NewRect("Scrollbar", rect);
                Anchor(bar, 1f, 0f, 1f, 1f, -inset.z - 14f, inset.y + 6f, -inset.z - 4f, -inset.w - 6f);
                _style.ScrollTrack.Apply(bar.gameObject.AddComponent<Image>());
                Scrollbar scrollbar = bar.gameObject.AddComponent<Scrollbar>();
                RectTransform sliding = NewRect("Sliding Area", bar);
                Stretch(sliding);
                RectTransform handle = NewRect("Handle", sliding);
                Stretch(handle);
                Image handleImage = handle.gameObject.AddComponent<Image>();
                _style.ScrollHandle.Apply(handleImage);
                scrollbar.handleRect = handle;
                scrollbar.targetGraphic = handleImage;
                // BottomToTop matches ScrollRect's vertical normalized position, where 1 is the
                // top.
                scrollbar.direction = Scrollbar.Direction.BottomToTop;
                // With navigation off, keyboard or gamepad selection never lands on the scrollbar.
                scrollbar.navigation = new Navigation { mode = Navigation.Mode.None };
                scroll.verticalScrollbar = scrollbar;
                // AutoHide hides the bar whenever the content fits inside the viewport.
                scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;

                return scroll;
            }

            /// <summary>
            /// Adds a non-clickable, upper-cased family heading to the left list. Its height is
            /// fitted to the label size, which is the scaled 13 pt base plus the reading boost.
            /// </summary>
            private void AddListHeader(string text)
            {
                RectTransform rect = NewRect("Family", _listContent);
                float size = LabelScaled(13f) + ReadingBoost;
                AddLayoutHeight(rect, FitHeight(30f, size));
                RectTransform label = AddText(rect, "Text", text.ToUpperInvariant(), _style.Body.OnPanel(size, FontStyles.Bold), TextAlignmentOptions.MidlineLeft).rectTransform;
                Anchor(label, 0f, 0f, 1f, 1f, 8f, 3f, -8f, 0f);
            }

            /// <summary>
            /// Adds one clickable row to the left list. An indented row uses 15/17 of the style
            /// size before the reading boost; a 17 pt tab font becomes 15 pt. It also gets a 32 px
            /// base height instead of 38 and is shifted right by 22 px per indent level.
            /// </summary>
            private void AddListItem(string text, int indent, bool selected, Action onClick, Action onChevron, bool expanded = false)
            {
                GcoTextStyle style = selected ? _style.TabSelectedText : _style.TabText;
                style = style.With((indent > 0 ? style.Size * 15f / 17f : style.Size) + ReadingBoost);

                RectTransform rect = NewRect("Item", _listContent);
                AddLayoutHeight(rect, FitHeight(indent > 0 ? 32f : 38f, style.Size));

                RectTransform button = NewRect("Button", rect);
                Stretch(button);
                button.offsetMin = new Vector2(indent * 22f, 0f);
                Image buttonImage = button.gameObject.AddComponent<Image>();
                Button itemButton = button.gameObject.AddComponent<Button>();
                _style.Button.Apply(itemButton, buttonImage);
                // onClick must not be null; the lambda calls it only when the row is clicked.
                itemButton.onClick.AddListener(() => onClick());
                AddSfx(button.gameObject);
                if (selected)
                {
                    AddCurrentMark(button);
                    // Only the most recently added selected row is remembered here, so if several
                    // rows are marked selected, the last one wins.
                    _currentListButton = itemButton;
                }
                TextMeshProUGUI label = AddText(button, "Text", text, style, TextAlignmentOptions.Left);
                // The label keeps 40 px clear on the right when a chevron is present, or 8 px
                // otherwise, and is cut off with an ellipsis.
                Anchor(label.rectTransform, 0f, 0f, 1f, 1f, LockOnCameraTurnRate, 0f, onChevron != null ? -40f : -8f, 0f);
                label.overflowMode = TextOverflowModes.Ellipsis;

                if (onChevron != null)
                {
                    // The chevron shows "-" when expanded and "+" when collapsed. It is a 30 by 28
                    // px box centred vertically at the row's right edge.
                    Button chevronButton = AddButton(button, "Expand", expanded ? "-" : "+", out RectTransform chevron, 0f, false);
                    Anchor(chevron, 1f, 0.5f, 1f, 0.5f, -36f, -14f, -6f, 14f);
                    chevronButton.onClick.AddListener(() => onChevron());
                }
            }

            /// <summary>
            /// A non-null path goes straight to RequestYamlProfile and skips ShowYamlEditorPage;
            /// null just shows the page.
            /// </summary>
            public void ShowYamlEditor(string? path)
            {
                if (path != null)
                {
                    RequestYamlProfile(path);
                    return;
                }

                ShowYamlEditorPage();
            }

            /// <summary>
            /// Lays out the four toolbar buttons from the right edge leftward with 8 px gaps: Save
            /// at -180 to 0, Revert at -284 to -188, View at -428 to -292, External at -636 to
            /// -436. The text editor root copies the rows scroll view's anchors and offsets, so the
            /// two views occupy exactly the same area and can be swapped. _rowsScroll must already
            /// exist.
            /// </summary>
            private void BuildYamlEditorChrome(RectTransform toolbar, RectTransform page)
            {
                _yamlExternal = AddButton(toolbar, "YamlExternal", string.Empty, out RectTransform externalButton, 0f, false);
                Anchor(externalButton, 1f, 0f, 1f, 1f, -636f, 2f, -436f, -2f);
                _yamlExternalLabel = _yamlExternal.GetComponentInChildren<TextMeshProUGUI>();
                // Only the external-editor label is shrunk to fit its button.
                ShrinkToFit(_yamlExternalLabel);
                _yamlExternal.onClick.AddListener(OpenYamlDraftExternally);
                _yamlView = AddButton(toolbar, "YamlView", string.Empty, out RectTransform viewButton, 0f, false);
                Anchor(viewButton, 1f, 0f, 1f, 1f, -428f, 2f, -292f, -2f);
                _yamlViewLabel = _yamlView.GetComponentInChildren<TextMeshProUGUI>();
                _yamlView.onClick.AddListener(ToggleYamlView);
                _yamlRevert = AddButton(toolbar, "YamlRevert", string.Empty, out RectTransform revertButton, 0f, false);
                Anchor(revertButton, 1f, 0f, 1f, 1f, -284f, 2f, -188f, -2f);
                _yamlRevertLabel = _yamlRevert.GetComponentInChildren<TextMeshProUGUI>();
                _yamlRevert.onClick.AddListener(ConfirmYamlRevert);
                _yamlSave = AddButton(toolbar, "YamlSave", string.Empty, out RectTransform saveButton, 0f, false);
                Anchor(saveButton, 1f, 0f, 1f, 1f, -180f, 2f, 0f, -2f);
                _yamlSaveLabel = _yamlSave.GetComponentInChildren<TextMeshProUGUI>();
                _yamlSave.onClick.AddListener(SaveYamlDraft);
                RectTransform rowsRect = (RectTransform)_rowsScroll.transform;
                _yamlTextRoot = NewRect("YamlText", page);
                _yamlTextRoot.anchorMin = rowsRect.anchorMin;
                _yamlTextRoot.anchorMax = rowsRect.anchorMax;
                _yamlTextRoot.offsetMin = rowsRect.offsetMin;
                _yamlTextRoot.offsetMax = rowsRect.offsetMax;
                _yamlText = AddInput<YamlTextInput>(_yamlTextRoot, "Input", string.Empty, out RectTransform textInput, ReadingBoost);
                Stretch(textInput);
                // The multi-line editor keeps typed text on Escape and does not select everything
                // on focus, unlike the single-line defaults.
                _yamlText.lineType = TMP_InputField.LineType.MultiLineNewline;
                _yamlText.restoreOriginalTextOnEscape = false;
                _yamlText.onFocusSelectAll = false;
                _yamlText.scrollSensitivity = 3f;
                _yamlText.textViewport.offsetMin = new Vector2(10f, 8f);
                // The 26 px right offset leaves room for the 12 px scrollbar placed from -18 to
                // -6.
                _yamlText.textViewport.offsetMax = new Vector2(-26f, -8f);
                _yamlText.textComponent.alignment = TextAlignmentOptions.TopLeft;
                _yamlText.textComponent.textWrappingMode = TextWrappingModes.Normal;
                if (_yamlText.placeholder is TMP_Text placeholder) placeholder.alignment = TextAlignmentOptions.TopLeft;
                // Tab and carriage return are rejected by returning '\0', so the draft only ever
                // gains '\n' line breaks from typing.
                _yamlText.onValidateInput = (_, _, c) => c == '\t' || c == '\r' ? '\0' : c;
                _yamlText.onValueChanged.AddListener(OnYamlTextChanged);
                RectTransform textBar = NewRect("Scrollbar", textInput);
                Anchor(textBar, 1f, 0f, 1f, 1f, -18f, 8f, -6f, -8f);
                _style.ScrollTrack.Apply(textBar.gameObject.AddComponent<Image>());
                Scrollbar textScrollbar = textBar.gameObject.AddComponent<Scrollbar>();
                RectTransform textSliding = NewRect("Sliding Area", textBar);
                Stretch(textSliding);
                RectTransform textHandle = NewRect("Handle", textSliding);
                Stretch(textHandle);
                Image textHandleImage = textHandle.gameObject.AddComponent<Image>();
                _style.ScrollHandle.Apply(textHandleImage);
                textScrollbar.handleRect = textHandle;
                textScrollbar.targetGraphic = textHandleImage;
                textScrollbar.direction = Scrollbar.Direction.TopToBottom;
                textScrollbar.navigation = new Navigation { mode = Navigation.Mode.None };
                _yamlText.verticalScrollbar = textScrollbar;

                // The editor starts hidden, and the toolbar starts in its non-editor state until
                // BuildYamlEditor calls SetYamlChrome(true).
                _yamlTextRoot.gameObject.SetActive(false);
                SetYamlChrome(false);
            }

            /// <summary>
            /// Swaps the toolbar between the filter buttons and the four YAML buttons. The
            /// breadcrumb ends at -648 in the editor, 12 px left of the external button at -636,
            /// and at -788 otherwise.
            /// </summary>
            private void SetYamlChrome(bool editor)
            {
                foreach (Button button in _filterButtons)
                {
                    button.gameObject.SetActive(!editor);
                }

                _breadcrumb.rectTransform.offsetMax = new Vector2(editor ? -648f : -788f, 0f);
                _yamlExternal.gameObject.SetActive(editor);
                _yamlView.gameObject.SetActive(editor);
                _yamlRevert.gameObject.SetActive(editor);
                _yamlSave.gameObject.SetActive(editor);
                // The text editor appears only in editor mode with the text view chosen and a
                // draft loaded; in every other case the rows scroll view is shown.
                bool text = editor && YamlEditorTextView && YamlEditorDraft != null;
                if (_yamlTextRoot.gameObject.activeSelf != text) _yamlTextRoot.gameObject.SetActive(text);
                _rowsScroll.gameObject.SetActive(!text);
            }

            /// <summary>
            /// Returns early unless the current page is the YAML editor. The breadcrumb becomes the
            /// page path, then "  &gt;  " and the draft's file name, with " *" appended while the
            /// draft has unsaved edits.
            /// </summary>
            private void UpdateYamlToolbar()
            {
                if (_page == null || !_page.YamlEditor)
                {
                    return;
                }

                YamlProfileDraft? draft = YamlEditorDraft;
                bool dirty = draft?.Dirty == true;
                _breadcrumb.text = LocalBreadcrumb(_page.Head) + (draft != null ? "  >  " + draft.FileName + (dirty ? " *" : string.Empty) : string.Empty);
                // Opening externally is disabled while the draft is dirty. Revert and Save are
                // enabled only when it is dirty.
                _yamlExternal.interactable = draft != null && !dirty;
                _yamlView.interactable = draft != null;
                // The view button names the view it will switch to, not the current one.
                _yamlViewLabel.text = YamlEditorTextView ? GcoText.T("Rows view") : GcoText.T("Text view");
                _yamlRevert.interactable = dirty;
                _yamlSave.interactable = dirty;
                // _yamlListDirty holds the dirty state from the last list build, so the left list
                // is rebuilt only when that state flips and the YAML tab is showing, which
                // refreshes its " *" marks.
                if (dirty != _yamlListDirty && _tab == GcoLayoutTab.Yaml)
                {
                    RebuildList(true);
                }
            }

            /// <summary>
            /// Adds the editor's entry to the left list and, when that entry is expanded, one
            /// indented child per profile file. The parent row counts as selected only when
            /// collapsed or when no draft is open; otherwise the open file's child carries the
            /// highlight.
            /// </summary>
            private void AddYamlEditorListItems(GcoLayoutPage page)
            {
                YamlProfileDraft? draft = YamlEditorDraft;
                bool expanded = _expanded.Contains(YamlEditorListId);
                bool selected = ReferenceEquals(page, _page);
                _yamlListDirty = draft?.Dirty == true;
                AddListItem(GcoText.T("group", page.Head.Group), 0, selected && (!expanded || draft == null),
                    () => ShowPage(page), () =>
                    {
                        // HashSet.Remove returns false when the id is absent, in which case it is
                        // added, so one chevron click toggles expansion.
                        if (!_expanded.Remove(YamlEditorListId)) _expanded.Add(YamlEditorListId);
                        RebuildList(true);
                    }, expanded);
                // The listed-file names, with extension, are cleared on every build and refilled
                // only while expanded, so a collapsed entry leaves the set empty.
                _yamlListedFiles.Clear();
                if (!expanded) return;
                foreach (string path in ListYamlProfileFiles())
                {
                    string name = Path.GetFileNameWithoutExtension(path);
                    bool open = draft != null && SameYamlPath(draft.FilePath, path);
                    // open is true only when draft is non-null, so draft! is safe here; only the
                    // open file's name can carry " *".
                    AddListItem(name + (open && draft!.Dirty ? " *" : string.Empty), 1, selected && open,
                        () => RequestYamlProfile(path),
                        null);
                    _yamlListedFiles.Add(Path.GetFileName(path));
                }
            }

            /// <summary>
            /// A pending file-change follow-up waits until no input field is being edited, so
            /// typing is not interrupted by a reload. The text check is debounced: a negative
            /// _yamlCheckDueAt means nothing is scheduled. Once unscaled time reaches the due time,
            /// the check resets it to -1 and re-describes the text, but only if the text view of
            /// the editor is still showing and no search query is active.
            /// </summary>
            private void TickYamlEditor()
            {
                if (_yamlFollowPending && !IsEditingField()) OnYamlFilesChanged();
                if (_yamlCheckDueAt < 0f || Time.unscaledTime < _yamlCheckDueAt) return;
                _yamlCheckDueAt = -1f;
                if (YamlEditorDraft != null && YamlEditorTextView && _page?.YamlEditor == true && !GcoText.IsSearchQuery(_searchText))
                {
                    DescribeYamlText(YamlEditorDraft, YamlEditorNotices(YamlEditorDraft, GcoText.Current));
                }
            }

            /// <summary>
            /// Before building, a draft without unsaved edits is re-read from disk. If the file is
            /// gone, the draft is dropped. If the disk text changed, the new draft replaces it and
            /// the group cache is cleared. Dirty drafts are never reloaded, so their edits stay.
            /// </summary>
            private void BuildYamlEditor()
            {
                YamlProfileDraft? draft = YamlEditorDraft;
                if (draft != null && !draft.Dirty)
                {
                    if (!File.Exists(draft.FilePath))
                    {
                        draft = null;
                        YamlEditorDraft = null;
                    }
                    else if (TryOpenYamlDraft(draft.FilePath, out var refreshed, out _) && refreshed.DiskText != draft.DiskText)
                    {
                        YamlEditorDraft = draft = refreshed;
                        _yamlGroups = null;
                        // If the refreshed text no longer fits the text view, the page falls back
                        // to rows. The input is emptied without firing OnYamlTextChanged.
                        if (YamlEditorTextView && !YamlTextFits(refreshed.Text))
                        {
                            YamlEditorTextView = false;
                            _yamlText.SetTextWithoutNotify(string.Empty);
                        }
                    }
                }

                SetYamlChrome(true);
                // Records the validation-error entry for this file name, or null when there is
                // none or no draft.
                _yamlShownSkip = draft != null && WeaponProfileValidationErrors.TryGetValue(draft.FileName, out var skipped) ? skipped : null;
                UpdateYamlToolbar();
                List<string> notices = YamlEditorNotices(draft, GcoText.Current);
                // With no draft, only notices and a hint are shown; the hint depends on whether
                // any profile files exist.
                if (draft == null)
                {
                    foreach (string notice in notices) AddNote(notice);
                    AddNote(ListYamlProfileFiles().Count == 0
                        ? GcoText.T("No weapon profiles yet. Create one on the Generator page (or with gco_yaml_generate held), then open it here.")
                        : GcoText.T("Choose a profile under Editor in the list on the left."));
                    FinishYamlRows();
                    return;
                }

                FlatYamlDocument? doc = null;
                WeaponProfileDefinition? profile = null;
                // The rows view needs a successful parse. If parsing fails and the text is too
                // long for the text view, an error note is shown, with different wording for dirty
                // and clean drafts. Otherwise the page switches to the text view so the text can
                // be corrected there.
                if (!YamlEditorTextView && !TryParseYamlDraft(draft, out doc, out profile, out string parseError))
                {
                    if (!YamlTextFits(draft.Text))
                    {
                        foreach (string notice in notices) AddNote(notice);
                        AddNote(draft.Dirty ? UnreadableTooLongDirty.Format(parseError, draft.FilePath)
                            : UnreadableTooLong.Format(parseError, draft.FilePath));
                        FinishYamlRows();
                        return;
                    }

                    YamlEditorTextView = true;
                    UpdateYamlToolbar();
                }

                if (YamlEditorTextView)
                {
                    ShowYamlText(draft, notices);
                    return;
                }

                // This point is reached only in the rows view after TryParseYamlDraft succeeded,
                // which is why doc and profile are taken as non-null.
                BuildYamlEditorRows(draft, doc!, profile!, notices);
            }

            /// <summary>
            /// source stays null when ObjectDB is not loaded, the prefab is unknown, it has no
            /// ItemDrop, or its shared data is null. The group cache key joins file path, prefab
            /// name, category override and whether a source was found, separated by newlines.
            /// Groups are rebuilt only when that key changes or BuildYamlEditor cleared the cache.
            /// </summary>
            private void BuildYamlEditorRows(YamlProfileDraft draft, FlatYamlDocument doc, WeaponProfileDefinition profile, List<string> notices)
            {
                ItemDrop.ItemData? source = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(profile.PrefabName)?.GetComponent<ItemDrop>()?.m_itemData : null;
                if (source?.m_shared is null) source = null;
                string key = draft.FilePath + "\n" + profile.PrefabName + "\n" + profile.CategoryOverride + "\n" + (source != null);
                if (_yamlGroups == null || key != _yamlGroupsKey)
                {
                    _yamlGroups = BuildYamlEditorGroups(profile, source);
                    _yamlGroupsKey = key;
                }

                foreach (string notice in notices) AddNote(notice);
                if (source == null) AddNote(NotInItemDatabase.Format(profile.PrefabName));

                foreach (YamlEditorGroup group in _yamlGroups)
                {
                    // set counts the group's fields that have an explicit value in the document.
                    int set = group.Fields.Count(field => GetYamlEditorExplicit(doc, profile, field) != null);
                    // An explicit open always wins. Otherwise a group is open unless explicitly
                    // closed, and only if it has explicit values or is the "profile" group. For
                    // example, a group with 0 set fields and no explicit choice stays collapsed.
                    bool open = _yamlOpened.Contains(group.Id)
                        || !_yamlClosed.Contains(group.Id) && (set > 0 || group.Id == "profile");
                    AddYamlHeading(group, set, open);
                    if (!open) continue;
                    foreach (YamlEditorField field in group.Fields)
                    {
                        AddYamlRow(group, field, GetYamlEditorExplicit(doc, profile, field));
                    }
                }

                FinishYamlRows();
            }

            /// <summary>
            /// Forces a canvas layout pass so content height is current, then jumps to the top
            /// unless _yamlKeepScroll asks to keep the position. The flag is consumed either way.
            /// </summary>
            private void FinishYamlRows()
            {
                Canvas.ForceUpdateCanvases();
                if (!_yamlKeepScroll) _rowsScroll.verticalNormalizedPosition = 1f;
                _yamlKeepScroll = false;
            }

            /// <summary>
            /// Saves the content's y position, rebuilds with the keep-scroll flag set, then
            /// restores that position. Clearing the flag again afterwards keeps it from carrying
            /// over if the rebuild returned without reaching FinishYamlRows.
            /// </summary>
            private void RebuildYamlRowsKeepingScroll()
            {
                float position = _rowsContent.anchoredPosition.y;
                _yamlKeepScroll = true;
                RebuildRows();
                _yamlKeepScroll = false;
                _rowsContent.anchoredPosition = new Vector2(_rowsContent.anchoredPosition.x, position);
            }

            /// <summary>
            /// The whole heading row is a button, with a fully transparent image as its target
            /// graphic so the full width is clickable. Only open headings are stored in
            /// _yamlHeadings by id; this method does not remove entries for closed ones.
            /// </summary>
            private void AddYamlHeading(YamlEditorGroup group, int set, bool open)
            {
                RectTransform rect = NewRect("YamlGroup", _rowsContent);
                GcoTextStyle style = _style.TabSelectedText.OnPanel(_style.TabSelectedText.Size + ReadingBoost);
                AddLayoutHeight(rect, FitHeight(34f, style.Size));

                Image background = rect.gameObject.AddComponent<Image>();
                background.color = new Color(1f, 1f, 1f, 0f);
                Button button = rect.gameObject.AddComponent<Button>();
                button.targetGraphic = background;
                AddSfx(rect.gameObject);

                TextMeshProUGUI text = AddText(rect, "Text", YamlHeadingText(group, set, open), style, TextAlignmentOptions.MidlineLeft);
                Anchor(text.rectTransform, 0f, 0f, 1f, 1f, 6f, 2f, -6f, 0f);
                text.overflowMode = TextOverflowModes.Ellipsis;
                string id = group.Id;
                // The open state is captured when the heading is built, so the click toggles
                // relative to what was shown.
                button.onClick.AddListener(() => ToggleYamlGroup(id, open));
                if (open) _yamlHeadings[id] = (text, group);
            }

            /// <summary>
            /// The mark is "-" for open and "+" for closed, and counts use invariant digits. With
            /// set fields the "set of total" format is used, for example 3 of 12; otherwise only
            /// the total is shown. The result passes through SafeText.
            /// </summary>
            private string YamlHeadingText(YamlEditorGroup group, int set, bool open)
            {
                string mark = open ? "-" : "+";
                string total = group.Fields.Count.ToString(CultureInfo.InvariantCulture);
                return SafeText(set > 0 ? YamlGroupSet.Format(mark, YamlGroupTitle(group), set.ToString(CultureInfo.InvariantCulture), total)
                    : YamlGroupCount.Format(mark, YamlGroupTitle(group), total));
            }

            /// <summary>
            /// Moves the id between the explicit open and closed sets, so the user's choice
            /// overrides the default rule in BuildYamlEditorRows. For example, clicking the
            /// default-open "profile" group puts it in _yamlClosed and keeps it closed. The rows
            /// are then rebuilt without losing the scroll position.
            /// </summary>
            private void ToggleYamlGroup(string id, bool wasOpen)
            {
                if (wasOpen)
                {
                    _yamlOpened.Remove(id);
                    _yamlClosed.Add(id);
                }
                else
                {
                    _yamlClosed.Remove(id);
                    _yamlOpened.Add(id);
                }

                RebuildYamlRowsKeepingScroll();
            }
        }
    }
}
