// Stand-in for the Unity engine (UnityEngine.UI.Image, UI package): plain data holder.
namespace UnityEngine.UI
{
    public class Image : MaskableGraphic
    {
        public enum Type
        {
            Simple,
            Sliced
        }

        public Sprite sprite { get; set; }

        public Type type { get; set; }

        public bool preserveAspect { get; set; }

        public float pixelsPerUnitMultiplier { get; set; } = 1f;

        public bool fillCenter { get; set; } = true;

        // The plain reading: the sprite's own pixels per unit, 100 when there is none.
        public float pixelsPerUnit => sprite != null ? sprite.pixelsPerUnit : 100f;
    }
}
