/*
 * Runs a background service that listens on a Unix domain socket and answers one JSON command per
 * connection. Each accepted client runs as its own task, and the accept loop prunes finished tasks
 * as it goes. On stop it waits for running handlers, then shuts the tunnel down and deletes the
 * socket file. Commands forward to the shared tunnel controller and usage recorder.
 */
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using VelviRix.Shared;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace VelviRix.Daemon;

public sealed class ControlServer(
    TunnelController tunnel,
    UsageRecorder usage,
    ILogger<ControlServer> log) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        log.LogInformation("VelviRix daemon started");
        Directory.CreateDirectory(ControlSocket.Directory);
        // 0755: the socket's own mode (0666) is what gates access, and the GUI
        // opens a fresh connection per command rather than holding one.
        File.SetUnixFileMode(ControlSocket.Directory,
            UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute |
            UnixFileMode.GroupRead | UnixFileMode.GroupExecute |
            UnixFileMode.OtherRead | UnixFileMode.OtherExecute);
        // A socket file left by an earlier run is removed first, because binding to a path that
        // already exists fails.
        if (File.Exists(ControlSocket.Path)) File.Delete(ControlSocket.Path);

        using var listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        listener.Bind(new UnixDomainSocketEndPoint(ControlSocket.Path));
        // The mode can only be set after Bind, since binding is what creates the file; read and
        // write for all classes lets any local user connect.
        File.SetUnixFileMode(ControlSocket.Path,
            UnixFileMode.UserRead | UnixFileMode.UserWrite |
            UnixFileMode.GroupRead | UnixFileMode.GroupWrite |
            UnixFileMode.OtherRead | UnixFileMode.OtherWrite);
        listener.Listen(16);

        var clients = new List<Task>();
        while (!stoppingToken.IsCancellationRequested)
        {
            Socket client;
            try { client = await listener.AcceptAsync(stoppingToken); }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                log.LogWarning(ex, "Accept failed");
                // The ContinueWith makes the pause finish quietly even when the token is
                // cancelled. The loop condition then ends the loop, and a repeating accept failure
                // cannot spin.
                await Task.Delay(200, stoppingToken).ContinueWith(_ => { });
                continue;
            }
            clients.RemoveAll(t => t.IsCompleted); // don't grow without bound over a long uptime
            // The handler is not awaited here, so the next accept starts at once and clients are
            // served concurrently.
            clients.Add(HandleClientAsync(client, stoppingToken));
        }

        // A connect or disconnect still running ends (its token is cancelled) before the teardown.
        await Task.WhenAll(clients);
        // This runs only after every handler has finished, so no command touches the tunnel during
        // shutdown.
        tunnel.Shutdown();
        try { File.Delete(ControlSocket.Path); } catch { }
        log.LogInformation("VelviRix daemon stopped");
    }

    /// <summary>
    /// Replies with the same shape as the Usage command, so the caller sees the cleared history
    /// straight away.
    /// </summary>
    private PipeResponse ResetUsage()
    {
        usage.Reset();
        return new PipeResponse { Ok = true, Usage = usage.Days(UsageRecorder.KeepDays), Status = tunnel.Snapshot() };
    }

    private async Task HandleClientAsync(Socket socket, CancellationToken stoppingToken)
    {
        await using var stream = new NetworkStream(socket, ownsSocket: true);
        try
        {
            // The command read gets its own short deadline: a client that connects
            // and sends nothing must not hold the connection open.
            using var readTimeout = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
            readTimeout.CancelAfter(TimeSpan.FromSeconds(10));
            var request = await PipeJson.ReadLineAsync<PipeRequest>(stream, readTimeout.Token);
            // A null request ends the connection with no reply.
            if (request is null) return;

            // connect/disconnect/probe get a longer deadline of their own.
            using var work = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
            // Linked to the stopping token, so a daemon stop cancels a connect in progress;
            // otherwise 85 seconds is the upper bound.
            work.CancelAfter(TimeSpan.FromSeconds(85));

            var response = request.Command switch
            {
                PipeCommands.Status => new PipeResponse { Ok = true, Status = tunnel.Snapshot() },
                PipeCommands.Connect => await tunnel.ConnectAsync(request.Links ?? [], request.KillSwitch, work.Token),
                PipeCommands.Disconnect => await tunnel.DisconnectAsync(work.Token),
                PipeCommands.Usage => new PipeResponse { Ok = true, Usage = usage.Days(UsageRecorder.KeepDays), Status = tunnel.Snapshot() },
                PipeCommands.ResetUsage => ResetUsage(),
                PipeCommands.Probe => await tunnel.ProbeAsync(request.Links ?? [], work.Token),
                _ => new PipeResponse { Ok = false, Error = "Unknown command", Status = tunnel.Snapshot() }
            };

            // The reply is written under the stopping token rather than the work deadline, so a
            // reply after slow work is still sent.
            await PipeJson.WriteLineAsync(stream, response, stoppingToken);
        }
        catch (OperationCanceledException) { /* client timed out or daemon stopping */ }
        catch (IOException) { /* client went away */ }
        catch (Exception ex) { log.LogWarning(ex, "Control client failed"); }
    }
}
