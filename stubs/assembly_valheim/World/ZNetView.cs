// Stand-in for the game (Valheim): plain. ZNetView, the component that ties a game object to its ZDO and carries its remote calls.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZNetView : MonoBehaviour
{
    public ZDO m_zdo;
    private readonly Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();

    public void Awake()
    {
        if (ZDOMan.instance != null)
        {
            // Passes prefab hash 0, unlike the game, which passes the object's prefab hash.
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, 0);
            ZNetScene.instance?.AddInstance(m_zdo, this);
        }
    }

    public void OnDestroy()
    {
        if (m_zdo != null)
        {
            ZNetScene.instance?.RemoveInstance(m_zdo);
        }
    }

    public ZDO GetZDO()
    {
        return m_zdo;
    }

    public bool IsValid()
    {
        return m_zdo != null;
    }

    public bool IsOwner()
    {
        return m_zdo != null && m_zdo.IsOwner();
    }

    public void ClaimOwnership()
    {
        m_zdo?.SetOwner(ZNet.GetUID());
    }

    /// <summary>Destroys this networked object: its ZDO and its game object.</summary>
    public void Destroy()
    {
        if (ZNetScene.instance != null)
        {
            ZNetScene.instance.Destroy(gameObject);
        }
        else
        {
            UnityEngine.Object.Destroy(gameObject);
        }
    }

    public void Register(string name, Action<long> f)
    {
        m_functions[name.GetStableHashCode()] = f;
    }

    public void Register<T>(string name, Action<long, T> f)
    {
        m_functions[name.GetStableHashCode()] = f;
    }

    public void Register<T, U>(string name, Action<long, T, U> f)
    {
        m_functions[name.GetStableHashCode()] = f;
    }

    public void Register<T, U, V>(string name, Action<long, T, U, V> f)
    {
        m_functions[name.GetStableHashCode()] = f;
    }

    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f)
    {
        m_functions[name.GetStableHashCode()] = f;
    }

    public void Unregister(string name)
    {
        m_functions.Remove(name.GetStableHashCode());
    }

    /// <summary>Sends the call to the owner of this object through the routed rpc.</summary>
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (m_zdo == null)
        {
            return;
        }
        ZRoutedRpc.instance?.InvokeRoutedRPC(m_zdo.GetOwner(), m_zdo.m_uid, method, parameters);
    }

    public void HandleRoutedRPC(ZRoutedRpc.RoutedRPCData rpcData)
    {
        if (m_functions.TryGetValue(rpcData.m_methodHash, out Delegate f))
        {
            f.DynamicInvoke(ZRpc.Deserialize(rpcData.m_senderPeerID, f.Method.GetParameters(), rpcData.m_parameters));
        }
    }
}
