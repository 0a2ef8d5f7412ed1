// Stand-in for the game (Valheim): plain. ZDOID, the id of a networked object (owner user id and a counter).
using System;

public struct ZDOID : IEquatable<ZDOID>
{
    public static ZDOID None = new ZDOID(0L, 0u);

    private long m_userID;
    private uint m_id;

    public ZDOID(long userID, uint id)
    {
        m_userID = userID;
        m_id = id;
    }

    public long UserID
    {
        get { return m_userID; }
    }

    public uint ID
    {
        get { return m_id; }
    }

    public bool IsNone()
    {
        return m_userID == 0L && m_id == 0u;
    }

    public bool Equals(ZDOID other)
    {
        return m_userID == other.m_userID && m_id == other.m_id;
    }

    public override bool Equals(object other)
    {
        return other is ZDOID id && Equals(id);
    }

    public override int GetHashCode()
    {
        return m_userID.GetHashCode() ^ m_id.GetHashCode();
    }

    public static bool operator ==(ZDOID a, ZDOID b)
    {
        return a.Equals(b);
    }

    public static bool operator !=(ZDOID a, ZDOID b)
    {
        return !a.Equals(b);
    }

    public override string ToString()
    {
        return m_userID + ":" + m_id;
    }
}
