/*
 * Holds the provider's location groups and the one the user picked. LoadAsync fetches the groups
 * from /data/group-by-service; Recommended and AllLocations split them for the list, each headed by
 * its fixed row (Optimal, Fastest). The selection is kept in the settings across restarts.
 * /data/find hands out a group's servers round by round; LinksForSelectionAsync probes each round
 * and returns the links that answered, fastest first, moving on to the next round and then to
 * another group when a group gives none.
 */
using System.Text.Json;

namespace VelviRix.App.Core;

public sealed class ServerStore
{
    private const string SelectedKey = "selectedGroup";

    /// <summary>Rounds asked of /data/find for one group before the next group is tried.</summary>
    private const int MaxRounds = 3;

    public ServerStore()
    {
        try
        {
            Selected = JsonSerializer.Deserialize<ServerGroup>(AppSettings.GetString(SelectedKey) ?? "") ?? ServerGroup.Optimal;
        }
        catch (JsonException)
        {
            Selected = ServerGroup.Optimal;
        }
    }

    /// <summary>The groups of the last successful load, in the server's order.</summary>
    public IReadOnlyList<ServerGroup> Groups { get; private set; } = [];

    /// <summary>Localized text of the last load's failure, or null after a good one.</summary>
    public string? LoadError { get; private set; }

    public ServerGroup Selected { get; private set; }

    public IEnumerable<ServerGroup> Recommended =>
        Groups.Where(g => g.Tier == ServerGroup.TierKind.Recommended).Prepend(ServerGroup.Optimal);

    public IEnumerable<ServerGroup> AllLocations =>
        Groups.Where(g => g.Tier != ServerGroup.TierKind.Recommended).Prepend(ServerGroup.Fastest);

    public void Select(ServerGroup group)
    {
        Selected = group;
        AppSettings.Set(SelectedKey, JsonSerializer.Serialize(group));
    }

    /// <summary>A failed load keeps the groups already held.</summary>
    public async Task LoadAsync()
    {
        try
        {
            var reply = await ApiClient.Shared.SendAsync<Envelope<List<ServerGroup>?>>(
                "/data/group-by-service", new Dictionary<string, object?>(), signed: true);
            if (reply.D is not { Count: > 0 } groups) throw ApiException.EmptyResult();
            Groups = groups;
            LoadError = null;
        }
        catch (Exception ex)
        {
            LoadError = ex.Message;
        }
    }

    /// <summary>
    /// Fits the selection to the access held: a premium user on a free location moves to the
    /// Fastest row, a user without premium on a premium location back to Optimal. True when the
    /// selection changed.
    /// </summary>
    public bool EnforcePremiumLocation()
    {
        var premium = ApiClient.Shared.PremiumAccess;
        var fit = Selected.Tier switch
        {
            ServerGroup.TierKind.Free when premium => ServerGroup.Fastest,
            ServerGroup.TierKind.Premium when !premium => ServerGroup.Optimal,
            _ => null,
        };
        if (fit is null) return false;
        Select(fit);
        return true;
    }

    public Task<List<ServerConfig>> FirstRoundAsync(ServerGroup group) => FindAsync(group, 1);

    /// <summary>
    /// One round of a group's servers. An empty round throws EmptyResult, a group the token may
    /// not use LocationUnavailable.
    /// </summary>
    internal static async Task<List<ServerConfig>> FindAsync(ServerGroup group, int round)
    {
        var reply = await ApiClient.Shared.SendAsync<Envelope<List<ServerConfig>?>>("/data/find",
            new Dictionary<string, object?> { ["groupId"] = group.GroupId, ["round"] = round }, signed: true);
        if (reply.D is not { } configs) throw ApiException.LocationUnavailable();
        return configs.Count > 0 ? configs : throw ApiException.EmptyResult();
    }

    /// <summary>
    /// Links for a connect: the selected group first (its first round may be the prefetched one),
    /// then Fastest and Optimal. Each round's links go to the probe; those with a delay come back
    /// fastest first. Without a probe answer the round's links are used as the server gave them.
    /// When no group gives a link, the first group's failure is thrown.
    /// </summary>
    public async Task<(List<string> Links, ServerGroup Group)> LinksForSelectionAsync(
        Func<IReadOnlyList<string>, Task<List<int?>>> probe, List<ServerConfig>? prefetched)
    {
        var candidates = new List<ServerGroup> { Selected, ServerGroup.Fastest, ServerGroup.Optimal }
            .DistinctBy(g => g.GroupId);
        Exception? failure = null;
        foreach (var group in candidates)
        {
            for (var round = 1; round <= MaxRounds; round++)
            {
                List<ServerConfig> configs;
                try
                {
                    configs = round == 1 && group.SameAs(Selected) && prefetched is { Count: > 0 }
                        ? prefetched
                        : await FindAsync(group, round);
                }
                catch (ApiException ex)
                {
                    failure ??= ex;
                    break;
                }

                var links = configs.Select(c => c.Link).ToList();
                var delays = await probe(links);
                if (delays is null) return (links, group);
                var answered = links.Zip(delays).Where(p => p.Second is not null)
                    .OrderBy(p => p.Second).Select(p => p.First).ToList();
                if (answered.Count > 0) return (answered, group);
            }
        }
        throw failure ?? ApiException.EmptyResult();
    }
}
