using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Obrevel;
using Xunit;

public class DownloadRelayTests
{
    [Fact]
    public async Task CarriesBytesBothWaysUnderABudget()
    {
        var server = new TcpListener(IPAddress.Loopback, 0);
        server.Start();
        var budget = new DownloadBudget();
        budget.SetMbps(8);
        using (var relay = new DownloadRelay(budget))
        {
            await relay.Start("127.0.0.1", ((IPEndPoint)server.LocalEndpoint).Port);
            using (var client = new TcpClient())
            {
                await client.ConnectAsync(IPAddress.Loopback, relay.Port);
                using (var remote = await server.AcceptTcpClientAsync())
                {
                    var upload = new byte[] { 1, 2, 3 };
                    await client.GetStream().WriteAsync(upload, 0, 3);
                    var received = new byte[3];
                    Assert.Equal(3, await remote.GetStream().ReadAsync(received, 0, 3));
                    Assert.Equal(upload, received);
                    var download = new byte[100000];
                    new Random(1).NextBytes(download);
                    await remote.GetStream().WriteAsync(download, 0, download.Length);
                    var back = new byte[download.Length];
                    for (int read = 0; read < back.Length;) read += await client.GetStream().ReadAsync(back, read, back.Length - read);
                    Assert.Equal(download, back);
                }
            }
        }
        server.Stop();
    }

    [Fact]
    public void SetMbpsRefusesOutOfRangeValues()
    {
        var budget = new DownloadBudget();
        foreach (var value in new[] { -1d, 10000.5d, double.NaN, double.PositiveInfinity })
            Assert.Throws<ArgumentException>(() => budget.SetMbps(value));
        budget.SetMbps(25);
        Assert.Equal(25, budget.Mbps, 6);
    }
}

public class NetworkRulesTests
{
    [Fact]
    public void ProxyCompatibilityTakesOnlyLocalProxyPorts()
    {
        var ports = ProxyCompatibility.Parse(new[] {
            "http=127.0.0.1:7890;https=127.0.0.1:7890", "socks5://localhost:1080", null,
            "http://user:secret@127.0.0.1:8080", "10.0.0.1:3128", "127.0.0.1:80", "ftp://127.0.0.1:2121" });
        Assert.Equal(new[] { 1080, 7890 }, ports);
        Assert.Equal(4, ProxyCompatibility.Parse(new[] { "127.0.0.1:2001;127.0.0.1:2002;127.0.0.1:2003;127.0.0.1:2004;127.0.0.1:2005" }).Length);
    }

    [Fact]
    public void ExitIpReadsTheTraceAndRefusesOneWithoutAnAddress()
    {
        Assert.Equal("203.0.113.9", NetworkChecks.ExitIp("fl=1\nh=www.cloudflare.com\nip=203.0.113.9\nts=1\n"));
        Assert.Throws<IOException>(() => NetworkChecks.ExitIp("fl=1\nip=not-an-address\n"));
    }

    [Fact]
    public void RegistrationFormAppliesTheLocalRules()
    {
        Assert.Null(RegistrationForm.Validate(" xiaoxin@example ", "password-1", "password-1"));
        Assert.Equal("账号须为 3–64 位字母、数字或 _ . @ -。", RegistrationForm.Validate("小新", "password-1", "password-1"));
        Assert.Equal("密码须为 8–128 个字符。", RegistrationForm.Validate("xiaoxin", "short", "short"));
        Assert.Equal("两次输入的密码须一致。", RegistrationForm.Validate("xiaoxin", "password-1", "password-2"));
    }
}

public class TransportChecksTests
{
    static Func<int, HttpClient> Factory(Func<bool> answers)
    {
        return seconds => new HttpClient(new Reply((request, token) => answers()
            ? Task.FromResult(Reply.Text(HttpStatusCode.OK, "fl=1\nip=198.51.100.7\n"))
            : Task.FromException<HttpResponseMessage>(new HttpRequestException("unreachable"))));
    }

    [Fact]
    public async Task ThePrimaryAnswers()
    {
        int fallbacks = 0;
        var result = await TransportChecks.Establish(Factory(() => true), () => { fallbacks++; return Task.CompletedTask; }, CancellationToken.None);
        Assert.Equal("198.51.100.7", result.ExitIp);
        Assert.False(result.UsedFallback);
        Assert.Equal(0, fallbacks);
    }

    [Fact]
    public async Task ThePrimaryFailsAndTheFallbackIsSelected()
    {
        bool selected = false;
        var result = await TransportChecks.Establish(Factory(() => selected), () => { selected = true; return Task.CompletedTask; }, CancellationToken.None);
        Assert.Equal("198.51.100.7", result.ExitIp);
        Assert.True(result.UsedFallback);
        await Assert.ThrowsAsync<HttpRequestException>(() => TransportChecks.Establish(Factory(() => false), null, CancellationToken.None));
    }
}
