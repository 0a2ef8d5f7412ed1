// Stand-in for the game (Valheim): plain. ZNet, the network session: server or client, the peers, the net time.
using System.Collections.Generic;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    /// <summary>This game's own peer id; the host may set it.</summary>
    public static long m_uid = 1L;

    public static bool m_isServer = true;

    public List<ZNetPeer> m_peers = new List<ZNetPeer>();
    public List<string> m_adminList = new List<string>();
    public double m_netTime;
    private float m_netTimeSendTimer;

    public void Awake()
    {
        instance = this;
        if (ZDOMan.instance == null)
        {
            new ZDOMan();
        }
        if (ZRoutedRpc.instance == null)
        {
            new ZRoutedRpc(m_isServer);
        }
    }

    /// <summary>Each frame the peers' connections are read; a server's net time runs, and about once a second it is
    /// sent to the peers.</summary>
    public void Update()
    {
        foreach (ZNetPeer peer in m_peers)
        {
            peer.m_rpc.Update(Time.deltaTime);
        }
        if (m_isServer)
        {
            m_netTime += Time.deltaTime;
            m_netTimeSendTimer += Time.deltaTime;
            if (m_netTimeSendTimer >= 1f)
            {
                m_netTimeSendTimer = 0f;
                SendNetTime();
            }
        }
    }

    public void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public static long GetUID()
    {
        return m_uid;
    }

    public bool IsServer()
    {
        return m_isServer;
    }

    public bool IsAdmin(string hostName)
    {
        return m_adminList.Contains(hostName);
    }

    public bool LocalPlayerIsAdminOrHost()
    {
        return m_isServer;
    }

    public List<ZNetPeer> GetPeers()
    {
        return m_peers;
    }

    public ZNetPeer GetPeer(long uid)
    {
        foreach (ZNetPeer peer in m_peers)
        {
            if (peer.m_uid == uid)
            {
                return peer;
            }
        }
        return null;
    }

    public ZNetPeer GetServerPeer()
    {
        if (m_isServer)
        {
            return null;
        }
        foreach (ZNetPeer peer in m_peers)
        {
            if (peer.m_server)
            {
                return peer;
            }
        }
        return null;
    }

    public int GetNrOfPlayers()
    {
        return m_peers.Count + 1;
    }

    public double GetTimeSeconds()
    {
        return m_netTime;
    }

    /// <summary>A new peer has connected: it joins the peer list, and the net time and routed calls come over its connection.</summary>
    public void OnNewConnection(ZNetPeer peer)
    {
        m_peers.Add(peer);
        peer.m_rpc.Register<double>("NetTime", RPC_NetTime);
        ZRoutedRpc.instance.AddPeer(peer);
    }

    public void Disconnect(ZNetPeer peer)
    {
        m_peers.Remove(peer);
    }

    public void SendPeerInfo(ZRpc rpc, string password = "")
    {
    }

    /// <summary>A peer's info has arrived: it says who the peer is.</summary>
    public void RPC_PeerInfo(ZRpc rpc, ZPackage pkg)
    {
        foreach (ZNetPeer peer in m_peers)
        {
            if (peer.m_rpc == rpc)
            {
                peer.m_uid = pkg.ReadLong();
            }
        }
    }

    public void RPC_NetTime(ZRpc rpc, double time)
    {
        m_netTime = time;
    }

    public void SendNetTime()
    {
        foreach (ZNetPeer peer in m_peers)
        {
            peer.m_rpc.Invoke("NetTime", m_netTime);
        }
    }

    public void RemoteCommand(string command)
    {
    }

    public void Save(bool sync, bool saveOtherPlayerProfiles = false, bool waitForNextFrame = false)
    {
    }

    public void Shutdown(bool save = true)
    {
        m_peers.Clear();
    }
}
