/*
 * Turns an AccountUsage into display strings for the usage card, and times one request for
 * latency.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace Obrevel
{
    // The monthly usage card: decimal GB, quota, and the reset date in Beijing time.
    public sealed class UsageView
    {
        public bool Available { get; private set; }
        public bool Limited { get; private set; }
        public bool Exhausted { get; private set; }
        public double Percent { get; private set; }
        public string Used { get; private set; }
        public string Quota { get; private set; }
        public string Detail { get; private set; }
        public string Title { get; private set; }
        public string Reset { get; private set; }

        public static UsageView From(AccountUsage usage)
        {
            var traffic = usage.traffic;
            var quota = usage.monthlyBytes;
            var view = new UsageView
            {
                Available = traffic != null && traffic.available,
                Limited = quota > 0,
                Exhausted = traffic != null && traffic.exhausted,
                Quota = quota == null ? " / 额度待同步" : quota == 0 ? " / 不限量" : " / " + (quota.Value / 1e9).ToString("0.##", CultureInfo.InvariantCulture) + " GB",
                Title = "本月总流量 · 全部设备",
                Reset = ""
            };
            view.Used = view.Available ? Gigabytes(traffic.usedBytes) : "—";
            view.Detail = view.Available ? "↑ " + Gigabytes(traffic.uploadBytes) + "    ↓ " + Gigabytes(traffic.downloadBytes) : "";
            if (view.Available && view.Limited && traffic.usedBytes != null)
                view.Percent = Math.Min(100d, traffic.usedBytes.Value * 100d / quota.Value);
            DateTime month;
            if (traffic != null && DateTime.TryParseExact(traffic.month, "yyyy-MM", CultureInfo.InvariantCulture, DateTimeStyles.None, out month))
                view.Title = month.Month + " 月总流量 · 全部设备";
            DateTimeOffset reset;
            // A reset string without an offset is read as UTC, then shifted to UTC+8. For example,
            // 2024-05-31T20:00Z shows as June 1.
            if (traffic != null && DateTimeOffset.TryParse(traffic.nextReset, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out reset))
            {
                var beijing = reset.ToOffset(TimeSpan.FromHours(8));
                view.Reset = beijing.Month + "月" + beijing.Day + "日重置";
            }
            return view;
        }

        private static string Gigabytes(long? bytes)
        {
            return bytes == null ? "—" : (bytes.Value / 1e9).ToString("F2", CultureInfo.InvariantCulture) + " GB";
        }
    }

    public static class LatencyProbe
    {
        public static async Task<long> Measure(HttpClient client, CancellationToken token)
        {
            // A zero-byte download with no-cache, so the time covers one round trip plus response
            // headers.
            using (var request = new HttpRequestMessage(HttpMethod.Get, "https://speed.cloudflare.com/__down?bytes=0"))
            {
                request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
                var watch = Stopwatch.StartNew();
                using (var response = await client.SendAsync(request, token)) response.EnsureSuccessStatusCode();
                // Never reports 0 ms, even when the response completes within the same
                // millisecond.
                return Math.Max(1L, watch.ElapsedMilliseconds);
            }
        }
    }
}
