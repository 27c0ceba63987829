/*
 * Holds the app's web links and version string, opens links or files with the system's handler,
 * and builds the About window. Version reads the running assembly's version, and Manual builds the
 * PDF link from it, so the link follows the version of the build that is running. About creates
 * every control in code, wires the OK and licence buttons, and returns the window without showing
 * it, leaving owner and modality to the caller. A link or file that fails to open is logged rather
 * than thrown.
 */
using System;
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace MusicPlayer.App;

// Links follow the browser the person already uses, and the manual is the
// current version's own PDF.
internal static class Help
{
    public const string Page = "https://software.example/semplice";
    public const string HowTo = "https://software.example/semplice#how-to";
    private const string Downloads = "https://downloads.example/software/semplice";

    public static string Version
    {
        get { var v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version; return v is null ? "0.0.0" : $"{v.Major}.{v.Minor}.{v.Build}"; }
    }

    /// <summary>
    /// The version appears twice, as folder and in the file name: 1.4.2 ends in
    /// /1.4.2/Semplice-Manual-1.4.2.pdf.
    /// </summary>
    public static string Manual => $"{Downloads}/{Version}/Semplice-Manual-{Version}.pdf";

    public static void Open(string url)
    {
        try
        {
            // macOS goes through the open command; elsewhere shell execution passes the string to
            // the default handler, which lets the same call open web links and local files such as
            // LICENSE.
            if (OperatingSystem.IsMacOS()) System.Diagnostics.Process.Start("open", url);
            else System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex) { AppSettings.Log("Couldn't open " + url + ": " + ex.Message); }
    }

    public static Window About()
    {
        // Being both default and cancel, OK answers Enter and Escape, and its Click closes the
        // window.
        var ok = new Button { Content = "OK", IsDefault = true, IsCancel = true, HorizontalAlignment = HorizontalAlignment.Right };
        var licences = new Button { Content = "Licence and credits", Classes = { "quiet" } };
        var w = new Window
        {
            Title = "About Semplice",
            SizeToContent = SizeToContent.WidthAndHeight,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ShowInTaskbar = false,
        };
        var panel = new StackPanel { Margin = new Thickness(28, 24), Spacing = 6, Width = 340 };
        // The icon comes from the app assembly's embedded assets; if it cannot be loaded,
        // About throws here.
        panel.Children.Add(new Image
        {
            Source = new Bitmap(AssetLoader.Open(new Uri("avares://MusicPlayerApp/Assets/icon.png"))),
            Width = 72,
            Height = 72,
            HorizontalAlignment = HorizontalAlignment.Left,
        });
        panel.Children.Add(new TextBlock { Text = "Semplice", FontSize = 22, FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 8, 0, 0) });
        panel.Children.Add(new TextBlock { Text = "Version " + Version, Opacity = .65 });
        panel.Children.Add(new TextBlock
        {
            Text = "A simple music player for your own music: folders as playlists, smart playlists, and DJ-style fades between tracks.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 0),
        });
        panel.Children.Add(new TextBlock
        {
            Text = "© 2026 TelneLix Pty Ltd. Free and open source under the MIT licence.",
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12,
            Opacity = .65,
            Margin = new Thickness(0, 8, 0, 0),
        });
        var buttons = new DockPanel { Margin = new Thickness(0, 14, 0, 0) };
        // OK is docked right first, and the licence button, added last, fills the space left of
        // it.
        buttons.Children.Add(DockRight(ok));
        buttons.Children.Add(licences);
        panel.Children.Add(buttons);
        w.Content = panel;
        ok.Click += (_, _) => w.Close();
        licences.Click += (_, _) =>
        {
            string baseDir = AppContext.BaseDirectory;
            // Each of the two files is opened on its own if it sits beside the executable; when
            // neither does, the click does nothing.
            foreach (string f in new[] { "THIRD-PARTY.md", "LICENSE" })
            {
                string p = Path.Combine(baseDir, f);
                if (File.Exists(p)) Open(p);
            }
        };
        return w;
    }

    // DockPanel.SetDock comes before the control joins a panel, so this has
    // to attach the property and return the control itself.
    private static T DockRight<T>(T c) where T : Control
    {
        // Dock is an attached property, so it is stored on the control and read by whichever
        // DockPanel later holds it.
        DockPanel.SetDock(c, Dock.Right);
        return c;
    }
}
