/*
 * Sends one chat request per call through a single shared HttpClient. The path is appended to the
 * base address and passed through SiteRoute.PickAsync, a bearer token is added when one is given,
 * and the reply returns as its numeric status code plus the raw body bytes.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using GalteRo.Core;

namespace GalteRo.App;

/// <summary>HTTP-транспорт клиента чата к серверу MelveVan.</summary>
public sealed class WindowsChatTransport : IChatTransport, IDisposable
{
    private const string Chat = "https://chat.messenger.example";

    /// <summary>
    /// Cookies and automatic redirects are off, so a 3xx reply reaches the caller as its status
    /// code instead of being followed.
    /// </summary>
    private readonly HttpClient _http = new(new SocketsHttpHandler
    {
        UseCookies = false,
        AllowAutoRedirect = false,
        ConnectCallback = ApiTunnel.ConnectAsync
    });

    public async Task<ChatReply> SendAsync(string method, string path, string token, byte[]? data = null, string contentType = "application/json")
    {
        using var request = new HttpRequestMessage(new HttpMethod(method), await SiteRoute.PickAsync(Chat + path));
        if (!string.IsNullOrEmpty(token)) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (data != null)
        {
            request.Content = new ByteArrayContent(data);
            request.Content.Headers.ContentType = new MediaTypeHeaderValue(contentType);
        }
        using var response = await _http.SendAsync(request);
        return new ChatReply((int)response.StatusCode, await response.Content.ReadAsByteArrayAsync());
    }

    public void Dispose() => _http.Dispose();
}
