using System.Management;
using RalleVex.Launcher.Models;

namespace RalleVex.Launcher.Services;

/// <summary>CPU, RAM and graphics cards of this PC for the hardware log, read through WMI.</summary>
public static class LauncherHardwareCollector
{
    /// <summary>Never throws: a value that can't be read stays "Unbekannt".</summary>
    public static LauncherHardwareSnapshot Collect()
    {
        var ramBytes = Query("SELECT TotalPhysicalMemory FROM Win32_ComputerSystem", "TotalPhysicalMemory");
        return new LauncherHardwareSnapshot
        {
            Cpu = Query("SELECT Name FROM Win32_Processor", "Name") ?? "Unbekannt",
            Ram = ulong.TryParse(ramBytes, out var bytes) ? $"{Math.Round(bytes / (1024.0 * 1024 * 1024))} GB" : "Unbekannt",
            Gpu = Query("SELECT Name FROM Win32_VideoController", "Name") ?? "Unbekannt",
        };
    }

    /// <summary>The distinct values of one property, joined; null when WMI gives none or fails.</summary>
    private static string? Query(string wql, string property)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(wql);
            using var results = searcher.Get();
            var values = results.Cast<ManagementBaseObject>()
                .Select(item => item[property]?.ToString()?.Trim())
                .Where(value => !string.IsNullOrWhiteSpace(value))
                .Distinct()
                .ToList();
            return values.Count == 0 ? null : string.Join(" / ", values);
        }
        catch
        {
            return null;
        }
    }
}
