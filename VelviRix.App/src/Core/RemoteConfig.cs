/*
 * Holds the server's update and announcement settings and derives from them whether this build
 * must update and what to announce. RemoteConfigService fetches them with a signed request whose
 * reply carries the settings as a JSON string, which is parsed a second time. Version comparisons
 * go through IsNewer against AppInfo.Version.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace VelviRix.App.Core;

/// What the server decides about this build of the app - whether an update is
/// required, and an announcement to show.
public sealed class RemoteConfig
{
    // The server's values are read as strings.
    public string? AppVersion { get; set; }

    // Compared as text with "true"; anything else, an absent value included,
    // leaves the check switched off.
    public string? ForceUpdate { get; set; }

    /// <summary>
    /// Like ForceUpdate, only the exact text "true" counts.
    /// </summary>
    public string? ShowDialog { get; set; }

    public string? DialogTitle { get; set; }

    public string? DialogDesc { get; set; }

    /// <summary>
    /// Kept as a raw element so that a boolean, a number and a string all deserialize;
    /// AnnouncementsEnabled interprets it.
    /// </summary>
    public JsonElement? AllowUpdateAnnouncements { get; set; }

    /// Only an explicit `true` - or a non-zero number, or the text "true" or
    /// "1" from a server that reports a flag another way - switches it on.
    /// Absent, or anything else, is off.
    public bool AnnouncementsEnabled => AllowUpdateAnnouncements is { } v && v.ValueKind switch
        {
            JsonValueKind.Number => v.TryGetDouble(out var d) && d != 0,
            JsonValueKind.String => v.GetString()?.Trim().ToLowerInvariant() is "true" or "1",
            JsonValueKind.True => true,
            _ => false,
        };

    /// <summary>
    /// Needs the exact "true" and a non-empty title; a missing description becomes an empty string.
    /// </summary>
    public (string Title, string Description)? Announcement =>
        ShowDialog == "true" && !string.IsNullOrEmpty(DialogTitle)
            ? (DialogTitle!, DialogDesc ?? "")
            : null;

    /// The server's switch, but only where the version it names is ahead of
    /// this build - a switch left on for an older version does not apply here.
    public bool RequiresUpdate =>
        ForceUpdate == "true" && AppVersion is { } version && IsNewer(version, AppInfo.Version);

    /// Whether `AppVersion` names something actually ahead of this build.
    public bool HasNewerVersion => AppVersion is { } version && IsNewer(version, AppInfo.Version);

    /// Component by component, numerically - "2.0.10" is not behind "2.0.9", as
    /// it would be as a string.
    public static bool IsNewer(string lhs, string rhs)
    {
        // "2.0.10" against "2.0.9" first differs at the third part, where 10 > 9, so it is newer.
        // "1.2" against "1.2.0" pads the missing part with 0 and, equal throughout, is not newer.
        var a = Parts(lhs);
        var b = Parts(rhs);

        for (var i = 0; i < Math.Max(a.Length, b.Length); i++)
        {
            var x = i < a.Length ? a[i] : 0;
            var y = i < b.Length ? b[i] : 0;
            if (x != y)
            {
                return x > y;
            }
        }
        return false;
    }

    /// <summary>
    /// Each part contributes its leading digits, so "3-beta" counts as 3, and "rc1" or an empty
    /// part counts as 0.
    /// </summary>
    internal static int[] Parts(string v) =>
        v.Split('.').Select(p => int.TryParse(new string(
            p.TakeWhile(char.IsDigit).ToArray()), out var n) ? n : 0).ToArray();
}

/// Fetches the server's configuration for this build - a signed request whose
/// reply carries the configuration as JSON.
public sealed class RemoteConfigService
{
    public async Task<RemoteConfig?> FetchAsync()
    {
        // The token is secured first because the request is signed.
        await ApiClient.Shared.EnsureAccessTokenAsync();
        var envelope = await ApiClient.Shared.SendAsync<Envelope<string>>(
            "/config/get", new Dictionary<string, object?>(), signed: true);

        // An empty payload gives null; malformed JSON inside it throws from the deserializer to
        // the caller.
        return string.IsNullOrEmpty(envelope.D)
            ? null
            : JsonSerializer.Deserialize<RemoteConfig>(envelope.D!, ApiClient.Json);
    }
}
