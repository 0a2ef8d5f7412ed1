// Stand-in for the game (Valheim): plain. ZRoutedRpc, remote calls routed to a peer or to everybody.
// In one process a call to everybody or to this peer runs the registered handler (or the target object's handler) directly;
// a call to another peer goes on that peer's connection.
using System;
using System.Collections.Generic;

public class ZRoutedRpc
{
    public class RoutedRPCData
    {
        public long m_msgID;
        public long m_senderPeerID;
        public long m_targetPeerID;
        public ZDOID m_targetZDO;
        public int m_methodHash;
        public ZPackage m_parameters = new ZPackage();

        public void Serialize(ZPackage pkg)
        {
            pkg.Write(m_msgID);
            pkg.Write(m_senderPeerID);
            pkg.Write(m_targetPeerID);
            pkg.Write(m_targetZDO);
            pkg.Write(m_methodHash);
            pkg.Write(m_parameters);
        }

        public void Deserialize(ZPackage pkg)
        {
            m_msgID = pkg.ReadLong();
            m_senderPeerID = pkg.ReadLong();
            m_targetPeerID = pkg.ReadLong();
            m_targetZDO = pkg.ReadZDOID();
            m_methodHash = pkg.ReadInt();
            m_parameters = pkg.ReadPackage();
        }
    }

    public static long Everybody = 0L;

    public static ZRoutedRpc instance;

    private readonly bool m_server;
    private long m_rpcMsgID = 1L;
    private readonly Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();

    public ZRoutedRpc(bool server)
    {
        m_server = server;
        instance = this;
    }

    public void AddPeer(ZNetPeer peer)
    {
        peer.m_rpc.Register<ZPackage>("RoutedRPC", RPC_RoutedRPC);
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

    public void InvokeRoutedRPC(string methodName, params object[] parameters)
    {
        InvokeRoutedRPC(Everybody, methodName, parameters);
    }

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        InvokeRoutedRPC(targetPeerID, ZDOID.None, methodName, parameters);
    }

    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        RoutedRPCData data = new RoutedRPCData();
        data.m_msgID = m_rpcMsgID++;
        data.m_senderPeerID = ZNet.GetUID();
        data.m_targetPeerID = targetPeerID;
        data.m_targetZDO = targetZDO;
        data.m_methodHash = methodName.GetStableHashCode();
        ZRpc.Serialize(parameters, ref data.m_parameters);
        data.m_parameters.SetPos(0);
        // A call to Everybody runs only here and reaches no peer, unlike the game, where it also
        // goes out to every other peer.
        if (targetPeerID == Everybody || targetPeerID == ZNet.GetUID())
        {
            HandleRoutedRPC(data);
            return;
        }
        ZPackage pkg = new ZPackage();
        data.Serialize(pkg);
        // Only a directly connected peer with that id gets the call; in the game a client sends
        // every routed call to the server, which forwards it.
        foreach (ZNetPeer peer in ZNet.instance.GetPeers())
        {
            if (peer.m_uid == targetPeerID)
            {
                peer.m_rpc.Invoke("RoutedRPC", pkg);
            }
        }
    }

    /// <summary>A routed call has come over a peer's connection.</summary>
    private void RPC_RoutedRPC(ZRpc rpc, ZPackage pkg)
    {
        // Runs the call here whatever its target; the game's server forwards calls meant for other
        // peers.
        RoutedRPCData data = new RoutedRPCData();
        data.Deserialize(pkg);
        HandleRoutedRPC(data);
    }

    private void HandleRoutedRPC(RoutedRPCData data)
    {
        if (data.m_targetZDO.IsNone())
        {
            if (m_functions.TryGetValue(data.m_methodHash, out Delegate f))
            {
                f.DynamicInvoke(ZRpc.Deserialize(data.m_senderPeerID, f.Method.GetParameters(), data.m_parameters));
            }
        }
        else
        {
            ZDO zdo = ZDOMan.instance?.GetZDO(data.m_targetZDO);
            ZNetView view = zdo != null && ZNetScene.instance != null ? ZNetScene.instance.FindInstance(zdo) : null;
            if (view != null)
            {
                view.HandleRoutedRPC(data);
            }
        }
    }
}
