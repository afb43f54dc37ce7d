/*
 * Drives the tunnel lifecycle for the main screen. A poll of the background service copies its
 * state into State, and that setter clears speed results, starts or clears the exit lookup and
 * raises every status-derived property. ConnectAsync checks premium first, then stops any running
 * tunnel and asks the server store for links. The store may use prefetched configs that are still
 * fresh and may probe latency through the service. While the service connects, rotating step
 * captions are shown. _preparing spans the whole connect and _userDisconnecting spans a deliberate
 * disconnect, so polling does not mistake either for a drop. Every successful connect ends in
 * OnBecameConnected.
 */
namespace VelviRix.App.ViewModels;

using VelviRix.App.Core;
using VelviRix.Shared;
using System.ComponentModel;
using System.Net.NetworkInformation;

public sealed partial class MainViewModel
{
    /// <summary>
    /// Who started a connect: User for a control the person pressed, System for a command from
    /// outside the window, Auto for the auto-connect path. The origin decides whether the
    /// auto-connect pause is lifted, whether the window is raised and which notification is sent.
    /// </summary>
    public enum ConnectOrigin
    {
        User,
        System,
        Auto
    }

    private TunnelState _state;
    private DateTimeOffset? _connectedSince;
    private bool _preparing;
    private string _xrayVersion;
    private bool _polling;
    private string _connectError;
    /// <summary>
    /// Holds the group id, that group's fetched configs and the fetch time. TakePrefetchedConfigs
    /// uses it at most once and rejects it for another group or once ConfigCacheLifetime has
    /// passed.
    /// </summary>
    private (string groupId, List<ServerConfig> configs, DateTimeOffset at)? _configCache;
    /// <summary>
    /// Running prefetch task, kept so callers arriving while it runs share it instead of starting
    /// another.
    /// </summary>
    private Task _prefetch;

    private UiTimer _noticeTimer;

    private string _locationNotice;
    /// <summary>
    /// Localisation key shown as the subtitle while busy; null returns the subtitle to its
    /// state-based text.
    /// </summary>
    private string _connectStepKey;
    private UiTimer _stepTimer;
    private int _stepIndex;

    /// <summary>
    /// Captions cycled every 1.8 s while the service connects; once the last is reached it stays.
    /// </summary>
    private static readonly string[] ConnectSteps =
    {
        "connect_step_secure", "connect_step_ghost", "connect_step_route", "connect_step_check", "connect_step_almost"
    };

    public TunnelState State
    {
        get => _state;
        private set
        {
            // Set returns false for an unchanged value, so a poll that reports the same state
            // raises nothing and does not restart the exit lookup.
            if (!Set(ref _state, value)) return;

            if (value is TunnelState.Disconnected or TunnelState.Failed)
            {
                // A finished result is cleared when the tunnel goes down, but a test still running
                // is left to end on its own.
                if (!IsSpeedTesting) ResetSpeedTest();
            }

            // Any state other than Connected, including Reconnecting, cancels the exit lookup and
            // blanks the exit fields.
            if (value == TunnelState.Connected) StartExitLookup();
            else ClearExitLocation();
            RaiseStatus();
        }
    }

    public bool IsConnected => State == TunnelState.Connected;

    /// <summary>
    /// _preparing counts as busy even while State still reads Disconnected, which covers server
    /// selection before the service reports Connecting.
    /// </summary>
    public bool IsBusy => _preparing || State is TunnelState.Connecting or TunnelState.Reconnecting or TunnelState.Disconnecting;

    public bool IsIdle => !IsBusy;

    public bool ServiceAvailable => _serviceAvailable;

    public bool ServiceUnavailable => !_serviceAvailable;

    public string StatusTitle
    {
        get
        {
            // While preparing, the title reads as connecting whatever the service reports,
            // including the stop of an old tunnel.
            var s = _preparing ? TunnelState.Connecting : State;
            return s switch
            {
                TunnelState.Connected => Loc.Get("status_connected"),
                TunnelState.Connecting => Loc.Get("status_connecting"),
                TunnelState.Reconnecting => Loc.Get("status_reconnecting"),
                TunnelState.Disconnecting => Loc.Get("status_disconnecting"),
                _ => Loc.Get("status_disconnected"),
            };
        }
    }

    public string StatusSubtitle
    {
        get
        {
            // Step captions win while busy; a disconnect sets no step key, so it falls to the
            // second check.
            if (IsBusy && _connectStepKey != null) return Loc.Get(_connectStepKey);
            if (IsBusy && State == TunnelState.Disconnecting) return Loc.Get("status_disconnecting");
            return IsConnected ? Loc.Get("status_protected") : Loc.Get("status_unprotected");
        }
    }

    public string ConnectButtonText => IsConnected || IsBusy ? Loc.Get("disconnect") : Loc.Get("connect");

    public string ElapsedText
    {
        get
        {
            // Blank unless connected with a known start time.
            if (!IsConnected || _connectedSince is not DateTimeOffset since) return "";
            var t = DateTimeOffset.UtcNow - since;
            // A start time later than now shows as 00:00:00 instead of a negative span.
            if (t < TimeSpan.Zero) t = TimeSpan.Zero;
            // Hours are total hours, so spans over a day keep counting: 26 h 5 min 9 s shows as
            // 26:05:09.
            return $"{(int)t.TotalHours:00}:{t.Minutes:00}:{t.Seconds:00}";
        }
    }

    public string CoreVersionText => string.IsNullOrEmpty(_xrayVersion) ? "—" : _xrayVersion;

    /// <summary>
    /// Called after any change to State or _preparing; StatusChanged then reaches listeners outside
    /// property bindings.
    /// </summary>
    private void RaiseStatus()
    {
        RaiseMany(nameof(ShowSpeedButton));
        RaiseMany(nameof(IsConnected), nameof(IsBusy), nameof(IsIdle), nameof(StatusTitle),
                  nameof(StatusSubtitle), nameof(ConnectButtonText), nameof(ElapsedText));
        StatusChanged?.Invoke();
    }

    private async Task PollStatusAsync()
    {
        // Skips overlapping calls: the one-second timer can tick again while a slow status call is
        // awaited, and other methods also call this directly.
        if (_polling) return;
        _polling = true;
        try
        {
            // Captured before the await, so the transition checks below compare against the state
            // from before this poll.
            var previous = State;
            var resp = await ServiceClient.Shared.StatusAsync();
            SetServiceAvailable(true);

            var status = resp.Status ?? new TunnelStatus();
            // Stored before State is assigned, so the ElapsedText raised by the setter already
            // sees the new start time.
            _connectedSince = status.ConnectedSince;
            if (_xrayVersion != status.XrayVersion)
            {
                _xrayVersion = status.XrayVersion;
                Raise(nameof(CoreVersionText));
            }
            State = status.State;
            // Raised on every poll even when State is unchanged, which makes the connected clock
            // advance once a second.
            Raise(nameof(ElapsedText));

            // Someone else brought the tunnel up — the tray, a previous launch.
            if (previous != TunnelState.Connected && State == TunnelState.Connected && !_preparing)
                OnBecameConnected(ConnectOrigin.System);

            // A drop counts only when moving from Connected or Reconnecting into Disconnected or
            // Failed with no connect or deliberate disconnect in progress. ConnectAsync's own stop
            // of the old tunnel is excluded through _preparing.
            if (previous is TunnelState.Connected or TunnelState.Reconnecting
                && State is TunnelState.Disconnected or TunnelState.Failed
                && !_preparing && !_userDisconnecting)
            {
                OnUnexpectedDrop();
            }
        }
        catch (ServiceUnavailableException)
        {
            // If the service cannot be reached, a start is tried; a successful start opens a
            // 12-second grace window before the service is reported unavailable. With no grace
            // set, the first failure reports it.
            if (ServiceClient.Shared.TryStartService())
                _serviceGraceUntil = DateTimeOffset.UtcNow.AddSeconds(12);
            if (DateTimeOffset.UtcNow > _serviceGraceUntil)
                SetServiceAvailable(false);
            // Without the service, nothing is taken as running, so the view shows disconnected.
            State = TunnelState.Disconnected;
        }
        catch
        {
        }
        finally
        {
            // Reset in finally so a failed call never leaves polling blocked.
            _polling = false;
        }
    }

    private void SetServiceAvailable(bool available)
    {
        // Raises only on a real change, keeping the two complementary properties in step.
        if (_serviceAvailable == available) return;
        _serviceAvailable = available;
        RaiseMany(nameof(ServiceAvailable), nameof(ServiceUnavailable));
    }

    public string ConnectError
    {
        get => _connectError;
        set { if (Set(ref _connectError, value)) Raise(nameof(HasConnectError)); }
    }

    public bool HasConnectError => !string.IsNullOrEmpty(ConnectError);

    public async Task ToggleConnectionAsync(ConnectOrigin origin = ConnectOrigin.User)
    {
        // Toggles are ignored while a connect is being prepared. Connecting and Reconnecting are
        // cancelled by disconnecting, and a disconnect already under way is left to finish.
        if (_preparing) return;
        switch (State)
        {
            case TunnelState.Connected:
            case TunnelState.Connecting:
            case TunnelState.Reconnecting:
                await DisconnectAsync();
                break;
            case TunnelState.Disconnecting:
                break;
            default:
                await ConnectAsync(origin);
                break;
        }
    }

    public async Task ConnectAsync(ConnectOrigin origin = ConnectOrigin.User)
    {
        ConnectError = null;
        // Only user and system connects lift the auto-connect pause and cancel a pending retry; an
        // Auto attempt leaves retry timing to ScheduleAutoConnect.
        if (origin != ConnectOrigin.Auto && IsPremium)
        {
            AutoConnectState.Paused = false;
            _retryTimer.Stop();
        }

        // Without premium the connect is refused and the account page requested; for non-user
        // origins the window is also raised so the notice is seen.
        if (!IsPremium)
        {
            PremiumNotice = Loc.Get("connect_requires_premium_linux");
            NavigationRequested?.Invoke(AppPage.Account);
            if (origin != ConnectOrigin.User) ShowWindowRequested?.Invoke();
            return;
        }

        // Blocks re-entry, for example a system command arriving while an earlier connect still
        // awaits the service.
        if (_preparing) return;

        // Raising at once makes IsBusy true and the button read Disconnect before any await.
        _preparing = true;
        RaiseStatus();
        try
        {
            // An existing or half-open tunnel is stopped first. The state from the stop reply is
            // adopted, or Disconnected if the reply has none.
            if (State is not TunnelState.Disconnected and not TunnelState.Failed)
            {
                SetConnectStep("connect_step_switching");
                var stop = await ServiceClient.Shared.DisconnectAsync();
                State = stop.Status?.State ?? TunnelState.Disconnected;
            }

            SetConnectStep("connect_step_server");
            // The store picks links for the selected group, given the probe callback and any
            // still-valid prefetched configs. picked.Group can differ from the current selection.
            var picked = await _servers.LinksForSelectionAsync(ProbeServersAsync,
                TakePrefetchedConfigs());

            // Timed captions start only once links are chosen; until then the subtitle shows the
            // server and testing steps.
            StartConnectSteps();
            var resp = await ServiceClient.Shared.ConnectAsync(picked.Links, KillSwitchActive);
            if (!resp.Ok)
            {
                ConnectError = Loc.Get("connect_failed");
            }
            else
            {
                CountSuccessfulConnection();
                // When the store connected through another group, the selection follows it.
                AdoptFallback(picked.Group);
            }
            // The reported state is applied whether or not Ok is set; with no status, State stays
            // as it was.
            if (resp.Status is { } status)
            {
                _connectedSince = status.ConnectedSince;
                State = status.State;
            }
        }
        catch (Exception ex)
        {
            // Any exception, including an unreachable service, ends as the visible error text
            // instead of reaching the caller.
            ConnectError = ex.Message;
        }
        finally
        {
            // The caption and busy flag are cleared before the checks below, so OnBecameConnected
            // and ScheduleAutoConnect see IsBusy false.
            StopConnectSteps();
            _preparing = false;
            RaiseStatus();
        }

        // Handled here because the poll skips transitions while _preparing is set.
        if (IsConnected) OnBecameConnected(origin);
        else
        {
            // On failure, configs are fetched again for the next try, and an auto attempt
            // schedules the next retry with its growing delay.
            PrefetchLinksAsync();
            if (origin == ConnectOrigin.Auto) ScheduleAutoConnect();
        }
    }

    public Task PrefetchLinksAsync()
    {
        // Nothing to prefetch without premium or while a tunnel is up or changing.
        if (!IsPremium || IsConnected || IsBusy) return Task.CompletedTask;
        // An unfinished prefetch is returned instead of starting a second one.
        if (_prefetch is { IsCompleted: false }) return _prefetch;
        return _prefetch = PrefetchAsync();
    }

    private List<ServerConfig> TakePrefetchedConfigs()
    {
        // Cleared before the checks, so a cached entry is consumed even when rejected and never
        // reused.
        var cache = _configCache;
        _configCache = null;
        if (cache is not { } c) return null;
        if (c.groupId != _servers.Selected.GroupId) return null;
        // For example, configs fetched four or more minutes ago are discarded and the store
        // fetches again.
        if (DateTimeOffset.UtcNow - c.at >= ConfigCacheLifetime) return null;
        return c.configs;
    }

    private static readonly TimeSpan ConfigCacheLifetime = TimeSpan.FromMinutes(4);

    /// <summary>
    /// Passed to the server store. The caption change goes through the dispatcher so it runs on the
    /// UI thread whichever thread calls this.
    /// </summary>
    private async Task<List<int?>> ProbeServersAsync(IReadOnlyList<string> links)
    {
        _dispatcher.TryEnqueue(() => SetConnectStep("connect_step_testing"));
        try
        {
            var resp = await ServiceClient.Shared.ProbeAsync(links);
            // Returns the service's delays when it answers. Otherwise it logs the error and
            // returns null instead of throwing, so a probe failure does not abort the connect.
            if (resp.Ok && resp.Delays is { } delays) return delays;
            Log.Write("probe unavailable: " + (resp.Error ?? "no answer"));
        }
        catch (Exception ex) { Log.Write("probe unavailable: " + ex.Message); }
        return null;
    }

    /// <summary>
    /// Runs after a successful connect. When the connected group is not the selected one, the
    /// selection moves to it and an eight-second notice names the old and new locations.
    /// </summary>
    private void AdoptFallback(ServerGroup group)
    {
        var chosen = _servers.Selected;
        if (group.GroupId == chosen.GroupId) return;
        var from = chosen.DisplayName;
        _servers.Select(group);
        RaiseSelection();

        LocationNotice = Loc.Format("location_switched %@ %@", from, group.DisplayName);
        // The timer is created once and reused; stopping before the restart makes a second switch
        // restart the eight seconds.
        _noticeTimer ??= _dispatcher.CreateTimer();
        _noticeTimer.Stop();
        _noticeTimer.Interval = TimeSpan.FromSeconds(8);
        _noticeTimer.IsRepeating = false;
        _noticeTimer.Tick += ClearNotice;
        _noticeTimer.Start();

        // One-shot handler that unhooks itself on its first tick, so handlers do not pile up
        // across switches.
        void ClearNotice(UiTimer timer, object e)
        {
            timer.Tick -= ClearNotice;
            LocationNotice = null;
        }
    }

    public string LocationNotice
    {
        get => _locationNotice;
        private set { if (Set(ref _locationNotice, value)) Raise(nameof(HasLocationNotice)); }
    }

    public bool HasLocationNotice => !string.IsNullOrEmpty(LocationNotice);

    private void SetConnectStep(string key)
    {
        _connectStepKey = key;
        Raise(nameof(StatusSubtitle));
    }

    private void StartConnectSteps()
    {
        // Starts at the first caption on every connect.
        _stepIndex = 0;
        SetConnectStep(ConnectSteps[0]);
        _stepTimer ??= _dispatcher.CreateTimer();
        _stepTimer.Interval = TimeSpan.FromSeconds(1.8);
        // Removing then adding keeps exactly one OnStepTick subscription however many connects
        // start.
        _stepTimer.Tick -= OnStepTick;
        _stepTimer.Tick += OnStepTick;
        _stepTimer.Start();
    }

    private void OnStepTick(UiTimer sender, object args)
    {
        // The index stops at the last caption: after four ticks (7.2 s), the final caption stays
        // until StopConnectSteps.
        if (_stepIndex < ConnectSteps.Length - 1) _stepIndex++;
        SetConnectStep(ConnectSteps[_stepIndex]);
    }

    private void StopConnectSteps()
    {
        _stepTimer?.Stop();
        SetConnectStep(null);
    }

    public async Task DisconnectAsync(bool pauseAutoConnect = true)
    {
        ConnectError = null;
        _retryTimer.Stop();
        // By default a disconnect pauses auto-connect so it does not reconnect straight away;
        // passing false leaves the pause flag as it is.
        if (pauseAutoConnect) AutoConnectState.Paused = true;
        // Held for the whole call so the poll does not report this stop as an unexpected drop.
        _userDisconnecting = true;
        try
        {
            // Shown as disconnecting at once; the service's reply then sets the final state.
            State = TunnelState.Disconnecting;
            var resp = await ServiceClient.Shared.DisconnectAsync();
            State = resp.Status?.State ?? TunnelState.Disconnected;
        }
        catch (Exception ex)
        {
            ConnectError = ex.Message;
            // On failure the real state is read from the service. _userDisconnecting is still set,
            // so a drop seen there is not treated as unexpected.
            await PollStatusAsync();
        }
        finally
        {
            _userDisconnecting = false;
        }
        Notifications.ClearConnection();
    }

    /// <summary>
    /// Reconnects only when a tunnel is up or starting; ConnectAsync stops the current tunnel
    /// before building the new one.
    /// </summary>
    private async Task ReconnectIfActiveAsync()
    {
        if (!IsConnected && State is not TunnelState.Connecting and not TunnelState.Reconnecting) return;
        await ConnectAsync();
    }

    private int _retryAttempt;
    private bool _userDisconnecting;
    private SystemCommand? _pendingCommand;

    private bool _autoConnect;

    /// <summary>
    /// Shared end of every successful connect, whether made by ConnectAsync or found by polling.
    /// </summary>
    private void OnBecameConnected(ConnectOrigin origin)
    {
        _retryTimer.Stop();
        // A retry count above zero means this connect followed a drop, so a reconnected notice
        // replaces the connected one.
        var recovered = _retryAttempt > 0;
        _retryAttempt = 0;
        if (AutoSpeedTest && !IsSpeedTesting) _ = RunSpeedTestAsync();
        if (recovered) Notifications.Reconnected(SelectedName);
        else if (origin != ConnectOrigin.User || App.MainWindow?.IsVisibleOnScreen != true)
            Notifications.Connected(SelectedName);
    }

    /// <summary>
    /// Persistent count of successful connects, kept in app settings.
    /// </summary>
    private static void CountSuccessfulConnection() =>
        AppSettings.Set("successfulConnections", AppSettings.GetInt("successfulConnections") + 1);
}
