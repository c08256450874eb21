/*
 * Starts and supervises an external network core process for one server profile, and tears it down
 * again. Connect checks the prerequisites, picks loopback ports and a secret, and starts local
 * download relays toward the server. It then writes and validates a JSON config, launches the core
 * and polls its local API until it answers. Next it establishes a transport, verifies the device
 * route and every compatibility proxy port against one exit IP, and only then sets Connected.
 * Disconnect clears all of this state and runs before each Connect, after any failed Connect, and
 * from Dispose.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Security.Principal;
namespace Obrevel {
public sealed class LocalNetworkCore:IDisposable {
    readonly string basePath;
    readonly Storage storage;
    Process process;
    OwnedJob job;
    string configFile;
    /// <summary>
    /// Used twice: as the bearer token for the core's API in Api, and as the password for the mixed
    /// proxy in ProxyClient.
    /// </summary>
    string secret;
    int mixedPort;
    int apiPort;
    DownloadRelay relay;
    DownloadRelay fallbackRelay;
    /// <summary>
    /// Shared by the main relay and the fallback relay, which are both constructed with it.
    /// </summary>
    public readonly DownloadBudget Budget=new DownloadBudget();
    public bool Connected {get;private set;}
    public DateTime ConnectedAt {get;private set;}
    public string CorePath {get {return Path.Combine(basePath,"core","sing-box.exe");}}
    /// <summary>
    /// Returns false instead of throwing if the process object can no longer be queried.
    /// </summary>
    public bool Alive {get {try {return process!=null&&!process.HasExited;} catch {return false;}}}
    public static bool IsAdmin {get {return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);}}
    public LocalNetworkCore(string path,Storage store) {
        basePath=path;
        storage=store;
    }
    public string ActiveTransport {get;private set;}
    /// <summary>
    /// Binds port 0 on loopback so the OS picks a free port, then releases it. The port is only
    /// held while the listener runs.
    /// </summary>
    static int FreePort() {
        var l=new TcpListener(IPAddress.Loopback,0);
        l.Start();
        int port=((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }
    public async Task Connect(ServerProfile server,string mode,CancellationToken token) {
        if(!File.Exists(CorePath)) throw new Exception("网络核心缺失，请完整解压客户端文件夹。");
        if(!IsAdmin) throw new Exception("连接服务尚未取得管理员权限，请重新点击连接并允许 Windows 权限请求。");
        if(server==null) throw new Exception("线路尚未开通，请联系管理员。");
        // Clears any earlier session's process, relays and config file before the new session's
        // fields are assigned.
        Disconnect();
        server.Validate();
        string conflict=NetworkChecks.ConflictingVpn();
        if(conflict!=null) throw new Exception("检测到 "+conflict+" 仍在接管网络。请先在原 VPN 中断开，再连接 Obrevel。");
        if(mode=="proxy"&&(!File.Exists(Path.Combine(basePath,"rules","geoip-cn.srs"))||!File.Exists(Path.Combine(basePath,"rules","geosite-cn.srs")))) {
            throw new Exception("大陆分流规则缺失，请完整解压客户端。");
        }
        mixedPort=FreePort();
        // The first listener is already stopped, so the OS may return the same port again; the
        // loop retries until the two ports differ.
        do {apiPort=FreePort();} while(apiPort==mixedPort);
        secret=Passwords.Salt().Replace("/","_").Replace("+","-");
        // A fresh file name per connection; Disconnect deletes it.
        configFile=Path.Combine(storage.Runtime,"obrevel-"+Guid.NewGuid().ToString("N")+".json");
        try {
            relay=new DownloadRelay(Budget);
            await relay.Start(server.Host,server.Port);
            token.ThrowIfCancellationRequested();
            // The config is built from a profile aimed at the relay's loopback port, so the core
            // reaches the server only through the relay.
            var runtimeServer=server.Loopback(relay.Port);
            if(server.Fallback!=null) {
                fallbackRelay=new DownloadRelay(Budget);
                await fallbackRelay.Start(server.Fallback.Host,server.Fallback.Port);
                runtimeServer.Fallback=server.Fallback.Loopback(fallbackRelay.Port);
            }
            int[] compatibilityPorts=ProxyCompatibility.VacantPorts(mixedPort,apiPort);
            File.WriteAllText(configFile,ConfigBuilder.BuildWithCompatibility(runtimeServer,mode,basePath,mixedPort,apiPort,secret,compatibilityPorts),new UTF8Encoding(false));
            // A non-zero result covers both a rejected config and the -1 that CheckConfig returns
            // on timeout.
            if(await Task.Run(()=>CheckConfig(CorePath,configFile))!=0) throw new Exception("线路校验未通过，请联系管理员检查服务配置。");
            token.ThrowIfCancellationRequested();
            var start=new ProcessStartInfo(CorePath,"run -c \""+configFile+"\"") {UseShellExecute=false,CreateNoWindow=true,WorkingDirectory=Path.GetDirectoryName(CorePath),RedirectStandardError=true,RedirectStandardOutput=true};
            NetworkLog.Write("connect.start."+mode);
            NetworkLog.Write(NetworkLog.ProxyWarning().StartsWith("!")?"environment.external-loopback-proxy":"environment.system-route");
            process=new Process {StartInfo=start};
            process.OutputDataReceived+=(s,e)=>NetworkLog.CoreLine(e.Data);
            process.ErrorDataReceived+=(s,e)=>NetworkLog.CoreLine(e.Data);
            process.Start();
            job=new OwnedJob(process);
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            bool ready=false;
            // Polls up to 25 times at 200 ms, about 5 seconds. An HTTP error means the API is not
            // listening yet. A timeout is retried unless the caller's token was cancelled.
            for(int i=0;i<25;i++) {
                await Task.Delay(200,token);
                if(!Alive) throw new Exception("网络核心未能启动。可能存在虚拟网卡、端口或其他 VPN 冲突，请运行连接诊断。");
                try {await Api("/version",token);ready=true;break;}
                catch(HttpRequestException) {}
                catch(TaskCanceledException) {token.ThrowIfCancellationRequested();}
            }
            if(!ready) throw new Exception("网络核心启动超时，请重试。");
            // A fallback selector is passed only when the profile has a fallback; UsedFallback
            // then decides which transport name is reported.
            var establish=await TransportChecks.Establish(ProxyClient,server.Fallback==null?(Func<Task>)null:()=>TransportChecks.SelectFallback(apiPort,secret,token),token);
            ActiveTransport=establish.UsedFallback?server.Fallback.Transport:server.Transport;
            NetworkChecks.FlushDns();
            await NetworkChecks.VerifyDevicePath(basePath,storage.Runtime,establish.ExitIp,token);
            // Each compatibility port is probed by a direct client through that port. Its exit IP
            // must match the one from Establish, or Connect fails.
            foreach(int port in compatibilityPorts) {
                using(var h=new HttpClientHandler()) {
                    h.UseProxy=true;h.Proxy=new WebProxy("http://127.0.0.1:"+port);
                    using(var http=new HttpClient(h) {Timeout=TimeSpan.FromSeconds(4)}) {
                        using(var response=await http.GetAsync(NetworkChecks.TraceUrl,token)) {
                            response.EnsureSuccessStatusCode();
                            string body=await response.Content.ReadAsStringAsync();
                            if(NetworkChecks.ExitIp(body)!=establish.ExitIp) throw new IOException("兼容代理出口验证失败，请运行连接诊断。");
                        }
                    }
                }
                NetworkLog.Write("compatibility.ready."+port);
            }
            // A final liveness check, because the core may exit during the verification steps.
            if(!Alive) throw new Exception("网络核心已退出。");
            ConnectedAt=DateTime.Now;Connected=true;
            NetworkLog.Write("connect.verified."+ActiveTransport);
        } catch(Exception ex) {
            NetworkLog.Write("connect.failed."+ex.GetType().Name);
            Disconnect();
            throw;
        }
    }
    /// <summary>
    /// Runs the core in check mode. Both output streams are read and discarded so that the child
    /// cannot stall on a full pipe. After 10 seconds the child is killed and -1 is returned.
    /// </summary>
    public static int CheckConfig(string exe,string config) {
        var start=new ProcessStartInfo(exe,"check -c \""+config+"\"") {UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true};
        using(var p=Process.Start(start)) {
            p.OutputDataReceived+=(s,e)=>{};p.ErrorDataReceived+=(s,e)=>{};p.BeginOutputReadLine();p.BeginErrorReadLine();
            if(!p.WaitForExit(10000)) {p.Kill();return -1;}
            return p.ExitCode;
        }
    }
    /// <summary>
    /// The caller owns and disposes the returned client; timeout is in seconds. Meaningful only
    /// after Connect has set mixedPort and secret.
    /// </summary>
    public HttpClient ProxyClient(int timeout) {
        var proxy=new WebProxy("http://127.0.0.1:"+mixedPort) {
            Credentials=new NetworkCredential("obrevel",secret)
        };
        var handler=new HttpClientHandler {Proxy=proxy,UseProxy=true};
        return new HttpClient(handler) {Timeout=TimeSpan.FromSeconds(timeout)};
    }
    public int MixedPort {get{return mixedPort;}}
    public string ProxySecret {get{return secret;}}
    /// <summary>
    /// Talks to the core's API on apiPort with a 2 second timeout and no proxy. A non-success
    /// status throws HttpRequestException, which the startup loop treats as not ready yet. The body
    /// is parsed as a JSON object.
    /// </summary>
    public async Task<Dictionary<string,object>> Api(string path,CancellationToken token) {
        using(var handler=new HttpClientHandler {UseProxy=false})
        using(var http=new HttpClient(handler) {Timeout=TimeSpan.FromSeconds(2)}) {
            http.DefaultRequestHeaders.Authorization=new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer",secret);
            using(var response=await http.GetAsync("http://127.0.0.1:"+apiPort+path,token)) {
                response.EnsureSuccessStatusCode();
                return Json.Serializer.Deserialize<Dictionary<string,object>>(await response.Content.ReadAsStringAsync());
            }
        }
    }
    /// <summary>
    /// Safe to call repeatedly, because every resource is released and its field nulled. The DNS
    /// flush and log entry run only if a process existed.
    /// </summary>
    public void Disconnect() {
        bool wasRunning=process!=null;
        Connected=false;ActiveTransport=null;
        if(job!=null) {job.Dispose();job=null;}
        if(process!=null) {
            // Errors from killing an already exiting process are ignored. The wait is capped at 3
            // seconds before disposal.
            try {if(!process.HasExited) {process.Kill();process.WaitForExit(3000);}} catch {}
            process.Dispose();process=null;
        }
        // A failed delete is ignored, but the field is still cleared.
        if(configFile!=null) {try {File.Delete(configFile);}catch{}configFile=null;}
        if(relay!=null) {relay.Dispose();relay=null;}
        if(fallbackRelay!=null) {fallbackRelay.Dispose();fallbackRelay=null;}
        if(wasRunning) {NetworkChecks.FlushDns();NetworkLog.Write("disconnect.complete");}
    }
    public async Task<string> Speed(CancellationToken token,Action<string> progress) {
        // Requires both the Connected flag and a live process, since the core can exit after a
        // connection was verified.
        if(!Connected||!Alive) throw new Exception("请先连接服务器，再测试实际代理速度。");
        // A 40 second timeout is used here, longer than the checks during Connect.
        using(var http=ProxyClient(40)) return await NetworkChecks.MeasureSpeed(http,token,progress);
    }
    public void Dispose() {Disconnect();}
}
}
