/*
 * Wraps one HttpClient for the launcher service's /v1/ API. Reads go through Get, which keeps a
 * per-path ETag cache, and writes go through Send, which posts JSON. Both pass responses to Read,
 * which turns any non-success status into a LauncherFault. SetSession swaps the bearer header and
 * forgets the cached releases, so calls made after it carry the new identity.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using TalnoVan.Network;

namespace TalnoVan.Launcher;

public sealed class LauncherApi : IDisposable
{
    // Public, versionable and non-secret by design. A tester can redirect to a
    // local test server, while release builds retain the official endpoint.
    public const string Production = "https://launcher.example";

    public string Server { get; }

    private readonly HttpClient client;
    private readonly Dictionary<string, (string ETag, string JSON)> etags = new();

    public LauncherApi(string server = Production)
    {
        // A relative or malformed string throws here, before any client is created.
        var uri = new Uri(server);
        if (uri.Scheme != Uri.UriSchemeHttps && !uri.IsLoopback)
            throw new InvalidOperationException("The launcher only syncs through HTTPS.");
        Server = server.TrimEnd('/');
        client = new HttpClient
        {
            BaseAddress = new Uri(Server + "/v1/"),
            Timeout = TimeSpan.FromSeconds(20),
            MaxResponseContentBufferSize = 1024 * 1024,
        };
        // Request metadata only: never credentials, never tokens, never signing keys.
        client.DefaultRequestHeaders.Add(Headers.HardwareID, HardwareIdentity.Current);
    }

    public void SetSession(AccountSession? session)
    {
        client.DefaultRequestHeaders.Authorization = session is null
            ? null
            : new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", session.Token);
        // Removing the entry means the next releases request sends no If-None-Match, so a 304
        // cannot hand back JSON fetched under the previous session.
        etags.Remove("releases");
    }

    public Task<LauncherBootstrap> Bootstrap(CancellationToken ct) => Get<LauncherBootstrap>("bootstrap", ct);

    public Task<LauncherReleases> Releases(CancellationToken ct) => Get<LauncherReleases>("releases", ct);

    public Task<AccountSession> Resume(CancellationToken ct) => Get<AccountSession>("account/session", ct, cache: false);

    public Task<AccountSession> Login(string name, string password, CancellationToken ct) =>
        Send<AccountSession>("account/login", new Credentials(name, password, HardwareIdentity.Current), ct);

    public Task<AccountSession> Register(string name, string password, CancellationToken ct) =>
        Send<AccountSession>("account/register", new Credentials(name, password, HardwareIdentity.Current), ct);

    public Task<DownloadGrant> Download(string id, CancellationToken ct) =>
        Send<DownloadGrant>("downloads", new DownloadRequest(id), ct);

    public async Task Logout(CancellationToken ct)
    {
        // The response status is not inspected, so the local session is cleared unless the post
        // itself throws.
        using var response = await client.PostAsync("account/logout", null, ct);
        SetSession(null);
    }

    private async Task<T> Get<T>(string path, CancellationToken ct, bool cache = true)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, path);
        // The validator is sent only when an earlier response for this path was cached.
        if (cache && etags.TryGetValue(path, out var cached))
            request.Headers.TryAddWithoutValidation("If-None-Match", cached.ETag);
        using var response = await client.SendAsync(request, ct);
        // A 304 with no cached body falls through to Read, which throws because 304 is not a
        // success status.
        if (response.StatusCode == HttpStatusCode.NotModified && etags.TryGetValue(path, out cached))
            return JsonSerializer.Deserialize<T>(cached.JSON, Protocol.Json)!;
        var body = await Read(response, ct);
        // The raw body is stored rather than the object, so each 304 yields a freshly deserialized
        // instance.
        if (cache && response.Headers.ETag is not null)
            etags[path] = (response.Headers.ETag.ToString(), body);
        // A body of JSON null deserializes to null and is reported as an empty answer.
        return JsonSerializer.Deserialize<T>(body, Protocol.Json)
            ?? throw new InvalidDataException("The launcher service returned an empty answer.");
    }

    private async Task<T> Send<T>(string path, object input, CancellationToken ct)
    {
        using var response = await client.PostAsJsonAsync(path, input, Protocol.Json, ct);
        var body = await Read(response, ct);
        return JsonSerializer.Deserialize<T>(body, Protocol.Json)
            ?? throw new InvalidDataException("The launcher service returned an empty answer.");
    }

    private static async Task<string> Read(HttpResponseMessage response, CancellationToken ct)
    {
        var body = await response.Content.ReadAsStringAsync(ct);
        if (!response.IsSuccessStatusCode)
        {
            var message = "The launcher server refused the request.";
            try
            {
                var document = JsonDocument.Parse(body);
                // A body that is not JSON or lacks an "error" property keeps the generic message.
                message = document.RootElement.GetProperty("error").GetString() ?? message;
            }
            catch (Exception error) when (error is JsonException or KeyNotFoundException) { }
            throw new LauncherFault(message, response.StatusCode);
        }
        return body;
    }

    public void Dispose() => client.Dispose();
}

/// <summary>
/// Carries the HTTP status next to the server's message, so callers can branch on codes such as 401
/// versus 409.
/// </summary>
public sealed class LauncherFault : Exception
{
    public HttpStatusCode Status { get; }

    public LauncherFault(string message, HttpStatusCode status) : base(message) => Status = status;
}
