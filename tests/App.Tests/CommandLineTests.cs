/*
 * The one-shot command lines Program answers without a window (--status and --disconnect), and
 * the parsing of arguments and velvirix: links that every launch and hand-off goes through.
 */
using VelviRix.App.Core;
using VelviRix.Shared;
using Xunit;

namespace VelviRix.App.Tests;

/// <summary>
/// Sharing the "shell" collection keeps these tests from running alongside the others in it, which
/// matters because Run swaps the process-wide Console.Out and the disconnect test changes
/// XDG_RUNTIME_DIR for the whole process.
/// </summary>
[Collection("shell")]
public class CommandLineTests
{
    /// <summary>
    /// Runs Program.Main in this process, as a command-line launch would, and returns its exit code
    /// with everything it wrote to standard output.
    /// </summary>
    private static (int Code, string Output) Run(params string[] args)
    {
        var output = new StringWriter();
        var console = Console.Out;
        Console.SetOut(output);
        try
        {
            // Trimming drops the trailing newline, so a test can compare the text exactly, as in
            // "connected".
            return (Program.Main(args), output.ToString().Trim());
        }
        finally
        {
            // Restored in finally so that output written after a failing Main still reaches the
            // real console.
            Console.SetOut(console);
        }
    }

    [Fact]
    public void Status_prints_the_state_and_exits_with_its_code()
    {
        using (var daemon = new FakeDaemon { State = TunnelState.Connected })
        {
            Assert.Equal((0, "connected"), Run("--status"));
            daemon.State = TunnelState.Reconnecting;
            Assert.Equal((1, "disconnected"), Run("velvirix://status"));
        }

        // This holds tests.lock without binding the control socket, so nothing answers there; that
        // is the service-unavailable case, which exits with 2.
        using var alone = FakeDaemon.ExclusiveSocket();
        Assert.Equal((2, "service unavailable"), Run("--status"));
    }

    [Fact]
    public void Disconnect_with_no_app_running_disconnects_and_pauses_auto_connect()
    {
        // An empty runtime folder: no running app to hand the command to.
        var runtime = Environment.GetEnvironmentVariable("XDG_RUNTIME_DIR");
        // An empty temporary folder means no running app's socket can be found, so the command
        // runs here instead of being handed off; the old value is restored in finally.
        Environment.SetEnvironmentVariable("XDG_RUNTIME_DIR", Directory.CreateTempSubdirectory("velvirix-run").FullName);
        try
        {
            // This is cleared first, so the later assertion shows that the disconnect itself
            // paused auto-connect.
            AutoConnectState.Paused = false;
            using (var daemon = new FakeDaemon { State = TunnelState.Connected })
            {
                Assert.Equal(0, Run("--disconnect").Code);
                Assert.True(daemon.Received(PipeCommands.Disconnect));
                Assert.Equal(TunnelState.Disconnected, daemon.State);
            }
            Assert.True(AutoConnectState.Paused);

            // With no service the call fails, and the command still ends with 0.
            using var alone = FakeDaemon.ExclusiveSocket();
            Assert.Equal(0, Run("--disconnect").Code);
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_RUNTIME_DIR", runtime);
        }
    }

    /// <summary>
    /// Matching ignores case, a trailing slash and a query string, and "action=show" maps to Open.
    /// Arguments that aren't commands, such as "--tray" and "notes.txt", are skipped, so "--status"
    /// wins over the later "--open". An unknown link and an empty list both give None.
    /// </summary>
    [Theory]
    [InlineData(new[] { "--connect" }, SystemCommand.Connect)]
    [InlineData(new[] { "velvirix://toggle/" }, SystemCommand.Toggle)]
    [InlineData(new[] { "VELVIRIX:Disconnect?from=menu" }, SystemCommand.Disconnect)]
    [InlineData(new[] { "action=show" }, SystemCommand.Open)]
    [InlineData(new[] { "--tray", "notes.txt", "--status", "--open" }, SystemCommand.Status)]
    [InlineData(new[] { "--tray", "velvirix://update" }, SystemCommand.None)]
    [InlineData(new string[0], SystemCommand.None)]
    public void Arguments_and_links_parse_to_the_first_known_command(string[] args, SystemCommand expected) =>
        Assert.Equal(expected, SystemCommands.Parse(args));

    [Fact]
    public void A_command_line_splits_on_spaces_and_drops_quotes()
    {
        // The quoted program path is skipped like any unknown argument. Argument and ParseOne
        // round-trip a command.
        Assert.Equal(SystemCommand.Toggle, SystemCommands.ParseCommandLine("\"/usr/bin/velvirix\" \"--toggle\""));
        Assert.Equal(SystemCommand.None, SystemCommands.ParseCommandLine("  "));
        Assert.Equal(SystemCommand.Connect, SystemCommands.ParseOne(SystemCommands.Argument(SystemCommand.Connect)));
    }
}
