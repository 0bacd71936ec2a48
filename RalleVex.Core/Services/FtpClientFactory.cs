/*
 * Builds FluentFTP async clients that all share the same connection settings. Create logs in as
 * anonymous with an empty password. CreateAuthenticated takes explicit credentials. Both pass the
 * client's config through ApplyCommonConfig.
 */
using FluentFTP;

namespace RalleVex.Core.Services;

public static class FtpClientFactory
{
    private const int ConnectTimeoutMs = 90_000;
    private const int ReadTimeoutMs = 180_000;

    public static AsyncFtpClient Create(string ftpHost)
    {
        return CreateAuthenticated(ftpHost, "anonymous", string.Empty);
    }

    public static AsyncFtpClient CreateAuthenticated(string ftpHost, string user, string password)
    {
        AsyncFtpClient client = new(ftpHost, user, password);
        ApplyCommonConfig(client.Config);
        return client;
    }

    public static void ApplyCommonConfig(FtpConfig config)
    {
        // Passive mode is used. The connect timeout (90 s) and the read timeout (180 s) apply to
        // both the control connection and the data connection.
        config.DataConnectionType = FtpDataConnectionType.PASV;
        config.ConnectTimeout = ConnectTimeoutMs;
        config.ReadTimeout = ReadTimeoutMs;
        config.DataConnectionConnectTimeout = ConnectTimeoutMs;
        config.DataConnectionReadTimeout = ReadTimeoutMs;
        config.RetryAttempts = 5;
        config.SocketKeepAlive = true;
        config.SanitizeUrlEncoding = false;
    }
}
