/*
 * Fetches the first round of configs for the selected group ahead of a connect, loading groups
 * first if none exist, and caches them with a time; an empty result or any failure clears the
 * cache.
 */
namespace VelviRix.App.ViewModels;

using VelviRix.App.Core;

public sealed partial class MainViewModel
{
    private async Task PrefetchAsync()
    {
        try
        {
            if (_servers.Groups.Count == 0) await _servers.LoadAsync();
            var group = _servers.Selected;
            var configs = await _servers.FirstRoundAsync(group);
            _configCache = configs.Count > 0
                ? (group.GroupId, configs, DateTimeOffset.UtcNow)
                : null;
            Log.Write($"prefetched {configs.Count} server(s) for group {group.GroupId}");
        }
        catch
        {
            _configCache = null;
        }
    }
}
