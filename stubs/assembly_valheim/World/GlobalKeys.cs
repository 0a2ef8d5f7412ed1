// Stand-in for the game (Valheim): plain. GlobalKeys, the world settings kept as global keys.
public enum GlobalKeys
{
    PassiveMobs
}
