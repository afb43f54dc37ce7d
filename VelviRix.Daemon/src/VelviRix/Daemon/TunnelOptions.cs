/*
 * Init-only settings for the tunnel and the generated proxy configuration, each with a default.
 */
using VelviRix.Shared;

namespace VelviRix.Daemon;

public sealed class TunnelOptions
{
    public string InterfaceName { get; init; } = ControlSocket.Interface;
    public int Mtu { get; init; } = 8500;
    public string[] DnsServers { get; init; } = ["1.1.1.1", "8.8.8.8"];
    public string LogLevel { get; init; } = "warning";
    public string? ErrorLogPath { get; init; }
    public int Mark { get; init; } = 438;
}
