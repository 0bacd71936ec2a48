/*
 * Loads remote images once per URL and hands them to WPF Image controls. GetOrLoadAsync stores the
 * download task itself, so concurrent callers await the same request. CreateImage starts that load
 * and fills the control on the UI thread once it finishes. A failed load yields null and stays
 * cached as null until Clear empties the dictionary.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace RalleVex.Launcher.Services;

/// <summary>
/// Prozessweiter Cache fuer Remote-Bilder (z. B. Changelog) — jede URL wird nur einmal geladen,
/// alle Aufrufer teilen denselben Download.
/// </summary>
public static class RemoteImageCache
{
    private static readonly HttpClient HttpClient = new()
    {
        Timeout = TimeSpan.FromSeconds(15)
    };

    /// <summary>
    /// URLs that differ only in letter case share one entry.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Task<BitmapSource?>> Cache =
        new(StringComparer.OrdinalIgnoreCase);

    public static void Clear()
    {
        Cache.Clear();
    }

    public static Image CreateImage(string imageUrl, Stretch stretch = Stretch.UniformToFill, double? maxHeight = null)
    {
        // The image starts collapsed, so it takes no space until a bitmap arrives, and it stays
        // collapsed if the load fails.
        var image = new Image
        {
            Stretch = stretch,
            HorizontalAlignment = HorizontalAlignment.Left,
            Visibility = Visibility.Collapsed
        };
        if (maxHeight is not null)
            image.MaxHeight = maxHeight.Value;

        // The generation stored in Tag is checked again before the bitmap is set; if Tag has
        // changed in the meantime, the late result is dropped.
        var generation = 1;
        image.Tag = generation;
        _ = ApplyToImageAsync(image, imageUrl, generation);
        return image;
    }

    public static Border CreateAsyncImageHost(string imageUrl, ChannelPalette palette, double maxHeight,
        Stretch stretch = Stretch.Uniform)
    {
        var image = CreateImage(imageUrl, stretch, maxHeight);
        return new Border
        {
            Margin = new Thickness(0, 8, 0, 0),
            CornerRadius = new CornerRadius(10),
            ClipToBounds = true,
            BorderBrush = new SolidColorBrush(palette.Border),
            BorderThickness = new Thickness(1),
            Child = image
        };
    }

    public static Task<BitmapSource?> GetOrLoadAsync(string imageUrl)
        => Cache.GetOrAdd(imageUrl, url => LoadCoreAsync(url));

    private static async Task ApplyToImageAsync(Image image, string imageUrl, int generation)
    {
        // ConfigureAwait(false) lets the continuation run off the UI thread, which is why setting
        // Source goes through the dispatcher below.
        var bitmap = await GetOrLoadAsync(imageUrl).ConfigureAwait(false);
        if (bitmap is null)
            return;

        await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
        {
            if (image.Tag is not int currentGen || currentGen != generation)
                return;

            image.Source = bitmap;
            image.Visibility = Visibility.Visible;
        }, System.Windows.Threading.DispatcherPriority.Background);
    }

    private static async Task<BitmapSource?> LoadCoreAsync(string imageUrl)
    {
        try
        {
            using var response = await HttpClient.GetAsync(imageUrl).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                return null;

            var bytes = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
            if (bytes.Length == 0)
                return null;

            return await Task.Run(() => DecodeFrozenBitmap(bytes)).ConfigureAwait(false);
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
            using var ms = new MemoryStream(bytes);
            var image = new BitmapImage();
            image.BeginInit();
            image.StreamSource = ms;
            // OnLoad decodes the whole image during EndInit, so the MemoryStream can be disposed
            // afterwards. Freeze makes the bitmap usable on the UI thread even though it was
            // created on a worker thread.
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.EndInit();
            image.Freeze();
            return image;
        }
        catch
        {
            return null;
        }
    }
}
