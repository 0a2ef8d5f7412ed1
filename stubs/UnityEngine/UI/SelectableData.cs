// Stand-in for the Unity engine (UnityEngine.UI ColorBlock, SpriteState, Navigation,
// AnimationTriggers, UI package): plain data holders.
namespace UnityEngine.UI
{
    public struct ColorBlock
    {
        public Color normalColor { get; set; }
        public float colorMultiplier { get; set; }

        public static ColorBlock defaultColorBlock => new ColorBlock
        {
            normalColor = Color.white,
            colorMultiplier = 1f
        };
    }

    public struct SpriteState
    {
    }

    public struct Navigation
    {
        /// <summary>
        /// Unity also has Horizontal and Vertical modes; Automatic is 3 there, 1 here.
        /// </summary>
        public enum Mode
        {
            None,
            Automatic,
            Explicit
        }

        public Mode mode { get; set; }
        public Selectable selectOnLeft { get; set; }
        public Selectable selectOnRight { get; set; }
    }

    public class AnimationTriggers
    {
    }
}
