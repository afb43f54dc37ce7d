using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using VelviRix.Shared;
using Xunit;

namespace VelviRix.Daemon.Tests;

/// <summary>
/// A canary on 127.0.0.1 answering 204 to every request. VELVIRIX_PROBE_URLS points the daemon's
/// post-connect probe at it before any test touches TunnelController; its port also serves as a
/// listening "server" for links.
/// </summary>
public static class Canary
{
    public static int Port { get; private set; }

    [ModuleInitializer]
    internal static void Start()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start(64);
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        Environment.SetEnvironmentVariable("VELVIRIX_PROBE_URLS", $"http://127.0.0.1:{Port}/generate_204");
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var client = await listener.AcceptTcpClientAsync();
                _ = Task.Run(async () =>
                {
                    using (client)
                    {
                        var stream = client.GetStream();
                        await stream.ReadAsync(new byte[4096]);
                        await stream.WriteAsync(Encoding.ASCII.GetBytes(
                            "HTTP/1.1 204 No Content\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"));
                    }
                });
            }
        });
    }

    /// <summary>A loopback port nothing listens on.</summary>
    public static int ClosedPort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public static string Link(int port, string name = "srv")
        => $"vless://0b1c2d3e-aaaa-4bbb-8ccc-123456789abc@127.0.0.1:{port}?encryption=none&type=tcp#{name}";
}

/// <summary>
/// The daemon's services joined as Program joins them, serving the real control socket. It runs
/// only inside the test sandbox (stubs/sandbox.sh --test): a network namespace of its own and a
/// private /run/velvirix, so its routes, firewall and DNS never reach this machine's.
/// </summary>
public sealed class DaemonHost : IAsyncLifetime
{
    private IHost? _host;
    private FileStream? _socketLock;

    public async Task InitializeAsync()
    {
        _socketLock = await TakeSocketAsync();
        var builder = Host.CreateApplicationBuilder();
        builder.Services.AddSystemd();
        builder.Services.AddSingleton<LinuxNetwork>();
        builder.Services.AddSingleton<Tun2Socks>();
        builder.Services.AddSingleton<TunnelController>();
        builder.Services.AddSingleton<UsageRecorder>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<UsageRecorder>());
        builder.Services.AddHostedService<ControlServer>();
        builder.Services.Configure<HostOptions>(o => o.ShutdownTimeout = TimeSpan.FromSeconds(15));
        builder.Logging.ClearProviders();
        builder.Logging.AddProvider(new FileLoggerProvider(DaemonPaths.DaemonLog));
        _host = builder.Build();
        await _host.StartAsync();
        await AnswersAsync();
    }

    /// <summary>Waits until the daemon answers on the socket: a daemon killed before it may have left
    /// its socket file, so the file alone does not say the new one listens.</summary>
    public static async Task AnswersAsync()
    {
        for (int i = 0; i < 100; i++)
            try { await SendAsync(PipeCommands.Status); return; }
            catch (SocketException) when (i < 99) { await Task.Delay(100); }
    }

    public async Task DisposeAsync()
    {
        if (_host is null)
            return;
        await _host.StopAsync();
        _host.Dispose();
        _socketLock?.Dispose();
    }

    /// <summary>
    /// The app's tests and the daemon process test serve the same socket; /run/velvirix/tests.lock
    /// gives it to one at a time.
    /// </summary>
    public static async Task<FileStream> TakeSocketAsync()
    {
        if (!InSandbox())
            throw new InvalidOperationException("The daemon tests run as root inside stubs/sandbox.sh --test.");
        for (var i = 0; ; i++)
            try { return new FileStream(Path.Combine(ControlSocket.Directory, "tests.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException) when (i < 600) { await Task.Delay(100); }
    }

    private static bool InSandbox()
    {
        try
        {
            return Environment.IsPrivilegedProcess
                && !Sh("ip", "netns", "identify").StartsWith("[exit")
                && File.ReadLines("/proc/self/mountinfo").Any(l => l.Split(' ')[4] == ControlSocket.Directory);
        }
        catch
        {
            return false;
        }
    }

    public static async Task<PipeResponse> SendAsync(PipeRequest request)
    {
        using var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        await socket.ConnectAsync(new UnixDomainSocketEndPoint(ControlSocket.Path));
        await using var stream = new NetworkStream(socket);
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        await PipeJson.WriteLineAsync(stream, request, timeout.Token);
        return (await PipeJson.ReadLineAsync<PipeResponse>(stream, timeout.Token))!;
    }

    public static Task<PipeResponse> SendAsync(string command, bool killSwitch = false, params string[] links)
        => SendAsync(new PipeRequest { Command = command, Links = [.. links], KillSwitch = killSwitch });

    /// <summary>Standard output of a tool run in the sandbox, with its exit code.</summary>
    public static string Sh(string file, params string[] args)
    {
        var psi = new ProcessStartInfo(file) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in args)
            psi.ArgumentList.Add(arg);
        using var process = Process.Start(psi)!;
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return $"{output}[exit {process.ExitCode}]";
    }

    /// <summary>What the daemon changes in its namespace: rules, its table, the firewall and DNS.
    /// Table 2026's routes are compared without the exit code: a table that never existed and one a
    /// connect left empty both list no route.</summary>
    public static string NetworkState() => string.Join("\n",
        Sh("ip", "-4", "rule"), Sh("ip", "-6", "rule"),
        Routes("-4"), Routes("-6"),
        Sh("nft", "list", "ruleset"), File.ReadAllText("/etc/resolv.conf"),
        Directory.Exists("/sys/class/net/gntun0").ToString());

    static string Routes(string family)
    {
        string output = Sh("ip", family, "route", "show", "table", "2026");
        return output[..output.LastIndexOf("[exit", StringComparison.Ordinal)];
    }

    /// <summary>The hev-socks5-tunnel stand-in this test process started, by its parent id.</summary>
    public static int? Tun2SocksPid()
    {
        foreach (var dir in Directory.GetDirectories("/proc"))
        {
            try
            {
                string stat = File.ReadAllText(Path.Combine(dir, "stat"));
                string comm = stat[(stat.IndexOf('(') + 1)..stat.LastIndexOf(')')];
                int parent = int.Parse(stat[(stat.LastIndexOf(')') + 2)..].Split(' ')[1]);
                if (comm == "hev-socks5-tunn" && parent == Environment.ProcessId)
                    return int.Parse(Path.GetFileName(dir));
            }
            catch
            {
            }
        }
        return null;
    }

    public static async Task Until(Func<bool> condition, int seconds)
    {
        var watch = Stopwatch.StartNew();
        while (!condition() && watch.Elapsed < TimeSpan.FromSeconds(seconds))
            await Task.Delay(100);
    }
}
