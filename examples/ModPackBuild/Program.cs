// Publisher side of RalleVex.Core: builds (or resumes, or with --sync re-checks) the manifest.json
// and the .pbo.zip packages of one mod folder, as a mod publisher runs it before an upload.
// Usage: ModPackBuild <channelRoot> <modFolder> <channel> [--sync]
// Ctrl+C pauses the build; the next run resumes it.
using RalleVex.Core.Models;
using RalleVex.Core.Services;

if (args.Length < 3)
{
    Console.Error.WriteLine("Aufruf: ModPackBuild <channelRoot> <modFolder> <channel> [--sync]");
    return 1;
}

var mode = args.Contains("--sync") ? ModBuildMode.Sync : ModBuildMode.Full;
var session = new BuildSessionControl();
Console.CancelKeyPress += (_, e) =>
{
    e.Cancel = true;
    session.RequestStop();
};

var progress = new ConsoleProgress();
try
{
    var result = await new ManifestService().BuildModPackAsync(args[0], args[1], args[2], progress, default, session, mode);
    Console.WriteLine($"Manifest: {result.ManifestPath}");
    Console.WriteLine($"Eintraege: {result.TotalFiles} | neu: {result.NewFiles.Count} | geaendert: {result.ChangedFiles.Count} | entfernt: {result.RemovedFiles.Count}");
    Console.WriteLine($"PBO-ZIPs gepackt: {result.PboZipsCreated} | wiederverwendet: {result.PboZipsReused}{(result.WasPaused ? " | pausiert" : "")}");
    return 0;
}
catch (Exception ex) when (ex is InvalidOperationException or DirectoryNotFoundException)
{
    Console.Error.WriteLine(ex.Message);
    return 1;
}

// Writes each report at once, so the lines keep their order before the result.
sealed class ConsoleProgress : IProgress<BuildProgressReport>
{
    public void Report(BuildProgressReport value) => Console.WriteLine($"[{value.Phase}] {value.Message}");
}
