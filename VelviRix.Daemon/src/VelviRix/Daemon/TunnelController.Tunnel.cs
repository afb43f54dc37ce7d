/*
 * Builds an Xray config with a fresh local SOCKS port, saves a credential-free copy, and starts
 * Xray through libXray. It then starts tun2socks and, once its interface appears, installs routes,
 * DNS and optionally the firewall. ProbeAsync confirms that HTTP traffic really passes through the
 * new tunnel before a connect counts as done. Every four seconds the watchdog checks tun2socks and
 * the interface; under the gate it relaunches only tun2socks and reapplies routes and DNS, leaving
 * Xray and the firewall as they are.
 */
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Text.Json.Nodes;
using VelviRix.Shared;
using Microsoft.Extensions.Logging;

namespace VelviRix.Daemon;

// Everything from the moment an Xray config is written until the
// tunnel is serving: probing the tunnel, pinning server hosts, building
// and starting Xray and tun2socks, and the watchdog that keeps them
// alive. The public client API stays in TunnelController.cs.
public sealed partial class TunnelController
{
	private async Task StartTunnelLockedAsync(IReadOnlyList<JsonObject> outbounds, int primary,
		bool killSwitch, CancellationToken token)
	{
		// Taken per attempt; the same port goes into the Xray config and to tun2socks.
		_socksPort = FreeLocalPort();
		_ipv6 = LinuxNetwork.Ipv6Available;
		// Passes _pinnedHosts, so the config carries the addresses resolved during connect.
		string config = XrayConfigBuilder.Build(outbounds, primary, _socksPort, _options, _pinnedHosts);
		// Credentials never reach disk; all that is kept is what a
		// post-mortem needs.
		try
		{
			// A failure to write this copy is ignored and never blocks a connect.
			File.WriteAllText(DaemonPaths.LastConfig, RedactForDisk(config));
		}
		catch
		{
		}
		// Xray must be running before tun2socks, which is given its SOCKS port. An exception here
		// reaches ConnectAsync, which moves on to the next server.
		LibXray.Run(config);
		await StartInterfaceLockedAsync(killSwitch, false, token);
	}

	private async Task StartInterfaceLockedAsync(bool killSwitch, bool keepFirewall,
		CancellationToken token)
	{
		// tun2socks starts first; the routes are installed once its
		// interface is up.
		_tun.Start(_options.InterfaceName, _options.Mtu, _socksPort, _ipv6);
		// Allows five seconds for the interface to appear; a timeout throws, and the caller treats
		// it as a failed start.
		if (!await LinuxNetwork.WaitForInterfaceAsync(_options.InterfaceName, TimeSpan.FromSeconds(5), token))
			throw new XrayException("The tunnel interface did not come up.");
		// A watchdog restart keeps the firewall in place and only reapplies
		// routes and DNS.
		if (keepFirewall)
			_net.RoutesAndDns(_options.InterfaceName, _options.Mark, _options.DnsServers, _ipv6);
		else
			_net.Up(_options.InterfaceName, _options.Mark, _options.DnsServers, killSwitch, _ipv6);
	}

	private void StopTunnelLocked()
	{
		// The network side is taken down first, then tun2socks, then Xray. This runs even when
		// nothing is up, for example at the start of every connect.
		_net.Down(_options.InterfaceName);
		_tun.Stop();
		LibXray.Stop();
	}

	private static int FreeLocalPort()
	{
		try
		{
			// Port 0 lets the OS pick an unused loopback port; the listener closes at once so Xray
			// can bind the port. If binding fails, 10808 is returned.
			var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
			listener.Start();
			int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}
		catch
		{
			return 10808;
		}
	}

	// Removes server UUIDs, passwords and Reality keys from a config before it
	// is persisted. The config still holds the server hosts (needed for a
	// post-mortem) and the local SOCKS port; a credential must never sit in a
	// readable file, so each node is removed wholesale by structure rather
	// than by guessing JSON keys.
	private static string RedactForDisk(string config)
	{
		try
		{
			JsonNode root = JsonNode.Parse(config)!;
			// Drops every outbound's settings block and any Reality settings under streamSettings;
			// tags, addresses and the other stream settings stay.
			foreach (JsonObject outbound in root["outbounds"]!.AsArray().OfType<JsonObject>())
			{
				outbound.Remove("settings");
				if (outbound["streamSettings"] is JsonObject stream)
					stream.Remove("realitySettings");
			}
			return root.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
		}
		catch
		{
			// Never fall back to the unscrubbed config.
			return "{}";
		}
	}

	/// <summary>
	/// Resolves every server hostname to concrete addresses up front, so the
	/// generated config can pin them instead of resolving per start.
	/// </summary>
	private async Task<Dictionary<string, string[]>> PinServerAddressesAsync(
		IEnumerable<JsonObject> outbounds, CancellationToken token)
	{
		var hosts = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
		// Only hostnames are looked up. Literal addresses, including bracketed IPv6 such as [::1],
		// are skipped, and names that differ only in case collapse into one.
		var domains = outbounds.SelectMany(XrayConfigBuilder.ServerAddresses)
			.Where(a => !System.Net.IPAddress.TryParse(a.Trim('[', ']'), out _))
			.Distinct(StringComparer.OrdinalIgnoreCase)
			.ToList();
		var watch = Stopwatch.StartNew();
		// All lookups run in parallel, each capped at four seconds by its own linked timeout, so
		// the step takes about as long as the slowest lookup.
		await Task.WhenAll(domains.Select(async domain =>
		{
			try
			{
				using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
				timeout.CancelAfter(TimeSpan.FromSeconds(4));
				// Keep at most eight addresses per hostname, IPv4 first.
				string[] addresses = (await System.Net.Dns.GetHostAddressesAsync(domain, timeout.Token))
					.OrderBy(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork ? 0 : 1)
					.Select(a => a.ToString())
					.Distinct()
					.Take(8)
					.ToArray();
				// The lookups finish concurrently, so writes to the shared map are locked. The
				// ordering above is stable: 6 IPv4 and 3 IPv6 results keep all 6 IPv4 addresses
				// and the first 2 IPv6.
				if (addresses.Length > 0)
					lock (hosts)
						hosts[domain] = addresses;
			}
			catch (Exception ex) when (!token.IsCancellationRequested)
			{
				// NXDOMAIN and a timeout land here; the hostname stays out
				// of the hosts map.
				_log.LogWarning("Could not resolve a server address: {Error}", ex.Message);
			}
		}));
		_log.LogInformation("Resolved {Count} of {Total} server addresses in {Ms} ms",
			hosts.Count, domains.Count, (int)watch.ElapsedMilliseconds);
		return hosts;
	}

	/// <summary>
	/// After a short settling delay, starts a new attempt against the next
	/// canary every 700 ms while earlier ones keep running, until one answers
	/// or the 18-second budget runs out.
	/// </summary>
	private async Task<bool> ProbeAsync(CancellationToken token)
	{
		// Gives the freshly started tunnel a moment before the first request; cancellation here
		// propagates to the caller.
		await Task.Delay(TimeSpan.FromMilliseconds(600), token);
		// A warm pooled connection can answer an attempt that terminates
		// in a closed socket, so every attempt dials fresh.
		using var handler = new SocketsHttpHandler
		{
			UseProxy = false,
			AllowAutoRedirect = false,
			PooledConnectionLifetime = TimeSpan.Zero,
			ConnectTimeout = TimeSpan.FromSeconds(3),
		};
		// Each request has four seconds; a timed-out attempt throws and counts as false.
		using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(4) };
		// Cancelled on the first success to abort the attempts still in flight.
		using var done = CancellationTokenSource.CreateLinkedTokenSource(token);
		var watch = Stopwatch.StartNew();
		var attempts = new List<Task<bool>>();
		int round = 0;
		// One attempt starts every 700 ms, about 26 within 18 seconds, cycling through the three
		// canaries. Attempts overlap, so a slow early one does not hold up the later ones.
		while (watch.Elapsed < TimeSpan.FromSeconds(18))
		{
			token.ThrowIfCancellationRequested();
			attempts.Add(Attempt(ProbeUrls[round % ProbeUrls.Length]));
			round++;
			var tick = Task.Delay(TimeSpan.FromMilliseconds(700), token);
			while (!tick.IsCompleted)
			{
				// Waits for the next tick or for any attempt to finish. A failed attempt is
				// dropped and the wait repeats until the tick fires.
				var first = await Task.WhenAny(attempts.Cast<Task>().Append(tick));
				if (first == tick)
					break;
				attempts.Remove((Task<bool>)first);
				if (await (Task<bool>)first)
				{
					_log.LogInformation("Tunnel answered after {Ms} ms", (int)watch.ElapsedMilliseconds);
					done.Cancel(); // losers are aborted
					return true;
				}
			}
		}
		// After the budget runs out, attempts still running get until their own timeout to succeed
		// before the probe reports failure.
		while (attempts.Count > 0)
		{
			var first = await Task.WhenAny(attempts);
			attempts.Remove(first);
			if (await first)
				return true;
		}
		return false;

		async Task<bool> Attempt(string url)
		{
			try
			{
				using var response = await client.GetAsync(url, done.Token);
				// Only a server error counts as down: canaries answer
				// 204, or 200 plus a body.
				return (int)response.StatusCode < 500;
			}
			catch (Exception ex) when (ex is not OperationCanceledException || !token.IsCancellationRequested)
			{
				_log.LogDebug("Probe {Url} failed at {Ms} ms: {Error}",
					url, (int)watch.ElapsedMilliseconds, ex.Message);
				// Errors, timeouts and aborts after a win all end here; only cancellation of the
				// caller's token escapes.
				return false;
			}
		}
	}

	private void StartWatchdog()
	{
		var previous = _watchdog;
		// Only one loop runs at a time; once a loop has ended, for example after a disconnect, the
		// next connect can start a new one.
		if (previous is not null && !previous.IsCompleted)
			return;
		_watchdog = Task.Run(() => WatchdogLoop(_lifetime.Token));
	}

	private async Task WatchdogLoop(CancellationToken token)
	{
		while (!token.IsCancellationRequested)
		{
			try
			{
				await Task.Delay(TimeSpan.FromSeconds(4), token);
			}
			catch (OperationCanceledException)
			{
				return;
			}
			// A cheap check without the gate; only a dead tun2socks or a missing interface leads
			// to taking the gate.
			var state = Snapshot().State;
			if (state is not (TunnelState.Connected or TunnelState.Reconnecting))
				break;
			if (_tun.IsRunning && LinuxNetwork.InterfaceUp(_options.InterfaceName))
				continue;
			await _gate.WaitAsync(token);
			try
			{
				// Rechecked under the gate, because a disconnect or a new connect may have run
				// during the wait and left a healthy tunnel.
				if (_outbounds is null)
					break;
				state = Snapshot().State;
				if (state is not (TunnelState.Connected or TunnelState.Reconnecting))
					break;
				if (_tun.IsRunning && LinuxNetwork.InterfaceUp(_options.InterfaceName))
					continue;
				_log.LogWarning("tun2socks stopped, restarting the interface");
				SetState(TunnelState.Reconnecting);
				try
				{
					// Only tun2socks is restarted, with the port and IPv6 choice of the last
					// start; Xray keeps running and the firewall stays in place.
					_tun.Stop();
					await StartInterfaceLockedAsync(_killSwitch, true, token);
					SetState(TunnelState.Connected);
				}
				catch (OperationCanceledException)
				{
					break;
				}
				catch (Exception ex)
				{
					_log.LogWarning(ex, "Tunnel restart failed");
					// A failed restart stays Reconnecting with the error shown, and the next tick
					// tries again.
					SetState(TunnelState.Reconnecting, ex.Message);
				}
			}
			finally
			{
				_gate.Release();
			}
		}
	}
}
