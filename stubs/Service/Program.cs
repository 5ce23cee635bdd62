// Stand-in for the launcher service (a game's server that is not rebuilt here): accounts, sessions,
// signed releases and their archives, held in memory and served on 127.0.0.1.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Strings;
using TalnoVan.Network;

namespace TalnoVan.StandIn;

public static class StandInService
{
    private const string LauncherExecutable = "TalnoVan.Launcher.Desktop.exe";

    public static void Main(string[] args)
    {
        if (args is ["startable", var folder, var version, ..])
        {
            Publisher.PrepareLauncher(folder, version, args.Length > 3 ? args[3] : LauncherExecutable);
            Console.WriteLine(Path.GetFullPath(Path.Combine(folder, Messages.ExecutableFileName())));
        }
        else if (args is ["health-job", var file])
            Publisher.WriteHealthJob(file);
        else
            Build(args).Run();
    }

    /// <summary>
    /// Settings: Live and Beta (game folders, with LiveVersion, BetaVersion and GameExecutable),
    /// Launcher (a launcher folder, with LauncherVersion and LauncherExecutable), BetaAccounts
    /// (comma-separated names), RegistrationClosed, and Releases (where archives are written).
    /// </summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.WebHost.UseUrls(builder.Configuration["urls"] ?? "http://127.0.0.1:5080");
        var app = builder.Build();
        var settings = app.Configuration;
        var output = settings["Releases"] ?? Path.Combine(Path.GetTempPath(), "talnovan-stand-in-releases");
        Directory.CreateDirectory(output);

        var games = new List<(SignedRelease Signed, ReleaseDescriptor Release)>();
        foreach (var (channel, version) in new[] { ("live", settings["LiveVersion"] ?? "1.0.0"), ("beta", settings["BetaVersion"] ?? "1.1.0") })
        {
            var folder = settings[channel == "live" ? "Live" : "Beta"];
            if (folder is null) continue;
            var signed = Publisher.Publish(folder, "game", channel, version, settings["GameExecutable"] ?? "TalnoVanGame.exe", output);
            games.Add((signed, ReleaseTrust.Verify(signed)));
        }
        var launcher = settings["Launcher"] is { } launcherFolder
            ? Publisher.Publish(launcherFolder, "launcher", "live", settings["LauncherVersion"] ?? "1.0.1",
                settings["LauncherExecutable"] ?? LauncherExecutable, output)
            : null;
        var registration = !settings.GetValue<bool>("RegistrationClosed");
        var beta = (settings["BetaAccounts"] ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        var accounts = new ConcurrentDictionary<string, (string Password, AccountView View)>(StringComparer.OrdinalIgnoreCase);
        var sessions = new ConcurrentDictionary<string, AccountSession>();

        IResult Error(string message, int status) => Results.Json(new { error = message }, statusCode: status);
        AccountSession? Session(HttpContext http) =>
            http.Request.Headers.Authorization.ToString() is var header && header.StartsWith("Bearer ") &&
            sessions.TryGetValue(header[7..], out var session) && session.ExpiresAt > DateTimeOffset.UtcNow ? session : null;
        AccountSession Open(AccountView view)
        {
            var session = new AccountSession(Convert.ToHexString(RandomNumberGenerator.GetBytes(32)), DateTimeOffset.UtcNow.AddHours(12), view);
            sessions[session.Token] = session;
            return session;
        }
        IEnumerable<(SignedRelease Signed, ReleaseDescriptor Release)> Visible(AccountSession session) =>
            games.Where(game => game.Release.Channel == "live" || session.Account.BetaEnabled);
        // The ETag is the body's hash; a request that already holds it gets 304 and no body.
        IResult Tagged(HttpContext http, object answer)
        {
            var body = JsonSerializer.Serialize(answer, Protocol.Json);
            var tag = "\"" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(body)))[..32] + "\"";
            if (http.Request.Headers.IfNoneMatch.ToString() == tag) return Results.StatusCode(304);
            http.Response.Headers.ETag = tag;
            return Results.Text(body, "application/json");
        }

        var v1 = app.MapGroup("/v1");
        v1.MapGet("bootstrap", (HttpContext http) => Tagged(http, new LauncherBootstrap(launcher!, registration)));
        v1.MapGet("releases", (HttpContext http) => Session(http) is { } session
            ? Tagged(http, new LauncherReleases(Visible(session).Select(game => game.Signed).ToArray(), session.Account.BetaEnabled))
            : Error("Sign in to see releases.", 401));
        v1.MapPost("account/register", (Credentials credentials) =>
        {
            if (!registration) return Error("Registration is closed.", 403);
            if (string.IsNullOrWhiteSpace(credentials.Username) || string.IsNullOrEmpty(credentials.Password))
                return Error("Enter a username and a password.", 400);
            var view = new AccountView(Guid.NewGuid().ToString("N"), credentials.Username, 0, 0, 0, 1, 0, ExperienceProgression.Required(1), "", [],
                BetaEnabled: beta.Contains(credentials.Username, StringComparer.OrdinalIgnoreCase));
            return accounts.TryAdd(credentials.Username, (credentials.Password, view))
                ? Results.Json(Open(view), Protocol.Json)
                : Error("That username is taken.", 409);
        });
        v1.MapPost("account/login", (Credentials credentials) =>
            accounts.TryGetValue(credentials.Username ?? "", out var account) && account.Password == credentials.Password
                ? Results.Json(Open(account.View), Protocol.Json)
                : Error("Wrong username or password.", 401));
        v1.MapGet("account/session", (HttpContext http) =>
            Session(http) is { } session ? Results.Json(session, Protocol.Json) : Error("The session has ended. Sign in again.", 401));
        v1.MapPost("account/logout", (HttpContext http) =>
        {
            if (Session(http) is { } session) sessions.TryRemove(session.Token, out _);
            return Results.NoContent();
        });
        v1.MapPost("downloads", (HttpContext http, DownloadRequest request) =>
        {
            if (Session(http) is not { } session) return Error("Sign in to download.", 401);
            return Visible(session).Select(game => game.Release).FirstOrDefault(release => release.Id == request.ReleaseId) is { } release
                ? Results.Json(new DownloadGrant($"{http.Request.Scheme}://{http.Request.Host}{LauncherProtocol.ReleaseArchivePath}{release.Path}"), Protocol.Json)
                : Error("This release is not open to your account.", 404);
        });
        // Archives are served with Range support, so the launcher can resume a download.
        app.MapGet(LauncherProtocol.ReleaseArchivePath + "{name}", (string name) =>
            ReleaseTrust.IsRelativePath(name) && File.Exists(Path.Combine(output, name))
                ? Results.File(Path.Combine(output, name), "application/zip", enableRangeProcessing: true)
                : Error("No such archive.", 404));
        return app;
    }
}
