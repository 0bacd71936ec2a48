/*
 * Drives the launcher's sign-in gating: local consent to the terms and privacy texts, restoring a
 * stored Steam session, a server-side EULA record and a platform user check against the control
 * panel. RunStartupSteamSignInFlowAsync restores a stored session and hands it to
 * ShowMainPanelAsync. That method checks local consent, then the EULA service, then
 * ContinueSignedInStartupAsync, which runs the platform check and applies its result. Each gate
 * shows an overlay and sets a flag, and ApplyLauncherLockVisuals reads all those flags together to
 * blur and disable the main content. Log uploads start without being awaited, swallow their own
 * errors and run only once local consent exists.
 */
using System;
using System.Diagnostics;
using System.Management;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using RalleVex.Core;
using RalleVex.Launcher.Models;
using RalleVex.Launcher.Services;
using Microsoft.Web.WebView2.Core;

namespace RalleVex.Launcher;

public partial class MainWindow
{
    /// <summary>
    /// Applies one platform check result. An allowed result lifts the gate and enables the Online
    /// tab. A refused result makes the gate active; if the warning was dismissed earlier (the flag
    /// survives until the gate is lifted), only the reduced warning UI appears and sync stays
    /// usable, otherwise sync is disabled. The Online tab stays disabled in both refused cases.
    /// </summary>
    private void ApplyPlatformUserGate(PlatformUserGateResult gateResult, SteamAuthResult steamUser)
    {
        if (gateResult.IsAllowed)
        {
            HideUcpGateOverlay();
            ApplyUcpHubTabAccess(allowed: true);
            SetStatusBar("Bitte Mod-Daten prüfen.", StatusBarTone.Attention);
            SetSyncUiEnabled(true);
            return;
        }

        _isUcpGateActive = true;
        if (_ucpGateWarningDismissed)
            ApplyUcpGateDismissedUi();
        else
            ShowUcpGateOverlay(gateResult, steamUser);

        ApplyUcpHubTabAccess(allowed: false);

        if (!_ucpGateWarningDismissed)
        {
            SetStatusBar("Control-Panel-Authentifizierung ausstehend.", StatusBarTone.Attention);
            SetSyncUiEnabled(false);
        }
        else
            SetSyncUiEnabled(true);

        // The mod channel lock and the play/sync button depend on the gate flags set above, so
        // they are refreshed last.
        UpdateModChannelLockState();
        ApplyPlaySyncButtonState();
    }

    /// <summary>
    /// Fills the overlay with the user's persona name and the check's message. ErrorDetail is
    /// appended after a blank line only when the check itself failed and the detail is not blank.
    /// </summary>
    private void ShowUcpGateOverlay(PlatformUserGateResult gateResult, SteamAuthResult steamUser)
    {
        UcpGateOverlay.Visibility = Visibility.Visible;
        UcpGateMessagePanel.Visibility = Visibility.Visible;
        UcpGateTitleTextBlock.Text = $"Hallo, {steamUser.PersonaName}!";
        UcpGateSubtitleTextBlock.Text =
            "Für den vollen Zugang auf RalleVex ist eine Authentifizierung über unser Control-Panel erforderlich. " +
            "Du kannst Mod-Daten prüfen, herunterladen und nach Bestätigung auch auf dem Server spielen.";
        UcpGateReasonTextBlock.Text = gateResult.CheckFailed && !string.IsNullOrWhiteSpace(gateResult.ErrorDetail)
            ? $"{gateResult.UserMessage}\n\n{gateResult.ErrorDetail}"
            : gateResult.UserMessage;
        UcpGateSupportTextBlock.Text = "Bei Problemen bitte im Discord-Support der Community melden.";
        // The control panel opens by itself only on the first gate display; this flag is never
        // cleared here, so later displays rely on the open-panel button.
        if (!_ucpGateBrowserOpenedForSession)
        {
            _ucpGateBrowserOpenedForSession = true;
            OpenControlPanelInBrowser();
            UcpGateBrowserHintTextBlock.Text = "Das Control-Panel wurde automatisch im Browser geöffnet. Bitte schließe dort die Authentifizierung ab.";
            UcpGateBrowserHintTextBlock.Visibility = Visibility.Visible;
        }

        // IsUcpGateBlockingLauncher is true at this point because the caller set _isUcpGateActive
        // and the warning is not dismissed, so the content gets blurred.
        ApplyLauncherLockVisuals();
        ApplyChannelTheme();
    }

    /// <summary>
    /// Reduced UI after "continue anyway": the overlay is hidden, sync is enabled and the status
    /// bar shows a warning. The lock visuals lift unless another gate still blocks, because a
    /// dismissed gate no longer counts as blocking.
    /// </summary>
    private void ApplyUcpGateDismissedUi()
    {
        UcpGateOverlay.Visibility = Visibility.Collapsed;
        UcpGateMessagePanel.Visibility = Visibility.Collapsed;
        ApplyLauncherLockVisuals();
        SetSyncUiEnabled(true);
        SetStatusBar(
            "Hinweis: Control-Panel-Authentifizierung ausstehend. Mod-Daten können geprüft werden und du kannst spielen.",
            StatusBarTone.Warning);
    }

    /// <summary>
    /// Returns early when no gate is active, so an allowed result on a launcher that was never
    /// gated leaves everything untouched. Otherwise it also resets the dismissed flag, so a later
    /// refused check shows the full overlay again.
    /// </summary>
    private void HideUcpGateOverlay()
    {
        if (!_isUcpGateActive)
            return;

        _isUcpGateActive = false;
        _ucpGateWarningDismissed = false;
        UcpGateOverlay.Visibility = Visibility.Collapsed;
        UcpGateMessagePanel.Visibility = Visibility.Collapsed;
        UcpGateBrowserHintTextBlock.Visibility = Visibility.Collapsed;
        ApplyLauncherLockVisuals();
    }

    /// <summary>
    /// A dismissed gate stays active, which keeps the Online tab disabled, but it no longer blurs
    /// or blocks the content.
    /// </summary>
    private bool IsUcpGateBlockingLauncher()
    {
        return _isUcpGateActive && !_ucpGateWarningDismissed;
    }

    /// <summary>
    /// Resets the consent gate to a fresh state: both boxes unchecked, the accept button disabled
    /// until UpdateEulaAcceptButtonState sees both checked, and the rejected card hidden. Sync
    /// stays disabled while the gate is shown.
    /// </summary>
    private void ShowConsentGateOverlay()
    {
        _isEulaGateActive = true;
        _isEulaRejectedBlocking = false;
        EulaAcceptCheckBox.IsChecked = false;
        EulaPrivacyCheckBox.IsChecked = false;
        EulaAcceptButton.IsEnabled = false;
        EulaRejectButton.IsEnabled = true;
        EulaAcceptButton.Content = "Bestätigen und Launcher starten";
        EulaGateCard.Visibility = Visibility.Visible;
        EulaRejectedCard.Visibility = Visibility.Collapsed;
        EulaGateOverlay.Visibility = Visibility.Visible;
        EulaGateTitleTextBlock.Text = "Zustimmung erforderlich";
        EulaGateSubtitleTextBlock.Text =
            "RalleVex ist eine privat betriebene, nicht gewerbliche und kostenlose Gaming-Community für das Spiel ArmA3. " +
            "Der RalleVex-Hub dient ausschließlich der technischen Bereitstellung und Verwaltung der für die Community " +
            "erforderlichen Modifikationen, der Verbindung mit den Community-Servern sowie der Unterstützung bei technischen Problemen.";
        EulaVersionTextBlock.Text = "Aktuelle Version: 1.2 · Gültig ab: 31. Juli 2026";
        EulaGateHintTextBlock.Text = "Vor der Bestätigung werden keine Client-Daten erhoben. Die Rechtstexte liegen lokal vor und können über die Links in den Pflichtfeldern geöffnet werden.";
        EulaArchiveHintTextBlock.Text = "Archiv älterer Nutzungsbedingungen: https://hub.example/launcher_info/";
        // Labels are rebuilt on each display so their brushes follow the current channel's
        // palette.
        BuildConsentCheckBoxLabels();
        SetSyncUiEnabled(false);
        SetStatusBar("Zustimmung zu Nutzungsbedingungen und Datenschutzerklärung erforderlich.", StatusBarTone.Attention);
        LauncherSessionLog.Action(
            "Consent-Gate angezeigt",
            "ToS 1.2 · Privacy 1.1 · keine Client-Daten vor Bestätigung");
        ApplyLauncherLockVisuals();
        ApplyChannelTheme();
    }

    /// <summary>
    /// Each label is built from a prefix run, a hyperlink and a suffix run, coloured from the
    /// palette of the channel stored in the settings.
    /// </summary>
    private void BuildConsentCheckBoxLabels()
    {
        var palette = LauncherTheme.GetPalette(_settings.GetLauncherChannel());
        var foreground = new SolidColorBrush(palette.TextPrimary);
        var linkBrush = new SolidColorBrush(palette.AccentLight);

        void AddLegalLine(InlineCollection target, string prefix, string linkText, string documentTitle, string fileName)
        {
            target.Add(new Run(prefix) { Foreground = foreground });
            var link = new Hyperlink(new Run(linkText) { Foreground = linkBrush })
            {
                Foreground = linkBrush,
                TextDecorations = TextDecorations.Underline
            };
            // The lambda captures this line's title and file name, so each link opens its own
            // local document.
            link.Click += (_, _) => OpenLocalLegalDocument(documentTitle, fileName);
            target.Add(link);
        }

        EulaAcceptCheckBoxText.Inlines.Clear();
        AddLegalLine(EulaAcceptCheckBoxText.Inlines, "Ich habe die ", "Nutzungsbedingungen", "Nutzungsbedingungen Version 1.2", "terms-1.2.html");
        EulaAcceptCheckBoxText.Inlines.Add(new Run(" gelesen und akzeptiere sie.") { Foreground = foreground });

        EulaPrivacyCheckBoxText.Inlines.Clear();
        AddLegalLine(EulaPrivacyCheckBoxText.Inlines, "Ich habe die ", "Datenschutzerklärung", "Datenschutzerklärung Version 1.1", "privacy-1.1.html");
        EulaPrivacyCheckBoxText.Inlines.Add(new Run(" gelesen und zur Kenntnis genommen.") { Foreground = foreground });
    }

    /// <summary>
    /// Shows the document as a modal dialog owned by this window. Any failure while creating or
    /// showing it is logged and reported in a warning box instead of reaching the click handler.
    /// </summary>
    private void OpenLocalLegalDocument(string title, string fileName)
    {
        LauncherSessionLog.Action("Legal", "Lokales Dokument geöffnet: " + fileName);
        try
        {
            var window = new LegalDocumentWindow(title, fileName)
            {
                Owner = this
            };
            window.ShowDialog();
        }
        catch (Exception ex)
        {
            LauncherSessionLog.Exception("Legal-Dokument öffnen", ex);
            MessageBox.Show(
                $"Das Dokument konnte lokal nicht geöffnet werden.\n\n{ex.Message}",
                "RalleVex Hub",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Clears both consent flags and both cards, then re-enables sync; the lock visuals lift unless
    /// another gate is still active.
    /// </summary>
    private void HideEulaGateOverlay()
    {
        _isEulaGateActive = false;
        _isEulaRejectedBlocking = false;
        EulaGateOverlay.Visibility = Visibility.Collapsed;
        EulaGateCard.Visibility = Visibility.Collapsed;
        EulaRejectedCard.Visibility = Visibility.Collapsed;
        ApplyLauncherLockVisuals();
        SetSyncUiEnabled(true);
    }

    /// <summary>
    /// IsChecked is a nullable bool, so comparing with true treats an indeterminate box as
    /// unchecked.
    /// </summary>
    private void UpdateEulaAcceptButtonState()
    {
        EulaAcceptButton.IsEnabled =
            EulaAcceptCheckBox.IsChecked == true &&
            EulaPrivacyCheckBox.IsChecked == true &&
            !_isEulaRejectedBlocking;
    }

    private void EulaAcceptCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        LauncherSessionLog.ButtonClick(nameof(EulaAcceptCheckBox), EulaAcceptCheckBox.IsChecked == true ? "aktiviert" : "deaktiviert");
        UpdateEulaAcceptButtonState();
    }

    private void EulaPrivacyCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        LauncherSessionLog.ButtonClick(nameof(EulaPrivacyCheckBox), EulaPrivacyCheckBox.IsChecked == true ? "aktiviert" : "deaktiviert");
        UpdateEulaAcceptButtonState();
    }

    /// <summary>
    /// Saves consent locally with the current hub version, lifts the gate and continues into the
    /// Steam sign-in flow. The check-box test returns early unless both boxes are checked.
    /// </summary>
    private async void EulaAcceptButton_Click(object sender, RoutedEventArgs e)
    {
        LauncherSessionLog.ButtonClick(nameof(EulaAcceptButton));
        if (EulaAcceptCheckBox.IsChecked != true || EulaPrivacyCheckBox.IsChecked != true)
            return;

        // The original button content is kept so it can be restored if saving fails.
        var acceptButtonContent = EulaAcceptButton.Content;
        EulaAcceptButton.IsEnabled = false;
        EulaRejectButton.IsEnabled = false;
        EulaAcceptButton.Content = "Bestätigt...";
        EulaGateHintTextBlock.Text = "Zustimmung gespeichert. Steam-Anmeldung kann beginnen.";

        // Saving comes before hiding the overlay, so a failed save leaves the gate up. Any
        // exception in this block, including one escaping the sign-in flow, ends in the catch
        // below.
        try
        {
            var hubVersion = _clientUpdateCoordinator.LocalVersionText;
            LocalConsentStore.Save(hubVersion);
            HideEulaGateOverlay();
            LauncherSessionLog.Action(
                "Consent",
                $"Lokal bestätigt · ToS 1.2 · Privacy 1.1 · Hub {hubVersion}");
            await RunStartupSteamSignInFlowAsync();
        }
        catch (Exception ex)
        {
            LauncherSessionLog.Exception("Consent speichern", ex);
            EulaGateHintTextBlock.Text = "Speichern fehlgeschlagen. Bitte erneut versuchen.";
            MessageBox.Show(
                $"Die Zustimmung konnte lokal nicht gespeichert werden.\n\n{ex.Message}",
                "RalleVex Hub",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            // The accept button state is recomputed from the boxes rather than simply re-enabled.
            EulaAcceptButton.Content = acceptButtonContent;
            EulaRejectButton.IsEnabled = true;
            UpdateEulaAcceptButtonState();
        }
    }

    /// <summary>
    /// Rejecting clears the stored consent before shutting the application down.
    /// </summary>
    private void EulaRejectButton_Click(object sender, RoutedEventArgs e)
    {
        LauncherSessionLog.ButtonClick(nameof(EulaRejectButton));
        LocalConsentStore.Clear();
        LauncherSessionLog.Warn("Consent", "Abgelehnt – RalleVex-Hub wird beendet.");
        Application.Current.Shutdown();
    }

    private void ApplyUcpHubTabAccess(bool allowed)
    {
        ApplyRestrictedHubTab(OnlineTabRadio, allowed);
    }

    /// <summary>
    /// A disabled tab is also dimmed to 35% opacity.
    /// </summary>
    private static void ApplyRestrictedHubTab(System.Windows.Controls.RadioButton tabRadio, bool allowed)
    {
        tabRadio.IsEnabled = allowed;
        tabRadio.Opacity = allowed ? 1 : 0.35;
    }

    /// <summary>
    /// UseShellExecute lets the operating system open the address in the default browser.
    /// </summary>
    private static void OpenControlPanelInBrowser()
    {
        Process.Start(new ProcessStartInfo
        {
            FileName = "https://controlpanel.example/",
            UseShellExecute = true
        });
    }

    private void UcpGateOpenPanelButton_Click(object sender, RoutedEventArgs e)
    {
        OpenControlPanelInBrowser();
        UcpGateBrowserHintTextBlock.Text = "Das Control-Panel wurde im Browser geöffnet. Bitte schließe dort die Authentifizierung ab.";
        UcpGateBrowserHintTextBlock.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Marks the warning as dismissed. The gate itself stays active, so the Online tab remains
    /// disabled while the content is unlocked.
    /// </summary>
    private void UcpGateContinueAnywayButton_Click(object sender, RoutedEventArgs e)
    {
        LauncherSessionLog.ButtonClick(nameof(UcpGateContinueAnywayButton));
        _ucpGateWarningDismissed = true;
        ApplyUcpGateDismissedUi();
        ApplyUcpHubTabAccess(allowed: false);
        UpdateModChannelLockState();
        ApplyPlaySyncButtonState();
    }

    /// <summary>
    /// Needs a signed-in user. The button is disabled during the check and re-enabled in finally
    /// even if the check throws. If the gate cleared, ShowMainPanelAsync reruns the whole signed-in
    /// startup, which performs the platform check once more.
    /// </summary>
    private async void UcpGateRecheckButton_Click(object sender, RoutedEventArgs e)
    {
        if (_steamUser == null)
            return;

        UcpGateRecheckButton.IsEnabled = false;
        SetStatusBar("Control-Panel wird erneut geprüft...", StatusBarTone.Neutral);
        try
        {
            var result = await CheckPlatformUserGateAsync(_steamUser.SteamId64);
            ApplyPlatformUserGate(result, _steamUser);
            if (!_isUcpGateActive)
                await ShowMainPanelAsync(_steamUser);
        }
        finally
        {
            UcpGateRecheckButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Decides in one place whether the main content is locked. Any of the five conditions blurs it
    /// with radius 18 and turns off hit testing; when all are false the effect is removed. Each
    /// overlay show or hide method calls this after changing its flag.
    /// </summary>
    private void ApplyLauncherLockVisuals()
    {
        var blocked =
            _isMandatoryUpdateActive ||
            _isSteamBrowserLoginActive ||
            IsUcpGateBlockingLauncher() ||
            _isEulaGateActive ||
            _isEulaRejectedBlocking;

        LauncherContentHost.Effect = blocked
            ? new BlurEffect { Radius = 18, RenderingBias = RenderingBias.Quality }
            : null;
        LauncherContentHost.IsHitTestVisible = !blocked;
    }

    /// <summary>
    /// Calling Stop and then Start restarts the force-login timer from zero on every show. The
    /// force-login button is hidden in both cases.
    /// </summary>
    private void ShowSteamBrowserLoginOverlay(bool visible)
    {
        _isSteamBrowserLoginActive = visible;
        SteamBrowserLoginOverlay.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        SteamForceLoginButton.Visibility = Visibility.Collapsed;
        if (visible)
        {
            _steamForceLoginTimer.Stop();
            _steamForceLoginTimer.Start();
        }
        else
        {
            _steamForceLoginTimer.Stop();
        }

        ApplyLauncherLockVisuals();
    }

    /// <summary>
    /// Cancels the running login, if any, and drops the token source so a later login creates a
    /// fresh one.
    /// </summary>
    private void CancelSteamBrowserLogin()
    {
        _steamLoginCts?.Cancel();
        _steamLoginCts = null;
    }

    private void FinishSteamBrowserLoginUi()
    {
        ShowSteamBrowserLoginOverlay(false);
        _isSteamLoginRunning = false;
        SteamLoginButton.IsEnabled = true;
    }

    /// <summary>
    /// Only tells whether a stored session can be loaded; the session is not validated here.
    /// </summary>
    private bool HasPersistedSteamSession()
    {
        return _steamSessionService.TryLoad(out var session) && session != null;
    }

    /// <summary>
    /// The spinner is turned on each rendered frame. Caching the handler with ??= makes the -=
    /// remove the same delegate instance that was added.
    /// </summary>
    private void ShowStartupLoadingOverlay(bool visible)
    {
        StartupLoadingOverlay.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        if (visible)
        {
            _startupSpinnerAngle = 0;
            StartupSpinnerRotate.Angle = 0;
            _startupSpinnerRenderingHandler ??= OnStartupSpinnerRendering;
            CompositionTarget.Rendering += _startupSpinnerRenderingHandler;
        }
        else if (_startupSpinnerRenderingHandler != null)
            CompositionTarget.Rendering -= _startupSpinnerRenderingHandler;
    }

    /// <summary>
    /// Adds 2.8 degrees per frame and wraps at 360; at 60 frames per second that is about 168
    /// degrees per second. Frames are skipped while the overlay is hidden.
    /// </summary>
    private void OnStartupSpinnerRendering(object? sender, EventArgs e)
    {
        if (StartupLoadingOverlay.Visibility != Visibility.Visible)
            return;

        _startupSpinnerAngle = (_startupSpinnerAngle + 2.8) % 360;
        StartupSpinnerRotate.Angle = _startupSpinnerAngle;
    }

    /// <summary>
    /// Without a stored session, the launcher goes straight to the signed-out, login-ready state.
    /// With one, the restore runs behind the loading overlay.
    /// </summary>
    private async Task RunStartupSteamSignInFlowAsync()
    {
        if (!HasPersistedSteamSession())
        {
            ApplySignedInState(false);
            LoginStatusTextBlock.Text = "Bereit für Steam Anmeldung.";
            return;
        }

        try
        {
            ShowStartupLoadingOverlay(true);
            // Next excludes its upper bound, so the delay is 2000 to 8000 ms. Both tasks start
            // before WhenAll, so the overlay stays up for whichever of the two takes longer.
            var delayTask = Task.Delay(Random.Shared.Next(2_000, 8_001));
            var restoreTask = RestoreSteamSessionAsync();
            await Task.WhenAll(delayTask, restoreTask);
            ShowStartupLoadingOverlay(false);

            // restoreTask has already completed, so awaiting it only reads its result.
            var restored = await restoreTask;
            if (restored != null)
            {
                await ShowMainPanelAsync(restored);
                return;
            }

            ApplySignedInState(false);
            LoginStatusTextBlock.Text = "Bereit für Steam Anmeldung.";
        }
        catch (Exception ex)
        {
            ShowStartupLoadingOverlay(false);
            ApplySignedInState(false);
            LoginStatusTextBlock.Text = $"Fehler beim Start: {ex.Message}";
            LauncherSessionLog.Exception("Steam-Session beim Start", ex);
        }
    }

    /// <summary>
    /// Validates the stored session by fetching the player summary for its SteamId64. A null
    /// summary or any exception counts as invalid: the stored session is cleared and null returned.
    /// On success the persona name falls back to the stored one when the summary's is blank, the
    /// user is kept and persisted, and ApplyDetectedArmaPathAfterLogin runs.
    /// </summary>
    private async Task<SteamAuthResult?> RestoreSteamSessionAsync()
    {
        try
        {
            if (!_steamSessionService.TryLoad(out var session) || session == null)
                return null;

            SteamAuthResult? validated = null;
            try
            {
                var summary = await _steamAuthService.GetPlayerSummaryAsync(session.SteamId64);
                if (summary != null)
                {
                    validated = new SteamAuthResult
                    {
                        SteamId64 = session.SteamId64,
                        PersonaName = string.IsNullOrWhiteSpace(summary.PersonaName) ? session.PersonaName : summary.PersonaName,
                        AvatarUrl = summary.AvatarUrl
                    };
                }
            }
            catch
            {
                validated = null;
            }

            if (validated == null)
            {
                _steamSessionService.Clear();
                LauncherSessionLog.Warn(
                    "Steam",
                    "Gespeicherte Session ungültig oder nicht verifizierbar – erneute Anmeldung erforderlich.");
                return null;
            }

            _steamUser = validated;
            PersistSteamUser(validated);
            ApplyDetectedArmaPathAfterLogin();
            return validated;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Limits the upload to 10 seconds and swallows every error, so the returned task does not
    /// fault.
    /// </summary>
    private async Task LogLauncherAccessAsync(SteamAuthResult steamUser, string remark)
    {
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            await _launcherAccessLogService.LogAccessAsync(
                steamUser.SteamId64,
                steamUser.PersonaName,
                remark,
                cts.Token);
        }
        catch
        {
            // best effort
        }
    }

    private void LogLauncherAccess(string remark)
    {
        // Skips the upload when no user is signed in, the remark is blank or no current local
        // consent exists.
        if (_steamUser == null || string.IsNullOrWhiteSpace(remark) || !LocalConsentStore.HasCurrentConsent())
            return;
        // Not awaited; LogLauncherAccessAsync swallows its own failures. ExitAfterArmaLaunch waits
        // for the uploads still running.
        _pendingLogUploads.Add(LogLauncherAccessAsync(_steamUser, remark));
    }

    private void LogLauncherHardwareOnLaunch()
    {
        // Uploads only for a signed-in user with current local consent.
        if (_steamUser == null || !LocalConsentStore.HasCurrentConsent())
            return;
        _pendingLogUploads.Add(LogLauncherHardwareOnLaunchAsync(_steamUser.SteamId64));
    }

    /// <summary>
    /// Collect runs synchronously on the caller's thread before the first await, and its exceptions
    /// are swallowed like upload errors. The upload is limited to 12 seconds.
    /// </summary>
    private async Task LogLauncherHardwareOnLaunchAsync(string steamId64)
    {
        try
        {
            var hardware = LauncherHardwareCollector.Collect();
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(12));
            await _launcherHardwareLogService.LogHardwareAsync(
                steamId64,
                hardware,
                _clientUpdateCoordinator.LocalVersionText,
                cts.Token);
        }
        catch
        {
            // best effort
        }
    }

    private async Task ShowMainPanelAsync(SteamAuthResult steamUser)
    {
        // Local consent is checked before anything else. Without it, the consent gate is shown and
        // the method stops; accepting later resumes through RunStartupSteamSignInFlowAsync.
        if (!LocalConsentStore.HasCurrentConsent())
        {
            ShowConsentGateOverlay();
            return;
        }

        _steamUser = steamUser;
        ApplySignedInState(signedIn: true);
        StartupLoadingOverlay.Visibility = Visibility.Collapsed;
        WelcomeTitleTextBlock.Text = $"Willkommen, {steamUser.PersonaName}";
        WelcomeSubtitleTextBlock.Text = "auf RalleVex · RalvaVio";
        ApplyChannelTheme();
        await LoadSteamAvatarAsync(steamUser.AvatarUrl);

        // Stops here when local consent is missing; TryCompleteEulaGateAsync then loads the
        // limited hub instead.
        if (!await TryCompleteEulaGateAsync(steamUser))
            return;

        // The access log upload is started without being awaited.
        _ = LogLauncherAccessAsync(steamUser, "Per Steam authentifiziert");
        LauncherSessionLog.Action("Steam", $"Angemeldet als {steamUser.PersonaName} ({steamUser.SteamId64})");
        await ContinueSignedInStartupAsync(steamUser);
    }

    /// <summary>
    /// Returns false only when local consent is missing. Otherwise it makes sure a server record
    /// exists, reading the current acceptance or saving a new one with the persona name and hub
    /// version. A service failure is logged and the gate still passes, so startup continues.
    /// </summary>
    private async Task<bool> TryCompleteEulaGateAsync(SteamAuthResult steamUser)
    {
        if (!LocalConsentStore.HasCurrentConsent())
        {
            ShowConsentGateOverlay();
            await LoadLimitedHubWhileGatedAsync();
            return false;
        }

        try
        {
            if (await _launcherEulaService.HasAcceptedCurrentVersionAsync(steamUser.SteamId64))
            {
                _currentEulaAcceptance = await _launcherEulaService.GetCurrentAcceptanceAsync(steamUser.SteamId64);
                HideEulaGateOverlay();
                // The redaction call is started without being awaited.
                _ = _launcherEulaService.RedactExpiredConsentIpsAsync();
                LauncherSessionLog.Info("EULA", "Bereits akzeptiert für Version 1.2 / Privacy 1.1.");
                return true;
            }

            _currentEulaAcceptance = await _launcherEulaService.SaveAcceptanceAsync(
                steamUser.SteamId64,
                steamUser.PersonaName,
                _clientUpdateCoordinator.LocalVersionText);
            HideEulaGateOverlay();
            LauncherSessionLog.Action("EULA", $"Server-Nachweis gespeichert für {steamUser.PersonaName} ({steamUser.SteamId64})");
            return true;
        }
        catch (Exception ex)
        {
            LauncherSessionLog.Exception("EULA-Prüfung/Sync", ex);
            HideEulaGateOverlay();
            return true;
        }
    }

    /// <summary>
    /// Runs synchronously and returns an already completed task.
    /// </summary>
    private Task LoadLimitedHubWhileGatedAsync()
    {
        SelectHubTab(HubTab.Announcements);
        RefreshSystemMessageAsync();
        return Task.CompletedTask;
    }

    /// <summary>
    /// A gated user gets only the Announcements tab. Starting the live online refresh and enabling
    /// sync happen only once the gate is cleared.
    /// </summary>
    private async Task ContinueSignedInStartupAsync(SteamAuthResult steamUser)
    {
        SetStatusBar("Control-Panel wird geprüft...", StatusBarTone.Neutral);

        var gateResult = await CheckPlatformUserGateAsync(steamUser.SteamId64);
        ApplyPlatformUserGate(gateResult, steamUser);

        if (_isUcpGateActive)
        {
            SelectHubTab(HubTab.Announcements);
            RefreshSystemMessageAsync();
            return;
        }

        SelectHubTab(HubTab.Announcements);
        RefreshSystemMessageAsync();
        StartLiveOnlineRefreshTimer();
        SetSyncUiEnabled(true);
    }

    /// <summary>
    /// A tab counts as active only when it is selected, the main panel is visible and the download
    /// workspace is not covering it.
    /// </summary>
    private bool IsHubTabActive(HubTab tab)
    {
        return _currentHubTab == tab &&
               MainPanel.Visibility == Visibility.Visible &&
               DownloadWorkspacePanel.Visibility != Visibility.Visible;
    }

    /// <summary>
    /// Renders the news entries only when the News tab is visible; otherwise nothing is rendered
    /// now.
    /// </summary>
    private void TryRenderNewsIfActive()
    {
        if (!IsHubTabActive(HubTab.News))
            return;

        RenderNewsEntries();
    }

    private void TryRenderChangelogIfActive()
    {
        if (!IsHubTabActive(HubTab.Changelog))
            return;

        RenderChangelogEntries();
    }

    /// <summary>
    /// Renders from the cached _loadedLiveOnlinePlayers list and does not fetch new data.
    /// </summary>
    private void TryRenderLiveOnlineIfActive()
    {
        if (!IsHubTabActive(HubTab.Online))
            return;

        RenderLiveOnlinePanelCore(_loadedLiveOnlinePlayers);
    }
}
