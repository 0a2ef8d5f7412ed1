// Stand-in for the game (Valheim): plain. The game's string extension GetStableHashCode: a hash that is the same in every process.
public static class StringExtensionMethods
{
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int hash = 5381;
            for (int i = 0; i < str.Length; i++)
            {
                hash = (hash << 5) + hash ^ str[i];
            }
            return hash;
        }
    }
}
