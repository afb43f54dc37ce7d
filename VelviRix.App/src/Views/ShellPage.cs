/*
 * Hosts the side-menu navigation, the service banner and the startup overlay, and turns view-model
 * navigation requests into menu selections. Selecting a menu item, whether by the user or by code,
 * reaches NavigateTo through OnSelectionChanged, which loads the matching page into ContentFrame.
 * Announcements has no menu item, so it is shown by clearing the selection and navigating
 * directly.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Animation;

namespace VelviRix.App.Views;

public sealed partial class ShellPage : UserControl
{
    /// <summary>
    /// While true, OnSelectionChanged ignores selection changes so that clearing the menu does not
    /// navigate.
    /// </summary>
    private bool _showingExtraPage;

    public VelviRix.App.ViewModels.MainViewModel VM => App.VM;

    public ShellPage()
    {
        InitializeComponent();
        VM.NavigationRequested += OnNavigationRequested;
        // Detaches the handler when the control unloads so the view model stops calling into it.
        Unloaded += (_, _) => VM.NavigationRequested -= OnNavigationRequested;

        Loaded += (_, _) =>
        {
            if (Nav.SelectedItem is null)
                Nav.SelectedItem = HomeItem;
            // Navigates directly only if the frame is still empty after the default selection.
            if (ContentFrame.Content is null)
                NavigateTo(Nav.SelectedItem as NavigationViewItem);
        };
    }

    /// <summary>
    /// Hides the overlay once the app is ready and shows it otherwise.
    /// </summary>
    public Visibility OverlayVisible(bool ready) => ready ? Visibility.Collapsed : Visibility.Visible;

    private void OnNavigationRequested(VelviRix.App.ViewModels.AppPage page)
    {
        if (page == VelviRix.App.ViewModels.AppPage.Announcements)
        {
            _showingExtraPage = true;
            // A null selection would otherwise reach NavigateTo and load HomePage over the
            // announcements.
            Nav.SelectedItem = null;
            _showingExtraPage = false;
            ContentFrame.Navigate(typeof(AnnouncementsPage), null, new EntranceNavigationTransitionInfo());
        }
        else
        {
            // The new selection raises SelectionChanged, which performs the navigation, and any
            // unlisted page falls back to Home.
            Nav.SelectedItem = page switch
            {
                VelviRix.App.ViewModels.AppPage.Locations => LocationsItem,
                VelviRix.App.ViewModels.AppPage.Account => AccountItem,
                VelviRix.App.ViewModels.AppPage.Stats => StatsItem,
                VelviRix.App.ViewModels.AppPage.Settings => SettingsItem,
                _ => HomeItem,
            };
        }
    }

    private void OnSelectionChanged(NavigationView sender, NavigationViewSelectionChangedEventArgs args)
    {
        if (_showingExtraPage) return;
        NavigateTo(args.SelectedItem as NavigationViewItem);
    }

    private void NavigateTo(NavigationViewItem item)
    {
        // A null item or an unknown tag falls back to HomePage.
        var target = (item?.Tag as string) switch
        {
            "Locations" => typeof(LocationsPage),
            "Account" => typeof(AccountPage),
            "Stats" => typeof(StatsPage),
            "Settings" => typeof(SettingsPage),
            _ => typeof(HomePage),
        };

        // Skips navigating to the page already shown, so its transition is not replayed.
        if (ContentFrame.CurrentSourcePageType == target) return;
        ContentFrame.Navigate(target, null, new EntranceNavigationTransitionInfo());

        // Loads locations only when ready, not already loading and holding at most one recommended
        // item; a count of 1 still loads.
        if (target == typeof(LocationsPage) && VM.IsReady && VM.RecommendedItems.Count <= 1 && !VM.IsLoadingLocations)
            VM.LoadLocationsAsync();
    }

    private void OnRetry(object sender, RoutedEventArgs e) => VM.RetryLaunch();

    private void OnUpdate(object sender, RoutedEventArgs e) =>
        VelviRix.App.Core.Links.Open("https://vpn-client.example/download/");
}
