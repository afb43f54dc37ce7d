/*
 * Binds the locations screen to the shared main view model. Row clicks, caught on the list
 * container, start a user connection. Refresh reloads the list and then re-measures latency. Each
 * attach to the visual tree re-measures latency without forcing.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using VelviRix.App.ViewModels;

namespace VelviRix.App.Views;

public partial class LocationsView : UserControl
{
    public MainViewModel VM => App.VM;

    public LocationsView()
    {
        InitializeComponent();
        // Every binding in the markup, such as SearchText and AllItems, resolves against this
        // shared view model.
        DataContext = VM;

        Lists.AddHandler(Button.ClickEvent, OnLocationClick);

        // Refetch ping/load when the user navigates to Locations — otherwise
        // the values seeded at startup go stale once they switch tabs.
        AttachedToVisualTree += (_, _) =>
        {
            VM.MeasureLatencyAsync(force: false);
        };
    }

    private async void OnLocationClick(object? sender, RoutedEventArgs e)
    {
        // We attach the handler on the parent list so it
        // catches the clicks of every row in both lists.
        if (e.Source is Control { DataContext: LocationItem loc })
        {
            // Stops the click from bubbling further once it has been turned into a connection.
            e.Handled = true;
            // User picked a location from the list — open the tunnel instead
            // of just toggling the selection.
            await VM.ConnectToAsync(loc, MainViewModel.ConnectOrigin.User);
        }
    }

    private async void OnRefresh(object? sender, RoutedEventArgs e)
    {
        // Force a fresh fetch even if the device already has a cached list —
        // the user clicked the refresh button, they want the latest.
        await VM.LoadLocationsAsync();
        // This runs only after the reload finishes, so latency is measured for the fresh list.
        await VM.MeasureLatencyAsync(force: true);
    }
}
