/*
 * Checks the local mod folder against the server, downloads pending files and launches Arma 3,
 * either after a sync or directly on the vanilla channel. RunCheckAsync, RunDownloadAsync and
 * RunPlayAsync share _isSyncRunning as a re-entry guard and keep the latest analysis in
 * _pendingSync. A separate download therefore needs a prior check: RunDownloadAsync returns at
 * once while _pendingSync is null. The non-vanilla paths first pass EnsureSyncPreconditionsAsync
 * and then feed orchestrator progress into UpdateCheckProgress or UpdateProgress. Status text goes
 * through SetStatusBar into fields that ApplyStatusBarPresentation renders, and button enablement
 * is recomputed from the shared gate flags in ApplyPlaySyncButtonState.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RalleVex.Launcher.Models;
using RalleVex.Launcher.Services;
using RalleVex.Core.Models;
using RalleVex.Core.Services;
using Microsoft.Win32;
using WpfListBox = System.Windows.Controls.ListBox;

namespace RalleVex.Launcher;

public partial class MainWindow
{
    /// <summary>
    /// Runs only the analysis, without downloading, and is the only sync path that creates a
    /// cancellation source; the result stays in _pendingSync for a later RunDownloadAsync.
    /// </summary>
    private async Task RunCheckAsync()
    {
        // The vanilla channel has no mods to check, so the check does nothing there.
        if (IsVanillaChannel())
        {
            return;
        }

        // The running flag is tested first so that, through short-circuiting, a click during an
        // active sync returns silently instead of showing precondition dialogs.
        if (_isSyncRunning || !await EnsureSyncPreconditionsAsync(launchAfterSync: false))
        {
            return;
        }

        _isSyncRunning = true;
        _isCheckRunning = true;
        _checkCancellation = new CancellationTokenSource();
        SyncOnlyButton.Content = "PRÜFEN BEENDEN";
        // Passing checkRunning: true keeps SyncOnlyButton enabled in ApplyPlaySyncButtonState even
        // though the base state is disabled, while PlayButton stays disabled.
        SetSyncUiEnabled(false, checkRunning: true);
        ShowSyncProgressView();
        ProgressTitleTextBlock.Text = "Manifest wird geprüft...";
        SetStatusBar("Manifest-Prüfung läuft...");
        // Clearing the remembered phase makes UpdateCheckProgress log the first phase of this run,
        // even when it equals the last phase of the previous run.
        _lastLoggedSyncPhase = null;
        LogLauncherAccess(LauncherAccessRemarks.ModSyncCheck(GetLauncherChannel()));
        LauncherSessionLog.Action("ModSync", $"Prüfung gestartet · Kanal {GetLauncherChannel()}");

        try
        {
            // Progress<T> posts reports to the synchronization context it was created on, so
            // UpdateCheckProgress runs on the UI thread and may touch controls.
            var progress = new Progress<SyncCheckProgressReport>(UpdateCheckProgress);
            _pendingSync = await _modSyncOrchestrator.AnalyzeAsync(_settings, progress, _checkCancellation.Token);
            UpdateSyncSummary(_pendingSync);
            ShowSyncResultView(_pendingSync);
            LauncherSessionLog.LogSyncAnalysis("Prüfung abgeschlossen", _pendingSync, GetLauncherChannel().ToString());

            // The outcome sets _awaitingDownload, which changes the button label and also keeps
            // SyncOnlyButton enabled in ApplyPlaySyncButtonState.
            if (_pendingSync.AlreadyUpToDate)
            {
                _awaitingDownload = false;
                SyncOnlyButton.Content = "PRÜFEN";
                SetStatusBar("Alle Daten validiert, bereit zum Spielen.", StatusBarTone.Success);
            }
            else
            {
                _awaitingDownload = true;
                SyncOnlyButton.Content = "DOWNLOAD";
                SetStatusBar(BuildPendingStatusText(_pendingSync), StatusBarTone.Warning);
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation is reported with the default neutral tone, which
            // ApplyStatusBarPresentation hides, unlike the Attention tone used for other failures.
            ResetSyncState();
            SetStatusBar("Prüfung abgebrochen.");
            LauncherSessionLog.Warn("ModSync", "Prüfung vom Benutzer abgebrochen.");
        }
        catch (Exception ex)
        {
            ResetSyncState();
            SetStatusBar("Prüfung fehlgeschlagen.", StatusBarTone.Attention);
            LauncherSessionLog.Exception("ModSync-Prüfung", ex);
            MessageBox.Show(SyncErrorMessageHelper.ToUserMessage(ex), "RalleVex Hub", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // The finally block runs after success, cancellation and failure alike, so the flags
            // are cleared and the buttons re-enabled in every outcome.
            _checkCancellation?.Dispose();
            _checkCancellation = null;
            _isCheckRunning = false;
            _isSyncRunning = false;
            SetSyncUiEnabled(true);
        }
    }

    /// <summary>
    /// Downloads whatever the stored analysis lists. It is stopped through a SyncSessionControl
    /// rather than a token, and with launchAfterSync the preconditions also demand a valid Arma
    /// path.
    /// </summary>
    private async Task RunDownloadAsync(bool launchAfterSync)
    {
        if (_isSyncRunning || _pendingSync is null || !await EnsureSyncPreconditionsAsync(launchAfterSync))
        {
            return;
        }

        _isSyncRunning = true;
        _downloadSession = new SyncSessionControl();
        SetSyncUiEnabled(false);
        ShowSyncProgressView(downloadActive: true);
        // Enabled explicitly here because SetSyncUiEnabled only drives the play and sync buttons.
        StopDownloadButton.IsEnabled = true;
        ProgressTitleTextBlock.Text = "Downloads laufen...";
        SetStatusBar("Download laeuft...");
        ApplyChannelTheme();
        LogLauncherAccess(LauncherAccessRemarks.ModDownload(GetLauncherChannel()));
        LauncherSessionLog.Action("ModSync", $"Download gestartet · Kanal {GetLauncherChannel()} · {BuildPendingStatusText(_pendingSync)}");

        try
        {
            var progress = new Progress<SyncProgressReport>(UpdateProgress);
            var result = await _modSyncOrchestrator.DownloadAsync(_settings, _pendingSync, progress, _downloadSession);
            SetDownloadWorkspaceVisible(false);

            // After a stop, the folder is analysed again so the summary reflects the partly
            // downloaded state. This second analysis has no cancellation token and runs while
            // _isSyncRunning is still true.
            if (result.WasStopped)
            {
                LauncherSessionLog.Warn("ModSync", "Download gestoppt: " + result.StatusMessage);
                var checkProgress = new Progress<SyncCheckProgressReport>(UpdateCheckProgress);
                _pendingSync = await _modSyncOrchestrator.AnalyzeAsync(_settings, checkProgress);
                ShowSyncResultView(_pendingSync);
                // If the stop came after the last file, the new analysis reports up to date:
                // _awaitingDownload becomes false, the label returns to PRÜFEN and the tone is
                // Success.
                _awaitingDownload = !_pendingSync.AlreadyUpToDate;
                SyncOnlyButton.Content = _awaitingDownload ? "DOWNLOAD" : "PRÜFEN";
                SetStatusBar(result.StatusMessage, _pendingSync.AlreadyUpToDate ? StatusBarTone.Success : StatusBarTone.Warning);
            }
            else
            {
                ResetSyncState();
                SetStatusBar(result.StatusMessage, StatusBarTone.Success);
                LauncherSessionLog.Info("ModSync", "Download abgeschlossen: " + result.StatusMessage);
            }

            // The game starts only after a download that was not stopped; an exception thrown by
            // Launch ends in the catch below with the download failure status.
            if (launchAfterSync && !result.WasStopped)
            {
                LauncherSessionLog.Action("Arma", $"Start nach Sync · Kanal {GetLauncherChannel()}");
                _arma3Service.Launch(
                    _settings.Arma3ExePath,
                    _settings.ModsDirectory,
                    _settings.IncludeOptionalMod,
                    LaunchParametersBuilder.BuildParameterString(_settings));
                LogLauncherAccess(LauncherAccessRemarks.ArmaLaunch(GetLauncherChannel()));
                LogLauncherHardwareOnLaunch();
                ExitAfterArmaLaunch();
            }
        }
        catch (Exception ex)
        {
            SetDownloadWorkspaceVisible(false);
            SetStatusBar("Download fehlgeschlagen.", StatusBarTone.Attention);
            LauncherSessionLog.Exception("ModSync-Download", ex);
            MessageBox.Show(SyncErrorMessageHelper.ToUserMessage(ex), "RalleVex Hub", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            _downloadSession = null;
            _isSyncRunning = false;
            // When the launch path has set _isExitingAfterArmaLaunch, the buttons are left
            // disabled after Arma has been started.
            if (!_isExitingAfterArmaLaunch)
            {
                SetSyncUiEnabled(true);
            }
        }
    }

    /// <summary>
    /// Combines check, optional download and launch in one pass. The vanilla channel is diverted
    /// before the running guard, so the vanilla launch does not consult _isSyncRunning.
    /// </summary>
    private async Task RunPlayAsync()
    {
        if (IsVanillaChannel())
        {
            await RunVanillaPlayAsync();
            return;
        }

        if (_isSyncRunning || !await EnsureSyncPreconditionsAsync(launchAfterSync: true))
        {
            return;
        }

        _isSyncRunning = true;
        SetSyncUiEnabled(false);
        ShowSyncProgressView();
        ApplyChannelTheme();
        // The session is created before the analysis so it already exists when DownloadAsync needs
        // it; it is cleared again in the finally block.
        _downloadSession = new SyncSessionControl();
        LauncherSessionLog.Action("Spielen", $"Prüfen und Spielen gestartet · Kanal {GetLauncherChannel()}");

        try
        {
            var checkProgress = new Progress<SyncCheckProgressReport>(UpdateCheckProgress);
            ProgressTitleTextBlock.Text = "Manifest wird geprüft...";
            LogLauncherAccess(LauncherAccessRemarks.ModSyncCheck(GetLauncherChannel()));
            // This analysis runs without a cancellation token, unlike the one in RunCheckAsync.
            _pendingSync = await _modSyncOrchestrator.AnalyzeAsync(_settings, checkProgress);
            LauncherSessionLog.LogSyncAnalysis("SPIELEN-Prüfung", _pendingSync, GetLauncherChannel().ToString());

            // When the analysis reports up to date, the download is skipped and control goes
            // straight to the launch below.
            if (!_pendingSync.AlreadyUpToDate)
            {
                ShowSyncProgressView(downloadActive: true);
                ProgressTitleTextBlock.Text = "Downloads laufen...";
                LogLauncherAccess(LauncherAccessRemarks.ModDownload(GetLauncherChannel()));
                var syncProgress = new Progress<SyncProgressReport>(UpdateProgress);
                var result = await _modSyncOrchestrator.DownloadAsync(_settings, _pendingSync, syncProgress, _downloadSession);
                // As in RunDownloadAsync, the game starts only after a complete download.
                if (result.WasStopped)
                {
                    ResetSyncState();
                    SetStatusBar(result.StatusMessage, StatusBarTone.Warning);
                    // Returning inside try still runs the finally block, which releases the
                    // running flag and re-enables the buttons.
                    return;
                }
            }

            SetDownloadWorkspaceVisible(false);
            ResetSyncState();
            SetStatusBar("Alle Daten validiert, bereit zum Spielen.", StatusBarTone.Success);

            _arma3Service.Launch(
                _settings.Arma3ExePath,
                _settings.ModsDirectory,
                _settings.IncludeOptionalMod,
                LaunchParametersBuilder.BuildParameterString(_settings));
            LauncherSessionLog.Action("Arma", $"Gestartet nach SPIELEN · Kanal {GetLauncherChannel()}");
            LogLauncherAccess(LauncherAccessRemarks.ArmaLaunch(GetLauncherChannel()));
            LogLauncherHardwareOnLaunch();
            ExitAfterArmaLaunch();
        }
        catch (Exception ex)
        {
            SetDownloadWorkspaceVisible(false);
            SetStatusBar("Synchronisation fehlgeschlagen.", StatusBarTone.Attention);
            LauncherSessionLog.Exception("SPIELEN-Sync", ex);
            MessageBox.Show(SyncErrorMessageHelper.ToUserMessage(ex), "RalleVex Hub", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            _downloadSession = null;
            _isSyncRunning = false;
            if (!_isExitingAfterArmaLaunch)
            {
                SetSyncUiEnabled(true);
            }
        }
    }

    /// <summary>
    /// Starts the game without any sync, running flag or progress view, and reports errors with the
    /// raw exception message instead of SyncErrorMessageHelper.
    /// </summary>
    private async Task RunVanillaPlayAsync()
    {
        if (!await EnsureVanillaLaunchPreconditionsAsync())
        {
            return;
        }

        try
        {
            LauncherSessionLog.Action("Arma", "Vanilla-Start");
            _arma3Service.LaunchVanilla(_settings.Arma3ExePath, LaunchParametersBuilder.BuildParameterString(_settings));
            LogLauncherAccess(LauncherAccessRemarks.ArmaLaunch(LauncherChannel.Vanilla));
            LogLauncherHardwareOnLaunch();
            ExitAfterArmaLaunch();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "RalleVex Hub", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Nutzungsbedingungen noch nicht akzeptiert (Gate sichtbar) oder abgelehnt — Mods/Arma nicht startbar.
    /// </summary>
    private bool IsEulaBlockingUsage()
    {
        // Either the pending acceptance gate or a rejection blocks all sync and launch actions.
        return _isEulaGateActive || _isEulaRejectedBlocking;
    }

    /// <summary>
    /// Returns true after showing a warning when usage is blocked, so callers can simply bail out.
    /// When both flags are set, the rejection text wins.
    /// </summary>
    private bool TryWarnEulaBlockingUsage()
    {
        if (!IsEulaBlockingUsage())
        {
            return false;
        }

        const string msgReject =
            "Die Nutzungsbedingungen wurden abgelehnt. Bitte schließe den Launcher vollständig und starte ihn neu.";
        const string msgAccept =
            "Bitte akzeptiere zuerst die Nutzungsbedingungen, um RalleVex nutzen zu können.";

        var text = _isEulaRejectedBlocking ? msgReject : msgAccept;
        MessageBox.Show(text, "RalleVex Hub", MessageBoxButton.OK, MessageBoxImage.Warning);
        return true;
    }

    /// <summary>
    /// Checks, in order, the terms gate, the control-panel gate, a running Arma instance and the
    /// executable path; the first failing check shows one dialog and stops. The work is synchronous
    /// and wrapped in Task.FromResult.
    /// </summary>
    private Task<bool> EnsureVanillaLaunchPreconditionsAsync()
    {
        if (TryWarnEulaBlockingUsage())
        {
            return Task.FromResult(false);
        }

        if (IsUcpGateBlockingLauncher())
        {
            MessageBox.Show(
                "Die Control-Panel-Authentifizierung ist noch nicht abgeschlossen. Bitte bestätige den Hinweis mit „Verstanden, trotzdem weiter“ oder schließe die Registrierung ab.",
                "RalleVex Hub",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return Task.FromResult(false);
        }

        if (_isArma3RunningCached)
        {
            MessageBox.Show("Arma 3 laeuft bereits. Bitte beende das Spiel, bevor du erneut startest.", "RalleVex Launcher", MessageBoxButton.OK, MessageBoxImage.Warning);
            return Task.FromResult(false);
        }

        // A path that normalizes to blank counts as missing, so nothing is launched.
        if (string.IsNullOrWhiteSpace(_arma3Service.NormalizeLaunchExePath(_settings.Arma3ExePath)))
        {
            MessageBox.Show("Bitte zuerst in den Einstellungen den Pfad zu arma3battleye.exe festlegen.", "RalleVex Launcher", MessageBoxButton.OK, MessageBoxImage.Warning);
            return Task.FromResult(false);
        }

        return Task.FromResult(true);
    }

    /// <summary>
    /// Uses the same order as the vanilla checks but additionally requires a mods directory. The
    /// executable path is checked only when a launch follows, so a check-only sync works without
    /// it.
    /// </summary>
    private async Task<bool> EnsureSyncPreconditionsAsync(bool launchAfterSync)
    {
        if (TryWarnEulaBlockingUsage())
        {
            return false;
        }

        if (IsUcpGateBlockingLauncher())
        {
            MessageBox.Show(
                "Bitte bestätige den Hinweis zur Control-Panel-Authentifizierung mit „Verstanden, trotzdem weiter“ oder schließe die Registrierung ab.",
                "RalleVex Hub",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return false;
        }

        if (_isArma3RunningCached)
        {
            MessageBox.Show("Arma 3 laeuft bereits. Bitte beende das Spiel, bevor Mods synchronisiert werden.", "RalleVex Launcher", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        if (string.IsNullOrWhiteSpace(_settings.ModsDirectory))
        {
            MessageBox.Show("Bitte zuerst in den Einstellungen den Mod-Ordner festlegen.", "RalleVex Launcher", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        if (launchAfterSync && string.IsNullOrWhiteSpace(_arma3Service.NormalizeLaunchExePath(_settings.Arma3ExePath)))
        {
            MessageBox.Show("Arma 3 (arma3battleye.exe) wurde nicht gefunden. Bitte den Pfad in den Einstellungen festlegen.", "RalleVex Launcher", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        // Gives the async method an await; the method still completes synchronously.
        await Task.CompletedTask;
        return true;
    }

    /// <summary>
    /// Clears the chart host before adding a new chart, so repeated checks replace the chart
    /// instead of stacking charts.
    /// </summary>
    private void UpdateSyncSummary(SyncAnalysisResult analysis)
    {
        var palette = GetCurrentPalette();
        SyncSummaryPanel.Visibility = Visibility.Visible;
        SyncResultChartHost.Children.Clear();
        SyncResultChartHost.Children.Add(SyncResultChartUi.Build(analysis, palette));

        if (analysis.AlreadyUpToDate)
        {
            SyncResultHeadlineTextBlock.Text = "Bereit zum Spielen";
            SyncResultHeadlineTextBlock.Foreground = new SolidColorBrush(Color.FromRgb(124, 255, 154));
            SyncSummaryPanel.BorderBrush = new SolidColorBrush(Color.FromRgb(52, 140, 86));
            SyncSummaryPanel.Background = new SolidColorBrush(Color.FromArgb(56, 28, 72, 46));
            SyncSummaryTextBlock.Visibility = Visibility.Collapsed;
        }
        else
        {
            // With 3 pending files the headline reads "3 Download(s) · " plus the formatted bytes.
            // When nothing is pending but the folder is still not up to date, it shows the orphan
            // deletion count instead.
            SyncResultHeadlineTextBlock.Text = analysis.PendingCount > 0
                ? $"{analysis.PendingCount} Download(s) · {FormatBytes(analysis.PendingBytes)}"
                : $"{analysis.OrphanCount} Löschung(en)";
            SyncResultHeadlineTextBlock.Foreground = new SolidColorBrush(Color.FromRgb(255, 196, 120));
            SyncSummaryPanel.BorderBrush = new SolidColorBrush(Color.FromRgb(180, 110, 40));
            SyncSummaryPanel.Background = new SolidColorBrush(Color.FromArgb(56, 72, 46, 16));
            SyncSummaryTextBlock.Visibility = Visibility.Collapsed;
        }

        SyncSummaryPillBorder.Visibility = Visibility.Collapsed;

        // The toggle appears when there is anything to download or delete. Each new analysis
        // starts with the details collapsed and the toggle unchecked.
        var hasPendingFiles = analysis.PendingCount > 0 || analysis.OrphanCount > 0;
        SyncDetailsToggle.Visibility = hasPendingFiles ? Visibility.Visible : Visibility.Collapsed;
        SyncPendingDetailsHost.Visibility = Visibility.Collapsed;
        SyncDetailsToggle.IsChecked = false;
        SyncDetailsToggle.Content = "Details anzeigen";

        RefreshPendingDetailsPanel(analysis);
    }

    /// <summary>
    /// Rebuilds the details list from scratch and leaves it empty when there are neither downloads
    /// nor orphans.
    /// </summary>
    private void RefreshPendingDetailsPanel(SyncAnalysisResult analysis)
    {
        var palette = GetCurrentPalette();
        SyncPendingDetailsPanel.Children.Clear();

        if (analysis.PendingCount == 0 && analysis.OrphanCount == 0)
        {
            return;
        }

        SyncPendingDetailsPanel.Children.Add(SyncPendingDetailsUi.Build(analysis, palette));
    }

    /// <summary>
    /// Picks the text by priority. With 2 pending and 5 orphans it names both plus the bytes; with
    /// 0 pending and 4 orphans it names only the orphan removal; otherwise it names the downloads,
    /// even "0 Download(s)" if both counts are zero but the folder is not up to date.
    /// </summary>
    private static string BuildPendingStatusText(SyncAnalysisResult analysis)
    {
        if (analysis.AlreadyUpToDate)
        {
            return "Bereit zum Spielen.";
        }

        if (analysis.PendingCount > 0 && analysis.OrphanCount > 0)
        {
            return $"{analysis.PendingCount} Download(s), {analysis.OrphanCount} Löschung(en) · {FormatBytes(analysis.PendingBytes)}";
        }

        if (analysis.OrphanCount > 0)
        {
            return $"{analysis.OrphanCount} verwaiste Datei(en) entfernen";
        }

        return $"{analysis.PendingCount} Download(s) · {FormatBytes(analysis.PendingBytes)}";
    }

    private void SyncDetailsToggle_Click(object sender, RoutedEventArgs e)
    {
        // IsChecked is a nullable bool, so only an explicit true counts as visible.
        var visible = SyncDetailsToggle.IsChecked == true;
        LauncherSessionLog.ButtonClick(nameof(SyncDetailsToggle), visible ? "einblenden" : "ausblenden");
        SyncPendingDetailsHost.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        SyncDetailsToggle.Content = visible ? "Details ausblenden" : "Details anzeigen";
    }

    /// <summary>
    /// Stores the requested state in fields so that ApplyPlaySyncButtonState can be rerun later,
    /// when a gate flag changes, without losing it.
    /// </summary>
    private void SetSyncUiEnabled(bool enabled, bool checkRunning = false)
    {
        _playSyncBaseEnabled = enabled;
        _playSyncCheckRunning = checkRunning;
        ApplyPlaySyncButtonState();
    }

    private void ApplyPlaySyncButtonState()
    {
        // Any single gate blocks both buttons, regardless of the requested base state.
        var playSyncBlocked = IsUcpGateBlockingLauncher()
            || _isEulaGateActive
            || _isEulaRejectedBlocking
            || _isMandatoryUpdateActive
            || _isArma3RunningCached;
        var playSyncEnabled = _playSyncBaseEnabled && !playSyncBlocked;
        var isVanilla = IsVanillaChannel();

        // Play stays disabled during a check, even if nothing else blocks it.
        PlayButton.IsEnabled = playSyncEnabled && !_playSyncCheckRunning;
        // On vanilla the sync button is always off. Otherwise a running check or a pending
        // download enables it even while the base state is off or a gate flag is set.
        SyncOnlyButton.IsEnabled = isVanilla
            ? false
            : ((playSyncEnabled && _playSyncBaseEnabled) || _playSyncCheckRunning || _awaitingDownload);
        UpdateModChannelLockState();
    }

    private void UpdateCheckProgress(SyncCheckProgressReport report)
    {
        // Logs only when the phase changes, so the many per-file reports of one phase produce a
        // single log line.
        if (!string.Equals(_lastLoggedSyncPhase, report.Phase, StringComparison.Ordinal))
        {
            _lastLoggedSyncPhase = report.Phase;
            LauncherSessionLog.LogSyncProgress($"Prüf-Phase {report.Phase}: {report.Message} ({report.CheckedEntries}/{report.TotalEntries})");
        }

        SetStopDownloadButtonVisible(false);
        // Example: 150 of 600 entries checked gives 25%. With no total, the bar shows 100 only in
        // the "Done" phase and 0 otherwise; clamping keeps overshooting counts within 0 to 100.
        var percent = report.TotalEntries > 0
            ? report.CheckedEntries * 100d / report.TotalEntries
            : (report.Phase == "Done" ? 100 : 0);

        DownloadProgressBar.Value = Math.Clamp(percent, 0, 100);
        ProgressPercentTextBlock.Text = $"{Math.Clamp(percent, 0, 100):0}%";
        DownloadWorkerPanel.Visibility = Visibility.Collapsed;
        ProgressBytesTextBlock.Text = report.TotalEntries > 0
            ? $"{report.CheckedEntries}/{report.TotalEntries} geprüft"
            : "Vorbereitung...";
        // Manifest, Orphan and Done have fixed texts, and every other phase is treated as file
        // checking with running counts.
        ProgressSpeedTextBlock.Text = report.Phase switch
        {
            "Manifest" => "Manifest wird geladen",
            "Orphan" => "Verwaiste Dateien",
            "Done" => "Abgeschlossen",
            _ => $"{report.UpToDateCount} ok · {report.PendingCount} offen"
        };
        ProgressPhaseTextBlock.Text = report.Phase switch
        {
            "Manifest" => "Server-Manifest",
            "Orphan" => "Aufräumen prüfen",
            "Done" => "Fertig",
            _ => "Signatur-Prüfung"
        };
        ProgressConnectionsTextBlock.Text = report.Message;
        ProgressLimitHintTextBlock.Visibility = Visibility.Collapsed;
        ProgressCurrentFileTextBlock.Text = ShortenPath(report.CurrentFile);
        ProgressTitleTextBlock.Text = report.Phase switch
        {
            "Manifest" => "Manifest wird geladen...",
            "Orphan" => "Verwaiste Dateien werden gesucht...",
            "Done" => "Prüfung abgeschlossen",
            _ => "Manifest wird geprüft..."
        };
        SetStatusBar(report.Message);
    }

    /// <summary>
    /// Paths up to 72 characters, and null or blank ones, pass through unchanged. Longer paths keep
    /// their last 69 characters behind "...", so a 100-character path becomes 72 characters ending
    /// with the same file name.
    /// </summary>
    private static string ShortenPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || path.Length <= 72)
        {
            return path;
        }

        return "..." + path[^69..];
    }

    /// <summary>
    /// On vanilla the bar is hidden and the stored text and tone are left as they were.
    /// </summary>
    private void SetStatusBar(string text, StatusBarTone tone = StatusBarTone.Neutral)
    {
        if (IsVanillaChannel())
        {
            StatusBarBorder.Visibility = Visibility.Collapsed;
            return;
        }

        _statusBarText = text;
        _statusBarTone = tone;
        ApplyStatusBarPresentation();
    }

    /// <summary>
    /// The neutral tone collapses the bar but still writes the text, so the text block stays
    /// current while hidden.
    /// </summary>
    private void ApplyStatusBarPresentation()
    {
        if (_statusBarTone == StatusBarTone.Neutral)
        {
            StatusBarBorder.Visibility = Visibility.Collapsed;
            StatusBarTextBlock.Text = _statusBarText;
            return;
        }

        var palette = GetCurrentPalette();
        StatusBarBorder.Visibility = Visibility.Visible;
        StatusBarTextBlock.Text = _statusBarText;
        StatusBarTextBlock.FontSize = 12.5;
        StatusBarTextBlock.FontWeight = FontWeights.Normal;
        StatusBarBorder.BorderThickness = new Thickness(1);
        StatusBarBorder.Padding = new Thickness(10, 6, 10, 6);
        StatusBarBorder.CornerRadius = new CornerRadius(8);

        // Neutral never reaches this switch because of the early return; the default branch resets
        // the styling for any other unlisted tone value.
        switch (_statusBarTone)
        {
            case StatusBarTone.Success:
                StatusBarTextBlock.Foreground = new SolidColorBrush(Color.FromRgb(110, 210, 140));
                StatusBarBorder.Background = new SolidColorBrush(Color.FromArgb(28, 56, 150, 90));
                StatusBarBorder.BorderBrush = new SolidColorBrush(Color.FromArgb(60, 56, 150, 90));
                break;
            case StatusBarTone.Warning:
                StatusBarTextBlock.Foreground = new SolidColorBrush(Color.FromRgb(215, 175, 85));
                StatusBarBorder.Background = new SolidColorBrush(Color.FromArgb(26, 170, 120, 30));
                StatusBarBorder.BorderBrush = new SolidColorBrush(Color.FromArgb(55, 170, 120, 30));
                break;
            case StatusBarTone.Attention:
                StatusBarTextBlock.Foreground = new SolidColorBrush(Color.FromRgb(215, 115, 115));
                StatusBarBorder.Background = new SolidColorBrush(Color.FromArgb(22, 170, 55, 55));
                StatusBarBorder.BorderBrush = new SolidColorBrush(Color.FromArgb(50, 170, 55, 55));
                break;
            default:
                StatusBarTextBlock.Foreground = new SolidColorBrush(palette.TextSecondary);
                StatusBarBorder.Background = System.Windows.Media.Brushes.Transparent;
                StatusBarBorder.BorderBrush = System.Windows.Media.Brushes.Transparent;
                StatusBarBorder.BorderThickness = new Thickness(0);
                StatusBarBorder.Padding = new Thickness(0);
                StatusBarBorder.CornerRadius = new CornerRadius(0);
                break;
        }
    }
}
