/*
 * Builds shareable links for a support video from a public base URL and an access token. It
 * returns an empty string when either one is blank.
 */
namespace RalleVex.Launcher.Services;

public static class SupportVideoPublicUrlBuilder
{
    public static string BuildWatchUrl(string publicBaseUrl, string accessToken)
    {
        if (string.IsNullOrWhiteSpace(publicBaseUrl) || string.IsNullOrWhiteSpace(accessToken))
            return string.Empty;

        var baseUrl = publicBaseUrl.Trim();
        var separator = baseUrl.Contains('?', StringComparison.Ordinal) ? '&' : '?';
        return $"{baseUrl}{separator}t={Uri.EscapeDataString(accessToken)}";
    }

    public static string BuildStreamUrl(string publicBaseUrl, string accessToken)
    {
        var watchUrl = BuildWatchUrl(publicBaseUrl, accessToken);
        if (string.IsNullOrWhiteSpace(watchUrl))
            return string.Empty;
        // The watch URL always has a query by this point, so & is the right separator.
        return watchUrl + "&stream=1";
    }
}
