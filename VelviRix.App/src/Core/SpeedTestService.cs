/*
 * Measures latency and download and upload throughput against a public speed-test endpoint over
 * HTTPS. Each call creates and disposes its own HttpClient with caching disabled and a 15-second
 * per-request timeout. Download and upload share MeasureAsync, which runs parallel workers that
 * repeat one fixed-size transfer until a time budget or byte cap is hit. Each transfer adds to a
 * shared total and reports the running rate in megabits per second through progress.
 */
using System.Net.Http.Headers;

namespace VelviRix.App.Core;

public sealed class SpeedTestService
{
    private static readonly string Base = Environment.GetEnvironmentVariable("VELVIRIX_SPEEDTEST_BASE") ?? "https://speed.cloudflare.com";
    private const long DownloadByteCap = 25_000_000;
    private const long UploadByteCap = 8_000_000;
    private static readonly TimeSpan DownloadDuration = TimeSpan.FromSeconds(6);
    private static readonly TimeSpan UploadDuration = TimeSpan.FromSeconds(5);

    private static HttpClient NewClient() => new(new SocketsHttpHandler
    {
        MaxConnectionsPerServer = 6,
        PooledConnectionLifetime = TimeSpan.FromSeconds(30)
    })
    {
        Timeout = TimeSpan.FromSeconds(15),
        DefaultRequestHeaders = { CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true } }
    };

    public async Task<double> PingAsync(CancellationToken token)
    {
        using var client = NewClient();
        var best = double.MaxValue;
        for (var index = 0; index < 4; index++)
        {
            var watch = System.Diagnostics.Stopwatch.StartNew();
            using var response = await client.GetAsync($"{Base}/__down?bytes=0", token);
            await response.Content.ReadAsByteArrayAsync(token);
            // The body is empty, so each sample is one request round trip; keeping the minimum of
            // four drops slower samples, such as a first request that also opens the connection.
            best = Math.Min(best, watch.Elapsed.TotalMilliseconds);
        }
        return best;
    }

    public async Task<double> DownloadAsync(IProgress<double> progress, CancellationToken token)
    {
        using var client = NewClient();
        return await MeasureAsync(4, DownloadDuration, DownloadByteCap, progress, token,
            async measurementToken =>
            {
                // Each request fetches 2,000,000 bytes, and the 25,000,000-byte cap is only
                // checked between requests, so four workers can overshoot it by almost four
                // requests' worth.
                var data = await client.GetByteArrayAsync($"{Base}/__down?bytes=2000000",
                    measurementToken);
                return data.Length;
            });
    }

    public async Task<double> UploadAsync(IProgress<double> progress, CancellationToken token)
    {
        using var client = NewClient();
        // One 1,000,000-byte buffer is reused for every upload, and its bytes count only after a
        // success status.
        var payload = new byte[1_000_000];
        return await MeasureAsync(3, UploadDuration, UploadByteCap, progress, token,
            async measurementToken =>
            {
                using var content = new ByteArrayContent(payload);
                content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                using var response = await client.PostAsync($"{Base}/__up",
                    content, measurementToken);
                response.EnsureSuccessStatusCode();
                return payload.Length;
            });
    }

    private static async Task<double> MeasureAsync(int streams, TimeSpan duration, long byteCap,
        IProgress<double> progress, CancellationToken token,
        Func<CancellationToken, Task<int>> transfer)
    {
        long total = 0;
        var watch = System.Diagnostics.Stopwatch.StartNew();
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        // 4 seconds of slack for the last in-flight request, then hard stop.
        timeout.CancelAfter(duration + TimeSpan.FromSeconds(4));

        await Task.WhenAll(Enumerable.Range(0, streams).Select(async _ =>
        {
            // Workers stop starting new transfers once the duration has passed or the shared total
            // reaches the cap; Interlocked keeps the total consistent across workers.
            while (watch.Elapsed < duration && Interlocked.Read(ref total) < byteCap)
            {
                int bytes;
                try
                {
                    // A cancellation the caller did not ask for, from the hard stop or the
                    // HttpClient timeout, ends only this worker; a caller cancellation is not
                    // caught and fails the whole measurement.
                    bytes = await transfer(timeout.Token);
                }
                catch (OperationCanceledException) when (!token.IsCancellationRequested)
                {
                    break; // time budget reached mid-request: use what we have
                }
                var sum = Interlocked.Add(ref total, bytes);
                progress.Report(Mbps(sum, watch.Elapsed.TotalSeconds));
            }
        }).ToList());
        token.ThrowIfCancellationRequested();
        // Elapsed time is floored at 0.05 s to avoid dividing by zero, and a run that moved no
        // data is reported as an error rather than as 0 Mbps.
        var elapsed = Math.Max(0.05, watch.Elapsed.TotalSeconds);
        if (total <= 0)
        {
            throw new HttpRequestException("speed test transferred no data");
        }
        return Mbps(total, elapsed);
    }

    /// <summary>
    /// Example: 25,000,000 bytes in 6 s is 200,000,000 bits / 6 / 1,000,000 ≈ 33.3 Mbps.
    /// </summary>
    private static double Mbps(long bytes, double seconds) =>
        (bytes * 8.0) / Math.Max(0.05, seconds) / 1_000_000.0;
}
