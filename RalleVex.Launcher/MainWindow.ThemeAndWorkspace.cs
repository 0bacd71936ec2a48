/*
 * Recolours the main window from the current channel palette and switches the central workspace
 * between the hub tabs, the sync progress view and the sync result view. ApplyChannelTheme pushes
 * palette colours into named controls, then re-runs the lock and vanilla-mode updates so enabled
 * states match the current flags. A set of boolean flags (sync, check, active download, awaiting
 * download, mandatory update, the gate overlays) decides whether channel switching, settings and
 * logout are locked, and each view switch calls UpdateModChannelLockState afterwards. Closing goes
 * through a cached game-running result, and the post-launch exit waits for pending log uploads
 * before shutting the application down.
 */
using Microsoft.Web.WebView2.Core;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using RalleVex.Core.Models;
using RalleVex.Launcher.Services;
using UserControl = System.Windows.Controls.UserControl;
using ContextMenu = System.Windows.Controls.ContextMenu;
using ListBox = System.Windows.Controls.ListBox;
using Path = System.IO.Path;

namespace RalleVex.Launcher;

public partial class MainWindow : Window
{
    /// <summary>
    /// Modifying a frozen brush throws, so a frozen or null brush is left as it is instead of being
    /// recoloured.
    /// </summary>
    private static void TryApplyPanelGradient(LinearGradientBrush brush, ChannelPalette palette)
    {
        if (brush is null || brush.IsFrozen)
            return;

        ApplyPanelGradient(brush, palette);
    }

    /// <summary>
    /// Needs at least two gradient stops, or the indexer throws. A third stop, if present, repeats
    /// the dark colour, giving a dark–elevated–dark band. Stops past index 2 are not touched. This
    /// is called directly on MainPanelBackgroundBrush with no frozen check, so that brush must be
    /// modifiable.
    /// </summary>
    private static void ApplyPanelGradient(LinearGradientBrush brush, ChannelPalette palette)
    {
        brush.GradientStops[0].Color = palette.SurfaceDark;
        brush.GradientStops[1].Color = palette.SurfaceElevated;
        if (brush.GradientStops.Count > 2)
            brush.GradientStops[2].Color = palette.SurfaceDark;
    }

    /// <summary>
    /// Alpha 235 of 255 is about 92 % opacity: an almost solid tint of the dark surface, so content
    /// under a lock overlay barely shows. All three lock overlays use this colour.
    /// </summary>
    private static System.Windows.Media.Color GetLauncherLockOverlayColor(ChannelPalette palette) =>
        System.Windows.Media.Color.FromArgb(235, palette.SurfaceDark.R, palette.SurfaceDark.G, palette.SurfaceDark.B);

    /// <summary>
    /// Builds a fresh set of brushes from the palette on each call and shares them across controls
    /// within this call. It ends by re-evaluating the lock state and the vanilla-mode UI, so
    /// enabled states and the dimmed channel host match the current flags after a theme change.
    /// </summary>
    private void ApplyChannelTheme()
    {
        // Theme resources are updated before the palette is read and applied to the named controls
        // below.
        LauncherTheme.ApplyThemeResources(GetLauncherChannel());
        var p = GetCurrentPalette();

        var accentBrush = new SolidColorBrush(p.Accent);
        var accentLightBrush = new SolidColorBrush(p.AccentLight);
        var accentFgBrush = new SolidColorBrush(p.AccentForeground);
        var surfaceDarkBrush = new SolidColorBrush(p.SurfaceDark);
        var surfaceMidBrush = new SolidColorBrush(p.SurfaceMid);
        var surfaceElevatedBrush = new SolidColorBrush(p.SurfaceElevated);
        var borderBrush = new SolidColorBrush(p.Border);
        var mutedBrush = new SolidColorBrush(p.Muted);
        var textSecondaryBrush = new SolidColorBrush(p.TextSecondary);

        RootChromeBorder.Background = surfaceDarkBrush;
        RootChromeBorder.BorderBrush = borderBrush;

        TitleBarBorder.Background = surfaceMidBrush;
        TitleBarTextBlock.Foreground = textSecondaryBrush;

        SteamLoginButton.Background = accentBrush;
        SteamLoginButton.BorderBrush = accentLightBrush;
        SteamLoginButton.Foreground = accentFgBrush;

        TitleBrandTextBlock.Foreground = accentBrush;

        PlayButton.Background = accentBrush;
        PlayButton.BorderBrush = accentLightBrush;
        PlayButton.Foreground = accentFgBrush;
        // ShadowDepth 0 centres the shadow under the button, so it reads as an accent-coloured
        // glow rather than an offset shadow. A new effect is built each call so its colour follows
        // the accent.
        PlayButton.Effect = new DropShadowEffect
        {
            BlurRadius = 18,
            ShadowDepth = 0,
            Opacity = 0.35,
            Color = p.Accent
        };

        SyncOnlyButton.Background = surfaceElevatedBrush;
        SyncOnlyButton.Foreground = accentBrush;
        SyncOnlyButton.BorderBrush = accentBrush;

        SidebarBorder.Background = new SolidColorBrush(p.TrackDark);
        SidebarBorder.BorderBrush = borderBrush;

        HubTabBar.BorderBrush = borderBrush;

        BottomActionBar.Background = surfaceElevatedBrush;
        BottomActionBar.BorderBrush = borderBrush;

        HeroNavBar.Opacity = 1;

        SettingsButton.Background = surfaceElevatedBrush;
        SettingsButton.BorderBrush = borderBrush;

        WelcomeSubtitleTextBlock.Foreground = mutedBrush;
        // The badge colour depends on the connection state, so it is re-applied with the current
        // state rather than taken straight from the palette.
        ApplyApiStatusBadge(_apiConnectionState);
        ApplyHeroLinkButtonsTheme(p);

        LogoBorder.BorderBrush = accentBrush;
        LogoBorder.Background = surfaceElevatedBrush;
        SteamAvatarBorder.BorderBrush = accentBrush;
        SteamAvatarBorder.Background = surfaceElevatedBrush;

        DownloadProgressBar.Foreground = accentBrush;
        ProgressLimitHintTextBlock.Foreground = accentBrush;
        ProgressTitleTextBlock.Foreground = accentBrush;
        ProgressPhaseTextBlock.Foreground = accentBrush;
        ModChannelLabelTextBlock.Foreground = accentBrush;
        ArmaPathInfoTextBlock.Foreground = mutedBrush;
        ArmaPathWarningPanel.BorderBrush = accentBrush;
        LiveOnlinePanel.BorderBrush = accentBrush;
        AnnouncementsTabPanel.BorderBrush = accentBrush;

        SupportVideoTabView.ApplyChannelTheme(p);

        ClientUpdateTitleTextBlock.Foreground = accentBrush;
        ClientUpdateRemoteVersionTextBlock.Foreground = accentLightBrush;
        // The overlay borders are translucent accent tints. Alpha 120 here versus 100 on the gate
        // overlays gives the update overlay a slightly stronger edge.
        ClientUpdateOverlay.Background = new SolidColorBrush(GetLauncherLockOverlayColor(p));
        ClientUpdateOverlay.BorderBrush = new SolidColorBrush(
            System.Windows.Media.Color.FromArgb(120, p.Accent.R, p.Accent.G, p.Accent.B));

        UcpGateTitleTextBlock.Foreground = accentBrush;
        UcpGateSubtitleTextBlock.Foreground = accentLightBrush;
        UcpGateReasonTextBlock.Foreground = textSecondaryBrush;
        UcpGateBrowserHintTextBlock.Foreground = accentLightBrush;
        UcpGateSupportTextBlock.Foreground = mutedBrush;
        UcpGateOpenPanelButton.Background = accentBrush;
        UcpGateOpenPanelButton.BorderBrush = accentLightBrush;
        UcpGateOpenPanelButton.Foreground = accentFgBrush;
        UcpGateRecheckButton.Background = surfaceElevatedBrush;
        UcpGateRecheckButton.BorderBrush = borderBrush;
        UcpGateRecheckButton.Foreground = textSecondaryBrush;
        UcpGateContinueAnywayButton.Background = surfaceElevatedBrush;
        UcpGateContinueAnywayButton.BorderBrush = borderBrush;
        UcpGateContinueAnywayButton.Foreground = textSecondaryBrush;
        UcpGateOverlay.Background = new SolidColorBrush(GetLauncherLockOverlayColor(p));
        UcpGateOverlay.BorderBrush = new SolidColorBrush(
            System.Windows.Media.Color.FromArgb(100, p.Accent.R, p.Accent.G, p.Accent.B));

        EulaGateOverlay.Background = new SolidColorBrush(GetLauncherLockOverlayColor(p));
        EulaGateOverlay.BorderBrush = new SolidColorBrush(
            System.Windows.Media.Color.FromArgb(100, p.Accent.R, p.Accent.G, p.Accent.B));
        EulaGateCard.Background = surfaceElevatedBrush;
        EulaGateCard.BorderBrush = new SolidColorBrush(
            System.Windows.Media.Color.FromArgb(150, p.Accent.R, p.Accent.G, p.Accent.B));
        EulaRejectedCard.Background = surfaceElevatedBrush;
        EulaRejectedCard.BorderBrush = borderBrush;
        EulaGateTitleTextBlock.Foreground = accentBrush;
        EulaGateSubtitleTextBlock.Foreground = new SolidColorBrush(p.TextPrimary);
        EulaGateHintTextBlock.Foreground = mutedBrush;
        EulaArchiveHintTextBlock.Foreground = mutedBrush;
        EulaVersionBadge.Background = new SolidColorBrush(
            System.Windows.Media.Color.FromArgb(36, p.Accent.R, p.Accent.G, p.Accent.B));
        EulaVersionBadge.BorderBrush = new SolidColorBrush(
            System.Windows.Media.Color.FromArgb(110, p.Accent.R, p.Accent.G, p.Accent.B));
        EulaVersionTextBlock.Foreground = accentLightBrush;
        EulaAcceptCard.Background = surfaceMidBrush;
        EulaAcceptCard.BorderBrush = borderBrush;
        EulaAcceptCard.BorderThickness = new Thickness(1);
        EulaAcceptStepLabelTextBlock.Foreground = accentLightBrush;
        EulaAcceptCheckBox.Foreground = new SolidColorBrush(p.TextPrimary);
        EulaAcceptCheckBoxText.Foreground = new SolidColorBrush(p.TextPrimary);
        EulaPrivacyCard.Background = surfaceMidBrush;
        EulaPrivacyCard.BorderBrush = borderBrush;
        EulaPrivacyCard.BorderThickness = new Thickness(1);
        EulaPrivacyStepLabelTextBlock.Foreground = accentLightBrush;
        EulaPrivacyCheckBox.Foreground = new SolidColorBrush(p.TextPrimary);
        EulaPrivacyCheckBoxText.Foreground = new SolidColorBrush(p.TextPrimary);
        EulaRejectedTitleTextBlock.Foreground = accentBrush;
        EulaRejectedMessageTextBlock.Foreground = textSecondaryBrush;
        EulaRejectedRestartTextBlock.Foreground = mutedBrush;
        EulaAcceptButton.Background = accentBrush;
        EulaAcceptButton.BorderBrush = accentLightBrush;
        EulaAcceptButton.Foreground = accentFgBrush;
        EulaRejectButton.Background = surfaceElevatedBrush;
        EulaRejectButton.BorderBrush = borderBrush;
        EulaRejectButton.Foreground = textSecondaryBrush;
        ClientUpdateDownloadButton.Background = accentBrush;
        ClientUpdateDownloadButton.BorderBrush = accentLightBrush;
        ClientUpdateDownloadButton.Foreground = accentFgBrush;

        LauncherClientVersionTextBlock.Foreground = accentLightBrush;
        LauncherOnlineVersionTextBlock.Foreground = accentLightBrush;
        LauncherVersionSeparator.Foreground = new SolidColorBrush(
            System.Windows.Media.Color.FromArgb(160, p.AccentLight.R, p.AccentLight.G, p.AccentLight.B));

        CloseConfirmTitleTextBlock.Foreground = accentBrush;
        CloseConfirmAcceptButton.Background = accentBrush;
        CloseConfirmAcceptButton.BorderBrush = accentLightBrush;
        CloseConfirmAcceptButton.Foreground = accentFgBrush;
        CloseConfirmCancelButton.Background = surfaceElevatedBrush;
        CloseConfirmCancelButton.BorderBrush = borderBrush;

        LogoutConfirmCancelButton.Background = surfaceElevatedBrush;
        LogoutConfirmCancelButton.BorderBrush = borderBrush;
        LogoutConfirmCancelButton.Foreground = textSecondaryBrush;

        MinimizeButton.Background = surfaceElevatedBrush;
        MinimizeButton.BorderBrush = borderBrush;

        ModChannelToggleBorder.Background = new SolidColorBrush(p.TrackDark);
        // With no pending result on screen, the summary panel gets the neutral track colours.
        // Otherwise UpdateSyncSummary recomputes its colours from the pending analysis, so the
        // result-dependent look is kept.
        if (_pendingSync is null || SyncResultScrollViewer.Visibility != Visibility.Visible)
        {
            SyncSummaryPanel.Background = new SolidColorBrush(p.TrackDark);
            SyncSummaryPanel.BorderBrush = borderBrush;
        }
        else
        {
            UpdateSyncSummary(_pendingSync);
        }

        SyncSummaryPillBorder.Background = surfaceElevatedBrush;
        SyncSummaryPillBorder.BorderBrush = borderBrush;
        SyncSummaryPillTextBlock.Foreground = accentBrush;

        ApplyStatusBarPresentation();
        // The details panel is rebuilt only while the result view is visible, so its entries pick
        // up the new palette.
        if (_pendingSync is not null && SyncResultScrollViewer.Visibility == Visibility.Visible)
            RefreshPendingDetailsPanel(_pendingSync);

        ApplyPanelGradient(MainPanelBackgroundBrush, p);
        // The startup card brush goes through the guarded variant and is skipped if it is frozen.
        TryApplyPanelGradient(StartupLoadingCardBackgroundBrush, p);
        // Null-conditional: the worker progress UI may not exist yet when the theme is applied.
        _downloadWorkerProgressUi?.ApplyTheme(p.Accent);
        UpdateAllHubUnreadBadges();
        ApplyHubUnreadBadgeTheme(accentBrush, accentFgBrush, surfaceElevatedBrush);
        StartupLoadingCard.Background = new SolidColorBrush(p.SurfaceElevated);
        StartupLoadingCard.BorderBrush = new SolidColorBrush(
            System.Windows.Media.Color.FromArgb(140, p.Accent.R, p.Accent.G, p.Accent.B));
        // The radial glow fades from full accent at the centre to a fully transparent stop. That
        // stop keeps the dark surface RGB, so the fade passes toward the surface tone rather than
        // toward black.
        StartupLoadingGlowEllipse.Fill = new RadialGradientBrush
        {
            GradientOrigin = new System.Windows.Point(0.5, 0.5),
            Center = new System.Windows.Point(0.5, 0.5),
            RadiusX = 0.5,
            RadiusY = 0.5,
            GradientStops =
            {
                new GradientStop(p.Accent, 0),
                new GradientStop(
                    System.Windows.Media.Color.FromArgb(0, p.SurfaceDark.R, p.SurfaceDark.G, p.SurfaceDark.B), 1)
            }
        };
        StartupSteamBadgeBorder.Background = new SolidColorBrush(
            System.Windows.Media.Color.FromArgb(36, p.Accent.R, p.Accent.G, p.Accent.B));
        StartupSteamBadgeBorder.BorderBrush = new SolidColorBrush(
            System.Windows.Media.Color.FromArgb(90, p.Accent.R, p.Accent.G, p.Accent.B));
        StartupSteamBadgeTextBlock.Foreground = accentLightBrush;
        // This brush is recoloured in place rather than replaced, so every element that references
        // it follows.
        StartupSteamDotBrush.Color = p.Accent;
        StartupSpinnerTrack.Stroke = borderBrush;
        StartupSpinnerArc.Stroke = accentBrush;
        StartupSpinnerCore.Fill = accentBrush;
        StartupLoadingTextBlock.Foreground = accentBrush;
        StartupLoadingHintTextBlock.Foreground = textSecondaryBrush;
        StartupLoadingSubHintTextBlock.Foreground = mutedBrush;

        SteamBrowserLoginCard.Background = surfaceElevatedBrush;
        SteamBrowserLoginCard.BorderBrush = new SolidColorBrush(
            System.Windows.Media.Color.FromArgb(140, p.Accent.R, p.Accent.G, p.Accent.B));
        SteamBrowserLoginTitleTextBlock.Foreground = accentBrush;
        SteamBrowserLoginHintTextBlock.Foreground = textSecondaryBrush;
        SteamForceLoginButton.Background = accentBrush;
        SteamForceLoginButton.BorderBrush = accentLightBrush;
        SteamForceLoginButton.Foreground = accentFgBrush;

        UpdateModChannelLockState();
        UpdateVanillaModeUi();
    }

    /// <summary>
    /// The channel is locked while any one of these conditions holds: running work, a pending
    /// download decision, a mandatory update, or any of the blocking gates. All must be clear for
    /// it to unlock.
    /// </summary>
    private bool IsModChannelLocked()
    {
        return _isSyncRunning
            || _isCheckRunning
            || _isDownloadActive
            || _awaitingDownload
            || _isMandatoryUpdateActive
            || IsUcpGateBlockingLauncher()
            || _isEulaGateActive
            || _isEulaRejectedBlocking;
    }

    /// <summary>
    /// Locked state disables the channel radios, settings and logout. It also dims the channel host
    /// to 42 % opacity and turns off hit testing, so clicks on it do nothing. While locked, the
    /// radio selection is re-applied. When unlocked, the radios are left as they are.
    /// </summary>
    private void UpdateModChannelLockState()
    {
        var locked = IsModChannelLocked();

        LiveChannelRadio.IsEnabled = !locked;
        DevChannelRadio.IsEnabled = !locked;
        VanillaChannelRadio.IsEnabled = !locked;
        SettingsButton.IsEnabled = !locked;
        LogoutSidebarButton.IsEnabled = !locked;
        ModChannelHost.Opacity = locked ? 0.42 : 1;
        ModChannelHost.IsHitTestVisible = !locked;

        if (locked)
            ApplyChannelRadioSelection();
    }

    /// <summary>
    /// The flag makes this method run only once, even if game-start detection fires more than once.
    /// The window hides at once; the launcher ends when the launch's access and hardware logs are sent.
    /// </summary>
    private async void ExitAfterArmaLaunch()
    {
        if (_isExitingAfterArmaLaunch)
            return;

        _isExitingAfterArmaLaunch = true;
        // Logged before background work stops and before the window hides.
        LauncherSessionLog.Action(
            "Launcher",
            "Arma 3 gestartet – RalleVex Hub wird beendet.");

        // Background work is stopped before the settings are persisted.
        StopBackgroundWork();

        // The layout call runs before Save, so whatever it writes into _settings ends up in the
        // saved file.
        WindowLayoutHelper.SaveLayout(this, _settings);
        _settingsService.Save(_settings);

        // Hiding first removes the window from view while the uploads are still being awaited.
        Hide();
        // Each upload ends within its own timeout and swallows its errors.
        await Task.WhenAll(_pendingLogUploads);
        // Shutdown runs only after every pending upload task has completed.
        System.Windows.Application.Current.Shutdown();
    }

    /// <summary>
    /// Skipped entirely during a mandatory update, so the cached flag and button state stay as they
    /// were. Each call takes a new generation number, and only the newest probe may write its
    /// result. Example: calls 5 and 6 start; if probe 5 finishes after probe 6, it sees 5 ≠ 6 and
    /// is dropped instead of overwriting the newer answer.
    /// </summary>
    private void UpdateArmaLockState()
    {
        if (_isMandatoryUpdateActive)
            return;

        var generation = Interlocked.Increment(ref _armaRunningCheckGeneration);
        _ = Task.Run(() =>
        {
            // The process check runs on the thread pool so the UI thread does not wait on it.
            var running = _arma3Service.IsArma3Running();
            // The result is marshalled back to the UI thread at Background priority. The
            // generation comparison and the cache write both happen there.
            Dispatcher.BeginInvoke(() =>
            {
                if (generation != _armaRunningCheckGeneration)
                    return;

                _isArma3RunningCached = running;
                ApplyPlaySyncButtonState();
            }, DispatcherPriority.Background);
        });
    }

    /// <summary>
    /// Closing is refused outright during a mandatory update. If the cached check says the game is
    /// running, a confirmation overlay is shown instead of closing. The cache can lag behind the
    /// real process state.
    /// </summary>
    private void RequestClose()
    {
        if (_isMandatoryUpdateActive)
            return;

        if (_isArma3RunningCached)
        {
            CloseConfirmOverlay.Visibility = Visibility.Visible;
            return;
        }

        Close();
    }

    private void CloseConfirmCancel_Click(object sender, RoutedEventArgs e)
    {
        CloseConfirmOverlay.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Accepting closes at once without checking the game state again.
    /// </summary>
    private void CloseConfirmAccept_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// An empty URL or a failed load hides the avatar frame instead of showing an empty image.
    /// </summary>
    private async Task LoadSteamAvatarAsync(string? avatarUrl)
    {
        if (string.IsNullOrWhiteSpace(avatarUrl))
        {
            SteamAvatarBorder.Visibility = Visibility.Collapsed;
            return;
        }

        // ConfigureAwait(true) resumes on the UI thread, which the image and visibility
        // assignments below need.
        var bitmap = await SteamAvatarHelper.TryLoadAvatarBitmapAsync(avatarUrl).ConfigureAwait(true);
        if (bitmap is null)
        {
            SteamAvatarBorder.Visibility = Visibility.Collapsed;
            return;
        }

        SteamAvatarImage.Source = bitmap;
        SteamAvatarBorder.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Showing the workspace is refused on the vanilla channel, but hiding it is always allowed.
    /// The active-download flag is set to the requested visibility, and the stop button is hidden
    /// either way.
    /// </summary>
    private void SetDownloadWorkspaceVisible(bool visible)
    {
        if (visible && IsVanillaChannel())
            return;

        _isDownloadActive = visible;
        DownloadWorkspacePanel.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        SetStopDownloadButtonVisible(false);

        if (visible)
        {
            HubTabBar.Visibility = Visibility.Collapsed;
            HubTabContentHost.Visibility = Visibility.Collapsed;
            SteamLoginHost.Visibility = Visibility.Collapsed;
        }
        else
        {
            // On hide, a signed-in user gets the hub back with the last selected tab; otherwise
            // the signed-out view is restored. The result viewer is collapsed in both cases.
            if (_steamUser is not null)
            {
                ApplySignedInState(true);
                SelectHubTab(_currentHubTab);
                SyncResultScrollViewer.Visibility = Visibility.Collapsed;
            }
            else
            {
                ApplySignedInState(false);
                SyncResultScrollViewer.Visibility = Visibility.Collapsed;
            }
        }

        UpdateModChannelLockState();
    }

    /// <summary>
    /// Hiding also re-enables the button. StopDownload_Click disables it after a stop request, and
    /// it must be clickable again the next time it is shown.
    /// </summary>
    private void SetStopDownloadButtonVisible(bool visible)
    {
        StopDownloadButton.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        if (!visible)
            StopDownloadButton.IsEnabled = true;
    }

    private void ShowSyncProgressView(bool downloadActive = false)
    {
        // Does nothing on the vanilla channel, matching SetDownloadWorkspaceVisible.
        if (IsVanillaChannel())
            return;

        // An active download shows the stop button. A run without one (a check) does not count as
        // an active download for stopping or for the lock.
        _isDownloadActive = downloadActive;
        DownloadWorkspacePanel.Visibility = Visibility.Visible;
        HubTabBar.Visibility = Visibility.Collapsed;
        HubTabContentHost.Visibility = Visibility.Collapsed;
        SteamLoginHost.Visibility = Visibility.Collapsed;
        ProgressHeaderPanel.Visibility = Visibility.Visible;
        DownloadProgressBar.Visibility = Visibility.Visible;
        ProgressStatsPanel.Visibility = Visibility.Visible;
        ProgressDetailsPanel.Visibility = Visibility.Visible;
        SyncResultScrollViewer.Visibility = Visibility.Collapsed;
        SetStopDownloadButtonVisible(downloadActive);
        UpdateModChannelLockState();
    }

    /// <summary>
    /// Has no vanilla check. Switches the workspace to the result: every progress element,
    /// including the worker panel, is collapsed, and the run no longer counts as an active
    /// download. The summary is filled from this analysis before the lock is recomputed.
    /// </summary>
    private void ShowSyncResultView(SyncAnalysisResult analysis)
    {
        _isDownloadActive = false;
        DownloadWorkspacePanel.Visibility = Visibility.Visible;
        HubTabBar.Visibility = Visibility.Collapsed;
        HubTabContentHost.Visibility = Visibility.Collapsed;
        SteamLoginHost.Visibility = Visibility.Collapsed;
        ProgressHeaderPanel.Visibility = Visibility.Collapsed;
        DownloadProgressBar.Visibility = Visibility.Collapsed;
        ProgressStatsPanel.Visibility = Visibility.Collapsed;
        ProgressDetailsPanel.Visibility = Visibility.Collapsed;
        DownloadWorkerPanel.Visibility = Visibility.Collapsed;
        SyncResultScrollViewer.Visibility = Visibility.Visible;
        SetStopDownloadButtonVisible(false);
        UpdateSyncSummary(analysis);
        UpdateModChannelLockState();
    }

    /// <summary>
    /// Clears the pending result, the awaiting-download flag and the session before hiding the
    /// workspace. Because of that order, the lock recomputed inside SetDownloadWorkspaceVisible no
    /// longer sees a pending download. The button label and the details toggle return to their
    /// initial texts.
    /// </summary>
    private void ResetSyncState()
    {
        _pendingSync = null;
        _awaitingDownload = false;
        _downloadSession = null;
        SyncOnlyButton.Content = "PRÜFEN";
        SyncResultScrollViewer.Visibility = Visibility.Collapsed;
        SyncPendingDetailsHost.Visibility = Visibility.Collapsed;
        SyncDetailsToggle.IsChecked = false;
        SyncDetailsToggle.Content = "Details anzeigen";
        SyncPendingDetailsPanel.Children.Clear();
        SetDownloadWorkspaceVisible(false);
        if (!IsVanillaChannel())
            SetStatusBar("Bitte Mod-Daten prüfen.", StatusBarTone.Attention);
        UpdateModChannelLockState();
        UpdateVanillaModeUi();
        SetSyncUiEnabled(true);
    }

    /// <summary>
    /// Acts only while a session exists and a download is active, so clicks during a check or after
    /// a reset are ignored.
    /// </summary>
    private void StopDownload_Click(object sender, RoutedEventArgs e)
    {
        if (_downloadSession is null || !_isDownloadActive)
            return;

        LauncherSessionLog.ButtonClick("StopDownloadButton");
        _downloadSession.RequestStop();
        // Disabled after one request so repeated clicks cannot stack stop requests. The status
        // text states that the current file still finishes before the stop.
        StopDownloadButton.IsEnabled = false;
        SetStatusBar("Download-Stopp angefordert - aktuelle Datei wird noch fertiggestellt...", StatusBarTone.Neutral);
    }

    /// <summary>
    /// Chooses between only the two labels, based on UseDevChannel. The vanilla channel gets no
    /// separate text here.
    /// </summary>
    private void UpdateChannelUi()
    {
        ChannelLabel.Text = _settings.UseDevChannel
            ? "Testserver Mod-Sync"
            : "Gameserver Mod-Sync";
    }

    /// <summary>
    /// One button with three roles, checked in this order. While a check runs, a click cancels it.
    /// If a result is awaiting download, a click downloads without launching. Otherwise a click
    /// starts a new check. Example: during a running check, pending state is ignored and the click
    /// only cancels.
    /// </summary>
    private async void SyncOnly_Click(object sender, RoutedEventArgs e)
    {
        if (IsVanillaChannel())
            return;

        if (_isCheckRunning)
        {
            LauncherSessionLog.ButtonClick("SyncOnlyButton", "Prüfung abbrechen");
            // Null-conditional: with no cancellation source, only the status text changes.
            _checkCancellation?.Cancel();
            SetStatusBar("Prüfung wird beendet...", StatusBarTone.Neutral);
            return;
        }

        if (_awaitingDownload && _pendingSync is not null)
        {
            LauncherSessionLog.ButtonClick("SyncOnlyButton", "Download starten");
            await RunDownloadAsync(launchAfterSync: false);
            return;
        }

        LauncherSessionLog.ButtonClick("SyncOnlyButton", "Prüfung starten");
        await RunCheckAsync();
    }

    private async void Play_Click(object sender, RoutedEventArgs e)
    {
        // The click is logged with the current channel before the play flow starts.
        LauncherSessionLog.ButtonClick(
            "PlayButton",
            GetLauncherChannel().ToString());
        await RunPlayAsync();
    }
}
