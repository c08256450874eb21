/*
 * Runs the network health checks around an Obrevel connection and writes short diagnostic
 * categories to a local log. ConflictingVpn reads the IPv4 route table to find another tunnel
 * adapter that owns a default route. VerifyDevicePath launches a separate Obrevel.exe with
 * --network-probe and an output path, then reads back the JSON result in the shape RunDeviceProbe
 * writes and compares its exit IP with the expected one. MeasureSpeed times a latency request, a
 * capped download and a capped upload over a caller-supplied HttpClient. NetworkLog serializes
 * file writes through one lock and keeps the log under about 128 KB.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Obrevel
{
    /// <summary>
    /// Result record passed from the probe process to VerifyDevicePath through a JSON file; ExitIp
    /// stays null when the trace request fails.
    /// </summary>
    public sealed class DeviceProbeResult
    {
        public bool Passed { get; set; }
        public string ExitIp { get; set; }
        public string Message { get; set; }
    }

    public static class NetworkChecks
    {
        /// <summary>
        /// Plain-text trace endpoint whose "ip=" line gives the public address the request left
        /// from.
        /// </summary>
        public const string TraceUrl = "https://www.cloudflare.com/cdn-cgi/trace";
        [DllImport("dnsapi.dll", CharSet = CharSet.Unicode)]
        private static extern bool DnsFlushResolverCache();
        [DllImport("iphlpapi.dll", SetLastError = true)]
        private static extern int GetIpForwardTable(IntPtr table, ref int size, bool order);

        public static void FlushDns()
        {
            // The native call's true/false result picks the log category; an exception from the
            // call is logged as a failure instead of propagating.
            try { NetworkLog.Write(DnsFlushResolverCache() ? "dns.cache-flushed" : "dns.cache-flush-failed"); }
            catch { NetworkLog.Write("dns.cache-flush-failed"); }
        }

        /// <summary>
        /// Returns the name of an up, non-Obrevel tunnel adapter that holds a default route, or
        /// null when none is found or the route table cannot be read.
        /// </summary>
        public static string ConflictingVpn()
        {
            int size = 0;
            // First call passes no buffer so the API only reports the required byte size in size.
            GetIpForwardTable(IntPtr.Zero, ref size, false);
            // Rejects sizes too small for the row count header or above 1 MB before allocating.
            if (size < 4 || size > 1024 * 1024) return null;
            var ptr = Marshal.AllocHGlobal(size);
            var indexes = new HashSet<int>();
            try
            {
                if (GetIpForwardTable(ptr, ref size, false) != 0) return null;
                int count = Marshal.ReadInt32(ptr);
                // Each MIB_IPFORWARDROW is 56 bytes after a 4-byte count; the long math keeps a
                // huge count from overflowing and reading past the buffer.
                if (count < 0 || 4 + (long)count * 56 > size) return null;
                for (int i = 0; i < count; i++)
                {
                    int row = 4 + i * 56;
                    uint destination = (uint)Marshal.ReadInt32(ptr, row);
                    uint mask = (uint)Marshal.ReadInt32(ptr, row + 4);
                    if ((destination == 0 && mask == 0) || (mask == 128 && (destination == 0 || destination == 128)))
                        indexes.Add(Marshal.ReadInt32(ptr, row + 16));
                }
            }
            finally { Marshal.FreeHGlobal(ptr); }
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up || nic.Name == "Obrevel") continue;
                var text = nic.Description.ToLowerInvariant();
                // Only adapters whose description names one of these tunnel drivers count as a
                // conflicting VPN.
                if (!text.Contains("sing-tun") && !text.Contains("wintun") && !text.Contains("wireguard") && !text.Contains("tap-windows")) continue;
                try
                {
                    var v4 = nic.GetIPProperties().GetIPv4Properties();
                    if (v4 != null && indexes.Contains(v4.Index)) return nic.Name;
                }
                catch (NetworkInformationException) { }
            }
            return null;
        }

        public static string ExitIp(string trace)
        {
            foreach (var line in trace.Split('\n'))
                if (line.StartsWith("ip=", StringComparison.Ordinal))
                {
                    string value = line.Substring(3).Trim();
                    IPAddress ignored;
                    if (IPAddress.TryParse(value, out ignored)) return value;
                }
            throw new System.IO.IOException("连接检查未返回有效出口信息。");
        }

        /// <summary>
        /// Exit code 0 means both requests passed, 1 means a request failed, and 2 means the output
        /// path was rejected or the result file could not be written.
        /// </summary>
        public static int RunDeviceProbe(string output)
        {
            var result = new DeviceProbeResult();
            try
            {
                // The trailing separator keeps a sibling folder such as "runtime2" from passing
                // the prefix check.
                var root = Path.GetFullPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Obrevel", "runtime")) + Path.DirectorySeparatorChar;
                if (!Path.GetFullPath(output).StartsWith(root, StringComparison.OrdinalIgnoreCase) || !Path.GetFileName(output).StartsWith("device-probe-")) return 2;
                // UseProxy = false sends the requests straight through the system routes, so the
                // exit IP reflects where device traffic actually goes; each request is limited to
                // 10 seconds.
                using (var client = new HttpClient(new HttpClientHandler { UseProxy = false }) { Timeout = TimeSpan.FromSeconds(10) })
                {
                    using (var trace = client.GetAsync(TraceUrl).GetAwaiter().GetResult())
                    {
                        trace.EnsureSuccessStatusCode();
                        result.ExitIp = ExitIp(trace.Content.ReadAsStringAsync().GetAwaiter().GetResult());
                    }
                    using (var page = client.GetAsync("https://www.baidu.com/").GetAwaiter().GetResult()) page.EnsureSuccessStatusCode();
                    result.Passed = true;
                    result.Message = "设备 DNS、百度与外网 HTTPS 请求成功。";
                }
            }
            catch (Exception error)
            {
                // HttpClient reports its timeout as TaskCanceledException, which selects the
                // timeout message; every other failure gets the generic one.
                result.Message = error is TaskCanceledException ? "设备 DNS 或 HTTPS 请求超时。" : "设备 DNS 或 HTTPS 请求失败。";
            }
            // The result is written for both pass and fail, so the parent can read a message even
            // when the probe failed.
            try { File.WriteAllText(output, Json.Serializer.Serialize(result), new UTF8Encoding(false)); }
            catch { return 2; }
            return result.Passed ? 0 : 1;
        }

        public static async Task VerifyDevicePath(string basePath, string runtime, string expectedExit, CancellationToken token)
        {
            // A fresh GUID name per call keeps concurrent probes from sharing a result file, and
            // the "device-probe-" prefix satisfies RunDeviceProbe's name check.
            string output = Path.Combine(runtime, "device-probe-" + Guid.NewGuid().ToString("N") + ".json");
            Process process = null;
            try
            {
                var start = new ProcessStartInfo(Path.Combine(basePath, "Obrevel.exe"), "--network-probe \"" + output + "\"")
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                };
                process = Process.Start(start);
                var timer = Stopwatch.StartNew();
                // Polls every 100 ms; the 22-second limit leaves room for the child's two
                // 10-second requests plus startup.
                while (!process.HasExited)
                {
                    token.ThrowIfCancellationRequested();
                    if (timer.Elapsed.TotalSeconds > 22) throw new System.IO.IOException("设备网络检查超时，已撤销本次连接。请检查 DNS 或其他 VPN 冲突。");
                    await Task.Delay(100, token);
                }
                if (!File.Exists(output)) throw new System.IO.IOException("设备网络检查未能完成，已撤销本次连接。");
                var result = Json.Serializer.Deserialize<DeviceProbeResult>(File.ReadAllText(output, Encoding.UTF8));
                if (result == null || !result.Passed) throw new System.IO.IOException("代理可达，但设备 DNS 或网页连接未通过，已撤销本次连接。请运行连接诊断。");
                // Ordinal string compare, so the probe's exit IP must be textually identical to
                // expectedExit.
                if (result.ExitIp != expectedExit) throw new System.IO.IOException("设备流量未走 Obrevel，可能与其他 VPN 路由冲突，已撤销本次连接。");
            }
            finally
            {
                if (process != null)
                {
                    // Kills a child still running after cancellation or timeout, then always
                    // removes the result file.
                    try { if (!process.HasExited) process.Kill(); } catch { }
                    process.Dispose();
                }
                try { File.Delete(output); } catch { }
            }
        }

        /// <summary>
        /// Caller cancellation always propagates, while the per-phase caps of 8, 12 and 10 seconds
        /// degrade to errors or partial results as described below.
        /// </summary>
        public static async Task<string> MeasureSpeed(HttpClient client, CancellationToken token, Action<string> progress)
        {
            progress("正在测试延迟…");
            var watch = Stopwatch.StartNew();
            using (var latencyCts = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                latencyCts.CancelAfter(TimeSpan.FromSeconds(8));
                try
                {
                    using (var latency = await client.GetAsync("https://speed.cloudflare.com/__down?bytes=0", latencyCts.Token)) latency.EnsureSuccessStatusCode();
                }
                catch (OperationCanceledException)
                {
                    // Separates caller cancellation, which rethrows as cancellation, from the
                    // 8-second cap, which becomes an IOException.
                    token.ThrowIfCancellationRequested();
                    throw new System.IO.IOException("测速站响应超时，未开始下载采样。");
                }
            }
            watch.Stop();
            long latencyMs = watch.ElapsedMilliseconds;
            long downloaded = 0;
            bool complete = false;
            progress("正在测试下载 · 最多 12 秒…");
            watch.Restart();
            using (var downloadCts = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                downloadCts.CancelAfter(TimeSpan.FromSeconds(12));
                try
                {
                    using (var response = await client.GetAsync("https://speed.cloudflare.com/__down?bytes=5000000", HttpCompletionOption.ResponseHeadersRead, downloadCts.Token))
                    {
                        response.EnsureSuccessStatusCode();
                        using (var stream = await response.Content.ReadAsStreamAsync())
                        {
                            var buffer = new byte[32768];
                            // Completes as canceled when the 12-second cap or caller token fires,
                            // giving the read race a deadline even if ReadAsync ignores its token.
                            var timeout = Task.Delay(Timeout.Infinite, downloadCts.Token);
                            while (true)
                            {
                                var read = stream.ReadAsync(buffer, 0, buffer.Length, downloadCts.Token);
                                Task finished = await Task.WhenAny(read, timeout);
                                // On the deadline, disposing the response aborts the stream,
                                // Observe keeps the abandoned read's fault from going unobserved,
                                // and the throw leaves the loop.
                                if (finished != read)
                                {
                                    response.Dispose();
                                    Observe(read);
                                    downloadCts.Token.ThrowIfCancellationRequested();
                                }
                                int count = await read;
                                // The download counts as complete only when all 5,000,000 bytes
                                // arrived before end of stream.
                                if (count == 0) { complete = downloaded == 5000000; break; }
                                downloaded += count;
                            }
                        }
                    }
                }
                catch (OperationCanceledException) { token.ThrowIfCancellationRequested(); }
                catch (System.IO.IOException) when (downloadCts.IsCancellationRequested) { token.ThrowIfCancellationRequested(); if (downloaded == 0) throw; }
            }
            watch.Stop();
            token.ThrowIfCancellationRequested();
            // Below 16 KB the sample is too small to give a meaningful rate.
            if (downloaded < 16384) throw new System.IO.IOException("下载采样不足，无法计算有效速度。请运行连接诊断。");
            double downloadSeconds = Math.Max(0.001, watch.Elapsed.TotalSeconds);
            // Bits per second over megabits, e.g. 5,000,000 bytes in 4 s gives 40,000,000 / 4 /
            // 1,000,000 = 10 Mbps; the 0.001 floor avoids division by zero.
            double download = (downloaded * 8.0) / downloadSeconds / 1000000.0;
            string result = string.Format("下载 {0:F2} Mbps · {1:F0} KB / {2:F1} 秒{3}", download, downloaded / 1024.0, downloadSeconds, complete ? "" : "（限时采样）");
            progress(result + "\n正在测试上传 · 最多 10 秒…");
            // 256 KB of random bytes so the payload cannot be shrunk by compression along the
            // path.
            var payload = new byte[262144];
            using (var random = RandomNumberGenerator.Create()) random.GetBytes(payload);
            watch.Restart();
            string upload;
            using (var uploadCts = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                uploadCts.CancelAfter(TimeSpan.FromSeconds(10));
                try
                {
                    using (var content = new ByteArrayContent(payload))
                    using (var response = await client.PostAsync("https://speed.cloudflare.com/__up", content, uploadCts.Token)) response.EnsureSuccessStatusCode();
                    watch.Stop();
                    // For example, 262,144 bytes in 0.5 s is 2,097,152 bits / 0.5 / 1,000,000 ≈
                    // 4.19 Mbps.
                    upload = string.Format("上传 {0:F2} Mbps", (payload.Length * 8.0) / Math.Max(0.001, watch.Elapsed.TotalSeconds) / 1000000.0);
                }
                catch (Exception error)
                {
                    token.ThrowIfCancellationRequested();
                    // Timeout, HTTP and IO failures keep the download result and report the upload
                    // as unfinished; any other exception propagates.
                    if (error is OperationCanceledException || error is HttpRequestException || error is System.IO.IOException) upload = "上传未完成 · 下载结果已保留";
                    else throw;
                }
            }
            return result + "\n" + upload + string.Format("\nHTTPS 往返 {0} ms · {1:MM-dd HH:mm}", latencyMs, DateTime.Now);
        }

        private static void Observe(Task task)
        {
            // Reading Exception marks a faulted task's error as observed so it is not reported as
            // an unobserved task exception later.
            task.ContinueWith(delegate (Task t) { var ignored = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted);
        }
    }

    public static class NetworkLog
    {
        /// <summary>
        /// Serializes the size check, truncation and append so concurrent writers do not interleave
        /// or race the reset.
        /// </summary>
        private static readonly object Gate = new object();
        public static string FilePath { get { return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Obrevel", "network-diagnostic.log"); } }

        public static void Write(string category)
        {
            try
            {
                lock (Gate)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                    // Once the log passes 128 KB it is emptied and starts over, not rotated.
                    if (File.Exists(FilePath) && new FileInfo(FilePath).Length > 128 * 1024) File.WriteAllText(FilePath, "", Encoding.UTF8);
                    // Each entry is a UTC round-trip timestamp followed by the category; any IO
                    // failure is swallowed so logging never breaks a caller.
                    File.AppendAllText(FilePath, DateTime.UtcNow.ToString("o") + " " + category + Environment.NewLine, Encoding.UTF8);
                }
            }
            catch { }
        }

        /// <summary>
        /// Logs only lines containing error, warn or fatal, keeping a category and not the raw
        /// text.
        /// </summary>
        public static void CoreLine(string line)
        {
            if (string.IsNullOrEmpty(line)) return;
            string text = line.ToLowerInvariant();
            if (!text.Contains("error") && !text.Contains("warn") && !text.Contains("fatal")) return;
            // The first matching keyword wins in this order, so "WARN dns lookup timed out" is
            // logged as core.dns, not core.timeout.
            string category = text.Contains("dns") ? "dns" : text.Contains("auth") ? "authentication" : text.Contains("certificate") ? "certificate" : text.Contains("timeout") || text.Contains("timed out") ? "timeout" : text.Contains("refused") ? "connection-refused" : text.Contains("unreachable") ? "network-unreachable" : text.Contains("closed") ? "connection-closed" : "core-error";
            Write("core." + category);
        }

        public static string ProxyWarning()
        {
            // Checks process, then user, then machine variables, and returns the first loopback
            // proxy found.
            foreach (EnvironmentVariableTarget target in new[] { EnvironmentVariableTarget.Process, EnvironmentVariableTarget.User, EnvironmentVariableTarget.Machine })
            {
                foreach (var key in new[] { "HTTP_PROXY", "HTTPS_PROXY", "ALL_PROXY" })
                {
                    string value = Environment.GetEnvironmentVariable(key, target);
                    Uri uri;
                    if (!string.IsNullOrEmpty(value) && Uri.TryCreate(value, UriKind.Absolute, out uri) && uri.IsLoopback)
                        return "! " + key + " 指定本地代理端口 " + uri.Port + "。连接时会接管已空闲的兼容端口；若端口仍被其他程序占用，请先断开原 VPN。";
                }
            }
            return "✓ 未发现环境变量绑定其他本地代理";
        }
    }
}
