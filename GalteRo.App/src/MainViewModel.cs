/*
 * Holds the main window's state: the signed-in account through ApiClient, the listed subscriptions
 * and their nodes, the routing mode, and the connection state. RefreshAsync loads the subscription
 * overview and picks a subscription. Setting SelectedSubscription starts LoadNodesAsync, which
 * asks the API for the connection link, downloads the node list and parses it. ToggleAsync builds
 * a config from the chosen node and mode and sends it to the helper service over a named pipe
 * through HelperAsync. Each change ends with Changed, on which the window redraws.
 */
using System.IO.Pipes;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using GalteRo.Core;

namespace GalteRo.App;

/// <summary>
/// Состояние главного окна: аккаунт, подписки и узлы, режим, подключение через GalteRoHelper.
/// </summary>
public sealed class MainViewModel
{
    /// <summary>
    /// Downloads the node list from the link the API returns. It is a separate client with the
    /// default handler, so it sends no session cookie and does not use the tunnel callback; it
    /// times out after 20 seconds.
    /// </summary>
    private static readonly HttpClient Links = new() { Timeout = TimeSpan.FromSeconds(20) };

    private int _page;
    private VpnSubscription? _subscription;
    private VpnNode? _node;
    /// <summary>
    /// Guards ToggleAsync so that a second call made while one is running returns at once.
    /// </summary>
    private bool _busy;

    public ApiClient Api { get; } = new();

    /// <summary>The window redraws on this.</summary>
    public event Action? Changed;

    /// <summary>0 VPN, 1 покупка, 2 кабинет, 3 AI, 4 чат, 5 облако.</summary>
    public int Page
    {
        get => _page;
        // Raises Changed even when the page is the same; the window's own _shown check decides
        // whether the page is loaded again.
        set { _page = value; Changed?.Invoke(); }
    }

    public List<VpnSubscription> Subscriptions { get; private set; } = [];

    public VpnSubscription? SelectedSubscription
    {
        get => _subscription;
        // Starts loading nodes without waiting for it. LoadNodesAsync clears the old nodes at once
        // and raises Changed itself.
        set { _subscription = value; _ = LoadNodesAsync(value); }
    }

    public IReadOnlyList<VpnNode> Nodes { get; private set; } = [];

    public VpnNode? SelectedNode
    {
        get => _node;
        set { _node = value; Changed?.Invoke(); }
    }

    public VpnRoutingMode Mode
    {
        // Read from mode.txt on every get, with no cache. A missing or unparsable file gives
        // Smart.
        get => VpnRoutingModes.Parse(AppStorage.ReadText("mode.txt") ?? "") ?? VpnRoutingMode.Smart;
        set { AppStorage.WriteText("mode.txt", value.Wire()); Changed?.Invoke(); }
    }

    public bool IsConnected { get; private set; }

    public string Status { get; private set; } = L.T("VPN выключен");

    /// <summary>Empty when there is no unseen sign-in from another device.</summary>
    public string SecurityAlert { get; private set; } = "";

    public async Task RefreshAsync()
    {
        if (Api.Session is not { IsValid: true })
        {
            // Signed out: setting the selection to null makes LoadNodesAsync clear the nodes and
            // raise Changed.
            Subscriptions = [];
            SelectedSubscription = null;
            return;
        }
        var reply = await Api.RequestJsonAsync("/api/miniapp/vpn/v2/overview");
        try
        {
            // A non-200 status, including Status 0 for a network failure, goes to the same catch
            // as bad JSON, so one message covers both.
            if (reply.Status != 200) throw new JsonException();
            var overview = reply.Body?.Deserialize<VpnOverview>(new JsonSerializerOptions(JsonSerializerDefaults.Web))
                ?? throw new JsonException();
            // ExpiryNotice is given every subscription, before the desktop-eligibility filter on
            // the next line.
            ExpiryNotice.Check(overview.Subscriptions);
            Subscriptions = overview.Subscriptions.Where(s => s.IsDesktopEligible).ToList();
            // The chosen subscription stays chosen after a refresh while it is still listed.
            SelectedSubscription = Subscriptions.FirstOrDefault(s => s.Id == _subscription?.Id) ?? Subscriptions.FirstOrDefault();
        }
        catch (JsonException)
        {
            // On failure the previous list and selection are kept; only the status text changes.
            Status = L.T("Не удалось загрузить подписки.");
            Changed?.Invoke();
        }
    }

    private async Task LoadNodesAsync(VpnSubscription? subscription)
    {
        // Kept so that the same server stays chosen after a reload, as long as its id is still
        // listed.
        var previous = _node;
        Nodes = [];
        // Writes the field, not SelectedNode, so this step raises Changed only once.
        _node = null;
        Changed?.Invoke();
        if (subscription == null) return;
        try
        {
            var reply = await Api.RequestJsonAsync($"/api/miniapp/vpn/v2/subscriptions/{subscription.Id}/link");
            // A missing body or a missing "link" field both give "", which is turned into an
            // invalid-subscription error.
            var link = reply.Body is { } body ? NativeChatClient.Text(body, "link") : "";
            if (link.Length == 0) throw VpnException.InvalidSubscription(L.T("нет ссылки подключения"));
            var nodes = VpnParser.Parse(await Links.GetByteArrayAsync(link));
            // A reply for a subscription that is no longer chosen is dropped.
            if (!ReferenceEquals(subscription, _subscription)) return;
            Nodes = nodes.Where(n => !ServerPicker.Hidden(n.Name)).ToList();
            // Example: if the previous node had id "a" and "a" is still listed, it stays chosen;
            // otherwise the first node is chosen, or null when the list is empty.
            _node = Nodes.FirstOrDefault(n => n.Id == previous?.Id) ?? Nodes.FirstOrDefault();
        }
        catch (Exception e) when (e is VpnException or HttpRequestException or TaskCanceledException or InvalidOperationException)
        {
            // The error text is shown only while this subscription is still the chosen one.
            if (ReferenceEquals(subscription, _subscription)) Status = e.Message;
        }
        // Reached after a success or a caught error. A reply for a subscription that is no longer
        // chosen has already returned without raising Changed.
        Changed?.Invoke();
    }

    public async Task RemeasureAsync()
    {
        // Measures the entry routes, then redraws so that the new results can show.
        await EntryRoute.MeasureAsync();
        Changed?.Invoke();
    }

    public async Task CheckSecurityAsync()
    {
        var reply = await Api.RequestJsonAsync("/api/account/security-events");
        // A key counts as set when it holds a true flag or a positive number.
        static bool F(JsonElement j, string key) => NativeChatClient.Flag(j, key) || NativeChatClient.Number(j, key) > 0;
        // An event counts as new when neither "seen" nor "current" is set. Example: events
        // {seen:1}, {current:true} and {} give a count of 1. A failed request has no Body, so the
        // count is 0 and the alert clears.
        var count = reply.Body is { } body ? NativeChatClient.Rows(body, "events").Count(e => !F(e, "seen") && !F(e, "current")) : 0;
        SecurityAlert = count > 0 ? L.T($"Новые входы в аккаунт: {count}") : "";
        Changed?.Invoke();
    }

    /// <summary>Включает или выключает VPN; ошибка остаётся в тексте состояния.</summary>
    public async Task ToggleAsync()
    {
        if (_busy) return;
        _busy = true;
        try
        {
            if (IsConnected)
            {
                // If stopping throws, IsConnected stays true and the catch shows the error.
                await HelperAsync(new { command = "stop" });
                IsConnected = false;
                Status = L.T("VPN выключен");
            }
            else if (_node is { } node)
            {
                Status = L.T("Подключаю…");
                Changed?.Invoke();
                // Routing rules and domains come from the data folder and the "routing" folder
                // beside the program.
                var (rulesDir, domains) = RemoteRouting.Current(AppStorage.Root, Path.Combine(AppContext.BaseDirectory, "routing"));
                var selective = SelectiveSettings.ForService();
                // Builds and sends the start config for any target node. It is used for the picked
                // entry and again for the fallback to the main node.
                Task Start(VpnNode target) => HelperAsync(new { command = "start", config = VpnConfig.Build(target, Mode, rulesDir, domains, selective).ToJsonString() });
                // May return the node itself or a different second entry for it.
                var entry = await EntryRoute.PickAsync(node);
                try
                {
                    await Start(entry);
                }
                catch (Exception e) when (!ReferenceEquals(entry, node))
                {
                    // The second entry failed: keep to the main one for a while.
                    AppLog.Write("second entry: " + e.Message);
                    // Blocks the second entry before the retry, so later connects go through the
                    // main node.
                    EntryRoute.Block();
                    await Start(node);
                }
                // Set only after a start has succeeded; a failing start leaves the state
                // disconnected.
                IsConnected = true;
                Status = L.T("VPN включён · ") + node.Name;
            }
        }
        catch (Exception e) when (e is VpnException or IOException or UnauthorizedAccessException or JsonException)
        {
            // Only these exception types are caught; any other type leaves the method after the
            // finally block.
            Status = e.Message;
        }
        finally
        {
            // Runs on every path, failure included: the busy flag is cleared, the tray icon
            // follows the real state, and the window redraws.
            _busy = false;
            Tray.Update(IsConnected);
            Changed?.Invoke();
        }
    }

    /// <summary>One command to GalteRoHelper over its pipe, one JSON line each way.</summary>
    private static async Task HelperAsync(object command)
    {
        // The server name "." means the helper's pipe on this machine.
        await using var pipe = new NamedPipeClientStream(".", "GalteRoHelper", PipeDirection.InOut, PipeOptions.Asynchronous);
        try
        {
            // Waits up to 5000 ms for the service; a timeout becomes a VpnException that the
            // caller shows.
            await pipe.ConnectAsync(5000);
        }
        catch (TimeoutException)
        {
            throw new VpnException(L.T("Служба GalteRoHelper не отвечает. Переустановите DraneNia."));
        }
        // Reader and writer leave the pipe open because the pipe's own using disposes it.
        using var reader = new StreamReader(pipe, Encoding.UTF8, leaveOpen: true);
        // An encoding without a BOM keeps the sent line pure JSON. AutoFlush sends the line before
        // the reply is read.
        await using var writer = new StreamWriter(pipe, new UTF8Encoding(false), leaveOpen: true) { AutoFlush = true };
        await writer.WriteLineAsync(JsonSerializer.Serialize(command));
        // A closed pipe gives a null line, which is parsed as "{}". That has no "ok" flag, so it
        // fails with the default message.
        using var reply = JsonDocument.Parse(await reader.ReadLineAsync() ?? "{}");
        if (!NativeChatClient.Flag(reply.RootElement, "ok"))
            throw new VpnException(NativeChatClient.Text(reply.RootElement, "error", L.T("Служба GalteRoHelper не ответила.")));
    }
}
