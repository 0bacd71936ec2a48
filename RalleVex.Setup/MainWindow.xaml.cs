using System.ComponentModel;
using System.IO;
using System.Windows;
using Microsoft.Win32;

namespace RalleVex.Setup;

public partial class MainWindow : Window
{
    private ExistingInstallation? _existing;
    private CancellationTokenSource? _cancellation;

    public MainWindow()
    {
        // Nothing else here: WPF also constructs this window on the /uninstall path.
        InitializeComponent();
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        InstallDirectoryBox.Text = InstallerEngine.GetDefaultInstallDirectory();
        ShowState();
    }

    private void ShowState()
    {
        // An existing install offers only repair and uninstall, so no second folder gets registered
        // over it.
        _existing = InstallerEngine.TryGetExistingInstallation();
        InstallPanel.Visibility = _existing is null ? Visibility.Visible : Visibility.Collapsed;
        ExistingPanel.Visibility = _existing is null ? Visibility.Collapsed : Visibility.Visible;
        if (_existing is not null)
        {
            ExistingText.Text = $"RalleVex Hub ist installiert in:\n{_existing.InstallDirectory}\nVersion: {_existing.Version ?? "unbekannt"}";
        }
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog();
        if (dialog.ShowDialog(this) == true)
        {
            // Uninstall deletes the install folder, so the product gets its own folder under the
            // picked one.
            InstallDirectoryBox.Text = Path.Combine(dialog.FolderName, InstallerEngine.ProductName);
        }
    }

    private async void Install_Click(object sender, RoutedEventArgs e)
    {
        var installDirectory = InstallDirectoryBox.Text.Trim();
        var createDesktopShortcut = DesktopShortcutBox.IsChecked == true;
        var startLauncher = StartLauncherBox.IsChecked == true;
        if (!await RunAsync("Installation", (progress, cancellationToken) =>
                InstallerEngine.InstallAsync(installDirectory, createDesktopShortcut, progress, cancellationToken))
            || !startLauncher)
        {
            return;
        }

        try
        {
            InstallerEngine.LaunchLauncher(installDirectory);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                this,
                $"Die Installation ist abgeschlossen, RalleVex Hub konnte aber nicht gestartet werden: {ex.Message}",
                InstallerEngine.ProductName,
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    private async void Repair_Click(object sender, RoutedEventArgs e)
    {
        var installDirectory = _existing!.InstallDirectory;
        // The engine does not record whether a desktop link was made, so repair keeps the one found.
        var createDesktopShortcut = File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "RalleVex Hub.lnk"));
        await RunAsync("Reparatur", (progress, cancellationToken) =>
            InstallerEngine.RepairAsync(installDirectory, createDesktopShortcut, progress, cancellationToken));
    }

    private async void Uninstall_Click(object sender, RoutedEventArgs e)
    {
        var result = MessageBox.Show(
            this,
            $"Möchtest du RalleVex Hub wirklich deinstallieren?\n\n{_existing!.InstallDirectory}",
            InstallerEngine.ProductName,
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);
        if (result != MessageBoxResult.Yes)
        {
            return;
        }

        // Closing at once lets the engine's delayed rmdir remove a setup that runs from inside the
        // install folder.
        if (await RunAsync("Deinstallation", InstallerEngine.UninstallAsync))
        {
            Close();
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        _cancellation?.Cancel();
    }

    private void Window_Closing(object? sender, CancelEventArgs e)
    {
        // Closing while a job runs cancels the job instead; the window stays until it has stopped.
        if (_cancellation is not null)
        {
            e.Cancel = true;
            _cancellation.Cancel();
        }
    }

    private async Task<bool> RunAsync(string jobName, Func<IProgress<InstallProgress>, CancellationToken, Task> job)
    {
        _cancellation = new CancellationTokenSource();
        SetBusy(true);
        // Created on the UI thread, so the engine's reports from worker threads arrive here.
        var progress = new Progress<InstallProgress>(report =>
        {
            JobProgressBar.Value = report.Percent;
            StatusText.Text = report.Message;
        });

        try
        {
            await job(progress, _cancellation.Token);
            return true;
        }
        catch (OperationCanceledException)
        {
            StatusText.Text = $"{jobName} abgebrochen.";
        }
        catch (Exception ex)
        {
            StatusText.Text = $"{jobName} fehlgeschlagen.";
            MessageBox.Show(
                this,
                $"{jobName} fehlgeschlagen: {ex.Message}",
                InstallerEngine.ProductName,
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            _cancellation.Dispose();
            _cancellation = null;
            SetBusy(false);
            ShowState();
        }

        return false;
    }

    private void SetBusy(bool busy)
    {
        InstallPanel.IsEnabled = !busy;
        ExistingPanel.IsEnabled = !busy;
        CancelButton.IsEnabled = busy;
    }
}
