/*
 * Keeps the Home page's hand-styled controls in step with the shared view-model. While the page is
 * loaded it listens for view-model property changes and theme changes, and the relevant ones all
 * funnel into UpdateLook. UpdateLook derives the globe phase, lock icon, gauge value and capsule
 * styling from IsBusy, IsConnected and IsPremium. Scroller size changes choose the wide or narrow
 * visual state and size the layout grid and globe. Click and tap handlers only forward to the
 * view-model, which owns connection, navigation, announcement and speed-test state.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using VelviRix.App.Controls;
using VelviRix.App.ViewModels;
using System.ComponentModel;
using Microsoft.UI.Xaml.Media;

namespace VelviRix.App.Views;

/// <summary>
/// The Home screen - a split layout with the connect capsule and a live
/// service globe beside the location and speed panels.
/// </summary>
public sealed partial class HomePage : Page
{
    /// <summary>
    /// The app's shared view-model, exposed for the XAML bindings.
    /// </summary>
    public MainViewModel VM => App.VM;

    /// <summary>
    /// Initializes the Home page and wires lifecycle and theme handling.
    /// </summary>
    public HomePage()
    {
        InitializeComponent();
        // Subscribing on Loaded and unsubscribing on Unloaded stops the shared view-model from
        // calling into a page that is off screen. UpdateLook runs once here because changes made
        // while the page was unloaded were never observed.
        Loaded += (_, _) =>
        {
            VM.PropertyChanged += OnViewModelChanged;
            ActualThemeChanged += OnThemeChanged;
            UpdateLook();
        };
        Unloaded += (_, _) =>
        {
            VM.PropertyChanged -= OnViewModelChanged;
            ActualThemeChanged -= OnThemeChanged;
        };
    }

    /// <summary>
    /// The capsule and lock brushes are assigned in code rather than through ThemeResource
    /// bindings, so they have to be reassigned whenever the actual theme flips.
    /// </summary>
    private void OnThemeChanged(FrameworkElement sender, object args) => UpdateLook();

    private void OnViewModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only properties feeding the code-styled controls are handled here, since everything else
        // reaches the page through x:Bind. A SpeedGauge change sets just the gauge value, without
        // restyling the whole capsule.
        switch (e.PropertyName)
        {
            case nameof(VM.IsConnected):
            case nameof(VM.IsBusy):
            case nameof(VM.IsPremium):
            case nameof(VM.SelectedFlag):
            case nameof(VM.ConnectButtonText):
                UpdateLook();
                break;
            case nameof(VM.SpeedGauge):
                Gauge.Value = VM.SpeedGauge;
                break;
        }
    }

    /// <summary>
    /// Switches between the wide two-column and the stacked narrow layout.
    /// </summary>
    private void OnScrollerSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // For example, a 1000 x 700 viewport is wide, so the globe is Clamp(Min(322, 340), 220,
        // 420) = 322. A 500 x 800 viewport is narrow, so the globe is Clamp(Min(320, 420), 200,
        // 360) = 320.
        var wide = e.NewSize.Width >= 780;
        VisualStateManager.GoToState(this, wide ? nameof(Wide) : nameof(Narrow), false);

        // Fill the viewport vertically when wide so the columns use every
        // pixel; only the shared top margin remains above them.
        Layout.MinHeight = wide ? Math.Max(0, e.NewSize.Height - 4) : 0;

        // Keep the content capped in width for easier reading, with a
        // narrower cap in the stacked layout, while still fitting small displays.
        Layout.Width = Math.Max(0, Math.Min(e.NewSize.Width, wide ? 980 : 560));

        // Make the globe as large as the page allows; in wide mode give it
        // the height of the whole row, in narrow mode keep it comfortable
        // above the sidebar panels.
        double globe = wide
            ? Math.Clamp(Math.Min(e.NewSize.Height * 0.46, e.NewSize.Width * 0.34), 220, 420)
            : Math.Clamp(Math.Min(e.NewSize.Height * 0.40, e.NewSize.Width - 80), 200, 360);
        Globe.Width = Globe.Height = globe;
    }

    /// <summary>
    /// Pushes the connection state to the capsule, globe, lock icon and gauge.
    /// </summary>
    private void UpdateLook()
    {
        var busy = VM.IsBusy;
        // Busy overrides connected, so a connection being set up or torn down is drawn as working,
        // never as connected.
        var connected = VM.IsConnected && !busy;

        Globe.Phase = busy ? GlobePhase.Working : connected ? GlobePhase.Connected : GlobePhase.Idle;
        Globe.ServerFlag = VM.SelectedFlagCode;

        // The gauge tracks the measured values in both states.
        Gauge.Value = VM.SpeedGauge;

        // The lock glyph and its brush follow only the connected flag, so the busy state shows the
        // not-connected look.
        LockIcon.Glyph = connected ? "\uE72E" : "\uE785";
        LockIcon.Foreground = ThemeBrush(connected ? "BrandBrush" : "GoldBrush");

        // Capsule: gradient while idle or working, frosted "disconnect" while connected.
        CapsuleRing.IsActive = busy;
        CapsuleRing.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        CapsuleIcon.Visibility = busy ? Visibility.Collapsed : Visibility.Visible;
        // One glyph is used only when the user is neither connected nor premium, matching the
        // PremiumGradientBrush chosen below. Every other state gets the other glyph.
        CapsuleIcon.Glyph = !connected && !VM.IsPremium ? "\uE735" : "\uE7E8";
        // While busy, the ring replaces the icon and the text shows the status title instead of
        // the button label.
        CapsuleText.Text = busy ? VM.StatusTitle : VM.ConnectButtonText;
        if (connected)
        {
            Capsule.Background = ThemeBrush("GlassBrush");
            Capsule.BorderBrush = ThemeBrush("GlassStrokeBrush");
            Capsule.Foreground = ThemeBrush("DangerBrush");
        }
        else
        {
            // The priority is busy first, then premium. A non-premium idle user gets the premium
            // gradient.
            var key = busy ? "WorkingGradientBrush"
                : VM.IsPremium ? "BrandGradientBrush" : "PremiumGradientBrush";
            Capsule.Background = ThemeBrush(key);
            // A white border at alpha 50 of 255 and white text are not theme resources, so they
            // look the same in both themes.
            Capsule.BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(50, 255, 255, 255));
            Capsule.Foreground = new SolidColorBrush(Microsoft.UI.Colors.White);
        }
    }

    /// <summary>
    /// Resolves a brush resource from the theme dictionary for the current
    /// theme rather than the active merge order.
    /// </summary>
    /// <param name="key">The brush resource key to resolve.</param>
    /// <returns>The resolved brush, or <c>null</c> when it is not found.</returns>
    private Brush? ThemeBrush(string key)
    {
        // Any theme other than Dark reads the Light dictionary. A missing dictionary, a missing
        // key or a value that is not a Brush yields null, and assigning that null leaves the
        // property with no brush.
        var theme = ActualTheme == ElementTheme.Dark ? "Dark" : "Light";
        return Application.Current.Resources.ThemeDictionaries.TryGetValue(theme, out var dict)
            && dict is ResourceDictionary themed
            && themed.TryGetValue(key, out var value)
                ? value as Brush
                : null;
    }

    /// <summary>
    /// Toggles the connection from the capsule button.
    /// </summary>
    private async void OnPowerClick(object sender, RoutedEventArgs e) =>
        await VM.ToggleConnectionAsync(MainViewModel.ConnectOrigin.User);

    /// <summary>
    /// Toggles the connection when the globe itself is tapped.
    /// </summary>
    private async void OnGlobeTapped(object sender, TappedRoutedEventArgs e) =>
        await VM.ToggleConnectionAsync(MainViewModel.ConnectOrigin.User);

    /// <summary>
    /// Opens the server picker.
    /// </summary>
    private void OnChangeLocation(object sender, RoutedEventArgs e) =>
        VM.RequestNavigation(AppPage.Locations);

    /// <summary>
    /// Opens the account page for upgrades and plan management.
    /// </summary>
    private void OnPremium(object sender, RoutedEventArgs e) =>
        VM.RequestNavigation(AppPage.Account);

    /// <summary>
    /// Opens the Announcements center.
    /// </summary>
    private void OnAnnouncements(object sender, RoutedEventArgs e) =>
        VM.OpenAnnouncements();

    /// <summary>
    /// Opens the pinned announcement's message.
    /// </summary>
    private void OnOpenPinned(object sender, RoutedEventArgs e) =>
        VM.OpenPinnedAnnouncement();

    /// <summary>
    /// Closes the pinned announcement on Home.
    /// </summary>
    private void OnClosePinned(object sender, RoutedEventArgs e) =>
        VM.ClosePinnedAnnouncement();

    /// <summary>
    /// Runs the speed test.
    /// </summary>
    private async void OnSpeedTest(object sender, RoutedEventArgs e) =>
        await VM.RunSpeedTestAsync();

    /// <summary>
    /// Clears a connection error when the user closes it.
    /// </summary>
    private void OnErrorClosed(InfoBar sender, InfoBarClosedEventArgs args) =>
        VM.ConnectError = null;
}
