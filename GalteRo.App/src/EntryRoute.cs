using System.Net.Http;
using System.Net.Sockets;
using GalteRo.Core;

namespace GalteRo.App;

/// <summary>Точка входа Москва или Новосибирск: быстрее по пингу (меньше задержка игр)</summary>
public static class EntryRoute
{
    const string CacheFile = "entries.json";
    static DateTime _blockedUntil = DateTime.MinValue;

    /// <summary>Последнее измерение обеих точек и списки выходов</summary>
    static long _mainMs = -1, _secondMs = -1;
    static IReadOnlySet<int> _ports = new HashSet<int>();
    static IReadOnlyDictionary<int, int> _exits = new Dictionary<int, int>();
    static IReadOnlyDictionary<int, int> _exitsSecond = new Dictionary<int, int>();

    public static void Block() => _blockedUntil = DateTime.UtcNow.AddMinutes(30);

    /// <summary>
    /// Обе точки входа проверяются параллельно, подключение идёт через более быструю.
    /// После отказа второй точки (Block) на полчаса остаётся основная.
    /// </summary>
    public static async Task<VpnNode> PickAsync(VpnNode node)
    {
        try
        {
            // Only the main host without a DNS tunnel is rerouted; any other node, or an active
            // block from Block, returns unchanged.
            if (DateTime.UtcNow < _blockedUntil || node.Host != EntryPick.MainHost ||
                VpnConfig.ViaDnsTunnel(node))
                return node;

            // A null list means neither the download nor a cache younger than seven days was
            // usable, so the main entry stays.
            var ports = await PortsAsync();
            if (ports == null || !EntryPick.Eligible(node, ports))
                return node;

            var mainTask = BestAsync(EntryPick.MainHost, node.Port);
            var secondTask = BestAsync(VpnConfig.EntryHostSecond, node.Port);
            // Both probes run together, so the wait is bounded by the slower host's two attempts,
            // at most about 4 s.
            await Task.WhenAll(mainTask, secondTask);
            bool useSecond = EntryPick.PreferSecond(mainTask.Result, secondTask.Result);
            AppLog.Write($"entry: msk={mainTask.Result}ms nsk={secondTask.Result}ms -> {(useSecond ? "nsk" : "msk")}");
            // Any failure here falls through to the catch, which also returns the node unchanged,
            // so connecting never depends on this step.
            return useSecond ? EntryPick.ViaSecondEntry(node, ports) : node;
        }
        catch (Exception e)
        {
            AppLog.Write("entry: " + e.GetType().Name);
            return node;
        }
    }

    static async Task<IReadOnlySet<int>?> PortsAsync() =>
        EntryPick.ParsePorts(await ListAsync());

    static async Task<string?> ListAsync()
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(4) };
            var raw = await http.GetStringAsync(await SiteRoute.PickAsync("https://routing-api.example/routing/entries.json"));
            // The cache is overwritten only by a small body that parses as a port list, so a
            // truncated or error page cannot replace a good cache.
            if (raw.Length < 16384 && EntryPick.ParsePorts(raw) != null)
            {
                AppStorage.WriteText(CacheFile, raw);
                return raw;
            }
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or IOException or UnauthorizedAccessException)
        {
            // список недоступен — берём кэш, пусть и устаревший: лучше порты недельной
            // давности, чем молча остаться с одной точкой
        }
        try
        {
            var cached = Path.Combine(AppStorage.Root, CacheFile);
            // The cache is used for up to seven days by file time; an older file counts as absent.
            if (File.Exists(cached) && DateTime.UtcNow - File.GetLastWriteTimeUtc(cached) < TimeSpan.FromDays(7))
                return AppStorage.ReadText(CacheFile);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // кэш нечитаем — точку выберет основной путь
        }
        return null;
    }

    /// <summary>Пинг обеих точек и списки выходов для показа задержки узлов</summary>
    public static async Task MeasureAsync()
    {
        try
        {
            var raw = await ListAsync();
            var ports = EntryPick.ParsePorts(raw) ?? new HashSet<int>();
            // The first port from the set is probed, or 443 when the list is empty.
            int port = ports.Count > 0 ? ports.First() : 443;

            var mainTask = BestAsync(EntryPick.MainHost, port);
            // Without a port list the second entry is not probed at all; -1 marks it as
            // unmeasured.
            var secondTask = ports.Count > 0 ? BestAsync(VpnConfig.EntryHostSecond, port) : Task.FromResult(-1L);
            await Task.WhenAll(mainTask, secondTask);

            // All fields are assigned only after both probes finish, so PingMs never mixes a new
            // ping with old exit lists; a failure keeps the previous values.
            var exits = EntryPick.ParseExits(raw, "exits");
            var exitsSecond = EntryPick.ParseExits(raw, "exits_nsk");
            _mainMs = mainTask.Result;
            _secondMs = secondTask.Result;
            _ports = ports;
            _exits = exits;
            _exitsSecond = exitsSecond;
        }
        catch (Exception e)
        {
            AppLog.Write("entry ping: " + e.GetType().Name);
        }
    }

    /// <summary>Задержка узла с учётом точки входа. -1 — измерения ещё не было</summary>
    public static long PingMs(VpnNode node)
    {
        // Пока действует запрет, показывается основная точка — как и при подключении.
        bool useSecond = DateTime.UtcNow >= _blockedUntil && EntryPick.PreferSecond(_mainMs, _secondMs);
        return EntryPick.PingFor(node, _mainMs, _secondMs, useSecond, _ports, _exits, _exitsSecond);
    }

    /// <summary>Две попытки: первый замер платит за прогрев подсистемы сети после запуска</summary>
    static async Task<long> BestAsync(string host, int port)
    {
        // -1 is returned only when both attempts failed or timed out.
        long best = -1;
        for (int i = 0; i < 2; i++)
        {
            try
            {
                using var socket = new TcpClient();
                // Each attempt gets its own 2 s limit.
                using var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(2000));
                var timer = System.Diagnostics.Stopwatch.StartNew();
                await socket.ConnectAsync(host, port, cts.Token);
                var ms = timer.ElapsedMilliseconds;
                // The faster of the two attempts is kept, so a slow first connect does not count
                // against the host.
                if (best < 0 || ms < best)
                    best = ms;
            }
            catch (Exception e) when (e is SocketException or OperationCanceledException)
            {
                // недостижимая или таймаут — одна из попыток может пройти
            }
        }
        return best;
    }
}
