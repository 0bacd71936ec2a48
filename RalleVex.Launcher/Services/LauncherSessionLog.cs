/*
 * Appends timestamped, levelled lines to one UTF-8 log file per launcher session, under the user's
 * roaming application data folder. Initialize picks the file name and writes a header of process
 * and environment details. Every public logging method ends in WriteLine, which initializes on
 * first use and appends one line under a shared lock. The specialised helpers turn client update
 * results and mod sync analyses into readable lines, grouping pending files by mod folder and
 * capping each list. Write failures are swallowed, so logging never throws into the caller from
 * the append itself.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using RalleVex.Core.Models;
using RalleVex.Core.Services;

namespace RalleVex.Launcher.Services;

/// <summary>
/// Duenner Datei-Logger fuer die Fehlersuche im Launcher.
/// </summary>
public static class LauncherSessionLog
{
    /// <summary>
    /// Guards _logFilePath and _initialized and serializes the file appends, so lines written from
    /// concurrent threads of this process are not mixed within one line.
    /// </summary>
    private static readonly object Sync = new();
    /// <summary>
    /// Stays null until Initialize runs; WriteLine drops any line while it is blank.
    /// </summary>
    private static string? _logFilePath;
    private static bool _initialized;

    /// <summary>
    /// Computed once when the class is first used, under the current user's roaming AppData folder.
    /// </summary>
    public static string LogsDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "RalleVex Hub",
        "Logs");

    public static string? CurrentLogFilePath
    {
        get
        {
            lock (Sync) return _logFilePath;
        }
    }

    public static void Initialize()
    {
        lock (Sync)
        {
            // Repeated calls return here, so the header and start line are written only once per
            // process.
            if (_initialized) return;
            Directory.CreateDirectory(LogsDirectory);
            // The name has second resolution from local time, e.g. launcher-<date>_14-05-09.log;
            // the time uses hyphens because colons are not allowed in Windows file names.
            var fileName = $"launcher-{DateTime.Now:yyyy-MM-dd_HH-mm-ss}.log";
            _logFilePath = Path.Combine(LogsDirectory, fileName);
            // The flag is set before the header is written, so the WriteLine calls below do not
            // re-enter Initialize.
            _initialized = true;
        }

        // Header and start line are written after the lock is released; WriteLine takes the lock
        // again for each line.
        WriteHeader();
        Info("Session", "Launcher-Session gestartet.");
    }

    public static void Info(string category, string message) => WriteLine("INFO", category, message);

    public static void Warn(string category, string message) => WriteLine("WARN", category, message);

    public static void Error(string category, string message) => WriteLine("ERROR", category, message);

    public static void ButtonClick(string button, string? details = null)
    {
        // Blank or whitespace-only details are left out, so the line reads just "Button geklickt:
        // <button>".
        var text = string.IsNullOrWhiteSpace(details)
            ? $"Button geklickt: {button}"
            : $"Button geklickt: {button} · {details}";
        WriteLine("CLICK", "UI", text);
    }

    public static void Action(string action, string? details = null)
    {
        // Same rule as ButtonClick: details are appended after " · " only when they contain
        // non-whitespace text.
        var text = string.IsNullOrWhiteSpace(details)
            ? action
            : $"{action} · {details}";
        WriteLine("ACTION", "Flow", text);
    }

    public static void Exception(string context, Exception exception)
    {
        // Writes type and message, then the stack trace, then only the direct inner exception's
        // type and message; the inner stack trace and deeper inner exceptions are not written.
        WriteLine("ERROR", "Exception", $"{context}: {exception.GetType().Name}: {exception.Message}");
        WriteLine("ERROR", "Exception", exception.StackTrace ?? "(kein Stacktrace)");
        if (exception.InnerException is not null)
        {
            WriteLine("ERROR", "Exception", $"Inner: {exception.InnerException.GetType().Name}: {exception.InnerException.Message}");
        }
    }

    public static void LogClientUpdateCheck(ClientUpdateCheckResult result, bool postInstallCheck)
    {
        var phase = postInstallCheck ? "Post-Install-Prüfung" : "Start-Prüfung";
        // Checked in order: a failed query wins over a missing remote version, which wins over the
        // update flag, so exactly one line is written per call.
        if (!result.CouldCheck)
        {
            Warn("ClientUpdate", $"{phase}: Server-Version konnte nicht abgefragt werden.");
            return;
        }

        if (!result.HasRemoteVersion)
        {
            Info("ClientUpdate", $"{phase}: Keine Remote-Version verfügbar. Lokal: {result.LocalVersionText}");
            return;
        }

        if (result.IsUpdateRequired)
        {
            Warn("ClientUpdate", $"{phase}: Update erforderlich. Lokal {result.LocalVersionText}, Server {result.RemoteVersionText}");
        }
        else
        {
            Info("ClientUpdate", $"{phase}: Client ist aktuell. Lokal {result.LocalVersionText}, Server {result.RemoteVersionText}");
        }
    }

    public static void LogSyncAnalysis(string phase, SyncAnalysisResult analysis, string channelLabel)
    {
        // One summary line with counts and the pending download size is always written, even when
        // nothing is pending.
        Info("ModSync", $"{phase} ({channelLabel}): Einträge={analysis.TotalEntries}, aktuell={analysis.UpToDateCount}, "
            + $"Downloads={analysis.PendingCount}, Löschungen={analysis.OrphanCount}, Größe={FormatBytes(analysis.PendingBytes)}");

        // When everything is current, the per-mod file lists are skipped and only the summary and
        // this line appear.
        if (analysis.AlreadyUpToDate)
        {
            Info("ModSync", $"{phase}: Alle Mod-Daten sind aktuell.");
            return;
        }

        // The download listing excludes entries flagged IsOrphan; deletions are listed from the
        // separate OrphanFiles collection.
        LogPendingFilesByMod("Download", analysis.PendingFiles.Where(file => !file.IsOrphan));
        LogPendingFilesByMod("Löschung", analysis.OrphanFiles);
    }

    public static void LogSyncProgress(string message) => Info("ModSync", message);

    public static void Shutdown(string reason)
    {
        Info("Session", $"Launcher wird beendet: {reason}");
        if (!string.IsNullOrWhiteSpace(_logFilePath))
        {
            Info("Session", $"Logdatei: {_logFilePath}");
        }
    }

    private static void WriteHeader()
    {
        // ProcessPath can be null, so the executing assembly's location is the fallback; if
        // neither names an existing file, the version is logged as "unbekannt" instead of calling
        // GetVersionInfo.
        var processPath = Environment.ProcessPath ?? Assembly.GetExecutingAssembly().Location;
        var version = File.Exists(processPath)
            ? FileVersionInfo.GetVersionInfo(processPath).FileVersion
            : null;

        WriteLine("INFO", "Session", $"Prozess-ID: {Environment.ProcessId}");
        WriteLine("INFO", "Session", $"Executable: {processPath}");
        WriteLine("INFO", "Session", $"Dateiversion: {version ?? "unbekannt"}");
        WriteLine("INFO", "Session", $"Betriebssystem: {Environment.OSVersion}");
        WriteLine("INFO", "Session", $"64-Bit-Prozess: {Environment.Is64BitProcess}");
        WriteLine("INFO", "Session", $"Benutzer: {Environment.UserName}");
        WriteLine("INFO", "Session", $"Arbeitsverzeichnis: {Environment.CurrentDirectory}");
        WriteLine("INFO", "Session", $"Befehlszeile: {Environment.CommandLine}");
    }

    private static void LogPendingFilesByMod(string kind, IEnumerable<SyncPendingFile> files)
    {
        // Files with a blank ModFolder share the "(ohne Mod)" group; groups are ordered by name
        // ignoring case.
        var groups = files
            .GroupBy(file => string.IsNullOrWhiteSpace(file.ModFolder) ? "(ohne Mod)" : file.ModFolder)
            .OrderBy(group => group.Key, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Empty input writes nothing, not even a heading.
        if (groups.Count == 0)
        {
            return;
        }

        foreach (var group in groups)
        {
            var groupBytes = group.Sum(file => file.Size);
            Info("ModSync", $"{kind} · Mod {group.Key}: {group.Count()} Datei(en), {FormatBytes(groupBytes)}");
            // At most 25 files are listed per group; with 30 files, 25 lines follow and then "...
            // und 5 weitere Datei(en)".
            foreach (var file in group.Take(25))
            {
                Info("ModSync", $"  - {file.DisplayPath} ({FormatBytes(file.Size)})");
            }

            if (group.Count() > 25)
            {
                Info("ModSync", $"  - ... und {group.Count() - 25} weitere Datei(en)");
            }
        }
    }

    private static void WriteLine(string level, string category, string message)
    {
        // Lazy initialization lets callers log before Initialize is called explicitly.
        if (!_initialized)
        {
            Initialize();
        }

        // The level is left-aligned in five characters: INFO becomes "[INFO ]", while ACTION,
        // being longer, is written unpadded as "[ACTION]". The timestamp is taken before waiting
        // for the lock.
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level,-5}] [{category}] {message}";
        lock (Sync)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(_logFilePath))
                {
                    return;
                }

                // Each line opens, appends and closes the file, so no handle stays open between
                // calls; any exception here is swallowed by the catch below.
                File.AppendAllText(_logFilePath, line + Environment.NewLine, Encoding.UTF8);
            }
            catch
            {
                // Logging darf den Launcher niemals blockieren.
            }
        }
    }

    private static string FormatBytes(long bytes)
    {
        // Binary units with one decimal in the current culture: 1023 gives "1023 B", 1536 gives
        // "1.5 KB" (or "1,5 KB" under a German culture), 1048576 gives "1.0 MB".
        if (bytes < 1024) return $"{bytes} B";
        if (bytes < 1024 * 1024) return $"{bytes / 1024d:0.0} KB";
        if (bytes < 1024L * 1024 * 1024) return $"{bytes / (1024d * 1024):0.0} MB";
        return $"{bytes / (1024d * 1024 * 1024):0.0} GB";
    }

}
