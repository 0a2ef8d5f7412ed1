/*
 * Builds and drives part of the in-game config menu: confirmation questions for installs, rulesets
 * and page actions, key-binding capture, the description panel with a pinned description,
 * font-glyph fallbacks, tag flags read from config entries, and helpers that create the menu's UI
 * objects. Confirm stores a callback and shows the single modal, and OnModalYes closes it before
 * running that callback. BeginCapture marks a row as capturing, and PollKeyCapture is then
 * expected to run on later frames until a key, Delete, Escape or a left click ends the capture.
 * SetDescription and ToggleKeptDescription share the kept-row fields, so any explicit message
 * first releases a pinned row.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ZendeTra;

public sealed partial class ZendeTraPlugin : BaseUnityPlugin
{
    private sealed partial class ConfigMenuView
    {
        /// <summary>
        /// When no plan comes back, or the plan writes nothing, the panel shows the failure reason
        /// or the preview instead of asking. Otherwise the user is asked, and the install runs only
        /// on confirmation.
        /// </summary>
        private void ConfirmDefaultYamlInstall(ConfigMenuRow row)
        {
            string label = RowLabel(row.Layout);
            DefaultYamlInstallPlan plan = TryPlanDefaultYamlInstall(out string reason, GcoText.Current);
            if (plan == null || !plan.HasWrites)
            {
                SetDescription(label, plan != null ? DescribeDefaultYamlInstallPreview(plan, console: false, GcoText.Current) : reason);
                return;
            }

            Confirm(DescribeDefaultYamlInstallQuestion(plan, GcoText.Current), GcoText.T("Install"), () =>
            {
                // Editability is checked again at confirmation time, so a row that became
                // uneditable while the question was open is not installed.
                if (!CanEditRow(row, out _)) return;
                SetDescription(RowLabel(row.Layout), RunDefaultYamlInstallCore("GCO menu").Details(GcoText.Current));
            });
        }

        /// <summary>
        /// goo picks which trigger entry is set; the entry is only ever set to true here, never
        /// back to false.
        /// </summary>
        private void ConfirmRuleset(bool goo)
        {
            ConfigEntry<bool> entry = goo ? SetToGoosRuleset : SetToVanillaRuleset;
            Confirm(goo ? GcoText.T(RecommendedAllQuestion) : GcoText.T(VanillaAllQuestion), GcoText.T("Set"), () =>
            {
                // A client that replicates synced config writes only with server config
                // permission; without it, confirming closes the modal and nothing changes.
                if (!IsConditionalSyncClientReplica() || HasGcoServerConfigPermission()) entry.Value = true;
            });
        }

        /// <summary>
        /// Vanilla always takes slot 0 at the right edge; Recommended takes slot 1 when Vanilla is
        /// shown, otherwise slot 0. A null page hides both.
        /// </summary>
        private void SetPageActions(GcoLayoutPage page)
        {
            bool recommended = page != null && PageActionApplies(page, PageAction.Recommended);
            bool vanilla = page != null && PageActionApplies(page, PageAction.Vanilla);
            PlacePageAction(_pageVanilla, vanilla, 0);
            PlacePageAction(_pageRecommended, recommended, vanilla ? 1 : 0);
        }

        /// <summary>
        /// The button starts with empty text and hidden, and hands its label back so the caller can
        /// fill it in. SetPageActions shows it later.
        /// </summary>
        private Button AddPageActionButton(RectTransform toolbar, PageAction action, out TextMeshProUGUI label)
        {
            Button button = AddButton(toolbar, "Page" + action, string.Empty, out _);
            label = button.GetComponentInChildren<TextMeshProUGUI>();
            ShrinkToFit(label);
            button.onClick.AddListener(() => ConfirmPageAction(action));
            button.gameObject.SetActive(false);
            return button;
        }

        private static void PlacePageAction(Button button, bool shown, int slot)
        {
            // Slots are anchored to the right edge at full height: slot 0 spans -260..0 and slot 1
            // spans -528..-268, so each button is 260 wide with an 8px gap and a 2px vertical
            // inset.
            if (shown) Anchor((RectTransform)button.transform, 1f, 0f, 1f, 1f, -260f - slot * 268f, 2f, -slot * 268f, -2f);
            // The active state is only changed when it differs from the wanted one.
            if (button.gameObject.activeSelf != shown) button.gameObject.SetActive(shown);
        }

        private void ConfirmPageAction(PageAction action)
        {
            // The page is captured at click time, so the confirmed action applies to this page
            // even if _page changes while the modal is open.
            GcoLayoutPage page = _page;
            if (page == null || !PageActionApplies(page, action)) return;

            string title = LocalPageTitle(page.Head, false);
            string question = action == PageAction.Recommended ? PageRecommendedQuestion.Format(title) : PageVanillaQuestion.Format(title);
            Confirm(question, GcoText.T("Set"), () =>
            {
                // Nothing is applied when Instance is null. After applying, the rows are rebuilt
                // so they show the new values, and the panel reports the outcome.
                if (Instance == null) return;
                Instance.ApplyLayoutPageActionCore(page, action, out PageActionOutcome outcome);
                RebuildRows();
                SetDescription(GcoText.T(PageActionLabel(action)), DescribePageActionResult(outcome, GcoText.Current));
            });
        }

        /// <summary>
        /// Only one modal exists, so a second Confirm replaces both the text and the pending
        /// action. SetAsLastSibling draws it above its siblings.
        /// </summary>
        private void Confirm(string message, string yes, Action action)
        {
            _modalText.text = SafeText(message);
            _modalYesLabel.text = yes;
            _modalAction = action;
            _modal.gameObject.SetActive(true);
            _modal.SetAsLastSibling();
            _focusSearchDone = false;
        }

        private void CloseModal()
        {
            _modalAction = null;
            _modal.gameObject.SetActive(false);
            _focusSearchDone = false;
        }

        private void OnModalYes()
        {
            // The action is read before CloseModal, which nulls _modalAction.
            Action action = _modalAction;
            CloseModal();
            // A language change that arrived while the modal was open is applied now.
            if (_languageRebuildPending && !IsEditingField())
            {
                _languageRebuildPending = false;
                ApplyLanguage();
            }
            action?.Invoke();
        }

        private void BeginCapture(ConfigMenuRow row)
        {
            // Any earlier capture is cancelled first, so at most one row captures at a time. The
            // start frame lets PollKeyCapture ignore the starting click.
            CancelCapture();
            if (!CanEditRow(row, out _)) return;
            _capturing = row;
            _captureStartFrame = Time.frameCount;
            SetDescription(RowLabel(row.Layout, false), GcoText.T(KeyCapturePrompt));
            RefreshRow(row);
        }

        private void CancelCapture()
        {
            ConfigMenuRow row = _capturing;
            // The field is cleared before RefreshRow, so the row redraws out of capture state. It
            // is only refreshed if it is still in _rows, because the rows may have been rebuilt
            // meanwhile.
            _capturing = null;
            if (row != null && _rows.ContainsKey(row.Entry)) RefreshRow(row);
        }

        private void PollKeyCapture()
        {
            ConfigMenuRow row = _capturing;
            // The click that started the capture must not end it.
            if (Time.frameCount == _captureStartFrame) return;

            // Escape or a left click cancels the capture and leaves the binding unchanged. Mouse0
            // is also left out of the capture list, so it can never be bound.
            if (ZInput.GetKeyDown(KeyCode.Escape, false) || ZInput.GetKeyDown(KeyCode.Mouse0, false))
            {
                CancelCapture();
                _editingFrame = Time.frameCount;
                return;
            }

            // Delete is tested before the key list, so it clears the binding to KeyCode.None and
            // can never be bound itself.
            if (ZInput.GetKeyDown(KeyCode.Delete, false))
            {
                // Capture is cleared before SetValue, so the row is no longer capturing when its
                // value is written.
                _capturing = null;
                SetValue(row, KeyCode.None);
                return;
            }

            // The first key in list order that was pressed this frame wins.
            foreach (KeyCode key in GetCaptureKeys())
            {
                if (!ZInput.GetKeyDown(key, false)) continue;
                _capturing = null;
                SetValue(row, key);
                _editingFrame = Time.frameCount;
                return;
            }
        }

        private static KeyCode[] GetCaptureKeys()
        {
            // The list is built once and cached in a static field, shared by every view.
            if (_captureKeys != null) return _captureKeys;

            List<KeyCode> keys = new List<KeyCode>();
            try
            {
                // Three static dictionaries are read from ZInput by reflection. A field that is
                // missing or not an IDictionary is skipped without triggering the fallback.
                foreach (string mapName in new[] { "s_keyCodeToKeyMap", "s_keyCodeToMouseButtonMap", "s_keyCodeToGamepadButtonMap" })
                {
                    IDictionary map = typeof(ZInput).GetField(mapName, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(null) as IDictionary;
                    if (map == null) continue;

                    foreach (DictionaryEntry pair in map)
                    {
                        if (!(pair.Key is KeyCode key) || key == KeyCode.None || key == KeyCode.Mouse0) continue;
                        if (!ZInput.IsKeyCodeValid(key)) continue;
                        // Keyboard keys that map to no input-system key cannot be read.
                        if (mapName != "s_keyCodeToKeyMap" || Convert.ToInt32(pair.Value, CultureInfo.InvariantCulture) != 0)
                            keys.Add(key);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.LogWarning("GCO config menu: could not read Valheim's key maps; key capture is limited to letters and digits. " + ex.Message);
                // Any exception discards the partial list and falls back to A–Z, 0–9 and F1–F12,
                // which is 48 keys.
                keys.Clear();
                for (KeyCode key = KeyCode.A; key <= KeyCode.Z; key++) keys.Add(key);
                for (KeyCode key = KeyCode.Alpha0; key <= KeyCode.Alpha9; key++) keys.Add(key);
                for (KeyCode key = KeyCode.F1; key <= KeyCode.F12; key++) keys.Add(key);
            }
            // Distinct removes keys that appear in more than one map.
            return _captureKeys = keys.Distinct().ToArray();
        }

        /// <summary>
        /// Produces three parts: one facts line (recommended default, range when there is one, and
        /// authority) joined by "   |   ", then the translated description if it is non-empty, then
        /// the console command line. A leading SdwConfigMarker is stripped from the description
        /// first.
        /// </summary>
        private static string DescribeEntry(ConfigEntryBase entry, GcoLayoutPlacement layout)
        {
            string description = entry.Description?.Description ?? string.Empty;
            if (description.StartsWith(SdwConfigMarker, StringComparison.Ordinal))
                description = description.Substring(SdwConfigMarker.Length);

            List<string> facts = new List<string> { RecommendedFact.Format(FormatValueDisplay(entry.DefaultValue, entry.SettingType, entry)) };
            AcceptableValueBase range = entry.Description?.AcceptableValues;
            // The range is read by reflection because range types are generic. An
            // acceptable-values object without a MinValue property, such as a list, adds no range
            // fact.
            if (range != null && range.GetType().GetProperty("MinValue") != null)
            {
                Type rangeType = range.GetType();
                facts.Add(RangeFact.Format(
                    FormatValueDisplay(rangeType.GetProperty("MinValue").GetValue(range), entry.SettingType, entry),
                    FormatValueDisplay(rangeType.GetProperty("MaxValue").GetValue(range), entry.SettingType, entry)));
            }
            // The sparring-action test comes first, so an entry that is both a sparring action and
            // synced is labelled as an action.
            facts.Add(IsServerSparringAction(entry) ? GcoText.T("* Server-authoritative action")
                : IsMultiplayerSyncEntry(entry) ? GcoText.T("* Server-authoritative when synced")
                : GcoText.T("Local"));

            return string.Join("   |   ", facts) + "\n"
                + (description.Length > 0 ? GcoText.T(description) + "\n" : string.Empty)
                + ConsoleFact.Format(FlatGcoCommandName("set", layout.Branch) + " " + layout.Feature, entry.Definition.Section, entry.Definition.Key);
        }

        private static string FormatNumber(object value)
        {
            switch (value)
            {
                // Floats and doubles keep up to five decimals and drop trailing zeros, using an
                // invariant '.': 0.5f gives "0.5", 2.0 gives "2", 1.234567 gives "1.23457". Null
                // gives an empty string.
                case float single: return single.ToString("0.#####", CultureInfo.InvariantCulture);
                case double number: return number.ToString("0.#####", CultureInfo.InvariantCulture);
                case null: return string.Empty;
                default: return Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
            }
        }

        private static string ActionLabel(ConfigEntryBase entry)
        {
            // Tests run in order and the first match wins. For example, a normalized key
            // "spawnremove" gives "Spawn" because spawn is tested before remove. "toggle" and
            // "install" must be prefixes; the others may appear anywhere in the key.
            string key = NormalizeCommandKey(entry.Definition.Key);
            if (IsScopedVanillaResetKey(entry.Definition.Key)) return "Set";
            if (key == "settogooruleset" || key == "resettovanilla") return "Set";
            if (key.StartsWith("toggle", StringComparison.Ordinal)) return "Toggle";
            if (key.Contains("generate")) return "Generate";
            if (key.Contains("reload")) return "Reload";
            if (key.Contains("spawn")) return "Spawn";
            if (key.Contains("remove")) return "Remove";
            if (key.StartsWith("install", StringComparison.Ordinal)) return "Install";
            return "Run";
        }

        private string UnitText(string unit)
        {
            // Units fall back to ASCII spellings only when the body font cannot show the sign.
            if (unit == "\u00d7" && !HasGlyph('\u00d7')) return "x";
            if (unit == "\u00b0" && !HasGlyph('\u00b0')) return "deg";
            return unit;
        }

        private void SetDescription(string topic, string text)
        {
            // An explicit message always unpins a kept row first.
            ReleaseKeptDescription();
            WriteDescription(topic, text);
        }

        private void WriteDescription(string topic, string text)
        {
            _descriptionTopic.text = SafeText(topic);
            _description.text = SafeText(text);
            // Each write stops scrolling and jumps back to the top of the text.
            _descriptionScroll.StopMovement();
            _descriptionContent.anchoredPosition = Vector2.zero;
        }

        // Clicking a row keeps its description in the panel; clicking the kept row again releases it.
        private void ToggleKeptDescription(ConfigMenuHover pointer, Image band, string topic, string text)
        {
            // wasKept is read before ReleaseKeptDescription, which clears _keptPointer. Clicking
            // the kept row again writes the plain topic without the KeptTopic wrapper.
            bool wasKept = ReferenceEquals(_keptPointer, pointer);
            ReleaseKeptDescription();
            // After release the clicked band gets the hover tint, since the pointer is on it.
            band.color = new Color(1f, 1f, 1f, 0.05f);
            if (wasKept)
            {
                WriteDescription(topic, text);
                return;
            }

            _keptPointer = pointer;
            _keptBand = band;
            _keptTopic = topic;
            WriteDescription(KeptTopic.Format(topic), text);
        }

        private void ReleaseKeptDescription()
        {
            if (_keptPointer is null) return;
            // The released band keeps the faint tint only while the pointer is still over that
            // row. The topic goes back to the unwrapped text, but the body text stays.
            if (_keptBand != null) _keptBand.color = new Color(1f, 1f, 1f, ReferenceEquals(_pointerRow, _keptPointer) ? 0.05f : 0f);
            _descriptionTopic.text = SafeText(_keptTopic);
            _keptPointer = null;
            _keptBand = null;
            _keptTopic = string.Empty;
        }

        // Readings at the 17-design size scale with the style's label size.
        private float LabelScaled(float designSize) { return designSize * _style.LabelSize / 17f; }

        // Height a one-line control needs at runtime sizes, never under 32px.
        private float ControlHeight
        {
            get
            {
                // Example: if the larger size plus ReadingBoost is 25, 25 × 1.4 = 35 and the
                // height is 35; a sum of 20 gives 28, which rises to 32.
                float textHeight = (Math.Max(_style.Body.Size, _style.ButtonText.Size) + ReadingBoost) * 1.4f;
                return Math.Max(32f, (float)Math.Ceiling(textHeight));
            }
        }
        // A band never drops below what its text size needs at line spacing.
        private static float FitHeight(float height, float textSize) { return Math.Max(height, (float)Math.Ceiling(textSize * 1.6f)); }

        // Dashes and signs (U+2014, ·, ×) that the font lacks would render as tofu, so they fall back to ASCII.
        private string SafeText(string text)
        {
            // Glyphs are only looked up when the sign occurs. Em dash and middle dot become '-',
            // and × becomes 'x'. The text must be non-null.
            if (text.IndexOf('\u2014') >= 0 && !HasGlyph('\u2014')) text = text.Replace('\u2014', '-');
            if (text.IndexOf('\u00b7') >= 0 && !HasGlyph('\u00b7')) text = text.Replace('\u00b7', '-');
            if (text.IndexOf('\u00d7') >= 0 && !HasGlyph('\u00d7')) text = text.Replace('\u00d7', 'x');
            return text;
        }

        private bool HasGlyph(char glyph)
        {
            TMP_FontAsset font = _style.Body.Font;
            // Without a font this answers true and the text is kept. A failed lookup answers
            // false, so the ASCII fallback applies. Fallback fonts are searched, and the glyph may
            // be added to the font on demand.
            try { return font == null || font.HasCharacter(glyph, searchFallbacks: true, tryAddCharacter: true); }
            catch { return false; }
        }

        /// <summary>
        /// True only for an explicit Browsable false. A missing tag or flag counts as browsable.
        /// </summary>
        private static bool IsBrowsableFalse(ConfigEntryBase entry)
        {
            bool? browsable = TagFlag(entry, "Browsable");
            return browsable.HasValue && !browsable.Value;
        }

        private static bool IsReadOnlyByTags(ConfigEntryBase entry)
        {
            return TagFlag(entry, "ReadOnly") == true;
        }

        private static bool? TagFlag(ConfigEntryBase entry, string member)
        {
            // Tags are scanned for a field or readable property with the given name. For ReadOnly
            // any true returns at once; for other flags any false returns at once. Otherwise the
            // last bool seen is returned, or null if none. Example: Browsable true then false
            // returns false.
            object[] tags = entry.Description?.Tags;
            if (tags == null) return null;

            bool? value = null;
            foreach (object tag in tags)
            {
                if (tag == null) continue;
                MemberInfo info = FindConfigurationManagerMember(tag.GetType(), member);
                object raw = info is FieldInfo field ? field.GetValue(tag)
                    : info is PropertyInfo property && property.CanRead ? property.GetValue(tag, null)
                    : null;
                if (raw is bool flag && (member == "ReadOnly" ? flag : !flag))
                    return flag;
                if (raw is bool afterPreference) value = afterPreference;
            }
            return value;
        }

        private static RectTransform NewRect(string name, Transform parent)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            // The new object takes the parent's layer so it renders with the same camera.
            // worldPositionStays false keeps the local layout values.
            go.layer = parent.gameObject.layer;
            RectTransform rect = (RectTransform)go.transform;
            rect.SetParent(parent, false);
            return rect;
        }

        private static void Stretch(RectTransform rect)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = rect.offsetMax = Vector2.zero;
        }

        private static void Anchor(RectTransform rect, float minX, float minY, float maxX, float maxY, float left, float bottom, float right, float top)
        {
            rect.anchorMin = new Vector2(minX, minY);
            rect.anchorMax = new Vector2(maxX, maxY);
            // Offsets are pixel insets from the anchors: left and bottom set offsetMin, right and
            // top set offsetMax.
            rect.offsetMin = new Vector2(left, bottom);
            rect.offsetMax = new Vector2(right, top);
        }

        private static void AddLayoutHeight(RectTransform rect, float height)
        {
            LayoutElement layout = rect.gameObject.AddComponent<LayoutElement>();
            // Min and preferred height match, so a layout group gives exactly this height, while
            // the flexible width fills the row.
            layout.minHeight = layout.preferredHeight = height;
            layout.flexibleWidth = 1f;
        }

        private static void Clear(Transform parent)
        {
            // Children are removed from the last index down. Each is deactivated first because
            // Destroy only takes effect at the end of the frame, so layout and rendering ignore it
            // at once.
            for (int index = parent.childCount - 1; index >= 0; index--)
            {
                GameObject child = parent.GetChild(index).gameObject;
                child.SetActive(false);
                UnityEngine.Object.Destroy(child);
            }
        }

        private static TextMeshProUGUI AddText(Transform parent, string name, string text, GcoTextStyle style, TextAlignmentOptions alignment)
        {
            RectTransform rect = NewRect(name, parent);
            Stretch(rect);
            // The component is set up while the object is inactive and enabled once fully set.
            // Rich text is off, so '<' in config text shows as typed. Raycasts are off, so clicks
            // reach the parent control.
            rect.gameObject.SetActive(false);
            TextMeshProUGUI label = rect.gameObject.AddComponent<TextMeshProUGUI>();
            if (style.Font != null) label.font = style.Font;
            if (style.Material != null) label.fontSharedMaterial = style.Material;
            label.fontSize = style.Size;
            label.color = style.Color;
            label.fontStyle = style.Style;
            label.alignment = alignment;
            label.richText = false;
            label.raycastTarget = false;
            label.textWrappingMode = TextWrappingModes.NoWrap;
            label.text = text;
            rect.gameObject.SetActive(true);
            return label;
        }

        private static void ShrinkToFit(TextMeshProUGUI text)
        {
            // Auto-sizing ranges from 70% to 100% of the current size: size 20 shrinks no smaller
            // than 14.
            text.fontSizeMax = text.fontSize;
            text.fontSizeMin = text.fontSize * 0.7f;
            text.enableAutoSizing = true;
        }

        private Image AddBrackets(RectTransform rect)
        {
            Image image = rect.gameObject.AddComponent<Image>();
            _style.Brackets.Apply(image);
            return image;
        }

        // Border insets of a sliced frame, in layout units.
        private static Vector4 FrameInset(Image image)
        {
            if (image.sprite == null || image.type != Image.Type.Sliced) return Vector4.zero;
            // Sprite borders in pixels are divided by the effective pixels per unit: a 12px border
            // with a factor of 2 gives 6 units. Unsliced or sprite-less images and a zero factor
            // give zero.
            float factor = image.pixelsPerUnit * image.pixelsPerUnitMultiplier;
            return factor > 0f ? image.sprite.border / factor : Vector4.zero;
        }


        private void AddSfx(GameObject target)
        {
            // No ButtonSfx component is added when the style has no sounds at all.
            if (_style.SfxClick == null && _style.SfxSelect == null && _style.SfxEnter == null) return;
            ButtonSfx sfx = target.AddComponent<ButtonSfx>();
            sfx.m_sfxPrefab = _style.SfxClick;
            sfx.m_selectSfxPrefab = _style.SfxSelect;
            sfx.m_enterSfxPrefab = _style.SfxEnter;
        }

        private Button AddButton(Transform parent, string name, string text, out RectTransform rect, float textBoost = 0f, bool fitText = false)
        {
            rect = NewRect(name, parent);
            Image image = rect.gameObject.AddComponent<Image>();
            Button button = rect.gameObject.AddComponent<Button>();
            _style.Button.Apply(button, image);
            // textBoost raises only this label's size. The label is inset 6px on each side and cut
            // with an ellipsis, or shrinks first when fitText is set.
            TextMeshProUGUI label = AddText(rect, "Text", text, _style.ButtonText.With(size: _style.ButtonText.Size + textBoost), TextAlignmentOptions.Center);
            label.rectTransform.offsetMin = new Vector2(6f, 0f);
            label.rectTransform.offsetMax = new Vector2(-6f, 0f);
            label.overflowMode = TextOverflowModes.Ellipsis;
            if (fitText) ShrinkToFit(label);
            AddSfx(rect.gameObject);
            return button;
        }

        private Button AddTabButton(Transform parent, string text, bool selected)
        {
            RectTransform rect = NewRect("Tab", parent);
            Image image = rect.gameObject.AddComponent<Image>();
            Button button = rect.gameObject.AddComponent<Button>();
            _style.Tab.Apply(button, image);
            TextMeshProUGUI label = AddText(rect, "Text", text, selected ? _style.TabSelectedText : _style.TabText, TextAlignmentOptions.Center);
            label.rectTransform.offsetMin = new Vector2(14f, 0f);
            label.rectTransform.offsetMax = new Vector2(-14f, 0f);
            LayoutElement layout = rect.gameObject.AddComponent<LayoutElement>();
            // Tabs are at least 110 wide, otherwise text width plus 32: a 150-wide label gives
            // 182. A selected tab gets a 3px bar along its bottom, inset 12px from each end.
            layout.preferredWidth = Math.Max(110f, label.preferredWidth + 32f);
            if (selected) AddSelectedBar(rect, 0f, 0f, 1f, 0f, 12f, 3f, -12f, 6f);
            AddSfx(rect.gameObject);
            return button;
        }

        private static void AddCurrentMark(RectTransform face)
        {
            // A dim band behind the face and a bar along its side mark the current item.
            RectTransform band = NewRect("Band", face);
            Stretch(band);
            band.SetAsFirstSibling();
            Image image = band.gameObject.AddComponent<Image>();
            image.color = new Color(0f, 0f, 0f, 0.35f);
            image.raycastTarget = false;
            // The bar runs along the left side, 4px wide and inset 3px at top and bottom. The band
            // is the first sibling, so it sits behind the face's content.
            AddSelectedBar(face, 0f, 0f, 0f, 1f, 0f, 3f, 4f, -3f);
        }

        private static void AddSelectedBar(RectTransform parent, float minX, float minY, float maxX, float maxY, float left, float bottom, float right, float top)
        {
            RectTransform bar = NewRect("Selected", parent);
            Anchor(bar, minX, minY, maxX, maxY, left, bottom, right, top);
            Image image = bar.gameObject.AddComponent<Image>();
            image.color = Color.white;
            image.raycastTarget = false;
        }

        private Button AddArrow(Transform parent, string name, bool left)
        {
            RectTransform rect = NewRect(name, parent);
            Image image = rect.gameObject.AddComponent<Image>();
            Button button = rect.gameObject.AddComponent<Button>();
            _style.Arrow.Apply(button, image);
            if (!left)
            {
                // Valheim's arrow sprite is a <, so right-pointing is the left art mirrored on
                // its own axis. A dedicated right sprite supersedes the mirror.
                if (_style.ArrowRight.Sprite != null && _style.ArrowRight.Sprite != _style.Arrow.Image.Sprite)
                    _style.ArrowRight.Apply(image);
                else
                    rect.localScale = new Vector3(-1f, 1f, 1f);
            }
            // The arrow text is bold and enlarged by ReadingBoost.
            TextMeshProUGUI arrowLabel = AddText(rect, "Text", left ? "<" : ">", _style.ButtonText.With(size: _style.ButtonText.Size + ReadingBoost, style: FontStyles.Bold), TextAlignmentOptions.Center);
            // Mirror the label back so it reads the right way round inside a mirrored arrow.
            if (rect.localScale.x < 0f) arrowLabel.rectTransform.localScale = new Vector3(-1f, 1f, 1f);
            AddSfx(rect.gameObject);
            return button;
        }

        private Toggle AddToggle(Transform parent, string name, out RectTransform rect)
        {
            rect = NewRect(name, parent);
            Image background = rect.gameObject.AddComponent<Image>();
            Toggle toggle = rect.gameObject.AddComponent<Toggle>();
            _style.Toggle.Apply(toggle, background);

            RectTransform checkRect = NewRect("Checkmark", rect);
            Stretch(checkRect);
            // The checkmark is inset 3px inside the frame and ignores raycasts, so clicks reach
            // the toggle.
            checkRect.offsetMin = new Vector2(3f, 3f);
            checkRect.offsetMax = new Vector2(-3f, -3f);
            Image check = checkRect.gameObject.AddComponent<Image>();
            _style.Checkmark.Apply(check);
            check.raycastTarget = false;
            toggle.graphic = check;
            // The alpha is set directly to match the current state, so the checkmark is right from
            // the start.
            check.canvasRenderer.SetAlpha(toggle.isOn ? 1f : 0f);
            AddSfx(rect.gameObject);
            return toggle;
        }
    }
}
