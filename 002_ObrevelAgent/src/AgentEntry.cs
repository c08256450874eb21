/*
 * Runs a single background agent process and gives the client a proxy object that drives it over a
 * named pipe. The entry point can first retire an idle agent when started with an elevate flag,
 * then holds a session-local mutex so only one agent host runs. NetworkCore asks the agent for its
 * status, and if that call fails it starts the agent executable from the client folder. If the
 * client is admin and the agent is not, it restarts the agent. Its methods forward commands such
 * as attach, connect and speed test to the agent and cache the returned AgentState in Snapshot,
 * and an epoch counter keeps a slower status refresh from overwriting a newer result.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace Obrevel
{
    public static class AgentMain
    {
        public static int Main(string[] args)
        {
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            try
            {
                // With exactly one "--elevate" argument, exit code 2 means the idle agent could
                // not be retired and 1 means the attempt threw; the host does not start in either
                // case.
                if (args.Length == 1 && args[0] == "--elevate" && !AgentElevation.RetireIdleAgent()) return 2;
            }
            catch { return 1; }
            bool owner;
            // The mutex name is built from the pipe name, so a second launch in the same session
            // gets owner false and exits with 0 instead of competing for the pipe.
            using (var once = new Mutex(true, @"Local\" + AgentPipe.Name, out owner))
            {
                if (!owner) return 0;
                try
                {
                    using (var app = new AgentHost(null))
                        app.Run();
                    return 0;
                }
                catch { return 1; }
                finally { once.ReleaseMutex(); }
            }
        }
    }

    public sealed class NetworkCore : IDisposable
    {
        private readonly string basePath;
        /// <summary>
        /// Attach, Restore and PrepareConnection increment this; Refresh compares it to tell
        /// whether its own result has gone stale.
        /// </summary>
        private int snapshotEpoch;
        public NetworkCore(string path, Storage unused) { basePath = path; EnsureAgent(); }

        private void EnsureAgent()
        {
            try { Snapshot = AgentPipe.Call<AgentState>("status", null, 500); }
            catch
            {
                // The output streams are redirected and stdin is closed right after start, so the
                // agent gets no console of its own and nothing is held open to it.
                var p = Process.Start(new ProcessStartInfo(Path.Combine(basePath, "Obrevel.Agent.exe"))
                { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = basePath, RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true });
                p.StandardInput.Close(); p.Dispose();
                // Polls up to 30 times with a 300 ms call timeout and a 100 ms pause after each
                // failure, so roughly 12 seconds at most before giving up with an exception.
                for (int i = 0; i < 30; i++)
                {
                    try { Snapshot = AgentPipe.Call<AgentState>("status", null, 300); break; }
                    catch { System.Threading.Thread.Sleep(100); }
                }
                if (Snapshot == null) throw new Exception("连接服务未能启动，请完整解压客户端后重试。");
            }
            // An admin client that finds a non-admin agent, neither connected nor busy, asks it to
            // shut down, waits 400 ms and recurses, so a new agent is started from this process.
            if (IsAdmin && !Snapshot.Admin && !Snapshot.Connected && !Snapshot.Busy && AgentPipe.Call<bool>("idle-shutdown", null, 4000))
            {
                System.Threading.Thread.Sleep(400);
                Snapshot = null;
                EnsureAgent();
            }
        }
        public AgentState Snapshot { get; private set; }
        public bool Connected { get { return Snapshot != null && Snapshot.Connected; } }
        public bool Alive { get { return Snapshot != null && Snapshot.Alive; } }
        /// <summary>
        /// With no snapshot this gives zero ticks, which is DateTime.MinValue.
        /// </summary>
        public DateTime ConnectedAt { get { return new DateTime(Snapshot == null ? 0L : Snapshot.ConnectedTicks); } }
        public string CorePath { get { return Path.Combine(basePath, "core", "sing-box.exe"); } }
        public static bool IsAdmin { get { return LocalNetworkCore.IsAdmin; } }
        public static int CheckConfig(string exe, string config) { return LocalNetworkCore.CheckConfig(exe, config); }
        public async Task Refresh()
        {
            // Example: epoch 3 is captured, Attach raises it to 4 while this status call is in
            // flight, so the older status is discarded.
            int epoch = snapshotEpoch;
            var state = await Task.Run(() => AgentPipe.Call<AgentState>("status", null, 4000));
            if (epoch == snapshotEpoch) Snapshot = state;
        }
        public async Task Attach(LoginResult login)
        {
            snapshotEpoch++;
            Snapshot = await Task.Run(() => AgentPipe.Call<AgentState>("attach", login, 35000));
        }
        public async Task Restore()
        {
            snapshotEpoch++;
            Snapshot = await Task.Run(() => AgentPipe.Call<AgentState>("restore", null, 55000));
        }
        public async Task PrepareConnection(System.Threading.CancellationToken token)
        {
            var conflict = NetworkChecks.ConflictingVpn();
            if (!string.IsNullOrEmpty(conflict))
                throw new IOException("检测到 " + conflict + " 正在接管网络，请先断开它，再连接蜡笔小新VPN。");
            snapshotEpoch++;
            Snapshot = await Task.Run(() => AgentElevation.Ensure(basePath, token));
            token.ThrowIfCancellationRequested();
            // Ensure may return a state without a token; one restore is tried before failing with
            // a request to log in again.
            if (string.IsNullOrEmpty(Snapshot.Token)) await Restore();
            token.ThrowIfCancellationRequested();
            if (string.IsNullOrEmpty(Snapshot.Token)) throw new IOException("登录已失效，请重新登录。");
        }
        public async Task Connect(ServerProfile ignored, string mode, System.Threading.CancellationToken token)
        {
            // On cancellation a separate "cancel" command is sent on a worker thread, so the agent
            // stops the pending connect; errors from that call are ignored.
            using (token.Register(delegate { Task.Run(delegate { try { AgentPipe.Call<object>("cancel", null, 45000); } catch { } }); }))
                Snapshot = await Task.Run(() => AgentPipe.Call<AgentState>("connect", mode, 55000));
        }
        public void Disconnect() { Snapshot = AgentPipe.Call<AgentState>("disconnect", null, 45000); }
        public void Logout() { Snapshot = AgentPipe.Call<AgentState>("logout", null, 35000); }
        public void Shutdown() { try { AgentPipe.Call<object>("shutdown", null, 35000); } catch { } }
        /// <summary>
        /// The path and token arguments are not used; every call fetches "stats".
        /// </summary>
        public Task<Dictionary<string, object>> Api(string path, System.Threading.CancellationToken token)
        {
            return Task.Run(() => AgentPipe.Call<Dictionary<string, object>>("stats", null, 4000));
        }
        public HttpClient ProxyClient(int timeout)
        {
            // Needs a non-null Snapshot; the proxy is on loopback at the agent's port, with a
            // fixed user name and the secret taken from the snapshot.
            var proxy = new WebProxy("http://127.0.0.1:" + Snapshot.ProxyPort) { Credentials = new System.Net.NetworkCredential("obrevel", Snapshot.ProxySecret) };
            var client = new HttpClient(new HttpClientHandler { Proxy = proxy, UseProxy = true });
            client.Timeout = TimeSpan.FromSeconds(timeout);
            return client;
        }
        /// <summary>
        /// Starts a test, then polls every 250 ms and passes interim text to progress. It returns
        /// the final text once Done is set, throws on Failed with the agent's error or a default
        /// message, and sends "speed-cancel" on exit if the token was cancelled.
        /// </summary>
        public async Task<string> Speed(System.Threading.CancellationToken token, Action<string> progress)
        {
            await Task.Run(delegate { return AgentPipe.Call<object>("speed-start", null, 4000); });
            try
            {
                while (true)
                {
                    token.ThrowIfCancellationRequested();
                    var status = await Task.Run(delegate { return AgentPipe.Call<Dictionary<string, object>>("speed-status", null, 4000); });
                    if (Convert.ToBoolean(status["Failed"])) throw new Exception(status.ContainsKey("Error") && !string.IsNullOrEmpty(Convert.ToString(status["Error"])) ? Convert.ToString(status["Error"]) : "测速已取消或超时。");
                    if (Convert.ToBoolean(status["Done"])) return Convert.ToString(status["Text"]);
                    progress(Convert.ToString(status["Text"]));
                    await Task.Delay(250, token);
                }
            }
            finally { if (token.IsCancellationRequested) AgentPipe.Call<object>("speed-cancel", null, 4000); }
        }
        public void Dispose() { }
    }
}
