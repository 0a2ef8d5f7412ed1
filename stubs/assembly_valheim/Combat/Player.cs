// Stand-in for the game (Valheim): plain.
using UnityEngine;

public class Player : Humanoid
{
    public class Food
    {
    }

    public class MinorActionData
    {
        public enum ActionType
        {
        }
    }
}
