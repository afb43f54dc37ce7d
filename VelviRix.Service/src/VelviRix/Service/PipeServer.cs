/*
 * Serves a control protocol over a named pipe. The accept loop creates a fresh server instance for
 * each connection and hands it to a background handler. The handler reads one JSON request line,
 * dispatches it to TunnelController or UsageRecorder, and writes one response line. Handlers run
 * alongside the next accept, up to the instance limit. On stop, the loop waits for running
 * handlers and then shuts the tunnel down.
 */
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using VelviRix.Shared;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace VelviRix.Service;

public sealed class PipeServer(
    TunnelController tunnel,
    UsageRecorder usage,
    ILogger<PipeServer> log) : BackgroundService
{
    /// <summary>
    /// Caps how many pipe instances exist at once. When all are in use, CreatePipe throws
    /// IOException and the loop retries after 200 ms.
    /// </summary>
    private const int MaxInstances = 8;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        log.LogInformation("VelviRix service started");
        var clients = new List<Task>();
        while (!stoppingToken.IsCancellationRequested)
        {
            NamedPipeServerStream pipe;
            try
            {
                pipe = CreatePipe();
            }
            catch (IOException ex)
            {
                log.LogDebug("Pipe busy: {Error}", ex.Message);
                // ContinueWith absorbs the cancellation of the delay, so a stop request falls
                // through to the while check instead of throwing.
                await Task.Delay(200, stoppingToken).ContinueWith(_ => { });
                continue;
            }
            try
            {
                await pipe.WaitForConnectionAsync(stoppingToken);
            }
            catch (OperationCanceledException)
            {
                await pipe.DisposeAsync();
                break;
            }
            catch (Exception ex)
            {
                log.LogWarning(ex, "Pipe accept failed");
                await pipe.DisposeAsync();
                continue;
            }
            // Finished handlers are removed here so the list holds only live ones for the final
            // WhenAll.
            clients.RemoveAll(t => t.IsCompleted);
            clients.Add(HandleClientAsync(pipe, stoppingToken));
        }
        // A connect or disconnect still running ends (its token is cancelled) before the teardown.
        await Task.WhenAll(clients);
        tunnel.Shutdown();
        log.LogInformation("VelviRix service stopped");
    }

    private static NamedPipeServerStream CreatePipe()
    {
        // SYSTEM and Administrators get full control. Any authenticated user may read and write,
        // so non-elevated clients can send commands but cannot change the pipe's security.
        var security = new PipeSecurity();
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            PipeAccessRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
            PipeAccessRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
            PipeAccessRights.ReadWrite, AccessControlType.Allow));
        return NamedPipeServerStreamAcl.Create(
            PipeNames.Control, PipeDirection.InOut, MaxInstances,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 65536, 65536, security);
    }

    private PipeResponse ResetUsage()
    {
        usage.Reset();
        return new PipeResponse { Ok = true, Usage = usage.Days(UsageRecorder.KeepDays), Status = tunnel.Snapshot() };
    }

    private async Task HandleClientAsync(NamedPipeServerStream pipe, CancellationToken stoppingToken)
    {
        await using var _ = pipe;
        try
        {
            // Reading the request has its own 10 second limit, so an idle client can't hold an
            // instance for long. A null request ends the handler without a reply.
            using var readTimeout = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
            readTimeout.CancelAfter(TimeSpan.FromSeconds(10));
            var request = await PipeJson.ReadLineAsync<PipeRequest>(pipe, readTimeout.Token);
            if (request == null) return;
            using var work = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
            // Command work gets a separate 85 second budget, which is also cancelled on service
            // stop. If a tunnel call throws OperationCanceledException, it is swallowed below and
            // no response is written.
            work.CancelAfter(TimeSpan.FromSeconds(85));
            var response = request.Command switch
            {
                PipeCommands.Status => new PipeResponse { Ok = true, Status = tunnel.Snapshot() },
                PipeCommands.Connect => await tunnel.ConnectAsync(
                    request.Links ?? [], request.KillSwitch, work.Token),
                PipeCommands.Disconnect => await tunnel.DisconnectAsync(work.Token),
                PipeCommands.Usage => new PipeResponse { Ok = true, Usage = usage.Days(UsageRecorder.KeepDays), Status = tunnel.Snapshot() },
                PipeCommands.ResetUsage => ResetUsage(),
                PipeCommands.Probe => await tunnel.ProbeAsync(request.Links ?? [], work.Token),
                _ => new PipeResponse { Ok = false, Error = "Unknown command", Status = tunnel.Snapshot() },
            };
            // The reply is skipped if the client has already gone. WaitForPipeDrain blocks until
            // the client has read the reply, before the pipe is disposed.
            if (pipe.IsConnected)
            {
                await PipeJson.WriteLineAsync(pipe, response, stoppingToken);
                pipe.WaitForPipeDrain();
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            log.LogWarning(ex, "Pipe client failed");
        }
    }
}
