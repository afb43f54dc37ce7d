/*
 * Holds the app's notices in memory and in a JSON file, and keeps the two in step through Save.
 * Save sorts with Announcement.Compare, replaces Items, writes the file and raises Changed.
 * RefreshAsync drives updates: it prunes expired items and adds the welcome on first run. It then
 * fetches from the server, merges changed copies of stored items while keeping the local read and
 * closed flags, and appends new items that pass the country, connection and version filters.
 * MarkRead and ClosePinned replace one item with a changed copy instead of editing it in place.
 */
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text.Json;

namespace VelviRix.App.Core
{
    /// <summary>
    /// Announcements, notifications and pinned messages.
    /// </summary>
    public sealed class AnnouncementsStore
    {
        /// <summary>
        /// Only fetched items carrying this app id are merged or added as new. The welcome item is
        /// stamped with it too.
        /// </summary>
        public const int AppId = 14;

        private static readonly string FilePath = Path.Combine(AppSettings.Directory, "announcements.json");

        /// <remarks>Stored in <see cref="AppSettings"/></remarks>
        private const string LastUpdateKey = "announcements_last_update";

        /// <remarks>Stored in <see cref="AppSettings"/></remarks>
        private const string AllowedKey = "allow_update_announcements";

        /// <summary>
        /// Built on first use. The constructor reads the saved permission flag and loads the stored
        /// file once.
        /// </summary>
        public static AnnouncementsStore Shared { get; } = new();

        private AnnouncementsStore()
        {
            Enabled = AppSettings.GetBool(AllowedKey, false);
            Items = Load();
        }

        /// <summary>
        /// Stays set for the whole body of RefreshAsync. A call that arrives while a refresh is
        /// waiting on the server returns at once instead of running a second merge.
        /// </summary>
        private bool _refreshing;

        /// <summary>
        /// Always sorted, because both Load and Save sort with Announcement.Compare. The list is
        /// replaced, never changed in place, so a reader holding the old list keeps a consistent
        /// snapshot.
        /// </summary>
        public IReadOnlyList<Announcement> Items { get; private set; }

        public bool Enabled { get; private set; }

        public event Action? Changed;

        /// <summary>
        /// Counts every stored item, whether or not Enabled is set.
        /// </summary>
        public int UnreadCount => Items.Count(i => !i.Read);

        /// <summary>The pinned item to show, or nothing when none applies.</summary>
        public Announcement? Pinned
        {
            get
            {
                if (!Enabled) return null;
                // Only the newest pinned item is considered. If that one is closed or read, older
                // pinned items are not shown either.
                var pinned = Items.Where(i => i.IsPinned).MaxBy(i => i.Date ?? DateTimeOffset.MinValue);
                if (pinned is null || pinned.PinnedClosed || pinned.Read) return null;

                bool noFilter = pinned.Include.Length == 0 && pinned.Exclude.Length == 0;
                // The item is shown in three cases: it is for everyone or has no filters, its
                // include condition matches, or it has an exclude condition that does not match.
                // Otherwise nothing is pinned.
                if (!(pinned.ForAll || noFilter) &&
                    !(pinned.Include.Length > 0 && Matches(pinned.Include)) &&
                    !(pinned.Exclude.Length > 0 && !Matches(pinned.Exclude))) return null;
                return pinned;
            }
        }

        /// <remarks>When <paramref name="allowed"/> is false, nothing is fetched except on the first run.</remarks>
        public async Task RefreshAsync(bool allowed)
        {
            // The flag is stored before anything else, so the choice persists even when the
            // refresh returns early.
            AppSettings.Set(AllowedKey, allowed);
            if (Enabled != allowed)
            {
                Enabled = allowed;
                Changed?.Invoke();
            }

            // The last-update stamp is written only on first run, so its absence is what marks a
            // first run.
            bool firstRun = string.IsNullOrEmpty(AppSettings.GetString(LastUpdateKey));
            // Example: when updates are not allowed and a stamp is already saved, nothing more
            // happens. On first run the welcome is still added and one fetch is made.
            if (!(allowed || firstRun) || _refreshing) return;

            _refreshing = true;
            try
            {
                // Expired items are pruned before fetching, so they are removed even when the
                // server cannot be reached.
                Save(Items.Where(i => !i.IsExpired()));

                if (firstRun)
                {
                    string started = Announcement.FormatUtc(DateTimeOffset.UtcNow);
                    // The stamp is the same moment as the welcome's timestamp and becomes the
                    // cut-off below. On first run, only items published after it count as new.
                    AppSettings.Set(LastUpdateKey, started);
                    Save(Items.Append(Announcement.Welcome(started)));
                }

                List<Announcement> fetched;
                try
                {
                    fetched = await FetchAsync();
                }
                catch (Exception ex)
                {
                    Log.Write($"announcements: {ex.Message}");
                    // A failed fetch is logged and the refresh ends. The pruning and the welcome
                    // that were already saved stay in place.
                    return;
                }
                if (fetched.Count == 0) return;

                // If the server repeats an id, the first entry with that id wins.
                var fresh = fetched.Where(f => f.AppId == AppId).GroupBy(f => f.Id).ToDictionary(g => g.Key, g => g.First());
                var merged = Items.Select(local =>
                {
                    // Stored items the server no longer lists are kept as they are, and they leave
                    // only once they expire.
                    if (!fresh.TryGetValue(local.Id, out var updated)) return local;
                    var copy = updated.Copy();
                    copy.Read = local.Read;
                    copy.PinnedClosed = local.PinnedClosed;
                    return copy;
                }).ToList();

                merged = merged.Where(i => !i.IsExpired()).ToList();
                // Saving, and with it the file write and the Changed event, happens only when the
                // merge changed something. The merged list keeps the order of Items, so Zip pairs
                // each item with its earlier version. A length change caused by pruning is caught
                // by the count check first.
                if (merged.Count != Items.Count || merged.Zip(Items).Any(p => !p.First.SameContent(p.Second)))
                {
                    Save(merged);
                }

                // Compare puts the newest item first, so the first entry after sorting is this
                // app's newest pinned item.
                var pinned = fetched.Where(f => f.AppId == AppId && f.IsPinned).ToList();
                pinned.Sort(Announcement.Compare);
                var newestPinned = pinned.FirstOrDefault();

                // The newest pinned item comes first; any other new pinned item arrives already closed.
                var news = new List<Announcement>();
                // The newest pinned item is offered regardless of its date, so it is considered
                // even when it was published before the stamp.
                if (newestPinned is not null) news.Add(newestPinned);

                var lastUpdate = Announcement.ParseDate(AppSettings.GetString(LastUpdateKey) ?? "") ?? DateTimeOffset.MinValue;
                foreach (var item in fetched)
                {
                    // Skips items for another app, items without a readable date, and items dated
                    // at or before the stamp. An unreadable stored stamp counts as MinValue, so
                    // then every dated item passes.
                    if (item.AppId != AppId || item.Date is not DateTimeOffset date || date <= lastUpdate) continue;
                    if (item.Id == newestPinned?.Id) continue;
                    var copy = item.Copy();
                    // Only one pinned item may show at a time, so older new pinned items are
                    // stored already closed. They stay in the list and can still be read.
                    if (copy.IsPinned && newestPinned is not null) copy.PinnedClosed = true;
                    news.Add(copy);
                }

                // A new item is kept only when its filters pass, it is not already stored, and it has not expired.
                var seen = new HashSet<int>();
                var additions = news.Where(item =>
                {
                    bool accepted = true;
                    if (!item.ForAll)
                    {
                        if (item.Include.Length > 0 && !Matches(item.Include)) accepted = false;
                        if (item.Exclude.Length > 0 && Matches(item.Exclude)) accepted = false;
                        if (item.FilteredVersion.Length > 0 && !VersionMatches(item.FilteredVersion)) accepted = false;
                    }
                    // An id that is already stored is never added again here. Changes to such an
                    // item arrive only through the merge above.
                    if (Items.Any(i => i.Id == item.Id)) accepted = false;
                    if (item.IsExpired()) accepted = false;
                    // seen.Add runs only for items that passed, so a rejected entry does not block
                    // a later entry with the same id. A second accepted copy of an id is dropped.
                    return accepted && seen.Add(item.Id);
                }).ToList();

                if (additions.Count > 0) Save(Items.Concat(additions));
            }
            finally
            {
                _refreshing = false;
            }
        }

        private static async Task<List<Announcement>> FetchAsync()
        {
            var client = ApiClient.Shared;
            // A token is ensured before the request. Any error from the client propagates to
            // RefreshAsync, which logs it.
            await client.EnsureAccessTokenAsync();

            using var doc = JsonDocument.Parse(await client.SendDataAsync("/config/announces", new Dictionary<string, object>()));
            var root = doc.RootElement;
            // Anything other than an "m" of "ok" (in any case) together with a "d" array yields an
            // empty list, which RefreshAsync treats as nothing to do.
            if (!root.TryGetProperty("m", out var message) || !string.Equals(message.GetString(), "ok", StringComparison.OrdinalIgnoreCase) ||
                !root.TryGetProperty("d", out var data) || data.ValueKind != JsonValueKind.Array) return new();

            // Entries that FromJson rejects come back null, and OfType drops them.
            return data.EnumerateArray().Select(Announcement.FromJson).OfType<Announcement>().ToList();
        }

        // MARK: - Filtering

        private static bool VersionMatches(string filter)
        {
            string version = AppInfo.Version;
            string code = version.Replace(".", "");
            // Example: if Version is "2.1.0", the code form is "210", so the filter "2.0.5, 210"
            // matches through its second entry.
            return filter.Split(',').Select(v => v.Trim()).Any(v => v == version || v == code);
        }

        public void MarkRead(int id, bool closePinned = false)
        {
            Update(id, item =>
            {
                item.Read = true;
                if (closePinned) item.PinnedClosed = true;
            });
        }

        /// <summary>
        /// Hides the pinned item but leaves it unread, so it still counts in UnreadCount.
        /// </summary>
        public void ClosePinned(int id) => Update(id, item => item.PinnedClosed = true);

        /// <summary>
        /// An unknown id leaves the list unchanged, but the list is still saved and Changed still
        /// fires.
        /// </summary>
        private void Update(int id, Action<Announcement> change) =>
            Save(Items.Select(item =>
            {
                if (item.Id != id) return item;
                var copy = item.Copy();
                change(copy);
                return copy;
            }));

        /// <summary>The in-app destination named by the path part of an item's URL.</summary>
        public static AnnouncementDestination DestinationFor(Announcement item)
        {
            var parts = item.Url.Split("://", 2);
            string path = parts.Length == 2 ? parts[1].Trim('/').ToLowerInvariant() : "";
            return path switch
            {
                "settings" => AnnouncementDestination.Settings,
                "about" => AnnouncementDestination.About,
                "premium" => AnnouncementDestination.Premium,
                "help" => AnnouncementDestination.Help,
                _ => AnnouncementDestination.Main,
            };
        }

        /// <remarks>The Iran time zone wins over the system region.</remarks>
        private static string CountryCode
        {
            get
            {
                try
                {
                    string zone = TimeZoneInfo.Local.Id;
                    // Both the Windows id and the IANA id of the time zone are checked, so the
                    // rule holds whichever form the system reports.
                    if (zone is "Iran Standard Time" or "Asia/Tehran") return "ir";
                    // Any failure yields an empty code, and an empty code makes every condition
                    // fail in Matches.
                    return System.Globalization.RegionInfo.CurrentRegion.TwoLetterISORegionName.ToLowerInvariant();
                }
                catch { return ""; }
            }
        }

        /// <remarks>
        /// How the internet is currently reached, expressed in the words the server's filters use ("wifi", "mobile", "vpn").
        /// </remarks>
        private static string ConnectionType
        {
            get
            {
                try
                {
                    var active = NetworkInterface.GetAllNetworkInterfaces()
                        .Where(n => n.OperationalStatus == OperationalStatus.Up &&
                                    n.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                                    n.NetworkInterfaceType != NetworkInterfaceType.Tunnel).ToList();

                    // A VPN adapter is checked first, so it wins when Wi-Fi is also up.
                    if (active.Any(n => n.Description.Contains("Wintun", StringComparison.OrdinalIgnoreCase) || n.Name == "VelviRix")) return "vpn";
                    if (active.Any(n => n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)) return "wifi";
                    if (active.Any(n => n.NetworkInterfaceType is NetworkInterfaceType.Wwanpp or NetworkInterfaceType.Wwanpp2)) return "mobile";
                }
                catch { }
                // Wired connections and any failure end here. "unknown" matches none of the
                // connection words the filters use.
                return "unknown";
            }
        }

        /// <remarks>
        /// Conditions are <c>country</c> or <c>country_connection</c>, e.g. <c>ir_wifi</c>; matched case-insensitively.
        /// </remarks>
        private static bool Matches(string condition)
        {
            // Example: " IR_wifi" becomes ["ir", "wifi"] and matches only when the country is ir
            // and the connection is Wi-Fi. "ir" alone checks only the country, and an empty
            // country code never matches.
            string[] parts = condition.Trim().ToLowerInvariant().Split('_');
            string code = CountryCode;
            if (code.Length == 0 || parts.Length == 0) return false;
            return parts.Length switch
            {
                2 => code == parts[0] && ConnectionType == parts[1],
                3 => false,
                _ => code == parts[0],
            };
        }

        /// <summary>
        /// Changed fires even when writing the file fails, because Items has already been replaced
        /// by then.
        /// </summary>
        private void Save(IEnumerable<Announcement> list)
        {
            var sorted = list.ToList();
            sorted.Sort(Announcement.Compare);
            Items = sorted;
            try
            {
                // CreateDirectory returns quietly when the folder already exists, so every save
                // can call it.
                Directory.CreateDirectory(AppSettings.Directory);
                File.WriteAllText(FilePath, JsonSerializer.Serialize(sorted));
            }
            catch (Exception ex) { Log.Write($"could not save announcements: {ex.Message}"); }
            Changed?.Invoke();
        }

        private static List<Announcement> Load()
        {
            try
            {
                // A missing file starts the store with an empty list, and so does any read or
                // parse failure.
                if (!File.Exists(FilePath)) return new();
                var list = JsonSerializer.Deserialize<List<Announcement>>(File.ReadAllText(FilePath)) ?? new();
                list.Sort(Announcement.Compare);
                return list;
            }
            catch { return new(); }
        }
    }
}
