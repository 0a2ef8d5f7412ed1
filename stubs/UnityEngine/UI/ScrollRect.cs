// Stand-in for the Unity engine (UnityEngine.UI.ScrollRect, UI package): plain data holder. Nothing
// moves (no layout, no inertia), so OnScroll and StopMovement do nothing; OnScroll is there to be
// overridden.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class ScrollRect : UIBehaviour, IScrollHandler
    {
        public enum MovementType
        {
            Elastic,
            Clamped
        }

        public enum ScrollbarVisibility
        {
            Permanent,
            AutoHide
        }

        public RectTransform content { get; set; }

        public RectTransform viewport { get; set; }

        public bool horizontal { get; set; } = true;

        public MovementType movementType { get; set; } = MovementType.Elastic;

        public float scrollSensitivity { get; set; } = 1f;

        public Scrollbar verticalScrollbar { get; set; }

        public ScrollbarVisibility verticalScrollbarVisibility { get; set; }

        public float verticalNormalizedPosition { get; set; }

        public virtual void OnScroll(PointerEventData data)
        {
        }

        public virtual void StopMovement()
        {
        }
    }
}
