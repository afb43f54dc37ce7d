/*
 * The licence server's side of premium, reached through the provider's API: activate a code on this
 * device, recheck it, remove it from this device. Each reply is "m" ("ok" or the server's reason)
 * and, for a licence it vouches for, "d" with the licence and a fresh access token that carries
 * premium. A refusal is thrown as System.ComponentModel.LicenseException with the server's reason.
 * NormalizedCode rejects an empty or malformed code before any request.
 */
using System.ComponentModel;
using System.Text.Json;

namespace VelviRix.App.Core;

public static class LicenseClient
{
    /// <summary>Letters and digits of a code; its separators and spaces carry nothing.</summary>
    private const int CodeLength = 16;

    /// <summary>"ABCD-1234 efgh-5678" gives "abcd1234efgh5678".</summary>
    public static string NormalizedCode(string code)
    {
        var raw = new string((code ?? "").Where(c => !char.IsWhiteSpace(c) && c != '-').ToArray()).ToLowerInvariant();
        if (raw.Length == 0)
            throw new LicenseException(typeof(License), null, Loc.Get("activate_empty"));
        if (raw.Length != CodeLength || !raw.All(char.IsAsciiLetterOrDigit))
            throw new LicenseException(typeof(License), null, Loc.Get("activate_invalid"));
        return raw;
    }

    internal static Task<License> ActivateAsync(string code) => AskAsync("/license/activate", code);

    internal static Task<License> CheckAsync(string code) => AskAsync("/license/check", code);

    internal static async Task RemoveAsync(string code)
    {
        using var doc = JsonDocument.Parse(await ApiClient.Shared.SendDataAsync("/license/remove", Body(code)));
        Confirm(doc.RootElement);
    }

    private static Dictionary<string, object?> Body(string code) =>
        new() { ["code"] = code, ["device"] = ApiClient.DeviceId };

    private static async Task<License> AskAsync(string path, string code)
    {
        using var doc = JsonDocument.Parse(await ApiClient.Shared.SendDataAsync(path, Body(code)));
        var root = doc.RootElement;
        Confirm(root);
        if (!root.TryGetProperty("d", out var d) || d.ValueKind != JsonValueKind.Object
            || d.Deserialize<License>(ApiClient.Json) is not { } license)
            throw ApiException.InvalidResponse();
        if (d.TryGetProperty("token", out var token) && token.GetString() is { Length: > 0 } text)
            ApiClient.Shared.Adopt(text);
        return license;
    }

    /// <summary>Throws the server's reason unless "m" is "ok".</summary>
    private static void Confirm(JsonElement root)
    {
        var message = root.TryGetProperty("m", out var m) ? m.GetString() ?? "" : "";
        if (!string.Equals(message, "ok", StringComparison.OrdinalIgnoreCase))
            throw new LicenseException(typeof(License), null, message);
    }
}
