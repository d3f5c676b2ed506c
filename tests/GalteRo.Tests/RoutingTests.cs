/*
 * Tests entry-point selection, remote routing files and whole-file writes. EntryPick is checked
 * for parsing server replies, choosing nodes eligible for the second entry, computing a node's
 * latency and deciding when the second entry wins. RemoteRouting is checked for using downloaded
 * rule files only while the manifest's hashes match. AtomicStateFile is checked for leaving only
 * the last content and no temporary file.
 */
using System.Security.Cryptography;
using GalteRo.Core;
using Xunit;

namespace GalteRo.Tests;

public class RoutingTests
{
    static VpnNode Node(string link) => VpnParser.Parse(link).Single();
    /// <summary>
    /// An xhttp vless node on the main host and port 8443, a node that EntryPick treats as eligible
    /// when 8443 is among the ports.
    /// </summary>
    static readonly VpnNode Main = Node($"vless://11111111-2222-3333-4444-555555555555@{EntryPick.MainHost}:8443?security=tls&sni=site.example&type=xhttp#Main");

    [Fact]
    public void EntryPickReadsRepliesAndMeasuresNodes()
    {
        Assert.Null(EntryPick.ParsePorts(""));
        Assert.Null(EntryPick.ParsePorts("{broken"));
        Assert.Null(EntryPick.ParsePorts("{\"other\":1}"));
        Assert.Empty(EntryPick.ParsePorts("{\"entries\":[{\"host\":\"elsewhere.example\",\"ports\":[443]}]}")!);
        // The 0, 9000 and "x" entries are dropped, leaving only port 8443 with 25. An exits value
        // that is an array instead of an object gives an empty map, not null.
        Assert.Equal(new Dictionary<int, int> { [8443] = 25 }, EntryPick.ParseExits("{\"exits\":{\"8443\":25,\"0\":5,\"9000\":7000,\"x\":1}}"));
        Assert.Empty(EntryPick.ParseExits("{\"exits\":[1]}"));

        var ports = new HashSet<int> { 8443 };
        Assert.True(EntryPick.Eligible(Main, ports));
        Assert.False(EntryPick.Eligible(Main, new HashSet<int>()));
        Assert.False(EntryPick.Eligible(Main with { Proto = "trojan" }, ports));
        // ViaSecondEntry sets the host to OurEntry and moves the main host into TransportHost,
        // keeping the port. With no eligible ports it returns the same instance.
        var second = EntryPick.ViaSecondEntry(Main, ports);
        Assert.Equal((EntryPick.OurEntry, EntryPick.MainHost, 8443), (second.Host, second.TransportHost, second.Port));
        Assert.Same(Main, EntryPick.ViaSecondEntry(Main, new HashSet<int>()));

        var exits = new Dictionary<int, int> { [8443] = 25 };
        var exitsSecond = new Dictionary<int, int> { [8443] = 10 };
        // Example: 30 plus exit 25 gives 55 on the main entry. Via the second entry, 40 plus its
        // exit 10 gives 50, and 40 plus the main exit 25 gives 65 when no second-entry table is
        // passed. The result is -1 when the first ping failed, the node has a whitelist bundle, or
        // its port has no exit.
        Assert.Equal(55, EntryPick.PingFor(Main, 30, 40, false, ports, exits, exitsSecond));
        Assert.Equal(50, EntryPick.PingFor(Main, 30, 40, true, ports, exits, exitsSecond));
        Assert.Equal(65, EntryPick.PingFor(Main, 30, 40, true, ports, exits));
        Assert.Equal(-1, EntryPick.PingFor(Main, -1, 40, false, ports, exits));
        Assert.Equal(-1, EntryPick.PingFor(Main with { WhitelistBundle = "x" }, 30, 40, false, ports, exits));
        Assert.Equal(-1, EntryPick.PingFor(Main with { Port = 1 }, 30, 40, false, ports, exits));

        // A 20 gap makes the second entry win and a 10 gap does not. A failed main ping (-1)
        // always chooses the second entry, and a failed second ping never does.
        Assert.True(EntryPick.PreferSecond(100, 80));
        Assert.False(EntryPick.PreferSecond(100, 90));
        Assert.True(EntryPick.PreferSecond(-1, 90));
        Assert.False(EntryPick.PreferSecond(50, -1));
    }

    [Fact]
    public void RemoteRoutingUsesDownloadedFilesOnlyWhenTheyMatch()
    {
        var home = Directory.CreateTempSubdirectory().FullName;
        try
        {
            // With no downloaded directory, Current returns the builtin rules and no domains.
            Assert.Equal(("builtin", 0), Current());

            var dir = Directory.CreateDirectory(RemoteRouting.Dir(home)).FullName;
            var hashes = new Dictionary<string, string>();
            foreach (var name in new[] { "geosite-ru.srs", "geoip-ru.srs" })
            {
                var bytes = System.Text.Encoding.ASCII.GetBytes("SRS" + name);
                File.WriteAllBytes(Path.Combine(dir, name), bytes);
                hashes[name] = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
            }
            // The manifest lists both files with their SHA-256 and four direct domains. Only "
            // Bank.Example " and "bank.example" are usable, and after trimming and lowercasing
            // they collapse into one.
            File.WriteAllText(Path.Combine(dir, "manifest.json"),
                "{\"version\":\"1\",\"direct_domains\":[\" Bank.Example \",\"bad domain\",\"x\",\"bank.example\"],\"files\":{"
                + string.Join(",", hashes.Select(h => $"\"{h.Key}\":{{\"sha256\":\"{h.Value}\"}}")) + "}}");
            var (rules, domains) = RemoteRouting.Current(home, "builtin");
            Assert.Equal(dir, rules);
            Assert.Equal(new[] { "bank.example" }, domains);

            // A damaged rule file sends Current back to the builtin rules but keeps the manifest's
            // one domain. An unreadable manifest drops both.
            File.WriteAllText(Path.Combine(dir, "geoip-ru.srs"), "SRS damaged");
            Assert.Equal(("builtin", 1), Current());

            File.WriteAllText(Path.Combine(dir, "manifest.json"), "not json");
            Assert.Equal(("builtin", 0), Current());
        }
        finally
        {
            Directory.Delete(home, true);
        }

        (string, int) Current()
        {
            var (rules, domains) = RemoteRouting.Current(home, "builtin");
            return (rules, domains.Length);
        }
    }

    [Fact]
    public void AtomicStateFileReplacesTheFileWhole()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        try
        {
            var path = Path.Combine(dir, "state.bin");
            // The second, shorter write must replace the file whole, leaving none of the first
            // write's bytes and no ".tmp-" file.
            AtomicStateFile.Write(path, new byte[] { 1, 2, 3 });
            AtomicStateFile.Write(path, new byte[] { 4 });

            Assert.Equal(new byte[] { 4 }, File.ReadAllBytes(path));
            Assert.DoesNotContain(Directory.GetFiles(dir), f => f.Contains(".tmp-"));
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }
}
