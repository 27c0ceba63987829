/*
 * Builds a fixed-width dialog in code for editing a smart playlist's rules and hands the saved
 * result back through Close. The constructor fills the controls from an existing SmartRules, or
 * from a single Genre-contains rule for a new playlist. AddRule adds one editable row per rule to
 * both _rows and the _rules panel. Any change to the match mode, sort, limit or a rule row calls
 * UpdateCount, which rebuilds a SmartRules through Current and evaluates it against the library.
 * Save checks the name and the rule values before passing the rules to the store.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Interactivity;
using MusicPlayer.Core.Playlists;
using MusicPlayer.Core.Library;

namespace MusicPlayer.App;

/// A small rule builder: match ALL/ANY of the rules about canonical track
/// tags, sort by played/recent/random, cap the count. Live "N tracks
/// match" count so the playlist is WYSIWYG before you save it.
internal sealed partial class SmartEditor : Window
{
    /// <summary>
    /// A rule row's field combo uses this array's positions as its SelectedIndex, and both FillOps
    /// and Current map that index back to a RuleField through it.
    /// </summary>
    private static readonly (RuleField Field, string Label)[] Fields =
    {
        (RuleField.Artist, "Artist"), (RuleField.Title, "Title"),
        (RuleField.Album, "Album"), (RuleField.Genre, "Genre"),
        (RuleField.Folder, "Folder"), (RuleField.Year, "Year"),
        (RuleField.Rating, "Rating (stars)"),
        (RuleField.PlayCount, "Times played"), (RuleField.Length, "Length (seconds)"),
        (RuleField.Added, "Date added"), (RuleField.LastPlayed, "Last played"),
    };

    /// <summary>
    /// FillOps looks up labels with the indexer, which throws on a missing key, so every RuleOp
    /// that OpsFor can return needs an entry here.
    /// </summary>
    private static readonly Dictionary<RuleOp, string> OpLabels = new()
    {
        [RuleOp.Contains] = "contains", [RuleOp.DoesNotContain] = "doesn't contain",
        [RuleOp.Is] = "is", [RuleOp.IsNot] = "is not",
        [RuleOp.AtLeast] = "is at least", [RuleOp.AtMost] = "is at most",
        [RuleOp.InLastDays] = "in the last (days)", [RuleOp.NotInLastDays] = "not in the last (days)",
    };

    /// <summary>The operators SmartPlaylist.Matches understands for a field: days for dates,
    /// comparisons for numbers, text tests for the rest.</summary>
    private static RuleOp[] OpsFor(RuleField f) => f switch
    {
        RuleField.Added or RuleField.LastPlayed => [RuleOp.InLastDays, RuleOp.NotInLastDays],
        RuleField.Year or RuleField.Rating or RuleField.PlayCount or RuleField.Length => [RuleOp.Is, RuleOp.IsNot, RuleOp.AtLeast, RuleOp.AtMost],
        _ => [RuleOp.Contains, RuleOp.DoesNotContain, RuleOp.Is, RuleOp.IsNot],
    };

    /// <summary>
    /// Position doubles as the sort combo's index, and the first entry is the fallback when a
    /// stored sort is not listed.
    /// </summary>
    private static readonly (SmartSort Sort, string Label)[] Sorts =
    {
        (SmartSort.AlbumOrder, "Album order"), (SmartSort.Random, "Random"),
        (SmartSort.MostPlayed, "Most played"), (SmartSort.LeastPlayed, "Least played"),
        (SmartSort.RecentlyAdded, "Recently added"), (SmartSort.RecentlyPlayed, "Recently played"),
        (SmartSort.Title, "Title"), (SmartSort.Artist, "Artist"),
    };

    private readonly LibraryStore _store;
    /// <summary>
    /// Stays zero for a new playlist and is passed unchanged to SaveSmart.
    /// </summary>
    private readonly long _id;
    private readonly TextBox _name;
    private readonly ComboBox _match;
    private readonly StackPanel _rules;
    private readonly ComboBox _sort;
    private readonly NumericUpDown _limit;
    private readonly TextBlock _count;
    private readonly TextBlock _problem;
    /// <summary>
    /// Current reads this list in order, so it must stay in step with the children of _rules;
    /// AddRule and the remove handler change both together.
    /// </summary>
    private readonly List<(ComboBox Field, ComboBox Op, TextBox Val, Control Row)> _rows = new();

    public SmartEditor(SmartPlaylist? existing, LibraryStore store)
    {
        _store = store;
        _id = existing?.Id ?? 0;
        Title = existing is null ? "New smart playlist" : "Edit " + existing.Name;
        Width = 640;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;

        var r = existing?.Rules ?? new SmartRules { Rules = [new SmartRule { Field = RuleField.Genre, Op = RuleOp.Contains }] };
        _name = new TextBox { Width = 300, PlaceholderText = "e.g. 80s pop I love", Text = existing?.Name ?? "" };
        _match = new ComboBox { ItemsSource = new[] { "all", "any" }, SelectedIndex = r.MatchAll ? 0 : 1 };
        _rules = new StackPanel { Spacing = 6 };
        _sort = new ComboBox { ItemsSource = Sorts.Select(s => s.Label).ToList(), SelectedIndex = 0, Width = 160 };
        // FindIndex returns -1 when the stored sort is not in Sorts, and Math.Max turns that into
        // 0, which is Album order.
        _sort.SelectedIndex = Math.Max(0, Array.FindIndex(Sorts, s => s.Sort == r.Sort));
        _limit = new NumericUpDown { Minimum = 0, Maximum = 100000, Increment = 25, Value = r.Limit, Width = 140, FormatString = "0" };
        _count = new TextBlock { Opacity = 0.75, VerticalAlignment = VerticalAlignment.Center };
        _problem = new TextBlock { Foreground = new SolidColorBrush(Color.Parse("#B3261E")), TextWrapping = TextWrapping.Wrap };

        foreach (var rule in r.Rules) AddRule(rule);
        var add = new Button { Content = "+ Add rule" };
        // AddRule does not refresh the count itself, so the handler calls UpdateCount after adding
        // the row.
        add.Click += (_, _) => { AddRule(new SmartRule { Field = RuleField.Artist, Op = RuleOp.Contains }); UpdateCount(); };
        var save = new Button { Content = "Save", Classes = { "accent" }, IsDefault = true };
        var cancel = new Button { Content = "Cancel", IsCancel = true };
        save.Click += (_, _) => Save();
        // Closing with null gives the caller no playlist, which tells a cancel apart from a save.
        cancel.Click += (_, _) => Close(null);
        // These handlers are attached only after the controls get their starting values, so
        // setting those values does not trigger UpdateCount.
        _match.SelectionChanged += (_, _) => UpdateCount();
        _sort.SelectionChanged += (_, _) => UpdateCount();
        _limit.ValueChanged += (_, _) => UpdateCount();

        var body = new StackPanel { Margin = new Thickness(20), Spacing = 12 };
        body.Children.Add(Row("Name", _name));
        body.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 8,
            Children = { Text("Tracks matching"), _match, Text("of these rules:") },
        });
        body.Children.Add(_rules);
        body.Children.Add(add);
        body.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 8,
            Children = { Text("Order"), _sort, Text("Limit (0 = none)"), _limit },
        });
        body.Children.Add(_problem);
        var footer = new DockPanel();
        footer.Children.Add(Dock(new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 8,
            Children = { cancel, save },
        }, Avalonia.Controls.Dock.Right));
        footer.Children.Add(_count);
        body.Children.Add(footer);
        Content = body;
        // A single explicit count fills the label before the user changes anything.
        UpdateCount();
    }

    private static StackPanel Row(string label, Control c) => new StackPanel
    {
        Orientation = Orientation.Horizontal, Spacing = 8,
        Children = { Text(label), c },
    };

    private static TextBlock Text(string s) => new TextBlock { Text = s, VerticalAlignment = VerticalAlignment.Center };

    private void AddRule(SmartRule r)
    {
        var field = new ComboBox
        {
            ItemsSource = Fields.Select(f => f.Label).ToList(), Width = 160,
            SelectedIndex = Math.Max(0, Array.FindIndex(Fields, f => f.Field == r.Field)),
        };
        var op = new ComboBox { Width = 180 };
        var val = new TextBox { Width = 170, Text = r.Value };
        var remove = new Button { Content = "✕" };
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { field, op, val, remove } };
        (ComboBox, ComboBox, TextBox, Control) entry = (field, op, val, row);
        // The remove handler captures this same tuple, so removal matches these exact control
        // references.
        _rows.Add(entry);
        _rules.Children.Add(row);

        // Refills the operator list for the chosen field and keeps the RuleOp array in op.Tag,
        // which Current reads to turn a selected index back into a RuleOp.
        void FillOps(RuleOp? want)
        {
            var ops = OpsFor(Fields[Math.Max(0, field.SelectedIndex)].Field);
            op.ItemsSource = ops.Select(o => OpLabels[o]).ToList();
            op.Tag = ops;
            // If no operator is wanted, or the field does not offer it (IndexOf gives -1), the
            // first operator is selected.
            var w = want.HasValue ? Array.IndexOf(ops, want.Value) : 0;
            op.SelectedIndex = Math.Max(0, w);
        }

        FillOps(r.Op);
        // Changing the field selects the first operator for the new field, because the old
        // operator may not be offered for it.
        field.SelectionChanged += (_, _) => { FillOps(null); UpdateCount(); };
        op.SelectionChanged += (_, _) => UpdateCount();
        val.TextChanged += (_, _) => UpdateCount();
        remove.Click += (_, _) => { _rows.Remove(entry); _rules.Children.Remove(row); UpdateCount(); };
    }

    private static T Dock<T>(T c, Dock d) where T : Control { DockPanel.SetDock(c, d); return c; }

    /// <summary>
    /// Every combo index is clamped with Math.Max, so a combo with nothing selected (index -1)
    /// counts as its first entry.
    /// </summary>
    private SmartRules Current() => new SmartRules
    {
        MatchAll = _match.SelectedIndex == 0,
        Sort = Sorts[Math.Max(0, _sort.SelectedIndex)].Sort,
        Limit = (int)_limit.Value.GetValueOrDefault(),
        Rules = _rows.Select(r => new SmartRule
        {
            Field = Fields[Math.Max(0, r.Field.SelectedIndex)].Field,
            Op = ((RuleOp[])r.Op.Tag!)[Math.Max(0, r.Op.SelectedIndex)],
            Value = r.Val.Text?.Trim() ?? "",
        }).ToList(),
    };

    private void UpdateCount()
    {
        // The whole library is evaluated again on every edit, using the current UTC time.
        int n = SmartPlaylist.Evaluate(_store.Tracks, Current(), DateTime.UtcNow).Count;
        // For example, n = 1 shows "1 track matches" and n = 0 shows "0 tracks match".
        _count.Text = n == 1 ? "1 track matches" : n + " tracks match";
    }

    private void Save()
    {
        string name = _name.Text?.Trim() ?? "";
        // Each validation failure writes its message to _problem and returns, which keeps the
        // dialog open.
        if (name.Length == 0) { _problem.Text = "Give the playlist a name."; return; }
        var rules = Current();
        // Current has already trimmed the values, so a rule that holds only spaces fails this
        // check.
        if (rules.Rules.Any(r => r.Value.Length == 0)) { _problem.Text = "Every rule needs a value (or remove it)."; return; }
        // Whatever SaveSmart returns becomes the dialog's result for the caller.
        Close(_store.SaveSmart(_id, name, rules));
    }
}
