// Stand-in for the Unity engine (UnityEngine.EventSystems event data, UI package): plain data holders.
namespace UnityEngine.EventSystems
{
    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem)
        {
        }
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton
        {
            Left,
            Right,
            Middle
        }

        public PointerEventData(EventSystem eventSystem) : base(eventSystem)
        {
        }

        public InputButton button { get; set; }

        public GameObject pointerPress { get; set; }

        public Vector2 scrollDelta { get; set; }
    }
}
