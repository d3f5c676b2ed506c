/*
 * Exercises the VPN client's link parsing, outbound JSON, full config building and display records
 * through xUnit facts. VpnParser turns subscription text into VpnNode values.
 * VpnConfig.OutboundForGroup renders one node as an outbound object, and VpnConfig.Build wraps it
 * in a config under a routing mode, a rule directory, direct domains and an optional service
 * selection. WhitelistGroup attaches extra links to a node reached through a DNS tunnel, and Build
 * then turns that node into a urltest group. The facts share only the constant links and two
 * helpers, so they can run in any order.
 */
using System.Text;
using System.Text.Json.Nodes;
using GalteRo;
using GalteRo.Core;
using Xunit;

namespace GalteRo.Tests;

public class VpnTests
{
    const string Reality = "vless://11111111-2222-3333-4444-555555555555@main-entry.example:443?security=reality&sni=www.example.com&fp=firefox&pbk=PUB&sid=ab&flow=xtls-rprx-vision#Server%2010";
    const string TrojanWs = "trojan://p%40ss@tr.example:8443?type=ws&host=cdn.example&path=%2Fws#Server 9";
    const string Hysteria = "hy2://pass@hy.example:443?obfs=salamander&obfs-password=ob#Server 2";
    const string Tunnel = "vless://11111111-2222-3333-4444-555555555555@tun.example:443?security=tls&sni=tun.example#Везде на связи 1";

    /// <summary>
    /// Single throws unless the link yields exactly one node, so every use also checks that the
    /// link parses.
    /// </summary>
    static VpnNode Node(string link) => VpnParser.Parse(link).Single();

    [Fact]
    public void ParseReadsEachProtocolInNaturalOrder()
    {
        // The garbage line is skipped and the second copy of Reality is dropped, leaving three
        // nodes. They come back in natural order, so "Server 10" sorts after "Server 9" and not
        // before "Server 2" as a plain string sort would place it.
        var nodes = VpnParser.Parse(string.Join("\n", Reality, "garbage", TrojanWs, Hysteria, Reality));

        Assert.Equal(new[] { "Server 2", "Server 9", "Server 10" }, nodes.Select(n => n.Name));
        var hy = nodes[0];
        // The hy2 link names neither a transport nor a security, so quic and tls are values the
        // parser fills in for hysteria2.
        Assert.Equal(("hysteria2", "quic", "ob", "tls"), (hy.Proto, hy.Transport, hy.ObfsPassword, hy.Security));
        var trojan = nodes[1];
        // The trojan password is percent-decoded from p%40ss and kept in the Uuid field.
        Assert.Equal(("trojan", "p@ss", 8443, "ws", "cdn.example", "/ws"), (trojan.Proto, trojan.Uuid, trojan.Port, trojan.Transport, trojan.TransportHost, trojan.TransportPath));
        var vless = nodes[2];
        Assert.Equal(("vless", "reality", "www.example.com", "PUB", "ab", "xtls-rprx-vision"), (vless.Proto, vless.Security, vless.ServerName, vless.RealityPublicKey, vless.RealityShortId, vless.Flow));
    }

    [Fact]
    public void ParseDecodesWrappedBase64AndRefusesBodiesWithoutServers()
    {
        var encoded = Convert.ToBase64String(Encoding.UTF8.GetBytes(TrojanWs + "\n" + Hysteria));
        // A CRLF after 20 characters mimics line-wrapped base64, so the parser must drop line
        // breaks before decoding.
        var wrapped = encoded[..20] + "\r\n" + encoded[20..];

        Assert.Equal(new[] { "Server 2", "Server 9" }, VpnParser.Parse(wrapped).Select(n => n.Name));
        // Text with no links throws instead of returning an empty list.
        Assert.Throws<VpnException>(() => VpnParser.Parse("hello world"));
        // Neither line yields a node, so the whole body is refused even though both look like
        // links.
        Assert.Throws<VpnException>(() => VpnParser.Parse("ss://YWVzOnBhc3M@host.example:8388\nvless://not-a-uuid@host.example:443"));
    }

    [Fact]
    public void OutboundForGroupWritesEachProtocol()
    {
        var vless = VpnConfig.OutboundForGroup(Node(Reality));
        Assert.Equal("11111111-2222-3333-4444-555555555555", (string)vless["uuid"]!);
        Assert.Equal("xtls-rprx-vision", (string)vless["flow"]!);
        Assert.Equal("PUB", (string)vless["tls"]!["reality"]!["public_key"]!);
        Assert.Equal("firefox", (string)vless["tls"]!["utls"]!["fingerprint"]!);
        // Reality over plain TCP writes no transport object at all.
        Assert.Null(vless["transport"]);

        var trojan = VpnConfig.OutboundForGroup(Node(TrojanWs));
        // For websocket the host query value becomes the Host header, and the password goes under
        // "password" rather than "uuid".
        Assert.Equal(("trojan", "p@ss", "ws", "/ws", "cdn.example"), ((string)trojan["type"]!, (string)trojan["password"]!, (string)trojan["transport"]!["type"]!, (string)trojan["transport"]!["path"]!, (string)trojan["transport"]!["headers"]!["Host"]!));

        var hy = VpnConfig.OutboundForGroup(Node(Hysteria));
        // No sni is given, so the TLS server name falls back to the link's host.
        Assert.Equal(("hysteria2", "salamander", "ob", "hy.example"), ((string)hy["type"]!, (string)hy["obfs"]!["type"]!, (string)hy["obfs"]!["password"]!, (string)hy["tls"]!["server_name"]!));
        Assert.Null(hy["transport"]);

        // The extra parameter is URL-encoded JSON, which is parsed into a nested object under
        // transport.extra.
        var xhttp = VpnConfig.OutboundForGroup(Node("vless://11111111-2222-3333-4444-555555555555@x.example:443?security=tls&type=xhttp&mode=packet-up&extra=%7B%22xPaddingBytes%22%3A%22100-1000%22%7D"));
        Assert.Equal(("xhttp", "packet-up", "100-1000"), ((string)xhttp["transport"]!["type"]!, (string)xhttp["transport"]!["mode"]!, (string)xhttp["transport"]!["extra"]!["xPaddingBytes"]!));
        // The serviceName query key becomes service_name in the transport.
        var grpc = VpnConfig.OutboundForGroup(Node("trojan://p@g.example:443?type=grpc&serviceName=svc"));
        Assert.Equal("svc", (string)grpc["transport"]!["service_name"]!);
    }

    [Fact]
    public void OutboundForGroupRefusesWhatSingBoxCannotExpress()
    {
        // Each case is a link that parses, but OutboundForGroup refuses it. The three cases are an
        // encryption value, a kcp transport and an xhttp extra that is not valid JSON.
        Assert.Throws<VpnException>(() => VpnConfig.OutboundForGroup(Node("vless://11111111-2222-3333-4444-555555555555@e.example:443?encryption=mlkem768x25519plus")));
        Assert.Throws<VpnException>(() => VpnConfig.OutboundForGroup(Node("trojan://p@k.example:443?type=kcp")));
        Assert.Throws<VpnException>(() => VpnConfig.OutboundForGroup(Node("vless://11111111-2222-3333-4444-555555555555@x.example:443?type=xhttp&extra=%7Bbroken")));
    }

    static JsonArray Rules(JsonObject config) => config["route"]!["rules"]!.AsArray();

    [Fact]
    public void BuildSmartSendsRussianListsAndDirectDomainsDirect()
    {
        // The arguments are the node, the mode, the rule-set directory, the domains to send direct
        // and null for no service selection.
        var config = VpnConfig.Build(Node(Reality), VpnRoutingMode.Smart, "rules", new[] { "bank.example" }, null);

        var outbounds = config["outbounds"]!.AsArray();
        Assert.Equal(("proxy", "vless", "direct"), ((string)outbounds[0]!["tag"]!, (string)outbounds[0]!["type"]!, (string)outbounds[1]!["tag"]!));
        Assert.True((bool)config["inbounds"]![0]!["auto_route"]!);
        Assert.Equal("proxy", (string)config["route"]!["final"]!);
        // Smart mode loads two rule-set files from the given directory, in this order.
        Assert.Equal(new[] { Path.Combine("rules", "geosite-ru.srs"), Path.Combine("rules", "geoip-ru.srs") },
            config["route"]!["rule_set"]!.AsArray().Select(r => (string)r!["path"]!));
        Assert.Contains(Rules(config), r => r!["domain_suffix"]?[0]?.GetValue<string>() == "bank.example" && (string)r["outbound"]! == "direct");
        Assert.Contains(Rules(config), r => r!["rule_set"] != null && (string)r["outbound"]! == "direct");
    }

    [Fact]
    public void BuildFullSendsEverythingThroughProxy()
    {
        var config = VpnConfig.Build(Node(Reality), VpnRoutingMode.Full, "rules", new[] { "bank.example" }, null);

        Assert.Equal("proxy", (string)config["route"]!["final"]!);
        // Full mode adds no rule sets and ignores the direct domains, so final carries all
        // traffic.
        Assert.Empty(config["route"]!["rule_set"]!.AsArray());
        Assert.DoesNotContain(Rules(config), r => r!["domain_suffix"] != null || r["rule_set"] != null);
    }

    [Fact]
    public void BuildSelectiveSendsOnlyChosenServicesAndTelegramThroughProxy()
    {
        // A service selection switches to selective routing even in Smart mode. final becomes
        // direct, the Russian rule sets go, and the direct domains are left out.
        var config = VpnConfig.Build(Node(Reality), VpnRoutingMode.Smart, "rules", new[] { "bank.example" }, new[] { "youtube.com", "tg:" });

        Assert.Equal("direct", (string)config["route"]!["final"]!);
        Assert.Empty(config["route"]!["rule_set"]!.AsArray());
        // The "tg:" entry becomes a process-name rule, not a domain, which is why only youtube.com
        // stays in the domain list.
        Assert.Contains(Rules(config), r => r!["process_name"]?[0]?.GetValue<string>() == "Telegram.exe" && (string)r["outbound"]! == "proxy");
        var domains = Rules(config).Single(r => r!["domain_suffix"] != null)!;
        Assert.Equal(new[] { "youtube.com" }, domains["domain_suffix"]!.AsArray().Select(d => (string)d!));
        Assert.Equal("proxy", (string)domains["outbound"]!);
    }

    [Fact]
    public void AttachedBundleBecomesUrltestGroupWithTunnelFallback()
    {
        var tunnel = Node(Tunnel);
        Assert.True(VpnConfig.ViaDnsTunnel(tunnel));
        // "not a link" is dropped while the bundle is built, so only two children come back.
        var attached = WhitelistGroup.Attach(tunnel, new[] { TrojanWs, Hysteria, "not a link" });

        Assert.Equal(new[] { "Server 9", "Server 2" }, WhitelistGroup.Children(attached.WhitelistBundle).Select(n => n.Name));
        var outbounds = VpnConfig.Build(attached, VpnRoutingMode.Full, "rules", [], null)["outbounds"]!.AsArray();
        Assert.Equal(("urltest", "proxy"), ((string)outbounds[0]!["type"]!, (string)outbounds[0]!["tag"]!));
        // Children are tagged direct-wl-1, direct-wl-2 in bundle order, and the tunnel node itself
        // comes last as dns-fallback, so urltest can fall back to it.
        Assert.Equal(new[] { "direct-wl-1", "direct-wl-2", "dns-fallback" }, outbounds[0]!["outbounds"]!.AsArray().Select(t => (string)t!));
        Assert.Equal(("trojan", "hysteria2"), ((string)outbounds[1]!["type"]!, (string)outbounds[2]!["type"]!));
        Assert.Equal(("dns-fallback", "tun.example"), ((string)outbounds[3]!["tag"]!, (string)outbounds[3]!["server"]!));
        // The direct outbound follows the group's members, at index 4 here.
        Assert.Equal("direct", (string)outbounds[4]!["tag"]!);
    }

    [Fact]
    public void BundleIsRefusedOutsideTunnelAndWhenItDoesNotDecode()
    {
        var plain = Node(Reality);
        // A node that isn't reached via the DNS tunnel is returned unchanged, as the same
        // instance.
        Assert.Same(plain, WhitelistGroup.Attach(plain, new[] { TrojanWs }));
        var bundle = WhitelistGroup.Attach(Node(Tunnel), new[] { TrojanWs }).WhitelistBundle;
        // The bundle is placed as a wl_bundle query value on a non-tunnel link. Build must reject
        // it rather than trust the parameter.
        var forged = Node(Reality.Replace("#", "&wl_bundle=" + bundle + "#"));

        Assert.Throws<VpnException>(() => VpnConfig.Build(forged, VpnRoutingMode.Full, "rules", [], null));
        Assert.Throws<VpnException>(() => WhitelistGroup.Children("@@not base64@@"));
    }

    [Fact]
    public void SubscriptionDeviceAndModeTexts()
    {
        var own = new VpnSubscription(1, "me@example.com", true, null, null, true, false);
        Assert.Equal("me@example.com", own.Title);
        Assert.True(own.IsDesktopEligible);
        Assert.False((own with { IsRouter = true }).IsDesktopEligible);
        Assert.False((own with { HasConnectionLink = false }).IsDesktopEligible);
        // For a shared subscription the prefix is stripped from the email to form the title. If
        // nothing is left, the localized default title is used.
        Assert.Equal("Семья", (own with { Email = "👥 Семья", Shared = true }).Title);
        Assert.Equal(Localizer.Translate("VPN-подписка"), (own with { Email = "👥 ", Shared = true }).Title);

        // LastSeen is given in milliseconds here. The assert at 157 shows that the same instant in
        // seconds gives the same Detail text.
        var device = new VpnDevice(5, " ", "", "", 1700000000000, 0, "");
        // A blank name falls back to a numbered label built from the id, and an empty fingerprint
        // shows a dash.
        Assert.Equal(Localizer.Translate("Устройство №5"), device.DisplayName);
        Assert.Equal("Windows", (device with { Os = "Windows" }).DisplayName);
        Assert.Equal((device with { LastSeen = 1700000000 }).Detail, device.Detail);
        Assert.Equal(Localizer.Translate("ID устройства: ") + "—", device.FingerprintText);
        // With the first flag true the summary reports used and free slots against the limit. With
        // it false only the registered count is shown.
        Assert.Equal(Localizer.Translate("Занято 2 из 5 · свободно 3"), new VpnDeviceStatus(true, 5, 2, 3).Summary);
        Assert.Equal(Localizer.Translate("Зарегистрировано устройств: 2"), new VpnDeviceStatus(false, 5, 2, 3).Summary);

        // Wire and Parse round-trip each mode, and an unknown string parses to null.
        Assert.Equal(VpnRoutingMode.Smart, VpnRoutingModes.Parse(VpnRoutingMode.Smart.Wire()));
        Assert.Equal(VpnRoutingMode.Full, VpnRoutingModes.Parse(VpnRoutingMode.Full.Wire()));
        Assert.Null(VpnRoutingModes.Parse("other"));
        Assert.NotEqual(VpnRoutingMode.Smart.Title(), VpnRoutingMode.Full.Title());
    }
}
