using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using RalleVex.Launcher.Models;

namespace RalleVex.Launcher.Services
{
    public static class DiscordAnnouncementsUiBuilder
    {
        private const int MaxCachedDetails = 24;
        // Ordered, so the first key is always the oldest entry when the cache is trimmed.
        private static readonly OrderedDictionary<string, FrameworkElement> DetailCache =
            new(StringComparer.Ordinal);

        public static void ClearDetailCache()
        {
            DetailCache.Clear();
        }

        public static void RenderMasterDetail(
            Panel listTarget,
            Panel detailTarget,
            IReadOnlyList<DiscordAnnouncement> announcements,
            string? selectedAnnouncementId,
            IReadOnlySet<string> readIds,
            Action<string> onSelectAnnouncement,
            ChannelPalette palette,
            string? emptyMessage = null,
            string? errorMessage = null)
        {
            listTarget.Children.Clear();
            detailTarget.Children.Clear();

            if (!string.IsNullOrWhiteSpace(errorMessage))
            {
                listTarget.Children.Add(BuildInfoMessage(errorMessage, palette, isError: true));
                detailTarget.Children.Add(BuildInfoMessage("Ankündigungen konnten nicht geladen werden.", palette, isError: true));
                return;
            }

            if (!string.IsNullOrWhiteSpace(emptyMessage) || announcements.Count == 0)
            {
                var message = emptyMessage ?? "Keine Ankündigungen vorhanden.";
                listTarget.Children.Add(BuildInfoMessage(message, palette));
                detailTarget.Children.Add(BuildInfoMessage(message, palette));
                return;
            }

            var selected = string.IsNullOrWhiteSpace(selectedAnnouncementId)
                ? null
                : announcements.FirstOrDefault(item => string.Equals(item.Id, selectedAnnouncementId, StringComparison.Ordinal));

            foreach (var announcement in announcements)
            {
                var isSelected = selected is not null &&
                    string.Equals(announcement.Id, selected.Id, StringComparison.Ordinal);
                var isUnread = !readIds.Contains(announcement.Id);

                listTarget.Children.Add(BuildListItem(announcement, isSelected, isUnread, onSelectAnnouncement, palette));
            }

            detailTarget.Children.Add(BuildInfoMessage(
                "Wähle links eine Ankündigung aus, um den Inhalt zu lesen.",
                palette));
        }

        public static void RenderList(
            Panel listTarget,
            IReadOnlyList<DiscordAnnouncement> announcements,
            string? selectedAnnouncementId,
            IReadOnlySet<string> readIds,
            Action<string> onSelectAnnouncement,
            ChannelPalette palette,
            string? emptyMessage = null,
            string? errorMessage = null)
        {
            listTarget.Children.Clear();

            if (!string.IsNullOrWhiteSpace(errorMessage))
            {
                listTarget.Children.Add(BuildInfoMessage(errorMessage, palette, isError: true));
                return;
            }

            if (!string.IsNullOrWhiteSpace(emptyMessage) || announcements.Count == 0)
            {
                listTarget.Children.Add(BuildInfoMessage(emptyMessage ?? "Keine Ankündigungen vorhanden.", palette));
                return;
            }

            var selected = string.IsNullOrWhiteSpace(selectedAnnouncementId)
                ? null
                : announcements.FirstOrDefault(item => string.Equals(item.Id, selectedAnnouncementId, StringComparison.Ordinal));

            foreach (var announcement in announcements)
            {
                var isSelected = selected is not null &&
                    string.Equals(announcement.Id, selected.Id, StringComparison.Ordinal);
                var isUnread = !readIds.Contains(announcement.Id);

                listTarget.Children.Add(BuildListItem(announcement, isSelected, isUnread, onSelectAnnouncement, palette));
            }
        }

        /// <summary>Nur Farben in der Liste aktualisieren; Controls werden wiederverwendet.</summary>
        public static void UpdateListSelection(
            Panel listTarget,
            string? selectedAnnouncementId,
            IReadOnlySet<string> readIds,
            ChannelPalette palette)
        {
            foreach (var child in listTarget.Children)
            {
                if (child is not Border item)
                {
                    continue;
                }

                if (item.Tag is not string id)
                {
                    continue;
                }

                var isSelected = string.Equals(id, selectedAnnouncementId, StringComparison.Ordinal);
                var isUnread = !readIds.Contains(id);

                item.Background = new SolidColorBrush(
                    isSelected ? palette.SurfaceElevated : palette.SurfaceMid);
                item.BorderBrush = new SolidColorBrush(
                    HubUnreadListItemUi.ResolveListBorderColor(
                        isSelected, isUnread, palette.Accent, palette.Border, palette));

                if (item.Child is not Button button || button.Content is not StackPanel stack || stack.Children.Count == 0)
                {
                    continue;
                }

                if (stack.Children[0] is not Grid titleRow)
                {
                    continue;
                }

                for (var index = titleRow.Children.Count - 1; index >= 0; index--)
                {
                    if (titleRow.Children[index] is FrameworkElement fe && Grid.GetColumn(fe) == 1)
                    {
                        titleRow.Children.RemoveAt(index);
                    }
                }

                if (isUnread)
                {
                    var dot = HubUnreadListItemUi.TryCreateUnreadDot(palette);
                    if (dot is not null)
                    {
                        Grid.SetColumn(dot, 1);
                        titleRow.Children.Add(dot);
                    }
                }
            }
        }

        public static void RenderDetailPlaceholder(
            Panel detailTarget,
            ChannelPalette palette,
            string? message = null)
        {
            detailTarget.Tag = null;
            // A newer generation keeps a still pending detail render from replacing the placeholder.
            Interlocked.Increment(ref DetailStates.GetOrCreateValue(detailTarget).Generation);
            detailTarget.Children.Clear();
            detailTarget.Children.Add(BuildInfoMessage(
                message ?? "Wähle links eine Ankündigung aus, um den Inhalt zu lesen.",
                palette));
        }

        public static void ScheduleDetailRender(
            Panel detailTarget,
            DiscordAnnouncement announcement,
            ChannelPalette palette)
        {
            var announcementId = announcement.Id;
            var state = DetailStates.GetOrCreateValue(detailTarget);
            var generation = Interlocked.Increment(ref state.Generation);
            state.AnnouncementId = announcementId;
            detailTarget.Tag = announcementId;

            if (DetailCache.TryGetValue(announcementId, out var cached))
            {
                detailTarget.Children.Clear();
                detailTarget.Children.Add(cached);
                return;
            }

            detailTarget.Children.Clear();
            detailTarget.Children.Add(BuildInfoMessage("Inhalt wird geladen...", palette));

            _ = Task.Run(() => DiscordDetailPreparer.Prepare(announcement))
                .ContinueWith(task =>
                {
                    if (task.IsCanceled)
                    {
                        return;
                    }

                    // A failed preparation shows an error instead of leaving the loading message.
                    var prepared = task.IsFaulted ? null : task.Result;
                    Application.Current.Dispatcher.BeginInvoke(() =>
                    {
                        if (state.Generation != generation ||
                            !string.Equals(state.AnnouncementId, announcementId, StringComparison.Ordinal))
                        {
                            return;
                        }

                        if (prepared is null)
                        {
                            detailTarget.Children.Clear();
                            detailTarget.Children.Add(BuildInfoMessage("Inhalt konnte nicht geladen werden.", palette, isError: true));
                            return;
                        }

                        if (DetailCache.TryGetValue(announcementId, out var current))
                        {
                            detailTarget.Children.Clear();
                            detailTarget.Children.Add(current);
                            return;
                        }

                        var content = BuildDetailContent(prepared, palette);
                        RememberDetail(announcementId, content);
                        detailTarget.Children.Clear();
                        detailTarget.Children.Add(content);
                    }, DispatcherPriority.Background);
                }, TaskScheduler.Default);
        }

        private static void RememberDetail(string announcementId, FrameworkElement content)
        {
            DetailCache[announcementId] = content;
            if (DetailCache.Count <= MaxCachedDetails)
            {
                return;
            }

            var oldest = DetailCache.Keys.FirstOrDefault(key =>
                !string.Equals(key, announcementId, StringComparison.Ordinal));
            if (oldest is not null)
            {
                DetailCache.Remove(oldest);
            }
        }

        private sealed class DetailPanelState
        {
            public int Generation;

            public string? AnnouncementId;
        }

        private static readonly ConditionalWeakTable<Panel, DetailPanelState> DetailStates = new();

        public static void RenderDetail(
            Panel detailTarget,
            IReadOnlyList<DiscordAnnouncement> announcements,
            string? selectedAnnouncementId,
            ChannelPalette palette,
            string? errorMessage = null)
        {
            if (!string.IsNullOrWhiteSpace(errorMessage))
            {
                detailTarget.Tag = null;
                detailTarget.Children.Clear();
                detailTarget.Children.Add(BuildInfoMessage(
                    "Ankündigungen konnten nicht geladen werden.",
                    palette,
                    isError: true));
                return;
            }

            if (announcements.Count == 0)
            {
                detailTarget.Tag = null;
                detailTarget.Children.Clear();
                detailTarget.Children.Add(BuildInfoMessage("Keine Ankündigungen vorhanden.", palette));
                return;
            }

            if (string.IsNullOrWhiteSpace(selectedAnnouncementId))
            {
                RenderDetailPlaceholder(detailTarget, palette);
                return;
            }

            var selected = announcements.FirstOrDefault(item =>
                string.Equals(item.Id, selectedAnnouncementId, StringComparison.Ordinal));
            if (selected is null)
            {
                RenderDetailPlaceholder(detailTarget, palette);
                return;
            }

            detailTarget.Tag = selected.Id;
            ScheduleDetailRender(detailTarget, selected, palette);
        }

        private static Border BuildListItem(
            DiscordAnnouncement announcement,
            bool isSelected,
            bool isUnread,
            Action<string> onSelectAnnouncement,
            ChannelPalette palette)
        {
            var itemBorder = new Border
            {
                Margin = new Thickness(0, 0, 0, 10),
                CornerRadius = new CornerRadius(12),
                BorderThickness = new Thickness(1),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch
            };

            itemBorder.Background = new SolidColorBrush(
                isSelected ? palette.SurfaceElevated : palette.SurfaceMid);
            itemBorder.BorderBrush = new SolidColorBrush(
                HubUnreadListItemUi.ResolveListBorderColor(
                    isSelected, isUnread, palette.Accent, palette.Border, palette));

            var choiceButton = new Button
            {
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(12, 10, 12, 10),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left,
                Cursor = Cursors.Hand
            };

            choiceButton.Click += (_, _) => onSelectAnnouncement(announcement.Id);

            var itemStack = new StackPanel
            {
                HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch
            };
            var titleRow = new Grid();
            titleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            titleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            titleRow.Children.Add(new TextBlock
            {
                Text = announcement.ListTitle,
                Foreground = new SolidColorBrush(palette.TextPrimary),
                FontSize = 14,
                FontWeight = FontWeights.Bold,
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Left,
                LineHeight = 20
            });
            Grid.SetColumn(titleRow.Children[0], 0);
            if (isUnread)
            {
                var dot = HubUnreadListItemUi.TryCreateUnreadDot(palette);
                if (dot is not null)
                {
                    Grid.SetColumn(dot, 1);
                    titleRow.Children.Add(dot);
                }
            }

            itemStack.Children.Add(titleRow);

            itemStack.Children.Add(new TextBlock
            {
                Text = announcement.PublishedLabel,
                Foreground = new SolidColorBrush(palette.Muted),
                FontSize = 11,
                TextAlignment = TextAlignment.Left,
                Margin = new Thickness(0, 6, 0, 0)
            });

            var preview = DiscordMarkupDecoder.BuildPreview(
                announcement.Content,
                announcement.Embeds.FirstOrDefault()?.Title,
                announcement.Embeds.FirstOrDefault()?.Description,
                announcement.Attachments.FirstOrDefault()?.FileName);
            if (!string.IsNullOrWhiteSpace(preview))
            {
                itemStack.Children.Add(new TextBlock
                {
                    Text = preview,
                    Foreground = new SolidColorBrush(palette.TextSecondary),
                    FontSize = 12,
                    TextWrapping = TextWrapping.Wrap,
                    TextAlignment = TextAlignment.Left,
                    LineHeight = 18,
                    Margin = new Thickness(0, 6, 0, 0)
                });
            }

            itemBorder.Tag = announcement.Id;
            choiceButton.Content = itemStack;
            itemBorder.Child = choiceButton;
            return itemBorder;
        }

        private static FrameworkElement BuildDetailContent(
            PreparedDiscordDetail prepared,
            ChannelPalette palette)
        {
            var stack = new StackPanel
            {
                HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch
            };

            var heroBorder = new Border
            {
                Margin = new Thickness(0, 0, 0, 16),
                CornerRadius = new CornerRadius(14),
                Background = new SolidColorBrush(palette.SurfaceMid),
                BorderBrush = new SolidColorBrush(Color.FromArgb(100, palette.Accent.R, palette.Accent.G, palette.Accent.B)),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(18, 16, 18, 16)
            };

            var heroStack = new StackPanel
            {
                HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch
            };

            heroStack.Children.Add(new TextBlock
            {
                Text = prepared.PublishedLabel,
                Foreground = new SolidColorBrush(palette.Muted),
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                TextAlignment = TextAlignment.Left,
                Margin = new Thickness(0, 0, 0, 8)
            });

            heroStack.Children.Add(new TextBlock
            {
                Text = prepared.ListTitle,
                Foreground = new SolidColorBrush(palette.Accent),
                FontSize = 26,
                FontWeight = FontWeights.Bold,
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Left,
                LineHeight = 32
            });

            if (!string.IsNullOrWhiteSpace(prepared.MessageUrl))
            {
                var discordLinkBlock = new TextBlock
                {
                    Margin = new Thickness(0, 10, 0, 0),
                    FontSize = 13,
                    TextAlignment = TextAlignment.Left
                };

                discordLinkBlock.Inlines.Add(DiscordContentFormatter.CreateExternalHyperlink(
                    "In Discord öffnen",
                    prepared.MessageUrl,
                    palette));
                heroStack.Children.Add(discordLinkBlock);
            }

            heroBorder.Child = heroStack;
            stack.Children.Add(heroBorder);

            stack.Children.Add(DiscordContentFormatter.BuildPreparedAnnouncementContent(prepared, palette));
            return stack;
        }

        private static TextBlock BuildInfoMessage(string message, ChannelPalette palette, bool isError = false)
        {
            return new TextBlock
            {
                Text = message,
                Foreground = new SolidColorBrush(isError ? Color.FromRgb(248, 113, 113) : palette.Muted),
                FontSize = 14,
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(8, 16, 8, 0)
            };
        }
    }
}
