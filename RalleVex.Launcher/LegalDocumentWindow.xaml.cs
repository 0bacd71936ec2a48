using System;
using System.Windows;
using System.Windows.Controls;
using RalleVex.Launcher.Services;

namespace RalleVex.Launcher;

public class LegalDocumentWindow : Window
{
    public LegalDocumentWindow(string title, string fileName)
    {
        Title = title;
        Width = 860;
        Height = 720;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        MinWidth = 640;
        MinHeight = 480;

        var root = new DockPanel { Margin = new Thickness(12) };
        var headline = new TextBlock
        {
            Text = title,
            FontSize = 18,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 10)
        };
        DockPanel.SetDock(headline, Dock.Top);
        root.Children.Add(headline);

        var browser = new WebBrowser();
        root.Children.Add(browser);
        Content = root;

        if (!LegalDocumentStore.TryGetDocumentPath(fileName, out var path))
        {
            browser.NavigateToString("<html><body style='font-family:Segoe UI;padding:24px'><h2>Dokument nicht gefunden</h2><p>Die lokale Rechtstextdatei konnte nicht geladen werden.</p></body></html>");
            return;
        }

        browser.Navigate(new Uri(path));
    }
}
