/*
 * Runs a background agent that accepts one JSON command per named-pipe connection and uses it to
 * drive a local network core and a remote control service. Listen accepts connections and hands
 * each one to Serve, which reads one frame, dispatches it through Handle and writes back a Result
 * or Error frame. Commands that change login, profile or connection state run one at a time under
 * the changes semaphore, while status, stats and speed-test commands bypass it. The Events and
 * Watch background loops compare the generation counter so that work started under an old login is
 * dropped after sign-out or re-login. Run blocks until finished is set.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;

namespace Obrevel {
    public sealed class AgentHost : IDisposable {
        private readonly LocalNetworkCore core;
        /// <summary>
        /// Serializes the commands that replace api, login or profile, along with Revoke and
        /// Watch's profile apply; a capacity of 1 makes it a mutex that can be awaited.
        /// </summary>
        private readonly SemaphoreSlim changes = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Lets Run return when it is signalled, either by CloseAfterResponse after a shutdown
        /// command or by Listen when accepting fails outside shutdown.
        /// </summary>
        private readonly ManualResetEvent finished = new ManualResetEvent(false);
        private ControlApi api;
        private LoginResult login;
        private ManagedProfile profile;
        private bool shutting, busy;
        private CancellationTokenSource connectCancel;
        /// <summary>
        /// generation is bumped on every login change or sign-out so background loops can tell
        /// their captured value is stale; applied holds the revision of the last applied device
        /// policy, with 0 meaning none.
        /// </summary>
        private int generation, applied;
        private Task<string> speed;
        private CancellationTokenSource speedCancel;
        private string mode = "proxy", message = "", progress;
        private readonly string address;
        private readonly LoginVault vault;
        /// <summary>
        /// Time of the last successful heartbeat or login; Watch treats more than 90 seconds
        /// without one, while requests keep failing, as a revoked session.
        /// </summary>
        private DateTime healthy = DateTime.UtcNow;

        public AgentHost(string serviceAddress = null) {
            address = serviceAddress ?? ControlApi.EmbeddedAddress();
            Storage storage = new Storage(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Obrevel"));
            core = new LocalNetworkCore(AppDomain.CurrentDomain.BaseDirectory, storage);
            vault = new LoginVault(storage.Folder, address);
        }

        public void Run() {
            // Both loops run unawaited; Observe only keeps their faults from going unobserved, so
            // Run can only exit through the finished event.
            Observe(Listen());
            Observe(Watch());
            finished.WaitOne();
        }

        private static void Observe(Task t) {
            // Reading Exception marks the fault as observed; the continuation runs only for
            // faulted tasks.
            t.ContinueWith(delegate(Task x) { var ignored = x.Exception; },
                TaskContinuationOptions.OnlyOnFaulted);
        }

        private async Task Listen() {
            try {
                while (!shutting) {
                    // Each pipe instance gets a fresh security descriptor that drops inherited
                    // rules and grants access only to the current user and LocalSystem.
                    PipeSecurity security = new PipeSecurity();
                    security.SetAccessRuleProtection(true, false);
                    security.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().User, PipeAccessRights.FullControl, AccessControlType.Allow));
                    security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
                    // Up to 32 instances of the same pipe name can exist, because each connected
                    // instance is handed off and a new one is created for the next client.
                    NamedPipeServerStream pipe = new NamedPipeServerStream(AgentPipe.Name, PipeDirection.InOut, 32, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 8192, 8192, security);
                    try {
                        await Task.Factory.FromAsync(pipe.BeginWaitForConnection, pipe.EndWaitForConnection, null);
                    } catch {
                        // The instance is disposed here because Serve never receives it; the
                        // rethrow ends the loop through the outer catch.
                        pipe.Dispose();
                        throw;
                    }
                    // Serving runs on the thread pool so the loop can create the next instance and
                    // wait again at once.
                    Observe(Task.Run(() => Serve(pipe)));
                }
            } catch {
                // A failure during shutdown is expected; any other failure stops the agent, since
                // no further clients could connect.
                if (!shutting) finished.Set();
            }
        }

        private async Task Serve(NamedPipeServerStream pipe) {
            // Disposing the pipe after 60 seconds breaks a stalled read or write, which bounds how
            // long one client can hold a connection; the timer fires once.
            Timer watchdog = new Timer(delegate {
                try { pipe.Dispose(); } catch { }
            }, null, 60000, Timeout.Infinite);
            try {
                // Each connection carries exactly one request frame with Command and Data keys; a
                // missing key throws and is reported back as an Error frame.
                Dictionary<string, object> request = Json.Serializer.Deserialize<Dictionary<string, object>>(AgentPipe.ReadFrame(pipe));
                object result = await Handle(Convert.ToString(request["Command"]), request["Data"]);
                AgentPipe.WriteFrame(pipe, Json.Obj("Result", result));
            } catch (Exception exception) {
                // The error reply is best-effort; if the client has already gone, the write
                // failure is swallowed.
                try { AgentPipe.WriteFrame(pipe, Json.Obj("Error", exception.Message)); } catch { }
            } finally {
                // KeepAlive keeps the timer reachable until this point so it cannot be collected
                // while the request is still being handled.
                GC.KeepAlive(watchdog);
                watchdog.Dispose();
                pipe.Dispose();
            }
        }

        /// <summary>
        /// Snapshot returned by most commands; Connected requires the core to be both connected and
        /// alive, while Alive is also reported on its own.
        /// </summary>
        private AgentState State() {
            return new AgentState {
                Protocol = 1,
                Pid = Process.GetCurrentProcess().Id,
                Connected = core.Connected && core.Alive,
                Alive = core.Alive,
                Busy = busy,
                Admin = LocalNetworkCore.IsAdmin,
                Token = login == null ? null : login.Token,
                Username = login == null ? null : login.Username,
                Mode = mode,
                Message = message,
                ConnectedTicks = core.ConnectedAt.Ticks,
                Profile = profile,
                ProxyPort = core.MixedPort,
                ProxySecret = core.ProxySecret,
                AppliedRevision = applied,
                DownloadMbps = core.Budget.Mbps,
                ActiveTransport = core.ActiveTransport
            };
        }

        private async Task<object> Handle(string command, object data) {
            // status and stats answer without taking the changes lock, so they stay responsive
            // while a connect holds it.
            if (command == "status") return State();
            if (command == "stats") {
                Dictionary<string, object> totals = await core.Api("/connections", CancellationToken.None);
                return Json.Obj("uploadTotal", totals["uploadTotal"], "downloadTotal", totals["downloadTotal"]);
            }

            if (command == "cancel" || command == "disconnect" || command == "logout" || command == "shutdown") {
                // Cancelling before waiting on the lock lets these commands interrupt a connect
                // that currently holds it.
                CancellationTokenSource pending = connectCancel; // a connect ending now disposes it
                try { if (pending != null) pending.Cancel(); } catch (ObjectDisposedException) { }
                if (speedCancel != null) speedCancel.Cancel();
            }
            if (command == "speed-start") {
                // Only one speed test runs at a time; a finished one is simply replaced.
                if (speed != null && !speed.IsCompleted) throw new Exception("测速正在进行。");
                // The token source caps the test at 50 seconds, and the callback updates the
                // progress text as the test runs.
                speedCancel = new CancellationTokenSource(TimeSpan.FromSeconds(50));
                progress = "正在测速…";
                speed = core.Speed(speedCancel.Token, delegate(string s) { progress = s; });
                Observe(speed);
                return true;
            }
            if (command == "speed-status") {
                // Text is the final result only after successful completion and the latest
                // progress string otherwise; Failed covers both fault and cancellation, while
                // Error is filled only for a fault.
                return Json.Obj("Done", speed == null || speed.IsCompleted,
                    "Text", speed != null && speed.Status == TaskStatus.RanToCompletion ? speed.Result : progress,
                    "Failed", speed != null && (speed.IsFaulted || speed.IsCanceled),
                    "Error", speed != null && speed.IsFaulted ? speed.Exception.GetBaseException().Message : null);
            }
            if (command == "speed-cancel") { if (speedCancel != null) speedCancel.Cancel(); return true; }

            // Everything below mutates session state and waits its turn here; disconnect, cancel,
            // logout and shutdown arrive after the cancellation above has already fired.
            await changes.WaitAsync();
            try {
                if (command == "restore") {
                    // When a session is already active, restore changes nothing and just reports
                    // state.
                    if (api != null && login != null) return State();
                    RememberedLogin remembered = vault.Load();
                    if (remembered == null) return State();
                    ControlApi candidate = new ControlApi(address);
                    try {
                        // The candidate client is installed only after resume, profile load and
                        // Apply all succeed, so a failure leaves the current session untouched.
                        LoginResult result = await candidate.Resume(remembered.RememberToken);
                        ManagedProfile loaded = await candidate.Profile();
                        Apply(loaded);
                        vault.Save(result);
                        api = candidate;
                        login = result;
                        generation++;
                        healthy = DateTime.UtcNow;
                        message = "已自动恢复登录。";
                        // The event loop captures this generation and stops by itself once a later
                        // login or sign-out bumps it.
                        Observe(Events(candidate, generation));
                        return State();
                    } catch (ApiError error) {
                        candidate.Dispose();
                        // A 401 means the remembered token is no longer accepted, so it is erased;
                        // other failures keep it for a later restore.
                        if (error.Status == 401) vault.Clear();
                        throw;
                    } catch {
                        candidate.Dispose();
                        throw;
                    }
                }
                if (command == "attach") {
                    // Round-tripping through the serializer turns the loosely typed Data payload
                    // into a LoginResult.
                    LoginResult result = Json.Serializer.Deserialize<LoginResult>(Json.Serializer.Serialize(data));
                    ControlApi candidate = new ControlApi(address);
                    candidate.Adopt(result.Token);
                    ManagedProfile loaded;
                    try { loaded = await candidate.Profile(); }
                    catch { candidate.Dispose(); throw; }
                    try {
                        // A login without a remember token gets one requested, so a later restore
                        // can resume it from the vault.
                        if (string.IsNullOrEmpty(result.RememberToken)) result.RememberToken = await candidate.Remember();
                        // Resetting applied forces the new account's policy to be applied even
                        // when its revision equals the previous account's.
                        applied = 0;
                        Apply(loaded);
                        vault.Save(result);
                    } catch { candidate.Dispose(); throw; }
                    // The previous client is disposed only after the new one has proved usable;
                    // its event loop stops because generation changes below.
                    if (api != null) api.Dispose();
                    api = candidate;
                    login = result;
                    generation++;
                    healthy = DateTime.UtcNow;
                    message = loaded.Message;
                    Observe(Events(candidate, generation));
                    return State();
                }
                if (command == "connect") {
                    if (api == null) throw new Exception("请先登录。");
                    if (shutting) throw new Exception("连接进程正在退出。");
                    // Any value other than global selects proxy mode.
                    mode = Convert.ToString(data) == "global" ? "global" : "proxy";
                    busy = true;
                    // The whole connect, including the profile refresh, is limited to 48 seconds
                    // and can be cancelled early by cancel, disconnect, logout, shutdown or
                    // Revoke.
                    connectCancel = new CancellationTokenSource(TimeSpan.FromSeconds(48));
                    try {
                        Apply(await api.Profile());
                        // Apply has just stored the freshly fetched profile, so availability
                        // reflects the service's current answer.
                        if (profile == null || !profile.Available) throw new Exception("线路暂不可用，请联系管理员。");
                        await core.Connect(profile.Server, mode, connectCancel.Token);
                        message = core.ActiveTransport == "hysteria2" ? "VPN 已连接 · UDP 加速，设备网络检查通过。" : "VPN 已连接 · TCP 兼容，设备网络检查通过。";
                    } catch (Exception error) {
                        message = error is OperationCanceledException ? "连接已取消或超时。" : error.Message;
                        throw;
                    } finally {
                        busy = false;
                        // The field is cleared after disposal, and the cancel paths catch
                        // ObjectDisposedException for the window between their read and Cancel.
                        connectCancel.Dispose(); connectCancel = null;
                    }
                    return State();
                }
                // By the time this runs, any pending connect has already been cancelled and has
                // released the lock.
                if (command == "disconnect" || command == "cancel") {
                    core.Disconnect();
                    message = "已断开连接。";
                    return State();
                }
                if (command == "logout") {
                    await SignOut("已退出账号。");
                    return State();
                }
                if (command == "shutdown") {
                    await SignOut("客户端已退出。", false);
                    // With forget false the session is suspended and the remembered login is kept,
                    // so a later restore can resume it.
                    shutting = true;
                    // Closing is delayed so the true result can be written back to the client
                    // before Run returns.
                    Observe(Task.Run(CloseAfterResponse));
                    return true;
                }
                if (command == "idle-shutdown") {
                    // An idle shutdown is refused while connected or while a connect is in
                    // progress, and returns false instead.
                    if (core.Connected || busy) return false;
                    shutting = true;
                    Observe(Task.Run(CloseAfterResponse));
                    return true;
                }
                throw new Exception("客户端与连接进程不兼容，请断开后更新完整版本。");
            } finally { changes.Release(); }
        }

        private async Task SignOut(string reason, bool forget = true) {
            // Bumping generation first makes any running Events or Watch loop treat its result as
            // stale.
            generation++;
            core.Disconnect();
            if (forget) vault.Clear();
            ControlApi oldApi = api;
            api = null; login = null; profile = null; applied = 0; message = reason;
            if (oldApi != null) {
                // Logout is called only when the vault was cleared; otherwise the session is just
                // suspended.
                if (forget) await oldApi.Logout(); else await oldApi.Suspend();
                oldApi.Dispose();
            }
        }

        /// <summary>
        /// Called from the background loops without the lock: the pending connect is cancelled
        /// first so the lock frees, and the generation check skips sign-out if a newer login
        /// happened in the meantime.
        /// </summary>
        private async Task Revoke(int current, string reason) {
            CancellationTokenSource pending = connectCancel;
            try { if (pending != null) pending.Cancel(); } catch (ObjectDisposedException) { }
            await changes.WaitAsync();
            try { if (current == generation) await SignOut(reason, false); }
            finally { changes.Release(); }
        }

        private async Task Events(ControlApi control, int current) {
            while (!shutting && current == generation) {
                string revoked = null;
                bool rejected = false;
                try {
                    // Passes the last applied revision, and the service answers with the next
                    // event.
                    DeviceEvent next = await control.Events(applied);
                    if (current != generation) return;
                    if (next.Revoked) revoked = next.Message; else ApplyPolicy(next.Policy);
                } catch (ApiError error) {
                    // Only a 401 revokes; every other failure waits 2 seconds before the next try.
                    if (error.Status == 401) revoked = error.Message;
                    rejected = true;
                } catch { rejected = true; }
                if (revoked != null) { await Revoke(current, revoked); return; }
                if (rejected) await Task.Delay(2000);
            }
        }

        private async Task Watch() {
            while (!shutting) {
                await Task.Delay(10000);
                // api and generation are captured before the awaits so that a concurrent login or
                // sign-out can be detected afterwards.
                ControlApi observed = api;
                int current = generation;
                if (observed == null) continue;
                string revoked = null;
                try {
                    DeviceEvent remote = await observed.Heartbeat(core.Connected && core.Alive, applied);
                    if (current != generation) continue;
                    ApplyPolicy(remote.Policy);
                    healthy = DateTime.UtcNow;
                    ManagedProfile latest = await observed.Profile();
                    await changes.WaitAsync();
                    // The profile is fetched outside the lock and applied inside it only if the
                    // session is unchanged.
                    try { if (current == generation) Apply(latest); } finally { changes.Release(); }
                } catch (ApiError error) {
                    if (error.Status == 401) revoked = error.Message;
                } catch {
                    // Non-API failures are tolerated for up to 90 seconds after the last success;
                    // a failure 100 seconds later revokes, while one at 80 seconds does not.
                    if ((DateTime.UtcNow - healthy).TotalSeconds > 90) revoked = "管理服务长时间不可用，请重新登录。";
                }
                if (revoked != null) await Revoke(current, revoked);
            }
        }

        private void ApplyPolicy(DevicePolicy next) {
            // A policy whose revision is already applied is ignored, so repeated heartbeats don't
            // reset the budget.
            if (next == null || next.Revision == applied) return;
            // When the server enforces the limit, the local budget is set to 0; otherwise the
            // policy's download rate is used.
            core.Budget.SetMbps(next.ServerEnforced ? 0 : next.DownloadMbps);
            applied = next.Revision;
        }

        private void Apply(ManagedProfile next) {
            // Validation runs before any state changes, so a rejected profile leaves the current
            // one in place.
            if (next == null) throw new Exception("配置不可用。");
            if (next.Available) {
                if (next.Server == null) throw new Exception("线路配置不完整。");
                next.Server.Validate();
            }
            ApplyPolicy(next.Policy);
            // Servers are compared by their serialized form; a change while connected only updates
            // the message, and the running connection keeps its old server unless the new profile
            // is unavailable.
            if (core.Connected && profile != null &&
                Json.Serializer.Serialize(profile.Server) != Json.Serializer.Serialize(next.Server))
                message = next.Available ? "线路已更新，将在下次连接时生效。" : "线路维护，连接已断开。";
            profile = next;
            // An unavailable profile drops any live connection at once.
            if (!next.Available) core.Disconnect();
        }

        private async Task CloseAfterResponse() {
            await Task.Delay(150);
            finished.Set();
        }

        /// <summary>
        /// Setting shutting stops the Listen, Watch and Events loops at their next check.
        /// </summary>
        public void Dispose() { shutting = true; core.Dispose(); if (api != null) api.Dispose(); }
    }
}
