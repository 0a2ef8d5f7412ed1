// Stand-in for the game (Valheim): plain. ZNetPeer, one connected peer: its socket, its rpc and who it is.

public class ZNetPeer
{
    public ZRpc m_rpc;
    public ISocket m_socket;
    public long m_uid;
    public bool m_server;
    public ZDOID m_characterID = ZDOID.None;
    public long m_playerID;

    public ZNetPeer(ISocket socket, bool server)
    {
        m_socket = socket;
        m_rpc = new ZRpc(socket);
        m_server = server;
    }

    public bool IsReady()
    {
        return m_uid != 0L;
    }
}
