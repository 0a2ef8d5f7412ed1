// Stand-in for the game (Valheim): plain. Utils, the game's small helpers that src calls.
using UnityEngine;

public static class Utils
{
    public enum IterativeSearchType
    {
        DepthFirst,
        BreadthFirst
    }

    /// <summary>The camera the game renders with; the host may set it.</summary>
    public static Camera s_mainCamera;

    public static Camera GetMainCamera()
    {
        return s_mainCamera;
    }

    public static Transform FindChild(Transform aParent, string aName, IterativeSearchType searchType = IterativeSearchType.DepthFirst)
    {
        for (int i = 0; i < aParent.childCount; i++)
        {
            Transform child = aParent.GetChild(i);
            if (child.name == aName)
            {
                return child;
            }
            Transform found = FindChild(child, aName, searchType);
            if (found != null)
            {
                return found;
            }
        }
        return null;
    }
}
