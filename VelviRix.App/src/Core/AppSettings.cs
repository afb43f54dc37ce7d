/*
 * The app's own settings: one JSON object in settings.json under Directory, the per-user
 * configuration folder that also holds the log and the announcements. Every read goes to the
 * file, so a value written by another process (a one-shot --disconnect, say) is seen at once, and
 * every write rewrites the file under one lock. A missing or unreadable file reads as empty.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace VelviRix.App.Core;

public static class AppSettings
{
    private static readonly object Lock = new();

    /// <summary>The configuration folder, for example ~/.config/velvirix.</summary>
    public static string Directory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify),
        "velvirix");

    private static string FilePath => Path.Combine(Directory, "settings.json");

    public static string? GetString(string key) =>
        Read()[key] is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;

    public static bool GetBool(string key, bool fallback = false) =>
        Read()[key] is JsonValue value && value.TryGetValue<bool>(out var flag) ? flag : fallback;

    public static int GetInt(string key, int fallback = 0) =>
        Read()[key] is JsonValue value && value.TryGetValue<int>(out var number) ? number : fallback;

    public static void Set(string key, string value) => Write(key, JsonValue.Create(value));

    public static void Set(string key, bool value) => Write(key, JsonValue.Create(value));

    public static void Set(string key, int value) => Write(key, JsonValue.Create(value));

    public static void Remove(string key) => Write(key, null);

    private static JsonObject Read()
    {
        lock (Lock)
        {
            try
            {
                return File.Exists(FilePath)
                    ? JsonNode.Parse(File.ReadAllText(FilePath)) as JsonObject ?? new JsonObject()
                    : new JsonObject();
            }
            catch
            {
                return new JsonObject();
            }
        }
    }

    /// <summary>A null value removes the key. A failed write is logged and the old file kept.</summary>
    private static void Write(string key, JsonNode? value)
    {
        lock (Lock)
        {
            var settings = Read();
            if (value is null)
            {
                settings.Remove(key);
            }
            else
            {
                settings[key] = value;
            }

            try
            {
                System.IO.Directory.CreateDirectory(Directory);
                // Written beside the file and moved over it, so a reader never sees half a file.
                var temporary = FilePath + ".tmp";
                File.WriteAllText(temporary, settings.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
                File.Move(temporary, FilePath, overwrite: true);
            }
            catch (Exception exception)
            {
                Log.Write("settings: " + exception.Message);
            }
        }
    }
}
