/*
 * Serializes every tunnel operation through one semaphore, while a separate lock guards only the
 * status that clients poll. A connect cleans the share links and converts them to outbounds. It
 * resolves server hosts once, then tries each outbound as primary in turn until the tunnel both
 * starts and passes a traffic probe. Only then are the outbounds kept for the watchdog. Disconnect
 * and Shutdown tear down the interface, tun2socks and Xray under the same gate, and Shutdown also
 * cancels the lifetime token that ends the watchdog.
 */
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Text.Json.Nodes;
using VelviRix.Shared;
using Microsoft.Extensions.Logging;

namespace VelviRix.Daemon;

/// <summary>
/// Owns Xray and tun2socks, wires them to the kernel network layer and
/// presents one serialized API to the client: connect, probe servers,
/// disconnect and status. Every operation runs under a single gate, so
/// tunnel startup, teardown and the watchdog never interleave, while
/// Snapshot() stays available for status polling.
/// </summary>
public sealed partial class TunnelController : IDisposable
{
	/// <summary>
	/// Answers with an empty 204 body, so nothing has to be downloaded
	/// to score an attempt.
	/// </summary>
	const string ProbeUrl = "https://www.google.com/generate_204";
	/// <summary>
	/// Measuring rounds per server in the server test; with ProbeRequiredAnswers, a server scores
	/// only when at least two of three rounds answered.
	/// </summary>
	const int ProbeRequests = 3;
	const int ProbeRequiredAnswers = 2;
	const int ProbeTimeoutSeconds = 5;
	/// <summary>
	/// Chunk size for one pingBatch request; ProbeTimeoutSeconds goes into each request as its
	/// timeout.
	/// </summary>
	const int ProbeBatchLimit = 5;

	/// <summary>
	/// Canaries for the post-connect tunnel probe, used round-robin: attempt n hits ProbeUrls[n %
	/// 3]. ProbeUrl serves only the server test.
	/// </summary>
	private static readonly string[] ProbeUrls =
		Environment.GetEnvironmentVariable("VELVIRIX_PROBE_URLS")?
			.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries) is { Length: > 0 } urls
			? urls
			: ["http://www.gstatic.com/generate_204", "http://1.1.1.1/cdn-cgi/trace", "http://cp.cloudflare.com/generate_204"];

	private readonly ILogger<TunnelController> _log;
	private readonly LinuxNetwork _net;
	private readonly Tun2Socks _tun;
	private readonly TunnelOptions _options;
	/// <summary>
	/// Held by connect, disconnect, the server test, shutdown and each watchdog repair, one at a
	/// time.
	/// </summary>
	private readonly SemaphoreSlim _gate = new SemaphoreSlim(1, 1);
	/// <summary>
	/// Guards only _status and is never held across an await, so Snapshot does not wait on the
	/// gate.
	/// </summary>
	private readonly object _statusLock = new();
	private readonly TunnelStatus _status = new();
	private readonly CancellationTokenSource _lifetime = new();
	/// <summary>
	/// Replaced on each connect and read whenever a config is built; hostnames that failed to
	/// resolve are absent.
	/// </summary>
	private Dictionary<string, string[]> _pinnedHosts = new(StringComparer.OrdinalIgnoreCase);

	// The verified setup the watchdog can rebuild the tunnel with;
	// owned by connect/disconnect under the gate.
	private List<JsonObject>? _outbounds;
	private int _primary;
	private bool _killSwitch;
	/// <summary>
	/// Chosen afresh for every start attempt and reused by a watchdog restart, which relaunches
	/// only tun2socks against the Xray that is still running.
	/// </summary>
	private int _socksPort;
	private bool _ipv6;
	private Task? _watchdog;

	public TunnelController(ILogger<TunnelController> log, LinuxNetwork net, Tun2Socks tun)
	{
		_log = log;
		_net = net;
		_tun = tun;
		Directory.CreateDirectory(DaemonPaths.DataDirectory);
		Directory.CreateDirectory(DaemonPaths.LogDirectory);
		// Clears anything a previous instance left behind.
		_options = new TunnelOptions { ErrorLogPath = DaemonPaths.XrayLog };
		_net.Down(_options.InterfaceName);
		lock (_statusLock)
		{
			_status.ServiceVersion = typeof(TunnelController).Assembly
				.GetName().Version?.ToString(3);
		}
		// Asking the shared library for its own version keeps it authoritative.
		Task.Run(() =>
		{
			// Runs on the thread pool so the constructor does not block on the library; until it
			// finishes, snapshots carry a null XrayVersion.
			string version = LibXray.Version();
			lock (_statusLock)
				_status.XrayVersion = version;
		});
	}

	/// <summary>
	/// The last known state for the bus properties and Pipe polling. Does not
	/// wait for the gate, so it answers even while a connect is still running.
	/// </summary>
	public TunnelStatus Snapshot()
	{
		lock (_statusLock)
		{
			// Returns a copy, so callers never see later changes or touch the shared instance
			// outside the lock.
			return new TunnelStatus
			{
				State = _status.State,
				ConnectedSince = _status.ConnectedSince,
				LastError = _status.LastError,
				XrayVersion = _status.XrayVersion,
				ServiceVersion = _status.ServiceVersion,
				KillSwitch = _status.KillSwitch,
			};
		}
	}

	private void SetState(TunnelState state, string? error = null, bool keepError = false)
	{
		lock (_statusLock)
		{
			_status.State = state;
			// With keepError true, the previous LastError survives the state change; otherwise it
			// is replaced, and cleared when error is null.
			if (!keepError)
				_status.LastError = error;
			// Uptime survives a repair: connected at time T, Reconnecting keeps T, and Connected
			// again keeps T through the ?? rather than restarting the clock; every other state
			// clears it.
			_status.ConnectedSince = state switch
			{
				TunnelState.Connected => _status.ConnectedSince ?? DateTimeOffset.UtcNow,
				TunnelState.Reconnecting => _status.ConnectedSince,
				_ => null,
			};
			// KillSwitch is only meaningful alongside a tunnel, so clear it
			// once that tunnel is gone rather than leaving the flag dangling
			// in the retained state.
			_status.KillSwitch = state is
				(TunnelState.Connecting or TunnelState.Connected or TunnelState.Reconnecting) && _killSwitch;
		}
	}

	public async Task<PipeResponse> ConnectAsync(
		IReadOnlyList<string> links, bool killSwitch, CancellationToken token)
	{
		// Trimmed, filtered by scheme and length, deduplicated with ordinal comparison, then cut
		// to the first four, so six valid links give four candidate servers.
		var cleaned = links.Select(l => l.Trim())
			.Where(IsSupportedLink)
			.Distinct()
			.Take(4)
			.ToList();
		if (cleaned.Count == 0)
			return Fail("No valid server link.");

		// Awaited before the try, so a cancelled wait throws without releasing a gate it never
		// took.
		await _gate.WaitAsync(token);
		try
		{
			// Tears down any tunnel already running, so a second connect replaces the first.
			StopTunnelLocked();
			_killSwitch = killSwitch;
			SetState(TunnelState.Connecting);

			List<JsonObject> outbounds;
			try
			{
				// A conversion error aborts the whole connect; no server is tried.
				outbounds = LibXray.OutboundsFromShareLinks(cleaned);
			}
			catch (Exception ex)
			{
				_log.LogWarning(ex, "Link conversion failed");
				SetState(TunnelState.Failed, ex.Message);
				return Fail(ex.Message);
			}
			// Resolve domains once, up front: every attempt below then
			// shares the pinned IPs instead of resolving per start.
			_pinnedHosts = await PinServerAddressesAsync(outbounds, token);

			string? lastError = null;
			// Each outbound takes a turn as primary while the others stay in the config. A failed
			// start or a failed probe tears everything down and moves on, and lastError keeps the
			// latest reason.
			for (int primary = 0; primary < outbounds.Count; primary++)
			{
				token.ThrowIfCancellationRequested();
				var startWatch = Stopwatch.StartNew();
				try
				{
					await StartTunnelLockedAsync(outbounds, primary, killSwitch, token);
					_log.LogInformation("Xray started in {Ms} ms", (int)startWatch.ElapsedMilliseconds);
				}
				catch (Exception ex)
				{
					lastError = ex.Message;
					_log.LogWarning("Xray failed to start with server {Index}: {Error}",
						primary, ex.Message);
					StopTunnelLocked();
					continue;
				}
				if (await ProbeAsync(token))
				{
					// Stored only after a successful probe, so the watchdog only ever rebuilds
					// from a verified setup.
					_outbounds = outbounds;
					_primary = primary;
					SetState(TunnelState.Connected);
					StartWatchdog();
					_log.LogInformation("Connected (server {Index} of {Count}, kill switch {KillSwitch})",
						primary + 1, outbounds.Count, killSwitch);
					return Ok();
				}
				lastError = "The server did not answer.";
				_log.LogWarning("Server {Index} did not answer the probe", primary);
				StopTunnelLocked();
			}

			// Reached when every server failed; with no outbounds at all, lastError is null and
			// the generic message is used.
			SetState(TunnelState.Failed, lastError ?? "Could not connect.");
			return Fail(lastError ?? "Could not connect.");
		}
		catch (OperationCanceledException)
		{
			// Cancellation at any step ends in Disconnected rather than Error, after tearing down
			// whatever was partly started.
			StopTunnelLocked();
			SetState(TunnelState.Disconnected);
			return Fail("Cancelled.");
		}
		finally
		{
			_gate.Release();
		}
	}

	public async Task<PipeResponse> DisconnectAsync(CancellationToken token)
	{
		await _gate.WaitAsync(token);
		try
		{
			SetState(TunnelState.Disconnecting);
			StopTunnelLocked();
			// Cleared so that a watchdog already waiting on the gate finds no setup and exits.
			_outbounds = null;
			SetState(TunnelState.Disconnected);
			_log.LogInformation("Disconnected");
			return Ok();
		}
		finally
		{
			_gate.Release();
		}
	}

	private static readonly string[] SupportedSchemes =
		["vless://", "vmess://", "trojan://", "ss://", "hysteria2://", "hy2://"];

	/// <summary>
	/// Matches the scheme prefix case-insensitively and rejects links of 8192 characters or more.
	/// </summary>
	private static bool IsSupportedLink(string link)
		=> link.Length < 8192 && SupportedSchemes.Any(s => link.StartsWith(s, StringComparison.OrdinalIgnoreCase));

	private PipeResponse Ok() => new() { Ok = true, Status = Snapshot() };

	private PipeResponse Fail(string error) => new() { Ok = false, Error = error, Status = Snapshot() };

	/// <summary>
	/// Releases only the token source and the semaphore; tearing the tunnel down is Shutdown's job.
	/// </summary>
	public void Dispose()
	{
		_lifetime.Dispose();
		_gate.Dispose();
	}

	public void Shutdown()
	{
		// Cancelled first so the watchdog stops waiting and starts no repair.
		_lifetime.Cancel();
		// Waits at most ten seconds; teardown runs whether or not the gate was taken, and the gate
		// is released only if it was.
		bool locked = _gate.Wait(TimeSpan.FromSeconds(10));
		try
		{
			StopTunnelLocked();
			SetState(TunnelState.Disconnected);
		}
		finally
		{
			if (locked)
				_gate.Release();
		}
	}
}
