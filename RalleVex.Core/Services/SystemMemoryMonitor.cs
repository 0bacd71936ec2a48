using System.Runtime.InteropServices;

namespace RalleVex.Core.Services;

/// <summary>
/// System-wide physical memory figures for the publisher build: GlobalMemoryStatusEx on Windows,
/// /proc/meminfo on Linux, the GC's view of the machine elsewhere.
/// </summary>
internal static class SystemMemoryMonitor
{
    private const int HeadroomLoadPercent = 90;
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(2);
    // A build never waits longer than this for memory; it then goes on under load.
    private static readonly TimeSpan MaxHeadroomWait = TimeSpan.FromMinutes(2);
    internal const double BytesPerGigabyte = 1024.0 * 1024.0 * 1024.0;

    /// <summary>Full worker count below 70 % load, then fewer as the load rises; never below 1.</summary>
    public static int GetRecommendedWorkerCount(int maxWorkers)
    {
        maxWorkers = Math.Max(1, maxWorkers);
        int load = GetSystemMemoryLoadPercent();
        int recommended = load switch
        {
            < 70 => maxWorkers,
            < 80 => maxWorkers / 2,
            < HeadroomLoadPercent => maxWorkers / 4,
            _ => 1,
        };
        return Math.Clamp(recommended, 1, maxWorkers);
    }

    public static async Task WaitForMemoryHeadroomAsync(CancellationToken cancellationToken, Action<string>? onWaiting)
    {
        DateTime started = DateTime.UtcNow;
        int load;
        while ((load = GetSystemMemoryLoadPercent()) >= HeadroomLoadPercent
               && DateTime.UtcNow - started < MaxHeadroomWait)
        {
            onWaiting?.Invoke($"Arbeitsspeicher zu {load} % belegt. Warte auf freien RAM...");
            await Task.Delay(PollInterval, cancellationToken);
        }

        cancellationToken.ThrowIfCancellationRequested();
    }

    public static int GetSystemMemoryLoadPercent()
    {
        var (total, available) = ReadPhysicalMemory();
        return total <= 0 ? 0 : (int)Math.Clamp((total - available) * 100 / total, 0, 100);
    }

    public static double GetProcessWorkingSetGigabytes() => Environment.WorkingSet / BytesPerGigabyte;

    public static double GetSystemUsedPhysicalGigabytes()
    {
        var (total, available) = ReadPhysicalMemory();
        return Math.Max(0, total - available) / BytesPerGigabyte;
    }

    public static long GetTotalPhysicalBytes() => ReadPhysicalMemory().Total;

    private static (long Total, long Available) ReadPhysicalMemory()
    {
        if (OperatingSystem.IsWindows())
        {
            var status = new MemoryStatusEx { Length = (uint)Marshal.SizeOf<MemoryStatusEx>() };
            if (GlobalMemoryStatusEx(ref status))
                return ((long)status.TotalPhys, (long)status.AvailPhys);
        }
        else if (File.Exists("/proc/meminfo"))
        {
            long total = 0, available = 0;
            foreach (var line in File.ReadLines("/proc/meminfo"))
            {
                // Lines look like "MemAvailable:   1234567 kB".
                var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length >= 2 && long.TryParse(parts[1], out long kilobytes))
                {
                    if (parts[0] == "MemTotal:") total = kilobytes * 1024;
                    else if (parts[0] == "MemAvailable:") available = kilobytes * 1024;
                }
            }

            if (total > 0)
                return (total, available);
        }

        GCMemoryInfo info = GC.GetGCMemoryInfo();
        return (info.TotalAvailableMemoryBytes, info.TotalAvailableMemoryBytes - info.MemoryLoadBytes);
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryStatusEx
    {
        public uint Length;
        public uint MemoryLoad;
        public ulong TotalPhys;
        public ulong AvailPhys;
        public ulong TotalPageFile;
        public ulong AvailPageFile;
        public ulong TotalVirtual;
        public ulong AvailVirtual;
        public ulong AvailExtendedVirtual;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx buffer);
}
