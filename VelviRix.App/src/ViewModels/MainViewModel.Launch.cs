/*
 * Runs the startup sequence behind the splash and sets Phase; each change raises the four phase
 * flags the views bind to. StartAsync starts status polling and stops at Offline when there is no
 * network and no tunnel. It then selects an API host, revalidates the licence, gets a token and
 * fetches remote config, keeping the splash up at least five seconds. If the config requires an
 * update it stops at UpdateRequired. Only at Ready does it load locations, show an announcement,
 * start licence checks and run a queued system command or an auto-connect.
 */
namespace VelviRix.App.ViewModels;

using VelviRix.App.Core;
using VelviRix.Shared;
using System.Net.NetworkInformation;

public enum AppPhase
{
    Launching,
    Ready,
    Offline,
    UpdateRequired
}

public sealed partial class MainViewModel
{
    private static readonly TimeSpan MinimumSplash = TimeSpan.FromSeconds(5);

    private readonly ServerStore _servers = new ServerStore();
    private readonly SpeedTestService _speed = new SpeedTestService();

    private readonly LatencyStore _latency = new LatencyStore();
    private string _pingText = "—", _downloadText = "—", _uploadText = "—", _speedStatus = "";
    private string _speedHeadline = "—";

    private RemoteConfig _remoteConfig;

    public AppPhase Phase
    {
        get => _phase;
        private set
        {
            if (Set(ref _phase, value))
                RaiseMany(nameof(IsLaunching), nameof(IsOffline), nameof(IsUpdateRequired), nameof(IsReady));
        }
    }

    public bool IsLaunching => Phase == AppPhase.Launching;

    public bool IsOffline => Phase == AppPhase.Offline;

    public bool IsUpdateRequired => Phase == AppPhase.UpdateRequired;

    public bool IsReady => Phase == AppPhase.Ready;

    public bool HasNewerVersion => _remoteConfig?.HasNewerVersion == true;

    public async Task StartAsync(bool showSplash)
    {
        // Does nothing once Ready; an Offline or UpdateRequired launch can run again.
        if (Phase == AppPhase.Ready) return;

        Phase = AppPhase.Launching;
        var started = DateTimeOffset.UtcNow;

        _statusTimer.Start();
        // Status is read before the network check, so an already running tunnel counts as online.
        await PollStatusAsync();

        if (!NetworkInterface.GetIsNetworkAvailable() && !IsConnected)
        {
            Phase = AppPhase.Offline;
            return;
        }

        await ApiClient.Shared.SelectHostAsync();
        await Premium.RevalidateAsync(force: true);

        try
        {
            // Token failures are ignored and startup continues.
            await ApiClient.Shared.EnsureAccessTokenAsync();
        }
        catch
        {
        }
        // EnforcePremiumLocation returns true when it changed the selection, which is then raised
        // again.
        if (_servers.EnforcePremiumLocation()) RaiseSelection();

        try
        {
            // A failed fetch leaves null, which passes the update check and shows no announcement.
            _remoteConfig = await new RemoteConfigService().FetchAsync();
        }
        catch
        {
            _remoteConfig = null;
        }
        Raise(nameof(HasNewerVersion));

        if (showSplash)
        {
            // For example, if the steps above took 2 s, the splash stays 3 s more; past 5 s there
            // is no wait.
            var left = MinimumSplash - (DateTimeOffset.UtcNow - started);
            if (left > TimeSpan.Zero) await Task.Delay(left);
        }

        if (_remoteConfig?.RequiresUpdate == true)
        {
            Phase = AppPhase.UpdateRequired;
            return;
        }

        Phase = AppPhase.Ready;
        // Not awaited, so Ready shows at once while locations load.
        _ = LoadLocationsAsync();
        if (_remoteConfig?.Announcement is var (ancTitle, ancMessage))
            MessageRequested?.Invoke(ancTitle, ancMessage);

        AnnouncementsStore.Shared.RefreshAsync(_remoteConfig?.AnnouncementsEnabled == true);

        _licenseTimer.Start();
        CheckLicenseNotices();

        // A command that arrived before Ready takes precedence over auto-connect.
        if (_pendingCommand is { } queued)
        {
            _pendingCommand = null;
            await RunSystemCommandAsync(queued);
        }
        else if (AutoConnectActive && !IsConnected && !IsBusy)
        {
            Log.Write("auto-connect: app started");
            await ConnectAsync(ConnectOrigin.Auto);
        }
    }

    public void RefreshTexts()
    {
        RaiseStatus();
        RaiseMany(nameof(LicenseDaysText), nameof(PlanText), nameof(SpeedButtonText), nameof(SelectedName));
        // A premium notice already shown is looked up again through Loc so its text is refreshed.
        if (!IsPremium && HasPremiumNotice)
            PremiumNotice = Loc.Get("connect_requires_premium_linux");
        RebuildLocationItems();
    }

    public void RequestNavigation(AppPage page) => NavigationRequested?.Invoke(page);

    public void RetryLaunch() => _ = StartAsync(showSplash: false);

    public void OnActivated()
    {
        // Revalidates without forcing. Configs are prefetched again when none are cached or the
        // cache is older than ConfigCacheLifetime.
        Premium.RevalidateAsync(force: false);
        if (_configCache is not { } cache ||
            DateTimeOffset.UtcNow - cache.at > ConfigCacheLifetime)
            _ = PrefetchLinksAsync();
    }

    /// <summary>
    /// Only the status poll is stopped.
    /// </summary>
    public void Shutdown() => _statusTimer.Stop();
}
