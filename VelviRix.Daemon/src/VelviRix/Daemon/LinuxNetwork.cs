/*
 * Configures and tears down host networking for a tunnel interface by running external tools
 * without a shell. Up installs policy routing first, then DNS, then an nftables output chain.
 * RoutesAndDns repeats only the first two steps. Down removes the rules, flushes the private
 * table, reverts DNS and deletes the firewall table. DNS is set per link through systemd-resolved
 * when its stub is in use; otherwise /etc/resolv.conf is replaced after a JSON backup, which Down
 * restores. Every command goes through Run, which finds tools only in a fixed directory list.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace VelviRix.Daemon;

/// <summary>
/// Host networking for the tunnel: its own route table, DNS through the
/// tunnel, and an nftables leak guard.
/// </summary>
public sealed class LinuxNetwork
{
    /// <summary>Route table that holds the default route into the tunnel.</summary>
    public const int RouteTable = 2026;

    /// <summary>
    /// Lower preferences are consulted first, so the mark rule beats the main-table rule, which
    /// beats the tunnel table; RemoveRules deletes by these exact values, so changing them would
    /// strand rules installed earlier.
    /// </summary>
    private const int PrefMark = 9000;
    private const int PrefMain = 9001;
    private const int PrefTunnel = 9002;
    private const string FirewallTable = "velvirix";
    private const string ResolvConf = "/etc/resolv.conf";
    /// <summary>
    /// While this file exists, the original resolver file counts as saved but not yet restored.
    /// </summary>
    private static string ResolvBackup => Path.Combine(DaemonPaths.DataDirectory, "resolv.backup.json");

    /// <summary>LAN ranges the Kill Switch keeps reachable.</summary>
    private static readonly string[] Lan4 =
    [
        "10.0.0.0/8", "100.64.0.0/10", "169.254.0.0/16",
        "172.16.0.0/12", "192.168.0.0/16", "224.0.0.0/4",
        "255.255.255.255",
    ];

    /// <summary>
    /// Used only when the kill switch is on and IPv6 was requested.
    /// </summary>
    private static readonly string[] Lan6 = ["fe80::/10", "fc00::/7", "ff00::/8"];

    private readonly ILogger<LinuxNetwork> _log;

    public LinuxNetwork(ILogger<LinuxNetwork> log) => _log = log;

    /// <summary>Whether the host has IPv6 at all (containers and some VPSes boot with it disabled).</summary>
    public static bool Ipv6Available
    {
        get
        {
            try
            {
                // IPv6 counts as available when the kernel lists inet6 addresses and the global
                // disable switch is not "1". A missing disable file counts as enabled, and any
                // read error reports false.
                return File.Exists("/proc/net/if_inet6")
                       && !(File.Exists("/proc/sys/net/ipv6/conf/all/disable_ipv6")
                            && File.ReadAllText("/proc/sys/net/ipv6/conf/all/disable_ipv6").Trim() == "1");
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Both checks search SearchPath only, not the process PATH.
    /// </summary>
    public static bool HasNft => Which("nft") is not null;
    private static bool HasResolvectl => Which("resolvectl") is not null;

    /// <summary>Routes, rules, firewall and DNS for a finished handshake.</summary>
    public void Up(string iface, int mark, string[] dnsServers, bool killSwitch, bool ipv6)
    {
        // Routes throws when an IPv4 command fails, so in that case neither DNS nor the firewall
        // is touched; IPv6 failures are only logged.
        Routes(iface, mark, ipv6);
        Dns(iface, dnsServers);
        Firewall(iface, mark, killSwitch, ipv6);
    }

    /// <summary>
    /// Routes and DNS only: the firewall is left as it is.
    /// </summary>
    public void RoutesAndDns(string iface, int mark, string[] dnsServers, bool ipv6)
    {
        Routes(iface, mark, ipv6);
        Dns(iface, dnsServers);
    }

    /// <summary>Takes everything back down: rules, table, firewall and DNS.</summary>
    public void Down(string iface)
    {
        // The commands here run quietly and their exit codes are ignored, so Down can follow a
        // partial Up or run twice.
        RemoveRules();
        Run("ip", ["-4", "route", "flush", "table", RouteTable.ToString()], quiet: true);
        Run("ip", ["-6", "route", "flush", "table", RouteTable.ToString()], quiet: true);
        // Revert needs the link to exist, so it is skipped once the interface is gone.
        // RestoreResolvConf does nothing when no backup exists.
        if (HasResolvectl && Directory.Exists($"/sys/class/net/{iface}"))
        {
            Run("resolvectl", ["revert", iface], quiet: true);
        }
        RestoreResolvConf();
        RemoveFirewall();
    }

    private void Routes(string iface, int mark, bool ipv6)
    {
        // Clearing first keeps repeated connects from stacking duplicate rules at the same
        // preferences.
        RemoveRules();
        // ip expects the mark in hex: a mark of 255 becomes "0xff".
        var markHex = "0x" + mark.ToString("x");
        // The required flag passed to Must is family == "-4", so only IPv4 failures abort.
        var families = ipv6 ? new[] { "-4", "-6" } : new[] { "-4" };

        foreach (var family in families)
        {
            // One default route into the tunnel, in its own table.
            Must("ip", [family, "route", "replace", "default", "dev", iface, "table", RouteTable.ToString()], family == "-4");
            // Above everything: traffic carrying the daemon's fwmark leaves on
            // the physical default - the encapsulated packets cannot loop
            // into the tunnel.
            Must("ip", [family, "rule", "add", "pref", PrefMark.ToString(), "fwmark", markHex, "lookup", "main"], family == "-4");
            // Below that: specific routes (the server pin, the LAN) keep
            // winning. `suppress_prefixlength 0` ignores the main table's
            // default route only.
            Must("ip", [family, "rule", "add", "pref", PrefMain.ToString(), "lookup", "main", "suppress_prefixlength", "0"], family == "-4");
            // Finally the tunnel table: everything else goes into tun.
            Must("ip", [family, "rule", "add", "pref", PrefTunnel.ToString(), "lookup", RouteTable.ToString()], family == "-4");
        }
    }

    private void RemoveRules()
    {
        // Both families are always cleared, whatever the ipv6 setting was at connect time.
        foreach (var family in new[] { "-4", "-6" })
        {
            foreach (var pref in new[] { PrefMark, PrefMain, PrefTunnel })
            {
                // Del removes one copy per call - leftovers from a crash or a
                // double connect may have stacked up.
                for (var i = 0; i < 6; i++)
                {
                    // Up to six copies per preference are removed; the first nonzero exit means
                    // none are left, or ip is missing.
                    if (Run("ip", [family, "rule", "del", "pref", pref.ToString()], quiet: true) != 0)
                    {
                        break;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Whether the host resolver is systemd-resolved: resolvectl is present and
    /// /etc/resolv.conf points at its stub (127.0.0.53 or 127.0.0.54).
    /// </summary>
    private static bool ResolvedInUse()
    {
        try
        {
            if (!HasResolvectl)
            {
                return false;
            }
            // The stub address may appear anywhere in the file, comments included, for this check
            // to pass.
            var content = File.ReadAllText(ResolvConf);
            return content.Contains("127.0.0.53", StringComparison.Ordinal)
                   || content.Contains("127.0.0.54", StringComparison.Ordinal);
        }
        catch
        {
            return false;
        }
    }

    private void Dns(string iface, string[] servers)
    {
        if (ResolvedInUse())
        {
            // Per-link through resolved; resolvectl revert undoes it on
            // disconnect, so nothing is backed up.
            if (Run("resolvectl", ["dns", iface, .. servers]) == 0)
            {
                // The "~." routing domain makes this link take all queries; the two following
                // calls may fail without stopping the connect.
                Run("resolvectl", ["domain", iface, "~."]);
                Run("resolvectl", ["default-route", iface, "yes"], quiet: true);
                Run("resolvectl", ["flush-caches"], quiet: true);
                _log.LogInformation("DNS: systemd-resolved, through {Interface}", iface);
                return;
            }
            _log.LogWarning("resolvectl failed, replacing /etc/resolv.conf instead");
        }

        ReplaceResolvConf(servers);
    }

    /// <summary>
    /// Replace /etc/resolv.conf on hosts without systemd-resolved. The original
    /// (including a symlink) is saved first and put back on disconnect.
    /// </summary>
    private void ReplaceResolvConf(string[] servers)
    {
        try
        {
            // An existing backup is kept, so a second connect without a restore does not overwrite
            // the original with the daemon's own file.
            if (!File.Exists(ResolvBackup))
            {
                // LinkTarget is non-null for a symlink. Content is read only for a regular file. A
                // missing file leaves both null.
                var info = new FileInfo(ResolvConf);
                var backup = new ResolvState
                {
                    LinkTarget = info.LinkTarget,
                    Content = info.LinkTarget is null && info.Exists ? File.ReadAllText(ResolvConf) : null,
                };
                Directory.CreateDirectory(DaemonPaths.DataDirectory);
                File.WriteAllText(ResolvBackup, JsonSerializer.Serialize(backup));
            }

            // With no servers, the file holds only this header line.
            var text = new StringBuilder("# Written by VelviRix VPN while connected; restored on disconnect.\n");
            foreach (var server in servers)
            {
                text.Append("nameserver ").Append(server).Append('\n');
            }
            // Deleting first replaces a symlink with a plain file instead of writing through it
            // into its target.
            File.Delete(ResolvConf);
            File.WriteAllText(ResolvConf, text.ToString());
            _log.LogInformation("DNS: /etc/resolv.conf replaced while connected");
        }
        catch (Exception ex)
        {
            _log.LogWarning("Could not set DNS: {Error}", ex.Message);
        }
    }

    private void RestoreResolvConf()
    {
        if (!File.Exists(ResolvBackup))
        {
            return;
        }
        try
        {
            // A JSON null becomes an empty state. When both fields are null, the current file is
            // left as it is and only the backup is removed.
            var backup = JsonSerializer.Deserialize<ResolvState>(File.ReadAllText(ResolvBackup)) ?? new ResolvState();
            if (backup.LinkTarget is not null)
            {
                File.Delete(ResolvConf);
                File.CreateSymbolicLink(ResolvConf, backup.LinkTarget);
            }
            else if (backup.Content is not null)
            {
                File.Delete(ResolvConf);
                File.WriteAllText(ResolvConf, backup.Content);
            }
            // The backup is removed only after a successful restore; if an exception occurs, it
            // stays for the next Down.
            File.Delete(ResolvBackup);
            _log.LogInformation("DNS: /etc/resolv.conf restored");
        }
        catch (Exception ex)
        {
            _log.LogWarning("Could not restore /etc/resolv.conf: {Error}", ex.Message);
        }
    }

    /// <summary>
    /// The leak guard: while connected, DNS may only leave through the tunnel
    /// (one table, one reload; removed entirely on disconnect).
    /// </summary>
    private void Firewall(string iface, int mark, bool killSwitch, bool ipv6)
    {
        // Deleting first means the load below always builds the table from scratch.
        RemoveFirewall();
        if (!HasNft)
        {
            // Without nft there is no leak guard; the routes stay as they are.
            _log.LogWarning("nft not found: no DNS leak block{KillSwitch}", killSwitch ? " and no Kill Switch" : "");
            return;
        }

        // Rules match in order. Loopback, the tunnel and marked traffic are accepted, then port 53
        // is dropped. With the kill switch on, DHCP, LAN and ICMPv6 are accepted and everything
        // else is dropped. Without it, the accept policy lets the rest through. The table name
        // here must match FirewallTable.
        var rules = new StringBuilder();
        rules.Append("table inet velvirix {\n");
        rules.Append("  chain output {\n");
        rules.Append("    type filter hook output priority 0; policy accept;\n");
        rules.Append("    oifname \"lo\" accept\n");
        rules.Append($"    oifname \"{iface}\" accept\n");
        // Traffic carrying the daemon's mark leaves outside the tunnel and is
        // accepted before the DNS blocks below.
        rules.Append($"    meta mark 0x{mark:x} accept\n");
        rules.Append("    udp dport 53 drop\n");
        rules.Append("    tcp dport 53 drop\n");
        if (killSwitch)
        {
            // DHCP client-to-server traffic is allowed so the physical link can keep its lease.
            rules.Append("    udp sport 68 udp dport 67 accept\n");
            rules.Append($"    ip daddr {{ {string.Join(", ", Lan4)} }} accept\n");
            if (ipv6)
            {
                rules.Append($"    ip6 daddr {{ {string.Join(", ", Lan6)} }} accept\n");
            }
            // Accepted even when ipv6 is false.
            rules.Append("    meta l4proto ipv6-icmp accept\n");
            rules.Append("    drop\n");
        }
        rules.Append("  }\n}\n");

        // nft reads the whole ruleset from stdin as one file and applies it in one go. When it is
        // refused, no leak guard is loaded, and Up still returns normally.
        if (Run("nft", ["-f", "-"], stdin: rules.ToString()) != 0)
        {
            _log.LogWarning("nftables rules were refused");
            return;
        }
        _log.LogInformation("Firewall: DNS leak block{KillSwitch}", killSwitch ? " + Kill Switch" : "");
    }

    /// <summary>Whether the leak guard's table is still loaded (something may have flushed the ruleset).</summary>
    public bool FirewallActive =>
        HasNft && Run("nft", ["list", "table", "inet", FirewallTable], quiet: true) == 0;

    private void RemoveFirewall()
    {
        if (HasNft)
        {
            Run("nft", ["delete", "table", "inet", FirewallTable], quiet: true);
        }
    }

    /// <summary>
    /// Whether the interface exists and its operstate is "up" or "unknown".
    /// </summary>
    public static bool InterfaceUp(string iface)
    {
        try
        {
            var dir = $"/sys/class/net/{iface}";
            if (!Directory.Exists(dir))
            {
                return false;
            }
            var state = File.ReadAllText(Path.Combine(dir, "operstate")).Trim();
            // "unknown" is accepted as well as "up"; a missing directory or any read error gives
            // false.
            return state is "up" or "unknown";
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Polls every 100 ms until the timeout, then checks once more. Cancelling the token throws out
    /// of Task.Delay.
    /// </summary>
    public static async Task<bool> WaitForInterfaceAsync(string iface, TimeSpan timeout, CancellationToken token)
    {
        var watch = Stopwatch.StartNew();
        while (watch.Elapsed < timeout)
        {
            if (InterfaceUp(iface))
            {
                return true;
            }
            await Task.Delay(100, token);
        }
        return InterfaceUp(iface);
    }

    private void Must(string file, string[] args, bool required)
    {
        // A failing command is always logged by Run; it throws only when required is set.
        if (Run(file, args) != 0 && required)
        {
            throw new InvalidOperationException($"{file} {string.Join(' ', args)} failed");
        }
    }

    /// <summary>Runs a tool without a shell, never leaving one behind on a timeout.</summary>
    public int Run(string file, string[] args, bool quiet = false, string? stdin = null)
    {
        // Return codes: 127 when the tool is not found, 124 on timeout, 126 when it cannot start,
        // otherwise the tool's own exit code.
        var path = Which(file);
        if (path is null)
        {
            if (!quiet)
            {
                _log.LogWarning("{Command} not found", file);
            }
            return 127;
        }
        try
        {
            // ArgumentList passes each argument as is, so values such as interface names need no
            // quoting.
            var psi = new ProcessStartInfo(path)
            {
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                RedirectStandardInput = stdin is not null,
                UseShellExecute = false,
            };
            foreach (var arg in args)
            {
                psi.ArgumentList.Add(arg);
            }
            using var process = Process.Start(psi)!;
            if (stdin is not null)
            {
                process.StandardInput.Write(stdin);
                // Closing stdin gives the tool end-of-input; nft would otherwise wait for more.
                process.StandardInput.Close();
            }
            // Both pipes are drained while the tool runs, so a full output buffer cannot stall it
            // before exit.
            var errTask = process.StandardError.ReadToEndAsync();
            _ = process.StandardOutput.ReadToEndAsync();
            // After 10 seconds the process is killed and 124 is returned.
            if (!process.WaitForExit(10_000))
            {
                try { process.Kill(); } catch { }
                if (!quiet)
                {
                    _log.LogWarning("{Command} timed out", file);
                }
                return 124;
            }
            if (process.ExitCode != 0 && !quiet)
            {
                // The process has exited here, so Result returns the collected stderr.
                _log.LogWarning("{Command} {Args}: {Error}", file, string.Join(' ', args), errTask.Result.Trim());
            }
            return process.ExitCode;
        }
        catch (Exception ex)
        {
            if (!quiet)
            {
                _log.LogWarning("{Command} could not run: {Error}", file, ex.Message);
            }
            return 126;
        }
    }

    /// <summary>
    /// Order matters: sbin directories are searched before bin, and the first hit wins.
    /// </summary>
    private static readonly string[] SearchPath =
        ["/usr/sbin", "/usr/bin", "/sbin", "/bin", "/usr/local/sbin", "/usr/local/bin"];

    public static string? Which(string file)
    {
        foreach (var dir in SearchPath)
        {
            var candidate = Path.Combine(dir, file);
            if (File.Exists(candidate))
            {
                return candidate;
            }
        }
        return null;
    }

    /// <summary>
    /// Shape of the JSON backup: a symlink target or the file's text.
    /// </summary>
    private sealed class ResolvState
    {
        public string? LinkTarget { get; set; }
        public string? Content { get; set; }
    }
}
