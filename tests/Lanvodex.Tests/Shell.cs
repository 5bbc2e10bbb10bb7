using Lanvodex.Backend;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Lanvodex.Tests;

/// <summary>Runs the start's command loop on typed lines, against the stand-in backend.</summary>
internal static class Shell
{
    private static readonly Lazy<string> BackendUrl = new(() =>
    {
        var app = BackendApp.Build(new[] { "--urls", "http://127.0.0.1:0" });
        app.StartAsync().GetAwaiter().GetResult();
        return app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
    });

    /// <summary>Points the program's settings at the stand-in, started once for the run.</summary>
    public static string UseBackend()
    {
        SupabaseAuthClient.SupabaseUrl = BackendUrl.Value;
        CartesiaProtocol.SocketBase = BackendUrl.Value.Replace("http://", "ws://");
        RealtimeProtocol.SocketBase = CartesiaProtocol.SocketBase;
        return BackendUrl.Value;
    }

    /// <summary>Types the lines into the command loop and returns all it printed.</summary>
    public static async Task<string> RunAsync(params string[] lines)
    {
        var output = new StringWriter();
        await Program.RunAsync(new StringReader(string.Join("\n", lines) + "\n"), output);
        return output.ToString();
    }
}
