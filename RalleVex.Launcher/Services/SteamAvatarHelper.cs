using System.IO;
using System.Net.Http;
using System.Windows.Media.Imaging;

namespace RalleVex.Launcher.Services;

/// <summary>
/// Avatar loading is best effort: every failure, including cancellation, yields null.
/// </summary>
public static class SteamAvatarHelper
{
    // Shared client for avatar downloads. HttpClient is thread-safe and reuses the
    // underlying connection, so a single static instance avoids per-avatar allocations.
    private static readonly HttpClient HttpClient = new()
    {
        Timeout = TimeSpan.FromSeconds(10)
    };

    /// <summary>
    /// Downloads the Steam avatar and decodes it fully into a frozen BitmapImage.
    /// Returns null on any failure.
    /// </summary>
    public static async Task<BitmapImage?> TryLoadAvatarBitmapAsync(string? avatarUrl, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(avatarUrl))
            return null;

        try
        {
            using var response = await HttpClient.GetAsync(avatarUrl, cancellationToken);
            if (!response.IsSuccessStatusCode)
                return null;

            var bytes = await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
            if (bytes.Length == 0)
                return null;

            // Decoding runs off the calling thread. Freezing lets the bitmap be used on the UI
            // thread.
            return await Task.Run(() => DecodeFrozenBitmap(bytes), cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            return null;
        }
    }

    private static BitmapImage? DecodeFrozenBitmap(byte[] bytes)
    {
        try
        {
            using var memoryStream = new MemoryStream(bytes);
            var image = new BitmapImage();
            image.BeginInit();
            image.StreamSource = memoryStream;
            // OnLoad reads all pixels during EndInit, so the bitmap stays valid after the memory
            // stream is disposed.
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.EndInit();
            // An unfrozen BitmapImage is bound to the thread that created it and cannot be handed
            // to the UI.
            image.Freeze();
            return image;
        }
        catch
        {
            return null;
        }
    }
}
