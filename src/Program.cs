using System.Text;

namespace Lanvodex;

/// <summary>
/// The console start: creates the program's classes, joins them as the desktop shell did, and
/// offers each job as a typed command read line by line from standard input. Each area keeps its
/// commands in a file of its own beside this one and adds them in its Add*Commands part.
/// </summary>
public static partial class Program
{
    private sealed record Command(string Usage, Func<string, Task> Run);

    private static readonly SortedDictionary<string, Command> Commands = new(StringComparer.OrdinalIgnoreCase);
    private static readonly List<Func<Task>> Starts = new(), Stops = new();
    private static readonly object OutGate = new();
    private static TextWriter _out = Console.Out;

    public static async Task<int> Main(string[] args)
    {
        Console.OutputEncoding = Encoding.UTF8;
        await RunAsync(Console.In, Console.Out);
        return 0;
    }

    /// <summary>Runs the command loop until <c>quit</c> or the end of the input.</summary>
    public static async Task RunAsync(TextReader input, TextWriter output)
    {
        _out = output;
        // Off Windows the app-data folder is "" until it exists, which would put every file in the current folder.
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create);
        if (Commands.Count == 0)
        {
            Add("help", "help: lists the commands", _ => { ListCommands(); return Task.CompletedTask; });
            AddAccountCommands();
            AddGameCommands();
            AddChatCommands();
            AddSpeechCommands();
            AddHearingCommands();
            AddSocialCommands();
            AddLiveSocialCommands();
        }
        foreach (var start in Starts) await start();
        Say("Lanvodex: type a command, help lists them, quit ends.");
        string? line;
        while ((line = await input.ReadLineAsync()) != null)
        {
            line = line.Trim();
            if (line.Length == 0) continue;
            int space = line.IndexOf(' ');
            string name = space < 0 ? line : line[..space];
            string rest = space < 0 ? "" : line[(space + 1)..].Trim();
            if (name.Equals("quit", StringComparison.OrdinalIgnoreCase)) break;
            if (!Commands.TryGetValue(name, out var command))
            {
                Say($"unknown command: {name} (help lists the commands)");
                continue;
            }
            try
            {
                await command.Run(rest);
            }
            catch (Exception ex)
            {
                Say($"{name} failed: {ex.Message}");
            }
        }
        foreach (var stop in Stops) await stop();
    }

    private static void Add(string name, string usage, Func<string, Task> run) =>
        Commands[name] = new Command(usage, run);

    /// <summary>Work the start does once before the first command, and at <c>quit</c>.</summary>
    private static void OnStart(Func<Task> start) => Starts.Add(start);
    private static void OnStop(Func<Task> stop) => Stops.Insert(0, stop);

    private static void ListCommands()
    {
        Say("quit: ends the program");
        foreach (var command in Commands.Values) Say(command.Usage);
    }

    /// <summary>Prints one line; events from other threads print through here too.</summary>
    internal static void Say(string text)
    {
        lock (OutGate)
        {
            _out.WriteLine(text);
            _out.Flush();
        }
    }

    /// <summary>The words of a command's arguments.</summary>
    private static string[] Words(string rest) =>
        rest.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    static partial void AddAccountCommands();
    static partial void AddGameCommands();
    static partial void AddChatCommands();
    static partial void AddSpeechCommands();
    static partial void AddHearingCommands();
    static partial void AddSocialCommands();
    static partial void AddLiveSocialCommands();
}
