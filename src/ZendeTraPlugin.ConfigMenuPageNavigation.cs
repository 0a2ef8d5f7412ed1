/*
 * Drives the config menu's keyboard and gamepad focus, its page and tab navigation, the PvE/PvP
 * filter, the search, and the rebuilding of the tab strip, page list and rows. ShowPage records
 * the page and tab, clears the search and calls RebuildAll, which runs RebuildTabs, RebuildList,
 * RebuildRows and UpdateFooter in that order. TickGamepadFocus compares the event system's
 * selection with the cached _focusObject. It either keeps that focus, adopts a new selection
 * through OnGamepadFocusChanged, or once calls SelectFocusFallback. RebuildList and RebuildRows
 * clear _focusSearchDone so the fallback may run again. The search text is debounced through
 * _searchDueAt and matched against a static index that is rebuilt when GcoText.Generation changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ZendeTra
{
    public sealed partial class ZendeTraPlugin : BaseUnityPlugin
    {
        private sealed partial class ConfigMenuView
        {
            private void OnInputLayoutChanged()
            {
                // A closed menu has no footer to refresh, so layout changes are ignored until it
                // opens.
                if (!IsOpen) return;
                try
                {
                    UpdateFooterHint();
                }
                catch (Exception ex)
                {
                    // Only a failure in the menu that owns this handler abandons it.
                    if (_configMenu == this)
                    {
                        AbandonConfigMenu("updating the footer hint", ex);
                    }
                    else
                    {
                        Log.LogWarning("GCO config menu: could not update the footer hint. " + ex.Message);
                    }
                }
            }
            /// <summary>The key bound to an input, in its gamepad form while a gamepad is in use.</summary>
            private static string BoundKey(string name)
            {
                // While a gamepad is active, the binding is looked up under the name prefixed with
                // "Joy". An empty result falls through to the plain keyboard binding.
                if (ZInput.IsGamepadActive())
                {
                    var gamepad = Localization.instance.GetBoundKeyString("Joy" + name, true);
                    if (gamepad.Length > 0) return gamepad;
                }
                return Localization.instance.GetBoundKeyString(name, true);
            }
            internal static string FooterHintText(string close, string tabLeft, string tabRight)
            {
                // The tab hint is used only when both tab keys have a binding; if either string is
                // empty, only the close key is shown.
                return tabLeft.Length > 0 && tabRight.Length > 0
                    ? FooterHintWithTabs.Format(close, tabLeft, tabRight)
                    : FooterHintNoTabs.Format(close);
            }
            /// <summary>Keeps the focused row in view when a pad or a key moves it.</summary>
            private void TickGamepadFocus()
            {
                var selected = EventSystem.current != null
                    ? EventSystem.current.currentSelectedGameObject : null;
                // While the modal is open, only selectables inside it count as being in the menu,
                // so focus on a row behind the modal is treated as lost.
                var body = _modal.gameObject.activeSelf ? _modal : Root;
                // The focus is kept only while the cached object is still active, interactable and
                // under the current body; otherwise control falls through to the fallback search
                // below.
                if (selected != null && selected == _focusObject)
                {
                    if (selected.activeInHierarchy && _focusSelectable != null
                        && _focusSelectable.IsInteractable() && selected.transform.IsChildOf(body))
                    {
                        // The band's colour is reapplied only when its alpha no longer equals the
                        // value tested here.
                        if (_focusBand != null && _focusBand.color.a != 0.15f)
                        {
                            // Restore the band's colour when something else changed it.
                            _focusBand.color = FocusBandColor;
                        }
                        return;
                    }
                }
                else if (selected != null && selected.activeInHierarchy
                    && selected.transform.IsChildOf(body))
                {
                    // A new selection is adopted only if it carries an interactable Selectable; a
                    // bare GameObject under the body falls through to the fallback.
                    var selectable = selected.GetComponent<Selectable>();
                    if (selectable != null && selectable.IsInteractable())
                    {
                        OnGamepadFocusChanged(selected, selectable);
                        return;
                    }
                }
                // After one failed search, _focusSearchDone stops a fresh search on every later
                // call until a rebuild clears it.
                if (!_focusSearchDone) SelectFocusFallback();
            }
            /// <summary>
            /// Picks a starting target once, when focus is on none of the menu's own
            /// selectables: the modal's No button while the modal is open, otherwise
            /// the last focused row or YAML field, the current list entry, or the
            /// first usable row or list item.
            /// </summary>
            private void SelectFocusFallback()
            {
                // Without an event system nothing can be selected, and the flag is left unset so a
                // later call can try again.
                if (EventSystem.current == null) return;
                GameObject fallback = null;
                if (_modal.gameObject.activeSelf)
                {
                    // While the modal is open, its No button is the only candidate, and nothing
                    // behind the modal is considered.
                    fallback = Usable(_modalNo);
                }
                else
                {
                    // The row the player was last working on.
                    ConfigMenuRow lastRow;
                    // The controls of the last focused row are tried in order, and the first
                    // usable one wins.
                    if (_focusEntry != null && _rows.TryGetValue(_focusEntry, out lastRow))
                    {
                        for (var i = 0; i < lastRow.Controls.Count && fallback == null; i++)
                            fallback = Usable(lastRow.Controls[i]);
                    }
                    if (fallback == null && _focusYamlField != null)
                        fallback = YamlFocusControl(_focusYamlField);
                    if (fallback == null) fallback = Usable(_currentListButton);
                    if (fallback == null) fallback = FirstUsable(_rowsContent);
                    if (fallback == null) fallback = FirstUsable(_listContent);
                }
                // When nothing qualifies, the flag is set so no further search runs until a
                // rebuild. On success the flag stays clear, but the selection now equals
                // _focusObject, so the next tick returns early.
                if (fallback == null) { _focusSearchDone = true; return; }
                EventSystem.current.SetSelectedGameObject(fallback);
                OnGamepadFocusChanged(fallback, fallback.GetComponent<Selectable>());
            }
            /// <summary>
            /// Marks the selected row and scrolls it, its list entry or its tab into view.
            /// </summary>
            private void OnGamepadFocusChanged(GameObject selected, Selectable selectable)
            {
                // Caching both the object and its Selectable lets TickGamepadFocus recognise this
                // selection later without calling GetComponent again.
                _focusObject = selected;
                _focusSelectable = selectable;
                var container = selected.transform;
                RectTransform row = null;
                // Only the rows area yields a row rect; list entries and tabs are scrolled into
                // view but leave row null, so they get no band and no hover.
                if (container.IsChildOf(_rowsContent))
                    row = ScrollIntoView(_rowsScroll, container);
                else if (container.IsChildOf(_listContent))
                    ScrollIntoView(_listScroll, container);
                else if (container.IsChildOf(_tabContent))
                    ScrollTabIntoView(container);
                // Show what hovering would show, through the row's own enter and
                // exit delegates.
                var hover = row != null ? selected.GetComponentInParent<ConfigMenuHover>() : null;
                // The old hover's Exit runs before the new one's Enter, so at most one row's hover
                // effect is active at a time.
                if (hover != _focusHover)
                {
                    if (_focusHover != null && _focusHover.Exit != null) _focusHover.Exit();
                    _focusHover = hover;
                    if (hover != null)
                    {
                        // Any description kept from earlier is released first, so the focused
                        // row's Enter can show its own description.
                        ReleaseKeptDescription();
                        if (hover.Enter != null) hover.Enter();
                    }
                }
                SetFocusBand(row != null ? row.GetComponent<Image>() : null);
                // A row that matches neither a config row nor a YAML row is handled by the loops
                // below, which then leave _focusEntry and _focusYamlField unchanged.
                if (row == null)
                {
                    // A list entry or a tab is not a row; forget the old entry.
                    if (container.IsChildOf(_listContent) || container.IsChildOf(_tabContent))
                    {
                        // Both remembered targets are cleared, so the fallback no longer returns
                        // focus to a row the player has moved away from.
                        _focusEntry = null;
                        _focusYamlField = null;
                    }
                    return;
                }
                // The focused row is identified by comparing its rect with each built row. A
                // config-row match records the entry and clears the YAML field, so only one of the
                // two is remembered.
                foreach (var configRow in _rows.Values)
                {
                    if (configRow.Rect != row) continue;
                    _focusEntry = configRow.Entry;
                    _focusYamlField = null;
                    return;
                }
                foreach (var yamlRow in _yamlRows)
                {
                    if (yamlRow.Rect != row) continue;
                    _focusYamlField = yamlRow.Field;
                    _focusEntry = null;
                    return;
                }
            }
            /// <summary>
            /// Lets the focus band go when nothing in the window holds focus. The
            /// focused entry is kept, and is what reselects the row on the way back in.
            /// </summary>
            private void LeaveGamepadFocus()
            {
                // With _focusObject cleared, TickGamepadFocus treats whatever is selected next as
                // a new selection and goes through OnGamepadFocusChanged.
                SetFocusBand(null);
                _focusObject = null;
                _focusSelectable = null;
                _focusHover = null;
            }
            /// <summary>
            /// Moves the focus band to the given row image, clearing the previous one.
            /// </summary>
            private void SetFocusBand(Image band)
            {
                // Passing the band that is already current skips the transparent reset and just
                // reapplies the focus colour.
                if (_focusBand != null && _focusBand != band)
                    _focusBand.color = new Color(1f, 1f, 1f, 0f);
                _focusBand = band;
                if (band != null) band.color = FocusBandColor;
            }
            /// <summary>The per-value override control for a field already on screen.</summary>
            private GameObject YamlFocusControl(YamlEditorField field)
            {
                foreach (var row in _yamlRows)
                {
                    // A row matches either by the same field object or by an equal path over the
                    // field's whole path length, so a rebuilt field with the same path is still
                    // found.
                    if (row.Field != field && !YamlPathEquals(row.Field.Path, field.Path, field.Path.Length)) continue;
                    var control = Usable(row.Control);
                    // Only the first matching row is used: its value control, else its inherit
                    // control. If neither is usable, the result is null without checking later
                    // rows.
                    return control != null ? control : Usable(row.Inherit);
                }
                return null;
            }
            private static void SelectIfUsable(Selectable control)
            {
                var target = Usable(control);
                if (target != null && EventSystem.current != null)
                    EventSystem.current.SetSelectedGameObject(target);
            }
            private static GameObject Usable(Selectable control)
            {
                // A control counts as usable only when it exists, is active in the hierarchy and
                // is interactable; any other case gives null.
                if (control == null || !control.gameObject.activeInHierarchy || !control.IsInteractable()) return null;
                return control.gameObject;
            }
            private static GameObject FirstUsable(RectTransform content)
            {
                // Each direct child contributes only its first Selectable. A child whose first one
                // is unusable is skipped, even if it holds a usable one further down.
                for (var i = 0; i < content.childCount; i++)
                {
                    var target = Usable(content.GetChild(i).GetComponentInChildren<Selectable>());
                    if (target != null) return target;
                }
                return null;
            }
            /// <summary>
            /// Scrolls so the selected row is on screen, by the smallest movement
            /// that achieves that.
            /// </summary>
            private static RectTransform ScrollIntoView(ScrollRect scroll, Transform target)
            {
                // The loop below climbs to the content's direct child, so target must lie under
                // scroll.content; callers check IsChildOf first.
                var content = scroll.content;
                // The content's direct child that holds the selectable.
                var child = target;
                while (child.parent != content) child = child.parent;
                var rect = (RectTransform)child;
                // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right. Index 1
                // gives the top edge and index 0 the bottom edge.
                rect.GetWorldCorners(FocusCorners);
                // The local y values are negated so that distances down the content are positive,
                // the same sense as anchoredPosition.y in the scroll call.
                var top = -content.InverseTransformPoint(FocusCorners[1]).y;
                var bottom = -content.InverseTransformPoint(FocusCorners[0]).y;
                var position = content.anchoredPosition;
                position.y = ScrollToShow(position.y, top, bottom, scroll.viewport.rect.height, content.rect.height);
                content.anchoredPosition = position;
                return rect;
            }
            /// <summary>Smallest anchoredPosition.y that shows [top,bottom], clamped into range.</summary>
            internal static float ScrollToShow(float offset, float top, float bottom, float viewport, float content)
            {
                // The bottom is fixed first, then the top. When a row is taller than the viewport,
                // its top edge wins. Example: offset 100, top 350, bottom 400, viewport 200,
                // content 1000. Since 400 - 100 > 200, the offset becomes 200; 350 is not below
                // 200, so the result is 200, inside the range 0..800.
                if (bottom - offset > viewport) offset = bottom - viewport;
                if (top < offset) offset = top;
                // The inner Max keeps the upper limit at zero when the content is shorter than the
                // viewport, so the result is then always 0.
                return Math.Max(0f, Math.Min(offset, Math.Max(0f, content - viewport)));
            }
            /// <summary>
            /// The right stick scrolls the description, clamped to its content.
            /// </summary>
            private void ScrollDescriptionWithStick()
            {
                var at = _descriptionContent.anchoredPosition;
                // The scroll limit is the amount by which the content overhangs the viewport,
                // never negative.
                var max = Math.Max(0f, _descriptionContent.rect.height - _descriptionScroll.viewport.rect.height);
                var scrolled = StickScroll(at.y, ZInput.GetJoyRightStickY(), Time.unscaledDeltaTime, max);
                // When the stick is in its dead zone or the position is already clamped, the
                // position is not written at all.
                if (scrolled == at.y) return;
                at.y = scrolled;
                _descriptionContent.anchoredPosition = at;
            }
            /// <summary>The pure half of <see cref="ScrollDescriptionWithStick"/>.</summary>
            internal static float StickScroll(float offset, float stick, float deltaTime, float max)
            {
                // Stick values strictly between -0.1 and 0.1 are treated as rest and leave the
                // offset unchanged.
                if (stick > -0.1f && stick < 0.1f) return offset;
                // The movement scales with unscaled frame time, so it keeps working when the
                // game's time scale is paused. The result is clamped to 0..max.
                return Math.Max(0f, Math.Min(max, offset + stick * DescriptionStickSpeed * deltaTime));
            }

            private void RefreshHidden()
            {
                // The cache is rebuilt from scratch across all layout pages. An entry missing from
                // it is not hidden by this check in IsEntryVisible.
                _hidden.Clear();
                foreach (var page in LayoutPages)
                {
                    foreach (var entry in page.Entries)
                        _hidden[entry] = IsBrowsableFalse(entry);
                }
            }

            private bool IsEntryVisible(ConfigEntryBase entry)
            {
                bool hidden;
                if (_hidden.TryGetValue(entry, out hidden) && hidden)
                    return false;

                // Beta entries show only while beta content is switched on.
                var layout = GetConfigLayout(entry);
                // An entry without a layout placement is never visible. This also means that every
                // entry passing this check has a non-null layout for callers to use.
                if (layout != null)
                {
                    return !layout.AnyBeta
                        || ShowBetaContent != null && ShowBetaContent.Value;
                }
                return false;
            }

            // --- Showing a page --------------------------------------------

            private bool IsPageVisible(GcoLayoutPage page)
            {
                // YAML editor pages count as visible even when they hold no entries.
                if (page.YamlEditor) return true;
                return page.Entries.Any(IsEntryVisible);
            }

            /// <summary>
            /// The page to land on for a tab: the one last shown, while it is still
            /// visible, and otherwise the first visible one.
            /// </summary>
            private GcoLayoutPage FirstVisiblePage(GcoLayoutTab tab)
            {
                GcoLayoutPage remembered;
                // The remembered page is used only while it is still visible. Otherwise the first
                // visible page of the tab in layout order is used, or null if there is none, in
                // which case SelectTab does nothing.
                return _lastPage.TryGetValue(tab, out remembered)
                    && IsPageVisible(remembered)
                    ? remembered : LayoutPages.FirstOrDefault(
                        page => page.Head.Tab == tab && IsPageVisible(page));
            }

            /// <summary>Whether an entry passes the current PvE/PvP/Both filter.</summary>
            private bool PassesFilter(GcoLayoutPlacement layout)
            {
                // The default branch covers the All filter and any other value, which pass
                // everything.
                switch (_pvpFilter)
                {
                    case ConfigMenuPvpFilter.PvE: return !layout.Pvp;
                    case ConfigMenuPvpFilter.PvP: return layout.Pvp;
                    default: return true;
                }
            }

            private void ShowPage(GcoLayoutPage page)
            {
                // sameTab is computed before _tab changes. It becomes RebuildAll's keepListScroll,
                // so switching tabs resets the list to the top.
                var sameTab = _tab == page.Head.Tab;
                _page = page;
                _tab = page.Head.Tab;
                _lastPage[_tab] = page;
                // Clearing the search makes RebuildRows draw the page instead of results.
                // SetTextWithoutNotify keeps OnSearchChanged from firing for this reset.
                SetDescription(string.Empty, GcoText.T(HoverPrompt));
                if (_searchText.Length > 0)
                {
                    _searchText = string.Empty;
                    _search.SetTextWithoutNotify(string.Empty);
                }
                // Setting a negative deadline cancels any debounced search rebuild still pending.
                _searchDueAt = -1f;
                // Opening a Weapons sub-page other than Feature Switches expands its item, so the
                // chosen sub-page appears under it in the list.
                if (page.Head.Tab == GcoLayoutTab.Weapons && page.Head.Page.Length > 0
                    && page.Head.Page != "Feature Switches")
                {
                    _expanded.Add(page.Head.ItemId);
                }
                if (page.YamlEditor) _expanded.Add(YamlEditorListId);
                RebuildAll(sameTab);
            }

            private void SelectTab(GcoLayoutTab tab)
            {
                var page = FirstVisiblePage(tab);
                if (page != null) ShowPage(page);
            }

            /// <summary>Q/E: move through the tabs, wrapping at both ends.</summary>
            private void CycleTab(int direction)
            {
                var tabs = VisibleTabs();
                if (tabs.Count == 0) return;
                var at = tabs.IndexOf(_tab);
                // For four tabs, with the current tab at 3 and direction +1, the index becomes (4
                // % 4 + 4) % 4 = 0. At 0 with -1 it becomes (-1 + 4) % 4 = 3. A current tab not in
                // the list (index -1) always goes to 0, whatever the direction.
                at = (((at < 0 ? 0 : at + direction) % tabs.Count) + tabs.Count) % tabs.Count;
                SelectTab(tabs[at]);
            }

            private List<GcoLayoutTab> VisibleTabs()
            {
                var tabs = new List<GcoLayoutTab>();
                foreach (var page in LayoutPages)
                {
                    // Tabs keep the order in which they first appear in LayoutPages, each listed
                    // once, and only if at least one of their pages is visible.
                    if (tabs.Contains(page.Head.Tab) || !IsPageVisible(page)) continue;
                    tabs.Add(page.Head.Tab);
                }
                return tabs;
            }

            // --- Filtering, searching and building ------------------------

            private void SetPvpFilter(ConfigMenuPvpFilter filter)
            {
                // Only the rows depend on the filter, so the tabs and list are left as they are.
                _pvpFilter = filter;
                RebuildRows();
            }

            /// <summary>
            /// Schedules a rebuild of the rows while the text is, or was, a search query.
            /// </summary>
            private void OnSearchChanged(string text)
            {
                // The query is trimmed before storing, so surrounding spaces neither start nor
                // change a search.
                var query = (text ?? string.Empty).Trim();
                var before = GcoText.IsSearchQuery(_searchText);
                _searchText = query;
                // A rebuild is scheduled a quarter second ahead when the new text is a query, or
                // when the old one was. Clearing a query therefore brings the page back, while
                // typing that never forms a query schedules nothing.
                if (GcoText.IsSearchQuery(query) || before)
                    _searchDueAt = Time.unscaledTime + 0.25f;
            }

            /// <summary>
            /// Rebuilds the tabs, the page list, the rows and the footer.
            /// </summary>
            private void RebuildAll(bool keepListScroll = true)
            {
                // The tabs are built first because RebuildList and RebuildRows read _tab and
                // _page. The footer comes last.
                RebuildTabs();
                RebuildList(keepListScroll);
                RebuildRows();
                UpdateFooter();
            }

            /// <summary>
            /// Draws the tab strip from <see cref="GcoConfigLayout.TabTitles"/>, for the visible tabs only, and
            /// sets the paging arrows to match.
            /// </summary>
            private void RebuildTabs()
            {
                Clear(_tabContent);
                _tabs.Clear();
                foreach (var tab in VisibleTabs())
                {
                    // A per-iteration copy is captured, so each button's listener selects its own
                    // tab.
                    var captured = tab;
                    // TabTitles is indexed by the tab's enum value, so its order must follow the
                    // enum.
                    var label = GcoText.T(GcoConfigLayout.TabTitles[(int)tab]);
                    var button = AddTabButton(_tabContent,
                        tab == GcoLayoutTab.Controller ? BetaMark.Format(label) : label, tab == _tab);
                    button.onClick.AddListener(delegate() { SelectTab(captured); });
                    _tabs.Add(new ValueTuple<GcoLayoutTab, RectTransform>(tab, (RectTransform)button.transform));
                }
                // The layout is forced immediately so that the tab rects hold their final offsets
                // before EnsureSelectedTabVisible reads them.
                LayoutRebuilder.ForceRebuildLayoutImmediate(_tabContent);
                EnsureSelectedTabVisible();
            }

            /// <summary>Scrolls the tab strip so the selected tab is in view.</summary>
            private void EnsureSelectedTabVisible()
            {
                // If the current tab is not in the strip, the offset is left as it was and only
                // clamped by ApplyTabOffset.
                foreach (var tab in _tabs)
                {
                    if (tab.Item1 != _tab) continue;
                    _tabOffset = TabOffsetToShow(_tabOffset, tab.Item2.offsetMin.x, tab.Item2.offsetMax.x,
                        _tabViewport.rect.width);
                }
                ApplyTabOffset();
            }

            private void ScrollTabIntoView(Transform target)
            {
                // This is the same climb as in ScrollIntoView, so target must be under
                // _tabContent.
                var child = target;
                while (child.parent != _tabContent) child = child.parent;
                var rect = (RectTransform)child;
                _tabOffset = TabOffsetToShow(_tabOffset, rect.offsetMin.x, rect.offsetMax.x,
                    _tabViewport.rect.width);
                ApplyTabOffset();
            }

            /// <summary>Smallest scroll position that shows [left,right], clamped by ApplyTabOffset.</summary>
            internal static float TabOffsetToShow(float offset, float left, float right, float viewport)
            {
                // The left edge is checked first, so a tab wider than the viewport is aligned at
                // its left. Example: offset 0, left 500, right 600, viewport 400 gives 600 - 400 =
                // 200.
                if (left < offset) return left;
                if (right > offset + viewport) return right - viewport;
                return offset;
            }

            /// <summary>
            /// Pages the strip to the nearest tab beyond the current window on the
            /// arrow's side: the first whose right edge is not yet in view scrolling
            /// forward, the last whose left edge is not scrolling back.
            /// </summary>
            private void PageTabs(int direction)
            {
                var viewport = _tabViewport.rect.width;
                if (direction > 0)
                {
                    foreach (var tab in _tabs)
                    {
                        // A 1-pixel tolerance treats a right edge within one unit of the window's
                        // end as already shown.
                        if (tab.Item2.offsetMax.x <= _tabOffset + viewport + 1f) continue;
                        // Taking the minimum with the left edge keeps a tab wider than the
                        // viewport aligned at its start. With offset 0, viewport 400 and tabs
                        // spanning 0-150, 150-300 and 300-450, the third tab is the first past
                        // 401, and the offset becomes min(50, 300) = 50.
                        _tabOffset = Math.Min(tab.Item2.offsetMax.x - viewport, tab.Item2.offsetMin.x);
                        break;
                    }
                }
                else
                {
                    for (var i = _tabs.Count - 1; i >= 0; i--)
                    {
                        // Scanning from the end finds the nearest tab whose left edge lies more
                        // than one unit before the window; that edge becomes the new offset.
                        if (_tabs[i].Item2.offsetMin.x >= _tabOffset - 1f) continue;
                        _tabOffset = _tabs[i].Item2.offsetMin.x;
                        break;
                    }
                }
                ApplyTabOffset();
            }

            private void ApplyTabOffset()
            {
                var viewport = _tabViewport.rect.width;
                var content = _tabContent.rect.width;
                // Example: content 900 and viewport 400 clamp the offset to 0..500. The left arrow
                // is enabled above 0.5 and the right arrow below 499.5, so both are disabled when
                // the content fits.
                _tabOffset = Mathf.Clamp(_tabOffset, 0f, Math.Max(0f, content - viewport));
                _tabContent.anchoredPosition = new Vector2(-_tabOffset, 0f);
                _tabLeft.interactable = _tabOffset > 0.5f;
                _tabRight.interactable = _tabOffset < content - viewport - 0.5f;
            }

            /// <summary>
            /// Draws the sub-pages of the current tab. On Weapons the items are
            /// grouped under family headings, and an expanded item lists its pages
            /// below it.
            /// </summary>
            private void RebuildList(bool keepScroll = true)
            {
                // A normalized position of 1 is the top of the list, used when the scroll is not
                // kept.
                var vertical = keepScroll ? _listScroll.verticalNormalizedPosition : 1f;
                Clear(_listContent);
                _currentListButton = null;
                // The list is rebuilt, so the fallback search may run again and find the new
                // current entry.
                _focusSearchDone = false;
                var pages = LayoutPages
                    .Where(page => page.Head.Tab == _tab && IsPageVisible(page))
                    .ToList();
                if (_tab != GcoLayoutTab.Weapons)
                {
                    foreach (var page in pages)
                    {
                        var captured = page;
                        // YAML editor pages draw their own list items instead of a single page
                        // entry.
                        if (page.YamlEditor) { AddYamlEditorListItems(page); continue; }
                        var pageLabel = GcoText.T("group", page.Head.Group);
                        AddListItem(page.Head.GroupBeta ? BetaMark.Format(pageLabel) : pageLabel, 0,
                            page == _page, () => { ShowPage(captured); },
                            null, false);
                    }
                    // The canvases are updated first so that the new content size is used when the
                    // saved scroll position is restored.
                    Canvas.ForceUpdateCanvases();
                    _listScroll.verticalNormalizedPosition = Mathf.Clamp01(vertical);
                    return;
                }
                var lastFamily = string.Empty;
                // GroupBy keeps the order of each item's first page. A family heading is added
                // whenever the family differs from the previous item's, so a family split by
                // another one gets a second heading.
                foreach (var itemPages in pages.GroupBy(page => page.Head.ItemId))
                {
                    var item = itemPages.First().Head;
                    if (item.Family != lastFamily)
                    {
                        lastFamily = item.Family;
                        AddListHeader(GcoText.T(item.Family));
                    }
                    var itemPageList = itemPages.ToList();
                    var multiple = itemPageList.Count > 1;
                    // Only items with more than one page can expand, so a single-page item never
                    // gets a toggle or sub-items.
                    var expanded = multiple && _expanded.Contains(item.ItemId);
                    var current = _page != null && _page.Head.ItemId == item.ItemId;
                    var itemId = item.ItemId;
                    // Land on Feature Switches when the item has that page,
                    // otherwise on its first page.
                    var firstPage = itemPageList.FirstOrDefault(
                        page => page.Head.Page == "Feature Switches") ?? itemPageList[0];
                    var itemLabel = LocalGroupTitle(item, false);
                    AddListItem(item.GroupBeta ? BetaMark.Format(itemLabel) : itemLabel,
                        0, current && (!expanded || !multiple),
                        () => { ShowPage(firstPage); },
                        multiple ? (Action)(() =>
                        {
                            // Remove returns false when the id is absent, and the id is then
                            // added, so one call toggles the expansion. The list is rebuilt
                            // keeping its scroll.
                            if (!_expanded.Remove(itemId)) _expanded.Add(itemId);
                            RebuildList();
                        }) : null,
                        expanded);
                    if (!expanded) continue;
                    foreach (var itemPage in itemPageList)
                    {
                        var pageCaptured = itemPage;
                        var subPageLabel = GcoText.T(itemPage.Head.Page);
                        AddListItem(itemPage.Head.PageBeta ? BetaMark.Format(subPageLabel) : subPageLabel, 1,
                            itemPage == _page, () => { ShowPage(pageCaptured); }, null, false);
                    }
                }
                Canvas.ForceUpdateCanvases();
                _listScroll.verticalNormalizedPosition = Mathf.Clamp01(vertical);
            }

            /// <summary>Draws the rows of the current page, or search results for a query.</summary>
            private void RebuildRows()
            {
                ClearRows();
                _focusSearchDone = false;
                var searching = GcoText.IsSearchQuery(_searchText);
                // An active search takes precedence over the YAML editor page.
                var yamlEditor = _page != null && _page.YamlEditor && !searching;
                SetYamlChrome(yamlEditor);
                UpdatePreview();
                // The three filter buttons are indexed by the filter's enum value, and the one for
                // the active filter is disabled.
                for (var i = 0; i < 3; i++)
                    _filterButtons[i].interactable = (int)_pvpFilter != i;
                if (searching)
                {
                    BuildSearchRows();
                    return;
                }
                if (_page == null)
                {
                    _breadcrumb.text = string.Empty;
                    SetPageActions(null);
                    return;
                }
                _breadcrumb.text = LocalBreadcrumb(_page.Head);
                SetPageActions(_page);
                if (yamlEditor)
                {
                    BuildYamlEditor();
                    return;
                }
                // Enabled when the page holds an editable reset target at all:
                // the buttons must not grey out just because nothing happens to be
                // set away from the default right now.
                var anyBrowsable = _page.Entries.Any(entry => IsPageResetTarget(entry)
                    && CanEditConfigEntry(entry) && !IsReadOnlyByTags(entry));
                // Both page reset buttons share this one condition.
                _pageRecommended.interactable = _pageVanilla.interactable = anyBrowsable;
                // A heading is drawn where the visible entries change section.
                var section = string.Empty;
                // visible counts the rows drawn, so a page emptied by the filter or visibility
                // shows a note instead of nothing.
                var visible = 0;
                foreach (var entry in _page.Entries)
                {
                    var layout = GetConfigLayout(entry);
                    if (!IsEntryVisible(entry)) continue;
                    // IsEntryVisible returned true only for an entry with a layout, so
                    // PassesFilter and Heading below never see a null layout.
                    if (!PassesFilter(layout)) continue;
                    if (layout.Heading != section)
                    {
                        section = layout.Heading;
                        // An empty heading still updates section but draws nothing. Entries after
                        // it appear under no heading until the next non-empty one.
                        if (section.Length > 0) AddHeading(GcoText.T(layout.Heading), null);
                    }
                    AddRow(entry, layout);
                    visible++;
                }
                if (visible == 0)
                    AddNote(_pvpFilter == ConfigMenuPvpFilter.All
                        ? GcoText.T("No settings on this page.")
                        : NoFilterSettings.Format(_pvpFilter.ToString()));
                Canvas.ForceUpdateCanvases();
                // A normalized position of 1 puts the rows view back at the top after every
                // rebuild.
                _rowsScroll.verticalNormalizedPosition = 1f;
            }

            /// <summary>Draws matching rows grouped under their page's breadcrumb.</summary>
            private void BuildSearchRows()
            {
                _breadcrumb.text = SearchCrumb.Format(_searchText);
                SetPageActions(null);
                // Both the query and the index are lowercased, and the Ordinal search then matches
                // without regard to case.
                var query = _searchText.ToLowerInvariant();
                var index = GetSearchIndex();
                var shown = 0;
                var truncated = 0;
                foreach (var page in LayoutPages)
                {
                    var headed = false;
                    foreach (var entry in page.Entries)
                    {
                        var layout = GetConfigLayout(entry);
                        string haystack;
                        // The || chain short-circuits, so entries missing from the index or not
                        // matching skip the visibility work. IsEntryVisible runs before
                        // PassesFilter, so a null layout never reaches the filter.
                        if (!index.TryGetValue(entry, out haystack)
                            || haystack.IndexOf(query, StringComparison.Ordinal) < 0
                            || !IsEntryVisible(entry) || !PassesFilter(layout))
                            continue;
                        // Matches beyond SearchLimit are only counted, and the total is reported
                        // in a closing note.
                        if (shown >= SearchLimit) { truncated++; continue; }
                        // Each page's clickable breadcrumb heading is added once, just before its
                        // first shown match, so pages with no matches get no heading.
                        if (!headed)
                        {
                            var captured = page;
                            AddHeading(LocalBreadcrumb(page.Head),
                                () => { ShowPage(captured); });
                            headed = true;
                        }
                        AddRow(entry, layout);
                        shown++;
                    }
                }
                if (shown == 0) AddNote(NoMatches.Format(_searchText));
                else if (truncated > 0)
                    AddNote(MoreMatches.Format(truncated.ToString(
                        System.Globalization.CultureInfo.InvariantCulture)));
                Canvas.ForceUpdateCanvases();
                _rowsScroll.verticalNormalizedPosition = 1f;
            }

            private static Dictionary<ConfigEntryBase, string> GetSearchIndex()
            {
                // The index is static and shared by all menus. It is reused until
                // GcoText.Generation changes and then rebuilt in full.
                if (_searchIndex != null && _searchIndexGeneration == GcoText.Generation)
                    return _searchIndex;
                _searchIndex = new Dictionary<ConfigEntryBase, string>();
                _searchIndexGeneration = GcoText.Generation;
                var translate = GcoText.Chinese;
                foreach (var page in LayoutPages)
                {
                    foreach (var entry in page.Entries)
                    {
                        var layout = GetConfigLayout(entry);
                        // The fields are joined with newlines, so a query matches across two
                        // fields only if it contains a newline itself. Branch and Feature are
                        // joined by a space, so a query spanning both words still matches.
                        string text = string.Join("\n", layout.DisplayName, layout.RandomChanceLabel,
                            layout.CommandLabel, layout.Category, layout.Heading,
                            entry.Definition.Section, entry.Definition.Key,
                            layout.Branch + " " + layout.Feature);
                        if (translate)
                        {
                            // The localised form of each string that has one, so a
                            // query typed in Chinese matches too.
                            text += "\n" + LocalDisplayName(layout, true)
                                + "\n" + LocalPageTitle(layout, true)
                                + "\n" + GcoText.TIndex(layout.Heading)
                                + "\n" + GcoText.TIndex(LabelContext(layout), layout.Label)
                                + "\n" + GcoText.TIndex(LabelContext(layout), layout.RandomChanceLabel);
                        }
                        // The index is lowercased once here, so each search only has to lowercase
                        // the query.
                        _searchIndex[entry] = text.ToLowerInvariant();
                    }
                }
                return _searchIndex;
            }

            /// <summary>The page path in English.</summary>
            private static string EnglishBreadcrumb(GcoLayoutPlacement head)
            {
                var tab = GcoConfigLayout.TabTitles[(int)head.Tab];
                // A Weapons page gives "tab  >  group title  >  page", leaving out the last part
                // when the page is empty. Other tabs give "tab  >  group".
                return head.Tab == GcoLayoutTab.Weapons
                    ? tab + "  >  " + head.GroupTitle + (head.Page.Length > 0 ? "  >  " + head.Page : string.Empty)
                    : tab + "  >  " + head.Group;
            }

            // --- The top and bottom banners --------------------------------

            private void UpdateFooter()
            {
                // The shortcuts write the configuration, so they are enabled only
                // off a synced client, or with the server's config permission.
                var enable = !IsConditionalSyncClientReplica() || HasGcoServerConfigPermission();
                // Both shortcut buttons share the same permission check.
                _gooButton.interactable = enable;
                _vanillaButton.interactable = enable;
            }

            /// <summary>Removes the rows, leaving the lists and expansion state alone.</summary>
            private void ClearRows()
            {
                // Releases a description kept from closing the menu, so this
                // rebuild would not show it again.
                ReleaseKeptDescription();
                // Interaction state tied to rows is dropped before the row maps and objects are
                // cleared. Drag, capture and open choice lists are therefore ended before their
                // rows go away.
                _pointerRow = null;
                ReleaseSlider();
                CancelCapture();
                CloseChoices();
                CloseYamlChoices();
                _rows.Clear();
                _yamlRows.Clear();
                _yamlHeadings.Clear();
                // Only the rows content is cleared, leaving the tab strip, the list and the
                // _expanded set as they are.
                Clear(_rowsContent);
            }
        }
    }
}
