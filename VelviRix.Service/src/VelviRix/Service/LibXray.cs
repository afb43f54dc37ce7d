/*
 * Wraps a native library that is reached through one JSON entry point. Each call builds a request
 * envelope and passes it as UTF-8 under a global lock, then copies and frees the reply. A reply
 * that fails or can't be read becomes an XrayException. The other methods are thin commands built
 * on Invoke. Version, Stop, IsRunning and UplinkFingerprint catch errors and return a fallback,
 * while OutboundsFromShareLinks and Run let the exception through.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace VelviRix.Service;

public sealed class XrayException(string message) : Exception(message) { }

public static class LibXray
{
    private const string Dll = "libXray.dll";

    private static readonly object Gate = new();

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr CGoInvoke(IntPtr requestJson);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern void CGoFree(IntPtr value);

    public static JsonNode? Invoke(string method, JsonObject? payload = null)
    {
        var request = new JsonObject
        {
            ["apiVersion"] = 3,
            ["method"] = method,
            ["payload"] = payload ?? new JsonObject(),
        };
        string responseJson;
        // The lock serialises every native call, so two threads never enter the library at once.
        // Parsing the reply happens after the lock is released.
        lock (Gate)
        {
            var reqPtr = Marshal.StringToCoTaskMemUTF8(request.ToJsonString());
            try
            {
                var respPtr = CGoInvoke(reqPtr);
                if (respPtr == IntPtr.Zero) throw new XrayException($"{method} returned no response");
                try
                {
                    responseJson = Marshal.PtrToStringUTF8(respPtr) ?? "";
                }
                finally
                {
                    // The reply buffer was allocated by the library, so it goes back through
                    // CGoFree rather than Marshal. The string is copied out before that.
                    CGoFree(respPtr);
                }
            }
            finally
            {
                Marshal.FreeCoTaskMem(reqPtr);
            }
        }
        JsonObject? response;
        try
        {
            response = JsonNode.Parse(responseJson) as JsonObject;
        }
        catch (JsonException)
        {
            response = null;
        }
        if (response == null) throw new XrayException($"{method} returned an unreadable response");
        // A success flag that is missing or false counts as failure. The error text becomes the
        // message when it is present; otherwise the message is "<method> failed".
        if (response["success"]?.GetValue<bool>() != true)
        {
            var error = response["error"]?.GetValue<string>();
            throw new XrayException(string.IsNullOrWhiteSpace(error) ? $"{method} failed" : error);
        }
        return response["data"];
    }

    public static string Version()
    {
        try
        {
            return Invoke("xrayVersion") switch
            {
                JsonObject data => data["version"]?.GetValue<string>() ?? "unknown",
                JsonValue value when value.TryGetValue<string>(out var text) => text ?? "unknown",
                _ => "unknown",
            };
        }
        catch
        {
            return "unknown";
        }
    }

    public static List<JsonObject> OutboundsFromShareLinks(IEnumerable<string> links)
    {
        var data = Invoke("convertShareLinksToXrayJson",
            new JsonObject { ["text"] = string.Join("\n", links) });
        // The data may arrive as an object or as a JSON string holding one, so both shapes are
        // accepted. Any other shape gives null, which leads to the no-outbound exception.
        var config = data switch
        {
            JsonObject obj => obj,
            JsonValue value when value.TryGetValue<string>(out var text) && text != null
                => JsonNode.Parse(text) as JsonObject,
            _ => null,
        };
        // Each outbound is deep-cloned because a JsonNode can belong to only one parent, and this
        // lets it be attached to a new config later. Entries that are not objects are skipped.
        var outbounds = (config?["outbounds"] as JsonArray)?.OfType<JsonObject>()
            .Select(o => (JsonObject)o.DeepClone()).ToList() ?? [];
        if (outbounds.Count == 0) throw new XrayException("no usable outbound in the server link");
        return outbounds;
    }

    public static void Run(string configJson) =>
        Invoke("runXray", new JsonObject { ["xrayJson"] = configJson });

    public static void Stop()
    {
        try { Invoke("stopXray"); } catch { /* idempotent */ }
    }

    public static bool IsRunning()
    {
        try
        {
            return (Invoke("getXrayState") as JsonObject)?["running"]?.GetValue<bool>() == true;
        }
        catch
        {
            return false;
        }
    }

    public static string? UplinkFingerprint()
    {
        try
        {
            return (Invoke("getWindowsVpnUplink") as JsonObject)?["fingerprint"]?.GetValue<string>();
        }
        catch
        {
            return null;
        }
    }
}
