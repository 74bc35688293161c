// Stand-in: the Ralnovia Server, the maker's hosted sign-in and dictation service, which cannot be
// had here. It answers on 127.0.0.1 the calls LorraliaSession makes (its protocol is described at
// the top of that class) and answers a dictation with the tone code decoded from its audio.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Ralnovia.Stubs;

public sealed class RalnoviaServer : IDisposable
{
    private sealed class Key(string secret)
    {
        public string Secret { get; } = secret;
        public bool Approved { get; set; }
    }

    private readonly ConcurrentDictionary<string, Key> _keys = new();
    private HttpListener? _listener;

    /// <summary>Listens at once on a free loopback port.</summary>
    public RalnoviaServer()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Start();
    }

    private int Port { get; }
    public string Origin => "http://127.0.0.1:" + Port;

    /// <summary>Raised when a key's state is asked for, as a session does while it waits for approval.</summary>
    public event Action? Polled;

    /// <summary>Listens again on the same port, keeping the keys it knew.</summary>
    public void Start()
    {
        var listener = new HttpListener();
        listener.Prefixes.Add(Origin + "/");
        listener.Start();
        _listener = listener;
        _ = ServeAsync(listener);
    }

    /// <summary>Goes down: connections are refused until <see cref="Start"/>.</summary>
    public void Stop()
    {
        _listener?.Close();
        _listener = null;
    }

    public void Dispose() => Stop();

    private async Task ServeAsync(HttpListener listener)
    {
        while (true)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch (Exception error) when (error is HttpListenerException or ObjectDisposedException) { return; }
            _ = Task.Run(() => Answer(context));
        }
    }

    private void Answer(HttpListenerContext context)
    {
        var request = context.Request;
        var response = context.Response;
        response.KeepAlive = false;
        var path = request.Url!.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        try
        {
            switch (request.HttpMethod, path)
            {
                case ("POST", ["v1", "keys"]):
                    var keyId = Guid.NewGuid().ToString("N");
                    var secret = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
                    _keys[keyId] = new Key(secret);
                    Reply(response, 200, new { keyId, secret });
                    break;
                case ("GET", ["approve", var id]) when _keys.TryGetValue(id, out var waiting):
                    // In place of the user signing in and approving the key in the browser.
                    waiting.Approved = true;
                    Reply(response, 200, new { approved = true });
                    break;
                case ("GET", ["v1", "keys", var id]) when Authorized(request) == id:
                    Reply(response, 200, new { approved = _keys[id].Approved });
                    Polled?.Invoke();
                    break;
                case ("DELETE", ["v1", "keys", var id]) when Authorized(request) == id:
                    _keys.TryRemove(id, out _);
                    response.StatusCode = 204;
                    break;
                case ("POST", ["v1", "dictations"]) when Authorized(request) is { } id && _keys[id].Approved:
                    Reply(response, 200, Dictate(request));
                    break;
                case (_, ["v1", "keys", _]) or (_, ["v1", "dictations"]):
                    response.StatusCode = 401;
                    break;
                default:
                    response.StatusCode = 404;
                    break;
            }
        }
        catch (Exception error) when (error is JsonException or FormatException or InvalidDataException
                                      or KeyNotFoundException or InvalidOperationException)
        {
            response.StatusCode = 400;
        }
        response.Close();
    }

    /// <summary>The key id of a request whose <c>Authorization: Bearer {keyId}.{secret}</c> holds a known key.</summary>
    private string? Authorized(HttpListenerRequest request)
    {
        var header = request.Headers["Authorization"];
        if (header is null || !header.StartsWith("Bearer ", StringComparison.Ordinal)) return null;
        var token = header["Bearer ".Length..].Split('.', 2);
        return token.Length == 2 && _keys.TryGetValue(token[0], out var key) &&
               CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(key.Secret), Encoding.UTF8.GetBytes(token[1]))
            ? token[0] : null;
    }

    private static object Dictate(HttpListenerRequest request)
    {
        using var body = JsonDocument.Parse(request.InputStream);
        var wav = Convert.FromBase64String(body.RootElement.GetProperty("audio").GetProperty("data").GetString()!);
        var text = string.Concat(ToneCode.Decode(ToneCode.ReadWav(wav)).Select(word => word.Text));
        return text.Length > 0
            ? new { state = "completed", recognizedText = text }
            : (object)new { state = "failed", failure = "nothing_recognized" };
    }

    private static void Reply(HttpListenerResponse response, int status, object body)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(body);
        response.StatusCode = status;
        response.ContentType = "application/json";
        response.ContentLength64 = bytes.Length;
        response.OutputStream.Write(bytes);
    }
}
