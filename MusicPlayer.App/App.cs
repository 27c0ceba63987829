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
            // `--shots <dir> [<music>]` and `--site-shots <dir> [<music>]`
            // render screenshots through the same MainWindow the app runs.
            var (shotsDir, shotsMusic) = lifetime.Args switch
            {
                { Length: >= 3 } a when a[0] == "--shots" => (a[1], a[2]),
                { Length: >= 3 } a when a[0] == "--site-shots" => (a[1], a[2]),
                { Length: 2 } a when a[0] == "--shots" => (a[1], (string?)null),
                { Length: 2 } a when a[0] == "--site-shots" => (a[1], (string?)null),
                _ => ((string?)null, (string?)null),
            };
            // Only the first argument is checked, so a lone "--site-shots" still sets this to true
            // while shotsDir stays null.
            bool siteShots = lifetime.Args?.Length >= 1 &&
                lifetime.Args[0] == "--site-shots";

            // `--tools-shots <shotsDir> <music> <merge source>` captures the
            // tool pages.
            if (lifetime.Args is { Length: >= 4 } t
                && t[0] == "--tools-shots")
            {
                // The same order as --shots, with the merge source last.
                lifetime.MainWindow = new MainWindow(
                    t[1], t[2], false, true, t[3]);
            }
            else
            {
                // Any other arguments, such as "--tools-shots a b" with only three items, reach
                // this branch with null paths.
                lifetime.MainWindow =
                    new MainWindow(shotsDir, shotsMusic, siteShots, false, null);
            }
        }

        base.OnFrameworkInitializationCompleted();
    }
}
