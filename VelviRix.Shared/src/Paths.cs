/*
 * Fixed names both sides must agree on: the command strings for PipeRequest.Command, the control
 * socket path inside its directory, and an interface name.
 */
namespace VelviRix.Shared;

public static class PipeCommands
{
    public const string Status = "status";
    public const string Connect = "connect";
    public const string Disconnect = "disconnect";
    public const string Usage = "usage";
    public const string ResetUsage = "resetUsage";
    public const string Probe = "probe";
}

public static class ControlSocket
{
    public const string Directory = "/run/velvirix";
    public const string Path = "/run/velvirix/velvirixd.sock";
    public const string Interface = "gntun0";
}
