/*
 * A premium licence as the licence server confirmed it: the code and the period it runs. It is
 * active until it expires (one with no expiry does not). MaskedCode shows only the code's last
 * group, for the account page.
 */
using System.Text.Json.Serialization;

namespace VelviRix.App.Core;

public sealed class License
{
    /// <summary>The normalised code: lower-case letters and digits, no separators.</summary>
    public string Code { get; set; } = "";

    public DateTimeOffset? Start { get; set; }

    public DateTimeOffset? Expire { get; set; }

    [JsonIgnore]
    public bool IsActive => Expire is not { } end || end > DateTimeOffset.UtcNow;

    /// <summary>Whole days left, a started day counting as one; 0 once expired or without an expiry.</summary>
    [JsonIgnore]
    public int DaysRemaining => Expire is { } end
        ? (int)Math.Max(0, Math.Ceiling((end - DateTimeOffset.UtcNow).TotalDays))
        : 0;

    /// <summary>"abcd1234efgh5678" shows as "••••-••••-••••-5678".</summary>
    [JsonIgnore]
    public string MaskedCode => string.Join("-", Enumerable.Range(0, (Code.Length + 3) / 4)
        .Select(i => Code.Substring(i * 4, Math.Min(4, Code.Length - i * 4)))
        .Select((part, i) => i == (Code.Length + 3) / 4 - 1 ? part : new string('•', part.Length)));
}
