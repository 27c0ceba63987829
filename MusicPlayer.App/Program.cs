/*
 * Starts the Avalonia desktop app, detecting the platform, with Inter font.
 */
using Avalonia;

namespace MusicPlayer.App;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args) =>
        AppBuilder.Configure<App>().UsePlatformDetect().WithInterFont().StartWithClassicDesktopLifetime(args);
}
