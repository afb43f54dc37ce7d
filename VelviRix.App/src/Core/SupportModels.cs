/*
 * Small shapes that System.Text.Json binds responses into: a generic wrapper for a payload under
 * "d", and a holder for a bare token string.
 */
using System.Text.Json.Serialization;

namespace VelviRix.App.Core
{
    /// <summary>A response whose payload sits under <c>d</c>.</summary>
    public sealed class Envelope<T>
    {
        [JsonPropertyName("d")] public T D { get; set; } = default!;
    }

    /// <summary>
    /// A response that carries a bare <c>token</c>.
    /// </summary>
    public sealed class TokenPayload
    {
        [JsonPropertyName("token")] public string Token { get; set; } = "";
    }
}
