// Stand-in for the Unity engine (TextMeshPro: TMPro.TMP_InputField): plain. Setting text to a new
// value raises onValueChanged; SetTextWithoutNotify does not. No keyboard editing, no caret.
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_InputField : Selectable, IScrollHandler
    {
        public enum ContentType
        {
            Standard,
            IntegerNumber,
            DecimalNumber
        }

        public enum LineType
        {
            SingleLine,
            MultiLineNewline
        }

        [Serializable]
        public class OnChangeEvent : UnityEvent<string>
        {
        }

        [Serializable]
        public class SubmitEvent : UnityEvent<string>
        {
        }

        public delegate char OnValidateInput(string text, int charIndex, char addedChar);

        private string m_Text = string.Empty;

        public string text
        {
            get { return m_Text; }
            set { SetText(value, true); }
        }

        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();

        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();

        public OnValidateInput onValidateInput { get; set; }

        public TMP_Text textComponent { get; set; }

        public Graphic placeholder { get; set; }

        public RectTransform textViewport { get; set; }

        public Scrollbar verticalScrollbar { get; set; }

        public float scrollSensitivity { get; set; } = 1f;

        public float pointSize { get; set; }

        public TMP_FontAsset fontAsset { get; set; }

        public ContentType contentType { get; set; }

        public LineType lineType { get; set; }

        public bool richText { get; set; } = true;

        public bool customCaretColor { get; set; }

        public Color caretColor { get; set; }

        public Color selectionColor { get; set; }

        public bool restoreOriginalTextOnEscape { get; set; } = true;

        public bool onFocusSelectAll { get; set; } = true;

        public bool shouldActivateOnSelect { get; set; } = true;

        // Nothing is edited from a keyboard here; the field has focus only when the host says so.
        public bool isFocused { get; set; }

        public void SetTextWithoutNotify(string input)
        {
            SetText(input, false);
        }

        /// <summary>
        /// The body is empty here; TextMeshPro's input field scrolls multi-line text by
        /// scrollSensitivity on a scroll event.
        /// </summary>
        public virtual void OnScroll(PointerEventData eventData)
        {
        }

        /// <summary>
        /// When text is set, TextMeshPro runs each character through the validation chosen by
        /// contentType and through onValidateInput. This stub stores the value as given, only
        /// turning null into an empty string.
        /// </summary>
        private void SetText(string value, bool sendCallback)
        {
            string next = value ?? string.Empty;
            if (m_Text == next)
            {
                return;
            }
            m_Text = next;
            if (textComponent != null)
            {
                textComponent.text = next;
            }
            if (sendCallback)
            {
                onValueChanged.Invoke(next);
            }
        }
    }
}
