using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Obrevel;
using Xunit;

public class UsageViewTests
{
    [Fact]
    public void ShowsDecimalGigabytesQuotaAndTheBeijingResetDate()
    {
        var usage = new AccountUsage { monthlyBytes = 100000000000, traffic = new MonthlyTraffic { available = true, month = "2026-11", usedBytes = 24860000000, uploadBytes = 2350000000, downloadBytes = 22510000000, nextReset = "2026-11-30T16:00:00Z" } };
        var view = UsageView.From(usage);
        Assert.Equal("24.86 GB", view.Used);
        Assert.Equal(" / 100 GB", view.Quota);
        Assert.Equal("↑ 2.35 GB    ↓ 22.51 GB", view.Detail);
        Assert.Equal(24.86, view.Percent, 3);
        Assert.True(view.Limited);
        Assert.Equal("11 月总流量 · 全部设备", view.Title);
        Assert.Equal("12月1日重置", view.Reset);

        usage.monthlyBytes = 0;
        usage.traffic.usedBytes = 0;
        view = UsageView.From(usage);
        Assert.Equal("0.00 GB", view.Used);
        Assert.Equal(" / 不限量", view.Quota);
        Assert.False(view.Limited);

        usage.monthlyBytes = 100;
        usage.traffic.usedBytes = 101;
        usage.traffic.exhausted = true;
        view = UsageView.From(usage);
        Assert.Equal(100, view.Percent);
        Assert.True(view.Exhausted);

        view = UsageView.From(AccountUsage.FromTraffic(new MonthlyTraffic { available = true, usedBytes = 1500000000 }));
        Assert.True(view.Available);
        Assert.Equal("1.50 GB", view.Used);
        Assert.Equal(" / 额度待同步", view.Quota);

        view = UsageView.From(new AccountUsage { monthlyBytes = 100000000000, traffic = new MonthlyTraffic { available = false } });
        Assert.False(view.Available);
        Assert.Equal("—", view.Used);
    }
}

public class LatencyProbeTests
{
    [Fact]
    public async Task SendsAZeroByteNoCacheRequest()
    {
        HttpRequestMessage sent = null;
        using (var client = new HttpClient(new Reply((request, token) => { sent = request; return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK)); })))
            Assert.True(await LatencyProbe.Measure(client, CancellationToken.None) >= 1);
        Assert.Equal("https://speed.cloudflare.com/__down?bytes=0", sent.RequestUri.AbsoluteUri);
        Assert.True(sent.Headers.CacheControl.NoCache);
    }

    [Fact]
    public async Task AFailedStatusIsAnError()
    {
        using (var client = new HttpClient(new Reply((request, token) => Task.FromResult(new HttpResponseMessage(HttpStatusCode.Forbidden)))))
            await Assert.ThrowsAsync<HttpRequestException>(() => LatencyProbe.Measure(client, CancellationToken.None));
    }

    [Fact]
    public async Task HonoursItsCancellationToken()
    {
        using (var client = new HttpClient(new Reply(async (request, token) => { await Task.Delay(5000, token); return new HttpResponseMessage(HttpStatusCode.OK); })))
        using (var timeout = new CancellationTokenSource(50))
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => LatencyProbe.Measure(client, timeout.Token));
    }
}
