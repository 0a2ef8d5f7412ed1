// Stand-in for the ConditionalConfigSync library: working, whether a registered setting follows the source of truth.
namespace ConditionalConfigSync
{
    public enum ConfigSyncMode
    {
        LocalOnly,
        AlwaysSync
    }
}
