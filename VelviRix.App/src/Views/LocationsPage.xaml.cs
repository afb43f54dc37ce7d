/*
 * Code-behind that forwards page events to the shared view model. Opening the page starts a
 * latency measurement, clicking an entry connects to it, and refresh reloads the list and then
 * measures again.
 */
namespace VelviRix.App.Views;

using VelviRix.App.ViewModels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

/// <summary>Full-page location browser for selecting a server location.</summary>
public sealed partial class LocationsPage : Page
{
    /// <summary>Gets the shared <see cref="MainViewModel"/> instance.</summary>
    public MainViewModel VM => App.VM;

    /// <summary>Initializes a new instance of the <see cref="LocationsPage"/> class.</summary>
    public LocationsPage()
    {
        this.InitializeComponent();
    }

    /// <inheritdoc/>
    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // Not awaited, so navigation completes without waiting for measurement; it passes false
        // where refresh passes true.
        _ = this.VM.MeasureLatencyAsync(false);
    }

    /// <summary>Connects to the chosen location.</summary>
    /// <param name="sender">The sending object.</param>
    /// <param name="e">The event data.</param>
    private async void OnLocationClick(object sender, RoutedEventArgs e)
    {
        // Each template button's DataContext is the LocationItem it renders; any other sender is
        // ignored.
        if (sender is FrameworkElement { DataContext: LocationItem item })
        {
            await this.VM.ConnectToAsync(item, MainViewModel.ConnectOrigin.User);
        }
    }

    private async void OnRefresh(object sender, RoutedEventArgs e)
    {
        await this.VM.LoadLocationsAsync();
        // Runs only after loading has finished.
        await this.VM.MeasureLatencyAsync(true);
    }
}
