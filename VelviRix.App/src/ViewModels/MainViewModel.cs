/*
 * Declares the view model's events, its shared location collections and the constructor that wires
 * timers and system events; it also tracks the exit location shown while connected. The
 * constructor loads saved settings into backing fields. It creates a one-second status poll, a
 * one-shot retry timer and a ten-minute licence check, none of which it starts. Network
 * availability and address changes are passed to the UI thread before OnNetworkChanged runs. The
 * exit lookup runs on the thread pool, with its cancellation source replaced on each start.
 */
namespace VelviRix.App.ViewModels;

using VelviRix.App.Core;
using VelviRix.Shared;
using System.Collections.ObjectModel;
using System.Net.NetworkInformation;
using System.Net.Sockets;

/// <summary>
/// Pages the view can be asked to show through NavigationRequested.
/// </summary>
public enum AppPage
{
    Home,
    Locations,
    Settings,
    Account,
    Stats,
    About,
    Announcements
}

public sealed partial class MainViewModel : ObservableObject
{
    public event Action<AppPage> NavigationRequested;

    /// <summary>
    /// Title and message for a dialog; raised for startup announcements and service start failures.
    /// </summary>
    public event Action<string, string> MessageRequested;
    public event Action StatusChanged;
    public event Action ShowWindowRequested;
    public PremiumStore Premium { get; } = new PremiumStore();

    /// <summary>
    /// Starts as available so the service is not flagged before the first poll answers.
    /// </summary>
    private bool _serviceAvailable = true;
    /// <summary>
    /// End of the grace window set after the service is started; MinValue means no grace is active.
    /// </summary>
    private DateTimeOffset _serviceGraceUntil = DateTimeOffset.MinValue;
    public ObservableCollection<LocationItem> RecommendedItems { get; } = new();

    public ObservableCollection<LocationItem> AllItems { get; } = new();

    private CancellationTokenSource _exitCts;

    public string ExitCountry { get => _exitCountry; private set => Set(ref _exitCountry, value); }
    public string ExitIp { get => _exitIp; private set => Set(ref _exitIp, value); }

    /// <summary>
    /// Each call cancels the previous lookup and owns a new source. The captured cts, not the
    /// field, is checked, so a superseded lookup cannot write its results.
    /// </summary>
    private void StartExitLookup()
    {
        _exitCts?.Cancel();
        var cts = _exitCts = new CancellationTokenSource();
        ExitCountry = null;
        ExitIp = null;
        _ = Task.Run(async () =>
        {
            try
            {
                // The first lookup waits 1.5 s after the connect.
                await Task.Delay(1500, cts.Token);
                // Up to four tries. A failed try waits two seconds times its number, so waits of
                // 2, 4, 6 and 8 s follow tries one to four.
                for (var attempt = 0; attempt < 4 && !cts.IsCancellationRequested; attempt++)
                {
                    if (await ExitLocation.LookupAsync(cts.Token) is { } result)
                    {
                        // Results are applied on the UI thread and dropped if the lookup was
                        // cancelled in the meantime.
                        _dispatcher.TryEnqueue(() =>
                        {
                            if (cts.IsCancellationRequested) return;
                            ExitCountry = result.Code;
                            ExitIp = result.Ip;
                        });
                        return;
                    }
                    await Task.Delay(2000 * (attempt + 1), cts.Token);
                }
            }
            catch (OperationCanceledException)
            {
            }
        });
    }

    private void ClearExitLocation()
    {
        // The source is cancelled and forgotten, so the next StartExitLookup has nothing stale to
        // cancel.
        _exitCts?.Cancel();
        _exitCts = null;
        ExitCountry = null;
        ExitIp = null;
    }

    public MainViewModel(UiDispatcher dispatcher)
    {
        _dispatcher = dispatcher;
        _statusTimer = dispatcher.CreateTimer();
        _statusTimer.Interval = TimeSpan.FromSeconds(1);
        // Each tick polls the service; PollStatusAsync's own flag skips ticks that overlap a slow
        // call.
        _statusTimer.Tick += async (_, _) => await PollStatusAsync();

        Premium.Changed += OnPremiumChanged;
        _killSwitch = AppSettings.GetBool("killSwitch");
        // Automatic speed tests default to on when the setting was never saved.
        _autoSpeedTest = AppSettings.GetBool("autoSpeedTest", true);
        _launchAtLogin = StartupManager.IsEnabled;
        StartupManager.RefreshIfEnabled();
        _autoConnect = AutoConnectState.Enabled;
        _notifications = Notifications.Enabled;
        _retryTimer = dispatcher.CreateTimer();
        // One-shot; ScheduleAutoConnect sets the interval and starts it for each retry.
        _retryTimer.IsRepeating = false;
        _retryTimer.Tick += async (_, _) => await AutoConnectAttemptAsync();

        _licenseTimer = dispatcher.CreateTimer();
        _licenseTimer.Interval = TimeSpan.FromMinutes(10);
        _licenseTimer.Tick += (_, _) => CheckLicenseNotices();

        // Both handlers post to the dispatcher because these events are raised outside the UI
        // thread.
        NetworkChange.NetworkAvailabilityChanged +=
            (_, _) => _dispatcher.TryEnqueue(OnNetworkChanged);
        NetworkChange.NetworkAddressChanged +=
            (_, _) => _dispatcher.TryEnqueue(OnNetworkChanged);
    }
}
