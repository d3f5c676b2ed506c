/*
 * Turns a proxy subscription payload (plain or base64 text of share links) into a sorted,
 * de-duplicated list of VpnNode records. VpnParser.Parse decodes the bytes and hands each line to
 * ParseLink, which accepts vless, trojan and hysteria2/hy2 links and returns null for anything it
 * rejects. Rejected lines are dropped. The survivors are ordered by NaturalComparer so that
 * numbered server names sort by value. VpnException carries the localized errors, and
 * VpnRoutingModes maps routing modes to wire strings and titles.
 */
namespace GalteRo.Core;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

/// <summary>
/// Id holds the whole source link, so two nodes count as duplicates only when their links match
/// character for character.
/// </summary>
public sealed record VpnNode(
    string Id,
    string Name,
    string Host,
    int Port,
    string Uuid,
    string Flow,
    string Security,
    string ServerName,
    string Fingerprint,
    string RealityPublicKey,
    string RealityShortId,
    string Transport,
    string TransportHost,
    string TransportPath,
    string GrpcService,
    string XhttpMode,
    string XhttpExtra)
{
    public string Proto { get; init; } = "vless";
    public IReadOnlyList<string> Alpn { get; init; } = [];
    public string ObfsPassword { get; init; } = "";
    public string Encryption { get; init; } = "";
    public string WhitelistBundle { get; init; } = "";

    public string Description => $"{Host}:{Port} · {Security.ToUpperInvariant()}";

    public override string ToString() => Name;
}

public static class VpnRoutingModes
{
    /// <summary>
    /// Every mode except Smart is sent as "full".
    /// </summary>
    public static string Wire(this VpnRoutingMode mode) => mode switch
    {
        VpnRoutingMode.Smart => "smart",
        _ => "full",
    };

    public static string Title(this VpnRoutingMode mode) => mode switch
    {
        VpnRoutingMode.Smart => Localizer.Translate("Умный · Россия напрямую"),
        _ => Localizer.Translate("Весь трафик через VPN"),
    };

    /// <summary>
    /// Unknown strings yield null rather than a default mode, so callers choose the fallback.
    /// </summary>
    public static VpnRoutingMode? Parse(string raw) => raw switch
    {
        "smart" => VpnRoutingMode.Smart,
        "full" => VpnRoutingMode.Full,
        _ => null,
    };
}

public sealed class VpnException(string message) : Exception(message)
{
    public static VpnException InvalidSubscription(string detail) => new VpnException(Localizer.Translate("Некорректная подписка: ") + detail);
    public static VpnException Unsupported(string detail) => new VpnException(Localizer.Translate("Неподдерживаемая конфигурация: ") + detail);
    public static VpnException NoEngine() => new VpnException(Localizer.Translate("Отсутствует движок sing-box. Переустановите BalanceHub."));
}

public static class VpnParser
{
    public const int MaxBytes = 2_000_000;

    public static IReadOnlyList<VpnNode> Parse(byte[] data)
    {
        // The size cap is checked on the raw bytes, before any decoding.
        if (data.Length > MaxBytes)
        {
            throw VpnException.InvalidSubscription(Localizer.Translate("слишком большой ответ"));
        }

        var text = System.Text.Encoding.UTF8.GetString(data);
        // Text without any "://" is treated as a base64 bundle; whitespace is stripped first, and
        // the original text is kept if it fails to decode.
        if (!text.Contains("://", StringComparison.Ordinal))
        {
            text = DecodeBase64(new string(text.Where(c => !char.IsWhiteSpace(c)).ToArray())) ?? text;
        }

        // Lines are split on '\n' and trimmed, which also removes a trailing '\r'. A duplicate Id
        // keeps the first occurrence.
        var nodes = text.Split('\n')
            .Select(line => line.Trim())
            .Select(ParseLink)
            .OfType<VpnNode>()
            .DistinctBy(n => n.Id)
            .OrderBy(n => n.Name, NaturalComparer.Instance)
            .ToList();
        if (nodes.Count == 0)
        {
            throw VpnException.InvalidSubscription(Localizer.Translate("нет поддерживаемых серверов; возможно, другой формат подписки"));
        }

        return nodes;
    }

    public static IReadOnlyList<VpnNode> Parse(string text) => Parse(System.Text.Encoding.UTF8.GetBytes(text));

    /// <summary>
    /// Tries standard base64 first, then the URL-safe alphabet with padding restored. For a
    /// 6-character input, (4 - 6 % 4) % 4 = 2 '=' are added; a length divisible by 4 gets none.
    /// </summary>
    internal static string? DecodeBase64(string compact)
    {
        var direct = DecodeBase64Utf8(compact);
        if (direct != null)
        {
            return direct;
        }

        var normalized = compact.Replace('-', '+').Replace('_', '/');
        normalized += new string('=', (4 - normalized.Length % 4) % 4);
        return DecodeBase64Utf8(normalized);
    }

    internal static VpnNode? ParseLink(string link)
    {
        var scheme = new[] { "vless://", "trojan://", "hysteria2://", "hy2://" }.FirstOrDefault(s => link.StartsWith(s, StringComparison.OrdinalIgnoreCase));
        if (scheme == null)
        {
            return null;
        }

        var proto = scheme switch { "vless://" => "vless", "trojan://" => "trojan", _ => "hysteria2" };
        var rest = link[scheme.Length..];
        string? fragment = null;
        // The '#' fragment is cut off before the '?' query, so a '?' inside the display name is
        // not taken for a query.
        var hash = rest.IndexOf('#');
        if (hash >= 0)
        {
            fragment = rest[(hash + 1)..];
            rest = rest[..hash];
        }

        var query = "";
        var question = rest.IndexOf('?');
        if (question >= 0)
        {
            query = rest[(question + 1)..];
            rest = rest[..question];
        }

        var path = rest.IndexOf('/');
        var authority = path >= 0 ? rest[..path] : rest;
        // The last '@' splits secret from host, so a secret may itself contain '@'. A value of at
        // <= 0 means either no '@' or an empty secret.
        var at = authority.LastIndexOf('@');
        if (at <= 0)
        {
            return null;
        }

        var secret = Unescape(authority[..at]);
        var hostPort = authority[(at + 1)..];
        string host;
        string portText;
        // Bracketed IPv6 hosts must be followed directly by ":port", as in "[::1]:443", which
        // gives host "::1".
        if (hostPort.StartsWith('['))
        {
            var end = hostPort.IndexOf(']');
            if (end < 0 || end + 1 >= hostPort.Length || hostPort[end + 1] != ':')
            {
                return null;
            }

            host = hostPort[1..end];
            portText = hostPort[(end + 2)..];
        }
        else
        {
            var colon = hostPort.LastIndexOf(':');
            if (colon <= 0)
            {
                return null;
            }

            host = hostPort[..colon];
            portText = hostPort[(colon + 1)..];
        }

        if (host.Length == 0 || host.Any(c => char.IsWhiteSpace(c) || c == '@'))
        {
            return null;
        }

        // vless needs a hyphenated GUID as its secret; trojan and hysteria2 only need a non-empty
        // one.
        if (proto == "vless" ? !Guid.TryParseExact(secret, "D", out _) : secret.Length == 0)
        {
            return null;
        }

        // NumberStyles.None rejects signs, spaces and separators, so "+443" or " 443" fail.
        if (!int.TryParse(portText, NumberStyles.None, CultureInfo.InvariantCulture, out var port) || port <= 0 || port > 65535)
        {
            return null;
        }

        var parameters = new Dictionary<string, string>(StringComparer.Ordinal);
        string GetParameter(string key) => parameters.TryGetValue(key, out var found) ? found : "";

        foreach (var pair in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var eq = pair.IndexOf('=');
            // Keys are lowercased, and TryAdd keeps the first value when a key repeats.
            var key = Unescape(eq >= 0 ? pair[..eq] : pair).ToLowerInvariant();
            var value = eq >= 0 ? Unescape(pair[(eq + 1)..]) : "";
            parameters.TryAdd(key, value);
        }

        // The name falls back to the host when the fragment is missing or unescapes to empty.
        var name = fragment == null ? host : Unescape(fragment);
        if (name.Length == 0)
        {
            name = host;
        }

        // A missing security value defaults to "none" for vless and "tls" for the others.
        var security = GetParameter("security").Length == 0 ? proto == "vless" ? "none" : "tls" : GetParameter("security").ToLowerInvariant();
        var transport = proto == "hysteria2" ? "quic" : GetParameter("type").Length == 0 ? "tcp" : GetParameter("type").ToLowerInvariant();
        if (proto == "hysteria2")
        {
            // hysteria2 links asking for insecure=1, or for any obfs other than salamander, are
            // rejected outright.
            if (GetParameter("insecure") == "1" || GetParameter("obfs").Length > 0 && GetParameter("obfs") != "salamander")
            {
                return null;
            }
        }

        var alpn = proto == "hysteria2" ? new[] { "h3" } : GetParameter("alpn").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Names longer than 100 characters are cut to 100. Missing SNI falls back to the host, and
        // a missing mode becomes "auto".
        return new VpnNode(link, name.Length > 100 ? name[..100] : name, host, port, secret, GetParameter("flow"), security,
            GetParameter("sni").Length == 0 ? host : GetParameter("sni"), GetParameter("fp"), GetParameter("pbk"), GetParameter("sid"),
            transport, GetParameter("host"), GetParameter("path"), GetParameter("servicename"),
            GetParameter("mode").Length == 0 ? "auto" : GetParameter("mode").ToLowerInvariant(), GetParameter("extra"))
        {
            Proto = proto,
            Encryption = GetParameter("encryption") == "none" ? "" : GetParameter("encryption"),
            WhitelistBundle = GetParameter("wl_bundle"),
            Alpn = alpn,
            ObfsPassword = proto == "hysteria2" && GetParameter("obfs").Length > 0 ? GetParameter("obfs-password") : "",
        };
    }

    /// <summary>
    /// Malformed percent-escapes leave the value as it was instead of failing the whole link.
    /// </summary>
    private static string Unescape(string value)
    {
        try
        {
            return Uri.UnescapeDataString(value);
        }
        catch (UriFormatException)
        {
            return value;
        }
    }

    internal static string? DecodeBase64Utf8(string s)
    {
        // Decoded base64 is never longer than its input, so s.Length bytes is always enough room.
        var buffer = new byte[s.Length];
        if (!Convert.TryFromBase64String(s, buffer, out var count))
        {
            return null;
        }

        try
        {
            // The decoder is built to throw on invalid UTF-8, so binary that happens to be valid
            // base64 is reported as null.
            return new System.Text.UTF8Encoding(false, true).GetString(buffer, 0, count);
        }
        catch (System.Text.DecoderFallbackException)
        {
            return null;
        }
    }
}

/// <summary>
/// Compares names with digit runs taken as numbers and text runs compared case-insensitively.
/// </summary>
public sealed class NaturalComparer : IComparer<string>
{
    public static readonly NaturalComparer Instance = new();
    /// <summary>
    /// The culture is captured once, when the type is first used; later culture changes do not
    /// affect the ordering.
    /// </summary>
    private static readonly CompareInfo Compare = CultureInfo.CurrentCulture.CompareInfo;

    int IComparer<string>.Compare(string? a, string? b)
    {
        if (ReferenceEquals(a, b)) return 0;
        if (a == null) return -1;
        if (b == null) return 1;
        var i = 0;
        var j = 0;
        while (i < a.Length && j < b.Length)
        {
            // When both positions start digit runs, leading zeros are dropped. A shorter run is
            // the smaller number; runs of equal length compare ordinally. For example, "Node 9" vs
            // "Node 10" gives 9 (1 digit) < 10 (2 digits), while "07" and "7" tie and the scan
            // goes on.
            if (char.IsAsciiDigit(a[i]) && char.IsAsciiDigit(b[j]))
            {
                var startA = i;
                var startB = j;
                while (i < a.Length && char.IsAsciiDigit(a[i]))
                {
                    i++;
                }

                while (j < b.Length && char.IsAsciiDigit(b[j]))
                {
                    j++;
                }

                var left = a[startA..i].TrimStart('0');
                var right = b[startB..j].TrimStart('0');
                if (left.Length != right.Length)
                {
                    return left.Length.CompareTo(right.Length);
                }

                var compare = string.CompareOrdinal(left, right);
                if (compare != 0)
                {
                    return compare;
                }
                continue;
            }

            // Text runs are taken up to the next digit on each side and compared with the current
            // culture.
            var textStart = i;
            var otherStart = j;
            while (i < a.Length && !char.IsAsciiDigit(a[i]))
            {
                i++;
            }

            while (j < b.Length && !char.IsAsciiDigit(b[j]))
            {
                j++;
            }

            var lexical = Compare.Compare(a[textStart..i], b[otherStart..j], CompareOptions.IgnoreCase);
            if (lexical != 0)
            {
                return lexical;
            }
        }

        // When one string runs out, the one with characters left sorts later; for example, "A1"
        // comes before "A1b".
        return (a.Length - i).CompareTo(b.Length - j);
    }
}
