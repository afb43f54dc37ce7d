/*
 * Binds the account screen to the shared view model's licence members. A premium user sees the
 * licence with the ring of the time left and can remove it from this device; anyone else can
 * activate a code or open the page that sells one. The ring is not bindable, so it is set on
 * attach and whenever LicenseFraction changes; the subscription ends on detach.
 */
using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Interactivity;
using VelviRix.App.Core;
using VelviRix.App.ViewModels;

namespace VelviRix.App.Views;

public partial class AccountView : UserControl
{
    public MainViewModel VM => App.VM;

    public AccountView()
    {
        InitializeComponent();
        DataContext = VM;

        AttachedToVisualTree += (_, _) =>
        {
            VM.PropertyChanged += OnViewModelChanged;
            // The time left moves on without a licence change, so it is refreshed on each visit.
            VM.RefreshLicenseTime();
            Ring.Fraction = VM.LicenseFraction;
        };
        DetachedFromVisualTree += (_, _) => VM.PropertyChanged -= OnViewModelChanged;
    }

    private void OnViewModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(MainViewModel.LicenseFraction))
            Ring.Fraction = VM.LicenseFraction;
    }

    private async void OnActivate(object? sender, RoutedEventArgs e)
    {
        ActivateError.IsVisible = false;
        // A code the client cannot normalise comes back Rejected before any request is made.
        var (result, error) = await VM.TryActivateLicenseAsync(CodeBox.Text ?? "");
        if (result == MainViewModel.ActivationResult.Success)
        {
            CodeBox.Text = "";
            return;
        }
        ActivateError.Text = error;
        ActivateError.IsVisible = true;
    }

    private async void OnRemove(object? sender, RoutedEventArgs e)
    {
        if (App.MainWindow is not { } host)
            return;
        if (!await host.ConfirmAsync(Loc.Get("remove_device"), Loc.Get("remove_device_desc"),
                Loc.Get("remove_device"), true))
            return;
        if (await VM.RemoveLicenseFromDeviceAsync() is { } error)
            await host.ShowMessageAsync(Loc.Get("remove_device"), error);
    }

    private void OnGetLicense(object? sender, RoutedEventArgs e) => Links.Open(Links.GetLicense);
}
