// Stand-in for the Unity engine (UnityEngine.UI.Slider, UI package): plain. The value is clamped to
// the range (and rounded with wholeNumbers); setting value to a new number raises onValueChanged,
// SetValueWithoutNotify does not.
using System;
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public class Slider : Selectable
    {
        public enum Direction
        {
            LeftToRight
        }

        [Serializable]
        public class SliderEvent : UnityEvent<float>
        {
        }

        private float m_Value;

        public RectTransform fillRect { get; set; }

        public RectTransform handleRect { get; set; }

        public Direction direction { get; set; }

        public float minValue { get; set; }

        public float maxValue { get; set; } = 1f;

        public bool wholeNumbers { get; set; }

        public SliderEvent onValueChanged { get; set; } = new SliderEvent();

        public float value
        {
            get { return m_Value; }
            set { Set(value, true); }
        }

        public void SetValueWithoutNotify(float input)
        {
            Set(input, false);
        }

        private void Set(float input, bool sendCallback)
        {
            float next = Mathf.Clamp(input, minValue, maxValue);
            if (wholeNumbers)
            {
                next = Mathf.Round(next);
            }
            if (m_Value == next)
            {
                return;
            }
            m_Value = next;
            if (sendCallback)
            {
                onValueChanged.Invoke(next);
            }
        }
    }
}
