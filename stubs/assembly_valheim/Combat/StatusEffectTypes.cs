// Stand-in for the game (Valheim): plain.
using UnityEngine;

public class SE_Stats : StatusEffect
{
}

public class SE_Shield : StatusEffect
{
}

public class SE_React : StatusEffect
{
}

public class SE_Poison : StatusEffect
{
}

public class SE_Burning : StatusEffect
{
}

public class SE_Frost : StatusEffect
{
}

public class SE_Harpooned : StatusEffect
{
}
