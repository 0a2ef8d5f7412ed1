namespace ZendeTra.Sparring
{
    /// <summary>
    /// Sent inside Snapshot and SpawnOptions through JsonUtility, so the values travel between
    /// peers.
    /// </summary>
    enum StatMode
    {
        CopyPlayer,
        Fixed,
        FallenWarrior
    }

    enum GearMode
    {
        CopyPlayer,
        Designated,
        FallenWarrior
    }
}
