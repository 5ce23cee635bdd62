/*
 * Starts the WPF launcher in one of two modes, chosen by a command-line argument. In health-check
 * mode it reads a signed job file, checks the job's nonce and expiry, verifies the installed files
 * against their manifest, and builds a main window to confirm that a named element exists. It then
 * writes a pass or fail result beside the job file and shuts down. A normal start runs the same
 * installation check, then takes a named mutex keyed by user name so a second start shows a
 * message and exits, and otherwise shows the main window.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using TalnoVan.Network;

namespace TalnoVan.Launcher.Desktop
{
    public partial class App : Application
    {
        /// <summary>
        /// Stays null when startup ends before the single-instance check.
        /// </summary>
        private Mutex? _mutex;

        protected override async void OnStartup(StartupEventArgs e)
        {
            var healthArg = e.Args.FirstOrDefault(a => a.StartsWith(LauncherMessages.HealthArgumentPrefix()));
            // Everything after the prefix of the matching argument is the job file path.
            var healthJobPath = healthArg?[LauncherMessages.HealthArgumentPrefix().Length..];
            try
            {
                if (healthJobPath is not null)
                {
                    // The size is checked before reading, so oversized files are never loaded.
                    if (new FileInfo(healthJobPath).Length > 16384) throw new IOException(LauncherMessages.InvalidHealthJobMessage());
                    var health = JsonSerializer.Deserialize<ReleaseHealthJob>(
                        ReleaseTrust.VerifyPayload(JsonSerializer.Deserialize<SignedRelease>(File.ReadAllBytes(healthJobPath), Protocol.Json)!, 16384),
                        Protocol.Json);
                    // The nonce must be 32 hex characters and the expiry between now and ten
                    // minutes ahead, so a job expiring in 15 minutes fails.
                    if (health?.Nonce?.Length != 32 || !health.Nonce.All(Uri.IsHexDigit) ||
                        health.ExpiresAt <= DateTimeOffset.UtcNow || health.ExpiresAt > DateTimeOffset.UtcNow.AddMinutes(10) || health.ExpectIntegrityFailure) throw new IOException(LauncherMessages.InvalidHealthJobMessage());
                    Environment.SetEnvironmentVariable(LauncherMessages.HealthEnvironmentVariable(), Path.Combine(Path.GetTempPath(), LauncherMessages.HealthTempFolderPrefix() + health.Nonce));
                }
                var manifest = await FileIntegrity.Verify(AppContext.BaseDirectory, null, default);
                // The version is compared in three parts, for example 1.4.2 from assembly version
                // 1.4.2.0.
                if (manifest.Kind != LauncherMessages.ExpectedManifestKind() || manifest.Version != typeof(App).Assembly.GetName().Version?.ToString(3)) throw new InstallationIntegrityException(LauncherMessages.InvalidInstallationMessage());
                if (healthJobPath is not null)
                {
                    var probe = new MainWindow();
                    if (probe.FindName(LauncherMessages.ProbeElementName()) is null) throw new IOException(LauncherMessages.ProbeFailedMessage());
                    probe.Close();
                    File.WriteAllText(healthJobPath + LauncherMessages.HealthResultSuffix(), LauncherMessages.HealthPassedResult());
                    Shutdown(0);
                    return;
                }
            }
            catch (Exception)
            {
                // Any failure, including a failed integrity check or probe, lands here and exits
                // with code 2.
                if (healthJobPath is not null) File.WriteAllText(healthJobPath + LauncherMessages.HealthResultSuffix(), LauncherMessages.HealthFailedResult());
                else MessageBox.Show(LauncherMessages.StartFailedMessage(), LauncherMessages.StartFailedCaption());
                Shutdown(2);
                return;
            }
            // createdNew is false when the mutex name is already taken for this user name.
            _mutex = new Mutex(true, LauncherMessages.MutexNamePrefix() + Environment.UserName, out var createdNew);
            if (!createdNew)
            {
                MessageBox.Show(LauncherMessages.AlreadyRunningMessage());
                Shutdown();
                return;
            }

            base.OnStartup(e);

            MainWindow = new MainWindow();
            MainWindow.Show();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            _mutex?.Dispose();
            base.OnExit(e);
        }
    }
}
