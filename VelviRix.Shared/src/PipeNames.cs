/*
 * Defines one compile-time string naming the control pipe.
 */
namespace VelviRix.Shared;

/// <summary>
/// Shared named-pipe identifiers for the control channel.
/// </summary>
public static class PipeNames
{
    /// <summary>
    /// Const values are copied into calling assemblies, so any change needs both sides rebuilt.
    /// </summary>
    public const string Control = "VelviRix.Service.v1";
}
