/*
 * Describes one server line with an optional fallback. Validate checks it recursively, and
 * Loopback copies it to point at a local port.
 */
using System;

namespace Obrevel {
public sealed class ServerProfile {
    public string Transport {get;set;}
    public string Host {get;set;}
    public int Port {get;set;}
    public string Username {get;set;}
    public string Password {get;set;}
    public string ServerName {get;set;}
    public ServerProfile Fallback {get;set;}
    public void Validate() {
        // Only hysteria2 and naive are accepted. The fallback is checked by the same rules.
        if(Transport!="hysteria2"&&Transport!="naive") throw new Exception("线路协议不受支持，请更新客户端。");
        if(string.IsNullOrWhiteSpace(Host)||string.IsNullOrEmpty(Password)) throw new Exception("线路配置不完整，请联系管理员。");
        if(Port<1||Port>65535) throw new Exception("线路端口无效，请联系管理员。");
        if(Fallback!=null) Fallback.Validate();
    }
    public ServerProfile Loopback(int port) {
        // The TLS name keeps the original host when none is set. The copy has no Fallback, and the
        // original is not changed.
        return new ServerProfile {Transport=Transport,Host="127.0.0.1",Port=port,Username=Username,Password=Password,ServerName=string.IsNullOrEmpty(ServerName)?Host:ServerName};
    }
}
}
