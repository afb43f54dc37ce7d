using VelviRix.Daemon;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Console;

// velvirixd - the VelviRix tunnel daemon for Linux.
// Owns Xray (libXray), the TUN and routes, leak blocking and usage
// accounting, and serves the GUI/CLI over /run/velvirix/velvirixd.sock.

return Run(args);

static int Run(string[] args)
{
    if (Native.geteuid() != 0)
    {
        Console.Error.WriteLine("velvirixd must run as root (sudo systemctl start velvirixd).");
        return 1;
    }

    var builder = Host.CreateApplicationBuilder(args);
    builder.Services.AddSystemd();     // Type=notify readiness + watchdog (no-op without systemd)
    builder.Services.AddSingleton<LinuxNetwork>();
    builder.Services.AddSingleton<Tun2Socks>();
    builder.Services.AddSingleton<TunnelController>();
    builder.Services.AddSingleton<UsageRecorder>();
    // Same instance as a hosted service and as a free service
    // (status/usage responses) - one shared monitor task.
    builder.Services.AddHostedService(sp => sp.GetRequiredService<UsageRecorder>());
    builder.Services.AddHostedService<ControlServer>();
    builder.Services.Configure<HostOptions>(o => o.ShutdownTimeout = TimeSpan.FromSeconds(15));

    builder.Logging.ClearProviders();
    builder.Logging.SetMinimumLevel(LogLevel.Information);
    builder.Logging.AddProvider(new FileLoggerProvider(DaemonPaths.DaemonLog));
    builder.Logging.AddSimpleConsole(o => o.SingleLine = true);

    builder.Build().Run();
    return 0;
}
