/*
 * Talks to the provider's API: every call is a JSON POST to the selected host, and its reply is
 * JSON with the message under "m" and the payload under "d". SelectHostAsync picks the first host
 * that answers. A signed call carries the access token, which /auth/token mints for this device
 * and the premium access the app holds; a token the server no longer takes is replaced once and
 * the call sent again. Failures of the server come back as ApiException, those of the network as
 * the HTTP client's own exceptions.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace VelviRix.App.Core;

public sealed class ApiClient
{
    /// <summary>The server writes camelCase names; the app's models read them in any case.</summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Tried in order by SelectHostAsync. VELVIRIX_API_HOSTS (comma-separated) replaces them.
    /// </summary>
    private static readonly string[] Hosts =
        Environment.GetEnvironmentVariable("VELVIRIX_API_HOSTS")?.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries) ??
    [
        "https://api.vpnservice.example",
        "https://api2.vpnservice.example",
    ];

    // After Hosts: static fields are set in order, and the constructor reads Hosts.
    public static ApiClient Shared { get; } = new();

    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(15) };
    private string _host = Hosts[0].TrimEnd('/');
    private string? _token;

    /// <summary>
    /// What the next token asks for. Set by PremiumStore; the server grants it only against a
    /// licence it knows for this device.
    /// </summary>
    public bool PremiumAccess { get; set; }

    /// <summary>The device's own id, made once and kept in the settings.</summary>
    internal static string DeviceId
    {
        get
        {
            var id = AppSettings.GetString("deviceId");
            if (string.IsNullOrEmpty(id))
            {
                id = Guid.NewGuid().ToString("N");
                AppSettings.Set("deviceId", id);
            }
            return id;
        }
    }

    /// <summary>
    /// Asks every host at once; the first to answer at all is used from then on. When none answers
    /// within five seconds the host stays as it was, and the calls that follow report the failure.
    /// </summary>
    public async Task SelectHostAsync()
    {
        using var done = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        var tries = Hosts.Select(async host =>
        {
            using var response = await _http.GetAsync(host.TrimEnd('/') + "/",
                HttpCompletionOption.ResponseHeadersRead, done.Token);
            return host.TrimEnd('/');
        }).ToList();
        while (tries.Count > 0)
        {
            var first = await Task.WhenAny(tries);
            tries.Remove(first);
            if (first.IsCompletedSuccessfully)
            {
                _host = first.Result;
                done.Cancel();
                return;
            }
        }
    }

    public async Task EnsureAccessTokenAsync()
    {
        if (_token is null) await RefreshAccessTokenAsync();
    }

    /// <summary>Logs in again, so the token carries the current PremiumAccess.</summary>
    public async Task RefreshAccessTokenAsync()
    {
        var reply = await SendAsync<Envelope<TokenPayload?>>("/auth/token",
            new Dictionary<string, object?> { ["device"] = DeviceId, ["premium"] = PremiumAccess }, signed: false);
        _token = reply.D is { Token.Length: > 0 } payload ? payload.Token : throw ApiException.InvalidResponse();
    }

    /// <summary>A token the licence server handed out with its answer.</summary>
    internal void Adopt(string token) => _token = token;

    public async Task<T> SendAsync<T>(string path, object body, bool signed)
    {
        var text = await PostAsync(path, body, signed, retried: false);
        try
        {
            return JsonSerializer.Deserialize<T>(text, Json) ?? throw ApiException.InvalidResponse();
        }
        catch (JsonException)
        {
            throw ApiException.InvalidResponse();
        }
    }

    /// <summary>A signed call whose reply is returned as it came, for callers that read it themselves.</summary>
    public Task<string> SendDataAsync(string path, object body) => PostAsync(path, body, signed: true, retried: false);

    private async Task<string> PostAsync(string path, object body, bool signed, bool retried)
    {
        if (signed) await EnsureAccessTokenAsync();
        using var request = new HttpRequestMessage(HttpMethod.Post, _host + path)
        {
            Content = new StringContent(JsonSerializer.Serialize(body, body.GetType(), Json), Encoding.UTF8, "application/json"),
        };
        if (signed) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);

        using var response = await _http.SendAsync(request);
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            if (!signed || retried) throw ApiException.Unauthorized();
            // The token expired or was minted for another premium state: one new token, one retry.
            await RefreshAccessTokenAsync();
            return await PostAsync(path, body, signed, retried: true);
        }
        if (!response.IsSuccessStatusCode) throw ApiException.BadStatus((int)response.StatusCode);
        return await response.Content.ReadAsStringAsync();
    }
}
