/*
 * Turns one parsed VPN node into a complete sing-box JSON configuration. OutboundForGroup maps the
 * node's protocol, security and transport fields onto an outbound object, using Tls and Transport
 * for the nested parts. It throws VpnException.Unsupported for any combination it cannot express.
 * Build tags that outbound "proxy" and adds a "direct" outbound, a tun inbound, DNS servers and
 * route rules chosen by the routing mode. Last, it hands the whole object to WhitelistGroup.Apply,
 * which expects the proxy to be first in outbounds.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GalteRo.Core;

/// <summary>Конфигурация sing-box для одного узла: tun, выход через узел, DNS и маршруты.</summary>
public static class VpnConfig
{
    /// <summary>Хост второй точки входа.</summary>
    public const string EntryHostSecond = EntryPick.OurEntry;

    /// <summary>Узел «Везде на связи»: несёт группы прямых серверов и не перенаправляется.</summary>
    public static bool ViaDnsTunnel(VpnNode node) => node.Name.Contains("Везде на связи", StringComparison.OrdinalIgnoreCase);

    /// <summary>Выход sing-box для узла, без тега.</summary>
    public static JsonObject OutboundForGroup(VpnNode node)
    {
        // The base fields are shared by every protocol. The switch only adds the credential, and
        // any protocol outside the three cases is rejected before TLS or transport are looked at.
        var outbound = new JsonObject { ["type"] = node.Proto, ["server"] = node.Host, ["server_port"] = node.Port };
        switch (node.Proto)
        {
            case "vless":
                // sing-box speaks VLESS without its own encryption layer only.
                if (node.Encryption.Length > 0)
                {
                    throw VpnException.Unsupported("VLESS encryption " + node.Encryption);
                }

                outbound["uuid"] = node.Uuid;
                // Flow is written only when the link gives one, so an empty value leaves the key
                // out instead of writing an empty string.
                if (node.Flow.Length > 0)
                {
                    outbound["flow"] = node.Flow;
                }
                break;
            case "trojan":
                // Trojan and Hysteria2 both carry their password in the node's Uuid field.
                outbound["password"] = node.Uuid;
                break;
            case "hysteria2":
                outbound["password"] = node.Uuid;
                // The obfs object is added only when the link carries an obfs password.
                if (node.ObfsPassword.Length > 0)
                {
                    outbound["obfs"] = new JsonObject { ["type"] = "salamander", ["password"] = node.ObfsPassword };
                }
                break;
            default:
                throw VpnException.Unsupported(node.Proto);
        }

        // Hysteria2 always runs over TLS, whatever the link says.
        if (node.Security is "tls" or "reality" || node.Proto == "hysteria2")
        {
            outbound["tls"] = Tls(node);
        }
        else if (node.Security != "none")
        {
            // Any other security value except "none" is refused. With "none", a vless or trojan
            // node gets no tls object at all.
            throw VpnException.Unsupported("security " + node.Security);
        }

        // Transport returns null for plain tcp and for quic on Hysteria2, so those nodes get no
        // transport key.
        if (Transport(node) is { } transport)
        {
            outbound["transport"] = transport;
        }

        return outbound;
    }

    private static JsonObject Tls(VpnNode node)
    {
        var tls = new JsonObject { ["enabled"] = true, ["server_name"] = node.ServerName };
        // ALPN is written only when the node lists at least one value.
        if (node.Alpn.Count > 0)
        {
            tls["alpn"] = Strings(node.Alpn);
        }

        // REALITY needs uTLS in sing-box, so it gets a fingerprint even when the link names none;
        // QUIC (Hysteria2) has no uTLS.
        var fingerprint = node.Fingerprint.Length == 0 && node.Security == "reality" ? "chrome" : node.Fingerprint;
        // Example: a reality vless node with no fingerprint gets utls with "chrome". A tls node
        // with no fingerprint gets no utls. A hysteria2 node never gets utls, even when the link
        // names a fingerprint.
        if (fingerprint.Length > 0 && node.Proto != "hysteria2")
        {
            tls["utls"] = new JsonObject { ["enabled"] = true, ["fingerprint"] = fingerprint };
        }

        if (node.Security == "reality")
        {
            tls["reality"] = new JsonObject { ["enabled"] = true, ["public_key"] = node.RealityPublicKey, ["short_id"] = node.RealityShortId };
        }

        return tls;
    }

    /// <summary>
    /// Maps the link's transport name to a sing-box transport object. An unknown name, or quic on
    /// any protocol but Hysteria2, falls through to the throw. For ws and http, an empty host
    /// leaves the headers or host entry null.
    /// </summary>
    private static JsonObject? Transport(VpnNode node) => node.Transport switch
    {
        "tcp" => null,
        "quic" when node.Proto == "hysteria2" => null,
        "ws" => new JsonObject
        {
            ["type"] = "ws", ["path"] = node.TransportPath,
            ["headers"] = node.TransportHost.Length == 0 ? null : new JsonObject { ["Host"] = node.TransportHost },
        },
        "grpc" => new JsonObject { ["type"] = "grpc", ["service_name"] = node.GrpcService },
        "http" => new JsonObject
        {
            ["type"] = "http", ["path"] = node.TransportPath,
            ["host"] = node.TransportHost.Length == 0 ? null : new JsonArray(node.TransportHost),
        },
        "httpupgrade" => new JsonObject { ["type"] = "httpupgrade", ["host"] = node.TransportHost, ["path"] = node.TransportPath },
        "xhttp" => new JsonObject
        {
            ["type"] = "xhttp", ["host"] = node.TransportHost, ["path"] = node.TransportPath, ["mode"] = node.XhttpMode,
            ["extra"] = Extra(node.XhttpExtra),
        },
        _ => throw VpnException.Unsupported("transport " + node.Transport),
    };

    /// <summary>The xhttp "extra" parameter is a JSON object carried as text in the link.</summary>
    private static JsonNode? Extra(string extra)
    {
        // An empty extra string means no extra object. Text that is not valid JSON is reported as
        // an unsupported xhttp extra instead of surfacing as a JsonException.
        try
        {
            return extra.Length == 0 ? null : JsonNode.Parse(extra);
        }
        catch (JsonException)
        {
            throw VpnException.Unsupported("xhttp extra");
        }
    }

    /// <summary>
    /// The cast to JsonNode? makes the array constructor receive one string node per element.
    /// </summary>
    private static JsonArray Strings(IEnumerable<string> values) => new(values.Select(v => (JsonNode?)v).ToArray());

    /// <summary>
    /// Полная конфигурация. Smart: локальные РУ-списки (rulesDir) и directDomains напрямую, остальное
    /// через VPN; Full: всё через VPN; selective (не null): через VPN только его домены и Telegram
    /// («tg:»), остальное напрямую.
    /// </summary>
    public static JsonObject Build(VpnNode node, VpnRoutingMode mode, string rulesDir, IReadOnlyList<string> directDomains, IReadOnlyList<string>? selective)
    {
        // outbounds[0] must stay the proxy: WhitelistGroup.Apply takes it as the tunnel.
        var proxy = OutboundForGroup(node);
        // The DNS detour, the proxy route rules and the default final all refer to this tag.
        proxy["tag"] = "proxy";
        // These three rules come first in every mode: sniffing lets domain rules match, DNS
        // packets go to sing-box's resolver, and private addresses go direct. Mode rules are
        // appended after them, so they never see private addresses.
        var rules = new JsonArray
        {
            new JsonObject { ["action"] = "sniff" },
            new JsonObject { ["protocol"] = "dns", ["action"] = "hijack-dns" },
            new JsonObject { ["ip_is_private"] = true, ["outbound"] = "direct" },
        };
        var ruleSets = new JsonArray();
        // In Full and Smart mode, traffic that no rule matched goes to the proxy. Only selective
        // mode switches the fallback to direct.
        var final = "proxy";
        if (selective != null)
        {
            // The "tg:" marker is not a domain: it becomes a process rule and is filtered out of
            // the domain list below. Example: ["tg:", "example.com"] gives one process rule and
            // one domain_suffix rule holding example.com.
            if (selective.Contains("tg:"))
            {
                rules.Add(new JsonObject { ["process_name"] = new JsonArray("Telegram.exe"), ["outbound"] = "proxy" });
            }

            var domains = selective.Where(d => d != "tg:").ToArray();
            // A selective list holding only "tg:" adds no domain rule, leaving the process rule
            // and the direct fallback.
            if (domains.Length > 0)
            {
                rules.Add(new JsonObject { ["domain_suffix"] = Strings(domains), ["outbound"] = "proxy" });
            }

            final = "direct";
        }
        else if (mode == VpnRoutingMode.Smart)
        {
            // In Smart mode the app's own direct domains come before the rule sets. Then two local
            // binary rule sets, geosite-ru.srs and geoip-ru.srs inside rulesDir, are declared and
            // matched together by one direct rule. In Full mode neither branch runs, so only the
            // three base rules apply.
            if (directDomains.Count > 0)
            {
                rules.Add(new JsonObject { ["domain_suffix"] = Strings(directDomains), ["outbound"] = "direct" });
            }

            foreach (var name in new[] { "geosite-ru", "geoip-ru" })
            {
                ruleSets.Add(new JsonObject { ["type"] = "local", ["tag"] = name, ["format"] = "binary", ["path"] = Path.Combine(rulesDir, name + ".srs") });
            }

            rules.Add(new JsonObject { ["rule_set"] = new JsonArray("geosite-ru", "geoip-ru"), ["outbound"] = "direct" });
        }

        // DNS queries default to the remote server, which is reached through the proxy outbound.
        // The route's default domain resolver is the local server.
        var config = new JsonObject
        {
            ["log"] = new JsonObject { ["level"] = "warn" },
            ["dns"] = new JsonObject
            {
                ["servers"] = new JsonArray(
                    new JsonObject { ["type"] = "https", ["tag"] = "remote", ["server"] = "1.1.1.1", ["detour"] = "proxy" },
                    new JsonObject { ["type"] = "local", ["tag"] = "local" }),
                ["final"] = "remote",
            },
            ["inbounds"] = new JsonArray(new JsonObject
            {
                ["type"] = "tun", ["tag"] = "tun-in", ["address"] = new JsonArray("172.19.0.1/30"),
                ["auto_route"] = true, ["strict_route"] = true, ["stack"] = "mixed",
            }),
            ["outbounds"] = new JsonArray(proxy, new JsonObject { ["type"] = "direct", ["tag"] = "direct" }),
            ["route"] = new JsonObject
            {
                ["rules"] = rules, ["rule_set"] = ruleSets, ["final"] = final,
                ["auto_detect_interface"] = true, ["default_domain_resolver"] = "local",
            },
        };
        // Apply runs last on the finished object, so it sees the proxy at outbounds[0] and the
        // complete rule list.
        WhitelistGroup.Apply(config, node);
        return config;
    }
}
