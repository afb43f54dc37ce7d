/*
 * Holds settings that are saved as soon as they change: notifications, kill switch, launch at
 * login and automatic speed tests. It also covers the saved theme, licence expiry notices and the
 * service repair action. Licence notices are deduplicated through a saved "licenseNoticeSent"
 * value made of the expiry time plus a stage. Each licence expiry therefore gets at most one
 * ending-soon notice and one ended notice, even across restarts. FixServiceAsync runs the repair
 * and then polls the service again to decide whether to report a failure.
 */
namespace VelviRix.App.ViewModels;

using VelviRix.App.Core;
using VelviRix.Shared;
using System.Linq;

public sealed partial class MainViewModel
{
    /// <summary>
    /// Takes the first 14 items, recommended ones first, as name, item and selected flag.
    /// </summary>
    public IReadOnlyList<(string Name, LocationItem Item, bool Selected)> QuickLocations =>
        RecommendedItems.Concat(AllItems).Take(14)
            .Select(item => (item.Name, item, item.IsSelected)).ToList();

    private bool _notifications;

    public bool NotificationsEnabled
    {
        get => _notifications;
        set
        {
            if (!Set(ref _notifications, value)) return;
            Notifications.Enabled = value;
            // Turning notifications off also removes a connection notification already shown.
            if (!value) Notifications.ClearConnection();
        }
    }

    private void CheckLicenseNotices()
    {
        if (Premium.License?.Expire is not { } expire) return;
        // The key is the expiry in Unix seconds, so a renewed licence with a new expiry gets fresh
        // notices.
        var key = expire.ToUnixTimeSeconds().ToString();
        var sent = AppSettings.GetString("licenseNoticeSent") ?? "";
        var remaining = expire - DateTimeOffset.UtcNow;

        if (remaining <= TimeSpan.Zero)
        {
            if (sent != key + "|ended")
            {
                AppSettings.Set("licenseNoticeSent", key + "|ended");
                Notifications.LicenseEnded();
            }
            // Once expired, the licence is revalidated with force on each check while IsPremium is
            // false.
            if (!Premium.IsPremium) _ = Premium.RevalidateAsync(force: true);
        }
        else if (remaining <= TimeSpan.FromDays(3) && sent != key + "|soon" && sent != key + "|ended")
        {
            AppSettings.Set("licenseNoticeSent", key + "|soon");
            Notifications.LicenseEndingSoon(RemainingTime.Text(expire));
        }
    }

    private bool _killSwitch;

    public bool KillSwitch
    {
        // The saved choice survives losing premium but reads as off until premium returns.
        get => _killSwitch && IsPremium;
        set
        {
            if (_killSwitch == value) return;
            _killSwitch = value;
            AppSettings.Set("killSwitch", value);
            Raise(nameof(KillSwitch));
            // A running tunnel is rebuilt so the service receives the new kill-switch flag.
            _ = ReconnectIfActiveAsync();
        }
    }

    private bool KillSwitchActive => KillSwitch;

    private bool _launchAtLogin;

    public bool LaunchAtLogin
    {
        get => _launchAtLogin;
        set
        {
            StartupManager.SetEnabled(value);
            // The value is read back from StartupManager, so the property shows the state that
            // actually took effect.
            Set(ref _launchAtLogin, StartupManager.IsEnabled);
        }
    }

    private bool _autoSpeedTest;

    public bool AutoSpeedTest
    {
        get => _autoSpeedTest;
        set { if (Set(ref _autoSpeedTest, value)) AppSettings.Set("autoSpeedTest", value); }
    }

    public string AppVersionText => AppInfo.Version;

    /// <summary>
    /// A missing or unknown saved mode falls back to the default theme.
    /// </summary>
    public static Avalonia.Styling.ThemeVariant SavedTheme => AppSettings.GetString("appearanceMode") switch
    {
        "light" => Avalonia.Styling.ThemeVariant.Light,
        "dark" => Avalonia.Styling.ThemeVariant.Dark,
        _ => Avalonia.Styling.ThemeVariant.Default,
    };

    public bool CanFixService => ServiceSetup.CanFix;

    private bool _fixingService;

    public bool IsFixingService
    {
        get => _fixingService;
        private set => Set(ref _fixingService, value);
    }


    public async Task FixServiceAsync()
    {
        // Waits 1.5 s after the repair and then polls. An error message appears only when FixAsync
        // returned false and the poll still finds the service unavailable.
        if (IsFixingService) return;
        IsFixingService = true;
        try
        {
            var starting = await ServiceSetup.FixAsync();
            await Task.Delay(1500);
            await PollStatusAsync();

            if (!starting && ServiceUnavailable)
                MessageRequested?.Invoke(Loc.Get("service_start"), Loc.Get("service_start_failed"));
        }
        finally
        {
            IsFixingService = false;
            // Raised after every attempt so the view re-reads ServiceSetup.CanFix.
            Raise(nameof(CanFixService));
        }
    }
}
