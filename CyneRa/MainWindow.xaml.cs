/*
 * A WPF launcher window that reads the local game installation, fetches the latest release
 * manifest for the configured channel, and then installs, repairs or launches the game. Every user
 * action, timer refresh and smoke-test hook goes through Run, which allows one operation at a
 * time, owns the cancellation source, turns failures into status text, and re-inspects after
 * errors. Inspect fills local and Check fills remote, and Controls derives every button label and
 * enabled state from those two fields plus busy and gameRunning. A launched game is watched by
 * WaitForGame, which refreshes on exit or, if an operation is running, sets refreshPending so
 * Run's finally does it. Closing during an operation is vetoed and cancelled, and Run calls Close
 * again once that operation unwinds.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Ixrezo.Distribution;
using System.Windows.Threading;

namespace CyneRa;

public partial class MainWindow : Window
{
    /// <summary>
    /// Polls every two seconds so that a game started or stopped outside the launcher is noticed.
    /// </summary>
    private readonly DispatcherTimer monitor = new() { Interval = TimeSpan.FromSeconds(2) };

    private LauncherSettings settings;
    private Installer installer;
    private LocalInstallation? local;
    private ReleaseManifest? remote;
    /// <summary>
    /// busy keeps Run from overlapping, closing records a close request that waits for the current
    /// operation, and refreshPending asks Run's finally to re-inspect after a game exit that
    /// happened mid-operation.
    /// </summary>
    private bool busy, closing, gameRunning, refreshPending;
    /// <summary>
    /// Non-null only while Run executes an action; CancelClick and OnClosing cancel through it.
    /// </summary>
    private CancellationTokenSource? cancellation;
    /// <summary>
    /// Set by Play and cleared by WaitForGame only when that same process exits, which also pauses
    /// the timer's external-process polling.
    /// </summary>
    private Process? launched;
    private Task? gameExitTask;

    public MainWindow()
    {
        InitializeComponent();
        // Load can return usable settings together with a warning, which is shown in both text
        // fields.
        settings = LauncherSettings.Load(out var warning);
        installer = new Installer(settings.InstallPath);
        if (warning is not null) { MessageText.Text = warning; OperationText.Text = warning; }
        Loaded += async (_, _) =>
        {
            if (App.SmokeConfig is not null) await UiSmoke.Run(this, App.SmokeConfig);
            else await Run(async ct => { await Inspect(ct); if (settings.AutomaticChecks) await Check(ct); });
        };
        Closing += OnClosing;
        monitor.Tick += async (_, _) =>
        {
            // Re-inspects only when the observed running state differs from gameRunning, so a
            // steady state costs one process check per tick.
            if (!busy && local?.Manifest is not null && launched is null &&
                GameProcess.IsRunning(installer.Content, local.Manifest) != gameRunning)
                await Run(Inspect);
        };
        monitor.Start();
        Closed += (_, _) => monitor.Stop();
    }

    /// <summary>
    /// Compares release ids, not versions, so any differing id counts as an update, including an
    /// older release; with nothing installed, any fetched release qualifies.
    /// </summary>
    private bool UpdateAvailable => remote is not null && local?.Manifest?.ReleaseId != remote.ReleaseId;
    public bool Busy => busy;
    public string CurrentStatus => StatusText.Text;
    public string CurrentVersion => local?.Manifest?.Version ?? "Not installed";

    private void Controls()
    {
        // Priority is RUNNING, then INSTALL or UPDATE when the remote id differs, then PLAY,
        // REPAIR or INSTALL by local state; a valid install with a newer remote shows UPDATE and
        // also reveals PlayInstalledButton.
        PrimaryButton.Content = gameRunning ? "RUNNING" : UpdateAvailable && remote is not null ? local?.Manifest is null ? "INSTALL" : "UPDATE"
            : local?.Valid == true ? "PLAY" : local?.Manifest is not null ? "REPAIR" : "INSTALL";
        PrimaryButton.IsEnabled = !busy && !gameRunning;
        PlayInstalledButton.Visibility = UpdateAvailable && local?.Valid == true ? Visibility.Visible : Visibility.Collapsed;
        PlayInstalledButton.IsEnabled = !busy && !gameRunning;
        // The chained assignment gives all three buttons !busy; the next line narrows Verify
        // further.
        CheckButton.IsEnabled = VerifyButton.IsEnabled = SettingsButton.IsEnabled = !busy;
        VerifyButton.IsEnabled = VerifyButton.IsEnabled && local?.Manifest is not null && !gameRunning;
        FolderButton.IsEnabled = !busy && Directory.Exists(installer.Content);
        InstalledText.Text = local?.Manifest is null ? "Not installed" : "Installed  ·  " + local.Manifest.Version;
        AvailableText.Text = remote is null ? "Channel  ·  " + settings.Channel
            : remote.ReleaseId == local?.Manifest?.ReleaseId ? "Latest release installed" : "Available  ·  " + remote.Version + "  /  " + remote.Channel;
    }

    private async Task Inspect(CancellationToken ct)
    {
        // Runs on the thread pool, and after the await the fields and controls are set back on the
        // UI thread.
        local = await Task.Run(() => installer.InspectAsync(false, ct), ct);
        gameRunning = local.Manifest is not null && GameProcess.IsRunning(installer.Content, local.Manifest);
        if (gameRunning) StatusText.Text = "Ixrezo is running";
        else if (local.Manifest is null) StatusText.Text = "Not installed";
        else if (!local.Valid) { StatusText.Text = "Repair required"; MessageText.Text = "Managed game files are missing or damaged. Use Verify / Repair."; }
        else StatusText.Text = "Ready to play";
        Controls();
    }

    /// <summary>
    /// Check stores the channel's latest manifest in remote; network, I/O and data errors become a
    /// "Server unavailable" status instead of propagating.
    /// </summary>
    private async Task Check(CancellationToken ct)
    {
        StatusText.Text = "Checking for updates"; Progress.IsIndeterminate = true;
        try
        {
            using var client = new ReleaseClient(settings.ServerUrl, settings.Transport);
            remote = await client.LatestAsync(settings.Channel, ct);
            // A version is treated as immutable: installed 1.2 with release id A versus a source
            // offering 1.2 with id B throws, is caught below, and clears remote.
            if (local?.Manifest is not null && remote.Channel == local.Manifest.Channel &&
                remote.Version == local.Manifest.Version && remote.ReleaseId != local.Manifest.ReleaseId)
                throw new InvalidDataException("This version changed on the source. Immutable releases require a distinct revision.");
            StatusText.Text = UpdateAvailable ? local?.Manifest is null ? "Ready to install" : "Update available"
                : local?.Valid == true ? "Up to date" : "Repair required";
            MessageText.Text = UpdateAvailable
                ? "A complete release manifest is available from your configured source. Game files are verified during installation."
                : local?.Valid == true ? "You can play now, including while the release source is offline."
                : "Verify / Repair can restore missing or changed files.";
            // A running game overrides the status texts chosen above.
            if (gameRunning)
            {
                StatusText.Text = "Ixrezo is running";
                MessageText.Text = UpdateAvailable ? "Update available. Close Ixrezo before installing." : "Installed game is running. Updates remain disabled until it exits.";
            }
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException or InvalidDataException or OperationCanceledException)
        {
            // Real cancellation is rethrown so Run shows "Download cancelled"; a cancellation
            // exception without a cancelled token is handled like an unreachable server.
            if (ct.IsCancellationRequested) throw;
            remote = null; AppLog.Write(exception); StatusText.Text = "Server unavailable";
            var detail = DistributionErrors.Describe(exception);
            MessageText.Text = local?.Valid == true ? "Unable to check for updates. " + detail + " You can still play your installed version."
                : detail + " Check the release source and channel in Settings.";
        }
        finally { Progress.IsIndeterminate = false; Controls(); }
    }

    /// <summary>
    /// Returns at once while busy, so overlapping clicks or ticks are dropped, not queued.
    /// </summary>
    private async Task Run(Func<CancellationToken, Task> action)
    {
        if (busy) return;
        busy = true; cancellation = new CancellationTokenSource(); Controls();
        try { await action(cancellation.Token); }
        catch (OperationCanceledException)
        {
            StatusText.Text = "Download cancelled";
            MessageText.Text = "The installed game was preserved. Verified downloads can resume next time.";
            // Passing true lets Inspect's fresh status replace "Download cancelled"; the failure
            // path passes false to keep "Operation failed".
            await SafeInspect(true);
        }
        catch (Exception exception)
        {
            AppLog.Write(exception); StatusText.Text = "Operation failed"; MessageText.Text = DistributionErrors.Describe(exception);
            await SafeInspect(false);
            // Appended only when the re-inspection found a valid installation.
            if (local?.Valid == true) MessageText.Text += " The previous valid installation remains playable.";
        }
        finally
        {
            busy = false; cancellation.Dispose(); cancellation = null;
            Progress.IsIndeterminate = false; CancelButton.Visibility = Visibility.Collapsed; Controls();
            // busy is false by now, so the deferred Close passes OnClosing; the pending refresh
            // starts a new Run without awaiting it.
            if (closing) Close();
            else if (refreshPending) { refreshPending = false; _ = Run(Inspect); }
        }
    }

    /// <summary>
    /// Never throws; on failure local becomes null, so Controls shows the not-installed state.
    /// </summary>
    private async Task SafeInspect(bool status = true)
    {
        var previous = StatusText.Text;
        try { await Inspect(CancellationToken.None); }
        catch (Exception exception) { AppLog.Write(exception); local = null; }
        if (!status) StatusText.Text = previous;
    }

    private async Task Install(CancellationToken ct)
    {
        // Check swallows its own failures and leaves remote null, so the second test ends quietly
        // with Check's error message displayed.
        if (remote is null) await Check(ct);
        if (remote is null) return;
        // A downgrade needs an explicit Yes; any other answer returns before any file is touched.
        if (local?.Manifest is not null && ReleaseTransitions.IsDowngrade(local.Manifest, remote) &&
            MessageBox.Show(this, $"The selected channel offers {remote.Version}, older than installed {local.Manifest.Version}. Install it while retaining a recovery backup?",
                "Confirm version rollback", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        { MessageText.Text = "Older release was not installed. Your current game was retained."; return; }
        using var client = new ReleaseClient(settings.ServerUrl, settings.Transport);
        CancelButton.Visibility = Visibility.Visible; CancelButton.IsEnabled = true;
        // Progress<T> created on the UI thread posts callbacks back to it, so this handler can
        // update controls while ApplyAsync runs on the pool.
        var progress = new Progress<InstallProgress>(value =>
        {
            // The phase comes from the operation text prefix; other operations show "Preparing
            // update" while cancellable and "Installing" once they are not.
            StatusText.Text = value.Operation.StartsWith("Downloading", StringComparison.Ordinal) ? "Downloading"
                : value.Operation.StartsWith("Verifying", StringComparison.Ordinal) ? "Verifying" : value.CanCancel ? "Preparing update" : "Installing";
            OperationText.Text = value.Operation; Progress.Value = value.Percentage;
            BytesText.Text = $"{value.Percentage:F1}%  ·  received {Bytes(value.NetworkBytes)}  ·  {Bytes(value.TotalBytes)} required" + (value.BytesPerSecond > 0 ? "  ·  " + Bytes((long)value.BytesPerSecond) + "/s" : "");
            CancelButton.IsEnabled = value.CanCancel;
        });
        var result = await Task.Run(() => installer.ApplyAsync(remote, client, progress, ct), ct);
        // Re-inspects so Controls reflects the new release; the lines below then overwrite
        // Inspect's status text.
        await Inspect(ct);
        StatusText.Text = "Ready to play";
        MessageText.Text = $"Installed {result.Manifest.Version}. Downloaded {result.DownloadedFiles} changed/missing files." +
            (result.BackupPath is null ? "" : " Previous installation retained for recovery.");
        OperationText.Text = "Complete"; Progress.Value = 100;
    }

    private async Task Repair(CancellationToken ct)
    {
        StatusText.Text = "Verifying installed files"; Progress.IsIndeterminate = true;
        using var client = new ReleaseClient(settings.ServerUrl, settings.Transport);
        // Uses true where Inspect uses false; a valid result returns without downloading anything.
        var current = await Task.Run(() => installer.InspectAsync(true, ct), ct);
        if (current.Valid) { local = current; StatusText.Text = "Verification complete"; MessageText.Text = "Every managed file matches its installed release. No download needed."; return; }
        // Without an installed manifest there is nothing to repair against; Run's general handler
        // reports this.
        if (current.Manifest is null) throw new IOException("Ixrezo is not installed.");
        Progress.IsIndeterminate = false; CancelButton.Visibility = Visibility.Visible;
        var progress = new Progress<InstallProgress>(p => { OperationText.Text = p.Operation; Progress.Value = p.Percentage; BytesText.Text = $"{p.Percentage:F1}%  ·  received {Bytes(p.NetworkBytes)}"; CancelButton.IsEnabled = p.CanCancel; });
        // Reapplies the installed manifest rather than remote, so a repair restores the current
        // release instead of updating it.
        await Task.Run(() => installer.ApplyAsync(current.Manifest, client, progress, ct), ct);
        await Inspect(ct); StatusText.Text = "Repair complete"; MessageText.Text = "Missing or damaged managed files were restored. Unrelated user files were preserved.";
    }

    private async Task Play(CancellationToken ct)
    {
        // Once the launch returns, gameRunning is set directly instead of waiting for the polling
        // timer.
        launched = await Task.Run(() => installer.LaunchAsync(ct), ct);
        gameRunning = true;
        StatusText.Text = "Ixrezo is running";
        MessageText.Text = "Updates are disabled until the game exits.";
        Controls();
        if (settings.MinimizeOnPlay) WindowState = WindowState.Minimized;
        // Not awaited, so Run completes and busy clears while the game keeps running; the task is
        // kept for SmokeCloseGame.
        gameExitTask = WaitForGame(launched);
    }

    private async Task WaitForGame(Process process)
    {
        try
        {
            await process.WaitForExitAsync();
            if (!closing)
            {
                gameRunning = false;
                // An operation started after launch still holds busy, so the refresh is deferred
                // to its finally.
                if (busy) refreshPending = true;
                else await Run(Inspect);
                Controls();
            }
        }
        catch (Exception exception) { AppLog.Write(exception); }
        finally
        {
            process.Dispose();
            // A later launch may have replaced launched, and that reference must stay.
            if (ReferenceEquals(launched, process)) launched = null;
        }
    }

    /// <summary>
    /// Mirrors Controls: Play when valid with no update, Repair when installed but invalid with no
    /// update, otherwise Install, which covers both updates and first installs.
    /// </summary>
    private async void PrimaryClick(object sender, RoutedEventArgs e) => await Run(async ct =>
    {
        if (local?.Valid == true && !UpdateAvailable) await Play(ct);
        else if (local?.Manifest is not null && local.Valid == false && !UpdateAvailable) await Repair(ct);
        else await Install(ct);
    });
    private async void PlayInstalledClick(object sender, RoutedEventArgs e) => await Run(Play);
    private async void CheckClick(object sender, RoutedEventArgs e) => await Run(async ct => { await Inspect(ct); await Check(ct); });
    private async void VerifyClick(object sender, RoutedEventArgs e) => await Run(Repair);
    /// <summary>
    /// Only signals the token; the operation ends through Run's cancellation handler.
    /// </summary>
    private void CancelClick(object sender, RoutedEventArgs e) => cancellation?.Cancel();

    private void SettingsClick(object sender, RoutedEventArgs e)
    {
        var dialog = new SettingsWindow(settings) { Owner = this };
        if (dialog.ShowDialog() == true)
        {
            // Rebuilds the installer for the new path and clears remote because the server or
            // channel may have changed; SettingsButton is disabled while busy.
            settings = dialog.Result; installer = new Installer(settings.InstallPath); remote = null;
            _ = Run(async ct => { await Inspect(ct); if (settings.AutomaticChecks) await Check(ct); });
        }
    }

    private void FolderClick(object sender, RoutedEventArgs e)
    {
        // With UseShellExecute false, ArgumentList passes the folder as one argument even if it
        // contains spaces.
        if (Directory.Exists(installer.Content)) Process.Start(new ProcessStartInfo("explorer.exe") { ArgumentList = { installer.Content }, UseShellExecute = false });
    }

    private void ExitClick(object sender, RoutedEventArgs e) => Close();

    private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (!busy) return;
        // Cancels the running operation; Run's finally calls Close again once it unwinds.
        e.Cancel = true; closing = true; cancellation?.Cancel();
        MessageText.Text = "Finishing or cancelling the safe installation before closing…";
    }

    /// <summary>
    /// Binary units: 1536 gives "1.5 KiB" and 5368709120 gives "5.00 GiB".
    /// </summary>
    private static string Bytes(long count) => count switch { < 1024 => count + " B", < 1024 * 1024 => $"{count / 1024.0:F1} KiB", < 1024L * 1024 * 1024 => $"{count / 1048576.0:F1} MiB", _ => $"{count / 1073741824.0:F2} GiB" };

    internal async Task SmokeConfigure(LauncherSettings value)
    {
        // Validates before the installer is rebuilt, so invalid settings throw before any
        // inspection.
        settings = value; settings.Validate(); installer = new Installer(settings.InstallPath);
        await Run(async ct => { await Inspect(ct); await Check(ct); });
    }
    internal Task SmokeInstall() => Run(Install);
    internal Task SmokeRepair() => Run(Repair);
    internal Task SmokePlay() => Run(Play);
    internal Task SmokeCheck() => Run(async ct => { await Inspect(ct); await Check(ct); });
    internal string GameFolder => installer.Content;
    internal LauncherSettings SmokeSettings => settings;
    internal bool SmokeGameRunning => gameRunning;
    internal async Task SmokeCloseGame()
    {
        var process = launched;
        if (process is null) return;
        if (!process.HasExited)
        {
            // A false result from CloseMainWindow is turned into an IOException for the smoke run.
            if (!process.CloseMainWindow()) throw new IOException("Game window did not accept close.");
            // WaitAsync throws TimeoutException if the game has not exited within ten seconds.
            await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(10));
        }
        // Also waits for WaitForGame's post-exit refresh, so later smoke checks see the updated
        // state.
        if (gameExitTask is not null) await gameExitTask.WaitAsync(TimeSpan.FromSeconds(15));
    }
    internal void SmokeKillOwnedGame()
    {
        var process = launched;
        // Kills the whole process tree; WaitForGame then sees the exit and refreshes.
        if (process is not null && !process.HasExited) process.Kill(entireProcessTree: true);
    }
}
