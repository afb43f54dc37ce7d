/*
 * Runs hev-socks5-tunnel as a child process that serves the tun interface and forwards its traffic
 * to a local SOCKS5 port. Start stops any earlier instance, writes a YAML config under
 * /run/velvirix, and launches the binary from the daemon's directory with that config path. The
 * helper's stderr and stdout lines are relayed to the log. Stop and Dispose kill and release the
 * process. _process is the only state, and it is null whenever no helper is held.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace VelviRix.Daemon;

/// <summary>
/// User-space datapath: <c>hev-socks5-tunnel</c> turns packets from the tun device
/// into SOCKS5 connections to the local proxy. It runs as a helper process, and
/// every start writes a fresh config.
/// </summary>
public sealed class Tun2Socks : IDisposable
{
    private readonly ILogger<Tun2Socks> _log;
    private Process? _process;

    public Tun2Socks(ILogger<Tun2Socks> log) => _log = log;

    private static string BinaryPath =>
        Path.Combine(AppContext.BaseDirectory, "hev-socks5-tunnel");
    private static string ConfigPath =>
        Path.Combine(DaemonPaths.RuntimeDirectory, "tun2socks.yml");

    public bool IsRunning
    {
        get
        {
            try
            {
                // HasExited can throw for a process object in a bad state; that case reports not
                // running.
                return _process is { HasExited: false };
            }
            catch
            {
                return false;
            }
        }
    }

    public void Start(string iface, int mtu, int socksPort, bool ipv6)
    {
        // Stopping first ensures only one helper is held and the config is not rewritten while a
        // helper still uses it.
        Stop();
        if (!File.Exists(BinaryPath))
        {
            throw new XrayException("hev-socks5-tunnel is missing next to the daemon (scripts/fetch-tun2socks.sh)");
        }
        Directory.CreateDirectory(DaemonPaths.RuntimeDirectory);

        // Addresses on the tun side; SOCKS5 goes to the local proxy, UDP included.
        var yaml =
            $"tunnel:\n" +
            $"  name: {iface}\n" +
            $"  mtu: {mtu}\n" +
            $"  multi-queue: false\n" +
            $"  ipv4: 198.18.0.1\n" +
            $"{(ipv6 ? "  ipv6: 'fc00::1'" : "")}\n" +
            $"socks5:\n" +
            $"  port: {socksPort}\n" +
            $"  address: 127.0.0.1\n" +
            $"  udp: 'udp'\n" +
            $"misc:\n" +
            $"  log-file: stderr\n" +
            $"  log-level: warn\n" +
            $"  limit-nofile: 65535";
        // When ipv6 is false, the ipv6 line becomes an empty line in the YAML.
        File.WriteAllText(ConfigPath, yaml);

        var psi = new ProcessStartInfo(BinaryPath)
        {
            UseShellExecute = false,
            RedirectStandardError = true,
            RedirectStandardOutput = true,
        };
        psi.ArgumentList.Add(ConfigPath);

        var process = new Process { StartInfo = psi, EnableRaisingEvents = true };
        process.ErrorDataReceived += (_, e) =>
        {
            if (!string.IsNullOrWhiteSpace(e.Data))
            {
                _log.LogWarning("tun2socks: {Line}", e.Data);
            }
        };
        process.OutputDataReceived += (_, e) =>
        {
            if (!string.IsNullOrWhiteSpace(e.Data))
            {
                _log.LogInformation("tun2socks: {Line}", e.Data);
            }
        };
        if (!process.Start())
        {
            throw new XrayException("hev-socks5-tunnel did not start");
        }
        // Reading starts only after Start succeeds; the handlers above log lines as they arrive.
        process.BeginErrorReadLine();
        process.BeginOutputReadLine();
        _process = process;
        _log.LogInformation("tun2socks started (pid {Pid}, {Interface}, mtu {Mtu}, ipv6 {Ipv6})",
            process.Id, iface, mtu, ipv6);
    }

    public void Stop()
    {
        var process = _process;
        // The field is cleared before killing, so a second Stop or Dispose finds nothing to do.
        // Kill errors are swallowed, the wait is capped at 3 seconds, and Dispose always runs.
        _process = null;
        if (process is null)
        {
            return;
        }
        try
        {
            if (!process.HasExited)
            {
                process.Kill();
                process.WaitForExit(3000);
            }
        }
        catch
        {
        }
        finally
        {
            process.Dispose();
        }
    }

    public void Dispose() => Stop();
}
