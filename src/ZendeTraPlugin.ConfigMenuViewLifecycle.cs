/*
 * Builds, opens, runs and tears down the plugin's in-game configuration menu view. The constructor
 * builds the whole UI under the given canvas: a header with the beta toggle and search box, a
 * paged tab strip, a footer of ruleset buttons, a body with a sidebar, a settings page with a
 * description pane, and a hidden confirmation dialog. It wires every listener and leaves the menu
 * inactive. Open resets focus state and rebuilds for the current page. While the menu is shown,
 * Tick runs each frame and handles the cursor, deferred rebuilds, Escape and tab input, debounced
 * search, permission polling and gamepad focus. OnSettingChanged, Close and Destroy keep the
 * shared page, focus and row state consistent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;

namespace ZendeTra;

public sealed partial class ZendeTraPlugin : BaseUnityPlugin
{
    private sealed partial class ConfigMenuView
    {
        private readonly RectTransform[] _previewStages = new RectTransform[2];
        private readonly Image[] _previewRings = new Image[2];
        private readonly Image[] _previewVanilla = new Image[2];
        private readonly ReticleVisual[] _previewMarkers = { new ReticleVisual(), new ReticleVisual() };
        private float _previewMax = -1f;
        /// <summary>
        /// One label and button per PvP filter level, 0 to 2; the constructor loop creates them and
        /// casts each index to ConfigMenuPvpFilter.
        /// </summary>
        private readonly TextMeshProUGUI[] _filterLabels = new TextMeshProUGUI[3];
        private readonly Button[] _filterButtons = new Button[3];
        /// <summary>
        /// Maps each displayed entry to its row, so OnSettingChanged can refresh just that row when
        /// a value changes outside the menu.
        /// </summary>
        private readonly Dictionary<ConfigEntryBase, ConfigMenuRow> _rows = new Dictionary<ConfigEntryBase, ConfigMenuRow>();
        private readonly Dictionary<ConfigEntryBase, bool> _hidden = new Dictionary<ConfigEntryBase, bool>();
        private readonly List<(GcoLayoutTab Tab, RectTransform Button)> _tabs = new List<(GcoLayoutTab, RectTransform)>();
        /// <summary>
        /// Ordinal comparers make these keys case-sensitive and culture-independent.
        /// </summary>
        private readonly HashSet<string> _expanded = new HashSet<string>(StringComparer.Ordinal);
        private readonly Dictionary<GcoLayoutTab, GcoLayoutPage> _lastPage = new Dictionary<GcoLayoutTab, GcoLayoutPage>();
        private readonly List<RectTransform> _choiceItems = new List<RectTransform>();
        private string _keptTopic = string.Empty;
        private string _searchText = string.Empty;
        /// <summary>
        /// Starts at -10, not 0, so the check "Time.frameCount - _consoleFrame &gt; 1" in Tick
        /// passes from the first frame: at frame 0 the difference is 10.
        /// </summary>
        private int _editingFrame = -10;
        private int _consoleFrame = -10;
        /// <summary>
        /// A negative value means no search rebuild is pending; Tick only acts when it is 0 or
        /// more.
        /// </summary>
        private float _searchDueAt = -1f;
        private readonly List<YamlEditorRow> _yamlRows = new List<YamlEditorRow>();
        private readonly Dictionary<string, (TextMeshProUGUI Text, YamlEditorGroup Group)> _yamlHeadings =
            new Dictionary<string, (TextMeshProUGUI, YamlEditorGroup)>(StringComparer.Ordinal);
        private readonly HashSet<string> _yamlOpened = new HashSet<string>(StringComparer.Ordinal);
        private readonly HashSet<string> _yamlClosed = new HashSet<string>(StringComparer.Ordinal);
        private readonly List<RectTransform> _yamlChoiceItems = new List<RectTransform>();
        private string _yamlGroupsKey = string.Empty;
        private float _yamlCheckDueAt = -1f;
        private readonly List<string> _yamlListedFiles = new List<string>();

        /// <summary>
        /// If any build step throws, the catch calls Destroy and rethrows, so a half-built
        /// hierarchy is not left in the canvas. The unsubscribe inside Destroy does nothing if the
        /// handler was never added.
        /// </summary>
        public ConfigMenuView(Transform canvas, ConfigMenuStyle style)
        {
            _style = style;
            CanvasRoot = canvas;
            _canvasRect = (RectTransform)canvas;
            Root = NewRect("GCO Config Menu", canvas);
            try
            {
                Stretch(Root);
                // A full-screen black backdrop at 0.55 alpha; a Unity Image is a raycast target by
                // default, so it also takes clicks meant for the game UI behind it.
                Root.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.55f);
                // Parent CanvasGroup alpha and interactable settings are ignored, so a faded or
                // disabled parent cannot dim or lock the menu.
                Root.gameObject.AddComponent<CanvasGroup>().ignoreParentGroups = true;

                var panel = NewRect("Panel", Root);
                // The panel covers the middle 88% of each axis, with a 6% margin on every side.
                panel.anchorMin = new Vector2(0.06f, 0.06f);
                panel.anchorMax = new Vector2(0.94f, 0.94f);
                panel.offsetMin = panel.offsetMax = Vector2.zero;
                style.Panel.Apply(panel.gameObject.AddComponent<Image>());

                // Header: title, the beta switch, and search.
                var header = NewRect("Header", panel);
                // The arguments are anchor min x/y, anchor max x/y, then offset min x/y and offset
                // max x/y. Here the header sits on the top edge, inset 24 px left and right, and
                // runs from 64 to 12 px below the top, so it is 52 px tall.
                Anchor(header, 0f, 1f, 1f, 1f, 24f, -64f, -24f, -12f);
                _titleLabel = AddText(header, "Title", string.Empty, style.Header.OnPanel(),
                    TextAlignmentOptions.MidlineLeft);
                Anchor(_titleLabel.rectTransform, 0f, 0f, 0.4f, 1f, 0f, 0f, 0f, 0f);

                _betaToggle = AddToggle(header, "ShowBeta", out var bt);
                Anchor(bt, 1f, 0.5f, 1f, 0.5f, -30f, -15f, 0f, 15f);
                _betaLabel = AddText(header, "ShowBetaLabel", string.Empty, style.Body.OnPanel(style.LabelSize),
                    TextAlignmentOptions.MidlineRight);
                Anchor(_betaLabel.rectTransform, 1f, 0f, 1f, 1f, -170f, 0f, -38f, 0f);
                // The config is written only when the value differs. Open and OnSettingChanged
                // push values back with SetIsOnWithoutNotify, so syncing the toggle never calls
                // this listener again.
                _betaToggle.onValueChanged.AddListener((value) => { if (!Equals(ShowBetaContent, null) && ShowBetaContent.Value != value) ShowBetaContent.Value = value; });

                _search = AddInput(header, "Search", string.Empty, out var sb);
                // The search box is 390 px wide and 40 px tall, placed right-aligned just left of
                // the beta caption, which ends 170 px from the right edge.
                Anchor(sb, 1f, 0.5f, 1f, 0.5f, -580f, -20f, -190f, 20f);
                _search.onValueChanged.AddListener(OnSearchChanged);

                // Tab strip with paging arrows.
                var tabBar = NewRect("Tabs", panel);
                Anchor(tabBar, 0f, 1f, 1f, 1f, 24f, -118f, -24f, -70f);
                _tabLeft = AddArrow(tabBar, "Previous", true);
                Anchor(_tabLeft.transform as RectTransform, 0f, 0.5f, 0f, 0.5f, 0f, -18f, 36f, 18f);
                _tabRight = AddArrow(tabBar, "Next", false);
                Anchor(_tabRight.transform as RectTransform, 1f, 0.5f, 1f, 0.5f, -36f, -18f, 0f, 18f);
                _tabLeft.onClick.AddListener(() => PageTabs(-1));
                _tabRight.onClick.AddListener(() => PageTabs(1));

                _tabViewport = NewRect("Viewport", tabBar);
                Anchor(_tabViewport, 0f, 0f, 1f, 1f, 44f, 0f, -44f, 0f);
                _tabViewport.gameObject.AddComponent<RectMask2D>();
                _tabContent = NewRect("Content", _tabViewport);
                // Content is anchored and pivoted on the left edge. As the ContentSizeFitter
                // widens it to its preferred width, it grows to the right, and the RectMask2D on
                // the viewport clips tabs that run past the arrows.
                _tabContent.anchorMin = new Vector2(0f, 0f);
                _tabContent.anchorMax = new Vector2(0f, 1f);
                _tabContent.pivot = new Vector2(0f, 0.5f);
                _tabContent.offsetMin = _tabContent.offsetMax = Vector2.zero;
                var tabLayout = _tabContent.gameObject.AddComponent<HorizontalLayoutGroup>();
                tabLayout.spacing = 4f;
                tabLayout.childControlWidth = tabLayout.childControlHeight = true;
                tabLayout.childForceExpandWidth = false;
                tabLayout.childForceExpandHeight = true;
                _tabContent.gameObject.AddComponent<ContentSizeFitter>().horizontalFit =
                    ContentSizeFitter.FitMode.PreferredSize;

                // Footer: Goo's Style, Vanilla, and Close.
                var footer = NewRect("Footer", panel);
                Anchor(footer, 0f, 0f, 1f, 0f, 24f, 14f, -24f, 62f);
                _gooButton = AddButton(footer, "SetRecommended", string.Empty, out var rec, 0f);
                // Footer layout from the left: recommended button at 0–300 px, vanilla at 312–612
                // px, hint from 630 px to 196 px before the right edge, and Close in the last 180
                // px.
                Anchor(rec, 0f, 0f, 0f, 1f, 0f, 0f, 300f, 0f);
                _gooLabel = _gooButton.GetComponentInChildren<TextMeshProUGUI>();
                ShrinkToFit(_gooLabel);
                _vanillaButton = AddButton(footer, "SetVanilla", string.Empty, out var ry, 0f);
                Anchor(ry, 0f, 0f, 0f, 1f, 312f, 0f, 612f, 0f);
                _vanillaLabel = _vanillaButton.GetComponentInChildren<TextMeshProUGUI>();
                ShrinkToFit(_vanillaLabel);
                var close = AddButton(footer, "Close", string.Empty, out var cr, 0f);
                Anchor(cr, 1f, 0f, 1f, 1f, -180f, 0f, 0f, 0f);
                _closeLabel = close.GetComponentInChildren<TextMeshProUGUI>();
                _footerHint = AddText(footer, "Hint", string.Empty, style.Body.OnPanel(LabelScaled(14f)), TextAlignmentOptions.Center);
                _footerHint.richText = true;
                Anchor(_footerHint.rectTransform, 0f, 0f, 1f, 1f, 630f, 0f, -196f, 0f);
                ShrinkToFit(_footerHint);
                // Both buttons go through ConfirmRuleset. The flag is true for the recommended
                // button and false for vanilla.
                _gooButton.onClick.AddListener(() => ConfirmRuleset(true));
                _vanillaButton.onClick.AddListener(() => ConfirmRuleset(false));
                close.onClick.AddListener(CloseConfigMenu);

                // Body: a settings-list sidebar, then the selected tab.
                var body = NewRect("Body", panel);
                // The body runs from 74 px above the bottom to 126 px below the top. That leaves a
                // 12 px gap over the footer, whose top is at 62 px, and an 8 px gap under the tab
                // bar, whose bottom is at -118 px.
                Anchor(body, 0f, 0f, 1f, 1f, 24f, 74f, -24f, -126f);

                _listScroll = AddScroll(body, "List", out _listContent);
                // The sidebar is 360 px wide. The page starts at 372 px, 12 px to its right.
                Anchor(_listScroll.transform as RectTransform, 0f, 0f, 0f, 1f, 0f, 0f, 360f, 0f);
                _listContent.GetComponent<VerticalLayoutGroup>().spacing = 4f;

                var page = NewRect("Page", body);
                Anchor(page, 0f, 0f, 1f, 1f, 372f, 0f, 0f, 0f);
                var toolbar = NewRect("Toolbar", page);
                Anchor(toolbar, 0f, 1f, 1f, 1f, 0f, -40f, 0f, 0f);
                _breadcrumb = AddText(toolbar, "Breadcrumb", string.Empty,
                    style.TabText.OnPanel(style.TabText.Size + ReadingBoost), TextAlignmentOptions.MidlineLeft);
                // The breadcrumb stops 788 px from the right, just short of the first filter
                // button at -776 px, and ellipsizes any longer path.
                Anchor(_breadcrumb.rectTransform, 0f, 0f, 1f, 1f, 4f, 0f, -788f, 0f);
                _breadcrumb.overflowMode = TextOverflowModes.Ellipsis;

                for (var level = 0; level < 3; level++)
                {
                    // A C# for loop shares one variable across iterations. Each lambda captures
                    // this per-iteration copy, so the three buttons get 0, 1 and 2 instead of all
                    // seeing 3.
                    var index = level;
                    _filterButtons[level] = AddButton(toolbar, "Filter" + (ConfigMenuPvpFilter)level, string.Empty, out var btn);
                    // Buttons are 72 px wide on a 78 px step. Level 0 spans -776 to -704 px, level
                    // 1 spans -698 to -626 px, and level 2 spans -620 to -548 px from the right
                    // edge.
                    Anchor(btn, 1f, 0f, 1f, 1f, -776f + level * 78f, 2f, -704f + level * 78f, -2f);
                    _filterLabels[level] = _filterButtons[level].GetComponentInChildren<TextMeshProUGUI>();
                    _filterButtons[level].onClick.AddListener(() => SetPvpFilter((ConfigMenuPvpFilter)index));
                }

                _pageRecommended = AddPageActionButton(toolbar, PageAction.Recommended, out _pageRecommendedLabel);
                _pageVanilla = AddPageActionButton(toolbar, PageAction.Vanilla, out _pageVanillaLabel);
                // Two halves: the list of settings, and the options and description for the setting under the
                // cursor.
                var optionTopicStyle = _style.TooltipTopic.OnPanel(_style.TooltipTopic.Size + ReadingBoost);
                var optionTextStyle = _style.TooltipText.OnPanel(_style.TooltipText.Size + ReadingBoost);
                _rowsScroll = AddScroll(page, "Rows", out _rowsContent);
                _descriptionScroll = AddScroll(page, "Description", out _descriptionContent);
                var optionInset = FrameInset(_descriptionScroll.GetComponent<Image>());
                // The topic line is its font size times 1.25, rounded up; for example, size 20
                // gives 25 px.
                var topicHeight = (float)Math.Ceiling((double)(optionTopicStyle.Size * 1.25f));
                // The description pane gets at least 110 px. Otherwise it fits the topic line, the
                // text size scaled by the constant times 5 (rounded up), 20 px of spare room, and
                // the y and w components of the frame inset.
                var optionMinimumHeight = Math.Max(110f,
                    topicHeight + (float)Math.Ceiling((double)(optionTextStyle.Size * SledgeAltDirectHitRayStartHeightDefaultMeters * 5f))
                    + 20f + optionInset.y + optionInset.w);
                // The rows list fills the page above the description pane with an 8 px gap and
                // stops 46 px below the top, 6 px under the 40 px toolbar.
                Anchor(_rowsScroll.transform as RectTransform, 0f, 0f, 1f, 1f, 0f, optionMinimumHeight + 8f, 0f, -46f);
                // The description pane is pinned to the bottom of the page at exactly
                // optionMinimumHeight tall.
                Anchor(_descriptionScroll.transform as RectTransform, 0f, 0f, 1f, 0f, 0f, 0f, 0f, optionMinimumHeight);
                // One scroll step moves the description by the text size scaled by the constant
                // times 2, rounded up.
                _descriptionScroll.scrollSensitivity = (float)Math.Ceiling((double)(optionTextStyle.Size * SledgeAltDirectHitRayStartHeightDefaultMeters * 2f));
                var layout = _descriptionContent.GetComponent<VerticalLayoutGroup>();
                layout.padding = new RectOffset(6, 0, 2, 4);
                layout.spacing = 4f;
                _descriptionTopic = AddText(_descriptionContent, "Topic", string.Empty, optionTopicStyle, TextAlignmentOptions.TopLeft);
                _descriptionTopic.overflowMode = TextOverflowModes.Ellipsis;
                AddLayoutHeight(_descriptionTopic.rectTransform, topicHeight);
                _description = AddText(_descriptionContent, "Text", string.Empty, optionTextStyle, TextAlignmentOptions.TopLeft);
                _description.textWrappingMode = TextWrappingModes.Normal;
                BuildYamlEditorChrome(toolbar, page);
                BuildPreviewChrome(page);

                // Confirmation for the two ruleset buttons.
                _modal = NewRect("Confirm", Root);
                // Stretched over Root, the dialog's backdrop covers the whole menu, so only the
                // dialog can be clicked while it is open.
                Stretch(_modal);
                _modal.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, GooTowerShieldSoulsLikeBlockStaminaBaseRate);
                var dialog = NewRect("Dialog", _modal);
                Anchor(dialog, 0.5f, 0.5f, 0.5f, 0.5f, -400f, -160f, 400f, 160f);
                style.Panel.Apply(dialog.gameObject.AddComponent<Image>());
                _modalText = AddText(dialog, "Text", string.Empty, style.Body.OnPanel(LabelScaled(18f)),
                    TextAlignmentOptions.Center);
                Anchor(_modalText.rectTransform, 0f, 0f, 1f, 1f, 32f, 76f, -32f, -28f);
                _modalText.textWrappingMode = TextWrappingModes.Normal;
                ShrinkToFit(_modalText);
                _modalYes = AddButton(dialog, "Yes", string.Empty, out var yes, 0f);
                Anchor(yes, 0.5f, 0f, 0.5f, 0f, 12f, 22f, 232f, 68f);
                _modalYesLabel = _modalYes.GetComponentInChildren<TextMeshProUGUI>();
                _modalNo = AddButton(dialog, "No", string.Empty, out var no, 0f);
                Anchor(no, 0.5f, 0f, 0.5f, 0f, -232f, 22f, -12f, 68f);
                _modalNoLabel = _modalNo.GetComponentInChildren<TextMeshProUGUI>();
                // With Explicit navigation, unset directions lead nowhere. The gamepad can only
                // move between No on the left and Yes on the right, and never leaves the dialog.
                _modalNo.navigation = new Navigation { mode = Navigation.Mode.Explicit, selectOnRight = _modalYes };
                _modalYes.navigation = new Navigation { mode = Navigation.Mode.Explicit, selectOnLeft = _modalNo };
                _modalYes.onClick.AddListener(OnModalYes);
                _modalNo.onClick.AddListener(CloseModal);
                _modal.gameObject.SetActive(false);
                // The delegate is kept so Destroy can clear the shared GcoText.GlyphFilter only if
                // it is still this view's, leaving any later replacement alone.
                _glyphFilter = HasAllGlyphs;
                GcoText.GlyphFilter = _glyphFilter;
                // One pass after the hierarchy exists: buttons, checkbox caption, search field, title and the beta caption.
                ApplyChromeText();

                // The menu stays hidden until Open. Subscribing to layout changes comes last,
                // after the hierarchy is complete.
                Root.gameObject.SetActive(false);
                ZInput.OnInputLayoutChanged += OnInputLayoutChanged;
            }
            catch
            {
                Destroy();
                throw;
            }
        }

        public void Destroy()
        {
            // Removing the handler first stops input layout callbacks from reaching a view that is
            // being torn down.
            ZInput.OnInputLayoutChanged -= OnInputLayoutChanged;
            // Destroying a panel mid-hold would leave the value neither saved nor sent.
            try { ReleaseSlider(); }
            catch (Exception ex) { Log.LogWarning($"GCO config menu: could not save a held slider. {ex.Message}"); }
            _destroyed = true;
            if (ReferenceEquals(GcoText.GlyphFilter, _glyphFilter))
            {
                GcoText.GlyphFilter = null;
            }
            DisposePreview();
            if (Root != null)
            {
                // Object.Destroy takes effect at the end of the frame. Deactivating first hides
                // the menu at once.
                Root.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(Root.gameObject);
            }
        }

        public void Open()
        {
            // Making Root the last sibling draws it above everything else on the canvas.
            Root.SetAsLastSibling();
            Root.gameObject.SetActive(true);
            // Fitting comes before the rebuild, so rows are laid out for the current canvas size.
            FitToCanvas();
            _betaToggle.SetIsOnWithoutNotify(ShowBetaContent?.Value ?? false);
            // The permission snapshot taken here is what Tick's half-second poll compares against.
            _permissions = PermissionSignature();
            RefreshHidden();
            // If the remembered page is missing or hidden, the first visible page of the current
            // tab is used, then the first visible page anywhere. The page can stay null, and then
            // the tab is left unchanged.
            if (_page == null || !IsPageVisible(_page))
            {
                _page = FirstVisiblePage(_tab) ?? LayoutPages.FirstOrDefault(IsPageVisible);
            }
            if (_page != null)
            {
                _tab = _page.Head.Tab;
            }
            // Focus references from any earlier opening are dropped before the rebuild creates new
            // rows.
            _focusObject = null;
            _focusSelectable = null;
            _focusHover = null;
            _focusBand = null;
            _focusEntry = null;
            _focusYamlField = null;
            _yamlFollowPending = false;
            RebuildAll(keepListScroll: true);
            UpdateFooterHint();
        }

        public void Close()
        {
            // Cancelling first stops a pending key capture from outliving the menu.
            CancelCapture();
            _modal.gameObject.SetActive(false);
            if (EventSystem.current != null)
            {
                // Clearing the selection stops a focused field or button from taking input while
                // the menu is hidden.
                EventSystem.current.SetSelectedGameObject(null);
            }
            Root.gameObject.SetActive(false);
            ClearRows();
            _yamlFollowPending = false;
        }

        public void Tick()
        {
            // The cursor is free while the mouse is in use and locked otherwise, and it is shown
            // in both cases.
            ZCursor.LockState = ZInput.IsMouseActive()
                ? CursorLockMode.None
                : CursorLockMode.Locked;
            ZCursor.Show();

            // These stamps record the last frame with a focused field or a visible console. Later
            // checks compare frame counts against them.
            if (IsEditingField())
            {
                _editingFrame = Time.frameCount;
            }
            if (Console.IsVisible())
            {
                _consoleFrame = Time.frameCount;
            }

            // A language change waits until no field is being typed in and no dialog is open, so
            // neither is rebuilt under the user.
            if (_languageRebuildPending && !IsEditingField() && !_modal.gameObject.activeSelf)
            {
                _languageRebuildPending = false;
                ApplyLanguage();
            }

            // While a key is being captured, nothing else in Tick runs, so Escape, tab buttons and
            // search are not handled that frame.
            if (_capturing != null)
            {
                PollKeyCapture();
                return;
            }

            // A canvas resize refits the scale and rebuilds with the list scroll kept.
            if (_canvasRect.rect.size != _fittedCanvas)
            {
                FitToCanvas();
                RebuildAll(keepListScroll: true);
            }

            var quiet = InputQuiet;

            if (!quiet
                && (ZInput.GetKeyDown(KeyCode.Escape, false) || ZInput.GetButtonDown("JoyButtonB")))
            {
                // One back press closes only the innermost layer, in this order: dialog, open
                // choices, YAML choices, then the menu. The return stops the same press from also
                // cycling tabs.
                if (_modal.gameObject.activeSelf)
                {
                    CloseModal();
                }
                else if (_choicesRow != null)
                {
                    // Backs out of the open setting first; the next press closes.
                    var row = _choicesRow;
                    CloseChoices();
                    if (ZInput.IsExclusiveGamepadActive())
                    {
                        // Hand the gamepad selection back to the setting that opened the choices.
                        SelectIfUsable(row.Controls.Count > 0 ? row.Controls[0] : null);
                    }
                }
                else if (_yamlChoicesRow != null)
                {
                    var row = _yamlChoicesRow;
                    CloseYamlChoices();
                    if (ZInput.IsExclusiveGamepadActive())
                    {
                        SelectIfUsable(row.Control);
                    }
                }
                else
                {
                    CloseConfigMenu();
                }
                return;
            }

            if (!quiet && !_modal.gameObject.activeSelf)
            {
                if (ZInput.GetButtonDown("TabLeft") || ZInput.GetButtonDown("JoyTabLeft"))
                {
                    CycleTab(-1);
                }
                else if (ZInput.GetButtonDown("TabRight") || ZInput.GetButtonDown("JoyTabRight"))
                {
                    CycleTab(1);
                }
            }

            // Lazy rebuild once the typing pauses, so the string is not torn apart on every keystroke.
            if (_searchDueAt >= 0f && Time.unscaledTime >= _searchDueAt)
            {
                _searchDueAt = -1f;
                RebuildRows();
            }

            TickYamlEditor();
            TickPreview();

            // Permissions are polled every 0.5 s. Any change in the tuple re-hides entries and
            // rebuilds.
            if (Time.unscaledTime >= _nextPermissionCheck)
            {
                _nextPermissionCheck = Time.unscaledTime + 0.5f;
                var permissions = PermissionSignature();
                if (!permissions.Equals(_permissions))
                {
                    _permissions = permissions;
                    RefreshHidden();
                    RebuildAll(keepListScroll: true);
                }
            }

            // Gamepad focus runs only two or more frames after the console was last visible. If
            // the console is seen at frame 100, frame 101 gives a difference of 1 and is skipped,
            // and frame 102 runs.
            if (ZInput.IsExclusiveGamepadActive() && !UnifiedPopup.IsVisible() && Time.frameCount - _consoleFrame > 1)
            {
                TickGamepadFocus();
                ScrollDescriptionWithStick();
            }
            else if (!Equals(_focusObject, null))
            {
                LeaveGamepadFocus();
            }
        }

        public void OnSettingChanged(ConfigEntryBase entry)
        {
            // Changes that arrive while the menu is closed are ignored; Open rebuilds from current
            // values anyway.
            if (Equals(entry, null) || !IsOpen)
            {
                return;
            }
            // The preview sees every change, before any early return below.
            OnPreviewSettingChanged(entry);
            if (ReferenceEquals(entry, ConfigMenuKey))
            {
                // The label answers to the binding itself, so one rebind is reflected at once.
                UpdateFooterHint();
            }
            if (ReferenceEquals(entry, ShowBetaContent))
            {
                _betaToggle.SetIsOnWithoutNotify(ShowBetaContent.Value);
                // Turning beta off can hide the current page, so a visible one is picked the same
                // way Open picks it.
                if (_page != null && !IsPageVisible(_page))
                {
                    _page = FirstVisiblePage(_tab) ?? LayoutPages.FirstOrDefault(IsPageVisible);
                }
                RebuildAll(keepListScroll: true);
                return;
            }
            // Values changed outside this menu refresh the rows that show them.
            if (_rows.TryGetValue(entry, out var row))
            {
                RefreshRow(row);
                return;
            }

            // Reached only when UseYamlConfigs has no visible row. The YAML rows are rebuilt only
            // if the current page is the YAML editor.
            if (ReferenceEquals(entry, UseYamlConfigs))
            {
                if (_page?.YamlEditor ?? false)
                {
                    RebuildYamlRowsKeepingScroll();
                }
            }
        }

        /// <summary>
        /// ValueTuple equality compares the three flags element by element, which is what Tick's
        /// Equals check relies on.
        /// </summary>
        private static (bool, bool, bool) PermissionSignature() =>
            (IsConditionalSyncClientReplica(), HasGcoServerConfigPermission(), HasGcoDebugCheatPermission());

        /// <summary>
        /// Only a focused TMP input field inside this menu counts. A selected but unfocused field,
        /// or one elsewhere, returns false.
        /// </summary>
        private bool IsEditingField()
        {
            var current = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
            if (current != null && current.transform.IsChildOf(Root))
            {
                var field = current.GetComponent<TMP_InputField>();
                if (field != null)
                {
                    return field.isFocused;
                }
            }
            return false;
        }

        private void FitToCanvas()
        {
            var size = _canvasRect.rect.size;
            // Root is stretched, so sizeDelta adds to the canvas size. Enlarging it by the
            // oversize and then scaling keeps the menu covering the canvas exactly.
            var scale = MenuFitScale(size.x, size.y);
            Root.localScale = new Vector3(scale, scale, 1f);
            Root.sizeDelta = new Vector2(FitOversize(size.x, scale), FitOversize(size.y, scale));
            _fittedCanvas = size;
        }

        /// <summary>
        /// The menu shrinks only when the canvas is smaller than the minimum size, and never grows
        /// past 1. For example, half the minimum width at full height gives 0.5. A zero or negative
        /// dimension returns 1, so the scale never becomes zero.
        /// </summary>
        internal static float MenuFitScale(float width, float height) =>
            width > 0f && height > 0f
                ? Math.Min(1f, Math.Min(width / MinimumCanvasWidth, height / MinimumCanvasHeight))
                : 1f;

        /// <summary>
        /// Example: a 1280 px canvas at scale 0.8 gives 1600 - 1280 = 320. The root is then 1600 px
        /// wide and draws at 1280. At scale 1 the result is 0.
        /// </summary>
        internal static float FitOversize(float canvas, float scale) => canvas / scale - canvas;

        private void UpdateFooterHint()
        {
            var gamepad = ZInput.IsGamepadActive();
            var key = ConfigMenuKey?.Value ?? KeyCode.None;
            // The gamepad back label is looked up only while a gamepad is active; otherwise it
            // stays empty.
            var back = gamepad ? Localization.instance.GetBoundKeyString("JoyButtonB", true) : string.Empty;
            _footerHint.text = FooterHintText(
                FooterCloseText(KeyDisplay(key), key == KeyCode.None, gamepad, back),
                BoundKey("TabLeft"), BoundKey("TabRight"));
        }

        /// <summary>
        /// The gamepad prompt is used only if the back label is non-empty. Otherwise an unbound
        /// menu key gives "Esc closes", and a bound key gives the key-or-Esc text.
        /// </summary>
        internal static string FooterCloseText(string menuKeyName, bool menuKeyNone, bool gamepad, string padBack)
            => gamepad && padBack.Length > 0 ? FooterKeyCloses.Format(padBack)
               : menuKeyNone ? GcoText.T("Esc closes")
               : FooterKeyOrEscCloses.Format(menuKeyName);
    }

}
