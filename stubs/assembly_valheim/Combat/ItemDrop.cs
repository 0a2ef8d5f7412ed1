// Stand-in for the game (Valheim): plain.
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public enum ItemType
        {
        }

        public enum AnimationState
        {
        }

        public class SharedData
        {
        }
    }
}
