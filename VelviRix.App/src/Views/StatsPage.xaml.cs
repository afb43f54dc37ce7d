/*
 * Shows live connection details, speed and usage, driven by two dispatcher timers and the shared
 * view model. A one-second timer reads the adapter's byte counters and turns the change since the
 * previous reading into Mbps for the live chart. A 30-second timer fetches daily usage from the
 * service, and ShowUsage then narrows it to the selected period. Timers and the view-model
 * subscription run only between Loaded and Unloaded. _previous is shared by TickLive and
 * UpdateConnection, and disconnecting clears it so a new session never measures against old
 * counters.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using VelviRix.App.Core;
using VelviRix.App.ViewModels;
using VelviRix.Shared;

namespace VelviRix.App.Views;

/// Statistics page: live speed graph, session usage, daily usage chart,
/// last speed test result.
public sealed partial class StatsPage : Page
{
    public MainViewModel VM => App.VM;

    private readonly DispatcherQueueTimer _liveTimer;
    private readonly DispatcherQueueTimer _usageTimer;
    private System.Collections.Generic.List<DailyUsage> _usage = new();
    /// <summary>
    /// Starts at 7 to match the 7-day toggle that the XAML checks initially.
    /// </summary>
    private int _period = 7;
    /// <summary>
    /// Last counter reading. When null, the next tick only records a baseline and draws nothing.
    /// </summary>
    private (long Down, long Up, System.DateTime At)? _previous;

    public StatsPage()
    {
        InitializeComponent();
        var queue = DispatcherQueue.GetForCurrentThread();
        _liveTimer = queue.CreateTimer();
        _liveTimer.Interval = System.TimeSpan.FromSeconds(1);
        _liveTimer.Tick += (_, _) => TickLive();
        _usageTimer = queue.CreateTimer();
        _usageTimer.Interval = System.TimeSpan.FromSeconds(30);
        // LoadUsageAsync catches service failures itself, so this async handler does not throw on
        // a failed fetch.
        _usageTimer.Tick += async (_, _) => await LoadUsageAsync();

        Loaded += async (_, _) =>
        {
            // The view model is shared app-wide, so the handler is detached on Unloaded to stop it
            // updating a page that is no longer shown.
            VM.PropertyChanged += OnVmChanged;
            UpdateConnection();
            UpdateLastSpeed();
            _liveTimer.Start();
            _usageTimer.Start();
            // The first fetch happens here because the usage timer's first tick comes only after
            // 30 seconds.
            await LoadUsageAsync();
        };
        Unloaded += (_, _) =>
        {
            VM.PropertyChanged -= OnVmChanged;
            _liveTimer.Stop();
            _usageTimer.Stop();
        };
    }

    private void OnVmChanged(object? sender, PropertyChangedEventArgs e)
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
                // This fires whenever IsSpeedTesting changes, so the panel refreshes when a test
                // starts and again when it ends.
                UpdateLastSpeed(); // result lands here
                break;
        }
    }

    private void UpdateConnection()
    {
        var connected = VM.IsConnected;
        ConnectedPanel.Visibility = connected ? Visibility.Visible : Visibility.Collapsed;
        NotConnectedCard.Visibility = connected ? Visibility.Collapsed : Visibility.Visible;
        if (!connected)
        {
            _previous = null;
            SpeedChart.Clear();
            return;
        }
        // Shows on only when the kill switch is set and the user is premium.
        KillSwitchText.Text = Loc.Get(VM.KillSwitch && VM.IsPremium ? "state_on" : "state_off");
        var ip = VM.ExitIp;
        // A null IP shows the spinner; a later ExitIp change runs this method again and shows the
        // button.
        IpLoading.Visibility = ip == null ? Visibility.Visible : Visibility.Collapsed;
        IpButton.Visibility = ip == null ? Visibility.Collapsed : Visibility.Visible;
        IpText.Text = ip ?? "";
        var country = VM.ExitCountry;
        CountryLoading.Visibility = country == null ? Visibility.Visible : Visibility.Collapsed;
        CountryPanel.Visibility = country == null ? Visibility.Collapsed : Visibility.Visible;
        if (country != null)
        {
            CountryFlag.Source = FlagImages.For(country);
            CountryText.Text = ExitLocation.CountryName(country);
        }
        DurationText.Text = VM.ElapsedText;
    }

    // MARK: - Live speed
    /// Sample the tunnel adapter ~once a second; convert bytes to Mbps from
    /// the delta since the last sample.
    private void TickLive()
    {
        if (!VM.IsConnected) return;
        DurationText.Text = VM.ElapsedText;
        var reading = AdapterTraffic.Read();
        // A failed read drops the baseline, so the gap is not averaged into a single spike on the
        // next tick.
        if (reading is not var (down, up)) { _previous = null; return; }
        var now = System.DateTime.UtcNow;
        if (_previous is { } prev)
        {
            // The 0.2 s floor keeps closely spaced ticks from dividing by almost nothing. Max(0L,
            // …) turns a counter that went backwards into zero. For example, 5,000,000 bytes over
            // 1 s gives 5e6·8/1/1e6 = 40 Mbps.
            var seconds = System.Math.Max(0.2, (now - prev.At).TotalSeconds);
            var downMbps = System.Math.Max(0L, down - prev.Down) * 8.0 / seconds / 1_000_000.0;
            var upMbps = System.Math.Max(0L, up - prev.Up) * 8.0 / seconds / 1_000_000.0;
            SpeedChart.Add(downMbps, upMbps);
            LiveDown.Text = Mbps(downMbps);
            LiveUp.Text = Mbps(upMbps);
        }
        _previous = (down, up, now);
        // Shows the adapter's cumulative counters as read, not the change since the last tick.
        SessionDown.Text = ByteFormat.Format(down);
        SessionUp.Text = ByteFormat.Format(up);
    }

    /// <summary>
    /// For example, 123.4 becomes "123" and 12.34 becomes "12.3".
    /// </summary>
    private static string Mbps(double value) => value >= 100 ? $"{value:0}" : $"{value:0.0}";

    private async void OnCopyIp(object sender, RoutedEventArgs e)
    {
        if (VM.ExitIp is not { } ip) return;
        var package = new Windows.ApplicationModel.DataTransfer.DataPackage();
        package.SetText(ip);
        Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(package);
        IpCopyIcon.Glyph = "\uE73E"; // checkmark briefly
        // A second click within 1.5 s starts another delay, and the first delay still restores the
        // copy glyph.
        await System.Threading.Tasks.Task.Delay(1500);
        IpCopyIcon.Glyph = "\uE8C8"; // copy
    }

    // MARK: - Daily usage
    private async Task LoadUsageAsync()
    {
        try
        {
            var response = await ServiceClient.Shared.UsageAsync();
            _usage = response.Usage ?? new System.Collections.Generic.List<DailyUsage>();
        }
        catch { }
        ShowUsage();
    }

    private void OnPeriod(object sender, RoutedEventArgs e)
    {
        if (sender is ToggleButton button && int.TryParse(button.Tag as string, out var days))
            _period = days;
        // Clicking a checked ToggleButton unchecks it, so every toggle is set again from _period
        // to keep exactly one checked.
        TodayButton.IsChecked = _period == 1;
        WeekButton.IsChecked = _period == 7;
        MonthButton.IsChecked = _period == 30;
        ShowUsage();
    }

    private void ShowUsage()
    {
        // With fewer entries than _period, all entries are shown.
        var days = _usage.TakeLast(_period).ToList();
        var down = days.Sum(d => d.Download);
        var up = days.Sum(d => d.Upload);
        TotalText.Text = ByteFormat.Format(down + up);
        DownloadTotal.Text = ByteFormat.Format(down);
        UploadTotal.Text = ByteFormat.Format(up);
        var empty = down + up == 0;
        NoUsageText.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
        // The bar chart is hidden for a single day and when both totals are zero.
        UsageChart.Visibility = empty || _period == 1 ? Visibility.Collapsed : Visibility.Visible;
        UsageChart.Days = days.Select(d => (
            System.DateTime.TryParse(d.Day, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var parsed) ? parsed : System.DateTime.Today,
            d.Download, d.Upload)).ToList();
    }

    // MARK: - Last speed test
    private void UpdateLastSpeed()
    {
        if (LastSpeedTest.Stored is not { } test)
        {
            LastSpeedPanel.Visibility = Visibility.Collapsed;
            return;
        }
        LastSpeedPanel.Visibility = Visibility.Visible;
        LastDown.Text = Mbps(test.Download) + " Mbps";
        LastUp.Text = Mbps(test.Upload) + " Mbps";
        LastPing.Text = $"{test.Ping:0} ms";
        LastDate.Text = test.Date.ToLocalTime().ToString("g");
    }

    private async void OnReset(object sender, RoutedEventArgs e)
    {
        var window = App.MainWindow;
        if (window == null) return;
        // Declining the dialog returns before anything is reset.
        if (!await window.ConfirmAsync(Loc.Get("stats_reset"), Loc.Get("stats_reset_desc_win"), Loc.Get("stats_reset"), true))
            return;
        try
        {
            var response = await ServiceClient.Shared.ResetUsageAsync();
            _usage = response.Usage ?? new System.Collections.Generic.List<DailyUsage>();
        }
        catch { /* service unreachable: keep the previous data */ }
        // The stored speed test is cleared whether or not the service reset succeeded.
        LastSpeedTest.Clear();
        UpdateLastSpeed();
        ShowUsage();
    }
}
