/*
 * Wraps the native libXray library. Each call builds a JSON envelope, passes it to CGoInvoke as a
 * UTF-8 C string, decodes the JSON reply, and turns any failure into an XrayException. Invoke is
 * the one path that every other method uses, and its lock keeps only one native request in flight
 * at a time. Version, Stop and IsRunning catch errors and return a fallback, while Run and
 * OutboundsFromShareLinks let the XrayException reach the caller.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace VelviRix.Daemon;

public sealed class XrayException(string message) : Exception(message);

// P/Invoke into libXray. Every entry point takes and returns a C string envelope:
//   {"apiVersion":3,"method":"...","payload":{...}} -> {"success":..,"data":..,"error":..}
// Gate serialises calls.
public static class LibXray
{
    private const string Dll = "libXray";

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, EntryPoint = "CGoInvoke")]
    private static extern IntPtr CGoInvoke(IntPtr requestJson);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, EntryPoint = "CGoFree")]
    private static extern void CGoFree(IntPtr value);

    private static readonly object Gate = new();

    public static JsonNode? Invoke(string method, JsonObject? payload = null)
    {
        var envelope = new JsonObject
        {
            ["apiVersion"] = 3,
            ["method"] = method,
            ["payload"] = payload ?? new JsonObject()
        };

        string responseJson;
        lock (Gate)
        {
            // The request buffer lives in unmanaged memory. The outer finally frees it even when
            // the native call or the no-response check throws.
            var request = Marshal.StringToCoTaskMemUTF8(envelope.ToJsonString());
            try
            {
                var responsePtr = CGoInvoke(request);
                if (responsePtr == IntPtr.Zero) throw new XrayException($"{method} returned no response");
                try
                {
                    responseJson = Marshal.PtrToStringUTF8(responsePtr) ?? "";
                }
                finally
                {
                    // The reply is copied into a managed string first and then handed back through
                    // CGoFree, so the pointer is not used after this call.
                    CGoFree(responsePtr);
                }
            }
            finally
            {
                Marshal.FreeCoTaskMem(request);
            }
        }

        JsonObject? response;
        // Parsing runs outside the lock. Invalid JSON and a reply that isn't an object both lead
        // to the same "unreadable response" error.
        try { response = JsonNode.Parse(responseJson) as JsonObject; }
        catch (JsonException) { response = null; }
        if (response is null) throw new XrayException($"{method} returned an unreadable response");
        // A missing "success" counts as failure, the same as false. A blank error text falls back
        // to "<method> failed".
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
            // The reply may be an object with a "version" field or a bare string; any other shape
            // gives "unknown".
            return Invoke("xrayVersion") switch
            {
                JsonObject o => o["version"]?.GetValue<string>() ?? "unknown",
                JsonValue v when v.TryGetValue<string>(out var s) => s ?? "unknown",
                _ => "unknown",
            };
        }
        catch { return "unknown"; }
    }

    // convertShareLinksToXrayJson converts all the links together.
    public static List<JsonObject> OutboundsFromShareLinks(IEnumerable<string> links)
    {
        var data = Invoke("convertShareLinksToXrayJson",
            new JsonObject { ["text"] = string.Join("\n", links) });
        // The data may be the document itself or a JSON string holding it; a string is parsed a
        // second time.
        JsonObject? document = data switch
        {
            JsonObject o => o,
            JsonValue v when v.TryGetValue<string>(out var s) && s is not null => JsonNode.Parse(s) as JsonObject,
            _ => null
        };
        // Entries that aren't objects are dropped. DeepClone detaches each outbound from its
        // source array so it can be added to another JSON tree.
        var outbounds = (document?["outbounds"] as JsonArray)
            ?.OfType<JsonObject>()
            .Select(o => (JsonObject)o.DeepClone())
            .ToList() ?? [];
        if (outbounds.Count == 0) throw new XrayException("no usable outbound in the server link");
        return outbounds;
    }

    public static void Run(string configJson)
    {
        Invoke("runXray", new JsonObject { ["xrayJson"] = configJson });
    }

    public static void Stop()
    {
        try { Invoke("stopXray"); } catch { }
    }

    public static bool IsRunning()
    {
        try
        {
            // Any failure, including a reply with no "running" field, reads as not running.
            return Invoke("getXrayState") is JsonObject o && o["running"]?.GetValue<bool>() == true;
        }
        catch { return false; }
    }
}
