using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace GalteRo.App;

/// <summary>Выбор порта для своих сайтов: обычный 443 или запасной 2053.</summary>
public static class SiteRoute
{
    public const int AltPort = 2053;
    /// <summary>
    /// Per-host result and the time it was measured; shared between calls, so every access is under
    /// the lock.
    /// </summary>
    private static readonly Dictionary<string, (bool alt, DateTime at)> Checked = new();

    private static async Task<bool> Ok(string host, int? port)
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
            var url = new UriBuilder("https", host, port ?? -1, "/robots.txt").Uri;
            using var r = await http.SendAsync(new HttpRequestMessage(HttpMethod.Head, url));
            // Any status below 500, even 404, counts as reachable; only timeouts, connection
            // errors and 5xx count as failure.
            return (int)r.StatusCode < 500;            // любой ответ ниже 500: подключилось
        }
        catch { return false; }
    }

    /// <summary>Если host открывается только по 2053 (у провайдера режут 443 на этот хост), отдать тот же url с портом.
    /// Вернётся, только если порт 443 не открылся, а 2053 — да.
    /// </summary>
    public static async Task<string> PickAsync(string url)
    {
        // URLs that already carry a non-default port, and unparsable ones, come back unchanged.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u) || !u.IsDefaultPort) return url;
        if (u.Host is not ("chat.messenger.example" or "routing-api.example")) return url;   // только свои хосты

        // A cached result younger than five minutes is reused.
        lock (Checked)                                 // кеш: каждый клик меню не заново пинговать
            if (Checked.TryGetValue(u.Host, out var c) && DateTime.UtcNow - c.at < TimeSpan.FromMinutes(5))
                return c.alt ? WithPort(u) : url;

        // Port 2053 is tried only after 443 fails, so a reachable host costs one request and an
        // unreachable one up to two five-second timeouts.
        var alt = !await Ok(u.Host, null) && await Ok(u.Host, AltPort);   // не открылся по 443, а по 2053 — да
        // The lock is not held across the awaits, so two concurrent calls may both probe; the last
        // write wins.
        lock (Checked) Checked[u.Host] = (alt, DateTime.UtcNow);
        return alt ? WithPort(u) : url;
    }

    private static string WithPort(Uri u) => new UriBuilder(u) { Port = AltPort }.Uri.ToString();
}
