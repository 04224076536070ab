// STAND-IN: a small local replacement for the suite's central server (sign-in token, AI ask,
// company prompts, improvements, company people, desktop session state, app options, mobile sync, backup-run
// reports, health). It holds only the routes the suite's code calls, in the shapes that code reads,
// and keeps its state in memory. It is not the real server.
namespace CentralServer;

public static partial class Routes
{
    public static void MapAll(WebApplication app)
    {
        app.MapGet("/health", () => Results.Ok(new { ok = true, server = "stand-in" }));
        MapSignIn(app);
        MapAi(app);
        MapImprovements(app);
        MapDesktop(app);
        MapApps(app);
        MapLauncher(app);
        MapMobileSync(app);
    }

    // Each area's routes live in a file of their own (Routes.<Area>.cs).
    static partial void MapSignIn(WebApplication app);
    static partial void MapAi(WebApplication app);
    static partial void MapImprovements(WebApplication app);
    static partial void MapDesktop(WebApplication app);
    static partial void MapApps(WebApplication app);
}

public static class Program
{
    /// <summary>Builds the stand-in; tests start it on a free 127.0.0.1 port.</summary>
    public static WebApplication Build(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        Routes.MapAll(app);
        return app;
    }

    public static void Main(string[] args) => Build(args).Run();
}
