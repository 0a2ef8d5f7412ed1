// Stand-in for the game (Valheim): plain. ZDOMan, the table of ZDOs by id.
using System.Collections.Generic;
using UnityEngine;

public class ZDOMan
{
    public static ZDOMan instance;

    private uint m_nextUid = 1u;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();

    public ZDOMan()
    {
        instance = this;
    }

    /// <summary>
    /// Ignores position and prefabHash; the game's ZDOMan stores both on the ZDO.
    /// </summary>
    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        ZDO zdo = new ZDO(new ZDOID(ZNet.GetUID(), m_nextUid++));
        zdo.SetOwner(ZNet.GetUID());
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id)
    {
        return m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;
    }

    public void DestroyZDO(ZDO zdo)
    {
        m_objectsByID.Remove(zdo.m_uid);
    }
}
