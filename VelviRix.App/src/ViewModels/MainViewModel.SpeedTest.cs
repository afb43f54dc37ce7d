/*
 * Runs ping, download and upload measurements through the speed service and exposes live and final
 * values as text and a gauge. A single 45-second cancellation source bounds the whole run. On any
 * failure or timeout, the values already reached stay shown with a failure status. A completed run
 * sets _hasSpeedResult, which shows the card, hides the run button and changes its caption.
 * ResetSpeedTest clears that result when the tunnel goes down.
 */
namespace VelviRix.App.ViewModels;

using VelviRix.App.Core;

public sealed partial class MainViewModel
{
    private bool _isSpeedTesting;
    private double _speedGauge;

    public bool IsSpeedTesting
    {
        get => _isSpeedTesting;
        private set { if (Set(ref _isSpeedTesting, value)) RaiseSpeedVisibility(); }
    }

    public bool IsNotSpeedTesting => !IsSpeedTesting;

    public string PingText { get => _pingText; private set => Set(ref _pingText, value); }
    public string DownloadText { get => _downloadText; private set => Set(ref _downloadText, value); }
    public string UploadText { get => _uploadText; private set => Set(ref _uploadText, value); }

    public string SpeedStatus
    {
        get => _speedStatus;
        private set { if (Set(ref _speedStatus, value)) Raise(nameof(HasSpeedStatus)); }
    }

    public bool HasSpeedStatus => !string.IsNullOrEmpty(SpeedStatus);
    public string SpeedHeadline { get => _speedHeadline; private set => Set(ref _speedHeadline, value); }

    public bool ShowSpeedCard => IsSpeedTesting || _hasSpeedResult;

    /// <summary>
    /// The run button shows only while connected and with no card showing.
    /// </summary>
    public bool ShowSpeedButton => IsConnected && !ShowSpeedCard;

    private void RaiseSpeedVisibility() =>
        RaiseMany(nameof(IsNotSpeedTesting), nameof(SpeedButtonText),
                  nameof(ShowSpeedCard), nameof(ShowSpeedButton));

    public double SpeedGauge
    {
        get => _speedGauge;
        private set => Set(ref _speedGauge, value);
    }

    public string SpeedButtonText => Loc.Get(_hasSpeedResult ? "speed_again" : "speed_run");

    private bool _hasSpeedResult;
    private CancellationTokenSource _speedCts;

    public async Task RunSpeedTestAsync()
    {
        // A second call during a run does nothing.
        if (IsSpeedTesting) return;
        IsSpeedTesting = true;
        // The timeout covers all three phases together, not each one.
        _speedCts = new CancellationTokenSource(TimeSpan.FromSeconds(45));
        var token = _speedCts.Token;
        // Old values are blanked before the new run starts.
        PingText = DownloadText = UploadText = SpeedHeadline = "—";
        SpeedGauge = 0;
        try
        {
            SpeedStatus = Loc.Get("speed_testing_ping");
            var ping = await _speed.PingAsync(token);
            PingText = $"{ping:0} ms";

            SpeedStatus = Loc.Get("speed_testing_download");
            var down = await _speed.DownloadAsync(
                progress: new Progress<double>(v =>
                {
                    DownloadText = FormatMbps(v);
                    SpeedHeadline = Number(v);
                    SpeedGauge = Gauge(v);
                }),
                token: token);
            DownloadText = FormatMbps(down);
            SpeedHeadline = Number(down);
            SpeedGauge = Gauge(down);

            SpeedStatus = Loc.Get("speed_testing_upload");
            var up = await _speed.UploadAsync(
                progress: new Progress<double>(v => UploadText = FormatMbps(v)),
                token: token);
            UploadText = FormatMbps(up);
            SpeedStatus = "";

            // The result is marked and saved only after all three phases succeed.
            _hasSpeedResult = true;
            new LastSpeedTest(down, up, ping, DateTimeOffset.Now).Save();
            RaiseSpeedVisibility();
        }
        catch
        {
            // Any exception, including the 45-second cancellation, shows the failure status;
            // _hasSpeedResult is left unchanged.
            SpeedStatus = Loc.Get("speed_failed");
        }
        finally
        {
            _speedCts.Dispose();
            _speedCts = null;
            IsSpeedTesting = false;
        }
    }

    private void ResetSpeedTest()
    {
        // Nothing is done without a completed result, so a failure status from a failed run stays.
        if (!_hasSpeedResult) return;
        _hasSpeedResult = false;
        PingText = DownloadText = UploadText = SpeedHeadline = "—";
        SpeedGauge = 0;
        SpeedStatus = "";
        RaiseSpeedVisibility();
    }

    /// <summary>
    /// Values of 100 and up drop the decimal: 123.4 gives "123" and 45.67 gives "45.7".
    /// </summary>
    private static string Number(double value) => value >= 100 ? $"{value:0}" : $"{value:0.0}";
    private static string FormatMbps(double value) => Number(value) + " Mbps";

    /// <summary>
    /// Log scale over three decades: 1 Mbps maps to 0, 10 to 33.3, 100 to 66.7 and 1000 or more to
    /// 100; values below 1 count as 1.
    /// </summary>
    private static double Gauge(double mbps) =>
        Math.Clamp(Math.Log10(Math.Max(1, mbps)) / 3.0 * 100.0, 0, 100);
}
