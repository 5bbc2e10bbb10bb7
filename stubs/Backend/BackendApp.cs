// Stand-in for every server the program talks to (sign-in, edge functions, REST tables, speech,
// the realtime sockets). Not the real service: in-memory state, one file per area, each saying at
// its top what it stands in for. Every request is logged on one line.
namespace Lanvodex.Backend;

public static partial class BackendApp
{
    public static void Main(string[] args) => Build(args).Run();

    /// <summary>The app with every area's routes; tests start it on a free loopback port.</summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.ClearProviders();
        var app = builder.Build();
        app.UseWebSockets();
        app.Use(async (context, next) =>
        {
            await next();
            var r = context.Request;
            Console.WriteLine($"{r.Method} {r.Path}{r.QueryString} -> {context.Response.StatusCode}");
        });
        MapAuth(app);
        MapAccount(app);
        MapChat(app);
        MapSpeech(app);
        MapHearing(app);
        MapSocial(app);
        return app;
    }

    static partial void MapAuth(WebApplication app);
    static partial void MapAccount(WebApplication app);
    static partial void MapChat(WebApplication app);
    static partial void MapSpeech(WebApplication app);
    static partial void MapHearing(WebApplication app);
    static partial void MapSocial(WebApplication app);
}
