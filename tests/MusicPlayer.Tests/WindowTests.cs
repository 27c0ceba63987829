/*
 * Drives the real app windows on Avalonia's headless platform, with one static session for the
 * whole class; each test runs its body on the UI thread through InMainWindow. Class handlers
 * record every window opened and every menu item loaded, so helpers can wait for a dialog by title
 * or for a menu item by header, then click it by raising the routed click event. Until polls and
 * gives up silently after about ten seconds, leaving the failure to the assertion that follows.
 * The Data folder and its library.db are shared by all tests in the class.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using MusicPlayer.App;
using MusicPlayer.Core.Library;
using Xunit;

namespace MusicPlayer.Tests;

/// <summary>The app's windows on Avalonia's headless platform, with the settings and library.db in a
/// temporary folder.</summary>
public class WindowTests
{
    /// <summary>
    /// Data is declared before Session, so it is already set when Start runs.
    /// </summary>
    static readonly string Data = Directory.CreateTempSubdirectory("mp-app-").FullName;
    static readonly HeadlessUnitTestSession Session = Start();

    // Every window and menu item that opens, so a test can find the dialog or menu its click made.
    static readonly List<Window> Opened = [];
    static readonly List<MenuItem> Items = [];

    static HeadlessUnitTestSession Start()
    {
        // Set before StartNew so the variable is in place when the session builds the app.
        Environment.SetEnvironmentVariable("MUSICPLAYER_DATA", Data);
        // The session is started with this type and builds the app from its BuildAvaloniaApp.
        var session = HeadlessUnitTestSession.StartNew(typeof(WindowTests));
        session.Dispatch(() =>
        {
            Window.WindowOpenedEvent.AddClassHandler<Window>((w, _) => Opened.Add(w));
            Control.LoadedEvent.AddClassHandler<MenuItem>((m, _) => Items.Add(m));
        }, CancellationToken.None).Wait();
        return session;
    }

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<MusicPlayer.App.App>()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = true });

    /// <summary>Opens a main window on the UI thread, runs the body with it and closes it.</summary>
    static Task<bool> InMainWindow(Func<MainWindow, Task> body) => Session.Dispatch(async () =>
    {
        // The window is closed once the body completes; true only gives Dispatch a result to
        // return.
        var window = new MainWindow(null);
        window.Show();
        await body(window);
        window.Close();
        return true;
    }, CancellationToken.None);

    /// <summary>
    /// Checks up to 200 times, 50 ms apart, and returns either way without failing.
    /// </summary>
    static async Task Until(Func<bool> done) { for (var i = 0; i < 200 && !done(); i++) await Task.Delay(50); }

    static IEnumerable<string> Texts(Visual v) => v.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text ?? "");

    static void Click(Control c) => c.RaiseEvent(new RoutedEventArgs(c is MenuItem ? MenuItem.ClickEvent : Button.ClickEvent));

    /// <summary>
    /// Takes the first button whose Content equals the label.
    /// </summary>
    static void Press(Window w, string button) => Click(w.GetLogicalDescendants().OfType<Button>().First(b => Equals(b.Content, button)));

    /// <summary>Clicks the menu item with this header once it has loaded.</summary>
    static async Task Choose(string header)
    {
        await Until(() => Items.Any(m => Equals(m.Header, header)));
        // The most recently loaded item with this header is taken, and the list is cleared so that
        // a later Choose can't pick an item from a menu opened earlier.
        var item = Items.Last(m => Equals(m.Header, header));
        Items.Clear();
        Click(item);
    }

    /// <summary>Waits for the dialog with this title; a text answers its box, and the button is pressed.</summary>
    static async Task<Window> Answer(string title, string? text, string? button)
    {
        await Until(() => Opened.Any(w => w.Title == title && w.IsVisible));
        // Opened holds every window opened in the session, so the newest one with this title is
        // taken; a text goes into its first TextBox.
        var dialog = Opened.Last(w => w.Title == title);
        if (text != null) dialog.GetLogicalDescendants().OfType<TextBox>().First().Text = text;
        if (button != null) Press(dialog, button);
        return dialog;
    }

    /// <summary>Chooses an item of the menu whose button at the top of the navigator has this tip.</summary>
    static Task FromMenu(MainWindow window, string tip, string header)
    {
        // Clicking the button with this tip opens its menu, and Choose then waits for the item to
        // load.
        ClickTip(window, tip);
        return Choose(header);
    }

    const string AddMenu = "Add a music folder or a playlist", MoreMenu = "Manage music folders and open the tools";

    static void ClickTip(Window w, string tip) => Click(w.GetVisualDescendants().OfType<Button>().First(b => Equals(ToolTip.GetTip(b), tip)));

    [Fact]
    public async Task MainWindowScansTheLibraryListsItsAlbumsAndPlaysThemInTheListsOrder()
    {
        var root = Path.Combine(Data, "music");
        TestFiles.Wav(Path.Combine(root, "Abba", "Gold", "01 Dancing Queen.wav"));
        TestFiles.Wav(Path.Combine(root, "Abba", "Gold", "02 Waterloo.wav"), hz: 660);
        TestFiles.Wav(Path.Combine(root, "Abba", "Gold", "03 Angel Eyes.wav"), hz: 550);
        // The root is registered through a separate store on the same database, closed before the
        // window opens.
        using (var store = new LibraryStore(Path.Combine(Data, "library.db"))) store.AddRoot(root);
        await InMainWindow(async window =>
        {
            // Waiting for the last song means the album has been scanned and listed.
            await Until(() => Texts(window).Contains("Angel Eyes"));
            Assert.Contains("Gold", Texts(window));
            Assert.Contains("Waterloo", Texts(window));

            ClickTip(window, "Order of this list (and the order it plays in)");
            // The leading spaces are part of the header and must match exactly.
            await Choose("     Title");
            ClickTip(window, "Play all");
            await Until(() => window.Title != "Semplice");
            // Sorted by title, Angel Eyes comes before Dancing Queen and Waterloo, so Play all
            // starts with it and the window title changes to show it.
            Assert.Contains("Angel Eyes", window.Title);
        });
    }

    [Fact]
    public async Task APlaylistIsCreatedRenamedAndDeletedFromTheNavigator()
    {
        await InMainWindow(async window =>
        {
            await FromMenu(window, AddMenu, "New playlist…");
            await Answer("New playlist", "Road trip", "OK");
            await Until(() => Texts(window).Contains("Road trip"));

            Task FromPlaylistMenu(string name, string header)
            {
                // A context request on the playlist's label opens its menu, and Choose then picks
                // the item.
                window.GetVisualDescendants().OfType<TextBlock>().First(t => t.Text == name)
                    .RaiseEvent(new ContextRequestedEventArgs { RoutedEvent = Control.ContextRequestedEvent });
                return Choose(header);
            }
            await FromPlaylistMenu("Road trip", "Rename…");
            await Answer("Rename playlist", "Holiday", "OK");
            await Until(() => Texts(window).Contains("Holiday"));
            Assert.DoesNotContain("Road trip", Texts(window));

            await FromPlaylistMenu("Holiday", "Delete…");
            // The confirmation dialog is titled Delete and has a button of the same name.
            await Answer("Delete", null, "Delete");
            await Until(() => !Texts(window).Contains("Holiday"));
            Assert.DoesNotContain("Holiday", Texts(window));
        });
    }

    [Fact]
    public async Task ASmartPlaylistIsSavedFromTheEditorWithItsRule()
    {
        await InMainWindow(async window =>
        {
            await FromMenu(window, AddMenu, "New smart playlist…");
            // The name goes into the first TextBox and no button is pressed yet, so the rule can
            // be filled in before saving.
            var editor = await Answer("New smart playlist", "Nothing", null);
            editor.GetLogicalDescendants().OfType<TextBox>().Last().Text = "zzz"; // the new list's first rule, Genre contains
            Press(editor, "Save");
            // The status line names the saved list with its match count, and zzz matches none of
            // the library's tracks.
            await Until(() => Texts(window).Any(t => t.Contains("Saved Nothing")));
            Assert.Contains("✓ Saved Nothing: 0 tracks match", Texts(window));
        });
    }

    [Fact]
    public async Task CheckingForUpdatesByHandSaysWhenTheSiteCantBeReached()
    {
        await InMainWindow(async window =>
        {
            await FromMenu(window, "Help and settings", "Check for updates");
            // Passes only when the check fails to reach the site, and also requires that no
            // newest-version message appears.
            await Until(() => Texts(window).Any(t => t.Contains("update site")));
            Assert.Contains("Couldn't reach the update site to check for a newer version", Texts(window));
            Assert.DoesNotContain(Texts(window), t => t.Contains("newest version"));
        });
    }

    [Fact]
    public async Task TheMiniPlayerOpensAndClosesFromTheMainWindow()
    {
        await InMainWindow(async window =>
        {
            // The same Ctrl+M press opens the mini player and, the second time, hides it, which is
            // checked through visibility.
            window.KeyPress(Key.M, RawInputModifiers.Control, PhysicalKey.M, "m");
            await Until(() => Opened.OfType<MiniPlayer>().Any(m => m.IsVisible));
            var mini = Opened.OfType<MiniPlayer>().Last();
            // Nothing has been played in this window, so the mini player shows its idle text.
            Assert.Contains("Nothing playing", Texts(mini));
            window.KeyPress(Key.M, RawInputModifiers.Control, PhysicalKey.M, "m");
            await Until(() => !mini.IsVisible);
            Assert.False(mini.IsVisible);
        });
    }

    [Fact]
    public async Task TheLibraryAndToolsWindowsOpenFromTheMoreMenu()
    {
        await InMainWindow(async window =>
        {
            await FromMenu(window, MoreMenu, "Manage music folders…");
            // With no text and no button, Answer only waits for the window, which is then closed
            // before the next one opens.
            var library = await Answer("Library – Semplice", null, null);
            library.Close();
            await FromMenu(window, MoreMenu, "Library tools…");
            var tools = await Answer("Library tools – Semplice", null, null);
            Assert.IsType<LibraryTools>(tools);
            tools.Close();
        });
    }
}
