/*
 * Lets the user edit a caller-supplied LauncherSettings object: the Arma 3 path, the mods folder,
 * download and check parallelism, and launch flags. It also shows the terms-of-use status with
 * legal links. The constructor fills the controls from the settings, writes the terms text and
 * links, then applies the channel palette. While the user edits, the launch preview is built from
 * a temporary settings object taken from the controls, so unsaved edits show up without touching
 * the real settings. Save copies every control back into the shared object, persists it and
 * returns DialogResult true. Cancel and Close return false without copying, but Reset view
 * persists immediately.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using System.Windows.Documents;
using RalleVex.Launcher.Models;
using RalleVex.Launcher.Services;

namespace RalleVex.Launcher;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// Used both as the visible link text and as the parsed NavigateUri, so it must stay an
    /// absolute URI or the Uri constructor throws while the links are built.
    /// </summary>
    private const string LauncherInfoArchiveUrl = "https://community.example/launcher_info/";

    /// <summary>
    /// The caller's instance, modified in place by Save_Click and ResetViewButton_Click, so the
    /// caller sees those changes directly.
    /// </summary>
    private readonly LauncherSettings _settings;
    private readonly SettingsService _settingsService;
    private readonly Arma3Service _arma3Service;
    /// <summary>
    /// Optional; when null, the info text reports the current terms as not yet accepted.
    /// </summary>
    private readonly LauncherEulaAcceptance? _eulaAcceptance;

    public SettingsWindow(LauncherSettings settings, SettingsService settingsService, Arma3Service arma3Service, LauncherEulaAcceptance? eulaAcceptance = null)
    {
        // Must run before anything else, because every later call reads or writes named controls
        // created here.
        InitializeComponent();
        AppIconHelper.ApplyWindowIcon(this);
        WindowChromeHelper.ApplyModernChrome(this, 52);
        _settings = settings;
        _settingsService = settingsService;
        _arma3Service = arma3Service;
        _eulaAcceptance = eulaAcceptance;
        // ApplyChannelTheme calls BuildLegalLinks again after LoadEulaInfo has built them, so the
        // links are built twice during construction.
        LoadValues();
        LoadEulaInfo();
        ApplyChannelTheme();
    }

    private void LoadValues()
    {
        LaunchParametersBuilder.MigrateLegacyLaunchParameters(_settings);
        // Fallback chain: the normalized stored path first, then an auto-detected install, then an
        // empty box.
        ArmaExeTextBox.Text = _arma3Service.NormalizeLaunchExePath(_settings.Arma3ExePath)
                              ?? _arma3Service.DetectArma3ExePath()
                              ?? string.Empty;
        // Without a stored mods folder, the folder containing the executable is used, e.g. a path
        // ending in \Arma 3\arma3battleye.exe yields the \Arma 3 folder; the ?? turns a null
        // result into an empty string.
        ModsDirectoryTextBox.Text = !string.IsNullOrWhiteSpace(_settings.ModsDirectory)
            ? _settings.ModsDirectory
            : Path.GetDirectoryName(ArmaExeTextBox.Text) ?? string.Empty;
        IncludeOptionalModCheckBox.IsChecked = _settings.IncludeOptionalMod;
        // Stored values outside 1..10 are shown at the nearest bound, e.g. 0 becomes 1 and 25
        // becomes 10; Save_Click clamps the same way.
        ParallelDownloadsSlider.Value = Math.Clamp(_settings.MaxParallelDownloads, 1, 10);
        ParallelDownloadsLabel.Text = ((int)ParallelDownloadsSlider.Value).ToString();
        ParallelChecksSlider.Value = Math.Clamp(_settings.MaxParallelChecks, 1, 10);
        ParallelChecksLabel.Text = ((int)ParallelChecksSlider.Value).ToString();

        NoSplashCheckBox.IsChecked = _settings.UseNoSplash;
        SkipIntroCheckBox.IsChecked = _settings.UseSkipIntro;
        NoLogsCheckBox.IsChecked = _settings.UseNoLogs;
        EnableHtCheckBox.IsChecked = _settings.UseEnableHt;
        NoPauseCheckBox.IsChecked = _settings.UseNoPause;
        HighPriorityCheckBox.IsChecked = _settings.UseHighPriority;
        ShowScriptErrorsCheckBox.IsChecked = _settings.UseShowScriptErrors;

        // Attached only after the initial values are set, so the labels are filled explicitly
        // above; LoadValues runs once, so the handlers are not added twice.
        ParallelDownloadsSlider.ValueChanged += (_, _) => ParallelDownloadsLabel.Text = ((int)ParallelDownloadsSlider.Value).ToString();
        ParallelChecksSlider.ValueChanged += (_, _) => ParallelChecksLabel.Text = ((int)ParallelChecksSlider.Value).ToString();
        ModsDirectoryTextBox.TextChanged += (_, _) => UpdateLaunchPreview();

        UpdateLaunchPreview();
    }

    private void LoadEulaInfo()
    {
        // Any one of these cases counts as not accepted: no record, a rejection, an outdated
        // version, or an AcceptedAt still at DateTime.MinValue, which means no time was recorded.
        if (_eulaAcceptance is null
            || _eulaAcceptance.IsRejected
            || !LauncherEulaConstants.IsCurrentVersion(_eulaAcceptance.Version)
            || _eulaAcceptance.AcceptedAt == DateTime.MinValue)
        {
            EulaAcceptanceInfoTextBlock.Text = "Nutzungsbedingungen für Version 1.2 noch nicht akzeptiert.";
        }
        else
        {
            // Shows the acceptance time as day.month.year hours:minutes in 24-hour format,
            // followed by the accepted version.
            EulaAcceptanceInfoTextBlock.Text =
                $"Nutzungsbedingungen akzeptiert am {_eulaAcceptance.AcceptedAt:dd.MM.yyyy HH:mm} · Version {_eulaAcceptance.Version}";
        }

        BuildLegalLinks();
    }

    private void BuildLegalLinks()
    {
        var palette = LauncherTheme.GetPalette(_settings.GetLauncherChannel());
        var secondary = new SolidColorBrush(palette.TextSecondary);
        var linkBrush = new SolidColorBrush(palette.AccentLight);

        // Clearing first matters because BuildLegalLinks runs twice during construction; otherwise
        // each text block would hold duplicate runs and links.
        EulaTermsLinkTextBlock.Inlines.Clear();
        EulaTermsLinkTextBlock.Inlines.Add(new Run("Nutzungsbedingungen: ") { Foreground = secondary });
        EulaTermsLinkTextBlock.Inlines.Add(CreateLocalLegalHyperlink(
            "Version 1.2",
            "Nutzungsbedingungen Version 1.2",
            "terms-1.2.html",
            linkBrush));

        EulaPrivacyLinkTextBlock.Inlines.Clear();
        EulaPrivacyLinkTextBlock.Inlines.Add(new Run("Datenschutzerklärung: ") { Foreground = secondary });
        EulaPrivacyLinkTextBlock.Inlines.Add(CreateLocalLegalHyperlink(
            "Version 1.1",
            "Datenschutzerklärung Version 1.1",
            "privacy-1.1.html",
            linkBrush));

        EulaArchiveHintTextBlock.Inlines.Clear();
        EulaArchiveHintTextBlock.Inlines.Add(new Run("Ältere Versionen der Nutzungsbedingungen befinden sich im Archiv auf der Website: ")
        {
            Foreground = secondary
        });
        // Unlike the two local documents, the archive link opens outside the launcher in the
        // system's default handler.
        var archiveRun = new Run(LauncherInfoArchiveUrl) { Foreground = linkBrush };
        var hyperlink = new Hyperlink(archiveRun)
        {
            Foreground = linkBrush,
            TextDecorations = TextDecorations.Underline,
            NavigateUri = new Uri(LauncherInfoArchiveUrl)
        };
        hyperlink.RequestNavigate += (_, args) =>
        {
            OpenExternalUrl(args.Uri.AbsoluteUri);
            // Marks the navigation as handled once the URL has been handed to the shell.
            args.Handled = true;
        };
        EulaArchiveHintTextBlock.Inlines.Add(hyperlink);
    }

    /// <summary>
    /// Builds a link without a NavigateUri; clicking opens LegalDocumentWindow modally, owned by
    /// this window, with the given title and file name passed through.
    /// </summary>
    private Hyperlink CreateLocalLegalHyperlink(string linkText, string windowTitle, string fileName, SolidColorBrush accentLight)
    {
        var run = new Run(linkText) { Foreground = accentLight };
        var link = new Hyperlink(run)
        {
            Foreground = accentLight,
            TextDecorations = TextDecorations.Underline
        };
        link.Click += (_, _) => new LegalDocumentWindow(windowTitle, fileName) { Owner = this }.ShowDialog();
        return link;
    }

    private static void OpenExternalUrl(string url)
    {
        // UseShellExecute must be true for a URL to open in the default browser; with false,
        // Process.Start would try to run the URL as a program.
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }

    private void ApplyChannelTheme()
    {
        LauncherTheme.ApplyThemeResources(_settings.GetLauncherChannel());
        var palette = LauncherTheme.GetPalette(_settings.GetLauncherChannel());
        var accentBrush = new SolidColorBrush(palette.Accent);
        var accentLightBrush = new SolidColorBrush(palette.AccentLight);
        var accentForegroundBrush = new SolidColorBrush(palette.AccentForeground);
        var surfaceDarkBrush = new SolidColorBrush(palette.SurfaceDark);
        var surfaceMidBrush = new SolidColorBrush(palette.SurfaceMid);
        var surfaceElevatedBrush = new SolidColorBrush(palette.SurfaceElevated);
        var borderBrush = new SolidColorBrush(palette.Border);
        var mutedBrush = new SolidColorBrush(palette.Muted);
        var textSecondaryBrush = new SolidColorBrush(palette.TextSecondary);
        var textPrimaryBrush = new SolidColorBrush(palette.TextPrimary);
        var trackDarkBrush = new SolidColorBrush(palette.TrackDark);

        SettingsRootBorder.Background = surfaceDarkBrush;
        SettingsRootBorder.BorderBrush = borderBrush;
        SettingsTitleTextBlock.Foreground = accentBrush;
        SettingsSubtitleTextBlock.Foreground = mutedBrush;
        ParallelDownloadsLabel.Foreground = accentBrush;
        ParallelChecksLabel.Foreground = accentBrush;
        LoadedModsPreviewTextBlock.Foreground = textSecondaryBrush;
        LaunchPreviewTextBlock.Foreground = textPrimaryBrush;
        LaunchPreviewBorder.Background = trackDarkBrush;
        LaunchPreviewBorder.BorderBrush = borderBrush;

        ArmaExeTextBox.Background = trackDarkBrush;
        ArmaExeTextBox.BorderBrush = borderBrush;
        ModsDirectoryTextBox.Background = trackDarkBrush;
        ModsDirectoryTextBox.BorderBrush = borderBrush;
        BrowseArmaExeButton.Background = surfaceElevatedBrush;
        BrowseArmaExeButton.BorderBrush = accentBrush;
        BrowseModsDirectoryButton.Background = surfaceElevatedBrush;
        BrowseModsDirectoryButton.BorderBrush = accentBrush;
        CancelSettingsButton.Background = surfaceElevatedBrush;
        CancelSettingsButton.BorderBrush = borderBrush;
        SaveSettingsButton.Background = accentBrush;
        SaveSettingsButton.BorderBrush = accentLightBrush;
        SaveSettingsButton.Foreground = accentForegroundBrush;

        EulaAcceptanceInfoTextBlock.Foreground = textPrimaryBrush;
        EulaInfoLinkCard.Background = surfaceMidBrush;
        // Alpha 110 of 255 gives the card border the accent colour at about 43% opacity.
        EulaInfoLinkCard.BorderBrush = new SolidColorBrush(Color.FromArgb(110, palette.Accent.R, palette.Accent.G, palette.Accent.B));
        EulaInfoLinkLabelTextBlock.Foreground = accentLightBrush;
        EulaArchiveHintTextBlock.Foreground = textSecondaryBrush;
        // Rebuilt here so the link runs take their brushes from the palette after the theme
        // resources have been applied.
        BuildLegalLinks();
    }

    private void SettingsTabRadio_Checked(object sender, RoutedEventArgs e)
    {
        // Checked can fire while the XAML is still loading, before the panel fields are assigned;
        // skipping those calls leaves the initial visibility to the XAML.
        if (!IsLoaded)
        {
            return;
        }

        PathsTabPanel.Visibility = PathsTabRadio.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        DownloadsTabPanel.Visibility = DownloadsTabRadio.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        LaunchTabPanel.Visibility = LaunchTabRadio.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        InfosTabPanel.Visibility = InfosTabRadio.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
    }

    private void LaunchPreviewInputs_Changed(object sender, RoutedEventArgs e)
    {
        UpdateLaunchPreview();
    }

    private void UpdateLaunchPreview()
    {
        var preview = BuildPreviewSettings();
        // The Vanilla channel gets no mod parameter, so its preview shows a fixed note instead of
        // the mod list.
        var includeModParameter = _settings.GetLauncherChannel() != LauncherChannel.Vanilla;
        LoadedModsPreviewTextBlock.Text = includeModParameter
            ? LaunchParametersBuilder.BuildLoadedModsPreview(preview.IncludeOptionalMod)
            : "Vanilla: keine Mod-Parameter";
        LaunchPreviewTextBlock.Text = LaunchParametersBuilder.BuildFullPreview(preview, includeModParameter);
    }

    /// <summary>
    /// A fresh object is built so previews never write into _settings before Save; properties not
    /// set here keep their LauncherSettings defaults.
    /// </summary>
    private LauncherSettings BuildPreviewSettings()
    {
        return new LauncherSettings
        {
            ModsDirectory = ModsDirectoryTextBox.Text.Trim(),
            IncludeOptionalMod = IncludeOptionalModCheckBox.IsChecked == true,
            UseNoSplash = NoSplashCheckBox.IsChecked == true,
            UseSkipIntro = SkipIntroCheckBox.IsChecked == true,
            UseNoLogs = NoLogsCheckBox.IsChecked == true,
            UseEnableHt = EnableHtCheckBox.IsChecked == true,
            UseNoPause = NoPauseCheckBox.IsChecked == true,
            UseHighPriority = HighPriorityCheckBox.IsChecked == true,
            UseShowScriptErrors = ShowScriptErrorsCheckBox.IsChecked == true
        };
    }

    private void BrowseArmaExe_Click(object sender, RoutedEventArgs e)
    {
        // Two filter entries: the BattlEye executable by exact name, or any arma3*.exe; the dialog
        // starts with the BattlEye name filled in.
        var dialog = new OpenFileDialog
        {
            Filter = "Arma 3 BattlEye|arma3battleye.exe|Arma 3|arma3*.exe",
            Title = "Arma 3 Executable auswaehlen",
            FileName = "arma3battleye.exe"
        };

        if (dialog.ShowDialog() == true)
        {
            ArmaExeTextBox.Text = dialog.FileName;
            // The mods folder is filled from the executable's folder only when it is blank, so a
            // folder the user already chose is kept.
            if (string.IsNullOrWhiteSpace(ModsDirectoryTextBox.Text))
            {
                ModsDirectoryTextBox.Text = Path.GetDirectoryName(dialog.FileName) ?? string.Empty;
            }

            // Refreshes even when the mods folder did not change, because the TextChanged handler
            // would not fire in that case.
            UpdateLaunchPreview();
        }
    }

    private void BrowseModsDirectory_Click(object sender, RoutedEventArgs e)
    {
        var selected = BrowseFolder(ModsDirectoryTextBox.Text);
        if (selected is not null)
        {
            ModsDirectoryTextBox.Text = selected;
            UpdateLaunchPreview();
        }
    }

    /// <summary>
    /// Starts in the current folder only if it exists; on cancel it returns null so the caller
    /// keeps the existing text.
    /// </summary>
    private static string? BrowseFolder(string? current)
    {
        using var dialog = new System.Windows.Forms.FolderBrowserDialog
        {
            Description = "Mod-Ordner auswaehlen",
            SelectedPath = Directory.Exists(current) ? current : string.Empty,
            ShowNewFolderButton = true
        };
        return dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK ? dialog.SelectedPath : null;
    }

    private void ResetViewButton_Click(object sender, RoutedEventArgs e)
    {
        // Persists immediately and apart from Save, so cancelling this window does not undo the
        // layout reset.
        WindowLayoutHelper.ResetSavedLayout(_settings);
        _settingsService.Save(_settings);
        if (Owner is not null)
        {
            // The default layout is applied only when an owner window is set.
            WindowLayoutHelper.ApplyDefaultLayout(Owner);
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // If normalization returns null, the trimmed raw entry is stored as typed, so the user's
        // input is never dropped.
        _settings.Arma3ExePath = _arma3Service.NormalizeLaunchExePath(ArmaExeTextBox.Text.Trim())
                                 ?? ArmaExeTextBox.Text.Trim();
        _settings.ModsDirectory = ModsDirectoryTextBox.Text.Trim();
        _settings.IncludeOptionalMod = IncludeOptionalModCheckBox.IsChecked == true;
        // The cast truncates before clamping, e.g. a slider value of 4.7 is stored as 4.
        _settings.MaxParallelDownloads = Math.Clamp((int)ParallelDownloadsSlider.Value, 1, 10);
        _settings.MaxParallelChecks = Math.Clamp((int)ParallelChecksSlider.Value, 1, 10);
        _settings.UseNoSplash = NoSplashCheckBox.IsChecked == true;
        _settings.UseSkipIntro = SkipIntroCheckBox.IsChecked == true;
        _settings.UseNoLogs = NoLogsCheckBox.IsChecked == true;
        _settings.UseEnableHt = EnableHtCheckBox.IsChecked == true;
        _settings.UseNoPause = NoPauseCheckBox.IsChecked == true;
        _settings.UseHighPriority = HighPriorityCheckBox.IsChecked == true;
        _settings.UseShowScriptErrors = ShowScriptErrorsCheckBox.IsChecked == true;
        _settings.LaunchParametersMigrated = true;
        _settingsService.Save(_settings);
        // Setting DialogResult is only valid for a window opened with ShowDialog; WPF throws
        // otherwise, and the owner receives true as the return value.
        DialogResult = true;
        Close();
    }
}
