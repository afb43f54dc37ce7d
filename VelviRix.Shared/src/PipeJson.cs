/*
 * Frames JSON messages as single lines: WriteLineAsync serializes with the shared options, appends
 * a newline and flushes, and ReadLineAsync collects bytes up to a newline or end of stream and
 * deserializes them.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VelviRix.Shared;

public static class PipeJson
{
    public const int MaxLineLength = 256 * 1024;

    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    public static async Task WriteLineAsync<T>(Stream stream, T value, CancellationToken token)
    {
        var json = JsonSerializer.Serialize(value, Options) + "\n";
        var buffer = System.Text.Encoding.UTF8.GetBytes(json);
        await stream.WriteAsync(buffer, token).ConfigureAwait(false);
        await stream.FlushAsync(token).ConfigureAwait(false);
    }

    public static async Task<T?> ReadLineAsync<T>(Stream stream, CancellationToken token)
    {
        using var buffer = new MemoryStream();
        var one = new byte[1];
        while (true)
        {
            var read = await stream.ReadAsync(one, token).ConfigureAwait(false);
            // Reading one byte at a time leaves bytes after the newline in the stream for the next
            // call, and end of stream also ends the line.
            if (read == 0 || one[0] == (byte)'\n') break;
            buffer.WriteByte(one[0]);
            if (buffer.Length > MaxLineLength) throw new InvalidDataException("Message too long");
        }
        // An empty line or a stream that closes before any byte yields default, so callers must
        // handle null.
        if (buffer.Length == 0) return default;
        return JsonSerializer.Deserialize<T>(buffer.ToArray(), Options);
    }
}
