/*
 * Hosts the main window shell. Side-menu buttons and navigation requests from the shared view
 * model both go through Navigate. Navigate marks the matching button selected and puts a newly
 * built page into PageHost. It depends on each button's Tag naming an AppPage member. The start-up
 * overlay buttons and the service banner pass their actions to the view model.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using VelviRix.App.Core;
using VelviRix.App.ViewModels;

namespace VelviRix.App.Views;

public partial class ShellView : UserControl
{
    public MainViewModel VM => App.VM;

    public ShellView()
    {
        InitializeComponent();
        DataContext = VM;

        // Each handler passes its own button, so OnNavClick can read that button's Tag.
        foreach (var nav in NavItems)
        {
            nav.Click += (_, _) => OnNavClick(nav);
        }

        // Global navigation requests route through the shell.
        VM.NavigationRequested += Navigate;
        // Unsubscribing on detach stops the shared view model from holding this view and
        // navigating it after removal.
        DetachedFromVisualTree += (_, _) => VM.NavigationRequested -= Navigate;

        Navigate(AppPage.Home);
    }

    private Button[] NavItems => new[] { HomeItem, LocationsItem, AccountItem, StatsItem, SettingsItem };

    private void OnNavClick(object? sender)
    {
        if (sender is Button b && b.Tag is string tag && Enum.TryParse<AppPage>(tag, out var page))
        {
            Navigate(page);
        }
    }

    /// <summary>
    /// Starts as null, so the constructor's first Navigate(Home) is never skipped as a repeat.
    /// </summary>
    private AppPage? _current = null;

    private void Navigate(AppPage page)
    {
        // Re-selecting the same tab is a no-op except for Announcements, which is
        // a one-off popup page (otherwise it could never be reopened once leaving it).
        if (page == _current && page != AppPage.Announcements) return;
        _current = page;

        // Update nav selection.
        foreach (var nav in NavItems)
        {
            // A button is selected only when its Tag equals the enum name, for example "Stats" for
            // AppPage.Stats.
            nav.Classes.Set("selected", (nav.Tag as string) == page.ToString());
        }

        // Swap content with a fade.
        PageHost.Content = page switch
        {
            AppPage.Locations => new LocationsView(),
            AppPage.Account => new AccountView(),
            AppPage.Stats => new StatsView(),
            AppPage.Settings => new SettingsView(),
            AppPage.Announcements => new AnnouncementsView(),
            _ => new HomeView(),
        };

        // Retry loading the locations each time the user visits Locations, until it loads.
        if (page == AppPage.Locations && VM.IsReady && VM.RecommendedItems.Count <= 1 && !VM.IsLoadingLocations)
        {
            // A list with at most one recommended item counts as not yet loaded.
            VM.LoadLocationsAsync();
        }
    }

    private void OnRetry(object? sender, RoutedEventArgs e)
    {
        VM.RetryLaunch();
    }

    private void OnUpdate(object? sender, RoutedEventArgs e)
    {
        Links.Open("https://vpn-client.example/download/");
    }

    private async void OnFixService(object? sender, RoutedEventArgs e)
    {
        await VM.FixServiceAsync();
    }
}
