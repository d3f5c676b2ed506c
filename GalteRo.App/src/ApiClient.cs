using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using GalteRo.Core;

namespace GalteRo.App;

/// <summary>
/// Запросы к сайту от имени аккаунта: сессия идёт cookie galtero_session.
/// </summary>
public sealed class ApiClient
{
    public static readonly Uri BaseUri = new("https://my.vpnservice.example/");

    public sealed record Reply(int Status, JsonElement? Body);

    public sealed record AccountReply(int Status, string Error, JsonElement? Body, SessionStore.Session? Session);

    private readonly HttpClient _http = new(new SocketsHttpHandler
    {
        AllowAutoRedirect = false, UseCookies = false,
        AutomaticDecompression = DecompressionMethods.All,
        ConnectCallback = ApiTunnel.ConnectAsync
    }) { Timeout = Timeout.InfiniteTimeSpan };

    public SessionStore.Session? Session { get; private set; } = SessionStore.Load();

    /// <summary>Raised after sign-in, sign-out or a new session from the account tools.</summary>
    public event Action? SessionChanged;

    /// <summary>Saves the session (null signs out) and tells the screens.</summary>
    public void Adopt(SessionStore.Session? session)
    {
        Session = session;
        SessionStore.Save(session);
        SessionChanged?.Invoke();
    }

    private HttpRequestMessage Request(HttpMethod method, string path, object? body)
    {
        var request = new HttpRequestMessage(method, new Uri(BaseUri, path));
        if (Session is { IsValid: true } session) request.Headers.TryAddWithoutValidation("Cookie", $"galtero_session={session.Value}");
        request.Headers.TryAddWithoutValidation("User-Agent", "VaultClient-Windows/" + AppInfo.Version);
        if (method != HttpMethod.Get)
        {
            request.Headers.TryAddWithoutValidation("Origin", BaseUri.GetLeftPart(UriPartial.Authority));
            request.Headers.TryAddWithoutValidation("X-Requested-With", "GalteRo-MiniApp");
        }
        if (body != null) request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        return request;
    }

    private static JsonElement? Json(byte[] bytes)
    {
        try
        {
            using var document = JsonDocument.Parse(bytes);
            return document.RootElement.Clone();
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// One JSON request. A network failure or timeout answers Status 0 and no Body and is tried once
    /// more when retry is set; a body that is not JSON keeps the status with no Body.
    /// </summary>
    public async Task<Reply> RequestJsonAsync(string path, HttpMethod? method = null, bool retry = true, object? body = null, bool slow = false)
    {
        method ??= HttpMethod.Get;
        for (var attempt = 0; ; attempt++)
        {
            using var request = Request(method, path, body);
            using var timeout = new CancellationTokenSource(slow ? TimeSpan.FromMinutes(2) : TimeSpan.FromSeconds(20));
            try
            {
                using var response = await _http.SendAsync(request, timeout.Token);
                return new Reply((int)response.StatusCode, Json(await response.Content.ReadAsByteArrayAsync(timeout.Token)));
            }
            catch (Exception e) when (e is HttpRequestException or OperationCanceledException or IOException)
            {
                AppLog.Write($"api {path}: {e.GetType().Name}");
                if (!retry || attempt > 0) return new Reply(0, null);
            }
        }
    }

    /// <summary>
    /// Account action (sign-in, mail, Telegram): POST JSON; a "session" in the reply comes back as a
    /// Session. Network, timeout and JSON errors are thrown to the caller.
    /// </summary>
    public async Task<AccountReply> AccountActionAsync(string path, Dictionary<string, string> body, CancellationToken token)
    {
        using var request = Request(HttpMethod.Post, path, body);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TimeSpan.FromSeconds(20));
        using var response = await _http.SendAsync(request, timeout.Token);
        var bytes = await response.Content.ReadAsByteArrayAsync(timeout.Token);
        JsonElement? json = null;
        if (bytes.Length > 0)
        {
            using var document = JsonDocument.Parse(bytes);
            json = document.RootElement.Clone();
        }
        var reply = json ?? default;
        var value = NativeChatClient.Text(reply, "session");
        // A Telegram link keeps the account, so without an email in the request the current one stays.
        var session = value.Length == 0 ? null : new SessionStore.Session(value, NativeChatClient.Number(reply, "expires_at"), body.GetValueOrDefault("email") ?? Session?.Email ?? "");
        return new AccountReply((int)response.StatusCode, NativeChatClient.Text(reply, "error"), json, session);
    }
}
