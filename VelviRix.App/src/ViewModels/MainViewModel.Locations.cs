/*
 * Keeps the location lists shown by the views in step with the server store, the search text, the
 * selection and measured latency. LoadLocationsAsync loads groups and rebuilds both lists, then
 * starts prefetch and latency measurement without waiting for either. Lists are rebuilt wholesale
 * on each load or search change. Selection and ping updates change existing items in place.
 * ConnectToAsync checks premium before changing the selection and connecting.
 */
namespace VelviRix.App.ViewModels;

using Avalonia.Media.Imaging;
using VelviRix.App.Core;
using VelviRix.Shared;
using System.Collections.ObjectModel;
using System.ComponentModel;

public sealed partial class MainViewModel
{
    private string _exitCountry, _exitIp;
    private bool _isLoadingLocations;
    private string _locationsError;
    private string _searchText = "";
    private bool _latencyHooked;

    public string SelectedName => _servers.Selected.DisplayName;

    public Bitmap SelectedFlag => FlagImages.For(_servers.Selected.Image);

    public string SelectedFlagCode => _servers.Selected.Image;

    public bool IsLoadingLocations
    {
        get => _isLoadingLocations;
        private set => Set(ref _isLoadingLocations, value);
    }

    public string LocationsError
    {
        get => _locationsError;
        private set { if (Set(ref _locationsError, value)) Raise(nameof(HasLocationsError)); }
    }

    public bool HasLocationsError => !string.IsNullOrEmpty(LocationsError);

    public string SearchText
    {
        get => _searchText;
        // A null search is stored as empty; every change rebuilds both lists.
        set { if (Set(ref _searchText, value ?? "")) RebuildLocationItems(); }
    }

    public async Task LoadLocationsAsync()
    {
        // Overlapping loads are skipped while one is running.
        if (IsLoadingLocations) return;
        IsLoadingLocations = true;
        await _servers.LoadAsync();
        // The store's error text is shown, and the lists are still rebuilt from whatever groups
        // the store holds.
        LocationsError = _servers.LoadError;
        Log.Write("groups: " + string.Join(", ", _servers.Groups.GroupBy(g => g.ServiceAccessType).Select(g => $"type {g.Key} x{g.Count()}")));
        IsLoadingLocations = false;
        RebuildLocationItems();
        RaiseSelection();
        _ = PrefetchLinksAsync();
        _ = MeasureLatencyAsync();
    }

    private void RebuildLocationItems()
    {
        var query = SearchText.Trim();
        // An empty query matches everything. The display name is compared culture-aware and the
        // group name ordinally, both ignoring case.
        bool Match(ServerGroup g) =>
            query.Length == 0 ||
            g.DisplayName.Contains(query, StringComparison.CurrentCultureIgnoreCase) ||
            g.GroupName.Contains(query, StringComparison.OrdinalIgnoreCase);

        Fill(RecommendedItems, _servers.Recommended.Where(Match));
        Fill(AllItems, _servers.AllLocations.Where(Match));
    }

    /// <summary>
    /// Clears and refills the list, copying the selection and the last known ping so new items show
    /// cached latency at once.
    /// </summary>
    private void Fill(ObservableCollection<LocationItem> target, IEnumerable<ServerGroup> groups)
    {
        target.Clear();
        foreach (var group in groups)
            target.Add(new LocationItem(group)
            {
                IsSelected = group.SameAs(_servers.Selected),
                Ping = _latency.ValueFor(group.GroupId),
            });
    }

    public async Task MeasureLatencyAsync(bool force = false)
    {
        if (!IsPremium || _servers.Groups.Count == 0) return;
        // The handler is attached only once. It updates every item with that group id in both
        // lists.
        if (!_latencyHooked)
        {
            _latencyHooked = true;
            _latency.Measured += (groupId, ms) =>
            {
                foreach (var item in RecommendedItems.Concat(AllItems))
                    if (item.Group.GroupId == groupId) item.Ping = ms;
            };
        }

        // Groups come from the current, possibly filtered, lists without duplicates. When those
        // lists are empty, for example after a search with no matches, all store groups are
        // measured.
        var groups = RecommendedItems.Concat(AllItems).Select(i => i.Group)
            .DistinctBy(g => g.GroupId).ToList();
        if (groups.Count == 0) groups = _servers.Recommended.Concat(_servers.AllLocations).ToList();

        try
        {
            // busy reports a tunnel up or changing. Measured callbacks are run through the
            // dispatcher on the UI thread, and failures are only logged.
            await _latency.MeasureAsync(groups, busy: IsConnected || IsBusy,
                onUiThread: act => _dispatcher.TryEnqueue(() => act()), force: force);
        }
        catch (Exception ex) { Log.Write("ping: " + ex.Message); }
    }

    private void RaiseSelection()
    {
        // Raises the selected location's name and flag and updates IsSelected on every listed
        // item.
        RaiseMany(nameof(SelectedName), nameof(SelectedFlag), nameof(SelectedFlagCode));
        foreach (var item in RecommendedItems.Concat(AllItems))
            item.IsSelected = item.Group.SameAs(_servers.Selected);
    }

    public async Task ConnectToAsync(LocationItem item, ConnectOrigin origin = ConnectOrigin.User)
    {
        if (!IsPremium)
        {
            PremiumNotice = Loc.Get("connect_requires_premium_linux");
            NavigationRequested?.Invoke(AppPage.Account);
            return;
        }

        // The selection changes before connecting because ConnectAsync connects to the selected
        // group.
        _servers.Select(item.Group);
        RaiseSelection();
        // Only a user pick returns to the Home page.
        if (origin == ConnectOrigin.User) NavigationRequested?.Invoke(AppPage.Home);
        await ConnectAsync(origin);
    }
}
