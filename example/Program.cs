// The start: does the host's part for the plug-in. Its body comes with the start (the plug-in is not yet whole in the build).
internal static class Program
{
    private static int Main()
    {
        return 0;
    }
}
