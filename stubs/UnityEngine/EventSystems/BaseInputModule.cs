// Stand-in for the Unity engine (UnityEngine.EventSystems.BaseInputModule, UI package): plain.
namespace UnityEngine.EventSystems
{
    public abstract class BaseInputModule : UIBehaviour
    {
        // The plain conversion: the delta is taken as already counted in ticks.
        public virtual Vector2 ConvertPointerEventScrollDeltaToTicks(Vector2 scrollDelta)
        {
            return scrollDelta;
        }
    }
}
