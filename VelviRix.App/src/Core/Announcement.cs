/*
 * Models one server notice and turns its loosely typed JSON into typed fields. FromJson reads each
 * key through tolerant helpers that accept strings, numbers or booleans, and it rejects an entry
 * only when the entry has no integer id. Derived read-only properties map the raw level and action
 * words to enums and parse the timestamp. They are excluded from serialization, so the stored file
 * holds only raw fields. Compare, Copy and SameContent are what the store uses to sort its list,
 * replace items in it and detect changes.
 */
using System.Globalization;
using System.Text.Json.Serialization;

namespace VelviRix.App.Core
{
    /// <summary>A single notice published by the VelviRix server.</summary>
    public sealed class Announcement
    {
        public enum LevelKind { Description, Important, Info, Warning, Danger }

        /// <summary>What the optional button shown under the message does.</summary>
        public enum ActionKind { Link, InApp, Specific, None }

        public int Id { get; set; }

        public int AppId { get; set; }

        /// <summary>Shown as the pinned item until closed or read.</summary>
        public bool IsPinned { get; set; }

        public bool IsImportant { get; set; }

        public bool OpenInApp { get; set; }

        public bool HasButton { get; set; }

        /// <remarks>When set, the include, exclude and version filters are skipped.</remarks>
        public bool ForAll { get; set; }

        public bool Read { get; set; }

        /// <remarks>Hides the pinned item without marking it as read.</remarks>
        public bool PinnedClosed { get; set; }

        /// <summary>The raw <c>level</c> string the server sends (<c>desc</c>/<c>important</c>/<c>info</c>/<c>warning</c>/<c>danger</c>).</summary>
        public string Level { get; set; } = "";

        public string Action { get; set; } = "";

        public string Title { get; set; } = "";

        public string Description { get; set; } = "";

        public string ButtonLabel { get; set; } = "";

        /// <summary>A full path such as <c>velvirix://help</c>; the part after the scheme names the destination.</summary>
        public string Url { get; set; } = "";

        /// <summary>A country code that should never see this item, optionally joined with a connection type, e.g. <c>ir_vpn</c>.</summary>
        public string Exclude { get; set; } = "";

        /// <summary>If set, the item is shown only where this condition matches.</summary>
        public string Include { get; set; } = "";

        /// <summary>When the server published the item, as <c>yyyy-MM-dd'T'HH:mm:ss'Z'</c>.</summary>
        public string Timestamp { get; set; } = "";

        /// <summary>How long the item stays relevant after <see cref="Timestamp"/>; <c>"0"</c> or blank means forever.</summary>
        public string ExpireSeconds { get; set; } = "";

        public string FilteredDate { get; set; } = "";

        /// <remarks>Comma-separated app versions the item is meant for.</remarks>
        public string FilteredVersion { get; set; } = "";

        /// <summary>
        /// Any unrecognised level falls back to Info, including "info" itself and an empty string.
        /// </summary>
        [JsonIgnore]
        public LevelKind LevelType => Level switch
        {
            "desc" => LevelKind.Description,
            "important" => LevelKind.Important,
            "warning" => LevelKind.Warning,
            "danger" => LevelKind.Danger,
            _ => LevelKind.Info,
        };

        /// <summary>
        /// The server word "activity" maps to InApp and "info" maps to Specific. Anything else,
        /// blank included, means no action.
        /// </summary>
        [JsonIgnore]
        public ActionKind ActionType => Action switch
        {
            "link" => ActionKind.Link,
            "activity" => ActionKind.InApp,
            "info" => ActionKind.Specific,
            _ => ActionKind.None,
        };

        /// <summary>
        /// Null when Timestamp is blank or matches neither accepted format.
        /// </summary>
        [JsonIgnore]
        public DateTimeOffset? Date => ParseDate(Timestamp);

        /// <summary>
        /// Example: "3600" is expirable, while "" and "0" are not. A value such as "0.0" still
        /// counts as expirable.
        /// </summary>
        [JsonIgnore]
        public bool IsExpirable => ExpireSeconds.Length > 0 && ExpireSeconds != "0";

        /// <summary>Strict comparison: an item exactly at the boundary is not yet expired.</summary>
        public bool IsExpired(DateTimeOffset? now = null)
        {
            // An item without a readable date, or one that never expires, is never reported as
            // expired.
            if (!IsExpirable || Date is not DateTimeOffset date) return false;
            // ExpireSeconds comes from Str, so a JSON number arrives as its raw text, and values
            // such as "3600" or "1.5e3" parse. A non-numeric value makes the item never expire.
            // Example: with "3600", the item expires only once now is more than one hour past
            // Date.
            if (!double.TryParse(ExpireSeconds.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double seconds)) return false;
            return (now ?? DateTimeOffset.UtcNow) > date.AddSeconds(seconds);
        }

        public static Announcement? FromJson(System.Text.Json.JsonElement json)
        {
            if (json.ValueKind != System.Text.Json.JsonValueKind.Object) return null;
            // Int parses the text that Str returns, so "id": 42 and "id": "42" both work. A
            // missing id, 4.5 or a non-numeric string makes the whole entry null, and the store
            // drops it.
            if (Int(json, "id") is not int id) return null;

            // Read and PinnedClosed are not taken from the server. They start false, and the store
            // carries the local values over when it merges.
            return new Announcement
            {
                Id = id,
                AppId = Int(json, "appId") ?? 0,
                IsPinned = Bool(json, "isPinned"),
                IsImportant = Bool(json, "isImportant"),
                Level = Str(json, "level"),
                Action = Str(json, "action"),
                OpenInApp = Bool(json, "openInApp"),
                Title = Str(json, "title"),
                Description = Str(json, "description"),
                HasButton = Bool(json, "hasButton"),
                ButtonLabel = Str(json, "button"),
                Url = Str(json, "url"),
                ForAll = Bool(json, "forAll"),
                Exclude = Str(json, "exclude"),
                Include = Str(json, "include"),
                Timestamp = Str(json, "timestamp"),
                ExpireSeconds = Str(json, "expire"),
                FilteredDate = Str(json, "filteredDate"),
                FilteredVersion = Str(json, "filteredVersion"),
            };
        }

        /// <summary>
        /// The message we show the very first time this app is seen. It is stamped with the moment of that first run
        /// and never expires (<see cref="ExpireSeconds"/> = "0").
        /// </summary>
        public static Announcement Welcome(string timestamp) => new()
        {
            Id = 1,
            AppId = AnnouncementsStore.AppId,
            Level = "desc",
            Action = "none",
            Title = Loc.Get("announcement_welcome_title"),
            Description = Loc.Get("announcement_welcome_desc"),
            ForAll = true,
            Timestamp = timestamp,
            ExpireSeconds = "0",
        };

        /// <summary>
        /// Both forms are UTC with a literal Z. FormatUtc writes the first form, so its output
        /// parses back through ParseDate.
        /// </summary>
        private static readonly string[] Formats = ["yyyy-MM-dd'T'HH:mm:ss'Z'", "yyyy-MM-dd'T'HH:mm:ss.fff'Z'"];

        /// <summary>
        /// AssumeUniversal together with AdjustToUniversal yields a zero offset. Any other layout,
        /// blank text included, gives null.
        /// </summary>
        public static DateTimeOffset? ParseDate(string text) =>
            DateTimeOffset.TryParseExact(text, Formats, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var date) ? date : null;

        /// <summary>
        /// Milliseconds are dropped, because this format has no field for them.
        /// </summary>
        public static string FormatUtc(DateTimeOffset date) => date.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

        /// <summary>Welcome (id 1) is not part of the server list, so it must never be allowed to outrank a real item by date.</summary>
        public static int Compare(Announcement a, Announcement b)
        {
            // Example: if a is the welcome (id 1) and b is id 5, the method returns 1 and the
            // welcome sorts after b, whatever their dates.
            if (a.Id == 1 && b.Id != 1) return 1;
            if (b.Id == 1 && a.Id != 1) return -1;
            // The arguments are swapped so that the newest item comes first. A missing date counts
            // as MinValue, so undated items sort after dated ones. Example: if b is newer than a,
            // the result is positive and a goes after b.
            return (b.Date ?? DateTimeOffset.MinValue).CompareTo(a.Date ?? DateTimeOffset.MinValue);
        }

        /// <summary>
        /// MemberwiseClone is enough here because every member is a value type or a string.
        /// Changing a flag on the copy therefore leaves the original untouched.
        /// </summary>
        public Announcement Copy() => (Announcement)MemberwiseClone();

        /// <summary>True when both items serialize to the same content.</summary>
        public bool SameContent(Announcement other) =>
            System.Text.Json.JsonSerializer.Serialize(this) == System.Text.Json.JsonSerializer.Serialize(other);

        // MARK: - JSON helpers

        /// <summary>Accepts a boolean, a number or a string; a missing key means false.</summary>
        private static bool Bool(System.Text.Json.JsonElement obj, string key)
        {
            // Example: 0.5 is true, and "TRUE" and "1" are true. "yes", null, an object and an
            // array are all false.
            if (!obj.TryGetProperty(key, out var value)) return false;
            return value.ValueKind switch
            {
                System.Text.Json.JsonValueKind.True => true,
                System.Text.Json.JsonValueKind.False => false,
                System.Text.Json.JsonValueKind.Number => value.TryGetDouble(out double number) && number != 0,
                System.Text.Json.JsonValueKind.String => value.GetString()?.ToLowerInvariant() is "true" or "1",
                _ => false,
            };
        }

        /// <summary>
        /// A number keeps its raw text, so 3600 becomes "3600". A null, a boolean, an object or a
        /// missing key gives an empty string, never null.
        /// </summary>
        private static string Str(System.Text.Json.JsonElement obj, string key) =>
            obj.TryGetProperty(key, out var value)
                ? value.ValueKind switch
                {
                    System.Text.Json.JsonValueKind.String => value.GetString() ?? "",
                    System.Text.Json.JsonValueKind.Number => value.GetRawText(),
                    _ => "",
                }
                : "";

        /// <summary>
        /// Because this goes through Str, quoted and bare integers behave alike. Anything
        /// int.TryParse rejects, including an empty string, gives null.
        /// </summary>
        private static int? Int(System.Text.Json.JsonElement obj, string key) =>
            int.TryParse(Str(obj, key), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) ? value : null;
    }
}
