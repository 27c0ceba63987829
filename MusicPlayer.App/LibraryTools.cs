/*
 * Builds a window with three tabs (Deduplicate, Organise, Merge) that all follow one cycle. Busy
 * computes a Plan on a worker thread, and PreviewPane lists the plan's groups with a checkbox on
 * each. Each tab's action button then hands the ticked operations to Run, which asks first, writes
 * a timestamped journal and performs them through FileOps. UndoLast replays the newest unspent
 * journal backwards. The Organise layout is held as a list of levels, edited either by dragging
 * chips between rows or by typing, and the two views are kept in step; Merge can reuse that
 * layout's text. One cancellation source is shared by all previews, and the beforeRun/afterRun
 * callbacks bracket every file-changing job.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using MusicPlayer.Core.Library;
using MusicPlayer.Core.Toolkit;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using DockSide = Avalonia.Controls.Dock;

namespace MusicPlayer.App;

/// <summary>
/// Each tab owns a Preview, and a Preview's Plan is non-null only between a successful preview and
/// the run that consumes it.
/// </summary>
internal sealed class LibraryTools : Window
{
    static readonly IBrush Accent = new SolidColorBrush(Color.Parse("#F08A2E"));
    static readonly IBrush Red = new SolidColorBrush(Color.Parse("#B3261E"));
    static readonly IBrush Green = new SolidColorBrush(Color.Parse("#2E7D32"));
    static readonly IBrush Hairline = new SolidColorBrush(Color.FromArgb(40, 128, 128, 128));
    /// <summary>
    /// Accent's orange (F0, 8A, 2E is 240, 138, 46) at low alpha, used behind block chips and the
    /// drag ghost.
    /// </summary>
    static readonly IBrush ChipBg = new SolidColorBrush(Color.FromArgb(40, 240, 138, 46));
    static readonly IBrush RowBg = new SolidColorBrush(Color.FromArgb(18, 128, 128, 128));

    /// <summary>
    /// Backslashes separate levels, and the last level is the file name. Parse turns this into
    /// three levels: ["{Album artist}"], ["{Album}"] and ["{Track no.}", " ", "{Title}"].
    /// </summary>
    const string DefaultPattern = Organiser.DefaultPattern;

    readonly LibraryStore _store;
    readonly AppSettings _settings;
    /// <summary>
    /// Both callbacks wrap every job that touches files; _afterRun is also called when the job
    /// throws.
    /// </summary>
    readonly Action _beforeRun;
    readonly Action _afterRun;
    /// <summary>
    /// Shared by all three tabs, so starting a preview on one tab cancels a preview still running
    /// on another. Run does not take this token.
    /// </summary>
    CancellationTokenSource? _cts;

    // One control set per tab; remembered so its buttons can be told apart.
    readonly Preview _dedup = new("Remove duplicates…");
    readonly Preview _organise = new("Organise…");
    /// <summary>
    /// Tip banner shown on the Organise tab. It is hidden once a duplicate search finds nothing or
    /// a Deduplicate run completes.
    /// </summary>
    readonly Border _dedupFirst;

    readonly ComboBox _orgRoot;
    readonly TextBox _patternBox;
    readonly TextBlock _example;
    readonly StackPanel _levels;
    /// <summary>
    /// Outer list is the levels, with the last one as the file name. Each inner list holds pieces
    /// that are either "{Block}" tokens or literal separators.
    /// </summary>
    List<List<string>> _pattern = [];
    /// <summary>
    /// Set while RebuildLevels writes the text box, so the TextChanged handler does not re-parse
    /// its own output.
    /// </summary>
    bool _syncing;
    /// <summary>
    /// Not hit-testable, so the drag ghost drawn here never catches the pointer or hides rows from
    /// RowUnder.
    /// </summary>
    readonly Canvas _overlay;
    (string Piece, bool FromPalette, int Level, int Index, Point Start)? _drag;
    /// <summary>
    /// Becomes true only after the pointer travels past the threshold in DragMove; until then a
    /// press and release is just a click.
    /// </summary>
    bool _dragging;
    Border? _ghost;

    readonly Preview _merge;
    readonly ListBox _sources;
    /// <summary>
    /// The backing list for the sources box. The ListBox is always given a fresh copy so that it
    /// re-reads the items.
    /// </summary>
    readonly List<string> _sourceList;
    readonly TextBox _dest;
    readonly CheckBox _sortByPattern;
    readonly CheckBox _skipDups;

    // The library's own toolkit journal lives with its other data, so Undo last change
    // finds the most recent file-moving job whatever screen it was started from.
    static string JournalDir => Path.Combine(AppSettings.Folder, "toolkit");

    public LibraryTools(LibraryStore store, AppSettings settings, Action beforeRun, Action afterRun)
    {
        _store = store;
        _settings = settings;
        _beforeRun = beforeRun;
        _afterRun = afterRun;
        Title = "Library tools – Semplice";
        Width = 1040;
        Height = 720;
        MinWidth = 860;
        MinHeight = 560;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // The child content is filled in later by OrganiseTab, which places this border at the top
        // of its column.
        _dedupFirst = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(36, 240, 138, 46)),
            BorderBrush = new SolidColorBrush(Color.Parse("#F08A2E")),
            BorderThickness = new Thickness(3, 0, 0, 0),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(12, 8),
            Margin = new Thickness(0, 0, 0, 6),
        };

        _orgRoot = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        _patternBox = new TextBox { FontFamily = new FontFamily("Consolas, Menlo, monospace"), FontSize = 12 };
        _example = new TextBlock { FontSize = 12, Opacity = 0.7, TextWrapping = TextWrapping.Wrap };
        _levels = new StackPanel { Spacing = 6 };

        _merge = new Preview("Merge…");
        _sources = new ListBox { Height = 120 };
        _sourceList = [];
        _dest = new TextBox { Watermark = "Destination folder" };
        _sortByPattern = new CheckBox { Content = "Sort as it goes, with the Organise layout", IsChecked = true };
        _skipDups = new CheckBox { Content = "Don't bring in duplicates (the better copy is kept)", IsChecked = true };

        var undo = new Button { Content = "Undo last change…", Classes = { "quiet" } };
        undo.Click += async (_, _) => await UndoLast();
        var close = new Button { Content = "Close", IsCancel = true };
        close.Click += (_, _) => Close();

        var root = new DockPanel { Margin = new Thickness(20, 8, 20, 14) };
        // Close is docked right first and Undo is inserted at index 1. Undo therefore sits just
        // left of Close, and the explanatory text, as the last child, fills what is left.
        root.Children.Add(Dock(close, DockSide.Right));
        root.Children.Add(new TextBlock
        {
            Text = "Nothing changes until you press the button on a tab. Removed files go to the Recycle Bin; moves can be undone.",
            Opacity = 0.6,
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        });
        root.Children.Insert(1, Dock(undo, DockSide.Right));

        _overlay = new Canvas { IsHitTestVisible = false };
        var body = new DockPanel();
        // The button bar docks to the bottom and the TabControl, added last, fills the rest.
        body.Children.Add(Dock(root, DockSide.Bottom));
        var tabs = new TabControl
        {
            Margin = new Thickness(12, 8, 12, 0),
            ItemsSource = new[]
            {
                new TabItem { Header = "Deduplicate", Content = DedupTab() },
                new TabItem { Header = "Organise", Content = OrganiseTab() },
                new TabItem { Header = "Merge", Content = MergeTab() },
            }
        };
        body.Children.Add(tabs);
        // A plain Panel stacks the body and the overlay in the same cell; the overlay is added
        // second so the ghost draws above everything.
        var stack = new Panel();
        stack.Children.Add(body);
        stack.Children.Add(_overlay);
        Content = stack;

        // Stops a preview still computing; a Run already in progress is not tied to this token.
        Closing += (_, _) => _cts?.Cancel();
    }

    /// <summary>
    /// Walks the structure the constructor built (Panel, then DockPanel body, then TabControl).
    /// Yields null if the content is not shaped that way.
    /// </summary>
    internal TabControl? Tabs =>
        ((Panel)Content!).Children[0] is DockPanel body ? body.Children.OfType<TabControl>().FirstOrDefault() : null;

    // A list of proposed groups with a checkbox on each, the same in every tab.
    Control PreviewPane(Preview p, string emptyText)
    {
        // The template reads g.Selected only when a row is built. Each tick writes back to the
        // group and recomputes the summary, so the action button's enabled state follows the
        // ticks.
        p.List.ItemTemplate = new FuncDataTemplate<PlanGroup>((g, _) =>
        {
            if (g is null) return new Panel();
            var tick = new CheckBox { IsChecked = g.Selected, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 0, 6, 0) };
            tick.IsCheckedChanged += (_, _) => { g.Selected = tick.IsChecked == true; UpdateSummary(p); };
            return new DockPanel
            {
                Margin = new Thickness(0, 2),
                Children =
                {
                    Dock(tick, DockSide.Left),
                    new StackPanel
                    {
                        Children =
                        {
                            new TextBlock { Text = g.Title, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap },
                            new TextBlock { Text = g.Detail, FontSize = 11.5, Opacity = 0.6, TextWrapping = TextWrapping.Wrap }
                        }
                    }
                }
            };
        });

        var tickAll = new Button { Content = "Tick all", Classes = { "quiet" } };
        var untickAll = new Button { Content = "Untick all", Classes = { "quiet" } };
        tickAll.Click += (_, _) => SetAll(p, true);
        untickAll.Click += (_, _) => SetAll(p, false);

        // Until a plan is shown the summary line holds dimmed guidance; Show switches it to bold
        // at full opacity.
        p.Summary.Text = emptyText;
        p.Summary.FontWeight = FontWeight.Normal;
        p.Summary.Opacity = 0.6;

        var pane = new DockPanel();
        var tools = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
        var right = new StackPanel { Orientation = Orientation.Horizontal };
        right.Children.Add(tickAll);
        right.Children.Add(untickAll);
        tools.Children.Add(Dock(right, DockSide.Right));
        // Added after the docked buttons, so the summary takes the remaining width on the left.
        tools.Children.Add(p.Summary);
        pane.Children.Add(Dock(tools, DockSide.Top));
        var action = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
        action.Children.Add(Dock(p.Action, DockSide.Right));
        action.Children.Add(p.Status);
        pane.Children.Add(Dock(action, DockSide.Bottom));
        // Added last, so the bordered list fills the space between the toolbar and the action row.
        pane.Children.Add(new Border
        {
            BorderBrush = Hairline,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Child = p.List
        });
        return pane;
    }

    /// <summary>
    /// Rows only read Selected when they are created. The source is therefore detached and
    /// re-attached to rebuild every checkbox with its new state. Does nothing when no plan is
    /// shown.
    /// </summary>
    static void SetAll(Preview p, bool on)
    {
        if (p.Plan is null) return;
        foreach (var g in p.Plan.Groups) g.Selected = on;
        p.List.ItemsSource = null;
        p.List.ItemsSource = p.Plan.Groups;
        UpdateSummary(p);
    }

    /// <summary>
    /// The summary function is parked in Summary.Tag so that UpdateSummary, which only receives the
    /// Preview, can recompute the text after each tick. Plan notes become the status line, and any
    /// red from an earlier error is cleared.
    /// </summary>
    static void Show(Preview p, Plan plan, Func<Plan, string> summary)
    {
        p.Plan = plan;
        p.List.ItemsSource = plan.Groups;
        p.Summary.Opacity = 1;
        p.Summary.FontWeight = FontWeight.SemiBold;
        p.Summary.Tag = summary;
        UpdateSummary(p);
        p.Status.Text = string.Join(" ", plan.Notes);
        p.Status.ClearValue(TextBlock.ForegroundProperty);
    }

    /// <summary>
    /// Plan is only ever set by Show, which also sets the Tag, so the cast finds a function
    /// whenever this gets past the null check. With no groups, Any is false and the action button
    /// stays disabled.
    /// </summary>
    static void UpdateSummary(Preview p)
    {
        if (p.Plan is null) return;
        p.Summary.Text = p.Plan.Groups.Count == 0
            ? "Nothing to do."
            : ((Func<Plan, string>)p.Summary.Tag!)(p.Plan);
        p.Action.IsEnabled = p.Plan.Groups.Any(g => g.Selected);
    }

    /// <summary>
    /// Adds a plain "s" for the plural and formats with group separators: 1 gives "1 change", 0
    /// gives "0 changes", 1234 gives "1,234 changes" in an English culture.
    /// </summary>
    static string Count(int n, string what) => n == 1 ? "1 " + what : $"{n:N0} {what}s";
    /// <summary>
    /// 1 &lt;&lt; 30 is 1,073,741,824. At or above it, sizes show in GB to one decimal, so
    /// 1,610,612,736 gives "1.5 GB". Below it they show as whole MB, so 5,242,880 gives "5 MB".
    /// </summary>
    static string Size(long bytes) => bytes >= 1 << 30 ? $"{bytes / 1073741824.0:0.0} GB" : $"{bytes / 1048576.0:0} MB";

    // ----- Work --------------------------------------------------------------

    async Task Busy(Preview p, string what, Func<IProgress<string>, CancellationToken, Plan> work, Func<Plan, string> summary)
    {
        _cts?.Cancel();
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        p.Status.Text = what;
        p.Status.ClearValue(TextBlock.ForegroundProperty);
        p.Action.IsEnabled = false;
        // Created on the UI thread, so status updates reported from the worker are posted back
        // there.
        var progress = new Progress<string>(s => p.Status.Text = s);
        try
        {
            var plan = await Task.Run(() => work(progress, ct), ct);
            Show(p, plan, summary);
        }
        catch (OperationCanceledException) { }
        catch (Exception e)
        {
            p.Status.Text = e.Message;
            p.Status.Foreground = Red;
        }
    }

    /// <summary>
    /// Snapshots the ticked operations and asks for confirmation. It then runs them on the thread
    /// pool against the Recycle Bin, journalling to a file named by local time and the lower-cased
    /// job name. Returns early and leaves Plan untouched when nothing is ticked, the user declines
    /// or the job throws. Callers therefore read a null Plan afterwards as a completed run.
    /// </summary>
    async Task Run(Preview p, string what, string question)
    {
        if (p.Plan is null) return;
        var ops = p.Plan.SelectedOps.ToList();
        if (ops.Count == 0) return;
        if (!await NamePrompt.Confirm(this, question, what, danger: false)) return;

        _beforeRun();
        p.Action.IsEnabled = false;
        // The yyyyMMdd-HHmmss prefix sorts by name in time order, which is what UndoLast relies on
        // to find the newest journal.
        var journal = Path.Combine(JournalDir, $"{DateTime.Now:yyyyMMdd-HHmmss}-{what.ToLowerInvariant()}.json");
        var progress = new Progress<string>(s => p.Status.Text = s);
        RunResult result;
        try
        {
            // Roots are read on the UI thread before the job moves to the thread pool.
            var roots = _store.Roots();
            result = await Task.Run(() => FileOps.Run(ops, _store, new SystemRecycler(), journal, what, roots, progress));
        }
        catch (Exception e)
        {
            p.Status.Text = what + " stopped: " + e.Message;
            p.Status.Foreground = Red;
            _afterRun();
            return;
        }
        _afterRun();
        // Dropping the plan means the same operations cannot be applied twice from a stale list;
        // the user must preview again.
        p.Plan = null;
        p.List.ItemsSource = null;
        p.Summary.Text = "Done. Preview again to check.";
        p.Status.Text = $"✓ {what}: {Count(result.Done, "change")} made" +
                        (result.Problems.Count > 0 ? $"; {result.Problems.Count} skipped" : "") +
                        ". Undo last change puts moves back.";
        // Orange when some operations were skipped, green when everything went through.
        p.Status.Foreground = result.Problems.Count > 0 ? Accent : Green;
        if (result.Problems.Count > 0)
            await NamePrompt.Report(this, what, Count(result.Problems.Count, "file") + " couldn't be done and were left as they were:", result.Problems);
    }

    /// <summary>
    /// Picks the journal whose name sorts last, skipping ones already marked ".undone.json". A
    /// missing folder, unreadable file or journal with no entries all end in "nothing to undo".
    /// After undoing, the file is renamed so the next Undo steps back to the job before it.
    /// </summary>
    async Task UndoLast()
    {
        string? last = Directory.Exists(JournalDir)
            ? Directory.GetFiles(JournalDir, "*.json").Where(f => !f.EndsWith(".undone.json")).OrderByDescending(f => f).FirstOrDefault()
            : null;
        Journal? journal = null;
        try { if (last is not null) journal = JsonSerializer.Deserialize<Journal>(File.ReadAllText(last)); } catch { }
        // Covers both a null journal (the count is null) and one with an empty Done list.
        if (journal?.Done.Count is null or 0)
        {
            await NamePrompt.Report(this, "Undo", "There's nothing to undo.");
            return;
        }

        // Only Move entries can be reversed; every other entry is counted as gone to the Recycle
        // Bin. For 10 entries with 7 moves the prompt says 7 files move back and 3 files or
        // folders are in the bin.
        var files = journal.Done.Count(d => d.Kind == OpKind.Move);
        var gone = journal.Done.Count - files;
        var what = journal.What.ToLowerInvariant();
        if (!await NamePrompt.Confirm(this,
            $"Undo the {what} of {journal.When:dd/MM/yyyy HH:mm}?\n\n{Count(files, "file")} will be moved back." +
            (gone > 0 ? $"\n{Count(gone, "file or folder", "files or folders")} went to the Recycle Bin: Semplice can't fetch those back, but they'll be listed so you can restore them there." : ""),
            "Undo", danger: false))
            return;

        _beforeRun();
        (int restored, List<string> toBin, List<string> problems) undone;
        try
        {
            undone = await Task.Run(() => FileOps.Undo(journal, _store));
            // Marks this journal as spent so it is skipped next time; overwrite replaces an older
            // marker of the same name.
            File.Move(last!, last!.Replace(".json", ".undone.json"), overwrite: true);
        }
        catch (Exception e)
        {
            _afterRun();
            await NamePrompt.Report(this, "Undo", "Undo stopped: " + e.Message);
            return;
        }
        _afterRun();
        var (restored, toBin, problems) = undone;
        // Problems come first, then one line per binned item so the user can find them to restore
        // by hand.
        var notes = problems.Concat(toBin.Select(b => "In the Recycle Bin: " + b)).ToList();
        await NamePrompt.Report(this, "Undo", Count(restored, "file") + " moved back." +
            (toBin.Count > 0 ? " " + Count(toBin.Count, "item") + " are in the Recycle Bin: open it, select them and choose Restore." : ""), notes);
    }

    /// <summary>
    /// For nouns whose plural is not just an added "s", such as "file or folder" and "files or
    /// folders".
    /// </summary>
    static string Count(int n, string one, string many) => n == 1 ? "1 " + one : $"{n:N0} {many}";

    // ----- Pages -------------------------------------------------------------

    // Deduplicate never changes anything before showing the list.
    Control DedupTab()
    {
        var exact = new CheckBox { Content = "Exact copies (identical files)", IsChecked = true };
        var same = new CheckBox { Content = "The same song in another file (MP3 and FLAC, other rips)", IsChecked = true };
        var comps = new CheckBox { Content = "Count songs on compilations (Various Artists) too", IsChecked = false };
        var find = new Button { Content = "Find duplicates", Classes = { "accent" } };
        find.Click += async (_, _) =>
        {
            var options = new Duplicates.Options
            {
                ExactCopies = exact.IsChecked == true,
                SameSong = same.IsChecked == true,
                IncludeCompilations = comps.IsChecked == true
            };
            // The options are read when the button is clicked, so ticks changed later only affect
            // the next search.
            await Busy(_dedup, "Looking for duplicates… (songs with the same name are measured first; this can take a few minutes)",
                (pr, ct) => Duplicates.Find(_store, options, pr, ct), DedupSummary);
            // An empty result means there is nothing to deduplicate, so the Organise tip is no
            // longer shown.
            if (_dedup.Plan is { Groups.Count: 0 }) _dedupFirst.IsVisible = false;
        };
        _dedup.Action.Click += async (_, _) =>
        {
            await Run(_dedup, "Deduplicate", DedupSummary(_dedup.Plan!) +
                "\n\nThey go to the Recycle Bin. Playlists that had a removed copy get the copy that stays, and its play count.");
            // Plan is null only if Run completed; a declined or failed run leaves the tip visible.
            if (_dedup.Plan is null) _dedupFirst.IsVisible = false;
        };

        return TwoColumns(Options("Duplicates",
            "Whole folders first: if every track in a folder is also in one other folder (as good or better), the whole folder goes, cover and all. Only then is anything removed track by track, always keeping the best copy: lossless over MP3, then the higher bitrate.",
            exact, same, comps, find,
            Note("Songs on compilations aren't counted as duplicates of the original album unless you tick that box. Lengths must match within 2 seconds, and versions such as Live, Remix or Demo are kept apart.")), PreviewPane(_dedup, "Press Find duplicates. Nothing is removed until you choose to."));
    }

    static string DedupSummary(Plan plan) => DedupSummary(plan, selectedOnly: true);

    /// <summary>
    /// Counts as folders the groups holding at least one RecycleFolder operation, and as tracks every
    /// single Recycle operation. Bytes come from each group's total. For example: "Remove 1 whole
    /// folder and 3 single tracks (120 MB) to the Recycle Bin".
    /// </summary>
    static string DedupSummary(Plan plan, bool selectedOnly)
    {
        var sel = plan.Groups.Where(g => !selectedOnly || g.Selected).ToList();
        var folders = sel.Count(g => g.Ops.Any(o => o.Kind == OpKind.RecycleFolder));
        var files = sel.Sum(g => g.Ops.Count(o => o.Kind == OpKind.Recycle));
        return $"Remove {Count(folders, "whole folder")} and {Count(files, "single track")} ({Size(sel.Sum(g => g.Bytes))}) to the Recycle Bin";
    }

    Control OrganiseTab()
    {
        _orgRoot.ItemsSource = _store.Roots();
        _orgRoot.SelectedIndex = 0;

        // Uses the layout saved by the last Organise preview, or the default when none has been
        // saved.
        SetPattern(_settings.OrganisePattern ?? DefaultPattern);
        // Typed text is parsed straight into levels. The rows are rebuilt without writing the text
        // back, so the box keeps exactly what the user typed.
        _patternBox.TextChanged += (_, _) =>
        {
            if (_syncing) return;
            _pattern = Parse(_patternBox.Text ?? "");
            RebuildLevels(updateText: false);
        };

        // Drag any of these into a level or the file name.
        var palette = new WrapPanel { Orientation = Orientation.Horizontal };
        // Blocks get braces added so they parse as tokens; the literal separators are offered as
        // they are.
        foreach (var b in Organiser.Blocks) palette.Children.Add(Chip("{" + b + "}", fromPalette: true));
        foreach (var s in new[] { " - ", " ", "." }) palette.Children.Add(Chip(s, fromPalette: true));

        var addLevel = new Button { Content = "+ Add a folder level", Classes = { "quiet" } };
        addLevel.Click += (_, _) =>
        {
            // Inserts just before the last level, so the file name always stays last. With three
            // levels the new "{Album}" becomes Folder 3, and with none it goes at index 0.
            _pattern.Insert(Math.Max(0, _pattern.Count - 1), ["{Album}"]);
            RebuildLevels();
        };
        var defaultBtn = new Button { Content = "Back to Artist\\Album\\## Title", Classes = { "quiet" } };
        defaultBtn.Click += (_, _) => SetPattern(DefaultPattern);

        var preview = new Button { Content = "Preview", Classes = { "accent" } };
        preview.Click += async (_, _) =>
        {
            if (_orgRoot.SelectedItem is not string root) return;
            var pattern = PatternText();
            // The layout is saved before previewing, so the next session and the Merge tab start
            // from it.
            _settings.OrganisePattern = pattern;
            _settings.Save();
            await Busy(_organise, "Working out where everything goes…",
                (_, _) => Organiser.Plan(_store, root, pattern), OrganiseSummary);
        };
        _organise.Action.Click += async (_, _) =>
        {
            await Run(_organise, "Organise", OrganiseSummary(_organise.Plan!) + "?" +
                "\n\nFiles are moved, never copied twice or overwritten; folders left empty are tidied away. Undo last change puts everything back.");
        };
        var dedupLink = new Button
        {
            Content = "Go to Deduplicate",
            Classes = { "quiet" },
            Padding = new Thickness(0, 4, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left
        };
        dedupLink.Click += (_, _) => { if (Tabs is not null) Tabs.SelectedIndex = 0; };
        _dedupFirst.Child = new StackPanel
        {
            Children =
            {
                new TextBlock { Text = "Tip: run Deduplicate first", FontWeight = FontWeight.SemiBold },
                new TextBlock
                {
                    Text = "so duplicate copies aren't organised side by side as \"01 Song\" and \"01 Song (2)\".",
                    TextWrapping = TextWrapping.Wrap,
                    FontSize = 12,
                    Opacity = 0.8
                },
                dedupLink
            }
        };

        var left = new StackPanel
        {
            Spacing = 8,
            Children =
            {
                _dedupFirst,
                Label("Music folder"), _orgRoot,
                Label("Folder layout: drag blocks into a level, drag one out to remove it"),
                palette,
                _levels,
                new StackPanel { Orientation = Orientation.Horizontal, Children = { addLevel, defaultBtn } },
                _example,
                Label("As text (you can type it too)"),
                _patternBox, preview,
                Note("Files with no artist and no album go to _Unsorted instead of being guessed at. Compilations go under Various Artists. Covers and other files follow their album.")
            }
        };
        var scroll = new ScrollViewer { Content = left, Padding = new Thickness(0, 0, 10, 0) };
        // This column is wider than the default 330 to fit the level rows.
        return TwoColumns(scroll, PreviewPane(_organise, "Build the layout, then press Preview to see every move first."), 420);
    }

    /// <summary>
    /// Every operation in a ticked group counts as one file, and each ticked group as one folder.
    /// Two groups with 12 and 9 operations give "Move 21 files into 2 folders".
    /// </summary>
    static string OrganiseSummary(Plan plan)
    {
        var sel = plan.Groups.Where(g => g.Selected).ToList();
        var files = sel.Sum(g => g.Ops.Count);
        return $"Move {Count(files, "file")} into {Count(sel.Count, "folder")}";
    }

    void SetPattern(string pattern)
    {
        _pattern = Parse(pattern);
        RebuildLevels();
    }

    /// <summary>
    /// Forward slashes become backslashes, and empty segments are dropped, so "A//B/" gives two
    /// levels. The capture group keeps each {…} token as its own piece, with the empty strings
    /// around it removed. "{Artist}/{Album} - {Year}" gives ["{Artist}"] and ["{Album}", " - ",
    /// "{Year}"].
    /// </summary>
    static List<List<string>> Parse(string pattern)
        => pattern.Replace('/', '\\').Split('\\', StringSplitOptions.RemoveEmptyEntries)
            .Select(level => Regex.Split(level, @"(\{[^{}]+\})").Where(s => s.Length > 0).ToList())
            .Where(l => l.Count > 0).ToList();

    /// <summary>
    /// The inverse of Parse: empty levels are skipped and each level's pieces are joined back
    /// together, with backslashes between levels.
    /// </summary>
    string PatternText() => string.Join("\\", _pattern.Where(l => l.Count > 0).Select(l => string.Concat(l)));

    /// <summary>
    /// Rebuilds every row from _pattern and falls back to the default so at least a file-name row
    /// exists. Row borders are tagged with their level index, which is how DragEnd knows the drop
    /// target. It then refreshes the text box, unless the caller asked not to, and the sample path.
    /// </summary>
    void RebuildLevels(bool updateText = true)
    {
        if (_pattern.Count == 0) _pattern = Parse(DefaultPattern);
        _levels.Children.Clear();
        for (var level = 0; level < _pattern.Count; level++)
        {
            // A per-iteration copy: the for-loop variable is shared across iterations, so closures
            // capturing it would all see the final count.
            var depth = level;
            var last = level == _pattern.Count - 1;

            var row = new WrapPanel { Orientation = Orientation.Horizontal, MinHeight = 30, Tag = depth };
            for (var i = 0; i < _pattern[level].Count; i++)
                row.Children.Add(Chip(_pattern[level][i], fromPalette: false, depth, i));

            // The file-name row cannot be removed, and neither can the only level.
            var remove = new Button { Content = "✕", Classes = { "quiet" }, IsVisible = !last && _pattern.Count > 1, Padding = new Thickness(6, 2) };
            ToolTip.SetTip(remove, "Remove this folder level");
            // Later levels shift up by one; the rebuild renumbers their labels and tags.
            remove.Click += (_, _) => { _pattern.RemoveAt(depth); RebuildLevels(); };

            var label = new TextBlock
            {
                Text = last ? "File name" : $"Folder {level + 1}",
                Width = 72,
                FontSize = 12,
                Opacity = 0.6,
                VerticalAlignment = VerticalAlignment.Center
            };
            var border = new Border { Background = RowBg, CornerRadius = new CornerRadius(6), Padding = new Thickness(8, 4), Tag = depth };
            border.Child = new DockPanel
            {
                Children = { Dock(label, DockSide.Left), Dock(remove, DockSide.Right), row }
            };
            _levels.Children.Add(border);
        }

        if (updateText)
        {
            _syncing = true;
            _patternBox.Text = PatternText();
            _syncing = false;
        }

        // Uses the first track with an artist, an album and a track number. Its target path is
        // shown relative to the chosen root, or nothing if no such track exists.
        var sample = _store.Tracks.FirstOrDefault(t => t.Artist.Length > 0 && t.Album.Length > 0 && t.TrackNumber is not null);
        _example.Text = sample is null ? "" : "e.g. " + Path.GetRelativePath(
            (_orgRoot.SelectedItem as string) ?? "",
            Organiser.TargetPath(sample, (_orgRoot.SelectedItem as string) ?? "", PatternText()));
    }

    // One block. From the palette it is copied; from a row it moves. Dragging and removing
    // are the same gesture, so a block removed onto no row really is gone.
    Control Chip(string piece, bool fromPalette, int level = -1, int index = -1)
    {
        var isBlock = piece.StartsWith('{');
        // Blocks show without braces, and spaces in separators show as "␣" so that they are
        // visible.
        var text = isBlock ? piece.Trim('{', '}') : piece.Replace(" ", "␣");
        var chip = new Border
        {
            Background = isBlock ? ChipBg : RowBg,
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(10, 3),
            Margin = new Thickness(0, 2, 6, 2),
            BorderBrush = isBlock ? Accent : Hairline,
            BorderThickness = new Thickness(1),
            Cursor = new Cursor(StandardCursorType.Hand),
            Child = new TextBlock { Text = text, FontSize = 12 }
        };
        ToolTip.SetTip(chip, fromPalette ? "Drag into a folder level or the file name" : "Drag to move it; drag it out to remove it");

        chip.PointerPressed += (_, e) =>
        {
            if (!e.GetCurrentPoint(chip).Properties.IsLeftButtonPressed) return;
            // The position is kept in window coordinates, the same space DragMove, DragEnd and
            // RowUnder measure in.
            _drag = (piece, fromPalette, level, index, e.GetPosition(this));
            _dragging = false;
            // Capturing keeps move and release events coming to this chip after the pointer leaves
            // it.
            e.Pointer.Capture(chip);
        };
        chip.PointerMoved += (_, e) => DragMove(e);
        chip.PointerReleased += (_, e) => DragEnd(e);
        return chip;
    }

    // A small copy of the block, held under the pointer.
    void DragMove(PointerEventArgs e)
    {
        // Nothing happens unless a press on a chip was recorded.
        if (_drag is not (var piece, _, _, _, var start)) return;
        var at = e.GetPosition(this);
        if (!_dragging)
        {
            if (Math.Abs(at.X - start.X) + Math.Abs(at.Y - start.Y) < 6) return;
            _dragging = true;
            _ghost = new Border
            {
                Background = ChipBg,
                BorderBrush = Accent,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(10, 3),
                Child = new TextBlock { Text = piece.Trim('{', '}'), FontSize = 12 },
                Opacity = 0.9
            };
            _overlay.Children.Add(_ghost);
        }
        Canvas.SetLeft(_ghost!, at.X + 8);
        Canvas.SetTop(_ghost!, at.Y + 8);

        foreach (var row in _levels.Children.OfType<Border>())
            row.BorderBrush = ReferenceEquals(RowUnder(at), row) ? Accent : null;
        foreach (var row in _levels.Children.OfType<Border>())
            row.BorderThickness = new Thickness(ReferenceEquals(RowUnder(at), row) ? 1 : 0);
    }

    /// <summary>
    /// Always clears the drag state, capture and ghost. A release before the threshold was passed
    /// is a click and changes nothing. Otherwise a row chip is first removed from its level. It is
    /// then inserted into the row under the pointer, or left out if the pointer is over no row,
    /// which deletes it; a palette chip dropped outside is simply discarded.
    /// </summary>
    void DragEnd(PointerReleasedEventArgs e)
    {
        if (_drag is not (var piece, var fromPalette, var level, var index, _)) return;
        _drag = null;
        e.Pointer.Capture(null);
        if (_ghost is not null) { _overlay.Children.Remove(_ghost); _ghost = null; }
        if (!_dragging) return;
        _dragging = false;
        var at = e.GetPosition(this);
        var row = RowUnder(at);

        if (!fromPalette) _pattern[level].RemoveAt(index);
        if (row?.Tag is int target)
        {
            var wrap = ((DockPanel)row.Child!).Children.OfType<WrapPanel>().First();
            // Counts chips whose centre is left of the pointer and within 30 pixels vertically,
            // which is roughly the same line of the wrap panel.
            var to = 0;
            foreach (var chip in wrap.Children)
                if (chip is not null &&
                    chip.TranslatePoint(new Point(chip.Bounds.Width / 2, 0), this) is { } c &&
                    c.X < at.X && Math.Abs(c.Y - at.Y) < 30)
                    to++;
            // The row on screen still shows the dragged chip. For row [A,B,C], dragging A past C
            // counts 3, drops to 2 after this step, and inserts into [B,C] to give [B,C,A].
            if (!fromPalette && level == target && index < to) to--;
            to = Math.Clamp(to, 0, _pattern[target].Count);
            _pattern[target].Insert(to, piece);
        }
        // Levels emptied by the move disappear. If that was the file-name level, the folder before
        // it becomes the file name; if none remain, RebuildLevels restores the default.
        _pattern.RemoveAll(l => l.Count == 0);
        RebuildLevels();
    }

    /// <summary>
    /// Returns the first level row whose on-screen rectangle contains the point, or null between or
    /// outside rows.
    /// </summary>
    Border? RowUnder(Point p) => _levels.Children.OfType<Border>().FirstOrDefault(
        b => b.TranslatePoint(new Point(0, 0), this) is { } o && new Rect(o, b.Bounds.Size).Contains(p));

    Control MergeTab()
    {
        var add = new Button { Content = "Add folder…" };
        add.Click += async (_, _) =>
        {
            // Folders without a local path are dropped, and ones already listed (ignoring case)
            // are skipped.
            foreach (var folder in (await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title = "Folders to merge", AllowMultiple = true }))
                .Select(f => f.TryGetLocalPath()).OfType<string>())
                if (!_sourceList.Contains(folder, StringComparer.OrdinalIgnoreCase))
                    _sourceList.Add(folder);
            _sources.ItemsSource = _sourceList.ToList();
        };
        var remove = new Button { Content = "Remove", Classes = { "quiet" } };
        remove.Click += (_, _) =>
        {
            if (_sources.SelectedItem is string s) { _sourceList.Remove(s); _sources.ItemsSource = _sourceList.ToList(); }
        };
        var pick = new Button { Content = "Choose…" };
        pick.Click += async (_, _) =>
        {
            var folder = (await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title = "Merge into" }))
                .FirstOrDefault()?.TryGetLocalPath();
            if (folder is not null) _dest.Text = folder;
        };
        var roots = new ComboBox
        {
            PlaceholderText = "…or one of your music folders",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            ItemsSource = _store.Roots()
        };
        // Choosing a root only fills the text box; the box is what Preview and Merge read.
        roots.SelectionChanged += (_, _) => { if (roots.SelectedItem is string r) _dest.Text = r; };

        var preview = new Button { Content = "Preview", Classes = { "accent" } };
        preview.Click += async (_, _) =>
        {
            var dest = _dest.Text?.Trim() ?? "";
            if (_sourceList.Count == 0 || dest.Length == 0)
            {
                _merge.Status.Text = "Add at least one folder to merge and choose where it goes.";
                _merge.Status.Foreground = Red;
                return;
            }
            // A null pattern tells the merger not to sort; otherwise the current Organise layout
            // text is used.
            var pattern = _sortByPattern.IsChecked == true ? PatternText() : null;
            var skip = _skipDups.IsChecked == true;
            // Copied so the background plan is not affected by later additions or removals.
            var sources = _sourceList.ToList();
            await Busy(_merge, "Reading the folders to merge…",
                (pr, ct) => Merger.Plan(_store, sources, dest, pattern, skip, pr, ct), MergeSummary);
        };
        _merge.Action.Click += async (_, _) =>
        {
            var dest = _dest.Text?.Trim() ?? "";
            await Run(_merge, "Merge", MergeSummary(_merge.Plan!) + "?" +
                "\n\nBetween drives, each file is copied, checked, and only then removed from where it was. " +
                dest + " becomes one of your music folders if it isn't already.");
            // Only after a completed run (Plan cleared by Run) is the destination added as a music
            // folder. _afterRun is called again here, after any root was added.
            if (_merge.Plan is null && dest.Length > 0 && Directory.Exists(dest))
                _store.AddRootSmart(dest);
            _afterRun();
        };

        var left = new StackPanel
        {
            Spacing = 8,
            Children =
            {
                Label("Folders to merge"), _sources,
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { add, remove } },
                Label("Into"),
                new DockPanel { Children = { Dock(pick, DockSide.Right), _dest } },
                roots, _sortByPattern, _skipDups, preview,
                Note("Merge one music folder into another, or gather folders from anywhere (an old laptop, a USB drive) into one place. Sorting uses the layout on the Organise tab.")
            }
        };
        return TwoColumns(left, PreviewPane(_merge, "Choose what to merge and where, then press Preview."));
    }

    /// <summary>
    /// Only Move and Trash operations are counted; e.g. "Move 30 files; 2 duplicates to the Recycle
    /// Bin".
    /// </summary>
    static string MergeSummary(Plan plan)
    {
        var sel = plan.Groups.Where(g => g.Selected).ToList();
        var files = sel.Sum(g => g.Ops.Count(o => o.Kind == OpKind.Move));
        var dups = sel.Sum(g => g.Ops.Count(o => o.Kind == OpKind.Recycle));
        return "Move " + Count(files, "file") + (dups > 0 ? $"; {Count(dups, "duplicate")} to the Recycle Bin" : "");
    }

    /// <summary>
    /// Scripted walkthrough that fills the capture callback with screenshots and returns findings
    /// as text. It previews duplicates, then previews Organise and applies it directly with a
    /// recycler holding files under outFolder\bin, with no confirmation. It checks the listing
    /// against the one taken before after undoing from the in-memory journal, then previews a
    /// merge. The journal file on disk is not marked as undone.
    /// </summary>
    internal async Task<List<string>> Demo(string outFolder, string mergeSource, Action<Window, string> capture)
    {
        // Polls every 100 ms for up to the given seconds (180 by default), then carries on whether
        // or not the condition was met.
        static async Task Wait(Func<bool> done, int seconds = 180) { for (var i = 0; i < seconds * 10 && !done(); i++) await Task.Delay(100); }

        var notes = new List<string>();
        Tabs!.SelectedIndex = 0;
        var find = FindButton(Tabs, "Find duplicates");
        find.Command = null;
        find.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await Wait(() => _dedup.Plan is not null);
        notes.Add($"dedup: {_dedup.Summary.Text}; groups: {string.Join(" | ", _dedup.Plan?.Groups.Select(g => g.Title) ?? [])}");
        await Task.Delay(500);
        capture(this, Path.Combine(outFolder, "10-dedup.png"));

        Tabs.SelectedIndex = 1;
        await Task.Delay(400);
        var root = (string)_orgRoot.SelectedItem!;
        // Sorted relative paths, so the listing after undo can be compared item by item.
        var before = Directory.GetFiles(root, "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(root, f)).OrderBy(f => f).ToList();
        FindButton(Tabs, "Preview").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await Wait(() => _organise.Plan is not null, 60);
        notes.Add($"organise preview: {_organise.Summary.Text}; {_organise.Status.Text}");
        capture(this, Path.Combine(outFolder, "11-organise.png"));

        var ops = _organise.Plan!.SelectedOps.ToList();
        var journal = Path.Combine(JournalDir, $"{DateTime.Now:yyyyMMdd-HHmmss}-organise.json");
        var result = await Task.Run(() => FileOps.Run(ops, _store, new HoldingRecycler(Path.Combine(outFolder, "bin")), journal, "Organise", _store.Roots()));
        var after = Directory.GetFiles(root, "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(root, f)).OrderBy(f => f).ToList();
        notes.Add($"organise applied: {result.Done} changes, {result.Problems.Count} problems; " +
                  $"sample: {string.Join(" ; ", after.Take(4))}");
        notes.Add($"library follows: {_store.Tracks.All(t => File.Exists(t.Path))}");

        var (restored, _, problems) = await Task.Run(() => FileOps.Undo(result.Journal, _store));
        var back = Directory.GetFiles(root, "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(root, f)).OrderBy(f => f).ToList();
        // SequenceEqual is true only when the same set of files is back at the same relative
        // paths.
        notes.Add($"undo: {restored} restored, {problems.Count} problems; every file back where it was: {back.SequenceEqual(before)}; " +
                  $"library follows: {_store.Tracks.All(t => File.Exists(t.Path))}");

        Tabs.SelectedIndex = 2;
        _sourceList.Add(mergeSource);
        _sources.ItemsSource = _sourceList.ToList();
        _dest.Text = root;
        await Task.Delay(300);
        FindButton(Tabs, "Preview").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await Wait(() => _merge.Plan is not null, 60);
        notes.Add($"merge preview: {_merge.Summary.Text}; status: {_merge.Status.Text}; groups: " +
                  $"{string.Join(" | ", _merge.Plan?.Groups.Select(g => g.Title) ?? [])}");
        capture(this, Path.Combine(outFolder, "12-merge.png"));
        Tabs.SelectedIndex = 1;
        await Task.Delay(400);
        return notes;
    }

    /// <summary>
    /// Searches the selected tab's visual tree for a visible button whose content is exactly this
    /// string, and throws if there is none.
    /// </summary>
    static Button FindButton(TabControl tabs, string text) =>
        ((Control)((TabItem)tabs.SelectedItem!).Content!)
            .GetVisualDescendants().OfType<Button>().First(
                b => b.IsEffectivelyVisible && (b.Content as string) == text);

    // ----- Small layout helpers ----------------------------------------------

    sealed class Preview
    {
        public readonly ListBox List = new() { Background = Brushes.Transparent };
        public readonly TextBlock Summary = new() { FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap };
        public readonly TextBlock Status = new() { FontSize = 12, TextWrapping = TextWrapping.Wrap };
        /// <summary>
        /// Starts disabled; UpdateSummary enables it once at least one group is ticked.
        /// </summary>
        public readonly Button Action;
        public Plan? Plan;
        public Preview(string action) { Action = new Button { Content = action, Classes = { "accent" }, IsEnabled = false }; }
    }

    /// <summary>
    /// The left column has a fixed width and the right one takes the rest; the left control also
    /// gets a gap on its right.
    /// </summary>
    static Control TwoColumns(Control left, Control right, double leftWidth = 330)
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions($"{leftWidth},*"), Margin = new Thickness(8, 14, 8, 4) };
        left.Margin = new Thickness(0, 0, 18, 0);
        Grid.SetColumn(left, 0);
        Grid.SetColumn(right, 1);
        grid.Children.Add(left);
        grid.Children.Add(right);
        return grid;
    }

    static StackPanel Options(string title, string intro, params Control[] items)
    {
        var panel = new StackPanel { Spacing = 10 };
        panel.Children.Add(new TextBlock { Text = title, FontSize = 18, FontWeight = FontWeight.SemiBold });
        panel.Children.Add(new TextBlock { Text = intro, TextWrapping = TextWrapping.Wrap, FontSize = 12.5, Opacity = 0.75 });
        foreach (var item in items) panel.Children.Add(item);
        return panel;
    }

    static TextBlock Label(string s) => new() { Text = s, FontSize = 12, FontWeight = FontWeight.SemiBold, Opacity = 0.7, Margin = new Thickness(0, 4, 0, 0) };
    static TextBlock Note(string s) => new() { Text = s, FontSize = 11.5, Opacity = 0.6, TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// Sets the dock side and returns the same control, so it can be used inline in collection
    /// initialisers.
    /// </summary>
    static T Dock<T>(T c, Dock d) where T : Control { DockPanel.SetDock(c, d); return c; }
}
