using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Obrevel;
using Xunit;

public class ControlApiTests
{
    sealed class Received { public string Path, Authorization, Body; }

    // A control service on 127.0.0.1 that answers each request from a table of paths.
    static async Task<List<Received>> Serve(int port, int count, Func<string, Tuple<int, string>> answer)
    {
        // Handles exactly count requests in order. The reply is chosen by path without the query,
        // while the recorded Path keeps it. The listener starts before the first await, so it is
        // already up when the task returns.
        var seen = new List<Received>();
        using (var listener = new HttpListener())
        {
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            for (int i = 0; i < count; i++)
            {
                var context = await listener.GetContextAsync();
                using (var reader = new StreamReader(context.Request.InputStream))
                    seen.Add(new Received { Path = context.Request.Url.PathAndQuery, Authorization = context.Request.Headers["Authorization"], Body = reader.ReadToEnd() });
                var reply = answer(context.Request.Url.AbsolutePath);
                var bytes = Encoding.UTF8.GetBytes(reply.Item2);
                context.Response.StatusCode = reply.Item1;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }
        return seen;
    }

    [Fact]
    public async Task LoginPostsTheCredentialsAndLaterCallsCarryItsToken()
    {
        int port = Programs.FreePort();
        var server = Serve(port, 2, path => path.EndsWith("/login")
            ? Tuple.Create(200, "{\"Token\":\"session-1\",\"Username\":\"xiaoxin\"}")
            : Tuple.Create(200, "{\"available\":true,\"usedBytes\":5}"));
        using (var api = new ControlApi("http://127.0.0.1:" + port))
        {
            var login = await api.Login("xiaoxin", "password-1");
            Assert.Equal("session-1", login.Token);
            var usage = await api.Usage(CancellationToken.None);
            Assert.Equal(5, usage.traffic.usedBytes);
        }
        var seen = await server;
        Assert.Equal("/api/client/login", seen[0].Path);
        // Login carries no Authorization header. The token it returns becomes the Bearer value on
        // later calls.
        Assert.Null(seen[0].Authorization);
        var body = Json.Serializer.Deserialize<Dictionary<string, object>>(seen[0].Body);
        Assert.Equal("xiaoxin", body["Username"]);
        Assert.Equal("password-1", body["Password"]);
        // The login body also carries a device id.
        Assert.NotNull(((Dictionary<string, object>)body["Device"])["Id"]);
        Assert.Equal("/api/client/usage", seen[1].Path);
        Assert.Equal("Bearer session-1", seen[1].Authorization);
    }

    [Fact]
    public async Task AFailedAnswerBecomesApiErrorWithTheServersMessage()
    {
        int port = Programs.FreePort();
        var server = Serve(port, 2, path => path.EndsWith("/register")
            ? Tuple.Create(409, "{\"Message\":\"账号已存在。\"}")
            : Tuple.Create(500, "not json"));
        using (var api = new ControlApi("http://127.0.0.1:" + port))
        {
            var error = await Assert.ThrowsAsync<ApiError>(() => api.Register("xiaoxin", "password-1", "password-1"));
            Assert.Equal(409, error.Status);
            Assert.Equal("账号已存在。", error.Message);
            error = await Assert.ThrowsAsync<ApiError>(() => api.Registration());
            Assert.Equal(500, error.Status);
            Assert.Equal("服务暂时不可用，请稍后重试。", error.Message);
        }
        // Awaiting the server surfaces any listener error and confirms that both requests arrived.
        await server;
    }
}
