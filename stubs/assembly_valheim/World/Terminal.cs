// Stand-in for the game (Valheim): plain. Terminal, the base of the game's console and chat: a static table of
// console commands, a typed line run through the registered command, and the text it writes.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public delegate List<string> ConsoleOptionsFetcher();

    public class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;

        public ConsoleEventArgs(string line, Terminal context)
        {
            Context = context;
            FullLine = line;
            Args = line.Split(' ');
        }

        public int Length
        {
            get { return Args.Length; }
        }

        public string this[int i]
        {
            get { return Args[i]; }
        }
    }

    public class ConsoleCommand
    {
        public string Command;
        public string Description;
        public bool IsSecret;
        private ConsoleEvent m_action;

        /// <summary>Creates the command and registers it in the terminal's static command table under its lower-case name.</summary>
        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false, bool isNetwork = false,
            bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false, bool onlyInDevBuild = false,
            ConsoleOptionsFetcher optionsFetcher = null, bool alwaysRefreshTabOptions = false, bool remoteCommand = false, bool onlyAdmin = false)
        {
            Command = command;
            Description = description;
            m_action = action;
            IsSecret = isSecret;
            commands[command.ToLower()] = this;
        }

        public void RunAction(ConsoleEventArgs args)
        {
            m_action(args);
        }
    }

    public static Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();

    private static bool m_terminalInitialized;

    public List<string> m_commandList = new List<string>();
    public List<string> m_chatBuffer = new List<string>();

    public virtual void Awake()
    {
        InitTerminal();
    }

    /// <summary>Registers the terminal's own command, help, once.</summary>
    public static void InitTerminal()
    {
        if (m_terminalInitialized)
        {
            return;
        }
        m_terminalInitialized = true;
        new ConsoleCommand("help", "Shows a list of console commands", args =>
        {
            foreach (ConsoleCommand command in commands.Values.Where(c => !c.IsSecret).OrderBy(c => c.Command))
            {
                args.Context.AddString(command.Command + " - " + command.Description);
            }
        });
    }

    /// <summary>Splits the line on spaces and runs the command named by the first word.</summary>
    public void TryRunCommand(string text)
    {
        string line = text.Trim();
        if (line.Length == 0)
        {
            return;
        }
        string name = line.Split(' ')[0].ToLower();
        if (commands.TryGetValue(name, out ConsoleCommand command))
        {
            command.RunAction(new ConsoleEventArgs(line, this));
        }
        else
        {
            AddString("Unknown command: " + name);
        }
    }

    /// <summary>Adds a line to the output, and writes it to standard output as well.</summary>
    public void AddString(string text)
    {
        m_chatBuffer.Add(text);
        System.Console.WriteLine(text);
    }
}
