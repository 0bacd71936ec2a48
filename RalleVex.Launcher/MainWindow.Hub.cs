using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using RalleVex.Core.Models;
using RalleVex.Core.Services;
using RalleVex.Launcher.Models;
using RalleVex.Launcher.Services;

namespace RalleVex.Launcher;

/// <summary>
/// The window's state, its start and end, and the hub: announcements, news, changelog, who is
/// online, unread markers, the client update and the remaining buttons.
/// </summary>
public partial class MainWindow
{
    private static readonly Regex HtmlTagRegex = new("<[^>]+>", RegexOptions.Compiled);

    private readonly SettingsService _settingsService = new();
    private readonly LauncherSettings _settings;
    private readonly Arma3Service _arma3Service = new();
    private readonly ModSyncOrchestrator _modSyncOrchestrator;
    private readonly SteamSessionService _steamSessionService = new();
    private readonly SteamAuthService _steamAuthService;
    private readonly SteamBrowserAuthService _steamBrowserAuthService;
    private readonly SystemMessageService _systemMessageService = new(ModSyncOrchestrator.ExpectedFtpHost);
    private readonly LauncherAccessLogService _launcherAccessLogService = new();
    private readonly LauncherHardwareLogService _launcherHardwareLogService = new();
    private readonly LauncherEulaService _launcherEulaService = new();
    private readonly ClientUpdateCoordinator _clientUpdateCoordinator = new();
    private readonly PlatformUserGateService _platformUserGateService;
    private readonly PlayerDatabaseService _playerDatabaseService;
    private readonly LiveOnlinePlayersService _liveOnlinePlayersService;
    private readonly DiscordAnnouncementsService _discordAnnouncementsService;
    private readonly NewsService _newsService = new();
    private readonly DownloadWorkerProgressUi? _downloadWorkerProgressUi;
    private readonly DispatcherTimer _armaProcessMonitorTimer = new() { Interval = TimeSpan.FromSeconds(3) };
    private readonly DispatcherTimer _liveOnlineRefreshTimer = new() { Interval = TimeSpan.FromSeconds(60) };
    private readonly DispatcherTimer _steamForceLoginTimer = new() { Interval = TimeSpan.FromSeconds(20) };
    // Access and hardware uploads still running; the exit after an Arma launch waits for them.
    private readonly List<Task> _pendingLogUploads = new();
    private readonly Dictionary<HubTab, string> _hubLoadErrors = new();

    private CancellationTokenSource? _steamLoginCts;
    private CancellationTokenSource? _liveOnlineRefreshCts;
    private CancellationTokenSource? _announcementsRefreshCts;
    private CancellationTokenSource? _newsRefreshCts;
    private CancellationTokenSource? _changelogRefreshCts;
    private CancellationTokenSource? _checkCancellation;
    private SteamAuthResult? _steamUser;
    private LauncherEulaAcceptance? _currentEulaAcceptance;
    private HubTab _currentHubTab = HubTab.Announcements;
    private ApiConnectionState _apiConnectionState = ApiConnectionState.Unknown;
    private IReadOnlyList<LiveOnlinePlayer> _loadedLiveOnlinePlayers = Array.Empty<LiveOnlinePlayer>();
    // Null until loaded; each list is loaded once per sign-in and again when its tab is clicked.
    private IReadOnlyList<DiscordAnnouncement>? _loadedAnnouncements;
    private IReadOnlyList<NewsArticle>? _loadedNews;
    private IReadOnlyList<ChangelogEntry>? _loadedChangelogs;
    private string? _selectedAnnouncementId;
    private SyncAnalysisResult? _pendingSync;
    private SyncSessionControl? _downloadSession;
    private string? _lastLoggedSyncPhase;
    private string _statusBarText = string.Empty;
    private StatusBarTone _statusBarTone = StatusBarTone.Neutral;
    private int _armaRunningCheckGeneration;
    private double _startupSpinnerAngle;
    private double _systemMessagePulsePhase;
    private EventHandler? _startupSpinnerRenderingHandler;
    private EventHandler? _systemMessagePulseHandler;
    private Color _activeSystemMessageAccent;
    private bool _awaitingDownload;
    private bool _isArma3RunningCached;
    private bool _isCheckRunning;
    private bool _isDownloadActive;
    private bool _isEulaGateActive;
    private bool _isEulaRejectedBlocking;
    private bool _isExitingAfterArmaLaunch;
    private bool _isMandatoryUpdateActive;
    private bool _isSelectingHubTab;
    private bool _isSteamBrowserLoginActive;
    private bool _isSteamLoginRunning;
    private bool _isSyncRunning;
    private bool _isUcpGateActive;
    private bool _playSyncBaseEnabled;
    private bool _playSyncCheckRunning;
    private bool _ucpGateBrowserOpenedForSession;
    private bool _ucpGateWarningDismissed;

    public MainWindow()
    {
        InitializeComponent();
        AppIconHelper.ApplyWindowIcon(this);
        WindowChromeHelper.ApplyModernChrome(this, 52);
        MinWidth = Math.Min(WindowLayoutHelper.DefaultMinWidth, SystemParameters.WorkArea.Width);
        MinHeight = Math.Min(WindowLayoutHelper.DefaultMinHeight, SystemParameters.WorkArea.Height);
        _settings = _settingsService.Load();
        WindowLayoutHelper.ApplyLayout(this, _settings);
        ApplyChannelRadioSelection();

        var secrets = new SecretsService();
        _modSyncOrchestrator = new ModSyncOrchestrator(_arma3Service);
        _steamAuthService = new SteamAuthService(secrets);
        _steamBrowserAuthService = new SteamBrowserAuthService(_steamAuthService);
        _platformUserGateService = new PlatformUserGateService(secrets);
        _playerDatabaseService = new PlayerDatabaseService(secrets);
        _liveOnlinePlayersService = new LiveOnlinePlayersService(_playerDatabaseService, _steamAuthService);
        _discordAnnouncementsService = new DiscordAnnouncementsService(secrets);
        _downloadWorkerProgressUi = new DownloadWorkerProgressUi(DownloadWorkerPanel);

        _armaProcessMonitorTimer.Tick += (_, _) => UpdateArmaLockState();
        _liveOnlineRefreshTimer.Tick += (_, _) => _ = RefreshLiveOnlineAsync();
        _steamForceLoginTimer.Tick += (_, _) =>
        {
            _steamForceLoginTimer.Stop();
            SteamForceLoginButton.Visibility = Visibility.Visible;
        };
    }

    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        ApplyChannelTheme();
        ApplySettingsToUi();
        ApplySignedInState(false);
        SetSyncUiEnabled(true);
        UpdateArmaLockState();
        _armaProcessMonitorTimer.Start();
        LauncherClientVersionTextBlock.Text = "v" + _clientUpdateCoordinator.LocalVersionText;

        // A mandatory update locks the launcher before consent and sign-in.
        if (await CheckClientUpdateAsync())
            return;

        if (!LocalConsentStore.HasCurrentConsent())
        {
            ShowConsentGateOverlay();
            return;
        }

        await RunStartupSteamSignInFlowAsync();
    }

    private void MainWindow_Closing(object? sender, CancelEventArgs e)
    {
        StopBackgroundWork();
        _checkCancellation?.Cancel();
        _downloadSession?.RequestStop();
        StopSystemMessageAnimation();
        ShowStartupLoadingOverlay(false);
        WindowLayoutHelper.SaveLayout(this, _settings);
        _settingsService.Save(_settings);
    }

    /// <summary>Stops the timers and cancels the sign-in and hub refreshes.</summary>
    private void StopBackgroundWork()
    {
        _armaProcessMonitorTimer.Stop();
        _steamForceLoginTimer.Stop();
        _steamLoginCts?.Cancel();
        StopHubRefreshes();
    }

    private void StopHubRefreshes()
    {
        _liveOnlineRefreshTimer.Stop();
        _liveOnlineRefreshCts?.Cancel();
        _announcementsRefreshCts?.Cancel();
        _newsRefreshCts?.Cancel();
        _changelogRefreshCts?.Cancel();
    }

    /// <summary>
    /// Shows the local version and, as ClientUpdateCheckResult decides, the online one. Returns
    /// true when a mandatory update now locks the launcher.
    /// </summary>
    private async Task<bool> CheckClientUpdateAsync()
    {
        var result = await _clientUpdateCoordinator.CheckAsync();
        var showOnline = result.ShouldShowOnlineVersionInHeader ? Visibility.Visible : Visibility.Collapsed;
        LauncherVersionSeparator.Visibility = showOnline;
        LauncherOnlineVersionTextBlock.Visibility = showOnline;
        LauncherOnlineVersionTextBlock.Text = "Online v" + result.RemoteVersionText;
        if (!result.IsUpdateRequired)
            return false;

        _isMandatoryUpdateActive = true;
        ClientUpdateRemoteVersionTextBlock.Text = $"Installiert: v{result.LocalVersionText} · Neu: v{result.RemoteVersionText}";
        ClientUpdateOverlay.Visibility = Visibility.Visible;
        ApplyLauncherLockVisuals();
        ApplyPlaySyncButtonState();
        UpdateModChannelLockState();
        return true;
    }

    private async void ClientUpdateDownloadButton_Click(object sender, RoutedEventArgs e)
    {
        LauncherSessionLog.ButtonClick(nameof(ClientUpdateDownloadButton));
        ClientUpdateDownloadButton.IsEnabled = false;
        var progress = new Progress<SyncProgressReport>(report =>
        {
            ClientUpdateProgressBar.Value = report.TotalBytes > 0
                ? report.DownloadedBytes * 100d / report.TotalBytes
                : report.TotalFiles > 0 ? report.CompletedFiles * 100d / report.TotalFiles : 0;
            ClientUpdateStatusTextBlock.Text = report.Message;
        });

        try
        {
            await _clientUpdateCoordinator.DownloadReleaseAsync(progress);
            LauncherSessionLog.Action("ClientUpdate", "Update geladen – RalleVex Hub startet neu.");
            _clientUpdateCoordinator.ApplyReleaseAfterExit();
            Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            LauncherSessionLog.Exception("ClientUpdate-Download", ex);
            ClientUpdateStatusTextBlock.Text = "Update fehlgeschlagen: " + ex.Message;
            ClientUpdateDownloadButton.IsEnabled = true;
        }
    }

    private void MinimizeButton_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

    private void CloseButton_Click(object sender, RoutedEventArgs e) => RequestClose();

    private void SettingsButton_Click(object sender, RoutedEventArgs e)
    {
        LauncherSessionLog.ButtonClick(nameof(SettingsButton));
        var window = new SettingsWindow(_settings, _settingsService, _arma3Service, _currentEulaAcceptance)
        {
            Owner = this
        };
        if (window.ShowDialog() != true)
            return;

        // The mods folder or the optional mod may have changed, so an earlier check no longer holds.
        ApplySettingsToUi();
        ResetSyncState();
        ApplyChannelTheme();
    }

    private void LogoutSidebarButton_Click(object sender, RoutedEventArgs e)
    {
        LauncherSessionLog.ButtonClick(nameof(LogoutSidebarButton));
        LogoutConfirmOverlay.Visibility = Visibility.Visible;
    }

    private void LogoutConfirmCancelButton_Click(object sender, RoutedEventArgs e)
    {
        LogoutConfirmOverlay.Visibility = Visibility.Collapsed;
    }

    private void LogoutConfirmAcceptButton_Click(object sender, RoutedEventArgs e)
    {
        LauncherSessionLog.ButtonClick(nameof(LogoutConfirmAcceptButton));
        LogoutConfirmOverlay.Visibility = Visibility.Collapsed;
        var personaName = _steamUser?.PersonaName;
        _steamSessionService.Clear();
        _steamUser = null;
        StopHubRefreshes();
        _loadedAnnouncements = null;
        _loadedNews = null;
        _loadedChangelogs = null;
        _loadedLiveOnlinePlayers = Array.Empty<LiveOnlinePlayer>();
        ResetSyncState();
        HideUcpGateOverlay();
        _ucpGateBrowserOpenedForSession = false;
        ApplySignedInState(false);
        SteamAvatarBorder.Visibility = Visibility.Collapsed;
        LoginStatusTextBlock.Text = "Abgemeldet. Bereit für Steam Anmeldung.";
        LauncherSessionLog.Action("Steam", $"Abgemeldet: {personaName}");
    }

    private void HeroLinkButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string url })
            OpenInBrowser(url);
    }

    private static void OpenInBrowser(string url)
    {
        Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
    }

    private void ApplyApiStatusBadge(ApiConnectionState state)
    {
        var palette = GetCurrentPalette();
        var color = state switch
        {
            ApiConnectionState.Online => Color.FromRgb(110, 210, 140),
            ApiConnectionState.Offline => Color.FromRgb(215, 115, 115),
            _ => palette.Muted
        };
        ApiStatusTextBlock.Text = state switch
        {
            ApiConnectionState.Online => "Hub-API online",
            ApiConnectionState.Offline => "Hub-API nicht erreichbar",
            _ => "Hub-API wird geprüft"
        };
        ApiStatusTextBlock.Foreground = new SolidColorBrush(color);
        ApiStatusBadge.BorderBrush = new SolidColorBrush(color);
        ApiStatusBadge.Background = new SolidColorBrush(palette.SurfaceElevated);
    }

    private void SetApiConnectionState(ApiConnectionState state)
    {
        _apiConnectionState = state;
        ApplyApiStatusBadge(state);
    }

    private void ApplyHeroLinkButtonsTheme(ChannelPalette p)
    {
        foreach (var button in new[] { ControlPanelLinkButton, LauncherInfoLinkButton })
        {
            button.Background = new SolidColorBrush(p.SurfaceElevated);
            button.BorderBrush = new SolidColorBrush(p.Border);
            button.Foreground = new SolidColorBrush(p.TextSecondary);
        }
    }

    /// <summary>Never throws: the gate service turns every failure into a failed result.</summary>
    private async Task<PlatformUserGateResult> CheckPlatformUserGateAsync(string steamId64)
    {
        var result = await _platformUserGateService.CheckAsync(steamId64);
        SetApiConnectionState(result.CheckFailed ? ApiConnectionState.Offline : ApiConnectionState.Online);
        LauncherSessionLog.Info(
            "UCP",
            result.IsAllowed ? "Control-Panel-Zugang bestätigt." : $"Control-Panel-Zugang gesperrt: {result.BlockReason} {result.ErrorDetail}");
        return result;
    }

    /// <summary>
    /// Download counterpart of UpdateCheckProgress: bytes and speed while downloading, files while
    /// extracting and validating. The stop button stays as ShowSyncProgressView left it.
    /// </summary>
    private void UpdateProgress(SyncProgressReport report)
    {
        if (!string.Equals(_lastLoggedSyncPhase, report.Phase, StringComparison.Ordinal))
        {
            _lastLoggedSyncPhase = report.Phase;
            LauncherSessionLog.LogSyncProgress($"Download-Phase {report.Phase}: {report.Message} ({report.CompletedFiles}/{report.TotalFiles})");
        }

        var isDownload = report.Phase == "Download";
        var byBytes = isDownload && report.TotalBytes > 0;
        var percent = byBytes
            ? report.DownloadedBytes * 100d / report.TotalBytes
            : report.TotalFiles > 0 ? report.CompletedFiles * 100d / report.TotalFiles : 0;
        percent = Math.Clamp(percent, 0, 100);
        DownloadProgressBar.Value = percent;
        ProgressPercentTextBlock.Text = $"{percent:0}%";
        ProgressBytesTextBlock.Text = byBytes
            ? $"{FormatBytes(report.DownloadedBytes)} / {FormatBytes(report.TotalBytes)}"
            : $"{report.CompletedFiles}/{report.TotalFiles} Dateien";
        ProgressSpeedTextBlock.Text = isDownload ? $"{FormatBytes((long)report.BytesPerSecond)}/s" : string.Empty;
        ProgressConnectionsTextBlock.Text = isDownload
            ? $"{report.ActiveDownloads}/{report.MaxParallelDownloads} Verbindungen"
            : report.Message;
        ProgressPhaseTextBlock.Text = report.Phase switch
        {
            "Download" => "Download",
            "Extract" => "Entpacken",
            "Validate" => "Validierung",
            "Cleanup" => "Aufräumen",
            "Done" => "Fertig",
            _ => report.Phase
        };
        var atLimit = isDownload && report.MaxParallelDownloads > 0 && report.ActiveDownloads >= report.MaxParallelDownloads;
        ProgressLimitHintTextBlock.Text = $"Alle {report.MaxParallelDownloads} parallelen Downloads belegt (Einstellungen).";
        ProgressLimitHintTextBlock.Visibility = atLimit ? Visibility.Visible : Visibility.Collapsed;
        ProgressCurrentFileTextBlock.Text = ShortenPath(report.CurrentFile ?? string.Empty);
        _downloadWorkerProgressUi?.Update(report);
        SetStatusBar(report.Message);
    }

    private static string FormatBytes(long bytes) => LauncherSupportVideo.FormatBytes(bytes);

    private void StartLiveOnlineRefreshTimer()
    {
        _ = RefreshLiveOnlineAsync();
        _liveOnlineRefreshTimer.Start();
    }

    private async Task RefreshLiveOnlineAsync()
    {
        _liveOnlineRefreshCts?.Cancel();
        _liveOnlineRefreshCts = new CancellationTokenSource();
        var players = await LoadHubListAsync(HubTab.Online, _liveOnlineRefreshCts, _liveOnlinePlayersService.GetLiveOnlinePlayersAsync);
        if (players is null)
            return;

        _loadedLiveOnlinePlayers = players;
        TryRenderLiveOnlineIfActive();
    }

    private async Task RefreshAnnouncementsAsync()
    {
        _announcementsRefreshCts?.Cancel();
        _announcementsRefreshCts = new CancellationTokenSource();
        var announcements = await LoadHubListAsync(
            HubTab.Announcements,
            _announcementsRefreshCts,
            ct => _discordAnnouncementsService.GetLatestAnnouncementsAsync(cancellationToken: ct));
        if (announcements is null)
            return;

        _loadedAnnouncements = announcements;
        UpdateAllHubUnreadBadges();
        if (IsHubTabActive(HubTab.Announcements))
            RenderAnnouncements();
    }

    private async Task RefreshNewsAsync()
    {
        _newsRefreshCts?.Cancel();
        _newsRefreshCts = new CancellationTokenSource();
        var news = await LoadHubListAsync(HubTab.News, _newsRefreshCts, _newsService.GetLatestNewsAsync);
        if (news is null)
            return;

        _loadedNews = news;
        UpdateAllHubUnreadBadges();
        TryRenderNewsIfActive();
    }

    private async Task RefreshChangelogAsync()
    {
        _changelogRefreshCts?.Cancel();
        _changelogRefreshCts = new CancellationTokenSource();
        var changelogs = await LoadHubListAsync(HubTab.Changelog, _changelogRefreshCts, _playerDatabaseService.GetVisibleChangelogsAsync);
        if (changelogs is null)
            return;

        _loadedChangelogs = changelogs;
        UpdateAllHubUnreadBadges();
        TryRenderChangelogIfActive();
    }

    /// <summary>
    /// Loads one hub list from the launcher API. Null when a newer refresh replaced this one; an
    /// empty list and a stored error text when the API failed.
    /// </summary>
    private async Task<IReadOnlyList<T>?> LoadHubListAsync<T>(
        HubTab tab,
        CancellationTokenSource cts,
        Func<CancellationToken, Task<IReadOnlyList<T>>> load)
    {
        try
        {
            var items = await load(cts.Token);
            _hubLoadErrors.Remove(tab);
            SetApiConnectionState(ApiConnectionState.Online);
            return items;
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
            return null;
        }
        catch (Exception ex)
        {
            LauncherSessionLog.Exception($"Hub {tab} laden", ex);
            _hubLoadErrors[tab] = ex.Message;
            SetApiConnectionState(ApiConnectionState.Offline);
            return Array.Empty<T>();
        }
    }

    private void HubTabRadio_Checked(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded || _isSelectingHubTab)
            return;

        var tab = sender == NewsTabRadio ? HubTab.News
            : sender == ChangelogTabRadio ? HubTab.Changelog
            : sender == OnlineTabRadio ? HubTab.Online
            : sender == SupportVideoTabRadio ? HubTab.SupportVideo
            : HubTab.Announcements;
        LauncherSessionLog.ButtonClick("HubTab", tab.ToString());
        SelectHubTab(tab);
        // A click on a tab fetches its content again.
        _ = tab switch
        {
            HubTab.Announcements => RefreshAnnouncementsAsync(),
            HubTab.News => RefreshNewsAsync(),
            HubTab.Changelog => RefreshChangelogAsync(),
            HubTab.Online => RefreshLiveOnlineAsync(),
            _ => SupportVideoTabView.RefreshVideoListAsync(showErrors: true)
        };
    }

    /// <summary>
    /// Shows one hub page and renders it from the loaded lists; lists not loaded yet are fetched,
    /// so the unread badges of every tab fill after sign-in. The Online tab falls back to
    /// Announcements while it is hidden (Vanilla) or locked (control-panel gate).
    /// </summary>
    private void SelectHubTab(HubTab tab)
    {
        if (tab == HubTab.Online && (OnlineTabRadio.Visibility != Visibility.Visible || !OnlineTabRadio.IsEnabled))
            tab = HubTab.Announcements;

        _currentHubTab = tab;
        _isSelectingHubTab = true;
        (tab switch
        {
            HubTab.News => NewsTabRadio,
            HubTab.Changelog => ChangelogTabRadio,
            HubTab.Online => OnlineTabRadio,
            HubTab.SupportVideo => SupportVideoTabRadio,
            _ => AnnouncementsTabRadio
        }).IsChecked = true;
        _isSelectingHubTab = false;

        AnnouncementsTabPanel.Visibility = tab == HubTab.Announcements ? Visibility.Visible : Visibility.Collapsed;
        NewsTabPanel.Visibility = tab == HubTab.News ? Visibility.Visible : Visibility.Collapsed;
        ChangelogTabPanel.Visibility = tab == HubTab.Changelog ? Visibility.Visible : Visibility.Collapsed;
        LiveOnlinePanel.Visibility = tab == HubTab.Online ? Visibility.Visible : Visibility.Collapsed;
        SupportVideoTabView.Visibility = tab == HubTab.SupportVideo ? Visibility.Visible : Visibility.Collapsed;
        UpdateAllHubUnreadBadges();

        if (_steamUser is not null)
        {
            if (_loadedAnnouncements is null)
                _ = RefreshAnnouncementsAsync();
            if (_loadedNews is null)
                _ = RefreshNewsAsync();
            if (_loadedChangelogs is null)
                _ = RefreshChangelogAsync();
        }

        switch (tab)
        {
            case HubTab.Announcements:
                RenderAnnouncements();
                break;
            case HubTab.News:
                RenderNewsEntries();
                break;
            case HubTab.Changelog:
                RenderChangelogEntries();
                break;
            case HubTab.Online:
                RenderLiveOnlinePanelCore(_loadedLiveOnlinePlayers);
                break;
        }
    }

    private void RenderAnnouncements()
    {
        var palette = GetCurrentPalette();
        var announcements = _loadedAnnouncements ?? Array.Empty<DiscordAnnouncement>();
        var error = _hubLoadErrors.GetValueOrDefault(HubTab.Announcements);
        // Cached details keep the palette they were built with.
        DiscordAnnouncementsUiBuilder.ClearDetailCache();
        DiscordAnnouncementsUiBuilder.RenderList(
            AnnouncementsListPanel,
            announcements,
            _selectedAnnouncementId,
            _settings.ReadAnnouncementIds.ToHashSet(),
            SelectAnnouncement,
            palette,
            _loadedAnnouncements is null ? "Ankündigungen werden geladen..." : null,
            error);
        DiscordAnnouncementsUiBuilder.RenderDetail(AnnouncementsDetailPanel, announcements, _selectedAnnouncementId, palette, error);
    }

    private void SelectAnnouncement(string announcementId)
    {
        var announcement = _loadedAnnouncements?.FirstOrDefault(item => item.Id == announcementId);
        if (announcement is null)
            return;

        _selectedAnnouncementId = announcementId;
        MarkRead(_settings.ReadAnnouncementIds, announcementId);
        var palette = GetCurrentPalette();
        DiscordAnnouncementsUiBuilder.UpdateListSelection(
            AnnouncementsListPanel, announcementId, _settings.ReadAnnouncementIds.ToHashSet(), palette);
        DiscordAnnouncementsUiBuilder.ScheduleDetailRender(AnnouncementsDetailPanel, announcement, palette);
    }

    private void RenderNewsEntries()
    {
        RenderHubEntries(NewsEntriesPanel, HubTab.News, _loadedNews, _settings.ReadNewsIds, article => article.Id, (article, palette) =>
        {
            var body = new StackPanel();
            body.Children.Add(CreateHubText(article.Title, palette.TextPrimary, 16, FontWeights.Bold));
            body.Children.Add(CreateHubText(article.PublishedLabel, palette.Muted, 11, FontWeights.Normal));
            if (!string.IsNullOrWhiteSpace(article.ImageUrl))
                body.Children.Add(RemoteImageCache.CreateAsyncImageHost(article.ImageUrl, palette, 220));
            var summary = WebUtility.HtmlDecode(HtmlTagRegex.Replace(article.SummaryHtml, " "));
            body.Children.Add(CreateHubText(Regex.Replace(summary, @"\s+", " ").Trim(), palette.TextSecondary, 13, FontWeights.Normal));
            if (!string.IsNullOrWhiteSpace(article.Link))
            {
                var open = new Button { Content = "Artikel öffnen", Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 8, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
                open.Click += (_, _) => OpenInBrowser(article.Link);
                body.Children.Add(open);
            }

            return body;
        }, "News werden geladen...", "Keine News vorhanden.");
    }

    private void RenderChangelogEntries()
    {
        RenderHubEntries(ChangelogEntriesPanel, HubTab.Changelog, _loadedChangelogs, _settings.ReadChangelogIds, entry => entry.Id, (entry, palette) =>
        {
            var body = new StackPanel();
            body.Children.Add(CreateHubText($"{entry.Number} · {entry.Title}", palette.TextPrimary, 16, FontWeights.Bold));
            var packageColor = ColorConverter.ConvertFromString(entry.PackageColor) is Color color ? color : palette.Muted;
            var flags = (entry.IsMajor ? " · Major-Update" : string.Empty) + (entry.ArmaSyncRequired ? " · Mod-Sync erforderlich" : string.Empty);
            body.Children.Add(CreateHubText(entry.PackageName + flags, packageColor, 12, FontWeights.SemiBold));
            body.Children.Add(CreateHubText(entry.PublishDate.ToLocalTime().ToString("dd.MM.yyyy"), palette.Muted, 11, FontWeights.Normal));
            foreach (var (heading, items) in new[] { ("Neu", entry.NewItems), ("Geändert", entry.ChangeItems), ("Behoben", entry.BugfixItems) })
            {
                if (items.Count == 0)
                    continue;
                body.Children.Add(CreateHubText(heading, palette.AccentLight, 13, FontWeights.SemiBold));
                foreach (var item in items)
                    body.Children.Add(CreateHubText("• " + item, palette.TextSecondary, 13, FontWeights.Normal));
            }

            return body;
        }, "Changelog wird geladen...", "Keine Changelog-Einträge vorhanden.");
    }

    /// <summary>
    /// One card per entry with an unread dot; a click on a card marks it read. Shows the loading,
    /// error or empty text instead when there is nothing to list.
    /// </summary>
    private void RenderHubEntries<T>(
        Panel target,
        HubTab tab,
        IReadOnlyList<T>? entries,
        List<string> readIds,
        Func<T, string> getId,
        Func<T, ChannelPalette, UIElement> buildBody,
        string loadingMessage,
        string emptyMessage)
    {
        var palette = GetCurrentPalette();
        target.Children.Clear();
        var message = _hubLoadErrors.TryGetValue(tab, out var error) ? "Inhalte konnten nicht geladen werden: " + error
            : entries is null ? loadingMessage
            : entries.Count == 0 ? emptyMessage
            : null;
        if (message is not null)
        {
            target.Children.Add(CreateHubText(message, palette.Muted, 14, FontWeights.Normal));
            return;
        }

        foreach (var entry in entries!)
        {
            var id = getId(entry);
            var isUnread = !readIds.Contains(id);
            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.Children.Add(buildBody(entry, palette));
            if (isUnread && HubUnreadListItemUi.TryCreateUnreadDot(palette) is { } dot)
            {
                Grid.SetColumn(dot, 1);
                row.Children.Add(dot);
            }

            var card = new Border
            {
                Margin = new Thickness(0, 0, 0, 10),
                Padding = new Thickness(14),
                CornerRadius = new CornerRadius(12),
                BorderThickness = new Thickness(1),
                Background = new SolidColorBrush(palette.SurfaceMid),
                BorderBrush = new SolidColorBrush(HubUnreadListItemUi.ResolveListBorderColor(false, isUnread, palette.Accent, palette.Border, palette)),
                Child = row
            };
            card.MouseLeftButtonUp += (_, _) =>
            {
                if (MarkRead(readIds, id))
                    SelectHubTab(tab);
            };
            target.Children.Add(card);
        }
    }

    private static TextBlock CreateHubText(string text, Color color, double fontSize, FontWeight weight) => new()
    {
        Text = text,
        Foreground = new SolidColorBrush(color),
        FontSize = fontSize,
        FontWeight = weight,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 0, 0, 4)
    };

    private void RenderLiveOnlinePanelCore(IReadOnlyList<LiveOnlinePlayer> players)
    {
        if (_hubLoadErrors.TryGetValue(HubTab.Online, out var error))
        {
            LiveOnlineHeaderPanel.Children.Clear();
            LiveOnlineContentPanel.Children.Clear();
            LiveOnlineContentPanel.Children.Add(CreateHubText("Online-Liste konnte nicht geladen werden: " + error, GetCurrentPalette().Muted, 14, FontWeights.Normal));
            return;
        }

        OnlineUiBuilder.Render(LiveOnlineHeaderPanel, LiveOnlineContentPanel, players, GetCurrentPalette());
    }

    /// <summary>Adds the id to the read list and saves it; false when it was read already.</summary>
    private bool MarkRead(List<string> readIds, string id)
    {
        if (readIds.Contains(id))
            return false;

        readIds.Add(id);
        _settingsService.Save(_settings);
        UpdateAllHubUnreadBadges();
        return true;
    }

    private void MarkAllReadButton_Click(object sender, RoutedEventArgs e)
    {
        var (tab, readIds, ids) =
            sender == NewsMarkAllReadButton ? (HubTab.News, _settings.ReadNewsIds, _loadedNews?.Select(article => article.Id))
            : sender == ChangelogMarkAllReadButton ? (HubTab.Changelog, _settings.ReadChangelogIds, _loadedChangelogs?.Select(entry => entry.Id))
            : (HubTab.Announcements, _settings.ReadAnnouncementIds, _loadedAnnouncements?.Select(item => item.Id));
        LauncherSessionLog.ButtonClick("MarkAllRead", tab.ToString());
        readIds.AddRange((ids ?? []).Except(readIds).ToList());
        _settingsService.Save(_settings);
        UpdateAllHubUnreadBadges();
        if (_currentHubTab == tab)
            SelectHubTab(tab);
    }

    private void UpdateAllHubUnreadBadges()
    {
        SetUnreadBadge(AnnouncementsUnreadBadge, AnnouncementsUnreadBadgeText, AnnouncementsMarkAllReadButton,
            _loadedAnnouncements?.Select(item => item.Id), _settings.ReadAnnouncementIds, HubTab.Announcements);
        SetUnreadBadge(NewsUnreadBadge, NewsUnreadBadgeText, NewsMarkAllReadButton,
            _loadedNews?.Select(article => article.Id), _settings.ReadNewsIds, HubTab.News);
        SetUnreadBadge(ChangelogUnreadBadge, ChangelogUnreadBadgeText, ChangelogMarkAllReadButton,
            _loadedChangelogs?.Select(entry => entry.Id), _settings.ReadChangelogIds, HubTab.Changelog);
    }

    /// <summary>The badge shows the unread count; "mark all read" shows on its own tab while any is unread.</summary>
    private void SetUnreadBadge(Border badge, TextBlock text, Button markAllRead, IEnumerable<string>? ids, List<string> readIds, HubTab tab)
    {
        var unread = (ids ?? []).Count(id => !readIds.Contains(id));
        badge.Visibility = unread > 0 ? Visibility.Visible : Visibility.Collapsed;
        text.Text = unread.ToString();
        markAllRead.Visibility = unread > 0 && _currentHubTab == tab ? Visibility.Visible : Visibility.Collapsed;
    }
}

public enum StatusBarTone
{
    Neutral,
    Success,
    Warning,
    Attention
}

public enum HubTab
{
    Announcements,
    News,
    Changelog,
    Online,
    SupportVideo
}

public enum ApiConnectionState
{
    Unknown,
    Online,
    Offline
}
