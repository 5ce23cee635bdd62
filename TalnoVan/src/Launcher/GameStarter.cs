/*
 * Verifies a signed game release and its files, starts the game executable with the server and a
 * pipe name as arguments, and then sends the session over that pipe as JSON. The pipe is created
 * before the process starts, so its server end already exists when the game looks for it. The game
 * has 90 seconds to connect. If it fails to connect in time, or the handoff fails, the process is
 * killed.
 */
using TalnoVan.Network;
using System.Diagnostics;
using System.IO.Pipes;
using System.Text.Json;

namespace TalnoVan.Launcher;

public static class GameStarter
{
    public static async Task<Process> Start(
        InstalledGame game, string server, AccountSession session, CancellationToken ct, string logFile = null, bool headless = false)
    {
        // The verified release descriptor gives the version directory and executable name used
        // below.
        var release = ReleaseTrust.Verify(game.Signed);
        var releaseDirectory = ReleaseInstaller.GameVersionDirectory(game.Root, release);
        var executable = Path.Combine(releaseDirectory, release.Executable);
        if (!File.Exists(executable)) throw new IOException("launch.repair");
        // Every listed file is hashed before anything is executed, so a changed installation
        // throws here and no process starts.
        await FileIntegrity.Verify(releaseDirectory, release, ct);
        // A new GUID for each launch gives every launch its own pipe name.
        var pipeName = "TalnoVan-" + Guid.NewGuid();
        // An outbound-only pipe with one instance, limited by CurrentUserOnly to clients running
        // as the same user.
        using var pipe = new NamedPipeServerStream(
            pipeName, PipeDirection.Out, 1, PipeTransmissionMode.Byte,
            PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
        var startInfo = new ProcessStartInfo(executable)
        {
            WorkingDirectory = Path.GetDirectoryName(executable)!,
            UseShellExecute = false
        };
        // These credentials are never inherited or placed on the command line.
        foreach (var secret in new[] {
            "WCT_ACCOUNT_EMAIL", "WCT_REGISTERED_EMAIL", "WCT_SESSION",
            "WCT_SESSION_REVOCATION_TOKEN", "WCT_VERIFICATION_TOKEN",
            "WCT_VERIFICATION_CODE", "WCT_VERIFICATION_CODE_MAC",
            "WCT_CONFIRMED_EMAIL", "WCT_CHALLENGE" })
            startInfo.Environment.Remove(secret);
        if (headless) { startInfo.RedirectStandardOutput = startInfo.RedirectStandardError = true;
            startInfo.CreateNoWindow = true; }
        if (headless) startInfo.ArgumentList.Add("--headless");
        if (logFile is not null) { startInfo.ArgumentList.Add("--log"); startInfo.ArgumentList.Add(logFile); }
        // ArgumentList passes each argument separately, and the session itself travels only
        // through the pipe.
        startInfo.ArgumentList.Add("--wct-handoff");
        startInfo.ArgumentList.Add("--wct-server=" + server);
        startInfo.ArgumentList.Add("--wct-handoff-pipe=" + pipeName);
        var process = Process.Start(startInfo) ?? throw new IOException("launch.start");

        // The linked token ends the wait on caller cancellation or after 90 seconds, whichever
        // comes first.
        using var pipeDeadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        pipeDeadline.CancelAfter(TimeSpan.FromSeconds(90));
        try
        {
            await pipe.WaitForConnectionAsync(pipeDeadline.Token);
            var handoff = JsonSerializer.SerializeToUtf8Bytes(
                new LauncherHandoff(server, session), Protocol.Json);
            await pipe.WriteAsync(handoff, pipeDeadline.Token);
            await pipe.FlushAsync(pipeDeadline.Token);
            return process;
        }
        catch
        {
            // Any failure here, including the timeout, kills and disposes the started game before
            // rethrowing, so no game is left running without a session.
            if (!process.HasExited) process.Kill();
            process.Dispose();
            throw;
        }
    }
}
