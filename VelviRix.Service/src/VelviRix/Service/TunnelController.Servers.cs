/*
 * Measures server latency for the client while no tunnel is up. Each link becomes a minimal
 * single-outbound Xray config, and the configs go to libXray's pingBatch in chunks of five over
 * up to three rounds. A server scores the average of its answers when at least two came back;
 * delays are returned in the order of the input links, null where no score was possible.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using VelviRix.Shared;
using Microsoft.Extensions.Logging;

namespace VelviRix.Service;

public sealed partial class TunnelController
{
    /// <summary>Answers with an empty 204 body; the URL pingBatch measures against.</summary>
    private const string ProbeUrl = "https://www.google.com/generate_204";
    private const int ProbeRequests = 3;
    private const int ProbeRequiredAnswers = 2;
    private const int ProbeTimeoutSeconds = 5;
    private const int ProbeBatchLimit = 5;

    public async Task<PipeResponse> ProbeAsync(IReadOnlyList<string> links, CancellationToken token)
    {
        // Unsupported or duplicate links keep their slot, so the result lines up with the input.
        var items = links.Select(l => l.Trim()).Take(12).ToList();
        if (items.Count == 0)
            return new PipeResponse { Ok = true, Delays = [], Status = Snapshot() };
        await _gate.WaitAsync(token);
        try
        {
            if (Snapshot().State is TunnelState.Connecting or TunnelState.Connected or TunnelState.Reconnecting)
                return Fail("Disconnect before testing servers.");
            var watch = Stopwatch.StartNew();
            List<int?> delays = await Task.Run(() => ProbeBlocking(items), token);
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
    /// Servers that failed twice can no longer reach two answers and leave the later rounds.
    /// Null when no round got an answer from libXray at all.
    /// </summary>
    private List<int?> ProbeBlocking(List<string> links)
    {
        var configs = links.Select(link => IsSupportedLink(link) ? ProbeConfig(link) : null).ToList();
        var samples = configs.Select(_ => new List<int>()).ToList();
        var failures = new int[configs.Count];
        bool ranAnything = false;
        for (int attempt = 0; attempt < ProbeRequests; attempt++)
        {
            var round = Enumerable.Range(0, configs.Count)
                .Where(i => configs[i] is not null && failures[i] < ProbeRequiredAnswers)
                .ToList();
            if (round.Count == 0)
                break;
            var answers = PingBatch(round.Select(i => configs[i]).ToList());
            if (answers is null)
                continue;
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
        return samples.Select(s => s.Count >= ProbeRequiredAnswers ? (int?)s.Average() : null).ToList();
    }

    /// <summary>
    /// Delays in milliseconds, null for no answer; null overall only when every chunk failed.
    /// </summary>
    private List<int?> PingBatch(List<string> configs)
    {
        var result = new List<int?>(new int?[configs.Count]);
        bool answered = false;
        for (int offset = 0; offset < configs.Count; offset += ProbeBatchLimit)
        {
            var chunk = configs.Skip(offset).Take(ProbeBatchLimit).ToList();
            var request = new JsonObject
            {
                ["configs"] = new JsonArray(chunk.Select(c => (JsonNode)new JsonObject
                {
                    ["xrayJson"] = c,
                    ["outboundTag"] = "proxy",
                }).ToArray()),
                ["timeout"] = ProbeTimeoutSeconds,
                ["url"] = ProbeUrl,
            };
            JsonNode data;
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
                _log.LogWarning("pingBatch: unexpected answer {Answer}", dump.Length > 300 ? dump[..300] : dump);
                continue;
            }
            answered = true;
            for (int i = 0; i < delays.Count; i++)
                result[offset + i] = delays[i];
        }
        return answered ? result : null;
    }

    /// <summary>
    /// The answer is a JSON string, a bare array or an object with a results array; an entry's
    /// index wins over its position, and only delays between 0 and 10000 ms count.
    /// </summary>
    private static List<int?> ParsePingResults(JsonNode data, int count)
    {
        if (data is JsonValue value && value.TryGetValue<string>(out string text) && text is not null)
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
        var results = data as JsonArray
            ?? (data is JsonObject obj ? (obj["results"] as JsonArray ?? new JsonArray()) : null);
        if (results is null)
            return null;
        var result = new List<int?>(new int?[count]);
        for (int i = 0; i < results.Count; i++)
        {
            if (results[i] is not JsonObject item)
                continue;
            int index = (int?)AsNumber(item["index"]) ?? i;
            if (index < 0 || index >= count)
                continue;
            if (item["success"] is JsonValue s && s.TryGetValue<bool>(out bool ok) && !ok)
                continue;
            if (item["error"] is JsonValue e && e.TryGetValue<string>(out string error) && !string.IsNullOrEmpty(error))
                continue;
            double delay = AsNumber(item["delay"]) ?? 0;
            if (delay > 0 && delay < 10000)
                result[index] = (int)delay;
        }
        return result;
    }

    private static double? AsNumber(JsonNode node)
    {
        if (node is JsonValue v && v.TryGetValue<double>(out double d))
            return d;
        if (node is JsonValue s && s.TryGetValue<string>(out string text) && double.TryParse(text, out double parsed))
            return parsed;
        return null;
    }

    /// <summary>
    /// One server as the proxy outbound beside a direct one, logging off.
    /// </summary>
    private static string ProbeConfig(string link)
    {
        try
        {
            var outbound = LibXray.OutboundsFromShareLinks([link]).FirstOrDefault();
            if (outbound is null)
                return null;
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
