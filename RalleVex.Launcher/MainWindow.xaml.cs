/*
 * Drives the main window's signed-in layout, the Live/Dev/Vanilla channel state, the system
 * message banner with its pulsing accent, Arma 3 path detection and display, and the Steam browser
 * login. A successful login stores the session, starts path detection in the background and then
 * shows the main panel. A channel change saves settings, updates the channel and vanilla UI,
 * applies the theme, resets sync state and refreshes the banner. The pulse handler is kept in a
 * field so it can be detached later; starting the pulse always stops the previous one first, so at
 * most one handler stays attached.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using RalleVex.Core.Models;
using RalleVex.Core.Services;
using RalleVex.Launcher.Models;
using RalleVex.Launcher.Services;

namespace RalleVex.Launcher;

public partial class MainWindow : Window
{
    /// <summary>
    /// Colours all three hub sections the same way: badge backgrounds take the accent, badge texts
    /// take the accent foreground, and the mark-all-read buttons get the elevated surface with
    /// accent text and border.
    /// </summary>
    private void ApplyHubUnreadBadgeTheme(
        SolidColorBrush accent,
        SolidColorBrush accentForeground,
        SolidColorBrush surfaceElevated)
    {
        foreach (var badge in new[] { AnnouncementsUnreadBadge, NewsUnreadBadge, ChangelogUnreadBadge })
        {
            badge.Background = accent;
        }

        foreach (var text in new[] { AnnouncementsUnreadBadgeText, NewsUnreadBadgeText, ChangelogUnreadBadgeText })
        {
            text.Foreground = accentForeground;
        }

        foreach (var button in new[] { AnnouncementsMarkAllReadButton, NewsMarkAllReadButton, ChangelogMarkAllReadButton })
        {
            button.Background = surfaceElevated;
            button.Foreground = accent;
            button.BorderBrush = accent;
        }
    }

    /// <summary>
    /// The Steam login host is the only element shown when signed out. All other header, tab and
    /// action elements are shown only when signed in.
    /// </summary>
    private void ApplySignedInState(bool signedIn)
    {
        SignedInHeaderRow.Visibility = signedIn ? Visibility.Visible : Visibility.Collapsed;
        HubTabBar.Visibility = signedIn ? Visibility.Visible : Visibility.Collapsed;
        HubTabContentHost.Visibility = signedIn ? Visibility.Visible : Visibility.Collapsed;
        BottomActionBar.Visibility = signedIn ? Visibility.Visible : Visibility.Collapsed;
        SteamLoginHost.Visibility = signedIn ? Visibility.Collapsed : Visibility.Visible;
        LogoutSidebarButton.Visibility = signedIn ? Visibility.Visible : Visibility.Collapsed;
        SupportVideoTabView.SetSteamUser(signedIn ? _steamUser : null);

        // On sign-out the pulse is stopped too, so no per-frame handler keeps running for a
        // collapsed banner.
        if (!signedIn)
        {
            StopSystemMessageAnimation();
            SystemMessageBanner.Visibility = Visibility.Collapsed;
            ArmaPathWarningPanel.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// No download happens while the main panel is hidden or the channel is vanilla; the banner is
    /// cleared instead. Each outcome reaches ApplySystemMessage through the Dispatcher.
    /// </summary>
    private async Task RefreshSystemMessageAsync()
    {
        if (MainPanel.Visibility != Visibility.Visible || IsVanillaChannel())
        {
            await Dispatcher.InvokeAsync(() => ApplySystemMessage(null));
            return;
        }

        try
        {
            // After 8 seconds the token cancels. The resulting exception lands in the catch below
            // and hides the banner, just as any download error does.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(8));
            var definition = await _systemMessageService.TryDownloadAsync(_settings.UseDevChannel, cts.Token);
            await Dispatcher.InvokeAsync(() => ApplySystemMessage(definition));
        }
        catch
        {
            await Dispatcher.InvokeAsync(() => ApplySystemMessage(null));
        }
    }

    private void ApplySystemMessage(SystemMessageDefinition? definition)
    {
        // Vanilla is checked again here because the channel may have changed while the download
        // was running.
        if (IsVanillaChannel() || definition is null || !definition.IsActive)
        {
            StopSystemMessageAnimation();
            SystemMessageBannerHelper.Hide(SystemMessageBanner);
            return;
        }

        SystemMessageBannerHelper.Apply(
            SystemMessageBanner,
            SystemMessageSeverityTextBlock,
            SystemMessageTextBlock,
            definition);

        // The accent is stored in a field because the pulse handler reads it on every frame.
        _activeSystemMessageAccent = SystemMessageBannerHelper.GetAccentColor(definition.Severity);
        StartSystemMessageAnimation();
    }

    private void StartSystemMessageAnimation()
    {
        // Stopping first means repeated calls replace the handler rather than stacking several on
        // CompositionTarget.Rendering, which fires once per rendered frame.
        StopSystemMessageAnimation();
        _systemMessagePulsePhase = 0;
        _systemMessagePulseHandler = (_, _) =>
        {
            // The phase grows by 0.035 per frame, so one full sine cycle takes about 2π/0.035 ≈
            // 180 frames, roughly 3 seconds at 60 fps. The intensity swings between 0.34 and 0.90
            // around 0.62.
            _systemMessagePulsePhase += 0.035;
            var intensity = 0.62 + (Math.Sin(_systemMessagePulsePhase) * 0.28);
            SystemMessageBannerHelper.ApplyAccent(
                SystemMessageBanner,
                SystemMessageSeverityTextBlock,
                SystemMessageTextBlock,
                _activeSystemMessageAccent,
                intensity);
        };
        CompositionTarget.Rendering += _systemMessagePulseHandler;
    }

    private void StopSystemMessageAnimation()
    {
        // Does nothing when no handler is attached, so callers may call it without checking.
        if (_systemMessagePulseHandler is not null)
        {
            CompositionTarget.Rendering -= _systemMessagePulseHandler;
            _systemMessagePulseHandler = null;
        }
    }

    /// <summary>
    /// Saves the session through the session service, then copies the Steam ID and persona name
    /// into the settings and saves those as well.
    /// </summary>
    private void PersistSteamUser(SteamAuthResult session)
    {
        _steamSessionService.Save(session);
        _settings.LastSteamId = session.SteamId64;
        _settings.LastSteamPersonaName = session.PersonaName;
        _settingsService.Save(_settings);
    }

    private LauncherChannel GetLauncherChannel() => _settings.GetLauncherChannel();

    private bool IsVanillaChannel() => GetLauncherChannel() == LauncherChannel.Vanilla;

    private ChannelPalette GetCurrentPalette() => LauncherTheme.GetPalette(GetLauncherChannel());

    private void ApplyChannelRadioSelection()
    {
        var channel = GetLauncherChannel();
        LiveChannelRadio.IsChecked = channel == LauncherChannel.Live;
        DevChannelRadio.IsChecked = channel == LauncherChannel.Dev;
        VanillaChannelRadio.IsChecked = channel == LauncherChannel.Vanilla;
    }

    private void UpdateVanillaModeUi()
    {
        var vanilla = IsVanillaChannel();
        ModSyncInfoPanel.Visibility = vanilla ? Visibility.Collapsed : Visibility.Visible;
        VanillaInfoPanel.Visibility = vanilla ? Visibility.Visible : Visibility.Collapsed;
        SyncOnlyButton.Visibility = vanilla ? Visibility.Collapsed : Visibility.Visible;
        // Vanilla forces the status bar closed; outside vanilla this line leaves its current
        // visibility unchanged.
        StatusBarBorder.Visibility = vanilla ? Visibility.Collapsed : StatusBarBorder.Visibility;

        ApplyVanillaHubTabAccess(vanilla);

        // An open download workspace is closed when the vanilla channel becomes active.
        if (vanilla && DownloadWorkspacePanel.Visibility == Visibility.Visible)
        {
            SetDownloadWorkspaceVisible(false);
        }

        if (vanilla)
        {
            StopSystemMessageAnimation();
            SystemMessageBannerHelper.Hide(SystemMessageBanner);
        }
    }

    private void ApplyVanillaHubTabAccess(bool isVanilla)
    {
        var visibility = isVanilla ? Visibility.Collapsed : Visibility.Visible;
        OnlineTabRadio.Visibility = visibility;

        // If the now hidden Online tab was selected, Announcements is selected instead so the
        // current tab is one that can be seen.
        if (isVanilla && _currentHubTab == HubTab.Online)
        {
            SelectHubTab(HubTab.Announcements);
        }
    }

    private void ApplySettingsToUi()
    {
        // Radios are synced first, then the channel UI, vanilla UI, optional-mod label and Arma
        // path display are refreshed from the same settings.
        ApplyChannelRadioSelection();
        UpdateChannelUi();
        UpdateVanillaModeUi();
        UpdateOptionalModLabel();
        UpdateArmaPathUi();
    }

    private void ApplyDetectedArmaPathAfterLogin()
    {
        // Detection runs on the thread pool. A freshly detected exe is preferred, and the
        // normalized stored path is the fallback.
        _ = Task.Run(() =>
        {
            var resolved = _arma3Service.DetectArma3ExePath()
                ?? _arma3Service.NormalizeLaunchExePath(_settings.Arma3ExePath);

            // Settings and controls are changed back on the UI thread at Background priority.
            // Settings are saved only when a path was resolved, but the path UI is refreshed
            // either way.
            Dispatcher.BeginInvoke(() =>
            {
                if (!string.IsNullOrWhiteSpace(resolved))
                {
                    _settings.Arma3ExePath = resolved;
                    if (string.IsNullOrWhiteSpace(_settings.ModsDirectory))
                    {
                        // An empty mods directory defaults to the exe's folder; for example,
                        // resolved "D:\Arma 3\arma3battleye.exe" gives "D:\Arma 3".
                        _settings.ModsDirectory = Path.GetDirectoryName(resolved) ?? string.Empty;
                    }

                    _settingsService.Save(_settings);
                }

                UpdateArmaPathUi();
            }, DispatcherPriority.Background);
        });
    }

    private void UpdateArmaPathUi()
    {
        var normalizedPath = _arma3Service.NormalizeLaunchExePath(_settings.Arma3ExePath);
        // The normalized path is written back only when it differs ignoring case and is not empty,
        // so a failed normalization never erases the stored path.
        if (!string.Equals(normalizedPath, _settings.Arma3ExePath, StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(normalizedPath))
        {
            _settings.Arma3ExePath = normalizedPath;
            _settingsService.Save(_settings);
        }

        // With a usable path, the warning is hidden and the path is shown in both the mod-sync and
        // vanilla info blocks. Otherwise the warning and placeholder texts are shown.
        if (!string.IsNullOrWhiteSpace(normalizedPath))
        {
            ArmaPathWarningPanel.Visibility = Visibility.Collapsed;
            ArmaPathInfoTextBlock.Text = normalizedPath;
            VanillaInfoTextBlock.Text = normalizedPath;
            return;
        }

        ArmaPathWarningPanel.Visibility = Visibility.Visible;
        ArmaPathWarningTextBlock.Text =
            "Arma 3 (arma3battleye.exe) wurde in deinen Steam-Bibliotheken nicht gefunden. Bitte lege den Pfad in den Einstellungen fest, bevor du spielst.";
        ArmaPathInfoTextBlock.Text = "Arma 3 nicht gefunden";
        VanillaInfoTextBlock.Text = "Arma 3 ohne Mods starten · Pfad fehlt";
    }

    private void UpdateOptionalModLabel()
    {
        OptionalModLabel.Text = _settings.IncludeOptionalMod
            ? "Optional: @RalleVex_Optional aktiv"
            : "Optional: deaktiviert";
    }

    private async void SteamLoginButton_Click(object sender, RoutedEventArgs e)
    {
        LauncherSessionLog.ButtonClick(nameof(SteamLoginButton));
        await StartSteamBrowserLoginAsync(forceRestart: false);
    }

    private async void SteamForceLoginButton_Click(object sender, RoutedEventArgs e)
    {
        LauncherSessionLog.ButtonClick(nameof(SteamForceLoginButton));
        // Cancels any running attempt and resets its UI before starting again with forceRestart
        // set.
        CancelSteamBrowserLogin();
        FinishSteamBrowserLoginUi();
        await StartSteamBrowserLoginAsync(forceRestart: true);
    }

    private async Task StartSteamBrowserLoginAsync(bool forceRestart)
    {
        // Without current consent, the consent overlay opens and no login starts.
        if (!LocalConsentStore.HasCurrentConsent())
        {
            ShowConsentGateOverlay();
            LoginStatusTextBlock.Text = "Bitte zuerst Nutzungsbedingungen und Datenschutzerklärung bestätigen.";
            return;
        }

        if (_isSteamLoginRunning)
        {
            // A normal click during a running login is ignored, so two browser logins cannot run
            // at once.
            if (!forceRestart)
            {
                return;
            }

            CancelSteamBrowserLogin();
            FinishSteamBrowserLoginUi();
        }

        _isSteamLoginRunning = true;
        SteamLoginButton.IsEnabled = false;
        LauncherSessionLog.Action("Steam", forceRestart ? "Browser-Anmeldung wird neu gestartet." : "Browser-Anmeldung gestartet.");
        LoginStatusTextBlock.Text = forceRestart
            ? "Steam-Anmeldung wird erneut geöffnet..."
            : "Browser wird geöffnet. Bitte bei Steam anmelden...";
        ShowSteamBrowserLoginOverlay(true);

        // loginCts keeps this attempt's own source so the later comparisons can tell whether a
        // newer attempt has replaced it.
        _steamLoginCts?.Cancel();
        var loginCts = _steamLoginCts = new CancellationTokenSource();

        try
        {
            var result = await _steamBrowserAuthService.LoginAsync(loginCts.Token);
            // A forced restart replaced this attempt; the new one owns the overlay and the texts.
            if (loginCts != _steamLoginCts)
                return;

            // A null result covers both failure and a login the user broke off in the browser.
            if (result is null)
            {
                LoginStatusTextBlock.Text = "Steam Anmeldung fehlgeschlagen oder abgebrochen.";
                LauncherSessionLog.Warn("Steam", "Anmeldung fehlgeschlagen oder abgebrochen.");
            }
            else
            {
                // The user is stored and persisted before path detection starts and the main panel
                // is shown.
                _steamUser = result;
                LauncherSessionLog.Action("Steam", $"Anmeldung erfolgreich: {result.PersonaName} ({result.SteamId64})");
                PersistSteamUser(result);
                ApplyDetectedArmaPathAfterLogin();
                await ShowMainPanelAsync(result);
            }
        }
        catch (OperationCanceledException)
        {
            if (loginCts != _steamLoginCts)
                return;

            LoginStatusTextBlock.Text = "Steam Anmeldung abgebrochen.";
            LauncherSessionLog.Warn("Steam", "Anmeldung abgebrochen.");
        }
        catch (Exception exception)
        {
            LoginStatusTextBlock.Text = $"Fehler bei der Anmeldung: {exception.Message}";
            LauncherSessionLog.Exception("Steam-Anmeldung", exception);
        }
        finally
        {
            // Resets the running flag and overlay UI, including after cancellation and errors,
            // unless a forced restart already runs a newer attempt.
            if (loginCts == _steamLoginCts)
                FinishSteamBrowserLoginUi();
        }
    }

    private void ChannelRadio_Checked(object sender, RoutedEventArgs e)
    {
        // Ignores Checked events raised before the window has loaded or while the channel is
        // locked.
        if (!IsLoaded || IsModChannelLocked())
        {
            return;
        }

        // Vanilla is checked first, then Dev. Any other state falls back to Live.
        if (VanillaChannelRadio.IsChecked == true)
        {
            _settings.SetLauncherChannel(LauncherChannel.Vanilla);
        }
        else if (DevChannelRadio.IsChecked == true)
        {
            _settings.SetLauncherChannel(LauncherChannel.Dev);
        }
        else
        {
            _settings.SetLauncherChannel(LauncherChannel.Live);
        }

        _settingsService.Save(_settings);
        LauncherSessionLog.Action("Kanal", $"Gewechselt zu {GetLauncherChannel()}");
        UpdateChannelUi();
        UpdateVanillaModeUi();
        ApplyChannelTheme();

        // Switching to vanilla while signed in moves to Announcements, because the Online tab is
        // hidden in that mode.
        if (VanillaChannelRadio.IsChecked == true && MainPanel.Visibility == Visibility.Visible)
        {
            SelectHubTab(HubTab.Announcements);
        }

        ResetSyncState();
        // The refresh runs without awaiting. In vanilla it only clears the banner; on other
        // channels it downloads the message for the new channel.
        _ = RefreshSystemMessageAsync();
    }
}
