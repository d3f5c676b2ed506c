/*
 * Runs a background loop that, while the API session stays valid with the same value, gets a
 * messenger token, opens a WebSocket to the chat service and turns incoming message and call
 * events into tray balloon tips. Start ties a LoopAsync run to the current session value and a
 * fresh cancellation token, and Stop cancels it. TokenAsync reuses a token cached per owner id
 * under DPAPI, or exchanges an SSO token for a new one and saves it. GetAsync makes authorized
 * GETs and deletes the cached file on 401. After each await, Current is checked so work from an
 * older session or after Stop drops its result.
 */
using System;
using System.Buffers;
using System.IO;
using System.Net.Http;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using GalteRo.Core;
using Forms = System.Windows.Forms;

namespace GalteRo.App;

/// <summary>
/// Keeps a Messenger WebSocket open while the session is valid, shows tray
/// notifications and never reports messages from the account that authored them.
/// </summary>
public sealed class ChatNotify
{
    private const string Chat = "https://chat.messenger.example";
    /// <summary>
    /// Stamp is the API session value this session was built under; FileName is the per-owner cache
    /// file removed when the server rejects Token.
    /// </summary>
    private sealed record Session(string Token, string Owner, string Stamp, string FileName);
    private readonly ApiClient _api;
    private readonly Func<Task> _open;
    private readonly HttpClient _http;

    /// <summary>
    /// A non-null _cts means a loop is running; _startStamp holds the session value that loop was
    /// started for.
    /// </summary>
    private CancellationTokenSource? _cts;
    private string _startStamp = "";

    public ChatNotify(ApiClient api, Func<Task> open)
    {
        _api = api;
        _open = open;
        // Cookies and redirects are off, connections go through ApiTunnel.ConnectAsync, and each
        // request times out after 20 seconds.
        _http = new(new SocketsHttpHandler
        {
            UseCookies = false,
            AllowAutoRedirect = false,
            ConnectCallback = ApiTunnel.ConnectAsync
        }) { Timeout = TimeSpan.FromSeconds(20) };
        if (Tray.Icon != null) Tray.Icon.BalloonTipClicked += (_, _) => _open();
    }

    /// <summary>
    /// True only while the token is not cancelled and the API session is still valid with exactly
    /// this value, so a logout or re-login makes pending work stop at its next check.
    /// </summary>
    private bool Current(string stamp, CancellationToken ct) => !ct.IsCancellationRequested && _api.Session is { IsValid: true } session && session.Value == stamp;
 
    public void Start()
    {
        var stamp = _api.Session is { IsValid: true } session ? session.Value : "";
        if (stamp.Length == 0) return;
        // A repeat Start for the same session value does nothing; a changed value falls through
        // and restarts the loop.
        if (_cts != null && stamp == _startStamp) return;
        Stop(false);
        _startStamp = stamp;
        var cts = new CancellationTokenSource();
        _cts = cts;
        var ct = cts.Token;
        // Fire-and-forget: the loop ends only through cancellation or a session change seen by
        // Current.
        _ = Task.Run(() => LoopAsync(stamp, ct));
    }

    public void Stop(bool forget)
    {
        var wasRunning = _cts != null;
        _cts?.Cancel();
        _cts = null;
        _startStamp = "";
        // The icon is hidden and shown again on the UI thread only when a loop was running.
        if (wasRunning)
            Application.Current?.Dispatcher.BeginInvoke(new Action(delegate
            {
                var icon = Tray.Icon;
                if (icon?.Visible == true) { icon.Visible = false; icon.Visible = true; }
            }));
    }

    /// <summary>
    /// The owner id is the DPAPI entropy, so bytes protected for one owner do not unprotect with
    /// another owner's entropy and Load returns null.
    /// </summary>
    private static byte[] Entropy(string owner) => Encoding.UTF8.GetBytes("BalanceHub notification v2:" + owner);
    /// <summary>
    /// Hashing gives a fixed name, "chat-notify-" plus 64 lower-case hex characters plus ".bin",
    /// with no raw id in the path.
    /// </summary>
    private static string FileFor(string owner) => "chat-notify-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(owner))).ToLowerInvariant() + ".bin";
    private static string? Load(string owner, string file)
    {
        // Any failure, such as a missing file, another Windows user, wrong entropy or corrupt
        // bytes, gives null so TokenAsync falls back to SSO.
        try { return Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(Path.Combine(AppStorage.Root, file)), Entropy(owner), DataProtectionScope.CurrentUser)); }
        catch { return null; }
    }
    private static void Save(string owner, string file, string token)
    {
        AppStorage.Ensure();
        AtomicStateFile.Write(Path.Combine(AppStorage.Root, file), ProtectedData.Protect(Encoding.UTF8.GetBytes(token), Entropy(owner), DataProtectionScope.CurrentUser));
    }

    private async Task<Session?> TokenAsync(string stamp, CancellationToken ct)
    {
        if (!Current(stamp, ct)) return null;
        var overview = await _api.RequestJsonAsync("/api/miniapp/vpn/v2/overview");
        if (!Current(stamp, ct) || overview.Status != 200 || overview.Body is not JsonElement body || !body.TryGetProperty("user", out var user)) return null;
        var owner = NativeChatClient.Text(user, "id");
        // Only an optional minus and 1 to 20 digits without a leading zero pass, e.g. "123" or
        // "-100"; "0", "" or "012" end the attempt before a file name is built.
        if (!System.Text.RegularExpressions.Regex.IsMatch(owner, "^-?[1-9][0-9]{0,19}$")) return null;
        var file = FileFor(owner);
        var protectedToken = Load(owner, file);
        // A cached token skips the whole SSO exchange.
        if (!string.IsNullOrEmpty(protectedToken)) return new(protectedToken, owner, stamp, file);
        var sso = await _api.RequestJsonAsync("/api/messenger/sso");
        if (!Current(stamp, ct) || sso.Status != 200 || sso.Body is not JsonElement ssoBody) return null;
        var token = NativeChatClient.Text(ssoBody, "token");
        if (token.Length == 0) return null;
        // A new P-256 key is made per exchange; only its public key, as base64
        // SubjectPublicKeyInfo, is sent with the device name.
        using var key = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        var bytes = JsonSerializer.SerializeToUtf8Bytes(new { token, device = new { name = L.T("Windows · уведомления"), public_key = Convert.ToBase64String(key.PublicKey.ExportSubjectPublicKeyInfo()) } });
        var address = await SiteRoute.PickAsync(Chat + "/api/sso");
        if (!Current(stamp, ct)) return null;
        using var request = new HttpRequestMessage(HttpMethod.Post, address) { Content = new ByteArrayContent(bytes) };
        request.Content.Headers.ContentType = new("application/json");
        using var response = await _http.SendAsync(request, ct);
        if (!Current(stamp, ct) || !response.IsSuccessStatusCode) return null;
        var raw = await response.Content.ReadAsByteArrayAsync(ct);
        // Bodies over 1,048,576 bytes are dropped; the size check runs after the full read.
        if (raw.Length > 1_048_576 || !Current(stamp, ct)) return null;
        using var auth = JsonDocument.Parse(raw);
        var messengerToken = NativeChatClient.Text(auth.RootElement, "token");
        // A token shorter than 16 characters counts as failure and is not saved.
        if (messengerToken.Length < 16) return null;
        Save(owner, file, messengerToken);
        return new(messengerToken, owner, stamp, file);
    }

    /// <summary>
    /// Returns a clone of the JSON root so it outlives the disposed JsonDocument, or null on a
    /// stale session, non-success status or a body over 8,388,608 bytes.
    /// </summary>
    private async Task<JsonElement?> GetAsync(Session session, string path, CancellationToken ct)
    {
        if (!Current(session.Stamp, ct)) return null;
        var address = await SiteRoute.PickAsync(Chat + "/api" + path);
        if (!Current(session.Stamp, ct)) return null;
        using var request = new HttpRequestMessage(HttpMethod.Get, address);
        request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + session.Token);
        using var response = await _http.SendAsync(request, ct);
        if (!Current(session.Stamp, ct)) return null;
        // A 401 removes the cached token so the loop's next TokenAsync goes back to SSO.
        if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized) { AppStorage.Delete(session.FileName); return null; }
        if (!response.IsSuccessStatusCode) return null;
        var raw = await response.Content.ReadAsByteArrayAsync(ct);
        if (raw.Length > 8_388_608 || !Current(session.Stamp, ct)) return null;
        using var document = JsonDocument.Parse(raw);
        return document.RootElement.Clone();
    }

    /// <summary>
    /// Each pass gets a token, reads /me, connects and reads until close or error. Waits are 2
    /// minutes without a token, 10 seconds if /me fails, and 5 seconds after any other end;
    /// cancellation exits.
    /// </summary>
    private async Task LoopAsync(string stamp, CancellationToken ct)
    {
        while (Current(stamp, ct))
        {
            try
            {
                Session? session = await TokenAsync(stamp, ct);
                if (session == null) { await Task.Delay(TimeSpan.FromMinutes(2), ct); continue; }
                JsonElement? me = await GetAsync(session, "/me", ct);
                if (me == null) { await Task.Delay(TimeSpan.FromSeconds(10), ct); continue; }
                // GetProperty throws if "user" is missing; the outer catch turns that into the
                // 5-second retry.
                long myId = NativeChatClient.Number(me.Value.GetProperty("user"), "id");
                var address = await SiteRoute.PickAsync(Chat + "/api/ws");
                if (!Current(stamp, ct)) break;
                // The token travels in the query string and the scheme is forced to wss.
                var builder = new UriBuilder(address) { Scheme = "wss", Query = "token=" + Uri.EscapeDataString(session.Token) };
                using var ws = new ClientWebSocket();
                await ws.ConnectAsync(builder.Uri, ct);
                // Sends the text "ping" every 25 seconds while the socket is open and the session
                // current; any error just ends this keepalive.
                _ = Task.Run(async () =>
                {
                    try { while (Current(stamp, ct) && ws.State == WebSocketState.Open) { await Task.Delay(25000, ct); await ws.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes("ping")), WebSocketMessageType.Text, true, ct); } }
                    catch { }
                }, ct);
                // Frames are read into this 64 KiB buffer and appended to data until EndOfMessage.
                var buffer = new byte[65536];
                while (Current(stamp, ct) && ws.State == WebSocketState.Open)
                {
                    using var data = new MemoryStream();
                    WebSocketReceiveResult result;
                    do
                    {
                        result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), ct);
                        if (result.MessageType == WebSocketMessageType.Close) break;
                        // One message is capped at 1,048,576 bytes across all fragments; the throw
                        // is caught below, dropping the connection and retrying after 5 seconds.
                        if (data.Length + result.Count > 1_048_576) throw new IOException("Notification frame too large");
                        data.Write(buffer, 0, result.Count);
                    } while (!result.EndOfMessage);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        // Close status 4401 deletes the cached token so the next pass does SSO
                        // again; other close codes keep it.
                        if (ws.CloseStatus == (WebSocketCloseStatus)4401 && Current(stamp, ct)) AppStorage.Delete(session.FileName);
                        break;
                    }
                    var text = Encoding.UTF8.GetString(data.ToArray());
                    // Only text starting with '{' is parsed as an event; any other text is
                    // ignored.
                    if (text.StartsWith('{')) await HandleAsync(session, text, myId, ct);
                }
            }
            catch (OperationCanceledException) { break; }
            catch { }
            try { await Task.Delay(TimeSpan.FromSeconds(5), ct); } catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>
    /// Ignores events whose chat_id is not positive. The title comes from the matching /chats row
    /// and stays "BalanceChat" if none matches. A "call" event notifies only for an "offer" without
    /// the "re" flag, choosing video or voice text by the "video" flag.
    /// </summary>
    private async Task HandleAsync(Session session, string text, long me, CancellationToken ct)
    {
        if (!Current(session.Stamp, ct)) return;
        using var doc = JsonDocument.Parse(text);
        var root = doc.RootElement;
        var kind = NativeChatClient.Text(root, "type");
        long chatId = NativeChatClient.Number(root, "chat_id");
        if (chatId <= 0) return;
        var title = "BalanceChat";
        if (await GetAsync(session, "/chats", ct) is JsonElement chats)
            foreach (var row in NativeChatClient.Rows(chats, "chats"))
                if (NativeChatClient.Number(row, "id") == chatId) { title = NativeChatClient.Text(row, "title", title); break; }
        if (kind == "message")
        {
            if (await GetAsync(session, $"/chats/{chatId}/messages?limit=1", ct) is JsonElement page)
            {
                var rows = NativeChatClient.Rows(page, "messages");
                // Only the newest message is checked; if the fetch fails or the chat has no
                // messages, the notification is still shown.
                if (rows.Length > 0 && NativeChatClient.Number(rows[0], "sender") == me) return;
            }
            Show(session, title, L.T("Новое сообщение"), Forms.ToolTipIcon.Info, ct);
        }
        else if (kind == "call" && root.TryGetProperty("data", out var data) && NativeChatClient.Text(data, "kind") == "offer" && !NativeChatClient.Flag(data, "re"))
            Show(session, title, NativeChatClient.Flag(data, "video") ? L.T("Входящий видеозвонок") : L.T("Входящий звонок"), Forms.ToolTipIcon.Warning, ct);
    }

    private void Show(Session session, string title, string body, Forms.ToolTipIcon icon, CancellationToken ct)
    {
        Application.Current?.Dispatcher.BeginInvoke(new Action(delegate
        {
            // Checked again on the UI thread because Stop or a session change can happen between
            // queueing and running; titles over 60 characters are cut to 60.
            if (!Current(session.Stamp, ct)) return;
            Tray.Icon?.ShowBalloonTip(10000, title.Length > 60 ? title[..60] : title, body, icon);
        }));
    }
}
