/*
 * A StaticCanvas that redraws itself fps times a second while it is in a visual tree and shown.
 * Now counts seconds since the control was made, so Draw can move things with time.
 */
using System.Diagnostics;
using Avalonia;
using Avalonia.Threading;

namespace VelviRix.App.Controls;

public abstract class AnimatedCanvas : StaticCanvas
{
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private readonly DispatcherTimer _timer;

    protected AnimatedCanvas(int fps)
    {
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.0 / Math.Max(1, fps)) };
        _timer.Tick += (_, _) =>
        {
            if (IsEffectivelyVisible)
            {
                Redraw();
            }
        };
        AttachedToVisualTree += (_, _) => _timer.Start();
        DetachedFromVisualTree += (_, _) => _timer.Stop();
    }

    /// <summary>Seconds since the control was created.</summary>
    protected double Now => _clock.Elapsed.TotalSeconds;
}
