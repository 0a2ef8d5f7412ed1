// Stand-in for the game (Valheim): plain. ZDO, the shared data of one networked object: an owner and values keyed by hash.
using System.Collections.Generic;
using UnityEngine;

public class ZDO
{
    public ZDOID m_uid = ZDOID.None;
    public bool Persistent;
    public Vector3 m_position;
    private long m_owner;
    /// <summary>
    /// Values live only in this dictionary, and a Set changes nothing else; the game's ZDO also
    /// raises the object's data revision on each change, so that peers receive it.
    /// </summary>
    private readonly Dictionary<int, object> m_values = new Dictionary<int, object>();

    public ZDO()
    {
    }

    public ZDO(ZDOID id)
    {
        m_uid = id;
    }

    public long GetOwner()
    {
        return m_owner;
    }

    public void SetOwner(long uid)
    {
        m_owner = uid;
    }

    public Vector3 GetPosition()
    {
        return m_position;
    }

    public bool IsOwner()
    {
        return m_owner == ZNet.GetUID();
    }

    private T GetValue<T>(int hash, T defaultValue)
    {
        return m_values.TryGetValue(hash, out object value) && value is T typed ? typed : defaultValue;
    }

    public void Set(string name, float value)
    {
        Set(name.GetStableHashCode(), value);
    }

    public void Set(int hash, float value)
    {
        m_values[hash] = value;
    }

    public void Set(string name, int value)
    {
        Set(name.GetStableHashCode(), value);
    }

    public void Set(int hash, int value, bool okForNotOwner = false)
    {
        m_values[hash] = value;
    }

    public void Set(string name, bool value)
    {
        Set(name.GetStableHashCode(), value);
    }

    public void Set(int hash, bool value)
    {
        m_values[hash] = value;
    }

    public void Set(string name, long value)
    {
        Set(name.GetStableHashCode(), value);
    }

    public void Set(int hash, long value)
    {
        m_values[hash] = value;
    }

    public void Set(string name, string value)
    {
        Set(name.GetStableHashCode(), value);
    }

    public void Set(int hash, string value)
    {
        m_values[hash] = value;
    }

    public void Set(string name, Vector3 value)
    {
        Set(name.GetStableHashCode(), value);
    }

    public void Set(int hash, Vector3 value)
    {
        m_values[hash] = value;
    }

    public void Set(string name, Quaternion value)
    {
        Set(name.GetStableHashCode(), value);
    }

    public void Set(int hash, Quaternion value)
    {
        m_values[hash] = value;
    }

    public void Set(string name, ZDOID value)
    {
        m_values[name.GetStableHashCode()] = value;
    }

    public ZDOID GetZDOID(string name)
    {
        return GetValue(name.GetStableHashCode(), ZDOID.None);
    }

    public float GetFloat(string name, float defaultValue = 0f)
    {
        return GetFloat(name.GetStableHashCode(), defaultValue);
    }

    public float GetFloat(int hash, float defaultValue = 0f)
    {
        return GetValue(hash, defaultValue);
    }

    public int GetInt(string name, int defaultValue = 0)
    {
        return GetInt(name.GetStableHashCode(), defaultValue);
    }

    public int GetInt(int hash, int defaultValue = 0)
    {
        return GetValue(hash, defaultValue);
    }

    public bool GetBool(string name, bool defaultValue = false)
    {
        return GetBool(name.GetStableHashCode(), defaultValue);
    }

    public bool GetBool(int hash, bool defaultValue = false)
    {
        return GetValue(hash, defaultValue);
    }

    public long GetLong(string name, long defaultValue = 0L)
    {
        return GetLong(name.GetStableHashCode(), defaultValue);
    }

    public long GetLong(int hash, long defaultValue = 0L)
    {
        return GetValue(hash, defaultValue);
    }

    public string GetString(string name, string defaultValue = "")
    {
        return GetString(name.GetStableHashCode(), defaultValue);
    }

    public string GetString(int hash, string defaultValue = "")
    {
        return GetValue(hash, defaultValue);
    }
}
