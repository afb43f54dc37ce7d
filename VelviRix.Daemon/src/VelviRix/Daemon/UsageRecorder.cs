/*
 * A background loop samples the tunnel adapter's kernel byte counters every five seconds, turns
 * them into deltas and adds them to per-day totals keyed by local date. The totals dictionary is
 * shared by the loop and the public Days and Reset methods under one lock, and a dirty flag marks
 * unsaved changes. The file is loaded once in the constructor. It is saved at most every thirty
 * seconds, on Reset, and once more when the loop ends.
 */
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using VelviRix.Shared;

namespace VelviRix.Daemon;

public sealed class UsageRecorder : BackgroundService
{
    public const int KeepDays = 30;
    private static readonly string AdapterName = ControlSocket.Interface;
    private static readonly TimeSpan SampleInterval = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan SaveInterval = TimeSpan.FromSeconds(30);

    private readonly ILogger<UsageRecorder> _log;
    private readonly object _lock = new();
    /// <summary>
    /// Maps a yyyy-MM-dd local date to a two-element array, where index 0 holds download bytes and
    /// index 1 holds upload bytes; Reset replaces the whole map, so it is only read under _lock.
    /// </summary>
    private Dictionary<string, long[]> _days;
    private bool _dirty;
    /// <summary>
    /// The ifindex from the last sample, or null while the adapter is absent, which makes the next
    /// sample treat the counters as new.
    /// </summary>
    private string? _adapterId;
    /// <summary>
    /// Raw counter values from the last sample, used as the base for the next delta.
    /// </summary>
    private long _lastDownload;
    private long _lastUpload;

    public UsageRecorder(ILogger<UsageRecorder> log)
    {
        _log = log;
        _days = Load();
    }

    private static string FilePath => Path.Combine(DaemonPaths.DataDirectory, "usage.json");

    /// <summary>
    /// A failed sample is logged at debug level and the loop goes on. Cancellation during the delay
    /// leaves the loop, and the final Save writes anything still pending.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var lastSave = DateTime.UtcNow;
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                Sample();
            }
            catch (Exception ex)
            {
                _log.LogDebug("Usage sample failed: {Error}", ex.Message);
            }
            if (DateTime.UtcNow - lastSave >= SaveInterval)
            {
                Save();
                lastSave = DateTime.UtcNow;
            }
            try
            {
                await Task.Delay(SampleInterval, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
        Save();
    }

    private void Sample()
    {
        var adapterDirectory = "/sys/class/net/" + AdapterName;
        if (!Directory.Exists(adapterDirectory))
        {
            _adapterId = null;
            return;
        }
        var adapterId = File.ReadAllText(Path.Combine(adapterDirectory, "ifindex")).Trim();
        // A missing file or non-numeric text throws here, before any state has changed, and
        // ExecuteAsync logs it.
        var received = long.Parse(File.ReadAllText(Path.Combine(adapterDirectory, "statistics", "rx_bytes")).Trim());
        var sent = long.Parse(File.ReadAllText(Path.Combine(adapterDirectory, "statistics", "tx_bytes")).Trim());
        long download;
        long upload;
        // A changed ifindex means a first sample, a recreated adapter or one that was absent, so
        // the whole counter value counts as new traffic.
        if (adapterId != _adapterId)
        {
            _adapterId = adapterId;
            download = received;
            upload = sent;
        }
        else
        {
            // Example: a last rx of 1000 and a current rx of 1500 adds 500; if rx drops to 300,
            // the counter is taken as restarted and 300 is added.
            download = received >= _lastDownload ? received - _lastDownload : received;
            upload = sent >= _lastUpload ? sent - _lastUpload : sent;
        }
        _lastDownload = received;
        _lastUpload = sent;
        Add(download, upload);
    }

    private void Add(long download, long upload)
    {
        // Negative values count as zero, and the dictionary is touched only when some traffic is
        // positive.
        if (download <= 0 && upload <= 0)
        {
            return;
        }
        lock (_lock)
        {
            var key = DateTime.Now.ToString("yyyy-MM-dd");
            var bytes = _days.TryGetValue(key, out var existing) ? existing : new long[2];
            _days[key] = new[] { bytes[0] + Math.Max(0, download), (bytes.Length > 1 ? bytes[1] : 0) + Math.Max(0, upload) };
            // Ordinal comparison works because yyyy-MM-dd sorts like dates. Removing keys on or
            // before today minus 30 keeps today and the 29 days before it. Pruning runs only when
            // traffic is added.
            var oldest = DateTime.Now.Date.AddDays(-KeepDays).ToString("yyyy-MM-dd");
            foreach (var stale in _days.Keys.Where(k => string.CompareOrdinal(k, oldest) <= 0).ToList())
            {
                _days.Remove(stale);
            }
            _dirty = true;
        }
    }

    /// <summary>
    /// Returns exactly count entries, oldest first and ending today, with zeros for days that have
    /// no record. A count of zero gives an empty list and a negative count throws. The length check
    /// allows one-element arrays read from the file.
    /// </summary>
    public List<DailyUsage> Days(int count = KeepDays)
    {
        lock (_lock)
        {
            var today = DateTime.Now.Date;
            return Enumerable.Range(0, count)
                .Reverse()
                .Select(offset =>
                {
                    var key = today.AddDays(-offset).ToString("yyyy-MM-dd");
                    var bytes = _days.TryGetValue(key, out var value) ? value : new long[2];
                    return new DailyUsage
                    {
                        Day = key,
                        Download = bytes[0],
                        Upload = bytes.Length > 1 ? bytes[1] : 0
                    };
                })
                .ToList();
        }
    }

    public void Reset()
    {
        lock (_lock)
        {
            _days = new Dictionary<string, long[]>();
            _dirty = true;
        }
        // Writes the empty map at once; Save takes the lock again on its own.
        Save();
    }

    private void Save()
    {
        lock (_lock)
        {
            // _dirty is cleared only after a successful move, so a failed save is retried at the
            // next interval.
            if (!_dirty)
            {
                return;
            }
            try
            {
                Directory.CreateDirectory(DaemonPaths.DataDirectory);
                // Writing to a temporary file and moving it over usage.json replaces the file
                // whole instead of rewriting it in place.
                var temp = FilePath + ".tmp";
                File.WriteAllText(temp, JsonSerializer.Serialize(_days));
                File.Move(temp, FilePath, overwrite: true);
                _dirty = false;
            }
            catch (Exception ex)
            {
                _log.LogDebug("Usage save failed: {Error}", ex.Message);
            }
        }
    }

    /// <summary>
    /// A missing, unreadable or malformed file, or a JSON null, gives an empty map, and the error
    /// is not logged.
    /// </summary>
    private static Dictionary<string, long[]> Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                return JsonSerializer.Deserialize<Dictionary<string, long[]>>(File.ReadAllText(FilePath))
                    ?? new Dictionary<string, long[]>();
            }
        }
        catch
        {
        }
        return new Dictionary<string, long[]>();
    }
}
