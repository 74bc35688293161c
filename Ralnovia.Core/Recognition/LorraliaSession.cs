using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using Ralnovia.Core.Seams;

namespace Ralnovia.Core.Recognition;

/// <summary>
/// The sign-in to one Ralnovia Server (the origin of the <c>lorralia_origin</c> setting) and the
/// requests made with it. The protocol, JSON over HTTPS at that origin:
/// <list type="number">
/// <item><c>POST /v1/keys</c> answers <c>{"keyId": ..., "secret": ...}</c>: a key that waits for approval.</item>
/// <item>The browser opens <c>/approve/{keyId}</c>, where the user signs in and approves the key;
/// the app never sees a password.</item>
/// <item><c>GET /v1/keys/{keyId}</c> answers <c>{"approved": true|false}</c>; asked once a second
/// until the key is approved.</item>
/// <item>From then on every request carries <c>Authorization: Bearer {keyId}.{secret}</c>:
/// <c>POST /v1/dictations</c> with <c>Idempotency-Key: {request id}</c> and the body of
/// <see cref="ServerRecognitionEngine.RequestBody"/>; <c>DELETE /v1/keys/{keyId}</c> signs out,
/// and the server forgets the key.</item>
/// </list>
/// The origin, key id and secret are kept in the <see cref="IServerSecretStore"/> across restarts.
/// </summary>
public sealed class LorraliaSession : IDisposable
{
    /// <summary>
    /// These property names are the stored JSON format of a sign-in.
    /// </summary>
    private sealed record Key(string Origin, string KeyId, string Secret);
    private readonly IServerSecretStore _store;
    private readonly HttpClient _http = new();
    /// <summary>
    /// Each method copies _key into a local once, so a concurrent sign-out cannot swap the key
    /// mid-request.
    /// </summary>
    private volatile Key? _key;
    public event Action? Changed;

    public LorraliaSession(IServerSecretStore store)
    {
        _store = store;
        var saved = store.Read();
        // Unreadable saved data counts as signed out.
        try { _key = saved is null ? null : JsonSerializer.Deserialize<Key>(saved); }
        catch (JsonException) { _key = null; }
    }

    public bool IsSignedIn => _key != null;
    public string? Origin => _key?.Origin;
    public string? KeyId => _key?.KeyId;

    /// <summary>scheme://host[:port] of an origin setting, the form a sign-in is kept under.</summary>
    public static string CanonicalOrigin(string origin) =>
        Uri.TryCreate(origin.Trim(), UriKind.Absolute, out var uri) ? uri.GetLeftPart(UriPartial.Authority) : origin.Trim();

    public async Task SignInAsync(string origin, Func<Uri, Task> openBrowser, CancellationToken cancellation)
    {
        origin = CanonicalOrigin(origin);
        Key key;
        using (var created = await _http.PostAsync(origin + "/v1/keys", null, cancellation).ConfigureAwait(false))
        {
            created.EnsureSuccessStatusCode();
            using var answer = JsonDocument.Parse(await created.Content.ReadAsByteArrayAsync(cancellation).ConfigureAwait(false));
            key = new Key(origin, answer.RootElement.GetProperty("keyId").GetString()!,
                answer.RootElement.GetProperty("secret").GetString()!);
        }
        await openBrowser(new Uri(origin + "/approve/" + Uri.EscapeDataString(key.KeyId))).ConfigureAwait(false);
        // Polling continues until approval or cancellation. A failing status throws, and the
        // unapproved key is never stored.
        while (true)
        {
            using var request = Authorized(HttpMethod.Get, key, "/v1/keys/" + Uri.EscapeDataString(key.KeyId));
            using var response = await _http.SendAsync(request, cancellation).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            using var state = JsonDocument.Parse(await response.Content.ReadAsByteArrayAsync(cancellation).ConfigureAwait(false));
            if (state.RootElement.GetProperty("approved").GetBoolean()) break;
            await Task.Delay(TimeSpan.FromSeconds(1), cancellation).ConfigureAwait(false);
        }
        // The key is stored before being set in memory, so if the store throws, the session stays
        // as it was.
        _store.Write(JsonSerializer.SerializeToUtf8Bytes(key));
        _key = key;
        Changed?.Invoke();
    }

    public async Task<HttpResponseMessage> SendDictationAsync(string origin, string keyId, byte[] body,
        string requestId, CancellationToken cancellation)
    {
        var key = _key;
        // A request bound to an earlier sign-in is refused rather than sent with the current key.
        if (key is null || key.Origin != origin || key.KeyId != keyId)
            throw new RecognitionFailedException("Not signed in to this Ralnovia Server.");
        using var request = Authorized(HttpMethod.Post, key, "/v1/dictations");
        // A resend reuses the same id, so the server can tell a retry from a new dictation.
        request.Headers.Add("Idempotency-Key", requestId);
        request.Content = new ByteArrayContent(body);
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        // The caller owns and disposes the response.
        return await _http.SendAsync(request, cancellation).ConfigureAwait(false);
    }

    public async Task SignOutAsync(CancellationToken cancellation)
    {
        var key = _key;
        if (key is null) return;
        try
        {
            using var request = Authorized(HttpMethod.Delete, key, "/v1/keys/" + Uri.EscapeDataString(key.KeyId));
            using var response = await _http.SendAsync(request, cancellation).ConfigureAwait(false);
            // 401: the server no longer knows the key, which is what signing out asks of it.
            if (response.StatusCode != HttpStatusCode.Unauthorized) response.EnsureSuccessStatusCode();
        }
        finally
        {
            // Forgotten here even when the server cannot be told.
            _store.Delete();
            _key = null;
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// Origin plus path forms the URL, so the origin must be canonical without a trailing slash.
    /// </summary>
    private static HttpRequestMessage Authorized(HttpMethod method, Key key, string path) =>
        new(method, key.Origin + path)
        {
            Headers = { Authorization = new AuthenticationHeaderValue("Bearer", key.KeyId + "." + key.Secret) }
        };

    public void Dispose() => _http.Dispose();
}
