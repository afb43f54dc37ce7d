/*
 * Manages auto-connect and commands arriving from outside the window. Auto-connect needs the saved
 * setting, premium, no pause and the Ready phase. Drops, failed auto attempts and network changes
 * all feed one one-shot retry timer, with delays of 3, 10, 30 and 60 s and then 120 s.
 * _retryAttempt grows with each attempt and is reset by a successful connect or by turning
 * auto-connect off. Commands received before Ready are stored, only the latest one kept, and
 * StartAsync runs it.
 */
namespace VelviRix.App.ViewModels;

using VelviRix.App.Core;
using VelviRix.Shared;
using System.Net.NetworkInformation;

public sealed partial class MainViewModel
{
    public bool AutoConnect
    {
        get => _autoConnect && IsPremium;
        set
        {
            // Enabling without premium is refused; AutoConnect is raised so a bound toggle returns
            // to off.
            if (value && !IsPremium)
            {
                PremiumNotice = Loc.Get("connect_requires_premium_linux");
                NavigationRequested?.Invoke(AppPage.Account);
                Raise(nameof(AutoConnect));
                return;
            }
            if (_autoConnect == value) return;
            _autoConnect = value;
            AutoConnectState.Enabled = value;
            Raise(nameof(AutoConnect));
            if (value)
            {
                AutoConnectState.Paused = false;
                // Turning auto-connect on also turns on launch at login.
                if (!StartupManager.IsEnabled) LaunchAtLogin = true;
                // Connects at once when the app is ready and idle.
                if (!IsConnected && !IsBusy && Phase == AppPhase.Ready)
                    _ = ConnectAsync(ConnectOrigin.Auto);
            }
            else
            {
                _retryTimer.Stop();
                _retryAttempt = 0;
            }
        }
    }

    private bool AutoConnectActive => AutoConnect && !AutoConnectState.Paused && Phase == AppPhase.Ready;

    private void OnUnexpectedDrop()
    {
        var willRetry = AutoConnectActive;
        Log.Write("connection dropped (auto-connect " + (willRetry ? "on" : "off") + ")");
        Notifications.ConnectionLost(willRetry);
        if (willRetry) ScheduleAutoConnect();
    }

    private static readonly int[] RetryDelays = { 3, 10, 30, 60 };

    private void ScheduleAutoConnect(TimeSpan? delay = null)
    {
        if (!AutoConnectActive) return;
        // The delay is chosen by attempt count. A drop schedules at attempt 0, giving 3 s; failed
        // attempts one to three give 10, 30 and 60 s; from attempt four on it is 120 s.
        var seconds = _retryAttempt < RetryDelays.Length ? RetryDelays[_retryAttempt] : 120;
        _retryTimer.Interval = delay ?? TimeSpan.FromSeconds(seconds);
        _retryTimer.Start();
    }

    private async Task AutoConnectAttemptAsync()
    {
        if (!AutoConnectActive || IsConnected || IsBusy) return;
        // With no network the retry is rescheduled without counting an attempt.
        if (!NetworkInterface.GetIsNetworkAvailable())
        {
            ScheduleAutoConnect();
            return;
        }
        _retryAttempt++;
        Log.Write($"auto-connect: attempt {_retryAttempt}");
        await ConnectAsync(ConnectOrigin.Auto);
    }

    private void OnNetworkChanged()
    {
        // A network coming back while Offline reruns the launch.
        if (Phase == AppPhase.Offline && NetworkInterface.GetIsNetworkAvailable())
        {
            RetryLaunch();
            return;
        }

        if (AutoConnectActive && !IsConnected && !IsBusy &&
            NetworkInterface.GetIsNetworkAvailable())
        {
            // A network change replaces any pending retry with one in 2 s; the attempt count is
            // kept.
            _retryTimer.Stop();
            ScheduleAutoConnect(TimeSpan.FromSeconds(2));
        }
    }

    public async Task RunSystemCommandAsync(SystemCommand command)
    {
        Log.Write("system command: " + command);

        // Open is honoured in every phase, including during launch.
        if (command == SystemCommand.Open)
        {
            ShowWindowRequested?.Invoke();
            return;
        }

        if (Phase != AppPhase.Ready)
        {
            // A later command overwrites an earlier one still waiting.
            _pendingCommand = command;
            return;
        }

        switch (command)
        {
            case SystemCommand.Connect:
                // Ignored when already connected or busy.
                if (!IsConnected && !IsBusy) await ConnectAsync(ConnectOrigin.System);
                break;
            case SystemCommand.Disconnect:
                if (IsConnected || IsBusy)
                {
                    await DisconnectAsync();
                }
                else
                {
                    // With nothing running, Disconnect still pauses auto-connect and cancels a
                    // pending retry.
                    AutoConnectState.Paused = true;
                    _retryTimer.Stop();
                }
                break;
            case SystemCommand.Toggle:
                await ToggleConnectionAsync(ConnectOrigin.System);
                break;
        }
    }
}
