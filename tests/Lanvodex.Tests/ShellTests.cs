/*
 * Types help, an unknown word, quit and help again. Only one help listing shows that quit ends the
 * loop before the last line.
 */
namespace Lanvodex.Tests;

public class ShellTests
{
    [Fact]
    public async Task HelpListsTheCommandsAndQuitEnds()
    {
        string output = await Shell.RunAsync("help", "nonsense", "quit", "help");

        Assert.Contains("help: lists the commands", output);
        Assert.Contains("unknown command: nonsense", output);
        Assert.Single(output.Split('\n'), l => l.StartsWith("help: "));
    }
}
