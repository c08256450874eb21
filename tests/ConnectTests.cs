/*
 * Checks that ServerProfile validation refuses each bad field, and that Loopback keeps the TLS
 * name. Checks that the configuration built in proxy mode with a fallback and a compatibility
 * port, and in global mode with neither, has the expected inbounds, outbounds, routes and DNS
 * rules.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Obrevel;
using Xunit;

public class ServerProfileTests
{
    static ServerProfile Line()
    {
        // The primary line has no ServerName and the fallback has one, so both Loopback naming
        // paths are covered.
        return new ServerProfile { Transport = "hysteria2", Host = "edge.example", Port = 443, Password = "secret",
            Fallback = new ServerProfile { Transport = "naive", Host = "tcp.example", Port = 8443, Username = "u", Password = "p", ServerName = "cdn.example" } };
    }

    [Fact]
    public void ValidateAcceptsAGoodLineAndRefusesEachBadField()
    {
        Line().Validate();
        var bad = new List<Action<ServerProfile>> {
            s => s.Transport = "vmess", s => s.Host = " ", s => s.Password = "", s => s.Port = 0, s => s.Port = 65536, s => s.Fallback.Host = null };
        foreach (var change in bad)
        {
            var line = Line();
            change(line);
            Assert.Throws<Exception>(() => line.Validate());
        }
    }

    [Fact]
    public void LoopbackPointsAtTheRelayAndKeepsTheTlsName()
    {
        var line = Line();
        var local = line.Loopback(40001);
        Assert.Equal("127.0.0.1", local.Host);
        Assert.Equal(40001, local.Port);
        // The primary has no ServerName, so the TLS name comes from its original Host.
        Assert.Equal("edge.example", local.ServerName);
        Assert.Equal("secret", local.Password);
        Assert.Null(local.Fallback);
        // The original line keeps its host and fallback after Loopback.
        Assert.Equal("edge.example", line.Host);
        Assert.NotNull(line.Fallback);
        var tcp = line.Fallback.Loopback(40002);
        // The fallback's own ServerName is kept over its host.
        Assert.Equal("cdn.example", tcp.ServerName);
        Assert.Equal("u", tcp.Username);
    }
}

public class ConfigBuilderTests
{
    static Dictionary<string, object> Build(string mode, bool fallback, params int[] split)
    {
        var server = new ServerProfile { Transport = "hysteria2", Host = "127.0.0.1", Port = 40001, Password = "line", ServerName = "edge.example" };
        if (fallback) server.Fallback = new ServerProfile { Transport = "naive", Host = "127.0.0.1", Port = 40002, Username = "u", Password = "p", ServerName = "tcp.example" };
        // Fixed values: mixed port 20001, API port 20002 and secret "api-secret". The split ports
        // become the compatibility inbounds.
        var text = ConfigBuilder.BuildWithCompatibility(server, mode, @"C:\Obrevel", 20001, 20002, "api-secret", split);
        return Json.Serializer.Deserialize<Dictionary<string, object>>(text);
    }

    static IEnumerable<Dictionary<string, object>> Items(object list) { return ((IEnumerable)list).Cast<Dictionary<string, object>>(); }
    /// <summary>
    /// Single throws if a tag is missing or repeated, so every lookup also checks that the tag is
    /// unique.
    /// </summary>
    static Dictionary<string, object> Tagged(object list, string tag) { return Items(list).Single(item => (string)item["tag"] == tag); }

    [Fact]
    public void ProxyModeSendsChinaDirectThroughTheLocalRuleSets()
    {
        var config = Build("proxy", true, 7890);
        Assert.Equal("warn", ((Dictionary<string, object>)config["log"])["level"]);
        var tun = Tagged(config["inbounds"], "tun-in");
        Assert.Equal("Obrevel", tun["interface_name"]);
        Assert.Equal(true, tun["auto_route"]);
        var mixed = Tagged(config["inbounds"], "mixed-in");
        Assert.Equal(20001, mixed["listen_port"]);
        var user = Items(mixed["users"]).Single();
        Assert.Equal("obrevel", user["username"]);
        Assert.Equal("api-secret", user["password"]);
        var compat = Tagged(config["inbounds"], "compat-7890");
        Assert.Equal("127.0.0.1", compat["listen"]);
        // Compatibility inbounds listen only on loopback and carry no users.
        Assert.False(compat.ContainsKey("users"));

        var primary = Tagged(config["outbounds"], "primary");
        Assert.Equal("hysteria2", primary["type"]);
        Assert.Equal("edge.example", ((Dictionary<string, object>)primary["tls"])["server_name"]);
        var fallback = Tagged(config["outbounds"], "fallback");
        Assert.Equal("naive", fallback["type"]);
        Assert.Equal("u", fallback["username"]);
        // The selector lists primary, then fallback.
        Assert.Equal(new object[] { "primary", "fallback" }, (IEnumerable)Tagged(config["outbounds"], "proxy")["outbounds"]);
        Tagged(config["outbounds"], "direct");

        var route = (Dictionary<string, object>)config["route"];
        Assert.Equal("proxy", route["final"]);
        Assert.Equal(Path.Combine(@"C:\Obrevel", "rules", "geoip-cn.srs"), Tagged(route["rule_set"], "geoip-cn")["path"]);
        Assert.Equal(Path.Combine(@"C:\Obrevel", "rules", "geosite-cn.srs"), Tagged(route["rule_set"], "geosite-cn")["path"]);
        // The China rule sets and the agent process rule both route direct.
        Assert.Contains(Items(route["rules"]), rule => rule.ContainsKey("rule_set") && (string)rule["outbound"] == "direct");
        Assert.Contains(Items(route["rules"]), rule => rule.ContainsKey("process_name") && (string)rule["outbound"] == "direct");
        var clash = (Dictionary<string, object>)((Dictionary<string, object>)config["experimental"])["clash_api"];
        Assert.Equal("127.0.0.1:20002", clash["external_controller"]);
        Assert.Equal("api-secret", clash["secret"]);
    }

    [Fact]
    public void GlobalModeWithoutFallbackSendsTheRestToTheProxy()
    {
        var config = Build("global", false);
        // Two inbounds, tun and mixed, because no compatibility ports were passed.
        Assert.Equal(2, Items(config["inbounds"]).Count());
        Assert.DoesNotContain(Items(config["outbounds"]), outbound => (string)outbound["tag"] == "fallback");
        Assert.Equal(new object[] { "primary" }, (IEnumerable)Tagged(config["outbounds"], "proxy")["outbounds"]);
        var route = (Dictionary<string, object>)config["route"];
        Assert.False(route.ContainsKey("rule_set"));
        Assert.DoesNotContain(Items(route["rules"]), rule => rule.ContainsKey("rule_set"));
        Assert.Equal("proxy", route["final"]);
        // Global mode adds no DNS rules, so every name falls to the remote resolver.
        Assert.Empty(Items(((Dictionary<string, object>)config["dns"])["rules"]));
    }
}
