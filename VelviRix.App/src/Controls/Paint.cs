/*
 * Colours, brushes, pens and arcs for the code-drawn controls and views. The theme colours come in
 * pairs chosen by a dark flag, which IsDark reads off a control's actual theme variant; they match
 * the brushes of the same names in App.axaml.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Styling;

namespace VelviRix.App.Controls;

public static class Paint
{
    /// <summary>An opaque colour from 0xRRGGBB, for example 0x179a20.</summary>
    public static Color Rgb(int rgb) => Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);

    public static IBrush Brush(Color color) => new SolidColorBrush(color);

    /// <summary>Round caps and joins unless round is false (grid lines).</summary>
    public static Pen Pen(Color color, double width, bool round = true) => Pen(Brush(color), width, round);

    public static Pen Pen(IBrush brush, double width, bool round = true) =>
        new(brush, width, lineCap: round ? PenLineCap.Round : PenLineCap.Flat,
            lineJoin: round ? PenLineJoin.Round : PenLineJoin.Miter);

    /// <summary>An open arc on the circle, angles in radians clockwise from the x axis.</summary>
    public static Geometry Arc(Point center, double radius, double start, double sweep)
    {
        Point At(double angle) => new(center.X + radius * Math.Cos(angle), center.Y + radius * Math.Sin(angle));

        var geometry = new StreamGeometry();
        using var context = geometry.Open();
        context.BeginFigure(At(start), false);
        // A full turn cannot be one arc segment (start and end coincide), so it is drawn in two.
        var half = Math.Min(sweep, Math.PI * 2 - 1e-4) / 2;
        context.ArcTo(At(start + half), new Size(radius, radius), 0, false, SweepDirection.Clockwise);
        context.ArcTo(At(start + half * 2), new Size(radius, radius), 0, false, SweepDirection.Clockwise);
        context.EndFigure(false);
        return geometry;
    }

    /// <summary>Straight blend of every channel; t 0 gives a, 1 gives b.</summary>
    public static Color Lerp(Color a, Color b, double t)
    {
        byte Mix(byte x, byte y) => (byte)Math.Round(x + (y - x) * Math.Clamp(t, 0, 1));
        return Color.FromArgb(Mix(a.A, b.A), Mix(a.R, b.R), Mix(a.G, b.G), Mix(a.B, b.B));
    }

    public static Color WithAlpha(Color color, double alpha) =>
        Color.FromArgb((byte)Math.Round(Math.Clamp(alpha, 0, 1) * 255), color.R, color.G, color.B);

    public static bool IsDark(StyledElement element) => element.ActualThemeVariant == ThemeVariant.Dark;

    public static Color Brand(bool dark) => Rgb(dark ? 0x3db548 : 0x179a20);

    public static Color Lime(bool dark) => Rgb(dark ? 0xc3db34 : 0x86b51c);

    public static Color Gold(bool dark) => Rgb(dark ? 0xfbbf24 : 0xd97706);

    public static Color Danger(bool dark) => Rgb(dark ? 0xf87171 : 0xdc2626);

    public static Color GridColor(bool dark) => dark ? Color.FromArgb(0x26, 255, 255, 255) : Color.FromArgb(0x1f, 0, 0, 0);

    public static Color LabelColor(bool dark) => Rgb(dark ? 0x9aa596 : 0x66705f);
}
