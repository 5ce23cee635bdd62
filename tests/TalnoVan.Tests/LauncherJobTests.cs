using System.Diagnostics;
using System.Net;
using Strings;
using TalnoVan.Launcher;
using TalnoVan.Network;
using TalnoVan.StandIn;

namespace TalnoVan.Tests;

public class LauncherJobTests
{
    [Fact]
    public async Task SignInRegisterResumeAndLogout()
    {
        using var api = new LauncherApi(StandIn.Server);
        var name = StandIn.Name("player");
        await api.Register(name, "secret", default);
        var session = await api.Login(name, "secret", default);
        api.SetSession(session);
        Assert.Equal(name, (await api.Resume(default)).Account.Username);

        var wrong = await Assert.ThrowsAsync<LauncherFault>(() => api.Login(name, "wrong", default));
        Assert.Equal((HttpStatusCode.Unauthorized, "Wrong username or password."), (wrong.Status, wrong.Message));
        var empty = await Assert.ThrowsAsync<LauncherFault>(() => api.Register("", "secret", default));
        Assert.Equal("Enter a username and a password.", empty.Message);

        await api.Logout(default);
        // Logout removed this token from the service's sessions, so sending it again makes the
        // service's session lookup give null and Resume get 401.
        api.SetSession(session);
        Assert.Equal(HttpStatusCode.Unauthorized, (await Assert.ThrowsAsync<LauncherFault>(() => api.Resume(default))).Status);
    }

    [Fact]
    public async Task ReleaseListFollowsBetaAccessAndItsETagCache()
    {
        using var api = new LauncherApi(StandIn.Server);
        api.SetSession(await api.Register(StandIn.Name("live"), "secret", default));
        var live = await api.Releases(default);
        Assert.False(live.BetaEnabled);
        Assert.Equal(["live"], live.Releases.Select(r => ReleaseTrust.Verify(r).Channel));

        using var betaApi = new LauncherApi(StandIn.Server);
        // BetaEnabled is fixed at registration from the service's BetaAccounts list, so this name
        // has to be listed there for beta releases to appear.
        var beta = await betaApi.Register("beta-player", "secret", default);
        betaApi.SetSession(beta);
        var channels = (await betaApi.Releases(default)).Releases.Select(r => ReleaseTrust.Verify(r).Channel);
        // The service builds its game list live first, then beta, and Where keeps that order.
        Assert.Equal(["live", "beta"], channels);

        // Same session, same body, so the service's tag (the first 32 hex digits of the body's
        // SHA-256, quoted) matches and it answers 304; two releases still come back, so the client
        // must answer from what it kept.
        Assert.Equal(2, (await betaApi.Releases(default)).Releases.Length);
        Assert.Equal(304, StandIn.Answers.Last(a => a.Path == "/v1/releases").Status);
        // The body would again be identical, so the expected 200 can only come from a request sent
        // without the old tag, which this test requires of SetSession.
        betaApi.SetSession(beta);
        await betaApi.Releases(default);
        Assert.Equal(200, StandIn.Answers.Last(a => a.Path == "/v1/releases").Status);
    }

    [Fact]
    public async Task InstallResumesThePartialDownloadAndVerifiesTheStagedRelease()
    {
        using var api = new LauncherApi(StandIn.Server);
        api.SetSession(await api.Register(StandIn.Name("installer"), "secret", default));
        var release = ReleaseTrust.Verify((await api.Releases(default)).Releases[0]);
        var grant = await api.Download(release.Id, default);
        using (var http = new HttpClient())
        {
            var bytes = await http.GetByteArrayAsync(grant.Url);
            var downloads = Directory.CreateDirectory(Path.Combine(LauncherStorage.DataDirectory, "downloads")).FullName;
            // Integer division leaves the first half, for example 500 bytes of a 1001-byte
            // archive, under the name the downloader is expected to resume from.
            File.WriteAllBytes(Path.Combine(downloads, release.Sha256 + ".release.zip.partial"), bytes[..(bytes.Length / 2)]);
        }

        var zip = await ReleaseDownloader.Download(grant.Url, api.Server, release, null, default);
        // The service serves archives with range processing, so 206 shows only the missing bytes
        // were asked for.
        Assert.Equal(206, StandIn.Answers.Last(a => a.Path.StartsWith(LauncherProtocol.ReleaseArchivePath)).Status);
        var staging = Path.Combine(StandIn.Folder("game"), "staging");
        await ReleaseInstaller.Extract(zip, staging, release, default);
        // The publisher writes the same id into the manifest and the signed release, so a matching
        // ReleaseId ties the staged files to this release.
        Assert.Equal(release.Id, (await FileIntegrity.Verify(staging, release, default)).ReleaseId);
    }

    [Fact]
    public async Task PlayHandsTheSessionToTheGame()
    {
        using var api = new LauncherApi(StandIn.Server);
        var name = StandIn.Name("gamer");
        var session = await api.Register(name, "secret", default);
        api.SetSession(session);
        var signed = (await api.Releases(default)).Releases[0];
        var release = ReleaseTrust.Verify(signed);
        var zip = await ReleaseDownloader.Download((await api.Download(release.Id, default)).Url, api.Server, release, null, default);
        var game = new InstalledGame(StandIn.Folder("games"), signed);
        var directory = ReleaseInstaller.GameVersionDirectory(game.Root, release);
        await ReleaseInstaller.Extract(zip, directory, release, default);
        // A zip carries no exec bit here; on Windows the .exe needs none.
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(Path.Combine(directory, release.Executable), UnixFileMode.UserRead | UnixFileMode.UserExecute);

        var log = Path.Combine(StandIn.Folder("log"), "game.log");
        using var process = await GameStarter.Start(game, api.Server, session, default, log, headless: true);
        await process.WaitForExitAsync();
        Assert.Equal($"Received {name} from {api.Server}", File.ReadAllText(log).Trim());
    }

    [Fact]
    public async Task LauncherUpdateCheckVerifiesAndDownloadsTheNewerLauncher()
    {
        using var api = new LauncherApi(StandIn.Server);
        var bootstrap = await api.Bootstrap(default);
        var release = ReleaseTrust.Verify(bootstrap.Launcher);
        Assert.Equal("launcher", release.Kind);
        // With the service's default launcher version 1.0.1 the parts compare 1 = 1, 0 = 0, then 1
        // > 0, so Newer is true.
        Assert.True(ReleaseVersion.Newer(release.Version, "1.0.0"));
        // The URL is built by hand because the downloads route only grants game releases visible
        // to a session, and this client has none.
        var archive = await ReleaseDownloader.Download(api.Server + "/api/updater/download/" + release.Path, api.Server, release, null, default);
        Assert.Equal(release.Size, new FileInfo(archive).Length);
    }

    [Fact]
    public async Task LauncherFolderPassesItsOwnCheckWithNoRelease()
    {
        var folder = StandIn.Folder("launcher");
        File.WriteAllText(Path.Combine(folder, "TalnoVan.Launcher.Desktop.exe"), "launcher");
        Publisher.PrepareLauncher(folder, "1.0.0", "TalnoVan.Launcher.Desktop.exe");
        var manifest = await FileIntegrity.Verify(folder, null!, default);
        Assert.Equal(("launcher", "1.0.0"), (manifest.Kind, manifest.Version));

        // The uninstaller files the Updater carries over pass; other uncovered code does not.
        File.WriteAllText(Path.Combine(folder, "unins000.dat"), "uninstaller");
        await FileIntegrity.Verify(folder, null!, default);
        File.WriteAllText(Path.Combine(folder, "extra.dll"), "code");
        await Assert.ThrowsAsync<InstallationIntegrityException>(() => FileIntegrity.Verify(folder, null!, default));
    }

    [Fact]
    public void StoredGamesKeepOnlyVerifiedReleasesOfTheirChannel()
    {
        var live = new ReleaseDescriptor("game-live-2.0.0", "game", "live", "2.0.0", DateTimeOffset.UtcNow, "a.zip", 1, "00", "TalnoVanGame.exe", Protocol.Version);
        var signed = StandIn.Signed(live);
        var storage = new LauncherStorage();
        storage.SaveGames(new() { ["live"] = new("root", signed), ["beta"] = new("root", signed) });
        // The beta entry holds a live-channel release, so only the live key is kept.
        Assert.Equal(["live"], storage.LoadGames().Keys);
        // The payload stays but the signature belongs to a payload with Version "9", so it no
        // longer verifies.
        storage.SaveGames(new() { ["live"] = new("root", signed with { Signature = StandIn.Signed(live with { Version = "9" }).Signature }) });
        Assert.Empty(storage.LoadGames());
    }

    [Fact]
    public void UpdaterRefusesAGameReleaseAndRollsBackALauncherThatCannotStart()
    {
        var installation = StandIn.Folder("installed");
        File.WriteAllText(Path.Combine(installation, "kept.txt"), "kept");
        var game = new ReleaseDescriptor("game-live-3.0.0", "game", "live", "3.0.0", DateTimeOffset.UtcNow, "a.zip", 1, "00", "TalnoVanGame.exe", Protocol.Version);
        var recorded = Path.Combine(LauncherStorage.DataDirectory, Messages.ReleaseIdFileName());
        File.Delete(recorded);

        // Unsigned: refused before anything is read of the release, so no id is recorded.
        RunUpdater(new UpdateRequest(Environment.ProcessId, installation, "none.zip", StandIn.Signed(game) with { Payload = "{}" }));
        Assert.False(File.Exists(recorded));

        // A correctly signed game release gets far enough to have its id recorded, then is refused
        // with the invalid-release message.
        RunUpdater(new UpdateRequest(Environment.ProcessId, installation, "none.zip", StandIn.Signed(game)));
        Assert.Equal(game.Id, File.ReadAllText(recorded));
        Assert.Contains(Messages.InvalidReleaseMessage(), File.ReadAllText(Path.Combine(LauncherStorage.DataDirectory, Messages.ErrorLogFileName())));
        // Only kept.txt remains, and just one folder next to it starts with its name, so no moved
        // or extra copy was left behind.
        Assert.Equal([Path.Combine(installation, "kept.txt")], Directory.GetFileSystemEntries(installation));
        Assert.Single(Directory.GetDirectories(Path.GetDirectoryName(installation)!, Path.GetFileName(installation) + "*"));

        // The new launcher is swapped in but cannot start (an extracted file has no exec bit here),
        // so the old installation is put back and the release recorded as failed.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", StandIn.Root);
        var current = StandIn.Folder("current");
        var executable = Path.Combine(current, Messages.ExecutableFileName());
        File.WriteAllText(executable, "#!/bin/sh\n");
        File.SetUnixFileMode(executable, UnixFileMode.UserRead | UnixFileMode.UserExecute);
        var folder = StandIn.Folder("launcher-2.0.0");
        File.WriteAllText(Path.Combine(folder, "TalnoVan.Launcher.Desktop.exe"), "launcher 2.0.0");
        var archives = StandIn.Folder("archives");
        var signed = Publisher.Publish(folder, "launcher", "live", "2.0.0", "TalnoVan.Launcher.Desktop.exe", archives);
        var launcher = ReleaseTrust.Verify(signed);
        // The parent pid is the largest int, one no running process is expected to hold. The
        // archive is the zip that Publish wrote under archives.
        RunUpdater(new UpdateRequest(int.MaxValue, current, Path.Combine(archives, launcher.Path), signed));
        Assert.Equal("#!/bin/sh\n", File.ReadAllText(executable));
        Assert.Equal(launcher.Id, File.ReadAllText(recorded));
    }

    private static void RunUpdater(UpdateRequest request)
    {
        var path = Path.Combine(StandIn.Folder("update"), "update.json");
        File.WriteAllText(path, System.Text.Json.JsonSerializer.Serialize(request, Protocol.Json));
        // The Updater binary is looked for in the test's own output folder. Waiting for exit makes
        // each run finish before its assertions are checked.
        using var updater = Process.Start(LauncherUpdateProcess.StartInfo(AppContext.BaseDirectory, path))!;
        updater.WaitForExit();
    }
}
