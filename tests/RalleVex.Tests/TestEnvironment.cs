using System.Runtime.CompilerServices;

namespace RalleVex.Tests;

internal static class TestEnvironment
{
    /// <summary>
    /// The launcher keeps its settings, consent, flags and logs under the user's AppData; on Linux
    /// that is XDG_CONFIG_HOME, pointed at a temp folder for the whole test run.
    /// </summary>
    [ModuleInitializer]
    internal static void RedirectAppData() =>
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("rallevex_appdata_").FullName);
}
