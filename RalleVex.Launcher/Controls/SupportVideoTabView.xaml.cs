/*
 * Lets a signed-in Steam user upload a support video, either a local file (picked in a dialog or
 * dropped) or a Medal.tv URL, through the upload coordinator. It also lists that user's videos
 * newest first, shows details for the selected one, and plays its public URL in a WebView2 by
 * loading generated HTML. SetSteamUser drives the flow: it clears the details and either disables
 * uploading or starts a list refresh. The shared _isBusy flag, set through SetBusyState, blocks
 * uploads, playback, browsing, refresh and drops while an operation runs. Each upload or playback
 * start replaces _operationCts after cancelling the previous source.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using RalleVex.Launcher.Models;
using RalleVex.Launcher.Services;

namespace RalleVex.Launcher.Controls;

/// <summary>Tab „Support-Video“ mit zwei Uploadwegen, WebView2-Vorschau und Transfer-Fortschritt.</summary>
public partial class SupportVideoTabView : UserControl
{
    /// <summary>
    /// All four services are built in the constructor from one shared SecretsService; the
    /// coordinator combines the video and SFTP services with a remote download service.
    /// </summary>
    private readonly LauncherSupportVideoService _videoService;
    private readonly SupportVideoUploadCoordinator _uploadCoordinator;
    private readonly SupportVideoSftpService _sftpService;
    private readonly SupportVideoStreamService _streamService;

    /// <summary>
    /// Null means signed out: listing returns early and the upload button stays disabled.
    /// </summary>
    private SteamAuthResult? _steamUser;
    private string? _selectedLocalFilePath;
    /// <summary>
    /// Only uploads pass this token on; playback just cancels and replaces it.
    /// </summary>
    private CancellationTokenSource? _operationCts;
    /// <summary>
    /// Written only by SetBusyState; read by the drag, drop, upload and play handlers to ignore
    /// input mid-operation.
    /// </summary>
    private bool _isBusy;
    /// <summary>
    /// Set only after EnsureCoreWebView2Async completes, so StopPlayback never navigates an
    /// uninitialised WebView.
    /// </summary>
    private bool _webViewReady;
    /// <summary>
    /// Set when a video's HTML is loaded into the preview and cleared by every StopPlayback call.
    /// </summary>
    private LauncherSupportVideo? _activeVideo;
    /// <summary>
    /// Source for the copy action on the last-upload panel; set by ShowUploadedLink.
    /// </summary>
    private string? _lastUploadedPublicUrl;
    /// <summary>
    /// Video whose link the detail panel copies; set in ShowVideoDetails.
    /// </summary>
    private LauncherSupportVideo? _detailVideo;

    public SupportVideoTabView()
    {
        InitializeComponent();

        var secrets = new SecretsService();
        _videoService = new LauncherSupportVideoService(secrets);
        _sftpService = new SupportVideoSftpService(secrets);
        _streamService = new SupportVideoStreamService(secrets);
        _uploadCoordinator = new SupportVideoUploadCoordinator(
            _videoService,
            _sftpService,
            new SupportVideoRemoteDownloadService());

        // WebView2 initialisation waits for Loaded; leaving the visual tree stops playback and the
        // stream service.
        Loaded += async (_, _) => await EnsureWebViewAsync();
        Unloaded += (_, _) => StopPlayback(resetStream: true);
    }

    /// <summary>Aktueller Steam-Nutzer aus dem Launcher-Host.</summary>
    public void SetSteamUser(SteamAuthResult? steamUser)
    {
        _steamUser = steamUser;
        // Any running preview belongs to the previous user, so it is stopped before the view
        // changes.
        StopPlayback(resetStream: true);
        // The previous account's video details are hidden for any switch, to a user or to none.
        VideoDetailHost.Visibility = Visibility.Collapsed;
        VideoDetailPlaceholderTextBlock.Visibility = Visibility.Visible;

        if (_steamUser is null)
        {
            VideoListHost.Visibility = Visibility.Collapsed;
            VideoListStatusTextBlock.Visibility = Visibility.Visible;
            VideoListStatusTextBlock.Text = "Melde dich an, um deine Support-Videos zu sehen.";
            StartUploadButton.IsEnabled = false;
            return;
        }

        StartUploadButton.IsEnabled = true;
        // Fire-and-forget with showErrors false, so a failure here only changes the status text
        // and never opens a message box.
        _ = RefreshVideoListAsync(showErrors: false);
    }

    /// <summary>Kanal-Akzent auf Upload- und Wiedergabekomponenten des Tabs.</summary>
    public void ApplyChannelTheme(ChannelPalette palette)
    {
        var accent = new SolidColorBrush(palette.Accent);
        var accentLight = new SolidColorBrush(palette.AccentLight);
        var accentFg = new SolidColorBrush(palette.AccentForeground);
        var primaryText = new SolidColorBrush(palette.TextPrimary);
        TransferProgressBar.Foreground = accent;
        TransferStatusTextBlock.Foreground = accent;
        TransferProgressPanel.BorderBrush = accentLight;
        StartUploadButton.Background = accent;
        StartUploadButton.BorderBrush = accentLight;
        StartUploadButton.Foreground = accentFg;
        PlayPauseVideoButton.Background = accent;
        PlayPauseVideoButton.BorderBrush = accentLight;
        PlayPauseVideoButton.Foreground = accentFg;
        LastUploadLinkPanel.BorderBrush = accentLight;
        DetailLinkTextBlock.Foreground = primaryText;
        LastUploadLinkTextBlock.Foreground = primaryText;
    }

    /// <summary>Lädt die Video-Liste vom Server.</summary>
    public async Task RefreshVideoListAsync(bool showErrors)
    {
        if (_steamUser is null)
        {
            return;
        }

        try
        {
            // The schema check runs before every query, not just once.
            await _videoService.EnsureSchemaAsync();
            var videos = await _videoService.GetForSteamAsync(_steamUser.SteamId64);
            // Sorting by UploadedAt descending puts the newest upload at the top of the list.
            var ordered = videos.OrderByDescending(video => video.UploadedAt).ToList();

            VideoListBox.ItemsSource = ordered;
            VideoListHost.Visibility = Visibility.Visible;
            // An empty result keeps the list host visible and shows the "no videos yet" status
            // text alongside it.
            VideoListStatusTextBlock.Visibility = ordered.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            VideoListStatusTextBlock.Text = ordered.Count == 0
                ? "Noch keine Support-Videos hochgeladen."
                : string.Empty;
        }
        catch (Exception exception)
        {
            VideoListHost.Visibility = Visibility.Collapsed;
            VideoListStatusTextBlock.Visibility = Visibility.Visible;
            VideoListStatusTextBlock.Text = "Support-Videos konnten nicht geladen werden.";
            if (showErrors)
            {
                MessageBox.Show(exception.Message, "Support-Video", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }

    private void UploadModeRadio_Checked(object sender, RoutedEventArgs e)
    {
        // Checked can be raised before the control has loaded, and panel switching is skipped
        // until then.
        if (!IsLoaded)
        {
            return;
        }

        var useLocalFile = UploadModeFileRadio.IsChecked == true;
        FileUploadPanel.Visibility = useLocalFile ? Visibility.Visible : Visibility.Collapsed;
        UrlUploadPanel.Visibility = useLocalFile ? Visibility.Collapsed : Visibility.Visible;

        // Wahl-Akzent auf der aktiven Uploadkarte.
        FileUploadPanel.BorderBrush = useLocalFile
            ? (Brush)FindResource("AccentLightBrush")
            : (Brush)FindResource("BorderNeutralBrush");
        FileUploadPanel.BorderThickness = useLocalFile ? new Thickness(1.5) : new Thickness(1.0);

        // Both texts are set to the same Medal.tv wording on every mode change, whichever mode is
        // chosen.
        UrlHintTextBlock.Text = "Medal.tv-Link einfügen";
        UrlHelperTextBlock.Text = "Der Medal.tv-Clip wird direkt im Launcher heruntergeladen und anschließend hochgeladen.";
    }

    private void BrowseFileButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Support-Video auswählen",
            Filter = "Video-Dateien|*.mp4;*.mkv;*.webm;*.avi;*.mov;*.wmv",
        };

        if (dialog.ShowDialog() == true)
        {
            SetSelectedFile(dialog.FileName);
        }
    }

    /// <summary>Verhindert No-Drop-Symboliken und unterstützt Drag & Drop von Videos.</summary>
    private void FileDropBorder_DragOver(object sender, DragEventArgs e)
    {
        if (_isBusy)
        {
            e.Effects = DragDropEffects.None;
            e.Handled = true;
            return;
        }

        // Only the first dropped path is checked; Copy is offered only for a supported video,
        // otherwise the cursor shows no-drop.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop)
                    && e.Data.GetData(DataFormats.FileDrop) is string[] dropped
                    && dropped.Length > 0
                    && SupportVideoFileValidator.IsSupportedVideoFile(dropped[0])
            ? DragDropEffects.Copy
            : DragDropEffects.None;
        e.Handled = true;
    }

    private void FileDropBorder_Drop(object sender, DragEventArgs e)
    {
        if (_isBusy || !e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            return;
        }

        // Only the first file of a multi-file drop is used.
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] files || files.Length == 0)
        {
            return;
        }

        SetSelectedFile(files[0]);
    }

    private void SetSelectedFile(string filePath)
    {
        // On failure the validator's message is shown and the earlier selection stays as it was.
        if (!SupportVideoFileValidator.TryValidate(filePath, out var validationError))
        {
            MessageBox.Show(validationError, "Support-Video", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        _selectedLocalFilePath = filePath;
        // Reads the file length again for the label, then switches the upload mode to the file
        // option.
        SelectedFileTextBlock.Text = $"{Path.GetFileName(filePath)} ({LauncherSupportVideo.FormatBytes(new FileInfo(filePath).Length)})";
        UploadModeFileRadio.IsChecked = true;
    }

    private async void StartUploadButton_Click(object sender, RoutedEventArgs e)
    {
        if (_steamUser is null)
        {
            MessageBox.Show("Bitte melde dich zuerst mit Steam an.", "Support-Video", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // This configuration check runs before the mode is looked at, so it blocks URL uploads as
        // well as file uploads.
        if (!_sftpService.HasConfiguration)
        {
            MessageBox.Show(
                "Lokale Video-Uploads sind derzeit nicht verfügbar. Ein serverseitiger Upload-Endpunkt wird benötigt.",
                "Support-Video",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        if (_isBusy)
        {
            return;
        }

        var description = DescriptionTextBox.Text.Trim();
        // Cancels whatever source an earlier upload or playback left behind before creating this
        // upload's token.
        _operationCts?.Cancel();
        _operationCts = new CancellationTokenSource();
        var cancellationToken = _operationCts.Token;

        try
        {
            // Busy state is set inside the try, so the early return below for a missing file still
            // runs the finally block and re-enables the controls.
            SetBusyState(true);
            LastUploadLinkPanel.Visibility = Visibility.Collapsed;

            LauncherSupportVideo uploaded;
            if (UploadModeFileRadio.IsChecked == true)
            {
                if (string.IsNullOrWhiteSpace(_selectedLocalFilePath) || !File.Exists(_selectedLocalFilePath))
                {
                    MessageBox.Show("Bitte wähle zuerst eine Videodatei aus.", "Support-Video", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                uploaded = await _uploadCoordinator.UploadLocalFileAsync(
                    _steamUser.SteamId64,
                    _steamUser.PersonaName,
                    _selectedLocalFilePath,
                    description,
                    SupportVideoSourceType.Upload,
                    sourceUrl: null,
                    CreateProgressReporter(),
                    cancellationToken);
            }
            else
            {
                // The URL is only trimmed here; checking it is left to the coordinator.
                uploaded = await _uploadCoordinator.UploadFromUrlAsync(
                    _steamUser.SteamId64,
                    _steamUser.PersonaName,
                    SourceUrlTextBox.Text.Trim(),
                    SupportVideoSourceType.Medal,
                    description,
                    CreateProgressReporter(),
                    cancellationToken);
            }

            // On success the inputs and file selection are reset before the list is reloaded.
            ShowUploadedLink(uploaded);
            DescriptionTextBox.Clear();
            SourceUrlTextBox.Clear();
            _selectedLocalFilePath = null;
            SelectedFileTextBlock.Text = "Keine Datei ausgewählt";
            await RefreshVideoListAsync(showErrors: true);
            // The returned object is selected only if the refreshed list holds a matching item, so
            // the details are also shown directly.
            VideoListBox.SelectedItem = uploaded;
            ShowVideoDetails(uploaded);
        }
        catch (OperationCanceledException)
        {
            TransferStatusTextBlock.Text = "Vorgang abgebrochen.";
        }
        catch (Exception exception)
        {
            MessageBox.Show(exception.Message, "Support-Video", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            SetBusyState(false);
            // The progress panel is hidden after every outcome: success, cancellation or error.
            TransferProgressPanel.Visibility = Visibility.Collapsed;
        }
    }

    private async void PlayPauseVideoButton_Click(object sender, RoutedEventArgs e)
    {
        // Playback needs a selected video and a signed-in user, and it is ignored while busy.
        if (VideoListBox.SelectedItem is not LauncherSupportVideo video || _steamUser is null || _isBusy)
        {
            return;
        }

        await StartPlaybackAsync(video);
    }

    private void VideoListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A cleared selection (null) leaves the current details on screen.
        if (VideoListBox.SelectedItem is LauncherSupportVideo video)
        {
            ShowVideoDetails(video);
        }
    }

    private void RefreshVideosButton_Click(object sender, RoutedEventArgs e)
    {
        _ = RefreshVideoListAsync(showErrors: true);
    }

    /// <summary>Zeigt Link, Metadaten und Player für das gewählte Video.</summary>
    private void ShowVideoDetails(LauncherSupportVideo video)
    {
        // Switching to another video always stops the current preview first.
        StopPlayback(resetStream: true);

        _detailVideo = video;
        VideoDetailPlaceholderTextBlock.Visibility = Visibility.Collapsed;
        VideoDetailHost.Visibility = Visibility.Visible;
        DetailLinkTextBlock.Text = GetDisplayLink(video.PublicWatchUrl);
        DetailCopyHintTextBlock.Text = "Klicken zum Kopieren";
        // The upload time is shown as day.month.year · hour:minute.
        DetailMetaTextBlock.Text =
            $"Hochgeladen: {video.UploadedAt:dd.MM.yyyy · HH:mm}  ·  Quelle: {video.SourceTypeLabel}  ·  Größe: {video.FileSizeLabel}";
        DetailDescriptionTextBlock.Text = string.IsNullOrWhiteSpace(video.Description)
            ? "Keine Beschreibung hinterlegt."
            : video.Description;
        PlayPauseVideoButton.Content = "Video abspielen";
    }

    private void LastUploadLinkBorder_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // The hint text passed here is restored two seconds after a successful copy.
        CopyPublicLink(_lastUploadedPublicUrl, LastUploadCopyHintTextBlock, "Klicken zum Kopieren · Link im Browser öffnen für Videowiedergabe");
    }

    private void DetailLinkBorder_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        CopyPublicLink(_detailVideo?.PublicWatchUrl, DetailCopyHintTextBlock, "Klicken zum Kopieren");
    }

    private void ShowUploadedLink(LauncherSupportVideo uploaded)
    {
        _lastUploadedPublicUrl = uploaded.PublicWatchUrl;
        LastUploadLinkTextBlock.Text = GetDisplayLink(uploaded.PublicWatchUrl);
        LastUploadCopyHintTextBlock.Text = "Klicken zum Kopieren · Link im Browser öffnen für Videowiedergabe";
        LastUploadLinkPanel.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Null or blank URLs become a fixed placeholder text instead of an empty link.
    /// </summary>
    private static string GetDisplayLink(string? publicWatchUrl)
        => !string.IsNullOrWhiteSpace(publicWatchUrl)
            ? publicWatchUrl!
            : "Kein öffentlicher Video-Link verfügbar.";

    private void CopyPublicLink(string? url, TextBlock hintTextBlock, string defaultHint)
    {
        // Blank links show a warning and leave the clipboard and hint untouched.
        if (string.IsNullOrWhiteSpace(url))
        {
            MessageBox.Show("Kein öffentlicher Video-Link verfügbar.", "Support-Video", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        Clipboard.SetText(url!);
        hintTextBlock.Text = "Kopiert!";
        ResetCopyHintLater(hintTextBlock, defaultHint);
    }

    private void ResetCopyHintLater(TextBlock hintTextBlock, string defaultHint)
    {
        // Each hint gets its own timer, so a second copy within two seconds cannot stop the reset
        // of the first hint.
        var copyHintTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        copyHintTimer.Tick += (_, _) =>
        {
            hintTextBlock.Text = defaultHint;
            copyHintTimer.Stop();
        };
        copyHintTimer.Start();
    }

    /// <summary>Startet Wiedergabe innerhalb der WebView2.</summary>
    private async Task StartPlaybackAsync(LauncherSupportVideo video)
    {
        // Playback does not use this token; the swap only cancels any earlier operation.
        _operationCts?.Cancel();
        _operationCts = new CancellationTokenSource();

        try
        {
            SetBusyState(true);
            // Clears the previous video before the new one is prepared.
            StopPlayback(resetStream: true);

            TransferProgressPanel.Visibility = Visibility.Visible;
            TransferStatusTextBlock.Text = "Öffentlicher Video-Stream wird vorbereitet...";
            TransferProgressBar.IsIndeterminate = true;
            TransferPercentTextBlock.Text = string.Empty;
            TransferBytesTextBlock.Text = "Direktstream über die Launcher-API";

            // The WebView must be ready before NavigateToString; a blank PublicWatchUrl throws
            // into the catch, which shows the message and stops playback.
            await EnsureWebViewAsync();
            if (string.IsNullOrWhiteSpace(video.PublicWatchUrl))
            {
                throw new InvalidOperationException("Für dieses Video ist kein öffentlicher Stream-Link verfügbar.");
            }

            _activeVideo = video;
            await LoadVideoHtmlAsync(video.PublicWatchUrl!);

            // After a successful load the same button reloads the video on the next click.
            PlayPauseVideoButton.Content = "Neu laden";
        }
        catch (Exception exception)
        {
            MessageBox.Show(exception.Message, "Support-Video", MessageBoxButton.OK, MessageBoxImage.Error);
            StopPlayback(resetStream: true);
        }
        finally
        {
            // Undoes the indeterminate bar set above, whether the load succeeded or failed.
            TransferProgressBar.IsIndeterminate = false;
            TransferProgressPanel.Visibility = Visibility.Collapsed;
            SetBusyState(false);
        }
    }

    private async Task EnsureWebViewAsync()
    {
        if (_webViewReady)
        {
            return;
        }

        // The flag stays false if initialisation throws, so a later call tries again.
        await PreviewWebView.EnsureCoreWebView2Async();
        _webViewReady = true;
    }

    private Task LoadVideoHtmlAsync(string sourceUrl)
    {
        // NavigateToString returns without waiting for the page to load, so the returned task is
        // already complete.
        PreviewWebView.NavigateToString(BuildVideoHtml(sourceUrl));
        return Task.CompletedTask;
    }

    private static string BuildVideoHtml(string sourceUrl)
    {
        // HTML-encoding keeps quotes and ampersands in the URL from breaking the src attribute;
        // for example & becomes &amp;.
        var escapedUrl = WebUtility.HtmlEncode(sourceUrl);
        // In this verbatim interpolated string, doubled braces become the literal CSS braces and
        // doubled quotes delimit the src value.
        return $@"<!DOCTYPE html>
<html><head><meta charset='utf-8'>
<style>
html,body{{margin:0;height:100%;background:#101510;overflow:hidden;}}
video{{width:100%;height:100%;object-fit:contain;background:#101510;}}
video::-webkit-media-controls-panel{{background:#202026;}}
</style></head>
<body>
<video controls autoplay preload='metadata' src=""{escapedUrl}""></video>
</body></html>";
    }

    private void StopPlayback(bool resetStream)
    {
        if (_webViewReady)
        {
            // Replaces any video page with an empty page in the same dark background colour.
            PreviewWebView.NavigateToString("<html><body style='margin:0;background:#101510'></body></html>");
        }

        _activeVideo = null;
        PlayPauseVideoButton.Content = "Video abspielen";
        // Every call in this class passes true, so the stream service is stopped each time.
        if (resetStream)
        {
            _streamService.Stop();
        }
    }

    private IProgress<SupportVideoTransferProgress> CreateProgressReporter()
        => new Progress<SupportVideoTransferProgress>(report =>
        {
            // Each report runs its UI updates through the control's Dispatcher.
            Dispatcher.Invoke(() =>
            {
                TransferProgressPanel.Visibility = Visibility.Visible;
                TransferStatusTextBlock.Text = report.Message;
                TransferProgressBar.IsIndeterminate = false;
                TransferProgressBar.Value = report.Percent;
                // The percent is rounded to a whole number, so 42.6 is shown as "43%".
                TransferPercentTextBlock.Text = $"{report.Percent:0}%";
                // The byte line has three cases: a positive total other than 100 shows
                // "transferred / total"; a total of exactly 100 shows "Download abgeschlossen";
                // zero or a negative total shows the pending text.
                if (report.TotalBytes > 0 && report.TotalBytes != 100)
                {
                    TransferBytesTextBlock.Text =
                        $"{LauncherSupportVideo.FormatBytes(report.BytesTransferred)} / {LauncherSupportVideo.FormatBytes(report.TotalBytes)}";
                }
                else if (report.TotalBytes == 100)
                {
                    TransferBytesTextBlock.Text = "Download abgeschlossen";
                }
                else
                {
                    TransferBytesTextBlock.Text = "Fortschritt wird ermittelt...";
                }
            });
        });

    private void SetBusyState(bool isBusy)
    {
        _isBusy = isBusy;
        // Upload stays disabled after an operation if no user is signed in.
        StartUploadButton.IsEnabled = !isBusy && _steamUser is not null;
        BrowseFileButton.IsEnabled = !isBusy;
        PlayPauseVideoButton.IsEnabled = !isBusy;
        RefreshVideosButton.IsEnabled = !isBusy;
        // Drops are turned off on the upload panel as well as being rejected by the drag handlers
        // while busy.
        FileUploadPanel.AllowDrop = !isBusy;
    }
}
