// Stand-in for the game (Valheim): plain. ZDOVars, the hashes of the ZDO keys that src names.
public static class ZDOVars
{
    public static readonly int s_alert = "alert".GetStableHashCode();
    public static readonly int s_dodgeinv = "dodgeinv".GetStableHashCode();
    public static readonly int s_eitr = "eitr".GetStableHashCode();
    public static readonly int s_maxInstances = "maxInstances".GetStableHashCode();
    public static readonly int s_randomSkillFactor = "RandomSkillFactor".GetStableHashCode();
    public static readonly int s_stamina = "stamina".GetStableHashCode();
}
