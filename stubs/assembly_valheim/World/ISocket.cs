// Stand-in for the game (Valheim): plain. ISocket, a connection that carries packages; ZSteamSocket, the Steam one.
// In one process the host and a guest take turns on a connection: a package sent stays on it until it is read.
using System.Collections.Generic;

public interface ISocket
{
    void Send(ZPackage pkg);

    ZPackage Recv();

    string GetHostName();

    void GetConnectionQuality(out float localQuality, out float remoteQuality, out int ping, out float outByteSec, out float inByteSec);
}

public class ZSteamSocket : ISocket
{
    public string m_hostName = "";
    public int m_ping;
    private readonly Queue<ZPackage> m_pkgQueue = new Queue<ZPackage>();

    public void Send(ZPackage pkg)
    {
        m_pkgQueue.Enqueue(new ZPackage(pkg.GetArray()));
    }

    public ZPackage Recv()
    {
        return m_pkgQueue.Count > 0 ? m_pkgQueue.Dequeue() : null;
    }

    public string GetHostName()
    {
        return m_hostName;
    }

    public void GetConnectionQuality(out float localQuality, out float remoteQuality, out int ping, out float outByteSec, out float inByteSec)
    {
        localQuality = 0f;
        remoteQuality = 0f;
        ping = m_ping;
        outByteSec = 0f;
        inByteSec = 0f;
    }
}
