/*
 * Holds the shared fixture for the test assembly. A module initializer points the launcher data
 * directory at a per-process temp root before any test runs. The service is built and started
 * lazily on the first read of Server, and a middleware records each answer's path and status in
 * Answers. Helpers make uniquely named folders and names and sign descriptors. Test
 * parallelization is turned off because tests share the server, the queue and the environment
 * variable.
 */
using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using TalnoVan.Network;
using TalnoVan.StandIn;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TalnoVan.Tests;

/// <summary>
/// The stand-in service, started once in this process on a free port of 127.0.0.1, with the
/// launcher's data directory in a temp folder.
/// </summary>
public static class StandIn
{
    public static readonly string Root = Directory.CreateTempSubdirectory("talnovan-tests-").FullName;
    /// <summary>
    /// Answers accumulate across all tests, and nothing here clears them.
    /// </summary>
    public static readonly ConcurrentQueue<(string Path, int Status)> Answers = new();
    /// <summary>
    /// Lazy runs Start only once, even if several callers read Server at the same time.
    /// </summary>
    private static readonly Lazy<string> server = new(Start);

    public static string Server => server.Value;

    /// <summary>
    /// Single throws unless the assembly carries exactly one GameFolder metadata entry.
    /// </summary>
    public static string GameFolder => typeof(StandIn).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
        .Single(a => a.Key == "GameFolder").Value!;

    /// <summary>
    /// The module initializer runs before any other code in this assembly, so launcher storage
    /// reads the temp path.
    /// </summary>
    [ModuleInitializer]
    internal static void UseTempData() =>
        Environment.SetEnvironmentVariable("WCT_LAUNCHER_DATA", Path.Combine(Root, "data"));

    private static string Start()
    {
        var launcher = Folder("launcher-release");
        File.WriteAllText(Path.Combine(launcher, "TalnoVan.Launcher.Desktop.exe"), "launcher");
        // Port 0 lets the system pick a free port. Live and Beta both serve the same game folder.
        var app = StandInService.Build(["--urls=http://127.0.0.1:0", "--Live=" + GameFolder, "--Beta=" + GameFolder,
            "--Launcher=" + launcher, "--BetaAccounts=beta-player", "--Releases=" + Folder("releases")]);
        // Each answer is noted before it is sent, so a test sees it as soon as its call returns.
        app.Use((context, next) =>
        {
            context.Response.OnStarting(() =>
            {
                Answers.Enqueue((context.Request.Path.Value!, context.Response.StatusCode));
                return Task.CompletedTask;
            });
            return next(context);
        });
        app.StartAsync().GetAwaiter().GetResult();
        // The bound address, with the real port, is only known after the app has started.
        return app.Urls.Single();
    }

    /// <summary>
    /// The Guid suffix gives each call a new folder, so tests never share files.
    /// </summary>
    public static string Folder(string name) => Directory.CreateDirectory(Path.Combine(Root, name + "-" + Guid.NewGuid().ToString("N"))).FullName;

    public static string Name(string prefix) => prefix + "-" + Guid.NewGuid().ToString("N")[..8];

    /// <summary>
    /// The Protocol.Json options keep the serialized payload in the form the verifier parses.
    /// </summary>
    public static SignedRelease Signed(ReleaseDescriptor release) => Publisher.Sign(JsonSerializer.Serialize(release, Protocol.Json));
}
