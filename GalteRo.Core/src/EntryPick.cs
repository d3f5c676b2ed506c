namespace GalteRo.Core;

/// <summary>Выбор второй точки входа: основной хост, порты второй точки входа и пинг узлов.</summary>
public static class EntryPick
{
    /// <summary>Основной хост.</summary>
    public const string MainHost = "main-entry.example";

    /// <summary>Хост второй точки входа.</summary>
    public const string OurEntry = "";

    /// <summary>
    /// Порты второй точки входа из ответа эндпоинта пинга: из массива <c>entries</c> берутся
    /// записи с хостом <see cref="OurEntry"/>, из их <c>ports</c> — не больше 64 портов от 1
    /// до 65535.
    /// </summary>
    /// <param name="json">Ответ эндпоинта пинга.</param>
    /// <returns>
    /// Порты; <c>null</c> — ответ пуст или не разобрался.
    /// </returns>
    public static IReadOnlySet<int>? ParsePorts(string? json)
    {
        // Blank or null input yields null rather than an empty set, so callers can tell "no reply"
        // apart from "no ports".
        if (string.IsNullOrWhiteSpace(json)) { return null; }
        try
        {
            using System.Text.Json.JsonDocument document =
                System.Text.Json.JsonDocument.Parse(json);
            // The set removes duplicate ports listed under one entry or across several matching
            // entries.
            var ports = new HashSet<int>();
            foreach (System.Text.Json.JsonElement entry in
                     document.RootElement.GetProperty("entries").EnumerateArray())
            {
                // Entries without a host, or with a different host, add no ports.
                if (OurEntry.Length == 0 || !entry.TryGetProperty("host", out var host) ||
                    host.GetString() != OurEntry)
                {
                    continue;
                }
                // Only the first 64 items of each matching entry are read. Items that are not
                // integers or fall outside 1..65535 still count toward that cap.
                foreach (var port in entry.GetProperty("ports").EnumerateArray().Take(64))
                {
                    if (port.TryGetInt32(out var number) && number is > 0 and < 65536)
                    {
                        ports.Add(number);
                    }
                }
            }
            // A reply that parses but has no matching entry returns an empty set, not null.
            return ports;
        }
        catch (Exception exception) when (exception is
                                              System.Text.Json.JsonException or
                                              KeyNotFoundException or
                                              InvalidOperationException)
        {
            // A missing "entries" or "ports" raises KeyNotFoundException, and a wrong value kind
            // raises InvalidOperationException. Both are treated like malformed JSON.
            return null;
        }
    }

    /// <summary>
    /// Узел может работать через вторую точку входа: vless, основной хост, непустое имя
    /// сервера и порт из набора.
    /// </summary>
    /// <param name="node">Узел.</param>
    /// <param name="ports">Набор портов второй точки входа.</param>
    public static bool Eligible(VpnNode node, IReadOnlySet<int> ports) =>
        node.Proto == "vless" && node.Host == MainHost && node.ServerName.Length > 0 &&
        ports.Contains(node.Port);

    /// <summary>
    /// Узел, указывающий на вторую точку входа; для xhttp без транспортного хоста транспортным
    /// хостом становится основной. Неподходящий узел возвращается как есть.
    /// </summary>
    public static VpnNode ViaSecondEntry(VpnNode node, IReadOnlySet<int> ports)
    {
        if (!Eligible(node, ports)) { return node; }
        // Only the host is redirected. Port and server name stay the same, which is why Eligible
        // requires a non-empty server name.
        return node with
        {
            Host = OurEntry,
            TransportHost = node.Transport == "xhttp" && node.TransportHost.Length == 0
                ? MainHost
                : node.TransportHost,
        };
    }

    /// <summary>
    /// Выходы из ответа эндпоинта пинга (<c>exits</c>): порт узла — число мс его выхода.
    /// Берётся не больше 128 записей с портом от 1 до 65535 и значением от 0 до 4999.
    /// </summary>
    public static IReadOnlyDictionary<int, int> ParseExits(string? json,
        string key = "exits")
    {
        var exits = new Dictionary<int, int>();
        // Unlike ParsePorts, every failure here returns an empty map, never null.
        if (string.IsNullOrWhiteSpace(json)) { return exits; }
        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(json);
            if (!document.RootElement.TryGetProperty(key, out var map) ||
                map.ValueKind != System.Text.Json.JsonValueKind.Object)
            {
                return exits;
            }
            // The cap counts raw properties, so rejected entries also use up the 128 slots.
            foreach (var property in map.EnumerateObject().Take(128))
            {
                if (!int.TryParse(property.Name, out var port) ||
                    port is <= 0 or >= 65536 ||
                    !property.Value.TryGetInt32(out var ms) || ms is < 0 or >= 5000)
                {
                    continue;
                }
                // If a port name repeats, the later value replaces the earlier one.
                exits[port] = ms;
            }
        }
        catch (System.Text.Json.JsonException) { }
        return exits;
    }

    /// <summary>
    /// Пинг узла: петля (основная или второй точки входа) плюс выход его порта; -1, если узел
    /// с белым списком, не на основном хосте, без выхода в наборе или петля не измерена.
    /// </summary>
    /// <param name="exits">Выходы, <c>exits</c>.</param>
    /// <param name="exitsSecond">
    /// Выходы из ответа второй точки входа; при узле через неё выход берётся отсюда, если есть.
    /// </param>
    public static long PingFor(VpnNode node, long mainMs, long secondMs, bool useSecond,
        IReadOnlySet<int> ports, IReadOnlyDictionary<int, int> exits,
        IReadOnlyDictionary<int, int>? exitsSecond = null)
    {
        // An unmeasurable node is reported as -1, not 0, so it is never shown as the fastest.
        if (node.WhitelistBundle.Length > 0 ||
            node.Host != MainHost ||
            !exits.TryGetValue(node.Port, out var bonus))
        {
            return -1;
        }
        // A negative secondMs means the second loop was not measured, so the node falls back to
        // the main loop.
        bool sentViaSecond = useSecond && secondMs >= 0 && Eligible(node, ports);
        long loop = sentViaSecond ? secondMs : mainMs;
        // If the second reply has no exit for this port, the main exit is kept. For example,
        // secondMs 40 with main exit 25 gives 65.
        if (sentViaSecond && exitsSecond?.TryGetValue(node.Port, out var bonusSecond) == true)
        {
            bonus = bonusSecond; // своя петля входа выбирает свой выход входа
        }
        // A loop of -1 yields -1 even when an exit is known.
        return loop >= 0 ? loop + bonus : -1;
    }

    /// <summary>
    /// Вторая точка входа предпочтительнее: её петля измерена и либо основная не измерена,
    /// либо вторая лучше основной больше чем на 15 мс.
    /// </summary>
    public static bool PreferSecond(long mainMs, long secondMs) =>
        secondMs >= 0 && (mainMs < 0 || secondMs + 15 < mainMs);
}
