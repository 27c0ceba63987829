/*
 * Avalonia application entry that loads its XAML styles and, under a classic desktop lifetime,
 * reads the command-line arguments to decide how the main window is built: a normal run, a
 * screenshot run or a tool-page capture.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Themes.Fluent;

namespace MusicPlayer.App;

public partial class App : Application
{
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
        {
            // `--shots <dir> [<root>]` and `--site-shots <dir> [<root>]`
            // render screenshots through the same MainWindow the app runs.
            var (shotsDir, webRoot) = lifetime.Args switch
            {
                { Length: >= 3 } a when a[0] == "--shots" => (a[1], a[2]),
                { Length: >= 3 } c when c[0] == "--site-shots" => (c[1], c[2]),
                { Length: 2 } b when b[0] == "--shots" => (b[1], (string?)null),
                { Length: 2 } d when d[0] == "--site-shots" => (d[1], (string?)null),
                _ => ((string?)null, (string?)null),
            };
            // Only the first argument is checked, so a lone "--site-shots" still sets this to true
            // while shotsDir stays null.
            bool siteShots = lifetime.Args?.Length >= 1 &&
                lifetime.Args[0] == "--site-shots";

            // `--tools-shots <toolsRoot> <shotsDir> <part>` captures the
            // tool pages, one part at a time.
            if (lifetime.Args is { Length: >= 4 } t
                && t[0] == "--tools-shots")
            {
                // Here the tools root comes before the shots directory, the reverse of the --shots
                // order.
                lifetime.MainWindow = new MainWindow(
                    t[1], t[2], false, true, t[3]);
            }
            else
            {
                // Any other arguments, such as "--tools-shots a b" with only three items, reach
                // this branch with null paths.
                lifetime.MainWindow =
                    new MainWindow(shotsDir, webRoot, siteShots, false, null);
            }
        }

        base.OnFrameworkInitializationCompleted();
    }
}
