// Stand-in for the Unity engine (UnityEngine.EventSystems.UIBehaviour, UI package): plain.
namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour
    {
    }
}
