/*
 * Runs the interactive Steam login through the user's default browser and a short-lived loopback
 * HTTP listener. LoginAsync picks a free port and opens the OpenID URL built by SteamAuthService.
 * It then waits for the browser to be sent back to /steam/callback on that port. The full callback
 * URL goes to ValidateCallbackAsync, and the browser gets a small HTML page with the outcome.
 * Requests to other paths get an error page and the wait goes on; the finally block stops the
 * listener whichever way LoginAsync exits.
 */
using System.Net;
using System.Diagnostics;
using System.Text;

namespace RalleVex.Launcher.Services;

public sealed class SteamBrowserAuthService
{
    private readonly SteamAuthService _steamAuthService;

    public SteamBrowserAuthService(SteamAuthService steamAuthService)
    {
        _steamAuthService = steamAuthService;
    }

    public async Task<SteamAuthResult?> LoginAsync(CancellationToken cancellationToken = default)
    {
        var port = GetFreePort();
        // The return_to address, and so the realm, must use this same host and port, or the
        // browser would not come back to this listener.
        var prefix = $"http://127.0.0.1:{port}/steam/callback/";
        using var listener = new HttpListener();
        // Registering the whole origin means requests to any path on the port reach the loop and
        // get an answer, not only the callback.
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();

        try
        {
            var loginUrl = _steamAuthService.CreateLoginUrl(prefix);
            // UseShellExecute makes the OS open the URL in the default browser instead of treating
            // it as a program to run.
            Process.Start(new ProcessStartInfo
            {
                FileName = loginUrl,
                UseShellExecute = true
            });

            while (!cancellationToken.IsCancellationRequested)
            {
                var contextTask = listener.GetContextAsync();
                // Races the next request against a delay that only ends on cancellation. If
                // cancellation wins, the login ends with null, and the pending GetContextAsync is
                // left to listener.Stop in finally.
                var completed = await Task.WhenAny(contextTask, Task.Delay(Timeout.Infinite, cancellationToken));
                if (completed != contextTask)
                    return null;

                var context = await contextTask;
                var path = context.Request.Url?.AbsolutePath ?? string.Empty;
                // Any other path gets an error page, and the loop keeps waiting for the real
                // callback.
                if (!path.StartsWith("/steam/callback", StringComparison.OrdinalIgnoreCase))
                {
                    await WriteBrowserResponseAsync(context, "RalleVex Launcher", "Ungueltige Anmeldung.");
                    continue;
                }

                var callbackUrl = context.Request.Url!.ToString();
                // An exception thrown during validation, such as an HTTP timeout, escapes from
                // LoginAsync after the finally block has stopped the listener.
                var result = await _steamAuthService.ValidateCallbackAsync(callbackUrl, cancellationToken);
                if (result is null)
                {
                    // A failed validation answers the browser once and ends the login; it does not
                    // wait for a retry.
                    await WriteBrowserResponseAsync(context, "Anmeldung fehlgeschlagen", "Bitte versuche es erneut im Launcher.");
                    return null;
                }

                await WriteBrowserResponseAsync(context, "Anmeldung erfolgreich", "Du kannst dieses Fenster schliessen und zum Launcher zurueckkehren.");
                return result;
            }

            return null;
        }
        finally
        {
            listener.Stop();
        }
    }

    /// <summary>
    /// The $$ raw string keeps single CSS braces literal, while double braces insert title and
    /// message unchanged. The content length is the UTF-8 byte count, so multi-byte characters are
    /// counted correctly, and closing the stream completes the response.
    /// </summary>
    private static async Task WriteBrowserResponseAsync(HttpListenerContext context, string title, string message)
    {
        var html = $$"""
<!DOCTYPE html>
<html lang="de">
<head><meta charset="utf-8"/><title>{{title}}</title>
<style>
body { font-family: Segoe UI, sans-serif; background:#0d1117; color:#e8f1e8; display:flex; align-items:center; justify-content:center; min-height:100vh; margin:0; }
.card { background:#152018; border:1px solid #ff9a3c; border-radius:18px; padding:32px; max-width:520px; text-align:center; }
h1 { color:#ff9a3c; margin-top:0; }
</style></head>
<body><div class="card"><h1>{{title}}</h1><p>{{message}}</p></div></body></html>
""";
        var bytes = Encoding.UTF8.GetBytes(html);
        context.Response.ContentType = "text/html; charset=utf-8";
        context.Response.ContentLength64 = bytes.Length;
        await context.Response.OutputStream.WriteAsync(bytes);
        context.Response.OutputStream.Close();
    }

    /// <summary>
    /// Binding to port 0 makes the OS assign an unused loopback port. The port is read from
    /// LocalEndpoint before the socket is released.
    /// </summary>
    private static int GetFreePort()
    {
        var listener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
