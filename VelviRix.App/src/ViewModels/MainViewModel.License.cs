/*
 * Presents the premium licence held by Premium and handles activating it and removing it from this
 * device. Display properties format the code, dates, remaining time and the fraction still left.
 * OnPremiumChanged raises them all whenever the store changes and then applies the consequences.
 * Gaining premium enforces a premium location, prefetches and loads locations. Losing it switches
 * auto-connect off and disconnects any tunnel. Activation reports success, rejection and network
 * failure as separate results.
 */
namespace VelviRix.App.ViewModels;

using Avalonia.Media.Imaging;
using VelviRix.App.Core;
using VelviRix.Shared;
using System.ComponentModel;

public sealed partial class MainViewModel
{
    /// <summary>
    /// Rejected covers codes that fail normalisation or are refused; NetworkError covers any other
    /// failure.
    /// </summary>
    public enum ActivationResult
    {
        Success,
        Rejected,
        NetworkError
    }

    public bool IsPremium => Premium.IsPremium;

    public bool IsNotPremium => !IsPremium;

    public string LicenseCodeText => Premium.License?.MaskedCode ?? "";

    public string LicenseExpireText => Premium.License?.Expire?.ToLocalTime().ToString("g") ?? "";

    public string LicenseStartText => Premium.License?.Start?.ToLocalTime().ToString("g") ?? "";

    public bool HasLicenseStart => LicenseStartText.Length > 0;

    public string LicenseCodeFull => Premium.License is { } l ? FormatCode(l.Code) : "";

    public string LicenseTimeLeftText =>
        Premium.License?.Expire is { } e
            ? Loc.Format("time_left %@", RemainingTime.Text(e)) : "";

    /// <summary>
    /// Share of the licence period still left, from 0 to 1: a 30-day licence with 12 days left
    /// gives 0.4. With no expiry it is 0; with no start, or one not before the expiry, it is 1 if
    /// active and 0 otherwise.
    /// </summary>
    public double LicenseFraction
    {
        get
        {
            var l = Premium.License;
            if (l?.Expire is not { } end) return 0;
            if (l.Start is not { } start || end <= start)
                return l.IsActive ? 1 : 0;
            var remaining = (end - DateTimeOffset.UtcNow).TotalSeconds;
            return Math.Clamp(remaining / (end - start).TotalSeconds, 0, 1);
        }
    }

    /// <summary>
    /// Lower-cases the code, keeps only letters and digits and groups them by four from the left.
    /// "ABCD-EFGH-IJ" gives raw "abcdefghij" (10 chars), (10+3)/4 = 3 groups, so "abcd-efgh-ij"; an
    /// empty code gives "".
    /// </summary>
    public static string FormatCode(string code)
    {
        var raw = new string(code.ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
        return string.Join("-",
            Enumerable.Range(0, (raw.Length + 3) / 4)
                .Select(i => raw.Substring(i * 4, Math.Min(4, raw.Length - i * 4))));
    }

    /// <summary>
    /// Both depend on the current time, so they change without any licence change and are raised
    /// only here and in OnPremiumChanged.
    /// </summary>
    public void RefreshLicenseTime() =>
        RaiseMany(nameof(LicenseTimeLeftText), nameof(LicenseFraction));

    public string LicenseDaysText =>
        Premium.License is { } l ? Loc.Format("days_left %lld", l.DaysRemaining) : "";

    public string PlanText => IsPremium ? Loc.Get("plan_premium") : Loc.Get("go_premium");

    public string PremiumNotice
    {
        get => _premiumNotice;
        set { if (Set(ref _premiumNotice, value)) Raise(nameof(HasPremiumNotice)); }
    }

    private string _premiumNotice;

    public bool HasPremiumNotice => !string.IsNullOrEmpty(PremiumNotice);

    public bool IsActivating
    {
        get => _isActivating;
        private set { if (Set(ref _isActivating, value)) Raise(nameof(IsNotActivating)); }
    }

    public bool IsNotActivating => !IsActivating;

    private bool _isActivating;

    public async Task<string> ActivateLicenseAsync(string code)
        => (await TryActivateLicenseAsync(code)).Error;

    public async Task<(ActivationResult Result, string Error)> TryActivateLicenseAsync(string code)
    {
        string normalized;
        try
        {
            // Normalisation errors are returned as Rejected before any network call and before
            // IsActivating is set.
            normalized = LicenseClient.NormalizedCode(code);
        }
        catch (LicenseException ex)
        {
            return (ActivationResult.Rejected, ex.Message);
        }

        IsActivating = true;
        try
        {
            await Premium.ActivateAsync(normalized);
            return (ActivationResult.Success, null);
        }
        catch (LicenseException ex)
        {
            return (ActivationResult.Rejected, ex.Message);
        }
        catch
        {
            // Any failure other than a licence error is reported as a network error with a fixed
            // message.
            return (ActivationResult.NetworkError, Loc.Get("activate_network"));
        }
        finally
        {
            IsActivating = false;
        }
    }

    /// <summary>
    /// Returns null on success or a localised message on any failure.
    /// </summary>
    public async Task<string> RemoveLicenseFromDeviceAsync()
    {
        try
        {
            await Premium.RemoveFromDeviceAsync();
            return null;
        }
        catch
        {
            return Loc.Get("remove_device_failed");
        }
    }

    private void OnPremiumChanged()
    {
        // KillSwitch and AutoConnect are included because their getters combine the saved flag
        // with IsPremium.
        RaiseMany(nameof(IsPremium), nameof(IsNotPremium), nameof(LicenseCodeText),
                  nameof(LicenseExpireText), nameof(LicenseDaysText), nameof(PlanText), nameof(KillSwitch),
                  nameof(LicenseStartText), nameof(HasLicenseStart), nameof(LicenseCodeFull),
                  nameof(LicenseTimeLeftText), nameof(LicenseFraction));

        if (IsPremium)
        {
            if (_servers.EnforcePremiumLocation()) RaiseSelection();
            _ = PrefetchLinksAsync();
            // Locations are reloaded only once Ready and only when none are loaded.
            if (Phase == AppPhase.Ready && _servers.Groups.Count == 0)
                _ = LoadLocationsAsync();
        }
        else if (_autoConnect)
        {
            // Losing premium turns auto-connect off in the saved setting too, and cancels a
            // pending retry.
            _autoConnect = false;
            AutoConnectState.Enabled = false;
            _retryTimer.Stop();
        }
        Raise(nameof(AutoConnect));

        if (!IsPremium && (IsConnected || IsBusy))
        {
            // Any tunnel is stopped without setting the auto-connect pause flag, and the account
            // page is requested.
            _ = DisconnectAsync(pauseAutoConnect: false);
            PremiumNotice = Loc.Get("connect_requires_premium_linux");
            NavigationRequested?.Invoke(AppPage.Account);
        }

    }
}
