/*
 * Small modal dialogs built in code: Ask for a line (or a note) of text, Confirm an action with its
 * own button, red when it removes something, and Report a message with an optional list under it.
 * Each shows over its owner and completes when the dialog closes; closing it any other way counts
 * as Cancel.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace MusicPlayer.App;

internal static class NamePrompt
{
    /// <summary>The text entered, or null when the dialog is cancelled.</summary>
    public static async Task<string?> Ask(Window owner, string title, string initial, string? hint = null, bool multiline = false)
    {
        var box = new TextBox
        {
            Text = initial, AcceptsReturn = multiline, TextWrapping = multiline ? TextWrapping.Wrap : TextWrapping.NoWrap,
            Height = multiline ? 120 : double.NaN,
        };
        string? answer = null;
        var dialog = Make(title, hint, box, "OK", false, w => { answer = box.Text ?? ""; w.Close(); });
        dialog.Opened += (_, _) => { box.Focus(); box.SelectAll(); };
        await dialog.ShowDialog(owner);
        return answer;
    }

    public static async Task<bool> Confirm(Window owner, string text, string button, bool danger)
    {
        var yes = false;
        await Make(button, text, null, button, danger, w => { yes = true; w.Close(); }).ShowDialog(owner);
        return yes;
    }

    public static Task Report(Window owner, string title, string text, IEnumerable<string>? items = null)
    {
        var list = items?.ToList() is { Count: > 0 } l
            ? new ListBox { ItemsSource = l, MaxHeight = 260, FontSize = 12 } : null;
        return Make(title, text, list, null, false, null).ShowDialog(owner);
    }

    /// <summary>Message on top, the extra control under it, then the buttons: the action (if any)
    /// and Cancel, or just OK for a report. Enter presses the action unless a note is being typed,
    /// and Escape closes.</summary>
    private static Window Make(string title, string? text, Control? extra, string? action, bool danger, Action<Window>? act)
    {
        var w = new Window
        {
            Title = title, Width = 440, SizeToContent = SizeToContent.Height, CanResize = false,
            ShowInTaskbar = false, WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        var close = new Button { Content = act is null ? "OK" : "Cancel" };
        close.Click += (_, _) => w.Close();
        if (act is not null)
        {
            var go = new Button { Content = action, IsDefault = extra is not TextBox { AcceptsReturn: true } };
            if (danger) { go.Background = new SolidColorBrush(Color.Parse("#C62828")); go.Foreground = Brushes.White; }
            go.Click += (_, _) => act(w);
            buttons.Children.Add(go);
        }
        buttons.Children.Add(close);
        w.KeyDown += (_, e) => { if (e.Key == Key.Escape) w.Close(); };
        var body = new StackPanel { Margin = new Thickness(18), Spacing = 12 };
        if (!string.IsNullOrEmpty(text)) body.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap });
        if (extra is not null) body.Children.Add(extra);
        body.Children.Add(buttons);
        w.Content = body;
        return w;
    }
}
