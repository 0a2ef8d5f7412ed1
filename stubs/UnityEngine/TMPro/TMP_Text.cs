// Stand-in for the Unity engine (TextMeshPro: TMPro.TMP_Text, TextMeshProUGUI): plain data holders;
// the text is kept, nothing is laid out or drawn.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public abstract class TMP_Text : MaskableGraphic
    {
        public virtual string text { get; set; } = string.Empty;

        public TMP_FontAsset font { get; set; }

        public virtual Material fontSharedMaterial { get; set; }

        public float fontSize { get; set; } = 36f;

        public float fontSizeMin { get; set; }

        public float fontSizeMax { get; set; }

        public bool enableAutoSizing { get; set; }

        public FontStyles fontStyle { get; set; }

        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;

        public bool richText { get; set; } = true;

        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;

        public TextOverflowModes overflowMode { get; set; }

        // No layout: the preferred width is not measured.
        public virtual float preferredWidth => 0f;
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}
