/*
 * Installs, repairs and removes a per-user copy of the launcher, keeping its registration under
 * HKEY_CURRENT_USER and its files in the user's folders. Installing unpacks a zip payload
 * (embedded resource or a file beside the setup) into a fresh temp folder, copies it into the
 * target folder, creates shortcuts, then writes the uninstall registry key whose UninstallString
 * points at a copy of this setup run with /uninstall. That key's InstallLocation is what the
 * installation lookup and both uninstall paths read to find the folder. Progress is reported in
 * percent bands: 0–5 preparation, 5–50 extraction, 55–80 copying, then fixed steps up to 100.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace RalleVex.Setup;

public static class InstallerEngine
{
    public const string ProductName = "RalleVex Hub";
    public const string LauncherExeName = "RalleVex.Launcher.exe";
    /// <summary>
    /// Relative to HKEY_CURRENT_USER; written by RegisterUninstall and read by the lookup and both
    /// uninstall paths.
    /// </summary>
    public const string UninstallRegistryKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\RalleVex Hub";
    /// <summary>
    /// Manifest resource name tried first by OpenPayloadStream before it falls back to a loose
    /// file.
    /// </summary>
    private const string PayloadResourceName = "RalleVex.Setup.Assets.client-payload.zip";

    public static string GetDefaultInstallDirectory()
    {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RalleVex", "Hub");
    }

    public static string GetSetupExecutablePath()
    {
        // Tries the main module's file, then the process path, and finally the app base directory,
        // which is a folder rather than an exe.
        return Process.GetCurrentProcess().MainModule?.FileName ?? Environment.ProcessPath ?? AppContext.BaseDirectory;
    }

    public static ExistingInstallation? TryGetExistingInstallation()
    {
        // Counts as installed only when the registry names a folder and the launcher exe still
        // exists there; a missing DisplayVersion yields a null version.
        var installLocation = Registry.GetValue($@"HKEY_CURRENT_USER\{UninstallRegistryKey}", "InstallLocation", null) as string;
        if (string.IsNullOrWhiteSpace(installLocation))
        {
            return null;
        }

        var launcherPath = Path.Combine(installLocation, LauncherExeName);
        if (!File.Exists(launcherPath))
        {
            return null;
        }

        var version = Registry.GetValue($@"HKEY_CURRENT_USER\{UninstallRegistryKey}", "DisplayVersion", null) as string;
        return new ExistingInstallation(installLocation, version);
    }

    public static Task RepairAsync(
        string installDirectory,
        bool createDesktopShortcut,
        IProgress<InstallProgress> progress,
        CancellationToken cancellationToken)
    {
        // Same steps as a fresh install, except that the post-install flag is not written.
        return InstallAsync(installDirectory, createDesktopShortcut, progress, cancellationToken, false);
    }

    public static async Task UninstallAsync(
        IProgress<InstallProgress> progress,
        CancellationToken cancellationToken)
    {
        var existing = TryGetExistingInstallation();
        if (existing is null)
        {
            throw new InvalidOperationException("Es wurde keine Installation gefunden.");
        }

        progress?.Report(new InstallProgress(10, "Launcher wird beendet..."));
        // Launchers are stopped first so their exe and files can be deleted with the folder.
        await Task.Run(StopLauncherProcesses, cancellationToken);

        progress?.Report(new InstallProgress(35, "Verknüpfungen werden entfernt..."));
        RemoveShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "RalleVex Hub.lnk"));
        RemoveShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs", "RalleVex Hub.lnk"));

        progress?.Report(new InstallProgress(65, "Installationsdateien werden entfernt..."));
        DeleteInstallDirectory(existing.InstallDirectory);

        progress?.Report(new InstallProgress(90, "Installation wird abgemeldet..."));
        // With false, a key that is already gone does not throw.
        Registry.CurrentUser.DeleteSubKeyTree(UninstallRegistryKey, false);

        // The flag is removed only on this path; the command-line uninstall leaves it in place.
        var updateFlagDirectory = Path.GetDirectoryName(PostInstallFlagPath);
        if (!string.IsNullOrWhiteSpace(updateFlagDirectory) && Directory.Exists(updateFlagDirectory) && File.Exists(PostInstallFlagPath))
        {
            File.Delete(PostInstallFlagPath);
        }

        progress?.Report(new InstallProgress(100, "Deinstallation abgeschlossen."));
    }

    /// <summary>
    /// Returns true whenever /uninstall or --uninstall is present, even when nothing was removed,
    /// which tells App to shut down instead of continuing startup.
    /// </summary>
    public static bool TryHandleUninstall(string[] args)
    {
        if (!args.Any(arg =>
                string.Equals(arg, "/uninstall", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(arg, "--uninstall", StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }

        var installLocation = Registry.GetValue($@"HKEY_CURRENT_USER\{UninstallRegistryKey}", "InstallLocation", null) as string;
        // Unlike TryGetExistingInstallation, only the folder must exist here, not the launcher
        // exe.
        if (string.IsNullOrWhiteSpace(installLocation) || !Directory.Exists(installLocation))
        {
            System.Windows.MessageBox.Show(
                "Installationsordner wurde nicht gefunden.",
                ProductName,
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Information);
            return true;
        }

        var result = System.Windows.MessageBox.Show(
            $"Möchtest du RalleVex Hub wirklich deinstallieren?\n\n{installLocation}",
            ProductName,
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Question);

        if (result != System.Windows.MessageBoxResult.Yes)
        {
            return true;
        }

        // Steps run in order and stop at the first exception; whatever finished before it stays
        // done, and the error is shown in a message box.
        try
        {
            StopLauncherProcesses();
            RemoveShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "RalleVex Hub.lnk"));
            RemoveShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs", "RalleVex Hub.lnk"));
            DeleteInstallDirectory(installLocation);
            Registry.CurrentUser.DeleteSubKeyTree(UninstallRegistryKey, false);

            System.Windows.MessageBox.Show(
                "RalleVex Hub wurde deinstalliert.",
                ProductName,
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(
                $"Deinstallation fehlgeschlagen: {ex.Message}",
                ProductName,
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Error);
        }

        return true;
    }

    public static async Task InstallAsync(
        string installDirectory,
        bool createDesktopShortcut,
        IProgress<InstallProgress> progress,
        CancellationToken cancellationToken,
        bool markPostInstall = true)
    {
        // progress is used without a null check here, so callers must pass an instance.
        progress.Report(new InstallProgress(0, "Installationsordner wird vorbereitet..."));
        Directory.CreateDirectory(installDirectory);

        // A GUID in N format (32 hex digits, no dashes) keeps separate runs from sharing a temp
        // folder.
        var tempExtract = Path.Combine(Path.GetTempPath(), "RalleVexSetup", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(tempExtract);

        try
        {
            progress.Report(new InstallProgress(5, "Installationspaket wird entpackt..."));
            // Extraction and copying run on the thread pool; the token cancels them before they
            // start and between entries or files.
            await Task.Run(() => ExtractPayload(tempExtract, progress, cancellationToken), cancellationToken);

            progress.Report(new InstallProgress(55, "Dateien werden kopiert..."));
            // Copying overwrites files in place, so a repair replaces existing files but leaves
            // extra files already in the folder.
            await Task.Run(() => CopyDirectory(tempExtract, installDirectory, progress, cancellationToken), cancellationToken);

            progress.Report(new InstallProgress(82, "Verknüpfungen werden erstellt..."));
            var launcherPath = Path.Combine(installDirectory, LauncherExeName);
            var iconPath = Path.Combine(installDirectory, "Assets", "app.ico");
            // Without Assets\app.ico the shortcut takes its icon from the launcher exe.
            if (!File.Exists(iconPath))
            {
                iconPath = launcherPath;
            }

            var startMenuDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.StartMenu),
                "Programs");
            Directory.CreateDirectory(startMenuDir);
            CreateShortcut(Path.Combine(startMenuDir, "RalleVex Hub.lnk"), launcherPath, installDirectory, iconPath, ProductName);

            if (createDesktopShortcut)
            {
                CreateShortcut(
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "RalleVex Hub.lnk"),
                    launcherPath,
                    installDirectory,
                    iconPath,
                    ProductName);
            }

            progress.Report(new InstallProgress(90, "Installation wird registriert..."));
            // Registration comes after the files are copied, so the lookup, which also checks for
            // the launcher exe, finds a complete install.
            RegisterUninstall(installDirectory);
            if (markPostInstall)
            {
                MarkPostInstallUpdate();
            }

            progress.Report(new InstallProgress(100, "Installation abgeschlossen."));
        }
        finally
        {
            // A cleanup failure is swallowed so it cannot replace an exception from the install
            // steps or fail a finished install.
            try
            {
                if (Directory.Exists(tempExtract))
                {
                    Directory.Delete(tempExtract, true);
                }
            }
            catch
            {
                // ignored
            }
        }
    }

    public static void LaunchLauncher(string installDirectory)
    {
        var launcherPath = Path.Combine(installDirectory, LauncherExeName);
        // A missing exe throws FileNotFoundException; otherwise the launcher starts through the
        // shell with --post-install and the install folder as working directory.
        if (!File.Exists(launcherPath))
        {
            throw new FileNotFoundException("Launcher wurde nach der Installation nicht gefunden.", launcherPath);
        }

        Process.Start(new ProcessStartInfo
        {
            FileName = launcherPath,
            Arguments = "--post-install",
            WorkingDirectory = installDirectory,
            UseShellExecute = true,
        });
    }

    private static void ExtractPayload(string targetDirectory, IProgress<InstallProgress> progress, CancellationToken cancellationToken)
    {
        using var payloadStream = OpenPayloadStream();
        using var archive = new ZipArchive(payloadStream, ZipArchiveMode.Read);
        var total = archive.Entries.Count;
        var index = 0;

        foreach (var entry in archive.Entries)
        {
            cancellationToken.ThrowIfCancellationRequested();
            index++;

            // Directory entries have an empty Name and are skipped, but index was already
            // incremented, so the percent still tracks position in the archive.
            if (string.IsNullOrEmpty(entry.Name))
            {
                continue;
            }

            // Zip paths use forward slashes; they are converted and joined under the target
            // folder, and existing files are overwritten.
            var destinationPath = Path.Combine(targetDirectory, entry.FullName.Replace('/', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(destinationPath)!);
            entry.ExtractToFile(destinationPath, true);

            // Maps extraction to 5–50 percent: with 90 entries, the 45th gives 5 + 45*45/90 =
            // 27.5. Math.Max avoids dividing by zero for an empty archive.
            var percent = 5 + (index * 45.0 / Math.Max(total, 1));
            progress.Report(new InstallProgress(percent, $"Entpacke: {entry.FullName}"));
        }
    }

    /// <summary>
    /// Returns the embedded payload if present, else Assets\client-payload.zip next to the setup,
    /// else throws; the caller disposes the stream.
    /// </summary>
    private static Stream OpenPayloadStream()
    {
        var assembly = Assembly.GetExecutingAssembly();
        var resourceStream = assembly.GetManifestResourceStream(PayloadResourceName);
        if (resourceStream is not null)
        {
            return resourceStream;
        }

        var fallbackPath = Path.Combine(AppContext.BaseDirectory, "Assets", "client-payload.zip");
        if (File.Exists(fallbackPath))
        {
            return File.OpenRead(fallbackPath);
        }

        throw new InvalidOperationException("Installationspaket fehlt. Bitte den Installer neu erstellen (build-installer.ps1).");
    }

    private static void CopyDirectory(string sourceDirectory, string targetDirectory, IProgress<InstallProgress> progress, CancellationToken cancellationToken)
    {
        // Lists all extracted files recursively; an empty list skips the loop, so the division
        // below never sees zero.
        var files = Directory.GetFiles(sourceDirectory, "*", SearchOption.AllDirectories);
        for (var index = 0; index < files.Length; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var sourceFile = files[index];
            var relativePath = Path.GetRelativePath(sourceDirectory, sourceFile);
            var destinationFile = Path.Combine(targetDirectory, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(destinationFile)!);
            File.Copy(sourceFile, destinationFile, true);

            // Maps copying to 55–80 percent: with 4 files, the first reports 55 + 1*25/4 = 61.25
            // and the last exactly 80.
            var percent = 55 + ((index + 1) * 25.0 / files.Length);
            progress.Report(new InstallProgress(percent, $"Kopiere: {relativePath}"));
        }
    }

    private static void RegisterUninstall(string installDirectory)
    {
        // The uninstaller copy is made first so UninstallString can point at it.
        var uninstallerPath = EnsureUninstallCopy(installDirectory);
        // CreateSubKey opens the key if it already exists, so a repair overwrites the same values.
        using var key = Registry.CurrentUser.CreateSubKey(UninstallRegistryKey, true);
        key.SetValue("DisplayName", ProductName);
        key.SetValue("DisplayVersion", GetInstallerVersion());
        key.SetValue("Publisher", "RalleVex");
        key.SetValue("InstallLocation", installDirectory);
        key.SetValue("DisplayIcon", Path.Combine(installDirectory, LauncherExeName));
        // Quoted so paths with spaces work; /uninstall is the switch TryHandleUninstall looks for.
        key.SetValue("UninstallString", $"\"{uninstallerPath}\" /uninstall");
        key.SetValue("NoModify", 1, RegistryValueKind.DWord);
        key.SetValue("NoRepair", 0, RegistryValueKind.DWord);
    }

    private static string EnsureUninstallCopy(string installDirectory)
    {
        var uninstallDir = Path.Combine(installDirectory, "Uninstall");
        Directory.CreateDirectory(uninstallDir);

        var uninstallerPath = Path.Combine(uninstallDir, "VelmeRia-Uninstall.exe");
        var currentExe = GetSetupExecutablePath();

        try
        {
            // Skips the copy when this process already runs as the uninstaller copy, since a file
            // cannot be copied onto itself.
            if (!string.Equals(Path.GetFullPath(currentExe), Path.GetFullPath(uninstallerPath), StringComparison.OrdinalIgnoreCase))
            {
                File.Copy(currentExe, uninstallerPath, true);
            }
        }
        catch
        {
            // Fallback: keep current setup path if copy fails.
            if (!File.Exists(uninstallerPath))
            {
                // With neither a new nor an earlier copy, UninstallString falls back to the
                // running setup's own path.
                return currentExe;
            }
        }

        return uninstallerPath;
    }

    /// <summary>
    /// Deletes the folder outright unless the running exe lives inside it; in that case it removes
    /// everything else and leaves the rest to a cmd started at process exit.
    /// </summary>
    private static void DeleteInstallDirectory(string installDirectory)
    {
        if (!Directory.Exists(installDirectory))
        {
            return;
        }

        var setupExe = Path.GetFullPath(GetSetupExecutablePath());
        // The trailing separator keeps a sibling from matching: for C:\Apps\Hub the prefix is
        // C:\Apps\Hub\, which C:\Apps\Hub2\setup.exe does not start with.
        var installDirectoryPrefix = Path.GetFullPath(installDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var setupInInstallDir = setupExe.StartsWith(installDirectoryPrefix, StringComparison.OrdinalIgnoreCase);

        if (!setupInInstallDir)
        {
            // Recursive delete; a locked file makes it throw to the caller.
            Directory.Delete(installDirectory, true);
            return;
        }

        // Running portable/setup binary resides inside install dir; remove all other content.
        foreach (var file in Directory.EnumerateFiles(installDirectory, "*", SearchOption.AllDirectories))
        {
            try
            {
                if (string.Equals(Path.GetFullPath(file), setupExe, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Clearing attributes first lets read-only files be deleted.
                File.SetAttributes(file, FileAttributes.Normal);
                File.Delete(file);
            }
            catch
            {
                // Best effort, remaining locked files stay.
            }
        }

        // Longest paths first so subfolders are removed before their parents; the non-recursive
        // delete throws on any folder still holding files, and that folder is skipped.
        foreach (var dir in Directory.EnumerateDirectories(installDirectory, "*", SearchOption.AllDirectories)
                     .OrderByDescending(path => path.Length))
        {
            try
            {
                // The folder holding the running exe is skipped, since it still contains that exe.
                if (string.Equals(
                        Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar,
                        Path.GetFullPath(Path.GetDirectoryName(setupExe)!).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar,
                        StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                Directory.Delete(dir, false);
            }
            catch
            {
                // Best effort.
            }
        }

        // A quote or percent sign would break the quoted cmd argument or be expanded by cmd, so
        // the final removal is skipped and the leftovers stay.
        if (installDirectory.IndexOfAny(new[] { '"', '%' }) >= 0)
        {
            return;
        }

        // The detached cmd is started when this process exits (after any message box or window
        // has closed), waits 2 seconds for it to end, then removes the remaining folder including
        // the setup executable.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Process.Start(new ProcessStartInfo
        {
            FileName = "cmd.exe",
            Arguments = $"/c timeout /t 2 /nobreak >nul & rmdir /s /q \"{installDirectory}\"",
            CreateNoWindow = true,
            UseShellExecute = false,
            WindowStyle = ProcessWindowStyle.Hidden,
        });
    }

    private static string GetInstallerVersion()
    {
        var version = Assembly.GetExecutingAssembly().GetName().Version;
        return version is null ? "0.9.0" : $"{version.Major}.{version.Minor}.{version.Build}";
    }

    private static void MarkPostInstallUpdate()
    {
        var flagDirectory = Path.GetDirectoryName(PostInstallFlagPath)!;
        Directory.CreateDirectory(flagDirectory);
        // Content is the current UTC time in round-trip format; the folder is created first
        // because it may not exist yet.
        File.WriteAllText(PostInstallFlagPath, DateTime.UtcNow.ToString("O"));
    }

    private static void StopLauncherProcesses()
    {
        // Matches by name without .exe, so every process with the launcher's name is stopped,
        // wherever it runs from.
        foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(LauncherExeName)))
        {
            try
            {
                // Kill(true) ends the whole process tree and the wait is capped at 5 seconds;
                // failures such as an already exited process are ignored.
                process.Kill(true);
                process.WaitForExit(5000);
            }
            catch
            {
                // ignored
            }
            finally
            {
                process.Dispose();
            }
        }
    }

    private static void CreateShortcut(
        string linkPath,
        string targetPath,
        string workingDirectory,
        string iconPath,
        string description)
    {
        // An existing link is removed so the new one is written from scratch.
        if (File.Exists(linkPath))
        {
            File.Delete(linkPath);
        }

        // The link is built through the WScript.Shell COM object via late binding; WindowStyle 1
        // opens a normal window.
        var shellType = Type.GetTypeFromProgID("WScript.Shell")
            ?? throw new InvalidOperationException("WScript.Shell nicht verfügbar.");
        dynamic shell = Activator.CreateInstance(shellType)!;
        dynamic shortcut = shell.CreateShortcut(linkPath);
        shortcut.TargetPath = targetPath;
        shortcut.WorkingDirectory = workingDirectory;
        shortcut.WindowStyle = 1;
        shortcut.Description = description;
        shortcut.IconLocation = iconPath;
        shortcut.Save();
    }

    private static void RemoveShortcut(string linkPath)
    {
        // A missing link is not an error.
        if (File.Exists(linkPath))
        {
            File.Delete(linkPath);
        }
    }

    /// <summary>
    /// Lives in roaming AppData outside the install folder, so deleting the folder does not remove
    /// it; UninstallAsync deletes it separately.
    /// </summary>
    private static readonly string PostInstallFlagPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "RalleVex",
        "post-install-update.flag");
}
