/*
 * Drives the home screen from the shared view model. It reflows its grid when the scroller is
 * resized and repaints the globe, lock and connect capsule from view-model state. Property changes
 * and theme switches both lead to UpdateLook, which rebuilds every brush on each call and carries
 * nothing over between calls. Subscriptions are added on attach and removed on detach, so the
 * long-lived view model holds no reference to a detached view. Taps and clicks forward to
 * view-model methods, and the globe tap and the power button both toggle the connection as a user
 * action.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using VelviRix.App.Controls;
using VelviRix.App.Core;
using VelviRix.App.ViewModels;

namespace VelviRix.App.Views;

public partial class HomeView : UserControl
{
    public MainViewModel VM => App.VM;

    public HomeView()
    {
        InitializeComponent();
        DataContext = VM;

        Globe.Tapped += async (_, _) => await VM.ToggleConnectionAsync(MainViewModel.ConnectOrigin.User);
        Scroller.SizeChanged += (_, e) => OnScrollerSizeChanged(e.NewSize);

        // UpdateLook also runs on attach, so a view attached after the state changed shows the
        // current state without waiting for an event.
        AttachedToVisualTree += (_, _) =>
        {
            VM.PropertyChanged += OnViewModelChanged;
            ActualThemeVariantChanged += OnThemeChanged;
            UpdateLook();
        };
        DetachedFromVisualTree += (_, _) =>
        {
            VM.PropertyChanged -= OnViewModelChanged;
            ActualThemeVariantChanged -= OnThemeChanged;
        };

        // In right-to-left locales both chevrons point left and share one geometry.
        if (Loc.Current.IsRightToLeft)
        {
            LocationChevron.Data = Icons.Get("IconChevronLeft");
            PremiumChevron.Data = LocationChevron.Data;
        }
    }

    private void OnThemeChanged(object? sender, EventArgs e) => UpdateLook();

    private void OnViewModelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(MainViewModel.IsConnected):
            case nameof(MainViewModel.StatusTitle):
            case nameof(MainViewModel.IsBusy):
            case nameof(MainViewModel.IsPremium):
            case nameof(MainViewModel.SelectedFlag):
            case nameof(MainViewModel.ConnectButtonText):
                UpdateLook();
                break;
            // A gauge change updates only the gauge and skips the full repaint.
            case nameof(MainViewModel.SpeedGauge):
                Gauge.Value = VM.SpeedGauge;
                break;
        }
    }

    private void OnScrollerSizeChanged(Size size)
    {
        // Example at 1000 by 700: wide, so the side panel moves to row 0, column 1, the layout
        // width is min(944, 980) = 944, and the globe is clamp(min(322, 340), 220, 420) = 322.
        var wide = size.Width >= 780;
        Layout.ColumnDefinitions[1].Width = wide ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
        Layout.ColumnSpacing = wide ? 36 : 0;
        Layout.MaxWidth = wide ? 980 : 560;

        Grid.SetRow(SidePanel, wide ? 0 : 1);
        Grid.SetColumn(SidePanel, wide ? 1 : 0);
        SidePanel.VerticalAlignment = wide ? VerticalAlignment.Center : VerticalAlignment.Top;
        // The floor at 0 keeps a window shorter than 48 from producing a negative minimum height.
        Layout.MinHeight = wide ? System.Math.Max(0, size.Height - 48) : 0;
        Layout.Width = System.Math.Max(0, System.Math.Min(size.Width - 56, wide ? 980 : 560));

        // Example in narrow mode at 400 by 800: min(320, 320) = 320 lies within 200 to 360, so the
        // globe is 320.
        var globeSize = wide
            ? System.Math.Clamp(System.Math.Min(size.Height * 0.46, size.Width * 0.34), 220, 420)
            : System.Math.Clamp(System.Math.Min(size.Height * 0.40, size.Width - 80), 200, 360);
        Globe.Width = Globe.Height = globeSize;
    }

    private void UpdateLook()
    {
        var busy = VM.IsBusy;
        // Busy overrides connected, so while a transition runs the look is "connecting" even if
        // IsConnected is still true.
        var connected = VM.IsConnected && !busy;
        var dark = Paint.IsDark(this);

        Globe.Phase = busy ? GlobePhase.Working : (connected ? GlobePhase.On : GlobePhase.Off);
        Globe.ServerFlag = VM.SelectedFlagCode;
        Gauge.Value = VM.SpeedGauge;

        LockIcon.Data = Icons.Get(connected ? "IconLock" : "IconLockOpen");
        LockIcon.Foreground = Paint.Brush(connected ? Paint.Brand(dark) : Paint.Gold(dark));

        CapsuleRing.IsVisible = busy;
        CapsuleIcon.IsVisible = !busy;
        // The crown appears only when the link is down and the user is not premium. In every other
        // case the power icon is shown.
        CapsuleIcon.Data = Icons.Get(!connected && !VM.IsPremium ? "IconCrown" : "IconPower");
        CapsuleText.Text = busy ? VM.StatusTitle : VM.ConnectButtonText;

        // When connected, the capsule is a flat translucent fill with danger-colored text, border
        // and shadow. Otherwise it gets a diagonal gradient chosen by busy, then non-premium, then
        // premium.
        if (connected)
        {
            Capsule.Background = Paint.Brush(dark
                ? Color.FromArgb(0xD9, 0x1B, 0x24, 0x18)
                : Color.FromArgb(0xF2, 255, 255, 255));
            Capsule.BorderBrush = Paint.Brush(Paint.WithAlpha(Paint.Danger(dark), 0.45));
            Capsule.Foreground = Paint.Brush(Paint.Danger(dark));
            CapsuleRing.Foreground = Capsule.Foreground;
            Capsule.Effect = Shadow(Paint.Danger(dark), 0.18);
        }
        else
        {
            int start, end;
            if (busy)
            {
                start = dark ? 0xC3DB34 : 0x86B51C;
                end = dark ? 0x2E8A24 : 0x146E1B;
            }
            else if (!VM.IsPremium)
            {
                start = dark ? 0xFBBF24 : 0xF59E0B;
                end = dark ? 0xF97316 : 0xEA580C;
            }
            else
            {
                start = dark ? 0x9CC92E : 0x7DB321;
                end = dark ? 0x2FA52A : 0x179A20;
            }
            Capsule.Background = new LinearGradientBrush()
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
                GradientStops = { new GradientStop(Paint.Rgb(start), 0), new GradientStop(Paint.Rgb(end), 1) }
            };
            Capsule.BorderBrush = Paint.Brush(Color.FromArgb(0x32, 255, 255, 255));
            Capsule.Foreground = Brushes.White;
            CapsuleRing.Foreground = Brushes.White;
            // The shadow takes the gradient's end color, so it matches the chosen state.
            Capsule.Effect = Shadow(Paint.Rgb(end), 0.35);
        }
    }

    private static DropShadowEffect Shadow(Color color, double opacity) => new()
    {
        Color = color, Opacity = opacity, BlurRadius = 22, OffsetX = 0, OffsetY = 8
    };

    private async void OnPowerClick(object? sender, RoutedEventArgs e)
    {
        await VM.ToggleConnectionAsync(MainViewModel.ConnectOrigin.User);
    }

    private void OnChangeLocation(object? sender, RoutedEventArgs e) => VM.RequestNavigation(AppPage.Locations);

    private void OnPremium(object? sender, RoutedEventArgs e) => VM.RequestNavigation(AppPage.Account);

    private void OnAnnouncements(object? sender, RoutedEventArgs e) => VM.OpenAnnouncements();

    private void OnOpenPinned(object? sender, RoutedEventArgs e) => VM.OpenPinnedAnnouncement();

    private void OnClosePinned(object? sender, RoutedEventArgs e) => VM.ClosePinnedAnnouncement();

    private async void OnSpeedTest(object? sender, RoutedEventArgs e) => await VM.RunSpeedTestAsync();

    /// <summary>
    /// Setting ConnectError to null is how the error banner is dismissed.
    /// </summary>
    private void OnErrorClosed(object? sender, RoutedEventArgs e) => VM.ConnectError = null;
}
