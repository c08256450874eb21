using System.Collections.Generic;
using System.IO;

namespace Obrevel {
// Writes the sing-box (1.13) configuration for one connection.
public static class ConfigBuilder {
    public static string BuildWithCompatibility(ServerProfile server,string mode,string basePath,int mixedPort,int apiPort,string secret,int[] compatibilityPorts) {
        var inbounds=new List<object> {
            Json.Obj("type","tun","tag","tun-in","interface_name","Obrevel","address",new[]{"172.19.0.1/30"},"auto_route",true,"strict_route",true),
            Json.Obj("type","mixed","tag","mixed-in","listen","127.0.0.1","listen_port",mixedPort,"users",new[]{Json.Obj("username","obrevel","password",secret)})
        };
        // Each port gets its own tag, for example "compat-7890", and has no users.
        foreach(int port in compatibilityPorts) inbounds.Add(Json.Obj("type","mixed","tag","compat-"+port,"listen","127.0.0.1","listen_port",port));
        var outbounds=new List<object> {Outbound(server,"primary")};
        var choices=new List<string> {"primary"};
        // The selector always defaults to primary. Fallback is listed only when the profile has
        // one.
        if(server.Fallback!=null) {outbounds.Add(Outbound(server.Fallback,"fallback"));choices.Add("fallback");}
        outbounds.Add(Json.Obj("type","selector","tag","proxy","outbounds",choices,"default","primary"));
        outbounds.Add(Json.Obj("type","direct","tag","direct"));
        var rules=new List<object> {
            Json.Obj("action","sniff"),
            Json.Obj("protocol","dns","action","hijack-dns"),
            Json.Obj("inbound","tun-in","process_name",new[]{"Obrevel.Agent.exe"},"outbound","direct"),
            Json.Obj("ip_is_private",true,"outbound","direct")
        };
        var dnsRules=new List<object>();
        var route=Json.Obj("rules",rules,"final","proxy","auto_detect_interface",true,"default_domain_resolver","local");
        // Only the exact mode "proxy" adds the China rule sets. Any other string, such as
        // "global", sends everything not matched above to the final "proxy" outbound.
        if(mode=="proxy") {
            rules.Add(Json.Obj("rule_set",new[]{"geoip-cn","geosite-cn"},"outbound","direct"));
            route["rule_set"]=new[]{RuleSet("geoip-cn",basePath),RuleSet("geosite-cn",basePath)};
            dnsRules.Add(Json.Obj("rule_set","geosite-cn","server","local"));
        }
        // Names resolve through DNS over HTTPS via the proxy, IPv4 only. In proxy mode, geosite-cn
        // domains resolve with the local resolver instead.
        var dns=Json.Obj("servers",new[]{Json.Obj("type","https","tag","remote","server","1.1.1.1","detour","proxy"),Json.Obj("type","local","tag","local")},
            "rules",dnsRules,"final","remote","strategy","ipv4_only");
        return Json.Serializer.Serialize(Json.Obj("log",Json.Obj("level","warn"),"dns",dns,"inbounds",inbounds,"outbounds",outbounds,"route",route,
            "experimental",Json.Obj("clash_api",Json.Obj("external_controller","127.0.0.1:"+apiPort,"secret",secret))));
    }
    static Dictionary<string,object> Outbound(ServerProfile server,string tag) {
        var outbound=Json.Obj("type",server.Transport,"tag",tag,"server",server.Host,"server_port",server.Port,"password",server.Password,
            "tls",Json.Obj("enabled",true,"server_name",string.IsNullOrEmpty(server.ServerName)?server.Host:server.ServerName));
        if(server.Transport=="naive") outbound["username"]=server.Username;
        return outbound;
    }
    static Dictionary<string,object> RuleSet(string tag,string basePath) {
        // For example, basePath C:\Obrevel with tag geoip-cn gives C:\Obrevel\rules\geoip-cn.srs.
        return Json.Obj("type","local","tag",tag,"format","binary","path",Path.Combine(basePath,"rules",tag+".srs"));
    }
}
}
