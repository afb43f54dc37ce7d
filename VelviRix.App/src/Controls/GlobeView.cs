/*
 * The home screen's globe: a shaded sphere with turning meridians, coloured by Phase (grey when
 * off, lime and pulsing while working, brand green when on), with the selected server's flag as a
 * badge. A tap on it is handled by the home view, which toggles the connection.
 */
using Avalonia;
using Avalonia.Input;
using Avalonia.Media;
using VelviRix.App.ViewModels;

namespace VelviRix.App.Controls;

public sealed class GlobeView : AnimatedCanvas
{
    private GlobePhase _phase;
    private string? _serverFlag;

    public GlobeView() : base(30) => Cursor = new Cursor(StandardCursorType.Hand);

    public GlobePhase Phase
    {
        get => _phase;
        set
        {
            _phase = value;
            Redraw();
        }
    }

    /// <summary>Flag code of the selected server; blank shows no badge.</summary>
    public string? ServerFlag
    {
        get => _serverFlag;
        set
        {
            _serverFlag = value;
            Redraw();
        }
    }

    protected override void Draw(DrawingContext ds, Size size, bool dark)
    {
        var radius = Math.Min(size.Width, size.Height) / 2 * 0.8;
        if (radius <= 0)
        {
            return;
        }

        var center = new Point(size.Width / 2, size.Height / 2);
        var now = Now;
        var color = _phase switch
        {
            GlobePhase.On => Paint.Brand(dark),
            GlobePhase.Working => Paint.Lime(dark),
            _ => dark ? Paint.Rgb(0x3a4636) : Paint.Rgb(0xb9c4b0),
        };

        // While working, a ring grows out of the sphere and fades, once every 1.5 s.
        if (_phase == GlobePhase.Working)
        {
            var t = now % 1.5 / 1.5;
            ds.DrawEllipse(null, Paint.Pen(Paint.WithAlpha(color, 0.6 * (1 - t)), 3), center,
                radius * (1 + 0.2 * t), radius * (1 + 0.2 * t));
        }

        var sphere = new RadialGradientBrush
        {
            GradientOrigin = new RelativePoint(0.35, 0.3, RelativeUnit.Relative),
            Center = new RelativePoint(0.35, 0.3, RelativeUnit.Relative),
            RadiusX = new RelativeScalar(0.9, RelativeUnit.Relative),
            RadiusY = new RelativeScalar(0.9, RelativeUnit.Relative),
            GradientStops =
            {
                new GradientStop(Paint.Lerp(color, Colors.White, 0.35), 0),
                new GradientStop(color, 0.6),
                new GradientStop(Paint.Lerp(color, Colors.Black, 0.3), 1),
            },
        };
        ds.DrawEllipse(sphere, null, center, radius, radius);

        // Meridians turn slowly, faster while working; parallels stay put.
        var grid = Paint.Pen(Paint.WithAlpha(Colors.White, 0.3), 1.2);
        var turn = now * (_phase == GlobePhase.Working ? 1.2 : 0.25);
        for (var i = 0; i < 6; i++)
        {
            var width = radius * Math.Abs(Math.Cos(turn + i * Math.PI / 6));
            ds.DrawEllipse(null, grid, center, width, radius);
        }

        foreach (var level in new[] { -2 / 3.0, -1 / 3.0, 0, 1 / 3.0, 2 / 3.0 })
        {
            var y = center.Y + radius * level;
            var half = radius * Math.Sqrt(1 - level * level);
            ds.DrawLine(grid, new Point(center.X - half, y), new Point(center.X + half, y));
        }

        if (!string.IsNullOrWhiteSpace(_serverFlag))
        {
            var badge = radius * 0.22;
            var at = new Point(center.X + radius * 0.7, center.Y + radius * 0.7);
            var rect = new Rect(at.X - badge, at.Y - badge, badge * 2, badge * 2);
            using (ds.PushClip(new RoundedRect(rect, badge)))
            {
                ds.DrawImage(FlagImages.For(_serverFlag), rect);
            }

            ds.DrawEllipse(null, Paint.Pen(Colors.White, 2), at, badge, badge);
        }
    }
}
