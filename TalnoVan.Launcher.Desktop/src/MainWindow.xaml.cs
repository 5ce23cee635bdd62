/*
 * Runs the launcher window. At load it confirms an update-restart marker, checks the server
 * bootstrap for a newer signed launcher, restores a saved session, and then polls every five
 * minutes. Signing in or registering stores the session and loads verified game releases into the
 * Versions list. RefreshAction sets the action button from the shared flags _busy, _playing and
 * _transfer and from the selected release. The button either starts an installed, verified release
 * after resuming the session, or downloads and installs it through a staging directory; a click
 * during a transfer cancels it. A newer launcher is handed to a helper process started from a copy
 * of the launcher, and then this process shuts down.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using Microsoft.Win32;
using Strings;
using TalnoVan.Network;

namespace TalnoVan.Launcher.Desktop;

public partial class MainWindow : Window
{
  /// <summary>
  /// Keeps only the part before '+', so "1.4.2+abc123" becomes "1.4.2". Without the attribute the
  /// version is "0.0.0".
  /// </summary>
  private static string CurrentVersion => typeof(MainWindow).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0] ?? "0.0.0";
  /// <summary>
  /// The server base comes from the TALNOVAN_SERVER environment variable when it is set, otherwise
  /// from a fixed default.
  /// </summary>
  private readonly LauncherApi _api = new(Environment.GetEnvironmentVariable("TALNOVAN_SERVER") ?? "https://203.0.113.10");
  private readonly LauncherStorage _storage = new();
  /// <summary>
  /// Cancelled when the window closes or a launcher update hands over. Every server call and the
  /// poll loop use its token, and several finally blocks check it so they leave the UI alone after
  /// shutdown.
  /// </summary>
  private readonly CancellationTokenSource _lifetime = new();
  /// <summary>
  /// Single-slot gate, so the startup check and a timed poll never run CheckVersions together.
  /// </summary>
  private readonly SemaphoreSlim _checks = new(1, 1);
  /// <summary>
  /// Installed games keyed by release channel. They are loaded at construction and saved after each
  /// install.
  /// </summary>
  private Dictionary<string, InstalledGame> _games;
  private AccountSession? _session;
  /// <summary>
  /// Non-null only while Install runs. While it is set, RefreshAction turns the action button into
  /// CANCEL.
  /// </summary>
  private CancellationTokenSource? _transfer;
  /// <summary>
  /// Set during sign-in, install, launch and launcher update. Together with _playing it locks the
  /// version list and the logout button.
  /// </summary>
  private bool _busy;
  private bool _playing;
  private bool _registrationEnabled;

  [DllImport("dwmapi.dll")] private static extern int DwmSetWindowAttribute(nint window, int attribute, ref int value, int size);

  public MainWindow()
  {
    InitializeComponent();
    _games = _storage.LoadGames();
    // Runs at SourceInitialized because the native window handle exists only from then on. It
    // passes the value 1, four bytes in size, to the DWM attribute call.
    SourceInitialized += (_, _) => { var dark = 1; DwmSetWindowAttribute(new WindowInteropHelper(this).Handle, 20, ref dark, 4); };
    LauncherVersionLabel.Text = "LAUNCHER V" + CurrentVersion;
    // The update marker is confirmed before any network work starts.
    Loaded += async (_, _) => { ConfirmUpdateStartup(); await Initialize(); };
    // Cancels any transfer and the lifetime token, which stops polling, pending requests and
    // WaitForGame.
    Closing += (_, _) =>
    {
      _transfer?.Cancel();
      _lifetime.Cancel();
    };
  }

  private void MinimizeClick(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
  private void CloseClick(object sender, RoutedEventArgs e) => Close();

  /// <summary>
  /// Writes the running version into the marker file only if the path after the argument prefix
  /// resolves directly inside the data directory and the file name has the marker-file prefix.
  /// Other paths, or no such argument, are ignored.
  /// </summary>
  private static void ConfirmUpdateStartup()
  {
    var marker = Environment.GetCommandLineArgs().FirstOrDefault(arg => arg.StartsWith(Messages.MarkerArgumentPrefix()));
    if (marker is null) return;
    var probe = Path.GetFullPath(marker[Messages.MarkerArgumentPrefix().Length..]);
    if (Path.GetDirectoryName(probe).Equals(Path.GetFullPath(LauncherStorage.DataDirectory), StringComparison.OrdinalIgnoreCase) &&
        Path.GetFileName(probe).StartsWith(Messages.MarkerFilePrefix()))
    {
      File.WriteAllText(probe, CurrentVersion);
    }
  }

  /// <summary>
  /// Login stays disabled until the version check and session restore finish. Only a 401 or 403 on
  /// resume discards the saved session; other errors reach ShowError and leave it stored. Polling
  /// starts afterwards whether or not these steps succeeded.
  /// </summary>
  private async Task Initialize()
  {
    LoginButton.IsEnabled = false;
    try
    {
      await CheckVersions();
      // A launcher update started by CheckVersions cancels _lifetime, so nothing more is done.
      if (_lifetime.IsCancellationRequested) return;
      var saved = _storage.LoadSession();
      if (saved is not null)
      {
        _api.SetSession(saved);
        try
        {
          var session = await _api.Resume(_lifetime.Token);
          await SignedIn(session);
        }
        catch (LauncherFault fault) when (fault.Status is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
        {
          _storage.SaveSession(null);
          _api.SetSession(null);
          Status.Text = fault.Message;
        }
      }
      // The sign-in prompt appears only when no session was saved; a rejected saved session leaves
      // the server's message in Status instead.
      if (_session is null && saved is null) Status.Text = "LOGIN TO ACCESS RELEASE CHANNELS";
    }
    catch (Exception error) { ShowError(error); }
    finally { LoginButton.IsEnabled = true; }
    // Fire-and-forget; PollVersions reports its own errors and ends quietly when _lifetime is
    // cancelled.
    _ = PollVersions();
  }

  private async Task PollVersions()
  {
    using var timer = new PeriodicTimer(TimeSpan.FromMinutes(5));
    try
    {
      while (await timer.WaitForNextTickAsync(_lifetime.Token))
      {
        // A tick during an action or a running game is skipped, not retried.
        if (_busy || _playing) continue;
        try { await CheckVersions(); }
        catch (Exception error) { ShowError(error); }
      }
    }
    catch (OperationCanceledException) { }
  }

  private async Task CheckVersions()
  {
    // A zero timeout returns false at once if another check holds the slot, so overlapping checks
    // are dropped instead of queued.
    if (!await _checks.WaitAsync(0, _lifetime.Token)) return;
    try
    {
      var bootstrap = await _api.Bootstrap(_lifetime.Token);
      _registrationEnabled = bootstrap.RegistrationEnabled;
      RegisterButton.IsEnabled = _registrationEnabled;
      RegisterButton.Content = bootstrap.RegistrationEnabled ? "REGISTER" : "REGISTRATION CLOSED";
      if (bootstrap.Launcher is not null)
      {
        // The offered launcher release must verify and be of kind "launcher"; otherwise the whole
        // check throws.
        var release = ReleaseTrust.Verify(bootstrap.Launcher);
        if (release.Kind != "launcher") throw new InvalidDataException("Server supplied a non-launcher release where the launcher release was expected.");
        var failedRelease = Path.Combine(LauncherStorage.DataDirectory, Messages.ReleaseIdFileName());
        // The Updater records the id of a release whose update failed in this file, so a release
        // already tried does not restart the update on every check.
        var alreadyFailed = File.Exists(failedRelease) && File.ReadAllText(failedRelease) == release.Id;
        // Updates only when the signed version is newer and its id differs from the recorded
        // failed id. After handing off, releases are not reloaded.
        if (ReleaseVersion.Newer(release.Version, CurrentVersion) && !alreadyFailed)
        {
          await UpdateLauncher(bootstrap.Launcher, release);
          return;
        }
      }
      // Game releases are refreshed only while signed in.
      if (_session is not null) await LoadReleases();
    }
    finally
    {
      _checks.Release();
    }
  }

  /// <summary>
  /// Verifies every signed release and rejects the whole list if any entry is not a game release,
  /// or is beta while the account lacks beta. The previously selected channel stays selected if it
  /// is still offered; otherwise the first entry is selected, or null for an empty list. With
  /// "beta" selected and [live, beta] returned, beta remains selected.
  /// </summary>
  private async Task LoadReleases()
  {
    var result = await _api.Releases(_lifetime.Token);
    var current = Versions.SelectedItem as ReleaseChoice;
    var choices = result.Releases.Select(signed => new ReleaseChoice(signed, ReleaseTrust.Verify(signed))).ToArray();
    if (choices.Any(choice => choice.Release.Kind != Releases.Game ||
      (choice.Release.Channel == "beta" && !result.BetaEnabled))) throw new InvalidDataException("Server supplied a release outside your account channel permissions.");
    Versions.ItemsSource = choices;
    Versions.SelectedItem = choices.FirstOrDefault(choice => choice.Release.Channel == current?.Release.Channel) ??
                            choices.FirstOrDefault();
    RefreshAction();
  }

  private async void LoginClick(object sender, RoutedEventArgs e) => await Authenticate(false);

  private async void RegisterClick(object sender, RoutedEventArgs e) => await Authenticate(true);

  private async void PasswordKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
  {
    if (e.Key == System.Windows.Input.Key.Enter)
    {
      e.Handled = true;
      await Authenticate(false);
    }
  }

  private async Task Authenticate(bool register)
  {
    // Ignores the request while busy, while login is disabled (as during Initialize), and for
    // registration while its button is disabled.
    if (_busy || !LoginButton.IsEnabled || register && !RegisterButton.IsEnabled) return;
    _busy = true;
    LoginButton.IsEnabled = RegisterButton.IsEnabled = false;
    Status.Text = "SIGNING IN...";
    try
    {
      var session = register ? await _api.Register(Username.Text.Trim(), Password.Password, _lifetime.Token)
                            : await _api.Login(Username.Text.Trim(), Password.Password, _lifetime.Token);
      // The password is cleared only after the server accepts it, so a failed attempt keeps it for
      // a retry.
      Password.Clear();
      await SignedIn(session);
    }
    catch (Exception error) { ShowError(error); }
    finally { _busy = false; LoginButton.IsEnabled = true; RegisterButton.IsEnabled = _registrationEnabled; RefreshAction(); }
  }

  /// <summary>
  /// Stores the session in the field, the API and storage before loading releases. If LoadReleases
  /// throws, the caller's ShowError reports it and the final status line is not written.
  /// </summary>
  private async Task SignedIn(AccountSession session)
  {
    _session = session;
    _api.SetSession(session);
    _storage.SaveSession(session);
    UserLabel.Text = session.Account.Username + (session.Account.BetaEnabled ? " · BETA" : " · LIVE");
    LogoutButton.Visibility = Controls.Visibility = Visibility.Visible;
    LoginPanel.Visibility = Visibility.Collapsed;
    Controls.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(350)));
    await LoadReleases();
    Status.Text = "ACCOUNT ACTIVE · CONTROLS UNLOCKED";
  }

  private async void LogoutClick(object sender, RoutedEventArgs e)
  {
    // Ignored while busy or playing. A failed server logout is reported, but local sign-out still
    // goes ahead.
    if (_busy || _playing) return;
    try { await _api.Logout(_lifetime.Token); }
    catch (Exception error) { ShowError(error); }
    _session = null;
    _storage.SaveSession(null);
    _api.SetSession(null);
    Controls.Visibility = LogoutButton.Visibility = Visibility.Collapsed;
    LoginPanel.Visibility = Visibility.Visible;
    UserLabel.Text = "SIGNED OUT";
  }

  private void VersionChanged(object sender, SelectionChangedEventArgs e) => RefreshAction();

  private void RefreshAction()
  {
    // Returns early if the action button has not been created yet.
    if (ActionButton is null) return;
    var choice = Versions.SelectedItem as ReleaseChoice;
    // Checks run in order: busy, playing, no selection, missing integrity hash, launcher too old,
    // then install state.
    Versions.IsEnabled = LogoutButton.IsEnabled = !_busy && !_playing;
    if (_busy)
    {
      // During a transfer the button stays enabled as CANCEL; other busy work shows a disabled
      // WORKING.
      ActionButton.IsEnabled = _transfer is not null;
      ActionButton.Content = _transfer is null ? "WORKING" : "CANCEL";
      return;
    }
    if (_playing) { ActionButton.IsEnabled = false; ActionButton.Content = "GAME RUNNING"; return; }
    ActionButton.IsEnabled = choice is not null;
    if (choice is null) { VersionStatus.Text = "NO AUTHORIZED RELEASE"; return; }
    if (string.IsNullOrEmpty(choice.Release.IntegritySha256))
    {
      ActionButton.IsEnabled = false;
      ActionButton.Content = "PATCH GENERATION";
      VersionStatus.Text = "SERVER IS GENERATING A VERIFIED PATCH";
      return;
    }
    if (ReleaseVersion.Newer(choice.Release.MinimumLauncher, CurrentVersion))
    {
      ActionButton.IsEnabled = false;
      VersionStatus.Text = "LAUNCHER UPDATE REQUIRED";
      return;
    }
    var installedCurrent = _games.TryGetValue(choice.Release.Channel, out var installed);
    // PLAY needs a stored entry for the channel whose signed release verifies to the selected id
    // and whose executable exists. An entry failing either test shows REPAIR, and no entry shows
    // INSTALL.
    var verified = installedCurrent && ReleaseTrust.Verify(installed!.Signed).Id == choice.Release.Id &&
                   File.Exists(Path.Combine(ReleaseInstaller.GameVersionDirectory(installed.Root, choice.Release), choice.Release.Executable));
    ActionButton.Content = verified ? "PLAY" : installedCurrent ? "REPAIR" : "INSTALL";
    VersionStatus.Text = verified ? "AUTHORIZED RELEASE VERIFIED" : installedCurrent ? "SELECTED RELEASE NEEDS INSTALLATION" : "INSTALLATION REQUIRED";
  }

  private async void ActionClick(object sender, RoutedEventArgs e)
  {
    // The button acts as cancel here; the cancelled Install throws, and the finally block below
    // resets state.
    if (_transfer is not null) { _transfer.Cancel(); return; }
    // Repeats the conditions RefreshAction uses to disable the button.
    if (_busy || _playing || Versions.SelectedItem is not ReleaseChoice choice ||
        string.IsNullOrEmpty(choice.Release.IntegritySha256) ||
        ReleaseVersion.Newer(choice.Release.MinimumLauncher, CurrentVersion)) return;
    _busy = true;
    RefreshAction();
    try
    {
      var installedCurrent = _games.TryGetValue(choice.Release.Channel, out var game);
      if (installedCurrent &&
          ReleaseTrust.Verify(game!.Signed).Id == choice.Release.Id &&
          File.Exists(Path.Combine(ReleaseInstaller.GameVersionDirectory(game.Root, choice.Release), choice.Release.Executable)))
      {
        Status.Text = "VERIFYING CHANNEL ACCESS...";
        // The session is resumed and saved before each launch, so the game is started with a fresh
        // one.
        _session = await _api.Resume(_lifetime.Token);
        _storage.SaveSession(_session);
        Process process;
        // If GameStarter reports changed files, the release is reinstalled into the same root and
        // started once more from the updated _games entry. A second failure goes to ShowError.
        try { process = await GameStarter.Start(game, _api.Server, _session, _lifetime.Token); }
        catch (InstallationIntegrityException)
        {
          Status.Text = "INSTALLED FILES CHANGED · REPAIRING...";
          await Install(choice, game.Root);
          game = _games[choice.Release.Channel];
          process = await GameStarter.Start(game, _api.Server, _session, _lifetime.Token);
        }
        // _playing is set before waiting starts, so the finally block's RefreshAction shows GAME
        // RUNNING.
        _playing = true;
        _ = WaitForGame(process);
        Status.Text = "GAME RUNNING · LAUNCHER SESSION STILL VALID";
        return;
      }

      // A repair reuses the recorded root. A fresh install asks for a folder, starting from the
      // default directory, which is created first. Closing the dialog returns, and the finally
      // block resets state.
      var root = game?.Root ?? LauncherStorage.DefaultGameDirectory;
      if (!installedCurrent)
      {
        Directory.CreateDirectory(root);
        var folders = new OpenFolderDialog { Title = "Choose installation folder", InitialDirectory = root, Multiselect = false };
        if (folders.ShowDialog(this) != true) return;
        root = folders.FolderName;
      }
      await Install(choice, root);
    }
    catch (Exception error) { ShowError(error); }
    finally
    {
      // Runs after play, install, cancel or error alike.
      _busy = false;
      _transfer?.Dispose();
      _transfer = null;
      Progress.Visibility = Visibility.Collapsed;
      RefreshAction();
    }
  }

  private async Task Install(ReleaseChoice choice, string root)
  {
    // Linked to _lifetime, so closing the window also cancels the transfer.
    _transfer = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
    RefreshAction();
    Progress.Visibility = Visibility.Visible;
    Progress.Value = 0;
    Status.Text = "DOWNLOADING AUTHENTICATED RELEASE...";
    // Created on the UI thread, so callbacks update controls there. p is a fraction: 0.42 shows as
    // 42 percent.
    var progress = new Progress<double>(p => { Progress.Value = p; VersionStatus.Text = $"DOWNLOADING {p:P0}"; });
    var ticket = await _api.Download(choice.Release.Id, _transfer.Token);
    var zip = await ReleaseDownloader.Download(ticket.Url, _api.Server, choice.Release, progress, _transfer.Token);
    Status.Text = "VERIFYING AND INSTALLING...";
    var target = ReleaseInstaller.GameVersionDirectory(root, choice.Release);
    // A unique staging directory beside the target keeps a half-extracted release out of the
    // version directory.
    var staging = target + ".staging-" + Guid.NewGuid().ToString("N");
    await Task.Run(async () =>
    {
      await ReleaseInstaller.Extract(zip, staging, choice.Release, _transfer.Token);
      string? backup = null;
      // The old version is moved aside rather than deleted; if moving staging into place fails,
      // the backup is moved back so the previous install survives, and once it succeeds the
      // backup is deleted.
      if (Directory.Exists(target)) { backup = target + ".replaced-" + Guid.NewGuid().ToString("N"); Directory.Move(target, backup); }
      try { Directory.Move(staging, target); }
      catch { if (backup is not null && !Directory.Exists(target)) Directory.Move(backup, target); throw; }
      if (backup is not null) Directory.Delete(backup, true);
    }, _transfer.Token);
    // The game is recorded and saved only after the move succeeded; the zip is deleted after that.
    _games[choice.Release.Channel] = new(root, choice.Signed);
    _storage.SaveGames(_games);
    File.Delete(zip);
    Status.Text = "INSTALLED · VERIFIED · READY TO PLAY";
  }

  private async Task WaitForGame(Process process)
  {
    // Cancellation ends the wait quietly. The process is disposed and _playing cleared in every
    // case, but the UI changes only if the window is still alive.
    try { await process.WaitForExitAsync(_lifetime.Token); }
    catch (OperationCanceledException) { }
    finally
    {
      process.Dispose(); _playing = false;
      if (!_lifetime.IsCancellationRequested) { RefreshAction(); Status.Text = "GAME CLOSED · SESSION CHECKED"; }
    }
  }

  /// <summary>
  /// Downloads the signed archive and copies the whole running launcher directory into a fresh
  /// helper folder under the data directory. It then writes update.json there with this process id,
  /// the install directory without a trailing separator, the archive path and the signed release.
  /// The helper starts from the copy, not from the install directory named in the request. Errors
  /// other than a declined prompt reach CheckVersions' caller.
  /// </summary>
  private async Task UpdateLauncher(SignedRelease signed, ReleaseDescriptor release)
  {
    try
    {
      _busy = true;
      LoginButton.IsEnabled = false;
      Progress.Visibility = Visibility.Visible;
      Status.Text = "DOWNLOADING SIGNED LAUNCHER UPDATE...";
      var archive = await ReleaseDownloader.Download(_api.Server + LauncherProtocol.ReleaseArchivePath + release.Path, _api.Server, release, new Progress<double>(p => Progress.Value = p), _lifetime.Token);
      var helper = Path.Combine(LauncherStorage.DataDirectory, "update-" + Guid.NewGuid().ToString("N"));
      Directory.CreateDirectory(helper);
      await Task.Run(() =>
      {
        foreach (var file in Directory.EnumerateFiles(AppContext.BaseDirectory, "*", SearchOption.AllDirectories))
        {
          var target = Path.Combine(helper, Path.GetRelativePath(AppContext.BaseDirectory, file));
          Directory.CreateDirectory(Path.GetDirectoryName(target)!);
          File.Copy(file, target);
        }
      });
      var requestPath = Path.Combine(helper, "update.json");
      File.WriteAllText(requestPath, JsonSerializer.Serialize(new UpdateRequest(Environment.ProcessId,
        AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar), archive, signed), Protocol.Json));
      var helperProcess = Process.Start(LauncherUpdateProcess.StartInfo(helper, requestPath)) ??
        throw new IOException("The launcher update helper did not start.");
      try
      {
        // Cancelling _lifetime first makes the finally block below skip its UI reset and stops
        // other pending work.
        _lifetime.Cancel();
        Application.Current.Shutdown();
      }
      finally
      {
        helperProcess.Dispose();
      }
    }
    catch (Win32Exception error) when (error.NativeErrorCode == 1223)
    {
      // The status text treats native error 1223 from starting the helper as a declined security
      // prompt; the launcher keeps running.
      Status.Text = "LAUNCHER UPDATE CANCELLED BY SECURITY PROMPT";
    }
    finally
    {
      // The UI is restored only when shutdown did not begin.
      if (!_lifetime.IsCancellationRequested)
      {
        _busy = false;
        LoginButton.IsEnabled = true;
        Progress.Visibility = Visibility.Collapsed;
        RefreshAction();
      }
    }
  }

  /// <summary>
  /// Cancellation and HTTP failures get fixed texts; any other error shows its own message.
  /// </summary>
  private void ShowError(Exception error) => Status.Text = error is OperationCanceledException ? "OPERATION CANCELLED" :
    error is HttpRequestException ? "SERVER CONNECTION FAILED" : error.Message;

  /// <summary>
  /// Pairs a signed release with its verified descriptor. ToString gives the list text: channel
  /// "beta" and version "2.1.0" show as "BETA · 2.1.0".
  /// </summary>
  private sealed record ReleaseChoice(SignedRelease Signed, ReleaseDescriptor Release)
  { public override string ToString() => Release.Channel.ToUpperInvariant() + " · " + Release.Version; }
}
