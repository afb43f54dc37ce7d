/*
 * Keeps one premium answer for the app and pushes it into the shared API client. RevalidateAsync
 * asks the service to recheck the stored code at most once a minute unless forced. ActivateAsync
 * and RemoveFromDeviceAsync change the stored license. Every path ends in Sync, which flips
 * PremiumAccess, may start a background token refresh and raises Changed.
 */
using System;
using System.Threading.Tasks;

namespace VelviRix.App.Core;

/// The single source of truth for whether the user has premium.
///
/// The AVD decides what Premium means; this asks it back rather than trusting a
/// flag that could be forged locally. Anything short of a confirmed answer keeps
/// the user exactly where they were - a network outage must not log someone out.
public sealed class PremiumStore
{
    private readonly LicenseService _service = new();
    private DateTimeOffset? _lastCheck;

    private static readonly TimeSpan CheckInterval = TimeSpan.FromSeconds(60);

    /// The license last confirmed by the AVD, or null when none is active.
    public License? License { get; private set; } = LicenseService.Stored;

    /// <summary>
    /// True only when a license is held and its IsActive is true, so a held but inactive license
    /// counts as no premium.
    /// </summary>
    public bool IsPremium => License?.IsActive == true;

    public event Action? Changed;

    public PremiumStore()
    {
        // Premium is decided before it is ever asked. Leaving it at the start-up
        // default would stop the paid servers until the first recheck landed.
        ApiClient.Shared.PremiumAccess = IsPremium;
    }

    public async Task RevalidateAsync(bool force = false)
    {
        // Reads the stored code rather than License, so a code cleared elsewhere is noticed here
        // even while License still holds a value.
        var code = LicenseService.Stored?.Code;
        if (code is null)
        {
            // Only a change is synced, so repeated calls with nothing stored raise Changed once,
            // not on every call.
            if (License is not null) { License = null; Sync(refreshToken: true); }
            return;
        }

        // With a check at 12:00:00, an unforced call at 12:00:40 returns here and one at 12:01:00
        // goes through.
        if (!force && _lastCheck is { } last && DateTimeOffset.UtcNow - last < CheckInterval)
        {
            return;
        }
        // Stamped before the await, so a second call that arrives while this recheck is still
        // running is throttled, even if this recheck then fails.
        _lastCheck = DateTimeOffset.UtcNow;

        var (check, license) = await _service.RecheckAsync(code);

        switch (check)
        {
            // The AVD vouched - adopt what it says. The token already carries
            // this answer, so it is not replaced.
            case LicenseCheck.Valid:
                License = license;
                Sync(refreshToken: false);
                break;

            // If the AVD says the code is no longer valid for this device -
            // removed, or on another - that is the whole of the truth, and it
            // is this that ends the session.
            case LicenseCheck.Revoked:
                LicenseService.Clear();
                License = null;
                Sync(refreshToken: true);
                break;

            // Offline, or a server hiccup. The user's premium is unchanged -
            // erasing it for that would punish them for a failure not theirs.
            default:
                // Falls back to whatever the stored license says, so this case can correct a stale
                // License but never erases the stored one.
                License = LicenseService.Stored;
                Sync(refreshToken: true);
                break;
        }
    }

    public async Task ActivateAsync(string code)
    {
        try
        {
            License = await _service.ActivateAsync(code);
            // Counts as a fresh check, so a RevalidateAsync right after activation is throttled
            // instead of asking again.
            _lastCheck = DateTimeOffset.UtcNow;
            Sync(refreshToken: false);
        }
        catch
        {
            // The activate is what puts this device on the list. When it fails -
            // at the wall, or to the network - it must not be there. But only
            // for the device's sake: nothing elsewhere is revoked by a call that
            // never came, so the user keeps the premium they already had
            if (LicenseService.Stored?.IsActive != true)
            {
                LicenseService.Clear();
            }
            License = LicenseService.Stored;
            Sync();
            throw;
        }
    }

    public async Task RemoveFromDeviceAsync()
    {
        // Prefers the confirmed license's code, then the stored one; with neither there is nothing
        // to remove and no Sync runs.
        var code = License?.Code ?? LicenseService.Stored?.Code;
        if (code is null)
        {
            return;
        }

        try
        {
            await _service.RemoveThisDeviceAsync(code);
        }
        finally
        {
            // Even if the network failed, honour the user's intent to leave.
            LicenseService.Clear();
            License = null;
            Sync();
        }
    }

    /// Everything that depends on premium must move together.
    private void Sync(bool refreshToken = true)
    {
        var premium = IsPremium;

        // The token refresh is tied to an actual change of access; Changed below still fires
        // either way.
        if (ApiClient.Shared.PremiumAccess != premium)
        {
            ApiClient.Shared.PremiumAccess = premium;

            // Fire and forget - the UI updates immediately and the new token
            // catches up a moment later. Awaiting it would stall the change.
            //
            // A re-login only when asked for: a token minted moments ago
            // needs no replacement.
            if (refreshToken)
            {
                _ = Task.Run(async () =>
                {
                    // A failed refresh is swallowed, leaving the previous token in use with
                    // nothing reported to the caller.
                    try { await ApiClient.Shared.RefreshAccessTokenAsync(); } catch { }
                });
            }
        }

        Changed?.Invoke();
    }
}
