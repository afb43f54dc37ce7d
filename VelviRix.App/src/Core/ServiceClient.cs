/*
 * Sends one JSON request per connection to the background service over its Unix socket and returns
 * the single JSON reply. Each public method builds a PipeRequest with a command name and its own
 * overall deadline. It then hands the request to SendAsync, which connects, writes one line, reads
 * one line and closes. Failing to reach the service, a dropped connection, a timeout or an empty
 * reply all surface as ServiceUnavailableException, so callers only need to tell "service missing"
 * apart from a real response.
 */
using System.Net.Sockets;
using VelviRix.Shared;

namespace VelviRix.App.Core;

public sealed class ServiceClient
{
    public static ServiceClient Shared { get; } = new();

    public bool TryStartService() => false;

    public Task<PipeResponse?> StatusAsync() =>
        SendAsync(new PipeRequest { Command = PipeCommands.Status }, TimeSpan.FromSeconds(3));

    /// <summary>
    /// The 90-second deadline covers the whole exchange, including the wait for the service's
    /// reply, not just the connect.
    /// </summary>
    public Task<PipeResponse?> ConnectAsync(IReadOnlyList<string> links, bool killSwitch) =>
        SendAsync(new PipeRequest { Command = PipeCommands.Connect, Links = links.ToList(), KillSwitch = killSwitch },
            TimeSpan.FromSeconds(90));

    public Task<PipeResponse?> ProbeAsync(IReadOnlyList<string> links) =>
        SendAsync(new PipeRequest { Command = PipeCommands.Probe, Links = links.ToList() }, TimeSpan.FromSeconds(60));

    public Task<PipeResponse?> DisconnectAsync() =>
        SendAsync(new PipeRequest { Command = PipeCommands.Disconnect }, TimeSpan.FromSeconds(20));

    public Task<PipeResponse?> UsageAsync() =>
        SendAsync(new PipeRequest { Command = PipeCommands.Usage }, TimeSpan.FromSeconds(5));

    public Task<PipeResponse?> ResetUsageAsync() =>
        SendAsync(new PipeRequest { Command = PipeCommands.ResetUsage }, TimeSpan.FromSeconds(5));

    private static async Task<PipeResponse?> SendAsync(PipeRequest request, TimeSpan timeout)
    {
        using var deadline = new CancellationTokenSource(timeout);
        using var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP);
        try
        {
            using var connectTimeout = CancellationTokenSource.CreateLinkedTokenSource(deadline.Token);
            // Connecting is capped at 2 seconds even when the overall deadline is longer, so a
            // missing service fails fast instead of using up, say, the full 90 seconds of a
            // connect request.
            connectTimeout.CancelAfter(TimeSpan.FromSeconds(2));
            await socket.ConnectAsync(new UnixDomainSocketEndPoint(ControlSocket.Path), connectTimeout.Token)
                .ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is SocketException or IOException
            or UnauthorizedAccessException or OperationCanceledException)
        {
            socket.Dispose();
            throw new ServiceUnavailableException();
        }

        // From here the stream owns the socket, so disposing the stream closes the connection.
        var stream = new NetworkStream(socket, ownsSocket: true);
        try
        {
            try
            {
                await PipeJson.WriteLineAsync(stream, request, deadline.Token).ConfigureAwait(false);
                // A null reply, such as the service closing without answering, is treated as
                // unavailable too; exception types other than the ones listed below pass through
                // unchanged.
                return await PipeJson.ReadLineAsync<PipeResponse>(stream, deadline.Token)
                    .ConfigureAwait(false)
                    ?? throw new ServiceUnavailableException();
            }
            catch (Exception exception) when (exception is IOException or SocketException or OperationCanceledException)
            {
                throw new ServiceUnavailableException();
            }
        }
        finally
        {
            await stream.DisposeAsync();
        }
    }
}
