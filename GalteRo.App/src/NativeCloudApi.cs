/*
 * Sends cookie-authenticated requests to an allow-list of cloud API paths, as JSON calls, file
 * downloads and file uploads. Each request goes through Send, which checks the path and method
 * with Allowed, captures the current session value as the owner, sends it as a cookie and throws
 * on a non-success status. The session can change while a request is in flight, so Owner is
 * compared with the captured owner once the headers arrive and again after the body is consumed,
 * and a mismatch throws. The default handler opens connections through ApiTunnel.
 */
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace GalteRo.App;

// One authenticated cloud request. The session cookie is the auth, so the cloud acts as the
// signed-in person; the owner is null when signed out.
internal sealed class NativeCloudApi : IDisposable
{
    private readonly ApiClient _account;
    private readonly HttpClient _http;

    /// <summary>
    /// With redirects off, a 3xx answer reaches Send as a non-success status and throws. With
    /// UseCookies off, the Cookie header that Send writes is the only cookie sent.
    /// </summary>
    public NativeCloudApi(ApiClient account) : this(account, new SocketsHttpHandler
    {
        AllowAutoRedirect = false, UseCookies = false,
        AutomaticDecompression = System.Net.DecompressionMethods.All,
        ConnectCallback = (context, token) => ApiTunnel.ConnectAsync(context, token)
    }) { }

    /// <summary>
    /// HttpClient takes the handler and disposes it in Dispose. Tests or other callers can pass
    /// their own handler here.
    /// </summary>
    internal NativeCloudApi(ApiClient account, HttpMessageHandler handler)
    {
        _account = account;
        _http = new HttpClient(handler) { Timeout = TimeSpan.FromMinutes(30) };
    }

    /// <summary>
    /// The raw session value serves both as the owner identity and as the cookie value. It is null
    /// when there is no session or the session is not valid.
    /// </summary>
    public string? Owner => _account.Session is { IsValid: true } session ? session.Value : null;

    /// <summary>
    /// Escapes one query value, so "a b/c" becomes "a%20b%2Fc".
    /// </summary>
    public static string Q(string s) => Uri.EscapeDataString(s);

    // Only the cloud API is reachable through the cookie; anything else must not travel with
    // the account's session to an arbitrary path on the base URL.
    public static bool Allowed(string path, string method)
    {
        // The path must be relative, start with the cloud prefix and contain no fragment or
        // backslash. For example, "/api/cloud/list?path=x" passes.
        if (!Uri.TryCreate(path, UriKind.Relative, out _) || !path.StartsWith("/api/cloud/", StringComparison.Ordinal)
            || path.Contains('#') || path.Contains('\\')) return false;
        // The leaf is the text after the prefix, up to the first '?'. For example,
        // "/api/cloud/share/revoke?id=1" gives "share/revoke". Because && binds tighter than ||,
        // each method matches only its own set of leaves, so "upload" is allowed only with PUT.
        var target = path.Split('?')[0];
        var leaf = target["/api/cloud/".Length..];
        return method == "PUT" && leaf == "upload" || method == "GET"
               && leaf is "info" or "list" or "albums" or "shares" or "album" or "trash" or "thumb" or "download" or "pdf"
               || method == "POST"
               && leaf is "mkdir" or "share" or "delete" or "share/revoke" or "trash/restore" or "trash/purge" or "pay";
    }

    private async Task<(HttpResponseMessage Response, string Owner)> Send(string path, HttpMethod method, HttpContent? body = null)
    {
        if (!Allowed(path, method.Method)) throw new InvalidOperationException(L.T("Недопустимый запрос облака."));
        var owner = Owner ?? throw new InvalidOperationException(L.T("Войдите в аккаунт."));
        // Allowed has already limited the path to the cloud prefix, so combining it with BaseUri
        // stays on the base host.
        using var request = new HttpRequestMessage(method, new Uri(ApiClient.BaseUri, path));
        // Cookie handling is off in the handler, so the session cookie is written as a raw header.
        request.Headers.TryAddWithoutValidation("Cookie", $"galtero_session={owner}");
        request.Headers.TryAddWithoutValidation("User-Agent", "VaultClient-Windows/" + AppInfo.Version);
        // Only POST and PUT requests carry the Origin and X-Requested-With headers.
        if (method != HttpMethod.Get)
        {
            request.Headers.TryAddWithoutValidation("Origin", "https://my.vpnservice.example");
            request.Headers.TryAddWithoutValidation("X-Requested-With", "GalteRo-MiniApp");
        }
        request.Content = body;
        // ResponseHeadersRead returns as soon as the headers arrive, so the body can be streamed.
        // The caller owns the returned response and must dispose it.
        var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
        // A sign-out or account switch during the send makes the response belong to a different
        // owner, so it is discarded.
        if (Owner != owner)
        {
            response.Dispose();
            throw new InvalidOperationException(L.T("Аккаунт изменился."));
        }
        if (!response.IsSuccessStatusCode)
        {
            var status = response.StatusCode;
            response.Dispose();
            throw new InvalidOperationException(status == System.Net.HttpStatusCode.Unauthorized
                ? L.T("Войдите в аккаунт ещё раз.") : L.T("Облако не выполнило запрос. Попробуйте позже."));
        }
        return (response, owner);
    }

    /// <summary>One JSON request/response against the cloud. Paths: <c>info</c>, <c>list?path=…</c>, <c>mkdir</c>.</summary>
    public async Task<JsonElement> Json(string path, object? body = null)
    {
        // With no body the call is a GET without content. Otherwise the object is serialized and
        // POSTed as JSON.
        using var content = body == null ? null : new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        var (response, owner) = await Send(path, body == null ? HttpMethod.Get : HttpMethod.Post, content);
        using (response)
        {
            using var stream = await response.Content.ReadAsStreamAsync();
            using var document = await JsonDocument.ParseAsync(stream);
            if (Owner != owner) throw new InvalidOperationException(L.T("Аккаунт изменился."));
            // Only an explicit "ok": false counts as failure. A missing "ok" property or any other
            // value passes.
            if (document.RootElement.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.False)
                throw new InvalidOperationException(L.T("Облако не выполнило запрос."));
            // The element is cloned because the document is disposed when this method returns.
            return document.RootElement.Clone();
        }
    }

    /// <summary>Downloads one cloud file to an exact destination path that must not exist yet.</summary>
    public async Task Download(string path, string destination)
    {
        var (response, owner) = await Send(path, HttpMethod.Get);
        using (response)
        {
            await using var stream = await response.Content.ReadAsStreamAsync();
            // CreateNew throws if the destination already exists, so an existing file is never
            // overwritten.
            await using (var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, true))
            try
            {
                await stream.CopyToAsync(output);
                if (Owner != owner) throw new InvalidOperationException(L.T("Аккаунт изменился."));
            }
            catch
            {
                // The stream is closed before the delete so the file handle is released. A partial
                // file is removed on any failure, including an account change.
                await output.DisposeAsync();
                File.Delete(destination);
                throw;
            }
        }
    }

    /// <summary>Streams a local file into the cloud folder.</summary>
    public async Task Upload(string file, string folder)
    {
        // The file is streamed without being buffered. Only its file name, not its local folder,
        // is sent as the upload name.
        await using var input = File.OpenRead(file);
        using var body = new StreamContent(input);
        var (response, owner) = await Send("/api/cloud/upload?path=" + Q(folder) + "&name=" + Q(Path.GetFileName(file)), HttpMethod.Put, body);
        using (response)
            if (Owner != owner) throw new InvalidOperationException(L.T("Аккаунт изменился."));
    }

    public void Dispose() => _http.Dispose();
}
