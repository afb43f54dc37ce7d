/*
 * Builds the whole home screen in code: PopulateLayout creates a scroll viewer that holds a
 * two-row grid, with a connection column in the first row and a side panel in the second. The
 * connection column holds the header, the pinned announcement card, the globe, the status text,
 * the notice and error bars and the power capsule. The side panel holds the location row, the
 * speed test, the premium row and a feature list. Most text and visibility come from bindings to
 * property names on the DataContext, localized strings come through Localize, and colors come from
 * dynamic resource keys, so theme and language changes reach the controls without rebuilding them.
 * Controls that must be found later are registered by name in one NameScope, which is attached to
 * the view at the end. Small factories (Icon, Chip, Metric, Feature, Divider, SignalBar) build the
 * repeated pieces.
 */
using System;
using System.Net.NetworkInformation;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Immutable;
using Avalonia.Platform;
using Avalonia.Threading;
using VelviRix.App.Controls;
using VelviRix.App.Core;

namespace VelviRix.App.Views;

public partial class HomeView : UserControl
{
    private ScrollViewer Scroller = null!;
    private Grid Layout = null!;
    private StackPanel SidePanel = null!;
    private GlobeView Globe = null!;
    private SpeedGauge Gauge = null!;
    private PathIcon LockIcon = null!;
    private PathIcon LocationChevron = null!;
    private PathIcon PremiumChevron = null!;
    private Button Capsule = null!;
    private PathIcon CapsuleIcon = null!;
    private VelviRix.App.Controls.Spinner CapsuleRing = null!;
    private TextBlock CapsuleText = null!;

    /// <summary>
    /// The home screen has no markup: PopulateLayout builds the tree, and the named controls are
    /// taken from the NameScope it attaches. Localize's L ignores its service provider, so an
    /// empty container serves.
    /// </summary>
    private void InitializeComponent()
    {
        PopulateLayout(new System.ComponentModel.Design.ServiceContainer(), this);
        var names = NameScope.GetNameScope(this)!;
        Scroller = names.Find<ScrollViewer>("Scroller")!;
        Layout = names.Find<Grid>("Layout")!;
        SidePanel = names.Find<StackPanel>("SidePanel")!;
        Globe = names.Find<GlobeView>("Globe")!;
        Gauge = names.Find<SpeedGauge>("Gauge")!;
        LockIcon = names.Find<PathIcon>("LockIcon")!;
        LocationChevron = names.Find<PathIcon>("LocationChevron")!;
        PremiumChevron = names.Find<PathIcon>("PremiumChevron")!;
        Capsule = names.Find<Button>("Capsule")!;
        CapsuleIcon = names.Find<PathIcon>("CapsuleIcon")!;
        CapsuleRing = names.Find<VelviRix.App.Controls.Spinner>("CapsuleRing")!;
        CapsuleText = names.Find<TextBlock>("CapsuleText")!;
    }

    /// <summary>
    /// Replaces view.Content with a new tree, and uses services only to resolve localized strings
    /// in Localize. Every Click handler is an instance method on the passed view, so the tree is
    /// tied to that one view. A name registered twice here would make the NameScope throw, so each
    /// registered name must stay unique.
    /// </summary>
    private static void PopulateLayout(IServiceProvider services, HomeView view)
    {
        // Collects every named control of the tree. It is attached to the view and completed only
        // at the end, so name lookups through the view see these controls only after this method
        // returns.
        var names = new NameScope();

        // Horizontal scrolling is disabled, so the content is measured against the viewport width.
        // Without that, MaxWidth limits and text wrapping inside would never trigger, because the
        // available width would be unbounded.
        var scroller = new ScrollViewer
        {
            Name = "Scroller",
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        names.Register("Scroller", scroller);
        view.Content = scroller;

        // The second column is zero wide, so both children live in column 0. The connection column
        // sits in row 0 by default and the side panel is placed in row 1. MaxWidth 560 caps the
        // grid itself; the 28-pixel side margins sit outside that cap.
        var layout = new Grid
        {
            Name = "Layout",
            Margin = new Thickness(28, 16, 28, 28),
            RowSpacing = 18,
            MaxWidth = 560,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            ColumnDefinitions = new ColumnDefinitions("*,0"),
            RowDefinitions = new RowDefinitions("Auto,Auto")
        };
        names.Register("Layout", layout);
        scroller.Content = layout;

        // No Grid attached properties are set, so this lands in row 0, column 0 of the layout
        // grid.
        var connectionColumn = new StackPanel
        {
            Name = "ConnectionColumn",
            Spacing = 14,
            MaxWidth = 440,
            VerticalAlignment = VerticalAlignment.Center
        };
        names.Register("ConnectionColumn", connectionColumn);
        layout.Children.Add(connectionColumn);

        // The app icon is decoded synchronously from an embedded avares asset while the tree is
        // built. If the asset is missing, AssetLoader.Open throws and the whole layout fails.
        using var appIcon = AssetLoader.Open(new Uri("avares://VelviRix/Assets/AppIcon.png"));
        var brand = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                new Border
                {
                    // ClipToBounds together with the corner radius crops the square image to
                    // rounded corners; without it the bitmap would draw over the corners.
                    CornerRadius = new CornerRadius(9),
                    Width = 30,
                    Height = 30,
                    ClipToBounds = true,
                    Child = new Image
                    {
                        Source = new Bitmap(appIcon),
                        Stretch = Stretch.UniformToFill
                    }
                },
                new TextBlock
                {
                    Text = "VelviRix",
                    FontSize = 20,
                    FontWeight = FontWeight.Black,
                    VerticalAlignment = VerticalAlignment.Center
                }
            }
        };

        // A round icon button that opens announcements; its tooltip text comes from the
        // "announcements" key.
        var announcementsButton = new Button { Classes = { "round" }, Content = Icon(view, "IconBell", 15) };
        announcementsButton.Click += view.OnAnnouncements;
        Localize(announcementsButton, ToolTip.TipProperty, "announcements", services);

        // Overlays the button through the shared Panel below. The negative top and right margins
        // push it 4 pixels past the button's corner. Hit testing is off so clicks on the badge
        // still reach the button underneath. Height 18 with radius 9 makes a circle for one
        // character, and MinWidth plus padding lets longer text such as two digits grow it into a
        // pill.
        var unreadBadge = new Border
        {
            [!Border.BackgroundProperty] = new DynamicResourceExtension("DangerBrush"),
            CornerRadius = new CornerRadius(9),
            MinWidth = 18,
            Height = 18,
            Padding = new Thickness(4, 0, 4, 0),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, -4, -4, 0),
            IsHitTestVisible = false,
            [!Visual.IsVisibleProperty] = new Binding("HasUnreadAnnouncements"),
            Child = new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("UnreadBadgeText"),
                FontSize = 10,
                FontWeight = FontWeight.Bold,
                Foreground = new ImmutableSolidColorBrush(Colors.White),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        };

        // The Panel stacks button and badge in the same cell. Binding IsVisible here hides both
        // together when AnnouncementsEnabled is false, whatever HasUnreadAnnouncements says.
        var announcements = new Panel
        {
            [!Visual.IsVisibleProperty] = new Binding("AnnouncementsEnabled"),
            Children = { announcementsButton, unreadBadge }
        };

        // This header button and the premium row further down both call OnPremium, so both entry
        // points share one handler.
        var premiumButton = new Button { Classes = { "round" }, Content = Icon(view, "IconCrown", 15, "GoldBrush") };
        premiumButton.Click += view.OnPremium;
        Localize(premiumButton, ToolTip.TipProperty, "premium", services);

        // The "*,Auto" columns let the brand take the remaining width on the left, while the
        // buttons keep their natural width on the right.
        connectionColumn.Children.Add(new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Children =
            {
                brand,
                new StackPanel
                {
                    [Grid.ColumnProperty] = 1,
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    Children = { announcements, premiumButton }
                }
            }
        });

        // Sits in column 2 of the pinned card's four-column grid. Its caption is bound to
        // PinnedButtonText rather than localized here.
        var openPinnedButton = new Button
        {
            [Grid.ColumnProperty] = 2,
            [!ContentControl.ContentProperty] = new Binding("PinnedButtonText"),
            Classes = { "accent" },
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(12, 5, 12, 5),
            FontSize = 12,
            FontWeight = FontWeight.Bold,
            VerticalAlignment = VerticalAlignment.Center
        };
        openPinnedButton.Click += view.OnOpenPinned;

        // Column 3, the last Auto column, so the close icon stays at the card's far edge.
        var closePinnedButton = new Button
        {
            [Grid.ColumnProperty] = 3,
            Classes = { "plain" },
            VerticalAlignment = VerticalAlignment.Center,
            Content = Icon(view, "IconClose", 11, "SecondaryTextBrush")
        };
        closePinnedButton.Click += view.OnClosePinned;
        Localize(closePinnedButton, ToolTip.TipProperty, "close", services);

        // Shown only while HasPinnedAnnouncement is true. The columns are icon, title, open and
        // close. The title takes the star column, wraps to at most two lines and then ends in an
        // ellipsis, so a long title cannot push the buttons out.
        connectionColumn.Children.Add(new Border
        {
            Classes = { "card" },
            Padding = new Thickness(12, 10, 6, 10),
            CornerRadius = new CornerRadius(18),
            [!Visual.IsVisibleProperty] = new Binding("HasPinnedAnnouncement"),
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto"),
                ColumnSpacing = 10,
                Children =
                {
                    new Border
                    {
                        // A fixed 34 by 34 tile, so the megaphone icon keeps the same footprint
                        // whatever the title's height.
                        Width = 34,
                        Height = 34,
                        CornerRadius = new CornerRadius(10),
                        [!Border.BackgroundProperty] = new DynamicResourceExtension("HaloBrush"),
                        Child = Icon(view, "IconMegaphone", 15, "BrandBrush")
                    },
                    new TextBlock
                    {
                        [Grid.ColumnProperty] = 1,
                        [!TextBlock.TextProperty] = new Binding("PinnedTitle"),
                        FontWeight = FontWeight.SemiBold,
                        TextWrapping = TextWrapping.Wrap,
                        MaxLines = 2,
                        TextTrimming = TextTrimming.CharacterEllipsis,
                        VerticalAlignment = VerticalAlignment.Center
                    },
                    openPinnedButton,
                    closePinnedButton
                }
            }
        });

        // Fixed at 340 square inside a column capped at 440. It is registered as "Globe" so it can
        // be looked up by name.
        var globe = new GlobeView
        {
            Name = "Globe",
            Width = 340,
            Height = 340,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        names.Register("Globe", globe);
        connectionColumn.Children.Add(globe);

        // Starts with the open-lock geometry and is registered as "LockIcon", so its geometry can
        // be found and changed by name.
        var lockIcon = Icon(view, "IconLockOpen", 13);
        lockIcon.Name = "LockIcon";
        names.Register("LockIcon", lockIcon);

        // The status block has a title, a subtitle led by the lock icon, and a chip row that shows
        // only while IsConnected is true. The elapsed-time text is forced left-to-right so its
        // digits and separators keep their order when the surrounding UI flows right-to-left.
        connectionColumn.Children.Add(new StackPanel
        {
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Center,
            Children =
            {
                new TextBlock
                {
                    // A large bound title, centered under the globe.
                    [!TextBlock.TextProperty] = new Binding("StatusTitle"),
                    FontSize = 32,
                    FontWeight = FontWeight.Black,
                    HorizontalAlignment = HorizontalAlignment.Center
                },
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 6,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Children =
                    {
                        lockIcon,
                        new TextBlock
                        {
                            [!TextBlock.TextProperty] = new Binding("StatusSubtitle"),
                            [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("SecondaryTextBrush"),
                            FontWeight = FontWeight.SemiBold
                        }
                    }
                },
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 10,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 4, 0, 0),
                    [!Visual.IsVisibleProperty] = new Binding("IsConnected"),
                    Children =
                    {
                        Chip(view, "IconClock", new TextBlock
                        {
                            [!TextBlock.TextProperty] = new Binding("ElapsedText"),
                            FontWeight = FontWeight.SemiBold,
                            FlowDirection = FlowDirection.LeftToRight
                        }),
                        Chip(view, "IconGhost", new TextBlock
                        {
                            Text = "Ghost",
                            FontWeight = FontWeight.SemiBold
                        })
                    }
                }
            }
        });

        // A notice bar shown only while HasLocationNotice is true. The text wraps at 360 so a long
        // notice grows in height instead of widening the column.
        connectionColumn.Children.Add(new Border
        {
            Classes = { "bar" },
            HorizontalAlignment = HorizontalAlignment.Center,
            [!Visual.IsVisibleProperty] = new Binding("HasLocationNotice"),
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 10,
                Children =
                {
                    Icon(view, "IconInfo", 16, "InfoBrush"),
                    new TextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding("LocationNotice"),
                        TextWrapping = TextWrapping.Wrap,
                        MaxWidth = 360
                    }
                }
            }
        });

        // Centered vertically because the message beside it may wrap to several lines, and the
        // icon should sit beside their middle.
        var errorIcon = Icon(view, "IconError", 16, "DangerBrush");
        errorIcon.VerticalAlignment = VerticalAlignment.Center;

        // Column 2 of the error bar grid. Clicking it calls OnErrorClosed; the bar's visibility
        // itself follows HasConnectError.
        var closeErrorButton = new Button
        {
            [Grid.ColumnProperty] = 2,
            Classes = { "plain" },
            VerticalAlignment = VerticalAlignment.Center,
            Content = Icon(view, "IconClose", 10)
        };
        closeErrorButton.Click += view.OnErrorClosed;

        // Uses both the "bar" and "error" style classes and appears only while HasConnectError is
        // true. The message column wraps at 340.
        connectionColumn.Children.Add(new Border
        {
            Classes = { "bar", "error" },
            HorizontalAlignment = HorizontalAlignment.Center,
            [!Visual.IsVisibleProperty] = new Binding("HasConnectError"),
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                ColumnSpacing = 10,
                Children =
                {
                    errorIcon,
                    new TextBlock
                    {
                        [Grid.ColumnProperty] = 1,
                        [!TextBlock.TextProperty] = new Binding("ConnectError"),
                        TextWrapping = TextWrapping.Wrap,
                        MaxWidth = 340,
                        VerticalAlignment = VerticalAlignment.Center
                    },
                    closeErrorButton
                }
            }
        });

        // The power icon and the spinner below share one Panel cell, so they overlap. Each is
        // registered by name so code can switch which one is visible.
        var capsuleIcon = Icon(view, "IconPower", 18);
        capsuleIcon.Name = "CapsuleIcon";
        names.Register("CapsuleIcon", capsuleIcon);

        // Hidden at first, so only the power icon shows until something turns the ring on through
        // its name.
        var capsuleRing = new VelviRix.App.Controls.Spinner
        {
            Name = "CapsuleRing",
            Width = 20,
            Height = 20,
            Foreground = new ImmutableSolidColorBrush(Colors.White),
            IsVisible = false
        };
        names.Register("CapsuleRing", capsuleRing);

        // Has neither Text nor a binding, so the capsule shows no label until it is set through
        // the registered name "CapsuleText".
        var capsuleText = new TextBlock
        {
            Name = "CapsuleText",
            FontSize = 19,
            FontWeight = FontWeight.Bold,
            VerticalAlignment = VerticalAlignment.Center
        };
        names.Register("CapsuleText", capsuleText);

        // A corner radius of 30 is half the 60 height, which gives fully rounded ends. The button
        // stretches to the column width but never past 380.
        var capsule = new Button
        {
            Name = "Capsule",
            Classes = { "capsule" },
            Height = 60,
            CornerRadius = new CornerRadius(30),
            MaxWidth = 380,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            BorderThickness = new Thickness(1),
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 12,
                Children =
                {
                    new Panel
                    {
                        // The fixed 24-pixel width holds both the 18-pixel icon and the 20-pixel
                        // ring, so switching between them does not move the label.
                        Width = 24,
                        VerticalAlignment = VerticalAlignment.Center,
                        Children = { capsuleIcon, capsuleRing }
                    },
                    capsuleText
                }
            }
        };
        names.Register("Capsule", capsule);
        // The capsule's only action; the click goes to OnPowerClick.
        capsule.Click += view.OnPowerClick;
        connectionColumn.Children.Add(capsule);

        // Row 1 of the layout grid, directly under the connection column, and slightly narrower at
        // a 420 cap.
        var sidePanel = new StackPanel
        {
            Name = "SidePanel",
            [Grid.RowProperty] = 1,
            [Grid.ColumnProperty] = 0,
            Spacing = 14,
            MaxWidth = 420
        };
        names.Register("SidePanel", sidePanel);
        layout.Children.Add(sidePanel);

        // A secondary-style caption above the selected location name.
        var currentLocationLabel = new TextBlock { Classes = { "secondary" } };
        Localize(currentLocationLabel, TextBlock.TextProperty, "current_location", services);

        // The four bars are 5, 8, 11 and 14 high. The one named dimmedBar is the 14-high bar,
        // drawn at 35% opacity. Nothing binds these bars, so the indicator always shows three bars
        // lit and one dimmed.
        var dimmedBar = SignalBar(14);
        dimmedBar.Opacity = 0.35;

        // Placed in column 3 of the location row and registered as "LocationChevron".
        var locationChevron = Icon(view, "IconChevronRight", 12, "SecondaryTextBrush");
        locationChevron.Name = "LocationChevron";
        Grid.SetColumn(locationChevron, 3);
        names.Register("LocationChevron", locationChevron);

        // The location row has four columns: flag, label and name, signal bars, chevron. The bars'
        // panel is forced left-to-right so they always rise from left to right, and the selected
        // name ends in an ellipsis before it can squeeze the bars out.
        var locationButton = new Button
        {
            Classes = { "glassRow" },
            Content = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto"),
                ColumnSpacing = 14,
                Children =
                {
                    new Border
                    {
                        // A radius of 21 is half the 42 size, so the flag is cropped to a circle
                        // with a thin stroke border.
                        Width = 42,
                        Height = 42,
                        CornerRadius = new CornerRadius(21),
                        ClipToBounds = true,
                        [!Border.BorderBrushProperty] = new DynamicResourceExtension("CardStrokeBrush"),
                        BorderThickness = new Thickness(1),
                        Child = new Image
                        {
                            [!Image.SourceProperty] = new Binding("SelectedFlag"),
                            Stretch = Stretch.UniformToFill
                        }
                    },
                    new StackPanel
                    {
                        [Grid.ColumnProperty] = 1,
                        VerticalAlignment = VerticalAlignment.Center,
                        Spacing = 1,
                        Children =
                        {
                            currentLocationLabel,
                            new TextBlock
                            {
                                [!TextBlock.TextProperty] = new Binding("SelectedName"),
                                FontWeight = FontWeight.Bold,
                                TextTrimming = TextTrimming.CharacterEllipsis
                            }
                        }
                    },
                    new StackPanel
                    {
                        [Grid.ColumnProperty] = 2,
                        Orientation = Orientation.Horizontal,
                        Spacing = 2,
                        VerticalAlignment = VerticalAlignment.Center,
                        FlowDirection = FlowDirection.LeftToRight,
                        Children = { SignalBar(5), SignalBar(8), SignalBar(11), dimmedBar }
                    },
                    locationChevron
                }
            }
        };
        // Clicking anywhere on the row calls OnChangeLocation.
        locationButton.Click += view.OnChangeLocation;
        sidePanel.Children.Add(locationButton);

        // Label of the start button, taken from the "speed_run" key.
        var speedRunLabel = new TextBlock { FontWeight = FontWeight.Bold };
        Localize(speedRunLabel, TextBlock.TextProperty, "speed_run", services);

        // Shown only while ShowSpeedButton is true. Both this button and the card's "again" link
        // call OnSpeedTest, so a first run and a repeat run go through the same handler.
        var speedButton = new Button
        {
            Classes = { "glassRow" },
            HorizontalContentAlignment = HorizontalAlignment.Center,
            [!Visual.IsVisibleProperty] = new Binding("ShowSpeedButton"),
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Children = { Icon(view, "IconSpeed", 14), speedRunLabel }
            }
        };
        speedButton.Click += view.OnSpeedTest;
        sidePanel.Children.Add(speedButton);

        // Heading of the speed card, taken from the "speed_test" key.
        var speedTestLabel = new TextBlock { FontWeight = FontWeight.Bold };
        Localize(speedTestLabel, TextBlock.TextProperty, "speed_test", services);

        // Caption of the repeat link, taken from the "speed_again" key.
        var speedAgainLabel = new TextBlock { FontWeight = FontWeight.SemiBold };
        Localize(speedAgainLabel, TextBlock.TextProperty, "speed_again", services);

        // Disabled while IsNotSpeedTesting is false, so a second test cannot be started while one
        // is running.
        var speedAgainButton = new Button
        {
            [Grid.ColumnProperty] = 1,
            Classes = { "link" },
            [!InputElement.IsEnabledProperty] = new Binding("IsNotSpeedTesting"),
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Children = { Icon(view, "IconRefresh", 12), speedAgainLabel }
            }
        };
        // Same handler as speedButton.
        speedAgainButton.Click += view.OnSpeedTest;

        // Registered as "Gauge" so it can be found by name.
        var gauge = new SpeedGauge { Name = "Gauge" };
        names.Register("Gauge", gauge);

        // Shown only while ShowSpeedCard is true. From top to bottom it holds the header, the
        // gauge with the metrics, and an optional status line.
        sidePanel.Children.Add(new Border
        {
            Classes = { "card" },
            [!Visual.IsVisibleProperty] = new Binding("ShowSpeedCard"),
            Child = new StackPanel
            {
                Spacing = 12,
                Children =
                {
                    new Grid
                    {
                        // The "*,Auto" columns keep the heading on the left and the repeat link at
                        // its natural width on the right.
                        ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                        Children =
                        {
                            new StackPanel
                            {
                                Orientation = Orientation.Horizontal,
                                Spacing = 8,
                                Children = { Icon(view, "IconSpeed", 14), speedTestLabel }
                            },
                            speedAgainButton
                        }
                    },
                    new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("120,*"),
                        ColumnSpacing = 14,
                        Children =
                        {
                            new Panel
                            {
                                // The gauge sits in a fixed 120-wide column, and this 78-high cell
                                // overlays the headline on it. The headline is bottom-aligned with
                                // a 2-pixel margin. The cell is forced left-to-right so the gauge
                                // and its numbers are not mirrored in right-to-left layouts.
                                Height = 78,
                                VerticalAlignment = VerticalAlignment.Center,
                                FlowDirection = FlowDirection.LeftToRight,
                                Children =
                                {
                                    gauge,
                                    new StackPanel
                                    {
                                        VerticalAlignment = VerticalAlignment.Bottom,
                                        HorizontalAlignment = HorizontalAlignment.Center,
                                        Margin = new Thickness(0, 0, 0, 2),
                                        Children =
                                        {
                                            new TextBlock
                                            {
                                                // The big bound number. The "Mbps" caption under it
                                                // is pulled up 4 pixels by its negative top margin
                                                // so the two read as one unit.
                                                [!TextBlock.TextProperty] = new Binding("SpeedHeadline"),
                                                FontSize = 24,
                                                FontWeight = FontWeight.Black,
                                                HorizontalAlignment = HorizontalAlignment.Center
                                            },
                                            new TextBlock
                                            {
                                                Text = "Mbps",
                                                FontSize = 10,
                                                [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("SecondaryTextBrush"),
                                                HorizontalAlignment = HorizontalAlignment.Center,
                                                Margin = new Thickness(0, -4, 0, 0)
                                            }
                                        }
                                    }
                                }
                            },
                            new StackPanel
                            {
                                [Grid.ColumnProperty] = 1,
                                Spacing = 6,
                                Children =
                                {
                                    Metric(view, services, "IconDown", "BrandBrush", "speed_download", "DownloadText"),
                                    Metric(view, services, "IconUp", "LimeBrush", "speed_upload", "UploadText"),
                                    Metric(view, services, "IconClock", "GoldBrush", "speed_ping", "PingText")
                                }
                            }
                        }
                    },
                    new TextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding("SpeedStatus"),
                        Classes = { "secondary" },
                        [!Visual.IsVisibleProperty] = new Binding("HasSpeedStatus")
                    }
                }
            }
        });

        // The crown is forced white rather than given a resource brush, so it stays readable on
        // the premium gradient tile.
        var premiumCrown = Icon(view, "IconCrown", 18);
        premiumCrown.Foreground = new ImmutableSolidColorBrush(Colors.White);

        // Heading of the premium row, taken from the "go_premium" key.
        var goPremiumLabel = new TextBlock { FontWeight = FontWeight.Bold };
        Localize(goPremiumLabel, TextBlock.TextProperty, "go_premium", services);

        // Secondary line under the heading, taken from the "win_premium_subtitle" key.
        var premiumSubtitle = new TextBlock { Classes = { "secondary" } };
        Localize(premiumSubtitle, TextBlock.TextProperty, "win_premium_subtitle", services);

        // Placed in column 2, the last column of the premium row's three-column grid, and
        // registered as "PremiumChevron".
        var premiumChevron = Icon(view, "IconChevronRight", 12, "SecondaryTextBrush");
        premiumChevron.Name = "PremiumChevron";
        Grid.SetColumn(premiumChevron, 2);
        names.Register("PremiumChevron", premiumChevron);

        // Shown only while IsNotPremium is true, so it disappears for premium users. The header's
        // crown button has no such binding and stays visible.
        var premiumRow = new Button
        {
            Classes = { "glassRow" },
            [!Visual.IsVisibleProperty] = new Binding("IsNotPremium"),
            Content = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                ColumnSpacing = 14,
                Children =
                {
                    new Border
                    {
                        // A radius of 14 on a 42-pixel tile gives a rounded square, unlike the
                        // circular flag in the location row.
                        Width = 42,
                        Height = 42,
                        CornerRadius = new CornerRadius(14),
                        [!Border.BackgroundProperty] = new DynamicResourceExtension("PremiumGradientBrush"),
                        Child = premiumCrown
                    },
                    new StackPanel
                    {
                        [Grid.ColumnProperty] = 1,
                        VerticalAlignment = VerticalAlignment.Center,
                        Children = { goPremiumLabel, premiumSubtitle }
                    },
                    premiumChevron
                }
            }
        };
        // Shares OnPremium with the header crown button.
        premiumRow.Click += view.OnPremium;
        sidePanel.Children.Add(premiumRow);

        // A static list of three localized features with a one-pixel divider between each pair;
        // nothing in it is bound.
        sidePanel.Children.Add(new Border
        {
            Classes = { "card" },
            Padding = new Thickness(18, 6, 18, 6),
            Child = new StackPanel
            {
                Children =
                {
                    Feature(view, services, "IconGhost", "feature_ghost"),
                    Divider(),
                    Feature(view, services, "IconEyeOff", "no_data"),
                    Divider(),
                    Feature(view, services, "IconFlash", "unlimited_speed")
                }
            }
        });

        // The scope is attached to the view before Complete. After Complete the scope accepts no
        // more registrations, so every Register call must come before this point.
        NameScope.SetNameScope(view, names);
        names.Complete();
    }

    /// <summary>
    /// Wraps a BrandBrush-tinted icon and a caller-built TextBlock in a "chip" border. Because the
    /// caller builds the text, it can bind it or fix its flow direction, as the elapsed-time chip
    /// does.
    /// </summary>
    private static Border Chip(HomeView view, string iconKey, TextBlock text) => new Border
    {
        Classes = { "chip" },
        Child = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 7,
            Children = { Icon(view, iconKey, 13, "BrandBrush"), text }
        }
    };

    /// <summary>
    /// Builds one speed row: a tinted icon and a localized label on the left, and on the right a
    /// bold value bound to valuePath. For example, ("IconDown", "BrandBrush", "speed_download",
    /// "DownloadText") yields a row whose value follows DownloadText. The value is forced
    /// left-to-right so numbers and units keep their order.
    /// </summary>
    private static Border Metric(HomeView view, IServiceProvider services, string iconKey, string brushKey, string labelKey, string valuePath)
    {
        var label = new TextBlock
        {
            FontSize = 12,
            [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("SecondaryTextBrush")
        };
        Localize(label, TextBlock.TextProperty, labelKey, services);

        return new Border
        {
            Classes = { "metric" },
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Children =
                {
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 8,
                        Children = { Icon(view, iconKey, 12, brushKey), label }
                    },
                    new TextBlock
                    {
                        [Grid.ColumnProperty] = 1,
                        FontWeight = FontWeight.Bold,
                        FontSize = 13,
                        FlowDirection = FlowDirection.LeftToRight,
                        [!TextBlock.TextProperty] = new Binding(valuePath)
                    }
                }
            }
        };
    }

    /// <summary>
    /// Builds one feature line: an icon in a fixed 24-pixel column, so the texts of all features
    /// line up, and a localized text that wraps in the star column. The 10-pixel top and bottom
    /// margins space the lines around the dividers.
    /// </summary>
    private static Grid Feature(HomeView view, IServiceProvider services, string iconKey, string textKey)
    {
        var text = new TextBlock
        {
            [Grid.ColumnProperty] = 1,
            FontSize = 13,
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap
        };
        Localize(text, TextBlock.TextProperty, textKey, services);

        return new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("24,*"),
            ColumnSpacing = 12,
            Margin = new Thickness(0, 10, 0, 10),
            Children = { Icon(view, iconKey, 15, "BrandBrush"), text }
        };
    }

    /// <summary>
    /// One pixel high with no width set, so it stretches across the card. It uses CardStrokeBrush
    /// so it follows the theme.
    /// </summary>
    private static Rectangle Divider() => new Rectangle
    {
        Height = 1,
        [!Shape.FillProperty] = new DynamicResourceExtension("CardStrokeBrush")
    };

    /// <summary>
    /// Three pixels wide with slightly rounded corners. Bottom alignment inside the horizontal
    /// StackPanel makes bars of different heights share one baseline, which gives the rising
    /// staircase.
    /// </summary>
    private static Rectangle SignalBar(double height) => new Rectangle
    {
        Width = 3,
        Height = height,
        RadiusX = 1,
        RadiusY = 1,
        VerticalAlignment = VerticalAlignment.Bottom,
        [!Shape.FillProperty] = new DynamicResourceExtension("BrandBrush")
    };

    /// <summary>
    /// Creates a square PathIcon of the given size. With a brushKey the Foreground follows that
    /// resource dynamically; without one the icon keeps its default Foreground.
    /// </summary>
    private static PathIcon Icon(HomeView view, string key, double size, string? brushKey = null)
    {
        var icon = new PathIcon { Width = size, Height = size };
        // If the key is missing or does not resolve to a Geometry, Data stays unset and the icon
        // draws nothing, with no error raised.
        if (FindResource(view, key) is Geometry data)
            icon.Data = data;
        // A dynamic resource binding rather than a one-time lookup, so the tint changes along with
        // the theme.
        if (brushKey != null)
            icon[!TemplatedControl.ForegroundProperty] = new DynamicResourceExtension(brushKey);
        return icon;
    }

    /// <summary>
    /// Looks the key up through the view first and then in the application resources. It returns
    /// null when neither has the key.
    /// </summary>
    private static object? FindResource(HomeView view, string key)
    {
        // The view's own lookup walks its parents, which may not reach the application resources
        // while the view is not yet attached to a tree. That is why the application is tried
        // second.
        if (view.TryFindResource(key, out var value))
            return value;
        if (Application.Current != null && Application.Current.TryFindResource(key, out value))
            return value;
        return null;
    }

    /// <summary>
    /// Resolves the localized value for key through services and applies it to the given property
    /// of target.
    /// </summary>
    private static void Localize(AvaloniaObject target, AvaloniaProperty property, string key, IServiceProvider services)
    {
        var value = new L { Key = key }.ProvideValue(services);
        // A binding result is attached with Bind, so the target follows later changes of the
        // value; any other result is written once with SetValue.
        if (value is IBinding binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
    }
}
