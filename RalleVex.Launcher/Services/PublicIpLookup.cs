/*
 * Fetches the machine's public IP address as plain text from a public lookup service. It returns
 * an empty string on any failure, a blank reply, cancellation, or after the six-second timeout.
 */
using System.Net.Http;

namespace RalleVex.Launcher.Services;

public static class PublicIpLookup
{
    private static readonly HttpClient HttpClient = new()
    {
        Timeout = TimeSpan.FromSeconds(6)
    };

    public static async Task<string> TryGetPublicIpAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var ip = (await HttpClient.GetStringAsync("https://api.ipify.org", cancellationToken)).Trim();
            return string.IsNullOrWhiteSpace(ip) ? string.Empty : ip;
        }
        catch
        {
            return string.Empty;
        }
    }
}
