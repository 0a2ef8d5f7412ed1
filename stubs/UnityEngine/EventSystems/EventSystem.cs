// Stand-in for the Unity engine (UnityEngine.EventSystems.EventSystem, UI package): plain. The
// selected object is kept; nothing is raycast or navigated.
namespace UnityEngine.EventSystems
{
    public class EventSystem : UIBehaviour
    {
        public static EventSystem current { get; set; }

        public GameObject currentSelectedGameObject { get; private set; }

        public BaseInputModule currentInputModule { get; set; }

        // True only while SetSelectedGameObject runs.
        public bool alreadySelecting { get; private set; }

        public void SetSelectedGameObject(GameObject selected)
        {
            alreadySelecting = true;
            currentSelectedGameObject = selected;
            alreadySelecting = false;
        }
    }
}
