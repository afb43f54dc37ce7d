/*
 * Animated backdrop that fills a background colour and draws three large, soft radial blobs. The
 * blobs' positions drift with time, and their colours come from the current Mood. Changing Mood
 * snapshots the colours on screen at that moment into _from and records the time. CurrentColors
 * then blends from that snapshot to the new palette on every frame until 1.2 units of Now have
 * passed.
 */
using Avalonia;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using VelviRix.Shared;

namespace VelviRix.App.Controls;

/// <summary>
/// Drifting radial blobs over the background colour; the palette fades between moods.
/// </summary>
public sealed class AuroraBackground : AnimatedCanvas
{
    private Mood _mood;
    private Color[]? _from;
    /// <summary>
    /// Starts far in the past, so no fade is in progress at startup. _from also stays null until
    /// the first Mood change.
    /// </summary>
    private double _fadeStart = -10;

    public AuroraBackground() : base(20) => IsHitTestVisible = false;

    /// <summary>Mood of the whole palette; change it to fade over 1.2 s.</summary>
    public Mood Mood
    {
        get => _mood;
        set
        {
            if (_mood == value)
            {
                return;
            }

            // The snapshot is taken before _mood changes. A change in the middle of a fade
            // therefore starts from the partly blended colours, not from the old palette.
            _from = CurrentColors(Paint.IsDark(this));
            _fadeStart = Now;
            _mood = value;
        }
    }

    // Blob colours per mood (light, dark)
    Color[] MoodColors(bool dark)
    {
        Color C(int light, int darkValue) => Paint.Rgb(dark ? darkValue : light);
        return _mood switch
        {
            Mood.Working =>
            [
                C(0xc3db34, 0x5e7012), C(0x7cc24a, 0x22661c), C(0xa9ddb0, 0x124d2a),
            ],
            Mood.Protected =>
            [
                C(0x7fd64a, 0x2b8a1e), C(0xc3db34, 0x5a7410), C(0x3db548, 0x116a20),
            ],
            _ =>
            [
                C(0xc9d6bc, 0x26331f), C(0xdce79a, 0x3f4a14), C(0xb4cda8, 0x1c3320),
            ],
        };
    }

    Color[] CurrentColors(bool dark)
    {
        var to = MoodColors(dark);
        if (_from == null)
        {
            return to;
        }

        // Fade progress runs from 0 to 1. For example, 0.6 after a change t is 0.5, so each blob
        // is halfway between its old and new colour. Once the fade completes, the snapshot is
        // cleared and later frames skip the blend.
        var t = Math.Clamp((Now - _fadeStart) / 1.2, 0, 1);
        if (t >= 1)
        {
            _from = null;
            return to;
        }

        return [Paint.Lerp(_from[0], to[0], t), Paint.Lerp(_from[1], to[1], t), Paint.Lerp(_from[2], to[2], t)];
    }

    protected override void Draw(DrawingContext ds, Size size, bool dark)
    {
        double w = size.Width, h = size.Height;
        if (w <= 0 || h <= 0)
        {
            return;
        }

        // Background colour behind the blobs
        ds.FillRectangle(Paint.Brush(dark ? Paint.Rgb(0x090d08) : Paint.Rgb(0xf5f8ef)),
            new Rect(size), 0f);

        var colors = CurrentColors(dark);
        var opacity = dark ? 0.95 : 0.85;
        // Each blob spans 1.25 times the longer side of the control.
        var diameter = Math.Max(w, h) * 1.25; // 125vmax

        var now = Now;
        for (var i = 0; i < 3; i++)
        {
            // Fixed phases spread the three base positions apart. The first blob is shifted up by
            // a quarter of the height and the others down slightly. Two sine terms with periods of
            // 2*(26+7i) and 2*(33+5i) then move each blob; for blob 0 these are 52 and 66.
            var phase = i * 2.1;
            var x = w / 2 + Math.Cos(phase) * w * 0.35;
            var y = h / 2 + Math.Sin(phase * 1.3) * h * 0.28 - h * (i == 0 ? 0.25 : -0.05);
            x += Math.Sin(now * Math.PI * 2 / (2 * (26 + i * 7))) * w * 0.18;
            y += Math.Sin(now * Math.PI * 2 / (2 * (33 + i * 5))) * h * 0.14;
            var color = colors[i];
            // Opacity falls to 60% at half the radius and to fully transparent at the edge.
            var brush = new RadialGradientBrush
            {
                GradientStops =
                {
                    new GradientStop(Paint.WithAlpha(color, opacity), 0),
                    new GradientStop(Paint.WithAlpha(color, opacity * 0.6), 0.5),
                    new GradientStop(Paint.WithAlpha(color, 0), 1),
                },
            };
            ds.DrawEllipse(brush, null, new Point(x, y), diameter / 2, diameter / 2);
        }
    }
}
