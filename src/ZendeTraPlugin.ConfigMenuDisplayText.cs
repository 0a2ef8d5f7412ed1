/*
 * Drives the config menu's live reticle preview, relabels the menu when the language changes, and
 * turns config and YAML editor values into display text. RefreshPreview rebuilds both preview
 * stages from the scene's Hud and the reticle settings, and stores the settings and spread range
 * that TickPreview reads on each later frame. Label and value helpers pass their strings through
 * GcoText.T, and several of them take a separate Chinese path built from format templates.
 * HasAllGlyphs keeps a per-character cache, so the font check and its warning happen at most once
 * per character.
 */
using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;
using BepInEx.Logging;

namespace ZendeTra
{
    public sealed partial class ZendeTraPlugin : BaseUnityPlugin
    {
        private sealed partial class ConfigMenuView
        {
            public bool IsAlive
            {
                // Unity's overloaded null check also treats a destroyed root as null, so this goes
                // false once the menu's UI object is gone.
                get { return Root != null; }
            }

            public bool IsOpen
            {
                // Uses activeSelf, so the root's own active flag decides this, whatever its
                // parents' state.
                get { return Root != null && Root.gameObject.activeSelf; }
            }

            public bool BlocksHotkeys
            {
                // Hotkeys stay blocked while a key capture is in progress or during the short
                // quiet window after text editing or console use.
                get { return _capturing != null || InputQuiet; }
            }

            private bool InputQuiet
            {
                get
                {
                    // The window covers the marked frame and the next one: with _editingFrame at
                    // 100, frames 100 and 101 are quiet and frame 102 is not.
                    return Time.frameCount - _editingFrame <= 1
                        || Time.frameCount - _consoleFrame <= 1;
                }
            }

            /// <summary>
            /// Runs each frame. A pending refresh happens lazily here, and markers animate only
            /// when RefreshPreview stored a non-negative maximum (dynamic settings) and non-null
            /// settings.
            /// </summary>
            private void TickPreview()
            {
                if (_destroyed || !_previewShown)
                {
                    return;
                }

                if (_previewDirty)
                {
                    RefreshPreview();
                }

                if (_previewMax < 0f || _previewSettings == null)
                {
                    return;
                }

                float spread = PreviewSpread();
                foreach (ReticleVisual marker in _previewMarkers)
                {
                    marker.SetSpread(_previewSettings, spread);
                }
            }

            private void DisposePreview()
            {
                foreach (ReticleVisual marker in _previewMarkers)
                {
                    marker.Dispose();
                }
            }

            /// <summary>
            /// Redraws both preview stages from the scene's current Hud crosshair images, scaled to the Hud's
            /// reference canvas, and updates the caption below them.
            /// </summary>
            private void RefreshPreview()
            {
                if (_destroyed)
                {
                    return;
                }
                // The dirty flag is cleared before any work, so a refresh that bails out part way
                // is not retried every frame.
                _previewDirty = false;

                Hud hud = Hud.instance;
                Image crosshair = hud != null ? hud.m_crosshair : null;
                Image bowCrosshair = hud != null ? hud.m_crosshairBow : null;
                Transform referenceCanvas = crosshair != null ? crosshair.transform.parent : null;
                // The crosshair stands in for the lock-on visual only on the lock-on preview and
                // only when that option is on.
                bool useCrosshair = _previewLockOn && UseCrosshairAsLockOnVisual.Value;
                bool vanilla = useCrosshair && UseVanillaCrosshair.Value;
                // Null settings mean the vanilla crosshair is shown instead, and the loop below
                // hides the markers. The lock-on symbol's settings apply only to the lock-on
                // preview when the crosshair is not used for it.
                ReticleConfig settings = vanilla
                    ? null
                    : _previewLockOn && !useCrosshair
                    ? LockOnSymbolSettings
                    : CrosshairSettings;
                _previewSettings = settings;

                // 75 is the fallback radius when there is no Hud. Otherwise it is half the bow
                // crosshair's width, converted from the bow canvas scale to the reference canvas
                // scale: a width of 100 at bow scale 2 and reference scale 1 gives 100.
                float textureRadius = 75f;
                Transform bowCanvas = bowCrosshair != null ? bowCrosshair.transform.parent : null;
                if (bowCanvas != null && referenceCanvas != null && referenceCanvas.lossyScale.x > 0f)
                {
                    textureRadius = bowCrosshair.rectTransform.rect.width * 0.5f
                        * bowCanvas.lossyScale.x / referenceCanvas.lossyScale.x;
                }

                // Null settings or a Dot shape make the preview static, even when Dynamic is on.
                bool dynamic = settings?.Dynamic?.Value == true && settings.Shape.Value != ReticleShape.Dot;

                float multiplier = MaxSpreadShownMultiplier.Value;
                // A Max spread shown multiplier of zero or less falls back to
                // GcoEnabledParryBaseBonus. A static preview stores -1, which makes TickPreview
                // skip the animation.
                _previewMax = dynamic
                    ? textureRadius * (multiplier > 0f
                        ? multiplier
                        : GcoEnabledParryBaseBonus)
                    : -1f;
                // The resting spread is the smaller of 15% of the radius and half the maximum: a
                // radius of 75 with a maximum of 150 rests at 11.25.
                _previewRest = Mathf.Min(textureRadius * 0.15f, _previewMax * 0.5f);

                // The bow crosshair ring is drawn behind the marker only for dynamic settings and
                // only when the Hud has a bow sprite to copy.
                bool crosshairOnTarget = dynamic
                    && bowCrosshair != null && bowCrosshair.sprite != null;
                bool vanillaOnTarget = vanilla
                    && crosshair != null && crosshair.sprite != null;

                // Each of the two stages is scaled so that its parent's scale times its own equals
                // the reference canvas scale, making the preview match in-game size. Reference 1.5
                // over parent 0.75 gives 2. The menu's canvas stands in when there is no Hud.
                for (int i = 0; i < 2; i++)
                {
                    RectTransform stage = _previewStages[i];
                    float parentScale = stage.parent.lossyScale.x;
                    float referenceScale = referenceCanvas != null
                        ? referenceCanvas.lossyScale.x
                        : CanvasRoot.lossyScale.x;
                    float localScale = parentScale > 0f ? referenceScale / parentScale : 1f;
                    stage.localScale = new Vector3(localScale, localScale, 1f);

                    Image ring = _previewRings[i];
                    if (crosshairOnTarget)
                    {
                        ring.sprite = bowCrosshair.sprite;
                        ring.rectTransform.sizeDelta = new Vector2(textureRadius * 2f, textureRadius * 2f);
                    }
                    // SetActive is called only when the state actually changes, which avoids
                    // toggling the objects on every refresh.
                    if (ring.gameObject.activeSelf != crosshairOnTarget)
                    {
                        ring.gameObject.SetActive(crosshairOnTarget);
                    }

                    Image vanillaImage = _previewVanilla[i];
                    if (vanillaOnTarget)
                    {
                        vanillaImage.sprite = crosshair.sprite;
                        vanillaImage.type = crosshair.type;
                        vanillaImage.rectTransform.sizeDelta = crosshair.rectTransform.rect.size;
                    }
                    if (vanillaImage.gameObject.activeSelf != vanillaOnTarget)
                    {
                        vanillaImage.gameObject.SetActive(vanillaOnTarget);
                    }

                    ReticleVisual marker = _previewMarkers[i];
                    // In vanilla mode the marker is hidden and the rest of the stage setup is
                    // skipped.
                    if (settings == null)
                    {
                        marker.Hide();
                        continue;
                    }
                    // The marker is flagged dirty before Ensure places it on this stage under the
                    // preview name. A static preview gets spread -1.
                    marker.Dirty = true;
                    marker.Ensure(stage, stage.gameObject.layer, settings, PreviewMarkerName);
                    marker.SetSpread(settings, dynamic ? PreviewSpread() : -1f);
                    if (!marker.Image.gameObject.activeSelf)
                    {
                        marker.Image.gameObject.SetActive(true);
                    }
                }

                // The caption receives useCrosshair and vanilla as its on-target flags, and
                // whether a Hud exists counts as being in game.
                _previewCaption.text = SafeText(PreviewCaption(useCrosshair, vanilla, dynamic, multiplier, hud != null));
            }

            private float PreviewSpread()
            {
                // The swell eases between 0 and 1 over a 3-second cycle of unscaled time: 0 at
                // t=0, 1 at t=1.5 and 0 again at t=3. It keeps moving while game time is paused.
                float swell = 0.5f - (0.5f * Mathf.Cos(Time.unscaledTime * (Mathf.PI / 1.5f)));
                return Mathf.Lerp(_previewRest, _previewMax, swell);
            }

            private string PreviewCaption(bool crosshairOnTarget, bool vanillaOnTarget, bool dynamic, float cap, bool inGame)
            {
                // The extra spread line appears only for dynamic previews. It says whether the
                // spread is capped by the multiplier or shown without a limit.
                string place = !dynamic
                    ? string.Empty
                    : cap > 0f
                    ? "\n" + GcoText.T("Opens to Max spread shown")
                    : "\n" + GcoText.T("No limit: shown to 1.5× the ring");
                // Cases are checked in order: the crosshair preview, then the vanilla lock-on
                // visual, then the lock-on symbol, and last the crosshair used on target.
                if (!_previewLockOn)
                {
                    return GcoText.T("Custom crosshair · real size")
                        + (UseVanillaCrosshair.Value ? "\n" + GcoText.T("Not drawn: Use vanilla crosshair is On") : place);
                }
                if (vanillaOnTarget)
                {
                    return GcoText.T("Valheim's crosshair on target") + "\n"
                        + (inGame ? GcoText.T("Use vanilla crosshair is On") : GcoText.T("Shown in game"));
                }
                if (!crosshairOnTarget)
                {
                    return GcoText.T("Lock-on symbol · real size");
                }
                return GcoText.T("Crosshair on target · real size") + place;
            }

            // Checks every non-ASCII character against the menu font, caching the answer per character.
            private bool HasAllGlyphs(string text)
            {
                foreach (char c in text)
                {
                    // ASCII is never checked against the font or cached.
                    if (c < 128)
                    {
                        continue;
                    }
                    // The cache uses 0 for not yet checked, 1 for present and -1 for missing. The
                    // warning is therefore logged only when a missing glyph is first found.
                    sbyte known = GlyphStates[c];
                    if (known == 0)
                    {
                        known = HasGlyph(c) ? (sbyte)1 : (sbyte)-1;
                        GlyphStates[c] = known;
                        if (known < 0)
                        {
                            ZendeTraPlugin.Log.LogWarning("GCO text: the menu font has no glyph for U+"
                                + ((int)c).ToString("X4", CultureInfo.InvariantCulture) + "; the menu shows the "
                                + "English of every text with it.");
                        }
                    }
                    if (known < 0)
                    {
                        // The first missing glyph ends the scan. An empty string or pure ASCII
                        // returns true.
                        return false;
                    }
                }
                return true;
            }

            /// <summary>
            /// Fixed menu labels are re-translated here. Placeholders are set only when they are
            /// TMP_Text components.
            /// </summary>
            private void ApplyChromeText()
            {
                _titleLabel.text = GcoText.T("GCO Configuration");
                _betaLabel.text = GcoText.T("Show beta");
                TMP_Text searchPlaceholder = _search.placeholder as TMP_Text;
                if (searchPlaceholder != null)
                {
                    searchPlaceholder.text = GcoText.T("Search settings...");
                }
                _gooLabel.text = GcoText.T("Set to recommended (All)");
                _vanillaLabel.text = GcoText.T("Set to vanilla (All)");
                _closeLabel.text = GcoText.T("Close");
                _filterLabels[0].text = GcoText.T(AllCommandBranch);
                _filterLabels[1].text = GcoText.T("PvE");
                _filterLabels[2].text = GcoText.T("PvP");
                _pageRecommendedLabel.text = GcoText.T(PageActionLabel(PageAction.Recommended));
                _pageVanillaLabel.text = GcoText.T(PageActionLabel(PageAction.Vanilla));
                _modalYesLabel.text = GcoText.T("Yes");
                _modalNoLabel.text = GcoText.T("Cancel");

                _yamlExternalLabel.text = GcoText.T("Open in text editor");
                _yamlRevertLabel.text = GcoText.T("Revert");
                _yamlSaveLabel.text = GcoText.T("Save");
                TMP_Text yamlPlaceholder = _yamlText.placeholder as TMP_Text;
                if (yamlPlaceholder != null)
                {
                    yamlPlaceholder.text = GcoText.T("YAML text");
                }
            }

            public void RequestLanguageRebuild()
            {
                // Only a flag is set here, so several requests made before it is read lead to a
                // single rebuild.
                _languageRebuildPending = true;
            }

            /// <summary>
            /// Relabels the menu chrome, resets the description and rebuilds all rows, keeping the scroll position.
            /// </summary>
            private void ApplyLanguage()
            {
                // The normalized scroll position is saved because rebuilding every row resets the
                // scroll view's content.
                float savedScroll = _rowsScroll.verticalNormalizedPosition;
                ApplyChromeText();
                SetDescription(string.Empty, GcoText.T(HoverPrompt));
                RebuildAll(true);
                UpdateFooterHint();

                // Layout is forced before restoring the scroll, so the saved fraction applies to
                // the new rows' height and not to the old one.
                Canvas.ForceUpdateCanvases();
                _rowsScroll.verticalNormalizedPosition = savedScroll;
            }

            private static string LocalBreadcrumb(GcoLayoutPlacement head)
            {
                // Outside Chinese, the English breadcrumb is used unchanged.
                if (!GcoText.Chinese)
                {
                    return EnglishBreadcrumb(head);
                }
                string tab = GcoText.T(head.TabTitle);
                // Tabs other than Weapons show the tab and group. Weapon entries add the page only
                // when one is set.
                if (head.Tab != GcoLayoutTab.Weapons)
                {
                    return GroupCrumb.Format(tab, GcoText.T("group", head.Group));
                }
                if (head.Page.Length <= 0)
                {
                    return GroupCrumb.Format(tab, LocalGroupTitle(head, false));
                }
                return PageCrumb.Format(tab, LocalGroupTitle(head, false), GcoText.T(head.Page));
            }

            /// <summary>
            /// Order matters here. Numeric types format as numbers before the bool and KeyCode
            /// checks, and enums or list-restricted entries show their choice text. Anything else
            /// uses invariant culture, and a null result becomes empty.
            /// </summary>
            private static string FormatValueDisplay(object value, Type type, ConfigEntryBase entry)
            {
                if (value == null)
                {
                    return GcoText.T("none");
                }
                if (IsNumericConfigType(type))
                {
                    return FormatNumber(value);
                }
                if (value is bool b)
                {
                    return b ? GcoText.T("True") : GcoText.T("False");
                }
                if (value is KeyCode key)
                {
                    return KeyDisplay(key);
                }
                if (type.IsEnum || IsChoiceList(entry))
                {
                    return ChoiceText(value);
                }
                return Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
            }

            private static bool IsChoiceList(ConfigEntryBase entry)
            {
                // Only AcceptableValueList<T> counts as a choice list, so range restrictions or no
                // restriction give false. A null entry also gives false.
                Type accepted = entry?.Description?.AcceptableValues?.GetType();
                return accepted != null
                    && accepted.IsGenericType
                    && accepted.GetGenericTypeDefinition() == typeof(AcceptableValueList<>);
            }

            private static string KeyDisplay(KeyCode key)
            {
                // KeyCode.None is translated, and every other key shows its English name taken
                // from the enum member name.
                return key == KeyCode.None ? GcoText.T("None") : GcoText.EnglishKeyName(key.ToString());
            }

            private static string YamlGroupTitle(YamlEditorGroup group)
            {
                // Outside Chinese the group's stored title is used. In Chinese the title is
                // rebuilt from the group's kind.
                if (!GcoText.Chinese)
                {
                    return group.Title;
                }
                switch (group.Kind)
                {
                    case YamlEditorGroupKind.Profile:
                        return GcoText.T("Profile");
                    case YamlEditorGroupKind.PhysicalDamage:
                        return GcoText.T("Physical damage type");
                    case YamlEditorGroupKind.ElementalDamage:
                        return GcoText.T("Elemental damage type");
                    case YamlEditorGroupKind.Gco:
                        return GcoSection.Format(group.TitleArg, YamlGroupPlace(group));
                    default:
                        return NativeTitle.Format(GcoText.T(group.TitleArg));
                }
            }

            private static string YamlGroupPlace(YamlEditorGroup group)
            {
                string[] labels = new string[group.PlaceParts.Length];
                for (int i = 0; i < labels.Length; i++)
                {
                    // Each place part is translated. When GlobalPlace is set, the second part is
                    // looked up with the group context, and parts [A, B] become "A › B".
                    labels[i] = GcoText.T(group.GlobalPlace && i == 1 ? "group" : string.Empty, group.PlaceParts[i]);
                }
                return string.Join(" › ", labels);
            }

            private static string YamlFieldLabel(YamlEditorField field)
            {
                return field.LocalizedLabel ? GcoText.T(field.Label) : field.Label;
            }

            private static string YamlInheritedText(YamlEditorField field)
            {
                // Auto inheritance from a weapon category is checked before the language test, so
                // every language shows the category's display name.
                if (field.InheritKind == YamlEditorInherit.Auto && field.Inherited is WeaponCategory category)
                {
                    return AutoCategory.Format(CategoryDisplayName(category));
                }

                if (!GcoText.Chinese)
                {
                    return field.InheritedText;
                }
                // The Setting and Prefab cases wrap the inherited value as formatted by
                // YamlValueDisplay.
                switch (field.InheritKind)
                {
                    case YamlEditorInherit.Fixed:
                        return GcoText.T(field.InheritedText);
                    case YamlEditorInherit.Auto:
                        return GcoText.T("Auto");
                    case YamlEditorInherit.Setting:
                        return GcoSettingValue.Format(YamlValueDisplay(field, field.Inherited));
                    case YamlEditorInherit.Prefab:
                        return PrefabValue.Format(YamlValueDisplay(field, field.Inherited));
                    case YamlEditorInherit.PlayedAttackTypes:
                        return GcoText.T("played attack's types");
                    default:
                        return GcoText.T("weapon's own types");
                }
            }

            private static string YamlValueDisplay(YamlEditorField field, object value)
            {
                switch (value)
                {
                    case null:
                        return GcoText.T("none");
                    case bool b:
                        // Booleans read On/Off here, whereas FormatValueDisplay uses True/False.
                        return b ? GcoText.T("On") : GcoText.T("Off");
                    default:
                        // Choice text is used only when the field has both a config entry and a
                        // choice list. Otherwise the value is formatted as a native profile value.
                        return field.Entry != null && field.Choices != null
                            ? ChoiceText(value)
                            : FormatNativeProfileValue(value);
                }
            }

            private static string YamlFieldHelp(YamlEditorGroup group, YamlEditorField field)
            {
                // Native groups in Chinese get a generic help line naming the group instead of the
                // field's own help.
                return group.Kind == YamlEditorGroupKind.Native && GcoText.Chinese
                    ? NativeHelp.Format(GcoText.T(group.TitleArg))
                    : GcoText.T(field.Help);
            }

            private static string YamlChoiceDisplay(YamlEditorField field, string name)
            {
                // Weapon category names are parsed ignoring case. A field without a config entry
                // shows the raw name.
                if (field.Type == typeof(WeaponCategory) && Enum.TryParse(name, true, out WeaponCategory category))
                {
                    return CategoryDisplayName(category);
                }
                return field.Entry == null ? name : ChoiceText(name);
            }
        }
    }
}
