// Stand-in for BepInEx (BepInEx.Logging): working, the log hub; src only names the type (a using alias).
namespace BepInEx.Logging
{
    public static class Logger
    {
    }
}
