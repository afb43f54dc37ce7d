/*
 * Wraps one server group for a selectable list, exposing its name, a cached flag bitmap, a
 * selection flag and an optional ping. Every ping-derived property is computed on read from Ping,
 * so the Ping setter alone notifies all of them.
 */
using Avalonia.Media;
using Avalonia.Media.Imaging;
using VelviRix.App.Core;

namespace VelviRix.App.ViewModels
{
    public sealed class LocationItem : ObservableObject
    {
        private static readonly IBrush Good = new SolidColorBrush(Color.FromArgb(255, 63, 185, 58), 1.0);
        private static readonly IBrush Fair = new SolidColorBrush(Color.FromArgb(255, 245, 158, 11), 1.0);
        private static readonly IBrush Poor = new SolidColorBrush(Color.FromArgb(255, 239, 68, 68), 1.0);

        private bool _isSelected;
        private int? _ping;

        public LocationItem(ServerGroup group) { Group = group; }

        public ServerGroup Group { get; }
        public string Name => Group.DisplayName;
        public Bitmap Flag => FlagImages.For(Group.Image);

        public bool IsSelected
        {
            get => _isSelected;
            set => Set(ref _isSelected, value, nameof(IsSelected));
        }

        public int? Ping
        {
            get => _ping;
            set
            {
                // Dependent properties are re-announced only when Set reports a real change, so
                // assigning the same ping twice raises nothing.
                if (Set(ref _ping, value, nameof(Ping)))
                    RaiseMany(new[] { nameof(PingText), nameof(HasPing), nameof(Bar2Opacity), nameof(Bar3Opacity), nameof(PingBrush) });
            }
        }

        public string PingText => Ping.HasValue ? $"{Ping.Value} ms" : "";

        /// <summary>
        /// A null ping gives 0 bars, which dims bars two and three and falls through to the Poor
        /// brush. For example, 80 gives 3 bars, 180 gives 2, and 300 gives 1.
        /// </summary>
        private int Bars => Ping switch
        {
            null => 0,
            < 120 => 3,
            < 250 => 2,
            _ => 1
        };

        public bool HasPing => Ping.HasValue;
        public double Bar2Opacity => Bars >= 2 ? 1.0 : 0.25;
        public double Bar3Opacity => Bars >= 3 ? 1.0 : 0.25;
        public IBrush PingBrush => Bars switch { 3 => Good, 2 => Fair, _ => Poor };
    }
}
