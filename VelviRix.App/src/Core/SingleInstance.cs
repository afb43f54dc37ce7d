/*
 * Keeps one running app per user through a Unix socket at SocketPath. HandOffToRunningInstance is
 * tried first: if it connects, the arguments are sent and this process can leave. Otherwise this
 * process becomes the primary and calls Listen, which replaces any stale socket file and accepts
 * connections in the background. Stop closes the listener and removes the file, and the static
 * _listener is the only state that Listen and Stop share.
 */
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;

namespace VelviRix.App.Core;

// Single-instance enforcement. A second launch hands its arguments to the
// running instance over a per-user Unix socket and exits; the primary
// receives them.
public static class SingleInstance
{
    [DllImport("libc", EntryPoint = "geteuid")]
    private static extern uint geteuid();

    private static Socket? _listener;

    private static string SocketPath
    {
        get
        {
            var runtimeDir = Environment.GetEnvironmentVariable("XDG_RUNTIME_DIR");
            if (!string.IsNullOrEmpty(runtimeDir) && Directory.Exists(runtimeDir))
            {
                return Path.Combine(runtimeDir, "velvirix-app.sock");
            }
            // Without a usable runtime directory, the effective user id in the name keeps users of
            // a shared temp directory apart, e.g. velvirix-app-1000.sock.
            return Path.Combine(Path.GetTempPath(), $"velvirix-app-{geteuid()}.sock");
        }
    }

    // Returns true if another instance took the hand-off.
    public static bool HandOffToRunningInstance(string[] args)
    {
        try
        {
            using var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP);
            socket.Connect(new UnixDomainSocketEndPoint(SocketPath));
            // Arguments are joined with the ASCII unit separator 0x1F and end in a newline; with
            // no arguments only the newline is sent, and the listener turns that into an empty
            // array.
            var payload = string.Join('\x1f', args) + "\n";
            socket.Send(Encoding.UTF8.GetBytes(payload));
            // Half-closing the send side makes the listener's receive return 0, which ends its
            // read loop.
            socket.Shutdown(SocketShutdown.Send);
            return true;
        }
        catch
        {
            // No live instance: a stale socket file from a crash is cleaned by
            // Listen() when this process becomes the primary.
            return false;
        }
    }

    public static void Listen(Action<string[]> received)
    {
        try
        {
            var path = SocketPath;
            if (File.Exists(path))
            {
                // Bind fails when the path already exists, so a leftover file is deleted first.
                File.Delete(path);
            }
            var listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP);
            listener.Bind(new UnixDomainSocketEndPoint(path));
            // Owner-only read and write limits who can connect.
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            listener.Listen(4);
            _listener = listener;
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    Socket client;
                    try
                    {
                        client = await listener.AcceptAsync();
                    }
                    catch
                    {
                        // AcceptAsync throws once Stop disposes the listener, and that ends the
                        // loop.
                        break;
                    }
                    _ = Task.Run(async () =>
                    {
                        using (client)
                        {
                            try
                            {
                                var buffer = new byte[8192];
                                var text = new StringBuilder();
                                int read;
                                // Reads until the sender half-closes or 65,536 characters have
                                // accumulated; the check runs before each read, so the last chunk
                                // can push the total up to 8 KB past that.
                                while ((read = await client.ReceiveAsync(buffer, SocketFlags.None)) > 0
                                       && text.Length < 65536)
                                {
                                    text.Append(Encoding.UTF8.GetString(buffer, 0, read));
                                }
                                var args = text.ToString().TrimEnd('\n')
                                    .Split('\x1f', StringSplitOptions.RemoveEmptyEntries);
                                // The callback runs on a thread-pool thread, one task per
                                // connection, so any UI work must be marshalled by the caller.
                                received(args);
                            }
                            catch { }
                        }
                    });
                }
            });
        }
        catch (Exception exception)
        {
            Log.Write("single instance: " + exception.Message);
        }
    }

    public static void Stop()
    {
        try
        {
            _listener?.Dispose();
            File.Delete(SocketPath);
        }
        catch { }
    }
}
