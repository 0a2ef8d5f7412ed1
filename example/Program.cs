using System.IO;

// The start: does the host's part (example/Host.cs), then runs each line of standard input through the game's console.
internal static class Program
{
    private static int Main()
    {
        Host.Start(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config"));
        string line;
        while ((line = System.Console.ReadLine()) != null)
        {
            Host.Run(line);
        }
        return 0;
    }
}
