using System.Diagnostics;

namespace Lanvodex;

/// <summary>A local debug record of the window messages a hidden message pump receives.</summary>
public static class MessagePumpDiagnostics
{
    public static void RecordMessage(string source, int msg) =>
        Trace.WriteLine($"{DateTime.UtcNow:HH:mm:ss.fff} {source}: message 0x{msg:X4}");
}
