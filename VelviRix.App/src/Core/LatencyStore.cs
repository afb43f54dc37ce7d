/*
 * Keeps the last measured latency of each location group for the list's ping bars. A measurement
 * takes the first round of each group's servers from /data/find and hands all their links to the
 * service's probe in one call; a group's value is its fastest server's delay, or none when no
 * server answered. Values stay fresh for five minutes unless a measurement is forced.
 */
using VelviRix.Shared;

namespace VelviRix.App.Core;

public sealed class LatencyStore
{
    private static readonly TimeSpan Fresh = TimeSpan.FromMinutes(5);

    private readonly Dictionary<string, (int? Ms, DateTimeOffset At)> _values = new();
    private bool _measuring;

    /// <summary>Raised on the UI thread for each group measured, with null when none answered.</summary>
    public event Action<string, int?>? Measured;

    public int? ValueFor(string groupId) => _values.TryGetValue(groupId, out var value) ? value.Ms : null;

    /// <summary>
    /// Does nothing while busy (the service probes only with no tunnel up or changing) or while a
    /// measurement runs. Groups measured within the last five minutes are skipped unless forced.
    /// </summary>
    public async Task MeasureAsync(IReadOnlyList<ServerGroup> groups, bool busy, Action<Action> onUiThread, bool force)
    {
        if (busy || _measuring) return;
        var due = groups.Where(g => force || !_values.TryGetValue(g.GroupId, out var value)
                                    || DateTimeOffset.UtcNow - value.At > Fresh).ToList();
        if (due.Count == 0) return;

        _measuring = true;
        try
        {
            // A group the token may not use, or one without servers, adds no link.
            var rounds = await Task.WhenAll(due.Select(async group =>
            {
                try { return (await ServerStore.FindAsync(group, 1)).Select(c => (group.GroupId, c.Link)); }
                catch (ApiException) { return []; }
            }));
            var links = rounds.SelectMany(r => r).ToList();
            if (links.Count == 0) return;

            var response = await ServiceClient.Shared.ProbeAsync(links.Select(l => l.Link).ToList());
            if (response is not { Ok: true, Delays: { } delays }) return;

            var now = DateTimeOffset.UtcNow;
            foreach (var group in due)
            {
                var best = links.Zip(delays).Where(p => p.First.GroupId == group.GroupId).Min(p => p.Second);
                _values[group.GroupId] = (best, now);
                onUiThread(() => Measured?.Invoke(group.GroupId, best));
            }
        }
        finally
        {
            _measuring = false;
        }
    }
}
