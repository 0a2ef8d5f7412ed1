// Stand-in for the game (Valheim): plain. ZoneSystem, the world's zones and its global keys.
using System.Collections.Generic;
using UnityEngine;

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;

    public HashSet<GlobalKeys> m_globalKeysEnums = new HashSet<GlobalKeys>();

    public void Awake()
    {
        instance = this;
    }

    public bool GetGlobalKey(GlobalKeys key)
    {
        return m_globalKeysEnums.Contains(key);
    }
}
