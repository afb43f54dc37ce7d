/*
 * Tracks the bytes the tunnel adapter moves per local day and keeps them in a JSON file.
 * ExecuteAsync samples every five seconds: Sample turns the adapter's cumulative counters into
 * deltas, and Add folds them into today's bucket while pruning old days. Days and Reset are called
 * from outside that loop, so the day map and the dirty flag are shared under one lock. Save runs
 * every thirty seconds, on Reset and at shutdown, and writes only when something has changed.
 */
using System.Net.NetworkInformation;
using System.Text.Json;

using VelviRix.Shared;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace VelviRix.Service;

/// <summary>
/// Counts bytes through the TUN adapter, bucketed by local calendar day. The
/// recorder samples the adapter's own statistics every few seconds and keeps
/// the non-negative delta, so the figure follows the adapter's counters.
/// </summary>
public sealed class UsageRecorder : BackgroundService
{
    private ILogger<UsageRecorder> _log;

    /// How often the adapter counters are read.
    private static readonly TimeSpan SampleInterval = TimeSpan.FromSeconds(5);

    /// How often accumulated days are written out.
    private static readonly TimeSpan SaveInterval = TimeSpan.FromSeconds(30);

    /// Days of history kept on disk; older buckets are dropped as new usage is recorded.
    public const int KeepDays = 30;

    /// The adapter the service brings up — never the physical NIC.
    private const string AdapterName = "VelviRix";

    private readonly object _lock = new();
    /// <summary>
    /// Keyed by local date as yyyy-MM-dd, with download bytes at index 0 and upload at index 1.
    /// Reset replaces the whole map, so it is only read under _lock.
    /// </summary>
    private Dictionary<string, long[]> _days;
    /// <summary>
    /// Set by Add and Reset and cleared only after a successful write, so a failed save is retried
    /// at the next interval.
    /// </summary>
    private bool _dirty;

    /// The adapter currently being sampled and its last counter values, so a
    /// reconnect (a new adapter with zeroed counters) starts a fresh baseline
    /// instead of adding a negative or double-counted delta.
    private string _adapterId;
    private long _lastDownload;
    private long _lastUpload;

    public UsageRecorder(ILogger<UsageRecorder> log)
    {
        _log = log;
        // Loaded once before the loop starts; a missing, unreadable or null file gives an empty
        // history.
        _days = Load();
    }

    private static string FilePath => Path.Combine(ServicePaths.DataDirectory, "usage.json");

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var lastSave = DateTime.UtcNow;
        while (!stoppingToken.IsCancellationRequested)
        {
            // A failing sample is logged and skipped, so one bad read never stops the loop.
            try { Sample(); }
            catch (Exception ex) { _log.LogDebug("Usage sample failed: {Error}", ex.Message); }

            if (DateTime.UtcNow - lastSave >= SaveInterval)
            {
                Save();
                lastSave = DateTime.UtcNow;
            }

            try { await Task.Delay(SampleInterval, stoppingToken); }
            catch (OperationCanceledException) { break; }
        }

        Save();
    }

    private void Sample()
    {
        var adapter = NetworkInterface.GetAllNetworkInterfaces()
            .FirstOrDefault(n => n.Name == AdapterName && n.OperationalStatus == OperationalStatus.Up);
        if (adapter is null)
        {
            // Clearing the Id makes the next sample that finds the adapter count its whole counter
            // as new use.
            _adapterId = null;
            return;
        }

        var stats = adapter.GetIPStatistics();
        long downloadNow = stats.BytesReceived;
        long uploadNow = stats.BytesSent;

        // A different adapter Id than last time means the TUN was recreated
        // (reconnect): counters restart at zero, so the whole value is new use.
        long download, upload;
        // This branch also runs on the first sample after start, so whatever the adapter's
        // counters already hold is counted then.
        if (adapter.Id != _adapterId)
        {
            _adapterId = adapter.Id;
            download = downloadNow;
            upload = uploadNow;
        }
        else
        {
            // Monotonic per interface within an instance; the comparison guards
            // a wrap or reset between samples so a delta is never negative.
            download = downloadNow >= _lastDownload ? downloadNow - _lastDownload : downloadNow;
            upload = uploadNow >= _lastUpload ? uploadNow - _lastUpload : uploadNow;
        }

        _lastDownload = downloadNow;
        _lastUpload = uploadNow;

        Add(download, upload);
    }

    private void Add(long download, long upload)
    {
        // Skipping empty samples keeps an idle service from rewriting the file every thirty
        // seconds.
        if (download <= 0 && upload <= 0)
            return;

        lock (_lock)
        {
            string key = DateTime.Now.ToString("yyyy-MM-dd");
            var bucket = _days.TryGetValue(key, out var b) ? b : new long[2];
            // Math.Max keeps a negative figure from lowering the day's total.
            _days[key] = [bucket[0] + Math.Max(0, download), (bucket.Length > 1 ? bucket[1] : 0) + Math.Max(0, upload)];

            // Drop buckets older than the retention window.
            string oldest = DateTime.Now.Date.AddDays(-KeepDays).ToString("yyyy-MM-dd");
            // The date format sorts chronologically as text, so the ordinal comparison drops the
            // day exactly KeepDays back and anything older, which leaves today plus the 29 days
            // before it; ToList copies the keys first because the loop modifies the dictionary.
            foreach (string day in _days.Keys.Where(k => string.CompareOrdinal(k, oldest) <= 0).ToList())
                _days.Remove(day);

            _dirty = true;
        }
    }

    /// <summary>
    /// Per-day usage, oldest first, zero-filled up to today across the
    /// requested window.
    /// </summary>
    public List<DailyUsage> Days(int count = KeepDays)
    {
        lock (_lock)
        {
            var today = DateTime.Now.Date;
            // Offsets run from count-1 down to 0, so count 3 gives two days ago, yesterday, today;
            // days with no bucket come out as zeros.
            return Enumerable.Range(0, count).Reverse()
                .Select(offset =>
                {
                    string key = today.AddDays(-offset).ToString("yyyy-MM-dd");
                    var bucket = _days.TryGetValue(key, out var b) ? b : new long[2];
                    return new DailyUsage{Day = key, Download = bucket[0], Upload = bucket.Length > 1 ? bucket[1] : 0};
                }).ToList();
        }
    }

    /// <summary>
    /// Clears all recorded history.
    /// </summary>
    public void Reset()
    {
        lock (_lock)
        {
            _days = [];
            _dirty = true;
        }

        Save();
    }

    private void Save()
    {
        lock (_lock)
        {
            if (!_dirty)
                return;

            try
            {
                Directory.CreateDirectory(ServicePaths.DataDirectory);
                // Writing a temporary file and then replacing the target means a failed write
                // leaves the previous file intact.
                string temp = FilePath + ".tmp";
                File.WriteAllText(temp, JsonSerializer.Serialize(_days));
                File.Move(temp, FilePath, true);
                _dirty = false;
            }
            catch (Exception ex) { _log.LogDebug("Usage save failed: {Error}", ex.Message); }
        }
    }

    private static Dictionary<string, long[]> Load()
    {
        if (File.Exists(FilePath))
            try { return JsonSerializer.Deserialize<Dictionary<string, long[]>>(File.ReadAllText(FilePath)) ?? []; }
            catch { /* corrupt file: start a fresh history */ }

        return [];
    }
}
