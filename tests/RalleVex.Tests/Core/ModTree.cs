using RalleVex.Core.Models;

namespace RalleVex.Tests.Core;

/// <summary>
/// A temp folder with a publisher channel root (server/LIVE/@RalleVex_ArmA3) and a client mods
/// folder (client/@RalleVex_ArmA3). PBOs are random bytes, so their zips differ from the PBOs.
/// </summary>
internal sealed class ModTree : IDisposable
{
    public const string Mod = "@RalleVex_ArmA3";

    public string Root { get; } = Directory.CreateTempSubdirectory("rallevex_").FullName;

    public string ChannelRoot => Path.Combine(Root, "server", "LIVE");

    public string ServerMod => Path.Combine(ChannelRoot, Mod);

    public string ClientMod => Path.Combine(Root, "client", Mod);

    public static string Write(string root, string relativePath, int seed, int size = 40_000)
    {
        var path = Path.Combine(root, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var bytes = new byte[size];
        new Random(seed).NextBytes(bytes);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    /// <summary>Stands in for the FTP download: the tasks' remote paths are server files here.</summary>
    public static void CopyDownloads(IEnumerable<FileSyncTask> tasks)
    {
        foreach (var task in tasks)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(task.LocalPath)!);
            File.Copy(task.RemotePath, task.LocalPath, true);
        }
    }

    public void Dispose() => Directory.Delete(Root, true);
}

/// <summary>Hands each report on at once, on the reporting thread (Progress&lt;T&gt; posts it later).</summary>
internal sealed class InlineProgress<T>(Action<T> onReport) : IProgress<T>
{
    public void Report(T value) => onReport(value);
}
