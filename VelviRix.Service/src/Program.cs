/*
 * Sets up a Windows service host with shared tunnel and usage singletons, the pipe server and file
 * logging, then runs until stopped.
 */
using VelviRix.Service;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

var builder = Host.CreateApplicationBuilder(args);
builder.Services.AddWindowsService(options => { options.ServiceName = "VelviRixService"; });
builder.Services.AddSingleton<TunnelController>();
builder.Services.AddSingleton<UsageRecorder>();
// Resolving the registered singleton makes the hosted recorder the same instance that PipeServer
// receives, not a second copy.
builder.Services.AddHostedService<UsageRecorder>(sp => sp.GetRequiredService<UsageRecorder>());
builder.Services.AddHostedService<PipeServer>();
builder.Services.Configure<HostOptions>(o => o.ShutdownTimeout = TimeSpan.FromSeconds(15));
builder.Logging.ClearProviders();
builder.Logging.SetMinimumLevel(LogLevel.Information);
builder.Logging.AddProvider(new FileLoggerProvider(ServicePaths.ServiceLog));
// Console output only in --console.
if (args.Contains("--console")) builder.Logging.AddSimpleConsole();
builder.Build().Run();
