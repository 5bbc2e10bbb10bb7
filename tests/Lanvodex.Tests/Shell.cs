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
    static Shell()
    {
        // The program's files (session, memory, logs) go under a folder of this run's own.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("lanvodex-tests").FullName);
    }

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

    /// <summary>Signs up a new user on the stand-in and stores its session, as <c>signup</c> does.</summary>
    public static async Task<AuthSession> SignUpAsync(string? username = null)
    {
        UseBackend();
        username ??= "player" + Guid.NewGuid().ToString("N")[..8];
        var result = await SupabaseAuthClient.SignUpAsync(username + "@mail.example", "secret-pass", "Test", "Player", username, "casual");
        AuthStore.Set(result.Session ?? throw new InvalidOperationException(result.ErrorMessage));
        return result.Session;
    }

    /// <summary>Types the lines into the command loop and returns all it printed.</summary>
    public static async Task<string> RunAsync(params string[] lines)
    {
        UseBackend();
        var output = new StringWriter();
        await Program.RunAsync(new StringReader(string.Join("\n", lines) + "\n"), output);
        return output.ToString();
    }
}
