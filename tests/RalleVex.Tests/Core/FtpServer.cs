/*
 * Starts a python FTP server as a child process shared by one xUnit collection and waits until its
 * port answers. Tests fill and clear the root folder it serves, and disposal kills the process and
 * deletes that folder.
 */
using System.Diagnostics;
using System.Net.Sockets;

namespace RalleVex.Tests.Core;

/// <summary>
/// Runs ftp_server.py (pyftpdlib) on 127.0.0.1:21 over a temp folder for the tests of one
/// collection; tests clear the folder and write what the server should hold.
/// </summary>
public sealed class FtpServer : IDisposable
{
    public const string User = "lp-update";
    public const string Password = "geheim";

    private readonly Process _process;

    public string Root { get; } = Directory.CreateTempSubdirectory("rallevex_ftp_").FullName;

    public FtpServer()
    {
        _process = Process.Start(new ProcessStartInfo(
            "/usr/bin/python3",
            [Path.Combine(AppContext.BaseDirectory, "ftp_server.py"), Root, User, Password]))!;

        // Probes up to 100 times, 100 ms apart, which is about ten seconds. Once the python
        // process has exited, the SocketException is no longer caught and escapes at once instead
        // of waiting out the attempts.
        for (var attempt = 0; attempt < 100; attempt++)
        {
            try
            {
                using var probe = new TcpClient("127.0.0.1", 21);
                return;
            }
            catch (SocketException) when (!_process.HasExited)
            {
                Thread.Sleep(100);
            }
        }

        throw new InvalidOperationException("FTP-Testserver startet nicht (python3-pyftpdlib installiert, Port 21 frei?)");
    }

    public string Write(string relativePath, byte[] content)
    {
        var path = Path.Combine(Root, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, content);
        return path;
    }

    /// <summary>
    /// Empties the root without deleting it, since the running server keeps serving that folder.
    /// </summary>
    public void Clear()
    {
        foreach (var directory in Directory.GetDirectories(Root))
            Directory.Delete(directory, true);
        foreach (var file in Directory.GetFiles(Root))
            File.Delete(file);
    }

    public void Dispose()
    {
        _process.Kill();
        _process.WaitForExit();
        Directory.Delete(Root, true);
    }
}

[CollectionDefinition("ftp")]
public sealed class FtpCollection : ICollectionFixture<FtpServer>;
