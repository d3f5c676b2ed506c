namespace GalteRo.App;

/// <summary>
/// Сервисы для выборочного режима: готовые наборы доменов и свои сайты пользователя.
/// </summary>
public static class SelectiveServices
{
    /// <summary>Index 2 is Telegram: SelectiveSettings.ForService adds its app for it.</summary>
    private static readonly (string Name, string[] Domains)[] Presets =
    [
        ("YouTube", ["youtube.com", "youtu.be", "googlevideo.com", "ytimg.com", "ggpht.com", "youtube-nocookie.com"]),
        ("Instagram", ["instagram.com", "cdninstagram.com", "fbcdn.net"]),
        ("Telegram", ["telegram.org", "t.me", "telegram.me", "telesco.pe", "tdesktop.com"]),
        ("ChatGPT", ["chatgpt.com", "openai.com", "oaistatic.com", "oaiusercontent.com"]),
        ("X (Twitter)", ["x.com", "twitter.com", "twimg.com", "t.co"]),
        ("Discord", ["discord.com", "discord.gg", "discordapp.com", "discordapp.net", "discord.media"]),
    ];

    public static readonly string[] Names = Presets.Select(p => p.Name).ToArray();

    /// <summary>Domains of the chosen presets plus the user's own sites, each once.</summary>
    public static List<string> Expand(int[] presets, string own) =>
        presets.Where(i => i >= 0 && i < Presets.Length).SelectMany(i => Presets[i].Domains).Concat(Clean(own)).Distinct().ToList();

    /// <summary>
    /// Host names from free text: split on lines, commas and spaces, lower-cased, with the scheme,
    /// the path and a leading "*." dropped; anything that is not a valid host name is left out.
    /// </summary>
    public static List<string> Clean(string text) => text
        .Split(['\r', '\n', ',', ' ', '\t'], StringSplitOptions.RemoveEmptyEntries)
        .Select(Host)
        .Where(host => Uri.CheckHostName(host) == UriHostNameType.Dns)
        .ToList();

    private static string Host(string raw)
    {
        var host = raw.ToLowerInvariant();
        var scheme = host.IndexOf("://", StringComparison.Ordinal);
        if (scheme >= 0) host = host[(scheme + 3)..];
        host = host.Split('/', '?', '#')[0];
        return host.StartsWith("*.", StringComparison.Ordinal) ? host[2..] : host;
    }
}
