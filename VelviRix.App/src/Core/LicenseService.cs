/*
 * Keeps the licence this device holds in the settings and turns the licence server's answers
 * into what PremiumStore acts on. Only a licence the server vouched for is stored; a recheck the
 * server refuses is Revoked, one that never got an answer Unknown.
 */
using System.ComponentModel;
using System.Text.Json;

namespace VelviRix.App.Core;

public sealed class LicenseService
{
    private const string Key = "license";

    /// <summary>The stored licence; null when none is stored or the entry is unreadable.</summary>
    public static License? Stored
    {
        get
        {
            try
            {
                return JsonSerializer.Deserialize<License>(AppSettings.GetString(Key) ?? "");
            }
            catch (JsonException)
            {
                return null;
            }
        }
    }

    public static void Clear() => AppSettings.Remove(Key);

    /// <summary>Throws LicenseException when the server refuses the code.</summary>
    public async Task<License> ActivateAsync(string code)
    {
        var license = await LicenseClient.ActivateAsync(code);
        AppSettings.Set(Key, JsonSerializer.Serialize(license));
        return license;
    }

    public async Task<(LicenseCheck, License?)> RecheckAsync(string code)
    {
        try
        {
            var license = await LicenseClient.CheckAsync(code);
            AppSettings.Set(Key, JsonSerializer.Serialize(license));
            return (LicenseCheck.Valid, license);
        }
        catch (LicenseException)
        {
            return (LicenseCheck.Revoked, null);
        }
        catch
        {
            return (LicenseCheck.Unknown, null);
        }
    }

    public Task RemoveThisDeviceAsync(string code) => LicenseClient.RemoveAsync(code);
}
