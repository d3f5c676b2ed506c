/*
 * Keeps two rule files and a list of direct domains under home's routing folder in step with a
 * remote manifest. UpdateAsync fetches the manifest, downloads each listed file whose hash
 * differs, checks it, swaps it in through a .tmp file, and writes manifest.json only after every
 * file passes. Current reads that saved manifest and returns the routing folder only if each file
 * on disk matches its recorded hash, otherwise the built-in folder.
 */
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace GalteRo.Core;

/// <summary>
/// Обновление РУ-списков (.srs). sing-box читает их с диска (rule_set path="routing/*.srs").
/// Скачанный файл принимается только с проверкой sha256 и magic "SRS", и только с адреса
/// из FilesPrefix; любая ошибка — тихий откат на зашитые файлы.
/// </summary>
public static class RemoteRouting
{
    public const string ManifestUrl = "https://my.routing-host.example/routing/manifest.json";
    private const string FilesPrefix = "https://my.routing-host.example/routing/";
    private static readonly string[] Files = { "geosite-ru.srs", "geoip-ru.srs" };
    /// <summary>
    /// Allows one update at a time; a second caller returns at once instead of waiting.
    /// </summary>
    private static readonly SemaphoreSlim Busy = new(1, 1);

    public static string Dir(string home) => Path.Combine(home, "routing");

    private static JsonObject? Saved(string home)
    {
        try
        {
            var p = Path.Combine(Dir(home), "manifest.json");
            // A missing, unreadable or non-object manifest yields null, which Current turns into
            // built-in rules and no domains.
            return File.Exists(p) ? JsonNode.Parse(File.ReadAllText(p)) as JsonObject : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>(rulesDir, domains) для конфига. rulesDir == builtInRules — зашитые файлы; домены
    /// фильтруются по длине и допустимым символам.</summary>
    public static (string rulesDir, string[] domains) Current(string home, string builtInRules)
    {
        var m = Saved(home);
        if (m == null)
            return (builtInRules, Array.Empty<string>());
        // Entries are trimmed and lowercased and kept only if 2–253 characters of ASCII letters,
        // digits, '-' or '.', so " Example.RU " becomes "example.ru".
        var domains = ((m["direct_domains"] as JsonArray) ?? new JsonArray())
            .Select(x => (x?.GetValue<string>() ?? "").Trim().ToLowerInvariant())
            .Where(d => d.Length > 1 && d.Length < 254
                        && d.All(ch => char.IsAsciiLetterOrDigit(ch) || ch is '-' or '.'))
            .Distinct().ToArray();
        var d = Dir(home);
        var files = m["files"] as JsonObject;
        foreach (var f in Files)
        {
            var path = Path.Combine(d, f);
            var want = files?[f]?["sha256"]?.GetValue<string>();
            // Domains are returned even when the rule files fall back to built-in ones.
            if (want == null || !File.Exists(path) || Sha(File.ReadAllBytes(path)) != want)
                return (builtInRules, domains);
        }

        return (d, domains);
    }

    public static async Task UpdateAsync(string home)
    {
        if (!await Busy.WaitAsync(0)) return;
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
            var text = await http.GetStringAsync(ManifestUrl);
            if (JsonNode.Parse(text) is not JsonObject m) return;
            var v = m["version"]?.GetValue<string>();
            if (string.IsNullOrEmpty(v)) return;
            // An equal version skips the update, even if a file on disk has since changed; Current
            // then falls back by hash.
            if (Saved(home)?["version"]?.GetValue<string>() == v)
                return;
            var dir = Directory.CreateDirectory(Dir(home)).FullName;
            if (m["files"] is JsonObject files)
                foreach (var f in Files)
                {
                    var url = files[f]?["url"]?.GetValue<string>() ?? "";
                    var want = files[f]?["sha256"]?.GetValue<string>() ?? "";
                    var path = Path.Combine(dir, f);
                    if (File.Exists(path) && Sha(File.ReadAllBytes(path)) == want)
                        continue;
                    if (!url.StartsWith(FilesPrefix, StringComparison.Ordinal))
                        return;
                    var bytes = await http.GetByteArrayAsync(url);
                    // Rejects files under 100 or over 20,000,000 bytes, not starting with "SRS",
                    // or with another hash. Files already replaced in this loop stay, and the old
                    // manifest stays too.
                    if (bytes.Length < 100 || bytes.Length > 20_000_000 || bytes[0] != (byte)'S'
                        || bytes[1] != (byte)'R' || bytes[2] != (byte)'S' || Sha(bytes) != want)
                        return;
                    // Moving the finished .tmp file over the target means the final name never
                    // holds a half-written file.
                    await File.WriteAllBytesAsync(path + ".tmp", bytes);
                    File.Move(path + ".tmp", path, overwrite: true);
                }

            // manifest — последним делом, после всех файлов
            await File.WriteAllTextAsync(Path.Combine(dir, "manifest.tmp"), text);
            File.Move(Path.Combine(dir, "manifest.tmp"), Path.Combine(dir, "manifest.json"), overwrite: true);
        }
        catch
        {
            // офлайн/сбой — остаёмся на последнем рабочем наборе
        }
        finally
        {
            Busy.Release();
        }
    }

    /// <summary>
    /// Lowercase hex, so manifest hashes compare equal only when written in lowercase.
    /// </summary>
    private static string Sha(byte[] data) => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();
}
