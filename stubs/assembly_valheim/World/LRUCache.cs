// Stand-in for the game (Valheim): plain. LRUCache<T>, a bounded cache of values by key.
using System.Collections.Generic;

public class LRUCache<T>
{
    private readonly int m_capacity;
    private readonly Dictionary<string, T> m_values = new Dictionary<string, T>();

    public LRUCache(int capacity)
    {
        m_capacity = capacity;
    }

    public void EvictAll()
    {
        m_values.Clear();
    }
}
