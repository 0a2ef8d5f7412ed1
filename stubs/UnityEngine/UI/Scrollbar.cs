// Stand-in for the Unity engine (UnityEngine.UI.Scrollbar, UI package): plain data holder.
namespace UnityEngine.UI
{
    public class Scrollbar : Selectable
    {
        public enum Direction
        {
            LeftToRight,
            BottomToTop,
            TopToBottom
        }

        public RectTransform handleRect { get; set; }

        public Direction direction { get; set; }
    }
}
