/*
 * Replaces a launcher installation with a verified release and puts the old one back if the new
 * launcher does not confirm itself. Main reads a JSON request named by its only argument, verifies
 * the release, checks that the installation lies under local application data, waits for the
 * launching process to exit, extracts the archive into a sibling staging folder and swaps folders
 * through a backup. The new executable gets a probe path and must write its version there; on
 * success the update time is recorded and the archive deleted. Any failure writes an error log and
 * the release id and restarts whatever executable the installation folder holds.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using Strings;
using TalnoVan.Launcher;
using TalnoVan.Network;

namespace Updater;

internal class SelfUpdater
{
    static async Task Main(string[] args)
    {
        // Declared outside the try so the catch block can act on whatever had been set before the
        // failure; a value still null skips the matching recovery step.
        string? installation = null;
        string? staging = null;
        string? releaseId = null;
        try
        {
            // Any other argument count ends at once, with no log and no restart.
            if (args.Length != 1)
            {
                return;
            }
            // A JSON null literal deserializes to null and is turned into an exception here;
            // malformed JSON throws and reaches the same catch block.
            UpdateRequest request = JsonSerializer.Deserialize<UpdateRequest>(
                File.ReadAllText(args[0]),
                Protocol.Json
            )
                ?? throw new InvalidDataException(Messages.MissingRequestMessage());
            ReleaseDescriptor descriptor = ReleaseTrust.Verify(request.Release);
            // Set only after Verify returns, so a release that fails verification leaves no
            // release id behind.
            releaseId = descriptor.Id;
            if (
                descriptor.Kind != Messages.ExpectedReleaseKind()
                || descriptor.Executable != Messages.ExecutableFileName()
            )
            {
                throw new InvalidDataException(Messages.InvalidReleaseMessage());
            }
            // Trimming the trailing separator makes later concatenations like installation plus a
            // suffix produce sibling folders, not children.
            installation = Path.GetFullPath(request.Installation).TrimEnd(Path.DirectorySeparatorChar);
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // The appended separator stops a folder whose name only starts with the app-data path
            // from matching, and requires the installation to sit strictly inside it.
            if (
                !installation.StartsWith(
                    Path.GetFullPath(appData)
                    + Path.DirectorySeparatorChar,
                    StringComparison.OrdinalIgnoreCase
                )
                || !File.Exists(Path.Combine(installation, descriptor.Executable))
                || (File.GetAttributes(installation) & FileAttributes.ReparsePoint) != 0
            )
            {
                throw new InvalidDataException(Messages.InvalidInstallationMessage());
            }
            LauncherUpdateProcess.ReleaseWorkingDirectory(installation);
            using CancellationTokenSource cancellation = new(TimeSpan.FromMinutes(2));
            try
            {
                using Process parent = Process.GetProcessById(request.ParentPid);
                if (
                    !string.Equals(
                        parent.MainModule?.FileName,
                        Path.Combine(installation, descriptor.Executable),
                        StringComparison.OrdinalIgnoreCase
                    )
                )
                {
                    throw new InvalidDataException(Messages.ParentMismatchMessage());
                }
                // The two-minute token also bounds extraction and the folder swap, so a long wait
                // here leaves less time for them.
                await parent.WaitForExitAsync(cancellation.Token);
            }
            catch (ArgumentException) { }
            staging = installation
                + Messages.StagingPrefix()
                + Guid.NewGuid().ToString(Messages.GuidFormat());
            await ReleaseInstaller.Extract(request.Archive, staging, descriptor, cancellation.Token);
            // Top-level files with the three extensions are copied from the old installation over
            // any same-named files from the archive, so local copies win.
            foreach (string file in Directory.EnumerateFiles(installation, Messages.FileSearchPattern(), SearchOption.TopDirectoryOnly))
            {
                string extension = Path.GetExtension(file).ToLowerInvariant();
                if (
                    extension == Messages.PrimaryExtension()
                    || extension == Messages.SecondaryExtension()
                    || extension == Messages.TertiaryExtension()
                )
                {
                    File.Copy(file, Path.Combine(staging, Path.GetFileName(file)), true);
                }
            }
            string backup =
                installation + Messages.BackupFolderMarker() + Guid.NewGuid().ToString(Messages.GuidFormat());
            // From here until the next move succeeds the installation path is empty; a failed
            // second move restores the backup with no token, since the shared one may have
            // expired, then rethrows to the outer catch.
            await LauncherUpdateProcess.MoveDirectory(installation, backup, cancellation.Token);
            try
            {
                await LauncherUpdateProcess.MoveDirectory(staging, installation, cancellation.Token);
            }
            catch (Exception)
            {
                await LauncherUpdateProcess.MoveDirectory(
                    backup,
                    installation,
                    CancellationToken.None
                );
                throw;
            }
            // A unique name per run, so a probe left by an earlier attempt can never confirm this
            // one.
            string probe =
                Path.Combine(
                    LauncherStorage.DataDirectory,
                    Messages.MarkerFilePrefix() + Guid.NewGuid().ToString(Messages.GuidFormat())
                );
            ProcessStartInfo startInfo =
                new(Path.Combine(installation, descriptor.Executable))
                {
                    UseShellExecute = false,
                    WorkingDirectory = installation,
                };
            startInfo.ArgumentList.Add(Messages.MarkerArgumentPrefix() + probe);
            // A new launcher that cannot be started is rolled back like one that never confirms.
            Process? started = null;
            // Kept so the rollback exception carries the start error as its inner exception.
            Exception? startFailure = null;
            try
            {
                started =
                    Process.Start(startInfo)
                    ?? throw new IOException(Messages.ProcessStartFailedMessage());
            }
            catch (Exception exception)
            {
                startFailure = exception;
            }
            using Process? updated = started;
            // Stays false when the process never started, because the loop condition fails for a
            // null process.
            bool healthy = false;
            // 180 polls at 250 ms allow about 45 seconds, without the shared timeout; the loop also
            // ends early if the new process exits.
            for (int attempt = 0;
                attempt < 180 && updated is { HasExited: false };
                attempt++)
            {
                // The first read decides: a file whose content does not match, even if only partly
                // written, ends the loop with healthy false.
                if (File.Exists(probe))
                {
                    healthy = File.ReadAllText(probe) == descriptor.Version;
                    break;
                }
                await Task.Delay(250);
            }

            if (!healthy)
            {
                if (updated is { HasExited: false })
                {
                    // Waiting for exit after Kill gives the process time to release its files
                    // before its folder is moved.
                    updated.Kill();
                    await updated.WaitForExitAsync(CancellationToken.None);
                }
                // The rejected release is moved to its own uniquely named folder before the old
                // one is put back; neither waits on the shared timeout, which may have expired.
                await LauncherUpdateProcess.MoveDirectory(
                    installation,
                    installation + Messages.OldFolderSuffix() + Guid.NewGuid().ToString(Messages.GuidFormat()),
                    CancellationToken.None
                );
                await LauncherUpdateProcess.MoveDirectory(
                    backup,
                    installation,
                    CancellationToken.None
                );
                // The outer catch then logs, records the release id and relaunches the restored
                // old executable.
                throw new IOException(Messages.RollbackFailedMessage(), startFailure);
            }
            File.Delete(probe);
            // Clears a release id that an earlier failed run wrote in the catch block below.
            File.Delete(Path.Combine(LauncherStorage.DataDirectory, Messages.ReleaseIdFileName()));
            // The line holds the UTC time, a separator and the version; the time uses the default,
            // culture-dependent DateTimeOffset format.
            File.WriteAllText(
                Path.Combine(LauncherStorage.DataDirectory, Messages.LastUpdateFileName()),
                DateTimeOffset.UtcNow + Messages.LastUpdateSeparator() + descriptor.Version
            );
            File.Delete(request.Archive);
        }
        catch (Exception exception)
        {
            // Creating the folder first lets logging work when the data directory does not exist
            // yet; an exception here escapes Main.
            Directory.CreateDirectory(LauncherStorage.DataDirectory);
            File.WriteAllText(
                Path.Combine(LauncherStorage.DataDirectory, Messages.ErrorLogFileName()),
                exception.ToString()
            );
            if (releaseId != null)
            {
                File.WriteAllText(
                    Path.Combine(LauncherStorage.DataDirectory, Messages.ReleaseIdFileName()),
                    releaseId
                );
            }
            // Uses the fixed executable name because the descriptor may never have been read;
            // after a rollback this restarts the old launcher.
            if (
                installation != null
                && Directory.Exists(installation)
                && File.Exists(Path.Combine(installation, Messages.ExecutableFileName()))
            )
            {
                Process.Start(
                    new ProcessStartInfo(Path.Combine(installation, Messages.ExecutableFileName()))
                    {
                        UseShellExecute = true,
                    }
                );
            }
        }
    }
}
