/*
 * Shows one progress row per active download worker inside a host panel it takes over. During the
 * Download phase, Update keeps only active worker slots, sorted by worker index. It grows a reused
 * pool of rows, hides surplus rows and fills each visible one with a shortened file name and
 * percent; in any other phase it collapses the whole panel. ApplyTheme recolors existing bars and
 * sets the color for bars created later.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RalleVex.Core.Models;

namespace RalleVex.Launcher.Services;

/// <summary>
/// Verteilt Sync-Download-Workerslots auf dynamische Progressbars.
/// </summary>
public sealed class DownloadWorkerProgressUi
{
    private readonly Panel _host;
    private readonly List<WorkerRow> _rows = [];
    private Style? _barStyle;
    private Color _accent = Color.FromRgb(64, 156, 255);

    public DownloadWorkerProgressUi(Panel host)
    {
        _host = host;
        // Rows are added to the panel directly and tracked by position, so prior children are
        // removed.
        host.Children.Clear();
    }

    public void ApplyTheme(Color accent)
    {
        _accent = accent;
        foreach (var row in _rows)
        {
            row.Bar.Foreground = new SolidColorBrush(accent);
        }
    }

    public void Update(SyncProgressReport report)
    {
        var active = string.Equals(report.Phase, "Download", StringComparison.OrdinalIgnoreCase)
            ? report.WorkerSlots
                .Where(slot => slot.IsActive)
                .OrderBy(slot => slot.WorkerIndex)
                .ToList()
            : [];

        if (active.Count == 0)
        {
            _host.Visibility = Visibility.Collapsed;
            return;
        }

        _host.Visibility = Visibility.Visible;
        EnsureRowCount(active.Count);

        for (var index = 0; index < active.Count; index++)
        {
            var slot = active[index];
            // Rows pair with positions in the sorted list, not with worker indexes, so a row may
            // show a different worker after an update.
            var row = _rows[index];
            row.Root.Visibility = Visibility.Visible;
            row.FileName.Text = ShortenFileName(slot.FileName);
            row.Bar.Value = slot.Percent;
        }
    }

    private void EnsureRowCount(int count)
    {
        // Rows are never removed; surplus rows are collapsed and reused later.
        while (_rows.Count < count)
        {
            var row = CreateRow();
            _rows.Add(row);
            _host.Children.Add(row.Root);
        }

        for (var index = 0; index < _rows.Count; index++)
        {
            _rows[index].Root.Visibility = index < count
                ? Visibility.Visible
                : Visibility.Collapsed;
        }
    }

    private WorkerRow CreateRow()
    {
        var root = new StackPanel
        {
            Margin = new Thickness(0, 10, 0, 0)
        };

        var fileName = new TextBlock
        {
            Foreground = new SolidColorBrush(Color.FromArgb(0xAF, 0xFF, 0xFF, 0xFF)),
            FontSize = 11,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(0, 0, 0, 5)
        };

        var bar = CreateBar();
        root.Children.Add(fileName);
        root.Children.Add(bar);

        return new WorkerRow
        {
            Root = root,
            FileName = fileName,
            Bar = bar
        };
    }

    private ProgressBar CreateBar()
    {
        var bar = new ProgressBar
        {
            Height = 8,
            Minimum = 0,
            Maximum = 100,
            Value = 0,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0)
        };

        // Cached once found; while the resource is missing the lookup repeats for each new bar and
        // the default look stays.
        _barStyle ??= Application.Current.TryFindResource("ModernProgressBarStyle") as Style;
        if (_barStyle is not null)
        {
            bar.Style = _barStyle;
        }

        // A local value, so the accent wins over any foreground from the style.
        bar.Foreground = new SolidColorBrush(_accent);
        return bar;
    }

    private static string ShortenFileName(string? fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName))
        {
            return "Download…";
        }

        var normalized = fileName.Replace('\\', '/');
        var slash = normalized.LastIndexOf('/');
        // A path ending in a slash keeps its full form.
        if (slash >= 0 && slash < normalized.Length - 1)
        {
            normalized = normalized[(slash + 1)..];
        }

        const int maxLength = 48;
        if (normalized.Length <= maxLength)
        {
            return normalized;
        }

        // Keeps the last 45 characters behind an ellipsis: a 60-character name becomes 46
        // characters with its extension still visible.
        return "…" + normalized[^(maxLength - 3)..];
    }

    private sealed class WorkerRow
    {
        public required StackPanel Root { get; init; }
        public required TextBlock FileName { get; init; }
        public required ProgressBar Bar { get; init; }
    }
}
