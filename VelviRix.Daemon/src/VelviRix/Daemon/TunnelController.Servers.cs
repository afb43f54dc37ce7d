/*
 * Measures server latency for the client while no tunnel is up. Each link becomes a minimal
 * single-outbound Xray config, and the configs go to libXray's pingBatch in chunks of five. The
 * raw answers are normalized into one delay per link. Each server is measured over up to three
 * rounds and reported as the average of its answers, in the order of the input links, with null
 * where no score was possible.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using VelviRix.Shared;
using Microsoft.Extensions.Logging;

namespace VelviRix.Daemon;

public sealed partial class TunnelController
{
	public async Task<PipeResponse> ProbeAsync(IReadOnlyList<string> links, CancellationToken token)
	{
		// Only the first twelve links are kept; unlike a connect, unsupported or duplicate links
		// keep their slot, so the result lines up with the input.
		var items = links.Select(l => l.Trim()).Take(12).ToList();
		// An empty list is answered at once, without taking the gate.
		if (items.Count == 0)
			return new PipeResponse { Ok = true, Delays = [], Status = Snapshot() };
		await _gate.WaitAsync(token);
		try
		{
			// Testing is refused while a tunnel is starting, up or being repaired.
			if (Snapshot().State is TunnelState.Connecting or TunnelState.Connected or TunnelState.Reconnecting)
				return Fail("Disconnect before testing servers.");
			var watch = Stopwatch.StartNew();
			// Links are measured through libXray's pingBatch rather than an
			// Xray instance per server.
			List<int?>? delays = await Task.Run(() => ProbeBlocking(items), token);
			if (delays is null)
			{
				_log.LogWarning("Server test could not run (libXray pingBatch failed)");
				return Fail("Server test unavailable.");
			}
			_log.LogInformation("Probed {Count} server(s) in {Ms} ms: {Delays}", items.Count,
				(int)watch.ElapsedMilliseconds, string.Join(", ", delays.Select(d => d?.ToString() ?? "-")));
			return new PipeResponse { Ok = true, Delays = delays, Status = Snapshot() };
		}
		catch (OperationCanceledException)
		{
			// Cancellation goes to the caller instead of becoming a Fail response; the gate is
			// still released.
			throw;
		}
		catch (Exception ex)
		{
			_log.LogWarning("Probe failed: {Error}", ex.Message);
			return Fail(ex.Message);
		}
		finally
		{
			_gate.Release();
		}
	}

	/// <summary>
	/// Each server is measured up to three times and scores the average of
	/// its answers, provided at least two came back. Servers that failed
	/// twice are left out of the remaining attempts.
	/// </summary>
	private List<int?>? ProbeBlocking(List<string> links)
	{
		// Unsupported or unconvertible links get a null config and are never sent, so their slot
		// ends up null.
		var configs = links.Select(link => IsSupportedLink(link) ? ProbeConfig(link) : null).ToList();
		var samples = configs.Select(_ => new List<int>()).ToList();
		var failures = new int[configs.Count];
		bool ranAnything = false;
		for (int attempt = 0; attempt < ProbeRequests; attempt++)
		{
			// Two or more failures drop a server from the later rounds, since with three rounds it
			// can no longer reach two answers.
			var round = Enumerable.Range(0, configs.Count)
				.Where(i => configs[i] is { } && failures[i] < ProbeRequiredAnswers)
				.ToList();
			if (round.Count == 0)
				break;
			var answers = PingBatch(round.Select(i => configs[i]!).ToList());
			// When no chunk answered, the round records neither samples nor failures.
			if (answers is null)
				continue; // one failed batch loses nothing but its own time
			ranAnything = true;
			for (int r = 0; r < round.Count; r++)
			{
				if (answers[r] is { } delay)
					samples[round[r]].Add(delay);
				else
					failures[round[r]]++;
			}
		}
		if (!ranAnything)
			return null;
		// The cast truncates the average: answers of 101 and 102 score 101, and a single answer
		// out of three scores null.
		return samples.Select(s => s.Count >= ProbeRequiredAnswers ? (int?)s.Average() : null).ToList();
	}

	/// <summary>
	/// Delays are milliseconds; null means the server did not answer.
	/// </summary>
	private List<int?>? PingBatch(List<string> configs)
	{
		// Pre-filled with nulls, so chunks that fail keep their positions.
		var result = new List<int?>(new int?[configs.Count]);
		bool answered = false;
		// At most five configs per request.
		for (int offset = 0; offset < configs.Count; offset += ProbeBatchLimit)
		{
			// Seven configs go out as a chunk of five at offset 0 and a chunk of two at offset 5;
			// results are written back at offset + i.
			var chunk = configs.Skip(offset).Take(ProbeBatchLimit).ToList();
			var request = new JsonObject
			{
				["configs"] = new JsonArray(chunk.Select(c => (JsonNode)new JsonObject
				{
					// The tag matches the proxy outbound that ProbeConfig builds.
					["xrayJson"] = c,
					["outboundTag"] = "proxy",
				}).ToArray()),
				["timeout"] = ProbeTimeoutSeconds,
				["url"] = ProbeUrl,
			};
			JsonNode? data;
			try
			{
				data = LibXray.Invoke("pingBatch", request);
			}
			catch (Exception ex)
			{
				_log.LogWarning("pingBatch failed: {Error}", ex.Message);
				continue;
			}
			var delays = ParsePingResults(data, chunk.Count);
			if (delays is null)
			{
				string dump = data?.ToJsonString() ?? "null";
				_log.LogWarning("pingBatch: unexpected answer {Answer}",
					dump.Length > 300 ? dump[..300] : dump);
				continue;
			}
			answered = true;
			for (int i = 0; i < delays.Count; i++)
				result[offset + i] = delays[i];
		}
		// Null only when every chunk failed; a partly answered batch returns nulls for the chunks
		// that failed.
		return answered ? result : null;
	}

	/// <summary>
	/// libXray wraps batch answers in a JSON-string data field; the per-item
	/// array may also be bare. Entries missing or out of range stay null.
	/// </summary>
	private static List<int?>? ParsePingResults(JsonNode? data, int count)
	{
		// A string payload is parsed as JSON first; unparsable text counts as an unexpected
		// answer.
		if (data is JsonValue value && value.TryGetValue<string>(out string? text) && text is not null)
		{
			try
			{
				data = JsonNode.Parse(text);
			}
			catch (JsonException)
			{
				return null;
			}
		}
		// Accepts a bare array or an object's results array. An object without one yields all
		// nulls, and anything else is rejected.
		var results = data as JsonArray
			?? (data is JsonObject obj ? (obj["results"] as JsonArray ?? new JsonArray()) : null);
		if (results is null)
			return null;
		var result = new List<int?>(new int?[count]);
		for (int i = 0; i < results.Count; i++)
		{
			if (results[i] is not JsonObject item)
				continue;
			// An explicit index wins over the position, so a first entry with index 3 fills slot
			// 3.
			int index = (int?)AsNumber(item["index"]) ?? i;
			if (index < 0 || index >= count)
				continue;
			if (item["success"] is JsonValue s && s.TryGetValue<bool>(out bool ok) && !ok)
				continue;
			if (item["error"] is JsonValue e && e.TryGetValue<string>(out string? error) && !string.IsNullOrEmpty(error))
				continue;
			// Only delays above 0 and under 10000 ms count; a missing or zero delay leaves the
			// slot null.
			double delay = AsNumber(item["delay"]) ?? 0;
			if (delay > 0 && delay < 10000)
				result[index] = (int)delay;
		}
		return result;
	}

	internal static double? AsNumber(JsonNode? node)
	{
		// Reads numbers directly or from numeric strings; anything else gives null.
		if (node is JsonValue v && v.TryGetValue<double>(out double d))
			return d;
		if (node is JsonValue s && s.TryGetValue<string>(out string? text) && double.TryParse(text, out double parsed))
			return parsed;
		return null;
	}

	private static string? ProbeConfig(string link)
	{
		try
		{
			var outbound = LibXray.OutboundsFromShareLinks([link]).FirstOrDefault();
			if (outbound is null)
				return null;
			// The proxy tag is the outboundTag that PingBatch names. A freedom outbound tagged
			// direct sits beside it, and logging is switched off.
			outbound.Remove("name");
			outbound["tag"] = "proxy";
			return new JsonObject
			{
				["log"] = new JsonObject { ["loglevel"] = "none", ["access"] = "none" },
				["outbounds"] = new JsonArray(
					outbound,
					new JsonObject { ["tag"] = "direct", ["protocol"] = "freedom" }),
			}.ToJsonString();
		}
		catch
		{
			return null;
		}
	}
}
