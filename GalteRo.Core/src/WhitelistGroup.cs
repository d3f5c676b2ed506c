/*
 * Packs a list of server links into a wl_bundle query parameter on a DNS-tunnel node's link, and
 * later expands that parameter into proxy outbounds. Attach serializes the links to JSON, encodes
 * them as unpadded base64url and reparses the rewritten link. Apply reads the node's
 * WhitelistBundle, decodes it through Children and rebuilds the config so a urltest group tries
 * each direct server before the tunnel.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GalteRo.Core;

// A bundle of public direct servers carried inside a «Везде на связи» link.
public static class WhitelistGroup
{
    /// <summary>
    /// Attach accepts 1 to 16 links; an empty list or 17 links throws.
    /// </summary>
    const int MaxLinks = 16;

    public static VpnNode Attach(VpnNode node, IReadOnlyList<string> links)
    {
        // Nodes not routed through the DNS tunnel come back unchanged, without any count or size
        // check on the links.
        if (!VpnConfig.ViaDnsTunnel(node))
        {
            return node;
        }
        if (links.Count < 1 || links.Count > MaxLinks)
        {
            throw VpnException.InvalidSubscription(Localizer.Translate("неверная группа прямых серверов"));
        }
        var bytes = JsonSerializer.SerializeToUtf8Bytes(links);
        // Measured before encoding; base64 grows this by a third, so 11000 bytes become about
        // 14667 characters.
        if (bytes.Length > 11000)
        {
            throw VpnException.InvalidSubscription(Localizer.Translate("слишком большая группа серверов"));
        }
        var value = Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        // The fragment after the first '#' is set aside so the parameter lands in the query and is
        // re-appended afterwards.
        var parts = node.Id.Split('#', 2);
        var body = parts[0];
        var q = body.IndexOf('?');
        if (q >= 0)
        {
            // Drop any existing wl_bundle so the link carries exactly one bundle.
            var query = body[(q + 1)..].Split('&').Where(
                p => !p.StartsWith("wl_bundle=", StringComparison.Ordinal));
            body = body[..(q + 1)] + string.Join('&', query);
        }
        var id = body + (body.Contains('?') ? "&" : "?") + "wl_bundle=" + value
            + (parts.Length > 1 ? "#" + parts[1] : "");
        // The whole link is checked as well, because the base link adds its own length to the
        // encoded bundle.
        if (Encoding.UTF8.GetByteCount(id) >= 15500)
        {
            throw VpnException.InvalidSubscription(Localizer.Translate("слишком большая группа серверов"));
        }
        // A fresh node is returned from reparsing, and Single throws unless the link yields
        // exactly one node.
        return VpnParser.Parse(id).Single();
    }

    // Turn the tunnel config into a urltest group of the bundled direct servers, followed by
    // the tunnel itself as a fallback.
    public static void Apply(JsonObject config, VpnNode parent)
    {
        // The empty-bundle check comes first, so only bundled nodes that are not tunnel nodes
        // throw below.
        if (parent.WhitelistBundle.Length == 0)
        {
            return;
        }
        if (!VpnConfig.ViaDnsTunnel(parent))
        {
            throw VpnException.InvalidSubscription(Localizer.Translate("группа доступна только для «Везде на связи»"));
        }
        var outbounds = config["outbounds"]!.AsArray();
        // Outbound 0 is taken as the tunnel; it is cloned because a JSON node can belong to only
        // one parent array.
        var tunnel = outbounds[0]!.DeepClone().AsObject();
        tunnel["tag"] = "dns-fallback";
        var rebuilt = new JsonArray();
        var tags = new JsonArray();
        var n = 0;
        foreach (var child in Children(parent.WhitelistBundle))
        {
            var o = VpnConfig.OutboundForGroup(child);
            // Tags count from 1, so three children become direct-wl-1, direct-wl-2 and
            // direct-wl-3.
            o["tag"] = "direct-wl-" + (++n);
            tags.Add((string)o["tag"]!);
            rebuilt.Add(o);
        }
        tags.Add("dns-fallback");
        rebuilt.Add(tunnel);
        // Starts at 1 because index 0 was already copied as the fallback.
        for (var i = 1; i < outbounds.Count; i++)
        {
            rebuilt.Add(outbounds[i]!.DeepClone());
        }
        // Final order: the urltest "proxy" group, the direct servers, the fallback, then the other
        // original outbounds.
        rebuilt.Insert(0, new JsonObject
        {
            ["type"] = "urltest",
            ["tag"] = "proxy",
            ["outbounds"] = tags,
            ["url"] = "https://www.gstatic.com/generate_204",
            ["interval"] = "3m",
            ["tolerance"] = 10,
            ["idle_timeout"] = "10m",
            ["interrupt_exist_connections"] = false
        });
        config["outbounds"] = rebuilt;
    }

    // The links that Attach packed into the bundle; links that no longer parse are dropped.
    public static IReadOnlyList<VpnNode> Children(string bundle)
    {
        List<string>? links;
        try
        {
            // A null from decoding or a JSON "null" both reach the throw below; only JsonException
            // is caught here.
            var json = VpnParser.DecodeBase64(bundle);
            links = json == null ? null : JsonSerializer.Deserialize<List<string>>(json);
        }
        catch (JsonException)
        {
            links = null;
        }
        if (links == null)
        {
            throw VpnException.InvalidSubscription(Localizer.Translate("неверная группа прямых серверов"));
        }
        // Links that fail to parse are dropped, so Apply can build a group holding only the
        // fallback.
        return links.Select(VpnParser.ParseLink).OfType<VpnNode>().ToList();
    }
}
