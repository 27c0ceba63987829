/*
 * Turns SVG-style path strings drawn on a 24 by 24 grid into sized icon controls. Filled paints a
 * shape's interior and Lines strokes its outline, optionally with a filled shape layered under it
 * in one Grid. Make sets the path at its own coordinates on a 24-unit canvas inside a Viewbox, so
 * the whole grid scales to the requested size and each icon keeps its place within it. Colour is
 * bound to the Foreground of the nearest ContentControl above the icon, so a button's foreground
 * colours its icon.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Media;

namespace MusicPlayer.App;

// Feather-style icons drawn from their path data. The library ships no icon
// font, and emoji render inconsistently across systems; monochrome paths take
// the colour they are drawn in from whatever wraps them.
internal static class Icons
{
    /// <summary>
    /// Every coordinate below lies between 0 and 24, the canvas size Make uses.
    /// </summary>
    public const string Play = "M8,5 L19,12 L8,19 Z";
    public const string Pause = "M7,5 H11 V19 H7 Z M13,5 H17 V19 H13 Z";
    public const string Prev = "M6,5 H8 V19 H6 Z M19,5 L9,12 L19,19 Z";
    public const string Next = "M16,5 H18 V19 H16 Z M5,5 L15,12 L5,19 Z";
    public const string Speaker = "M3,9 H7 L12,5 V19 L7,15 H3 Z";
    public const string Shuffle = "M3,7 H7 C12,7 12,17 17,17 H21 M18,14 L21,17 L18,20 M3,17 H7 C9,17 10,15.5 11,14 M13,10 C14,8.5 15,7 17,7 H21 M18,4 L21,7 L18,10";
    public const string Repeat = "M4,11 V9 C4,7 5.5,6 7,6 H19 M16,3 L19,6 L16,9 M20,13 V15 C20,17 18.5,18 17,18 H5 M8,21 L5,18 L8,15";
    public const string Mini = "M3,5 H21 V19 H3 Z M12,12 H19 V17 H12 Z";
    public const string Expand = "M14,4 H20 V10 M20,4 L13,11 M10,20 H4 V14 M4,20 L11,13";
    /// <summary>
    /// MutedX and Waves sit to the right of Speaker's x range of 3 to 12, so either can share a
    /// grid with it without overlap.
    /// </summary>
    public const string MutedX = "M15.5,9 L21.5,15 M21.5,9 L15.5,15";
    public const string Waves = "M15.5,8.5 C17,10 17,14 15.5,15.5 M18,6 C21,9 21,15 18,18";
    public const string Fade = "M3,17 C8,17 10,7 21,7 M3,7 C8,7 10,17 21,17";
    public const string Plus = "M12,5 V19 M5,12 H19";
    /// <summary>
    /// Each dot is two half-circle arcs of radius 1.8 around centres at x 6, 12 and 18 on the
    /// middle line.
    /// </summary>
    public const string More = "M4.2,12 A1.8,1.8 0 1 0 7.8,12 A1.8,1.8 0 1 0 4.2,12 Z M10.2,12 A1.8,1.8 0 1 0 13.8,12 A1.8,1.8 0 1 0 10.2,12 Z M16.2,12 A1.8,1.8 0 1 0 19.8,12 A1.8,1.8 0 1 0 16.2,12 Z";

    public static Control Filled(string data, double size = 18) => Make(data, size, true);

    public static Control Lines(string data, double size = 18, string? extraFilled = null)
    {
        var line = Make(data, size, false);
        // Without an extra shape there is no Grid, just the stroked icon.
        if (extraFilled == null) return line;
        var stack = new Grid { Width = size, Height = size };
        // Added first, so the filled shape is drawn beneath the outline.
        stack.Children.Add(Make(extraFilled, size, true));
        stack.Children.Add(line);
        return stack;
    }

    private static Control Make(string data, double size, bool fill)
    {
        // The 1.8 stroke is in grid units and scales with the Viewbox: at size 18 it draws 1.35
        // pixels wide.
        var path = new Avalonia.Controls.Shapes.Path { Data = Geometry.Parse(data), Stretch = Stretch.Uniform, Width = size, Height = size, StrokeThickness = fill ? 0 : 1.8, StrokeLineCap = PenLineCap.Round, StrokeJoin = PenLineJoin.Round };
        // Filled icons bind Fill and line icons bind Stroke; the other brush stays unset, so
        // filled shapes have no outline and line shapes no fill.
        path.Bind(fill ? Avalonia.Controls.Shapes.Shape.FillProperty : Avalonia.Controls.Shapes.Shape.StrokeProperty, new Binding("Foreground") { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ContentControl) } });
        var box = new Viewbox { Width = size, Height = size };
        var canvas = new Avalonia.Controls.Canvas { Width = 24, Height = 24 };
        canvas.Children.Add(WithData(path));
        box.Child = canvas;
        return box;
    }

    private static Avalonia.Controls.Shapes.Path WithData(Avalonia.Controls.Shapes.Path p)
    {
        p.Stretch = Stretch.None;
        // NaN means automatic size, so the path takes the extent of its geometry and draws at its
        // own coordinates rather than stretching to the box.
        p.Width = double.NaN;
        p.Height = double.NaN;
        return p;
    }
}
