// Stand-in for the game (Valheim): plain. ISocket, a connection that carries packages; ZSteamSocket, the Steam one.
public interface ISocket
{
    void Send(ZPackage pkg);

    string GetHostName();

    void GetConnectionQuality(out float localQuality, out float remoteQuality, out int ping, out float outByteSec, out float inByteSec);
}

public class ZSteamSocket : ISocket
{
    public string m_hostName = "";
    public int m_ping;

    public void Send(ZPackage pkg)
    {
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
