/*
 * Runs file operations that may hit locked or busy files, retrying with a growing delay. Deletes
 * and replacements go through ExecuteWithRetryAsync. That method retries only IOException and
 * UnauthorizedAccessException, up to eight attempts. After the last attempt it throws an
 * IOException with the given message, wrapping the last error.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace RalleVex.Core.Services;

public static class FileSystemHelper
{
    private static readonly TimeSpan RetryDelay = TimeSpan.FromMilliseconds(150);
    private const int MaxAttempts = 8;

    public static async Task DeleteIfExistsAsync(string path, CancellationToken cancellationToken = default)
    {
        if (!File.Exists(path))
        {
            return;
        }

        await ExecuteWithRetryAsync(
            () =>
            {
                // Because of the existence check above, a file that is already gone returns at
                // once without entering the retry loop.
                File.Delete(path);
                return Task.CompletedTask;
            },
            $"Datei konnte nicht geloescht werden: {path}",
            cancellationToken);
    }

    public static async Task ReplaceFileAsync(string sourcePath, string destinationPath, CancellationToken cancellationToken = default)
    {
        // The destination is cleared first because File.Move without overwrite fails when the
        // destination exists.
        await DeleteIfExistsAsync(destinationPath, cancellationToken);

        await ExecuteWithRetryAsync(
            async () =>
            {
                // The destination is checked again on every attempt, so a file that reappears
                // between retries is removed before the move is tried.
                if (File.Exists(destinationPath))
                {
                    await DeleteIfExistsAsync(destinationPath, cancellationToken);
                }

                File.Move(sourcePath, destinationPath);
            },
            $"Datei konnte nicht ersetzt werden: {destinationPath}",
            cancellationToken);
    }

    public static async Task ExecuteWithRetryAsync(Func<Task> action, string errorMessage, CancellationToken cancellationToken = default)
    {
        Exception? lastException = null;

        for (int attempt = 1; attempt <= MaxAttempts; attempt++)
        {
            // Cancellation is checked before every attempt and also interrupts the delay, so a
            // cancel shows up as OperationCanceledException, not as the IOException below.
            cancellationToken.ThrowIfCancellationRequested();

            try
            {
                await action();
                return;
            }
            catch (IOException ex)
            {
                lastException = ex;
            }
            catch (UnauthorizedAccessException ex)
            {
                lastException = ex;
            }

            if (attempt < MaxAttempts)
            {
                // Delays grow linearly: 150 ms, 300 ms, up to 1050 ms before the eighth attempt,
                // about 4.2 s in total. Exceptions of other types leave the loop at once.
                await Task.Delay(RetryDelay * attempt, cancellationToken);
            }
        }

        throw new IOException(errorMessage, lastException);
    }
}
