/*
 * Tests how game paths are normalised and how the game is launched, using a fake executable. The
 * constructor writes a shell script that saves its arguments to args.txt, and each launch is
 * checked by reading that file back.
 */
using RalleVex.Launcher.Services;

namespace RalleVex.Tests.Launcher;

/// <summary>
/// Arma 3 is not rebuilt: a shell script named arma3battleye.exe stands in for the game and writes
/// the arguments it was started with, one per line.
/// </summary>
public sealed class Arma3ServiceTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("rallevex_arma_").FullName;
    private readonly Arma3Service _service = new();

    private string GameFolder => Path.Combine(_root, "Arma 3");

    private string ArgsFile => Path.Combine(GameFolder, "args.txt");

    public Arma3ServiceTests()
    {
        var exe = Path.Combine(Directory.CreateDirectory(GameFolder).FullName, "arma3battleye.exe");
        // The script writes args.tmp and then renames it, so args.txt appears only once it is
        // complete and the reader never sees a partial file.
        File.WriteAllText(exe, "#!/bin/sh\nprintf '%s\\n' \"$@\" > \"$(dirname \"$0\")/args.tmp\" && mv \"$(dirname \"$0\")/args.tmp\" \"$(dirname \"$0\")/args.txt\"\n");
        File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>
    /// Waits up to 100 times 50 ms, about five seconds, for the launched script; if the file never
    /// appears, File.ReadAllLines throws.
    /// </summary>
    private string[] ReadStartArguments()
    {
        for (var attempt = 0; attempt < 100 && !File.Exists(ArgsFile); attempt++)
            Thread.Sleep(50);
        return File.ReadAllLines(ArgsFile);
    }

    [Fact]
    public void ExePathIsFoundFromTheFolderOrAnyGameExe()
    {
        var battlEye = Path.Combine(GameFolder, "arma3battleye.exe");

        // The folder and another exe inside it both map to the script path; a folder without the
        // script, or a non-exe file, gives null.
        Assert.Equal(battlEye, _service.NormalizeLaunchExePath(GameFolder));
        Assert.Equal(battlEye, _service.NormalizeLaunchExePath(Path.Combine(GameFolder, "arma3_x64.exe")));
        Assert.Null(_service.NormalizeLaunchExePath(_root));
        Assert.Null(_service.NormalizeLaunchExePath(Path.Combine(GameFolder, "readme.txt")));
    }

    [Fact]
    public void LaunchStartsTheGameWithTheModsAndParameters()
    {
        var mods = Path.Combine(_root, "mods");

        // The expected arguments show the mods folder turned into one -mod argument with two
        // folders joined by a semicolon, followed by the parameter string split into words.
        _service.Launch(Path.Combine(GameFolder, "arma3.exe"), mods, true, "-useBE -noSplash");

        Assert.Equal(
            new[] { $"-mod={mods}/@RalleVex_ArmA3;{mods}/@RalleVex_Optional", "-useBE", "-noSplash" },
            ReadStartArguments());
    }

    [Fact]
    public void VanillaLaunchWithoutTheGameIsRefused()
    {
        var error = Assert.Throws<InvalidOperationException>(() => _service.LaunchVanilla(_root, "-useBE"));
        Assert.Contains("arma3battleye.exe", error.Message);
    }
}
