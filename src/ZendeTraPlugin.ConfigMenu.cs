/*
 * Supplies the config menu's building blocks: a style object of image, selectable and text styles,
 * row records that link a config entry or YAML field to its UI controls, and small MonoBehaviours
 * that turn pointer events into callbacks. Hover components forward enter, exit and left clicks,
 * and slider holds report the release of a left press. Scrolling in the settings list and in YAML
 * text inputs runs through one shared conversion that turns wheel input into notches before the
 * base Unity handler runs. The mouse delta per notch is looked up once and cached for the whole
 * process.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace ZendeTra
{
    public sealed partial class ZendeTraPlugin
    {
        private sealed partial class ConfigMenuStyle
        {
            /// <summary>
            /// Every style field starts as a fresh instance, so a new ConfigMenuStyle never holds a
            /// null style and two style objects never share one.
            /// </summary>
            public GcoImageStyle Panel = new GcoImageStyle();
            public GcoImageStyle Brackets = new GcoImageStyle();
            public GcoImageStyle Field = new GcoImageStyle();
            public GcoImageStyle ScrollTrack = new GcoImageStyle();
            public GcoImageStyle ScrollHandle = new GcoImageStyle();
            public GcoSelectableStyle Button = new GcoSelectableStyle();
            public GcoSelectableStyle Tab = new GcoSelectableStyle();
            public GcoSelectableStyle Arrow = new GcoSelectableStyle();
            public GcoSelectableStyle Toggle = new GcoSelectableStyle();
            public GcoImageStyle Checkmark = new GcoImageStyle();
            public GcoImageStyle ArrowRight = new GcoImageStyle();
            public GcoSelectableStyle Slider = new GcoSelectableStyle();
            public GcoImageStyle SliderFill = new GcoImageStyle();
            public GcoImageStyle SliderHandle = new GcoImageStyle();
            public Vector2 SliderHandleSize = new Vector2(28f, 8f);
            public GcoTextStyle ButtonText = new GcoTextStyle();
            public GcoTextStyle TabText = new GcoTextStyle();
            public GcoTextStyle TabSelectedText = new GcoTextStyle();
            public GcoTextStyle Body = new GcoTextStyle();
            public GcoTextStyle Header = new GcoTextStyle();
            public GcoTextStyle TooltipTopic = new GcoTextStyle();
            public GcoTextStyle TooltipText = new GcoTextStyle();
            public float LabelSize = 17f;
        }

        private sealed class ConfigMenuRow
        {
            public ConfigEntryBase Entry;
            public GcoLayoutPlacement Layout;
            public RectTransform Rect;
            public ConfigMenuControl Kind;
            public Toggle Toggle;
            public Slider Slider;
            public ConfigMenuSliderHold Hold;
            public float SliderMin;
            public float SliderStep;
            public TMP_InputField Input;
            public TextMeshProUGUI Value;
            public Image Swatch;
            public TextMeshProUGUI Badges;
            /// <summary>
            /// BadgeText starts empty rather than null, so concatenating or comparing it needs no
            /// null check.
            /// </summary>
            public string BadgeText = string.Empty;
            public object[] Choices;
            public TextMeshProUGUI Expand;
            /// <summary>
            /// The list reference never changes, but controls can still be added or cleared in
            /// place.
            /// </summary>
            public readonly List<Selectable> Controls = new List<Selectable>();
        }

        private sealed class ConfigMenuHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler
        {
            public Action Enter;
            public Action Exit;
            public Action Click;

            public void OnPointerEnter(PointerEventData eventData) => Enter?.Invoke();
            public void OnPointerExit(PointerEventData eventData) => Exit?.Invoke();

            public void OnPointerClick(PointerEventData eventData)
            {
                // Fires Click only for a left-button click whose press landed on this same object,
                // so right and middle clicks are ignored, as are clicks whose press went to
                // another object.
                if (eventData.button == PointerEventData.InputButton.Left &&
                    eventData.pointerPress == gameObject)
                {
                    Click?.Invoke();
                }
            }
        }

        private sealed class ConfigMenuSliderHold : MonoBehaviour, IPointerDownHandler, IPointerUpHandler
        {
            public bool Held;
            public Action Released;

            public void OnPointerDown(PointerEventData eventData)
            {
                // Every press overwrites Held: it is true for a left press and false otherwise, so
                // a non-left press during a left drag cancels the pending release.
                Held = eventData.button == PointerEventData.InputButton.Left;
            }

            public void OnPointerUp(PointerEventData eventData)
            {
                // A button-up with no left press before it is ignored, so Released fires at most
                // once per left press.
                if (!Held)
                {
                    return;
                }

                Held = false;
                Released?.Invoke();
            }
        }

        private sealed class ConfigMenuScrollRect : ScrollRect
        {
            internal const float DistancePerNotch = 160f;

            /// <summary>
            /// Caches the units of mouse scroll delta per notch; 0 means not yet computed. The
            /// static cache is shared by every scroll rect and YAML input.
            /// </summary>
            private static float _mouseDeltaPerNotch;

            public override void OnScroll(PointerEventData data)
            {
                // The delta is swapped only for the base call and then restored, so the same event
                // data stays unchanged for anything that reads it afterward.
                Vector2 original = data.scrollDelta;
                data.scrollDelta = Notches(original);
                base.OnScroll(data);
                data.scrollDelta = original;
            }

            internal static Vector2 Notches(Vector2 raw)
            {
                // Vanilla's own mouse path multiplies this value again. Taking it at the source
                // removes that internal multiplication and makes one Unity notch model the desired
                // 160px scrolling movement.
                Mouse currentMouse = Mouse.current;
                Vector2 mouseDelta = currentMouse != null ? currentMouse.scroll.ReadValue() : Vector2.zero;
                // Example: a mouse reading (0, 240) at 120 per notch yields (0, 2), two notches.
                // When there is no mouse or it reads zero, the input module converts the raw delta
                // instead, and the raw delta passes through when there is no event system or
                // module.
                if (mouseDelta != Vector2.zero)
                {
                    return mouseDelta / MouseDeltaPerNotch();
                }

                BaseInputModule inputModule = EventSystem.current != null ? EventSystem.current.currentInputModule : null;
                return inputModule != null ? inputModule.ConvertPointerEventScrollDeltaToTicks(raw) : raw;
            }

            private static float MouseDeltaPerNotch()
            {
                if (_mouseDeltaPerNotch > 0f)
                {
                    return _mouseDeltaPerNotch;
                }

                float delta = 0f;
                try
                {
                    PropertyInfo property = typeof(InputSystem).GetProperty("scrollWheelDeltaPerTick",
                        BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                    // A missing property yields null, and Convert.ToSingle turns null into 0,
                    // which falls through to the fallback below.
                    delta = Convert.ToSingle(property?.GetValue(null), CultureInfo.InvariantCulture);
                }
                catch (Exception)
                {
                    // The value is process-wide on the supported UnityEngine.InputSystem line.
                    // Use Unity's public contract below if that line ever changes.
                }

                if (delta <= 0f)
                {
                    // The fallback is 1 per notch under the UniformAcrossBrowsers setting and 120
                    // otherwise.
                    delta = InputSystem.settings.scrollDeltaBehavior ==
                        InputSettings.ScrollDeltaBehavior.UniformAcrossBrowsers ? 1f : 120f;
                }

                // Stores and returns the value in one step. The value is always positive here, so
                // every later call takes the cached branch.
                return _mouseDeltaPerNotch = delta;
            }
        }

        private sealed class YamlEditorRow
        {
            public YamlEditorField Field;
            public YamlEditorGroup Group;
            public RectTransform Rect;
            public Toggle Inherit;
            public Toggle Toggle;
            public TMP_InputField Input;
            public TextMeshProUGUI Value;
            public TextMeshProUGUI Expand;
            public Selectable Control;
            public string Explicit;
        }

        private sealed class YamlTextInput : TMP_InputField
        {
            public override void OnScroll(PointerEventData eventData)
            {
                Vector2 original = eventData.scrollDelta;
                // This nested viewport behaves exactly like the outer actual-size editor:
                // every physical wheel notch is 160px of text movement.
                eventData.scrollDelta = ConfigMenuScrollRect.Notches(original);
                base.OnScroll(eventData);
                eventData.scrollDelta = original;
            }
        }
    }
}
