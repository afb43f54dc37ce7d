/*
 * Canvas controls for the traffic views: a ring showing a remaining fraction, a rolling line chart
 * of live download and upload speed, and a bar chart of daily usage. Each control takes its data
 * through a property or method that calls Redraw, and the base class then calls Draw with the size
 * and theme. Both charts keep a fixed left margin for Y labels drawn by ChartText. Both draw three
 * gridlines at zero, half and full scale, and map values linearly into the plot area.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Media;
using VelviRix.App.Core;
using VelviRix.Shared;

namespace VelviRix.App.Controls;

internal static class ChartText
{
    static readonly Typeface Face = new(FontFamily.Default);

    public static void Draw(DrawingContext ds, string text, Point at, Color color, int align)
    {
        var ft = new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            Face, 11, Paint.Brush(color));
        // An align of -1 makes the text end at the point, 0 centres it on the point, and any other
        // value starts it there. The Y coordinate is the top of the text.
        var x = align switch
        {
            -1 => at.X - ft.Width,
            0 => at.X - ft.Width / 2,
            _ => at.X,
        };
        ds.DrawText(ft, new Point(x, at.Y));
    }
}

/// <summary>Remaining-time ring: a track plus the remaining arc over a green gradient.</summary>
public sealed class RemainingRing : StaticCanvas
{
    private double _fraction = 1;

    public double Fraction
    {
        get => _fraction;
        set
        {
            _fraction = Math.Clamp(value, 0, 1);
            Redraw();
        }
    }

    protected override void Draw(DrawingContext ds, Size size, bool dark)
    {
        var center = new Point(size.Width / 2, size.Height / 2);
        // Inset by 7 so the 10-wide stroke, which is centred on the circle, stays inside the
        // bounds. A control too small for that draws nothing.
        var radius = Math.Min(size.Width, size.Height) / 2 - 7;
        if (radius <= 0)
        {
            return;
        }

        ds.DrawEllipse(null, Paint.Pen(Paint.WithAlpha(Paint.Brand(dark), 0.15), 10), center, radius, radius);

        var gradient = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
            GradientStops =
            {
                new GradientStop(Paint.Lime(dark), 0),
                new GradientStop(Paint.Brand(dark), 1),
            },
        };
        // The arc starts at the top. The sweep has a floor of 0.02 radians, so a zero fraction
        // still shows a sliver. For example, a fraction of 0.25 sweeps pi/2, a quarter turn.
        const double start = -Math.PI / 2;
        var sweep = Math.Max(0.02, _fraction) * Math.PI * 2;
        ds.DrawGeometry(null, Paint.Pen(gradient, 10), Paint.Arc(center, radius, start, sweep));
    }
}

/// <summary>
/// ECharts-style speed trend: an area-filled down line and an up line, scaled to a
/// rounded ceiling of the recent peak and redrawn on every sample.
/// </summary>
public sealed class LiveSpeedChart : StaticCanvas
{
    public const int WindowSize = 60;
    /// <summary>
    /// Holds samples oldest first. Add trims from the front so that at most WindowSize samples
    /// remain.
    /// </summary>
    readonly List<(double down, double up)> _samples = [];

    public void Add(double downMbps, double upMbps)
    {
        _samples.Add((downMbps, upMbps));
        if (_samples.Count > WindowSize)
        {
            _samples.RemoveRange(0, _samples.Count - WindowSize);
        }

        Redraw();
    }

    public void Clear()
    {
        _samples.Clear();
        Redraw();
    }

    protected override void Draw(DrawingContext ds, Size size, bool dark)
    {
        // Reserves 34 px on the left for Y labels, plus 8 px of padding at the top and bottom.
        var plotWidth = size.Width - 34;
        var height = size.Height - 8 - 8;
        if (plotWidth <= 0 || height <= 0)
        {
            return;
        }

        // The scale top is the peak rounded up by NiceCeiling, with a floor of 1. For example, a
        // peak of 37 gives 50, so the gridlines are labelled 0, 25 and 50.
        var peak = Math.Max(1, _samples.Count == 0 ? 1 : _samples.Max(s => Math.Max(s.down, s.up)));
        var nice = NiceCeiling(peak);

        // Maps a slot index from 0 to 59 across the plot width. Values above the ceiling are
        // clamped to the top edge.
        Point PlotPoint(int index, double value) =>
            new(34 + plotWidth * index / (WindowSize - 1), 8 + height * (1 - Math.Min(1, value / nice)));

        // Gridlines and Y labels
        for (var i = 0; i <= 2; i++)
        {
            var y = 8 + height * (1 - i / 2.0);
            ds.DrawLine(Paint.Pen(Paint.GridColor(dark), 1, false), new Point(34, y), new Point(34 + plotWidth, y));
            ChartText.Draw(ds, $"{nice * (i / 2.0):0}", new Point(28, y - 8), Paint.LabelColor(dark), -1);
        }

        if (_samples.Count < 2)
        {
            return;
        }

        // Samples are right-aligned: with 10 samples the first sits in slot 50, and the newest is
        // always in slot 59.
        var offset = WindowSize - _samples.Count;

        // Area under the down line.
        var area = new StreamGeometry();
        using (var ctx = area.Open())
        {
            // A closed shape that starts on the baseline under the first sample, follows the
            // download values, and drops back to the baseline under the last sample.
            ctx.BeginFigure(PlotPoint(offset, 0).WithY(8 + height), isFilled: true);
            for (var i = 0; i < _samples.Count; i++)
            {
                ctx.LineTo(PlotPoint(offset + i, _samples[i].down));
            }

            ctx.LineTo(PlotPoint(offset + _samples.Count - 1, 0).WithY(8 + height));
            ctx.EndFigure(true);
        }

        var fill = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0.5, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(0.5, 1, RelativeUnit.Relative),
            GradientStops =
            {
                new GradientStop(Paint.WithAlpha(Paint.Brand(dark), 0.35), 0),
                new GradientStop(Paint.WithAlpha(Paint.Brand(dark), 0.02), 1),
            },
        };
        ds.DrawGeometry(fill, null, area);

        DrawLine(ds, s => s.down, Paint.Brand(dark), PlotPoint, offset);
        DrawLine(ds, s => s.up, Paint.Lime(dark), PlotPoint, offset);
    }

    /// <summary>
    /// Draws one series as an open polyline. It reads _samples[0], so it needs at least one sample;
    /// Draw only calls it with two or more.
    /// </summary>
    void DrawLine(DrawingContext ds, Func<(double down, double up), double> pick, Color color,
        Func<int, double, Point> point, int offset)
    {
        var geometry = new StreamGeometry();
        using (var ctx = geometry.Open())
        {
            ctx.BeginFigure(point(offset, pick(_samples[0])), false);
            for (var i = 1; i < _samples.Count; i++)
            {
                ctx.LineTo(point(offset + i, pick(_samples[i])));
            }

            ctx.EndFigure(false);
        }

        ds.DrawGeometry(null, Paint.Pen(color, 2), geometry);
    }

    static double NiceCeiling(double value)
    {
        // Rounds up to 1, 2, 5 or 10 times the power of ten at or below the value. For example,
        // 120 has magnitude 100 and becomes 200, while exactly 500 stays 500.
        var magnitude = Math.Pow(10, Math.Floor(Math.Log10(value)));
        foreach (var step in new[] { 1, 2, 5, 10 })
        {
            if (step * magnitude >= value)
            {
                return step * magnitude;
            }
        }

        return 10 * magnitude;
    }
}

/// <summary>Daily usage bars, ECharts bar chart style.</summary>
public sealed class UsageBars : StaticCanvas
{
    private IReadOnlyList<(DateTime date, long rx, long tx)> _days = [];

    public IReadOnlyList<(DateTime date, long rx, long tx)> Days
    {
        get => _days;
        set
        {
            _days = value;
            Redraw();
        }
    }

    protected override void Draw(DrawingContext ds, Size size, bool dark)
    {
        var plotWidth = size.Width - 58;
        // Reserves 58 px on the left for byte labels, 8 px at the top, and 22 px at the bottom.
        var height = size.Height - 8 - 22; // space for date labels
        if (plotWidth <= 0 || height <= 0 || _days.Count == 0)
        {
            return;
        }

        // The scale top is the largest daily total of received plus sent bytes. It is at least 1,
        // so the height divisions below never divide by zero. It is not rounded, so the labels
        // show exact halves of that maximum.
        var max = Math.Max(1L, _days.Max(d => d.rx + d.tx));
        for (var i = 0; i <= 2; i++)
        {
            var y = 8 + height * (1 - i / 2.0);
            ds.DrawLine(Paint.Pen(Paint.GridColor(dark), 1, false), new Point(58, y), new Point(58 + plotWidth, y));
            ChartText.Draw(ds, ByteFormat.Short(max * i / 2), new Point(52, y - 8), Paint.LabelColor(dark), -1);
        }

        var slot = plotWidth / _days.Count;
        // Each bar takes 60% of its slot, clamped between 2 and 26 px.
        var width = Math.Max(2, Math.Min(26, slot * 0.6));
        // Up to seven days, every date is labelled. Beyond that, every fifth date is labelled,
        // counted back from the last, so the newest day always has a label. For example, 30 days
        // label indexes 29, 24, 19, 14, 9 and 4.
        var stride = _days.Count <= 7 ? 1 : 5;
        var down = Paint.Brush(Paint.Brand(dark));
        var up = Paint.Brush(Paint.Lime(dark));
        for (var i = 0; i < _days.Count; i++)
        {
            var (date, rx, tx) = _days[i];
            var x = 58 + slot * i + slot / 2;
            var downHeight = height * rx / max;
            var upHeight = height * tx / max;
            var baseline = 8 + height;
            // Received bytes form the lower segment, and sent bytes are stacked on top of it.
            // Segments shorter than half a pixel are skipped.
            if (downHeight > .5)
            {
                ds.DrawRectangle(down, null, new RoundedRect(new Rect(x - width / 2, baseline - downHeight,
                    width, downHeight), 3));
            }

            if (upHeight > .5)
            {
                ds.DrawRectangle(up, null, new RoundedRect(new Rect(x - width / 2,
                    baseline - downHeight - upHeight, width, upHeight), 3));
            }

            if ((_days.Count - 1 - i) % stride == 0)
            {
                ChartText.Draw(ds, date.ToString("d MMM", CultureInfo.CurrentCulture),
                    new Point(x, baseline + 4), Paint.LabelColor(dark), 0);
            }
        }
    }
}
