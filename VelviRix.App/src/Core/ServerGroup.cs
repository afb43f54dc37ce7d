/*
 * Describes a server location group as the server sends it, with every field a string, and derives
 * its tier, numeric id and localized name from those strings. Optimal and Fastest build two fixed
 * groups for the list, and SameAs compares groups by id and name.
 */
using System;
using System.Text.Json.Serialization;

namespace VelviRix.App.Core;

/// A country/region group the user can connect to — returned by `/data/group-by-service`.
///
/// Every property is a JSON `String` on the server — even the IDs and statuses
/// that look numeric. Declared as `string` and converted where needed, rather
/// than guessing at the type and failing later.
public sealed class ServerGroup
{
    /// <summary>
    /// Every field defaults to an empty string, so an absent property reads as "" rather than null.
    /// </summary>
    [JsonPropertyName("groupDesc")] public string GroupDesc { get; set; } = "";
    [JsonPropertyName("groupId")] public string GroupId { get; set; } = "";
    [JsonPropertyName("groupName")] public string GroupName { get; set; } = "";
    [JsonPropertyName("groupStatus")] public string GroupStatus { get; set; } = "";
    /// A flag name, not a path or a URL. Names one of the bundled country flags.
    [JsonPropertyName("image")] public string Image { get; set; } = "";
    [JsonPropertyName("isRewardable")] public string IsRewardable { get; set; } = "";
    /// "4" free, "11" recommended, "5" premium.
    [JsonPropertyName("serviceAccessType")] public string ServiceAccessType { get; set; } = "";

    public enum TierKind { Free, Recommended, Premium, Other }

    /// <summary>
    /// Any other value, an empty one included, maps to Other.
    /// </summary>
    [JsonIgnore]
    public TierKind Tier => ServiceAccessType switch
    {
        "4" => TierKind.Free,
        "11" => TierKind.Recommended,
        "5" => TierKind.Premium,
        _ => TierKind.Other,
    };

    /// <summary>
    /// A non-numeric id, the empty default included, takes the Fastest group's id, 222.
    /// </summary>
    [JsonIgnore]
    public int NumericId => int.TryParse(GroupId, out var n) ? n : Fastest.NumericId;

    /// The label written on the row, localized. Falls back to what the server
    /// sent when a locale has no entry for it, so a country still shows.
    [JsonIgnore]
    public string DisplayName => Loc.Get(GroupName);

    /// The row that picks the best server for where the user actually is.
    public static ServerGroup Optimal => new()
    {
        GroupId = "180",
        GroupName = "Optimal Location",
        GroupStatus = "1",
        Image = "optimized",
        IsRewardable = "0",
        ServiceAccessType = "4", // free
    };

    /// The row for the fastest server, for when the user would rather have it
    /// quick than nearby.
    public static ServerGroup Fastest => new()
    {
        GroupId = "222",
        GroupName = "The Fastest Server",
        GroupStatus = "1",
        Image = "fast",
        IsRewardable = "0",
        ServiceAccessType = "5", // premium
    };

    /// <summary>
    /// Each read of Optimal or Fastest builds a new object, so groups must be compared with this
    /// method rather than by reference. Only the id and name are checked, so the other fields may
    /// differ.
    /// </summary>
    public bool SameAs(ServerGroup other) =>
        GroupId == other.GroupId && GroupName == other.GroupName;
}
