/*
 * Thin wrappers over the Avalonia UI dispatcher. The shared instance posts actions to the UI
 * thread. UiTimer wraps a DispatcherTimer whose ticks run on that thread, and it stops itself at
 * the first tick when IsRepeating is false.
 */
using Avalonia.Threading;

namespace VelviRix.App.Core;

/// <summary>Runs work on the Avalonia UI thread; safe to call from any thread.</summary>
public sealed class UiDispatcher
{
    public static UiDispatcher Shared { get; } = new();

    /// <summary>Fire and forget; always returns true.</summary>
    public bool TryEnqueue(Action action)
    {
        Dispatcher.UIThread.Post(action);
        return true;
    }

    /// <summary>A repeating timer that ticks on the UI thread.</summary>
    public UiTimer CreateTimer() => new();
}

/// <summary>Repeating timer on the UI thread; set IsRepeating false for a one-shot.</summary>
public sealed class UiTimer
{
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };

    public UiTimer()
    {
        _timer.Tick += (_, _) =>
        {
            if (!IsRepeating)
            {
                // Stops before raising Tick, so a handler can call Start to rearm a one-shot
                // timer.
                _timer.Stop();
            }

            Tick?.Invoke(this, EventArgs.Empty);
        };
    }

    public bool IsRepeating { get; set; } = true;

    public event Action<UiTimer, object?>? Tick;

    public TimeSpan Interval
    {
        get => _timer.Interval;
        // A zero or negative interval is raised to 1 ms.
        set => _timer.Interval = value > TimeSpan.Zero ? value : TimeSpan.FromMilliseconds(1);
    }

    public bool IsRunning => _timer.IsEnabled;

    public void Start()
    {
        // Stopping and then starting restarts the countdown from a full interval, even when the
        // timer is already running.
        _timer.Stop();
        _timer.Start();
    }

    public void Stop() => _timer.Stop();
}
