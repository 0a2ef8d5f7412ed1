/*
 * Captures the look of Valheim's own settings menu so the config menu can copy it.
 * ConfigMenuStyle.Capture first fills every style with plain fallback colours. When a settings
 * prefab is given, ReadVanilla then reads private fields of the prefab's settings, gameplay,
 * gamepad, audio, graphics and tooltip components by reflection, and snapshots their images,
 * selectables and TextMeshPro labels into GcoImageStyle, GcoSelectableStyle and GcoTextStyle
 * records. Afterwards each text style is turned white if bright enough, scaled by TextScale, and
 * given a font if it lacks one. The records' Apply methods copy these values onto other UI
 * elements, and the ConfigMenuView part holds preview colours and {name}-placeholder message
 * templates.
 */
using System;
using System.Reflection;
using System.Reflection.Emit;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Valheim.SettingsGui;
using InputAction = UnityEngine.InputSystem.InputAction;
using Object = UnityEngine.Object;
namespace ZendeTra
{
public sealed partial class ZendeTraPlugin : BaseUnityPlugin
{
    private sealed partial class ConfigMenuView
    {
        /// <summary>
        /// Fixed preview colours: PreviewRingColor is yellow at 60% alpha and the vanilla crosshair
        /// preview is white at half alpha.
        /// </summary>
        static readonly Color PreviewNight = new Color(0.06f, 0.07f, 0.09f);
        static readonly Color PreviewSky = new Color(0.72f, 0.80f, 0.88f);
        static readonly Color PreviewRingColor = new Color(1.00f, 0.92f, 0.016f, 0.6f);
        static readonly Color PreviewVanillaCrosshairColor = new Color(1f, 1f, 1f, 0.5f);

        static readonly sbyte[] GlyphStates = new sbyte[0x10000];
        static readonly GcoTemplate GcoSection = new("GCO: {section} ({place})");
        static readonly GcoTemplate NativeTitle = new("Native: {title}");
        static readonly GcoTemplate AutoCategory = new("Auto: {category}");
        static readonly GcoTemplate GcoSettingValue = new("{value} (GCO setting)");
        static readonly GcoTemplate PrefabValue = new("{value} (prefab)");
        static int _searchIndexGeneration = -1;
        static readonly GcoTemplate KeptTopic = new("{topic} (kept: click it again to release)");
        /// <summary>
        /// A single shared four-element Vector3 buffer; being static readonly, the same array is
        /// reused rather than reallocated.
        /// </summary>
        static readonly Vector3[] FocusCorners = new Vector3[4];
        /// <summary>
        /// White at 15% alpha, so the band only lightens whatever lies under it.
        /// </summary>
        static readonly Color FocusBandColor = new Color(1f, 1f, 1f, 0.15f);
        static readonly GcoTemplate FooterKeyCloses = new("{key} closes");
        static readonly GcoTemplate FooterKeyOrEscCloses = new("{key} or Esc closes");
        static readonly GcoTemplate FooterHintWithTabs = new("{close}  |  {left} / {right} switch tabs  |  * server-authoritative");
        static readonly GcoTemplate FooterHintNoTabs = new("{close}  |  * server-authoritative");
        static readonly GcoTemplate NoFilterSettings = new("No {filter} settings on this page.");
        static readonly GcoTemplate SearchCrumb = new("Search: {query}");
        static readonly GcoTemplate NoMatches = new("No settings match \"{query}\".");
        static readonly GcoTemplate MoreMatches = new("{count} more matches. Refine the search to see them.");
        static readonly GcoTemplate OpenPageHeading = new("{heading}   (open page)");
        /// <summary>
        /// The confirm texts spell out which settings a reset or layout change touches and which it
        /// keeps.
        /// </summary>
        static readonly GcoTemplate ResetConfirm = new("{label}?\n\nThis changes only the settings it names and keeps every other weapon and page unchanged.");
        static readonly GcoTemplate LayoutConfirm = new("{label}?\n\nLayout preset becomes this layout and every gamepad bind returns to Preset, so custom gamepad binds are lost (GCO's lock-on binds become unbound). Enabled and Combo window stay as they are; the layout takes effect while Enabled is On.");
        static readonly GcoTemplate PageRecommendedQuestion = new("Set to recommended (Page)?\n\nPage: \"{page}\". Only this page changes: every setting on it returns to its installation default, the recommended value, preferences (debug, cheats, visuals, keyboard keys) included. Gamepad binds and the controller layout choice stay as they are.");
        static readonly GcoTemplate PageVanillaQuestion = new("Set to vanilla (Page)?\n\nPage: \"{page}\". Only this page changes: its gameplay settings get their vanilla values, its other preferences (debug, cheats, visuals) return to their installation defaults, and keyboard keys, gamepad binds and the controller layout choice stay as they are. Values the vanilla ruleset keeps, such as mod-added attack tuning, stay as they are.");
        static readonly GcoTemplate RecommendedFact = new("Recommended: {value}");
        static readonly GcoTemplate RangeFact = new("Range: {min} to {max}");
        static readonly GcoTemplate ConsoleFact = new("Console: {command}   |   Saved as [{section}] {key}");
        /// <summary>
        /// Texts for the YAML profile editor's read, open, save and reload outcomes; each fills its
        /// placeholders by name.
        /// </summary>
        static readonly GcoTemplate UnreadableTooLongDirty = new("GCO cannot read this file ({error}) and it is too long for the in-game text view. Revert your unsaved edits, then use Open in text editor: {path}");
        static readonly GcoTemplate UnreadableTooLong = new("GCO cannot read this file ({error}) and it is too long for the in-game text view. Use Open in text editor: {path}");
        static readonly GcoTemplate NotInItemDatabase = new("{weapon} is not in the item database here, so only GCO's shared sections are listed and the weapon's own fields are hidden. Open the editor in game to edit them.");
        static readonly GcoTemplate YamlGroupSet = new("{mark}  {title}   ({set} of {count} set)");
        static readonly GcoTemplate YamlGroupCount = new("{mark}  {title}   ({count})");
        static readonly GcoTemplate InheritPath = new("Inherit: {inherited}   |   YAML: {path}");
        static readonly GcoTemplate NotChanged = new("Not changed: {error}.\n{details}");
        static readonly GcoTemplate LeavesYamlError = new("This change leaves a YAML error; see the text view: {error}");
        static readonly GcoTemplate YamlErrorNote = new("YAML error: {error}");
        static readonly GcoTemplate YamlTextTopic = new("YAML text: {file}");
        static readonly GcoTemplate FixYamlFirst = new("Fix this YAML error first: {error}");
        static readonly GcoTemplate TooLongDirty = new("This profile is too long for the in-game text view (over {limit} visible characters). Edit it as rows, or Save or Revert, then use Open in text editor: {path}");
        static readonly GcoTemplate TooLong = new("This profile is too long for the in-game text view (over {limit} visible characters). Edit it as rows, or with Open in text editor: {path}");
        static readonly GcoTemplate DiscardAndOpen = new("Discard your unsaved changes to {file} and open {other}?");
        static readonly GcoTemplate DiscardChanges = new("Discard your unsaved changes to {file}?");
        static readonly GcoTemplate CouldNotOpen = new("Could not open {file}: {error}");
        static readonly GcoTemplate NoLongerExists = new("{file} no longer exists.");
        static readonly GcoTemplate WouldSkip = new("GCO would skip this file, so it was not saved: {error}");
        static readonly GcoTemplate HoldsLoadedProfile = new("{file} holds the profile GCO loads for {weapon}; GCO loads one profile per weapon and would skip this file, so it was not saved.");
        static readonly GcoTemplate AlsoHoldsWeapon = new("{file} also holds {weapon}; GCO loads this file and skips that one.");
        static readonly GcoTemplate ReadBackFailed = new("The file on disk could not be read back: {error}");
        static readonly GcoTemplate WillSkip = new("GCO will skip {problem}");
        static readonly GcoTemplate SaveAnyway = new("Save {file} anyway?\n\n{warnings}");
        static readonly GcoTemplate CouldNotWrite = new("Could not write {path}: {error}");
        static readonly GcoTemplate SavedFile = new("Saved {file}.");
        static readonly GcoTemplate SkippedAtSave = new("GCO skipped it at the reload: {reason}");
        static readonly GcoTemplate ReloadedSkipped = new("Reloaded {count} profile(s); skipped {others} other file(s) (gco_yaml_list shows why).");
        static readonly GcoTemplate ReloadedSkippedBusy = new("Reloaded {count} profile(s); skipped {others} other file(s) (gco_yaml_list shows why); a file was busy, retrying.");
    }

    /// <summary>
    /// A snapshot of a UI Image's look, with defaults of a sliced, white, unscaled, centre-filled
    /// image.
    /// </summary>
    private sealed class GcoImageStyle
    {
        public Sprite Sprite;
        public UnityEngine.UI.Image.Type Type = UnityEngine.UI.Image.Type.Sliced;
        public Color Color = Color.white;
        public float PixelsPerUnit = 1f;
        public bool FillCenter = true;
        public Material Material;

        public static GcoImageStyle From(UnityEngine.UI.Image image, Color fallback)
        {
            // With no source image the result is a flat fallback colour with no sprite, drawn as a
            // Simple image.
            if (image == null)
            {
                return new GcoImageStyle { Color = fallback, Type = UnityEngine.UI.Image.Type.Simple };
            }
            return new GcoImageStyle
            {
                Sprite = image.sprite,
                Type = image.type,
                Color = image.color,
                PixelsPerUnit = image.pixelsPerUnitMultiplier,
                FillCenter = image.fillCenter,
                Material = image.material != null && image.material != image.defaultMaterial ? image.material : null
            };
        }

        public void Apply(UnityEngine.UI.Image image)
        {
            image.sprite = Sprite;
            // Without a sprite the stored type is ignored and Simple is used, so a fallback colour
            // always draws as a plain rectangle.
            image.type = Sprite != null ? Type : UnityEngine.UI.Image.Type.Simple;
            image.color = Color;
            // A zero or negative multiplier becomes 1; for example a captured 0 is applied as 1.
            image.pixelsPerUnitMultiplier = PixelsPerUnit <= 0f ? 1f : PixelsPerUnit;
            image.fillCenter = FillCenter;
            // A null material leaves the target's current material in place instead of clearing
            // it.
            if (Material != null) image.material = Material;
        }
    }

    private sealed class GcoTextStyle
    {
        public TMP_FontAsset Font;
        public Material Material;
        public float Size = 18f;
        public Color Color = Color.white;
        public FontStyles Style;

        public static GcoTextStyle From(TMP_Text text, GcoTextStyle fallback = null)
        {
            // A missing label, or one with no font, yields a copy of the fallback, or defaults of
            // size 18, white and no font when there is no fallback; EnsureFonts fills the font
            // later.
            if (text == null || text.font == null)
            {
                return fallback?.With() ?? new GcoTextStyle();
            }
            return new GcoTextStyle { Font = text.font, Material = text.fontSharedMaterial, Size = text.fontSize, Color = text.color, Style = text.fontStyle };
        }

        /// <summary>
        /// Always returns a new object, overriding only the arguments given; With(26f, null,
        /// FontStyles.Bold) keeps font, material and colour. Because copies are never shared, later
        /// whitening or scaling of one style never alters the style it came from.
        /// </summary>
        public GcoTextStyle With(float? size = null, Color? color = null, FontStyles? style = null)
        {
            return new GcoTextStyle { Font = Font, Material = Material, Size = size ?? Size, Color = color ?? Color, Style = style ?? Style };
        }

        /// <summary>
        /// Recolours to orange (1, 0.643, 0) but keeps this style's alpha, the same orange as the
        /// slider handle fallback.
        /// </summary>
        public GcoTextStyle OnPanel(float? size = null, FontStyles? style = null)
        {
            return With(size, new Color(1f, 0.6431373f, 0f, Color.a), style);
        }
    }

    /// <summary>
    /// A snapshot of a Selectable's background image plus its transition, tint colours, swap
    /// sprites and animator setup.
    /// </summary>
    private sealed class GcoSelectableStyle
    {
        public GcoImageStyle Image = new GcoImageStyle();
        public Selectable.Transition Transition = Selectable.Transition.ColorTint;
        public ColorBlock Colors = ColorBlock.defaultColorBlock;
        public SpriteState Sprites;
        public RuntimeAnimatorController Animator;
        public AnimationTriggers Triggers;

        public static GcoSelectableStyle From(Selectable selectable, Color fallback)
        {
            if (selectable == null)
            {
                // With no source, the transition is ColorTint with Unity's default colour block
                // and the image is the flat fallback.
                return new GcoSelectableStyle { Image = GcoImageStyle.From(null, fallback) };
            }
            GcoSelectableStyle style = new GcoSelectableStyle
            {
                Image = GcoImageStyle.From(selectable.targetGraphic as UnityEngine.UI.Image ?? selectable.GetComponent<UnityEngine.UI.Image>(), fallback),
                Transition = selectable.transition,
                Colors = selectable.colors,
                Sprites = selectable.spriteState,
                Triggers = selectable.animationTriggers
            };
            // The animator controller is captured only for Animation transitions and stays null
            // when the object has no Animator.
            if (style.Transition == Selectable.Transition.Animation)
            {
                style.Animator = selectable.GetComponent<UnityEngine.Animator>()?.runtimeAnimatorController;
            }
            return style;
        }

        /// <summary>
        /// The given image is styled and becomes the selectable's target graphic, so tints and
        /// sprite swaps act on it.
        /// </summary>
        public void Apply(Selectable selectable, UnityEngine.UI.Image target)
        {
            Image.Apply(target);
            selectable.targetGraphic = target;
            selectable.colors = Colors;
            selectable.spriteState = Sprites;
            // Animation is only reproduced when a controller was captured; an existing Animator is
            // reused, else one is added.
            if (Transition == Selectable.Transition.Animation && Animator != null)
            {
                UnityEngine.Animator animator = selectable.gameObject.GetComponent<UnityEngine.Animator>() ?? selectable.gameObject.AddComponent<UnityEngine.Animator>();
                animator.runtimeAnimatorController = Animator;
                // Unscaled time keeps the transition animating even while Time.timeScale is zero.
                animator.updateMode = AnimatorUpdateMode.UnscaledTime;
                if (Triggers != null) selectable.animationTriggers = Triggers;
                selectable.transition = Selectable.Transition.Animation;
                return;
            }
            // An Animation transition without a controller falls back to ColorTint using the
            // captured colours; any other transition is copied as is.
            selectable.transition = Transition == Selectable.Transition.Animation ? Selectable.Transition.ColorTint : Transition;
        }
    }

    private sealed partial class ConfigMenuStyle
    {
        /// <summary>
        /// Applied once to every text style and to LabelSize in Capture; for example an 18 point
        /// label becomes 22.5.
        /// </summary>
        internal const float TextScale = 1.25f;
        /// <summary>
        /// Sound prefabs taken from the vanilla OK button's ButtonSfx; they stay null when it is
        /// not found.
        /// </summary>
        public GameObject SfxClick;
        public GameObject SfxSelect;
        public GameObject SfxEnter;

        /// <summary>
        /// Builds a new array on each read, but its elements are the style objects themselves, so
        /// changing an element changes the field.
        /// </summary>
        GcoTextStyle[] Texts
        {
            get { return new GcoTextStyle[] { ButtonText, TabText, TabSelectedText, Body, Header, TooltipTopic, TooltipText }; }
        }

        public static ConfigMenuStyle Capture(GameObject settingsPrefab)
        {
            ConfigMenuStyle style = new ConfigMenuStyle();
            // Fallbacks are set first so every style is non-null even when no prefab is given or
            // ReadVanilla stops early.
            style.Panel = GcoImageStyle.From(null, new Color(0.1f, 0.1f, 0.1f, 0.97f));
            style.Brackets = GcoImageStyle.From(null, new Color(0f, 0f, 0f, StaggerInputOpenSeconds));
            style.Field = GcoImageStyle.From(null, new Color(0.05f, 0.05f, 0.05f, GooRollAttackPrimary1Share));
            style.ScrollTrack = GcoImageStyle.From(null, new Color(0f, 0f, 0f, 0.5f));
            style.ScrollHandle = GcoImageStyle.From(null, Color.white);
            style.Checkmark = GcoImageStyle.From(null, Color.white);
            style.Button = GcoSelectableStyle.From(null, new Color(0.3f, 0.3f, 0.3f, 1f));
            style.Tab = GcoSelectableStyle.From(null, new Color(0.22f, 0.22f, 0.22f, 1f));
            style.Arrow = GcoSelectableStyle.From(null, new Color(0.3f, 0.3f, 0.3f, 1f));
            // ArrowRight starts as the very same image object as the left arrow.
            style.ArrowRight = style.Arrow.Image;
            style.Toggle = GcoSelectableStyle.From(null, new Color(0.05f, 0.05f, 0.05f, GooRollAttackPrimary1Share));
            style.Slider = GcoSelectableStyle.From(null, new Color(0.27f, 0.27f, 0.27f, 1f));
            style.SliderFill = GcoImageStyle.From(null, new Color(SledgeAltDirectHitRayThicknessDefaultMeters, SledgeAltDirectHitRayThicknessDefaultMeters, SledgeAltDirectHitRayThicknessDefaultMeters, 1f));
            style.SliderHandle = GcoImageStyle.From(null, new Color(1f, 0.6431373f, 0f, 1f));
            // Header is built from Body before the vanilla read; ReadVanilla replaces it only if
            // it runs to its last step.
            style.Header = style.Body.With(26f, null, FontStyles.Bold);
            if (settingsPrefab != null) style.ReadVanilla(settingsPrefab);
            // Whitening and scaling run after the vanilla read so they act on the captured values,
            // not only on the fallbacks.
            foreach (GcoTextStyle text in style.Texts)
            {
                UseWhite(text);
                text.Size *= TextScale;
            }
            // LabelSize is a plain size rather than a text style, so it is scaled separately.
            style.LabelSize *= TextScale;
            // Fonts are filled last, so fonts captured from vanilla take priority over any found
            // by search.
            style.EnsureFonts();
            return style;
        }

        /// <summary>
        /// Each block replaces one style only when its source object is found, passing the current
        /// colour as the fallback. All reads share one try block, so an exception keeps what was
        /// read so far, leaves the remaining fallbacks, and logs a warning.
        /// </summary>
        void ReadVanilla(GameObject settingsPrefab)
        {
            try
            {
                Settings settings = settingsPrefab.GetComponent<Settings>();
                // ReadField returns null for a null instance, so a prefab without Settings simply
                // leaves the panel fallback.
                GameObject panel = ReadField<GameObject>(settings, "m_settingsPanel");
                if (panel != null)
                {
                    Panel = GcoImageStyle.From(panel.GetComponent<UnityEngine.UI.Image>(), Panel.Color);
                }

                UnityEngine.UI.Button okButton = ReadField<UnityEngine.UI.Button>(settings, "m_okButton");
                if (okButton != null)
                {
                    Button = GcoSelectableStyle.From(okButton, Button.Image.Color);
                    ButtonText = GcoTextStyle.From(okButton.GetComponentInChildren<TMP_Text>(true), ButtonText);
                    if (okButton.GetComponent<ButtonSfx>() is ButtonSfx sfx)
                    {
                        SfxClick = sfx.m_sfxPrefab;
                        SfxSelect = sfx.m_selectSfxPrefab;
                        SfxEnter = sfx.m_enterSfxPrefab;
                    }
                    GcoImageStyle buttonImage = Button.Image;
                    // Brackets reuse the button's sprite only when it is sliced with a non-zero
                    // border; with FillCenter off only the frame is drawn. Under ColorTint the
                    // colour bakes in the resting tint: a white image with normal colour (0.8,
                    // 0.8, 0.8, 1) and multiplier 1 gives (0.8, 0.8, 0.8, 1).
                    if (buttonImage.Sprite != null && buttonImage.Type == UnityEngine.UI.Image.Type.Sliced && buttonImage.Sprite.border != Vector4.zero)
                    {
                        Brackets = new GcoImageStyle
                        {
                            Sprite = buttonImage.Sprite,
                            Type = UnityEngine.UI.Image.Type.Sliced,
                            PixelsPerUnit = buttonImage.PixelsPerUnit,
                            FillCenter = false,
                            Material = buttonImage.Material,
                            Color = Button.Transition == Selectable.Transition.ColorTint ? buttonImage.Color * (Button.Colors.normalColor * Button.Colors.colorMultiplier) : buttonImage.Color
                        };
                    }
                }

                // The private tab handler field is tried first, then any TabHandler among the
                // children, inactive ones included.
                TabHandler tabHandler = ReadField<TabHandler>(settings, "m_tabHandler") ?? settingsPrefab.GetComponentInChildren<TabHandler>(true);
                // Only the first tab's button is sampled.
                UnityEngine.UI.Button tabButton = tabHandler != null && tabHandler.m_tabs.Count > 0 ? tabHandler.m_tabs[0].m_button : null;
                if (tabButton != null)
                {
                    Tab = GcoSelectableStyle.From(tabButton, Tab.Image.Color);
                    TabText = GcoTextStyle.From(tabButton.GetComponentInChildren<TMP_Text>(true), ButtonText);
                    // The label under a child named "Selected" gives the selected-tab text;
                    // without it a copy of TabText is used.
                    Transform selected = tabButton.transform.Find("Selected");
                    TabSelectedText = GcoTextStyle.From(selected != null ? selected.GetComponentInChildren<TMP_Text>(true) : null, TabText);
                }

                GameplaySettings gameplay = settingsPrefab.GetComponentInChildren<GameplaySettings>(true);
                UnityEngine.UI.Toggle runToggle = ReadField<UnityEngine.UI.Toggle>(gameplay, "m_toggleRun");
                if (runToggle != null)
                {
                    Toggle = GcoSelectableStyle.From(runToggle, Toggle.Image.Color);
                    Checkmark = GcoImageStyle.From(runToggle.graphic as UnityEngine.UI.Image, Checkmark.Color);
                }
                // Body text comes from the language label, else a copy of the button text.
                Body = GcoTextStyle.From(ReadField<TMP_Text>(gameplay, "m_language"), ButtonText);

                // A captured size is used only when positive, so a zero-size label keeps the
                // existing LabelSize.
                if (ReadField<TMP_Text>(settingsPrefab.GetComponentInChildren<GamepadSettings>(true), "m_vibrationSliderLabel") is TMP_Text sliderLabel && sliderLabel.fontSize > 0f)
                {
                    LabelSize = sliderLabel.fontSize;
                }

                if (ReadField<UnityEngine.UI.Slider>(settingsPrefab.GetComponentInChildren<Valheim.SettingsGui.AudioSettings>(true), "m_volumeSlider") is UnityEngine.UI.Slider volumeSlider)
                {
                    Slider = GcoSelectableStyle.From(volumeSlider, Slider.Image.Color);
                    if (volumeSlider.fillRect != null)
                    {
                        SliderFill = GcoImageStyle.From(volumeSlider.fillRect.GetComponent<UnityEngine.UI.Image>(), SliderFill.Color);
                    }
                    if (volumeSlider.handleRect != null)
                    {
                        SliderHandle = GcoImageStyle.From(volumeSlider.handleRect.GetComponent<UnityEngine.UI.Image>(), SliderHandle.Color);
                        // The handle's size is kept along with its image.
                        SliderHandleSize = volumeSlider.handleRect.sizeDelta;
                    }
                }

                Valheim.SettingsGui.GraphicsSettings graphics = settingsPrefab.GetComponentInChildren<Valheim.SettingsGui.GraphicsSettings>(true);
                UnityEngine.UI.Button presetLeft = ReadField<UnityEngine.UI.Button>(graphics, "m_graphicPresetLeft");
                UnityEngine.UI.Button presetRight = ReadField<UnityEngine.UI.Button>(graphics, "m_graphicPresetRight");
                if (presetLeft != null)
                {
                    Arrow = GcoSelectableStyle.From(presetLeft, Arrow.Image.Color);
                }
                // With no right preset button, ArrowRight shares the left arrow's image.
                ArrowRight = presetRight != null
                    ? GcoImageStyle.From(presetRight.targetGraphic as UnityEngine.UI.Image ?? presetRight.GetComponent<UnityEngine.UI.Image>(), Arrow.Image.Color)
                    : Arrow.Image;

                if (ReadField<TMP_Dropdown>(graphics, "m_resolutionDropdown") is TMP_Dropdown dropdown)
                {
                    Field = GcoImageStyle.From(dropdown.targetGraphic as UnityEngine.UI.Image ?? dropdown.GetComponent<UnityEngine.UI.Image>(), Field.Color);
                }

                if (ReadField<Scrollbar>(graphics, "m_resolutionListScroll") is Scrollbar scrollbar)
                {
                    ScrollTrack = GcoImageStyle.From(scrollbar.GetComponent<UnityEngine.UI.Image>(), ScrollTrack.Color);
                    // The track keeps the vanilla sprite but its colour is forced to
                    // half-transparent black.
                    ScrollTrack.Color = new Color(0f, 0f, 0f, 0.5f);
                    ScrollHandle = GcoImageStyle.From(scrollbar.targetGraphic as UnityEngine.UI.Image, ScrollHandle.Color);
                }

                GameObject tooltip = ReadField<GameObject>(settingsPrefab.GetComponentInChildren<SettingsTooltip>(true), "m_tooltip");
                // Tooltip children are found by name with a depth-first search; either one that is
                // missing falls back to a copy of Body.
                TooltipTopic = GcoTextStyle.From(tooltip != null ? Utils.FindChild(tooltip.transform, "Topic", Utils.IterativeSearchType.DepthFirst)?.GetComponent<TMP_Text>() : null, Body);
                TooltipText = GcoTextStyle.From(tooltip != null ? Utils.FindChild(tooltip.transform, "Text", Utils.IterativeSearchType.DepthFirst)?.GetComponent<TMP_Text>() : null, Body);
                // The header is six points above the tab text but at least 24: tab size 18 gives
                // 24, and 20 gives 26, before the 1.25 scale.
                Header = TabText.With(Math.Max(TabText.Size + 6f, 24f));
            }
            catch (Exception ex)
            {
                Log.LogWarning("GCO config menu could not read Valheim's settings styling; using plain fallback colours. " + ex.Message);
            }
        }

        /// <summary>
        /// Uses the Rec. 709 luminance weights. Text at 0.4 or above becomes white with its alpha
        /// kept, while darker text stays as it is; orange (1, 0.643, 0) scores about 0.67 and turns
        /// white, and grey 0.3 scores 0.3 and stays.
        /// </summary>
        static void UseWhite(GcoTextStyle text)
        {
            Color color = text.Color;
            if (0.2126f * color.r + 0.7152f * color.g + 0.0722f * color.b >= 0.4f)
            {
                text.Color = new Color(1f, 1f, 1f, color.a);
            }
        }

        /// <summary>
        /// Picks the first font among Body, ButtonText and TabText. If none has one, it searches
        /// all loaded TMP fonts for a name containing "Averia", ignoring case, and otherwise takes
        /// the first loaded one. Only styles with no font receive it.
        /// </summary>
        void EnsureFonts()
        {
            TMP_FontAsset font = Body.Font ?? ButtonText.Font ?? TabText.Font;
            if (font == null)
            {
                TMP_FontAsset[] loaded = Resources.FindObjectsOfTypeAll<TMP_FontAsset>();
                font = Array.Find(loaded, asset => asset.name.IndexOf("Averia", StringComparison.OrdinalIgnoreCase) >= 0)
                    ?? (loaded.Length != 0 ? loaded[0] : null);
                if (font == null)
                {
                    Log.LogWarning("GCO config menu found no TextMeshPro font; its text may not render.");
                }
            }
            foreach (GcoTextStyle text in Texts)
            {
                if (text.Font == null) text.Font = font;
            }
        }

        /// <summary>
        /// Looks up an instance field, public or not, by name on the object's runtime type. It
        /// gives null when the instance is null, the field is absent, or its value is null or not a
        /// T.
        /// </summary>
        static T ReadField<T>(object instance, string name) where T : class
        {
            if (instance == null) return null;
            return instance.GetType().GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(instance) as T;
        }
    }
}
}
