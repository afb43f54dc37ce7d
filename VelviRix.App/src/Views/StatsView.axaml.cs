/*
 * Drives the statistics page: a one-second timer samples the adapter byte counters to produce live
 * Mbps rates and session totals, and a thirty-second timer fetches daily usage from the service
 * and redraws the chosen period. Both timers and the view-model subscription run only while the
 * control is attached to the visual tree. View-model change notifications refresh the connection
 * tiles and the last speed test. `_previous` is shared by `TickLive` and `UpdateConnection`, and
 * the first sample after a reset or disconnect only sets a baseline.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using VelviRix.App.Controls;
using VelviRix.App.Core;
using VelviRix.App.ViewModels;
using VelviRix.Shared;

namespace VelviRix.App.Views;

/// <summary>
/// Statistics page, one column: connected status card, live connection details, live + session
/// throughput, data usage over time, and underneath all of them the last speed test. Live rates and
/// session totals come from the network adapter counters.
/// </summary>
public partial class StatsView : UserControl
{
    public MainViewModel VM => App.VM;

    // live tiles
    private readonly DispatcherTimer _liveTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Polls the service for daily usage. `TickLive` never touches usage data.
    /// </summary>
    private readonly DispatcherTimer _usageTimer = new() { Interval = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// Last counter sample. Rates need two samples, so while this is null a tick only records a
    /// baseline.
    /// </summary>
    private (long Down, long Up, System.DateTime When)? _previous;

    // usage
    private List<DailyUsage> _usage = new();
    /// <summary>
    /// Number of trailing usage entries shown. It starts at 7 to match `WeekButton`, which is
    /// checked by default in the markup.
    /// </summary>
    private int _period = 7;

    public StatsView()
    {
        InitializeComponent();
        DataContext = VM;
        _liveTimer.Tick += (_, _) => TickLive();
        _usageTimer.Tick += async (_, _) => await LoadUsageAsync();
        // Subscribing on attach and unsubscribing on detach stops the shared view model from
        // calling into a detached view. It also keeps the timers from ticking while the page is
        // hidden.
        AttachedToVisualTree += async (_, _) =>
        {
            VM.PropertyChanged += OnVmChanged;
            UpdateConnection();
            UpdateLastSpeed();
            _liveTimer.Start();
            _usageTimer.Start();
            await LoadUsageAsync();
        };
        DetachedFromVisualTree += (_, _) =>
        {
            VM.PropertyChanged -= OnVmChanged;
            _liveTimer.Stop();
            _usageTimer.Stop();
        };
    }

    private void OnVmChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(MainViewModel.IsConnected):
            case nameof(MainViewModel.ExitCountry):
            case nameof(MainViewModel.ExitIp):
            case nameof(MainViewModel.KillSwitch):
                UpdateConnection();
                break;
            case nameof(MainViewModel.IsSpeedTesting):
                // a finished test → show the new result
                UpdateLastSpeed();
                break;
        }
    }

    private void UpdateConnection()
    {
        var on = VM.IsConnected;
        ConnectedPanel.IsVisible = on;
        NotConnectedCard.IsVisible = !on;
        if (!on)
        {
            // Dropping the baseline means the first tick after reconnecting does not compute a
            // rate over the disconnected gap.
            _previous = null;
            SpeedChart.Clear();
            return;
        }

        // Shows "on" only when the kill switch is set and the user is premium.
        KillSwitchText.Text = Loc.Get(VM.KillSwitch && VM.IsPremium ? "state_on" : "state_off");

        var ip = VM.ExitIp;
        // A null IP or country means it is not known yet, so a spinner is shown in its place.
        IpLoading.IsVisible = ip is null;
        IpButton.IsVisible = ip is not null;
        IpText.Text = ip ?? "";

        var country = VM.ExitCountry;
        CountryLoading.IsVisible = country is null;
        CountryPanel.IsVisible = country is not null;
        if (country is not null)
        {
            CountryFlag.Source = FlagImages.For(country);
            CountryText.Text = ExitLocation.CountryName(country);
        }

        DurationText.Text = VM.ElapsedText;
    }

    // ---- live throughput (adapter counters, ~1 s) ----
    private void TickLive()
    {
        if (!VM.IsConnected)
            return;
        DurationText.Text = VM.ElapsedText;

        var reading = AdapterTraffic.Read();
        // A null counter reading also drops the baseline, so the next valid reading starts a fresh
        // pair.
        if (reading is not (var down, var up))
        {
            _previous = null;
            return;
        }
        var when = System.DateTime.UtcNow;
        if (_previous is { } previous)
        {
            // The 0.2 s floor keeps two closely spaced ticks from dividing by a tiny interval.
            var seconds = System.Math.Max(0.2, (when - previous.When).TotalSeconds);
            // Converts bytes to megabits per second. For example, 12,500,000 bytes in 1 s × 8 / 1
            // / 1,000,000 = 100 Mbps. `Max(0, …)` turns a counter that went backwards into 0
            // rather than a negative rate.
            var inMbps = System.Math.Max(0, down - previous.Down) * 8 / seconds / 1_000_000;
            var outMbps = System.Math.Max(0, up - previous.Up) * 8 / seconds / 1_000_000;
            SpeedChart.Add(inMbps, outMbps);
            LiveDown.Text = Mbps(inMbps);
            LiveUp.Text = Mbps(outMbps);
        }
        _previous = (down, up, when);

        // session totals straight from the current counter reading
        SessionDown.Text = ByteFormat.Format(down);
        SessionUp.Text = ByteFormat.Format(up);
    }

    /// <summary>
    /// Rates of 100 or more get no decimals and smaller ones get one: 150.6 → "151", 12.34 →
    /// "12.3".
    /// </summary>
    private static string Mbps(double value) => value >= 100 ? $"{value:0}" : $"{value:0.0}";

    // ---- exit IP plate: click to copy ----
    private async void OnCopyIp(object? sender, RoutedEventArgs e)
    {
        var ip = VM.ExitIp;
        if (ip is null)
            return;
        // With no top level or clipboard the copy is skipped, but the icon still flips.
        if (TopLevel.GetTopLevel(this)?.Clipboard is { } clipboard)
            await clipboard.SetTextAsync(ip);
        // quick visual confirmation: the copy glyph flips to a check briefly
        IpCopyIcon.Data = Icons.Get("IconCheck");
        // Restores the copy glyph after 1.5 s. Repeated clicks each run their own delay.
        await Task.Delay(1500);
        IpCopyIcon.Data = Icons.Get("IconCopy");
    }

    // ---- usage history ----
    private async Task LoadUsageAsync()
    {
        try
        {
            var response = await ServiceClient.Shared.UsageAsync();
            // A null list from the service becomes empty. A failed call keeps the old list, and
            // the totals are redrawn either way.
            _usage = response.Usage ?? new List<DailyUsage>();
        }
        catch
        {
            /* service unreachable: keep the previous data */
        }
        ShowUsage();
    }

    private void OnPeriod(object? sender, RoutedEventArgs e)
    {
        if (sender is ToggleButton { Tag: string tag } && int.TryParse(tag, out var days))
            _period = days;
        // Re-asserting every button's state makes the toggles act as a radio group. Clicking the
        // checked button again would otherwise uncheck it.
        TodayButton.IsChecked = _period == 1;
        WeekButton.IsChecked = _period == 7;
        MonthButton.IsChecked = _period == 30;
        ShowUsage();
    }

    private void ShowUsage()
    {
        // the selected period's slice (last N days)
        var days = _usage.TakeLast(_period).ToList();
        var download = days.Sum(d => d.Download);
        var upload = days.Sum(d => d.Upload);
        TotalText.Text = ByteFormat.Format(download + upload);
        DownloadTotal.Text = ByteFormat.Format(download);
        UploadTotal.Text = ByteFormat.Format(upload);

        var empty = (download + upload) == 0;
        NoUsageText.IsVisible = empty;
        // "Today" is a single day — no over-time chart for it, just the day's totals
        UsageChart.IsVisible = !empty && _period != 1;
        // A day string that fails invariant-culture parsing is plotted as today.
        UsageChart.Days = days.Select(d => (
            System.DateTime.TryParse(d.Day, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var parsed) ? parsed : System.DateTime.Today,
            d.Download, d.Upload)).ToList();
    }

    // ---- last speed test result ----
    private void UpdateLastSpeed()
    {
        // A null stored result hides the whole panel. The panel reappears once a test result is
        // stored.
        var last = LastSpeedTest.Stored;
        if (last is null)
        {
            LastSpeedPanel.IsVisible = false;
            return;
        }
        LastSpeedPanel.IsVisible = true;
        LastDown.Text = $"{Mbps(last.Download)} Mbps";
        LastUp.Text = $"{Mbps(last.Upload)} Mbps";
        LastPing.Text = $"{last.Ping:0} ms";
        LastDate.Text = last.Date.ToLocalTime().ToString("g");
    }

    private async void OnReset(object? sender, RoutedEventArgs e)
    {
        if (App.MainWindow is not { } host)
            return;
        var confirmed = await host.ConfirmAsync(Loc.Get("stats_reset"), Loc.Get("stats_reset_desc_win"),
            Loc.Get("stats_reset"), true);
        if (!confirmed)
            return;
        // If the service reset fails, the previous data stays. The stored speed test is cleared
        // regardless of the service outcome.
        try
        {
            var response = await ServiceClient.Shared.ResetUsageAsync();
            _usage = response.Usage ?? new List<DailyUsage>();
        }
        catch
        {
            /* service unreachable: keep the previous data */
        }
        LastSpeedTest.Clear();
        UpdateLastSpeed();
        ShowUsage();
    }
}
