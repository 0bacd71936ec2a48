/*
 * Turns an exception chain into one user message. It takes the innermost exception's message, maps
 * timeouts and refused connections to fixed German texts, and otherwise passes that message
 * through unchanged.
 */
namespace RalleVex.Launcher.Services;

/// <summary>
/// Wandelt technische Netzwerk-Exceptions in verständliche Nutzer-Meldungen um.
/// </summary>
public static class SyncErrorMessageHelper
{
    public static string ToUserMessage(Exception exception)
    {
        var message = GetRootMessage(exception);

        // Both checks are needed, because "Timed out" has a space and "timeout" alone would not
        // match it. Timeouts are tested first, so they win when both patterns appear.
        if (message.Contains("Timed out trying to read data from the socket stream", StringComparison.OrdinalIgnoreCase)
            || message.Contains("timeout", StringComparison.OrdinalIgnoreCase))
        {
            return "Verbindung zum Sync-Server (sync.gameserver.example) hat zu lange gedauert. " +
                   "Bitte Internetverbindung pruefen und den Vorgang erneut starten.";
        }

        if (message.Contains("Unable to connect", StringComparison.OrdinalIgnoreCase)
            || message.Contains("No connection could be made", StringComparison.OrdinalIgnoreCase))
        {
            return "Sync-Server ist nicht erreichbar. Bitte spaeter erneut versuchen.";
        }

        return message;
    }

    private static string GetRootMessage(Exception exception)
    {
        var current = exception;
        while (current.InnerException is not null)
        {
            current = current.InnerException;
        }

        return current.Message;
    }
}
