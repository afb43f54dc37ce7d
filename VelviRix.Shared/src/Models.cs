/*
 * Message bodies sent over the socket: a PipeRequest names a command and its arguments, and a
 * PipeResponse fills only the parts its command needs, with nulls omitted on write.
 */
using System.Text.Json.Serialization;

namespace VelviRix.Shared;

/// <summary>
/// Written as the member name, such as "Connected", so reordering members leaves the wire form
/// unchanged.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<TunnelState>))]
public enum TunnelState
{
    Disconnected,
    Connecting,
    Connected,
    Reconnecting,
    Disconnecting,
    Failed
}

public sealed class PipeRequest
{
    /// <summary>
    /// A request without a command field deserializes as a status query.
    /// </summary>
    public string Command { get; set; } = PipeCommands.Status;
    public List<string>? Links { get; set; }
    public bool KillSwitch { get; set; }
}

public sealed class TunnelStatus
{
    public TunnelState State { get; set; }
    public DateTimeOffset? ConnectedSince { get; set; }
    public string? LastError { get; set; }
    public string? XrayVersion { get; set; }
    public string? ServiceVersion { get; set; }
    public bool KillSwitch { get; set; }
}

public sealed class PipeResponse
{
    public bool Ok { get; set; }
    public string? Error { get; set; }
    public TunnelStatus? Status { get; set; }
    public List<DailyUsage>? Usage { get; set; }
    public List<int?>? Delays { get; set; }
}

public sealed class DailyUsage
{
    public string Day { get; set; } = "";
    public long Download { get; set; }
    public long Upload { get; set; }
}
