/*
 * Checks that LoginVault keeps only logins that carry a remember token and drops unreadable files,
 * that AgentPipe frames round-trip and refuse lengths above 65536, and that AgentHost still
 * disconnects when its connect source is already disposed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Obrevel;
using Xunit;

public class LoginVaultTests
{
    /// <summary>
    /// Each test gets its own random folder under the temp path.
    /// </summary>
    static string Folder() { return Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()); }

    [Fact]
    public void SaveThenLoadGivesTheRememberedLoginBack()
    {
        var vault = new LoginVault(Folder(), "https://service.example");
        vault.Save(new LoginResult { Token = "session", Username = "xiaoxin", RememberToken = "remember-1" });
        var remembered = vault.Load();
        Assert.Equal("xiaoxin", remembered.Username);
        Assert.Equal("remember-1", remembered.RememberToken);
    }

    [Fact]
    public void ALoginWithoutRememberTokenIsNotSaved()
    {
        var folder = Folder();
        var vault = new LoginVault(folder, "https://service.example");
        vault.Save(new LoginResult { Token = "session", Username = "xiaoxin" });
        Assert.Null(vault.Load());
        // No file is written when there is nothing to remember.
        Assert.Empty(Directory.GetFiles(folder));
    }

    [Fact]
    public void AnUnreadableFileGivesNullAndIsRemoved()
    {
        var folder = Folder();
        var vault = new LoginVault(folder, "https://service.example");
        vault.Save(new LoginResult { Username = "xiaoxin", RememberToken = "remember-1" });
        var file = Assert.Single(Directory.GetFiles(folder));
        // Overwrites the saved file with eight arbitrary bytes; Load must return null and delete
        // the file.
        File.WriteAllBytes(file, new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 });
        Assert.Null(vault.Load());
        Assert.False(File.Exists(file));
    }
}

public class AgentPipeTests
{
    [Fact]
    public void AFrameRoundTrips()
    {
        var stream = new MemoryStream();
        AgentPipe.WriteFrame(stream, Json.Obj("Command", "connect", "Data", "global"));
        stream.Position = 0;
        var frame = Json.Serializer.Deserialize<Dictionary<string, object>>(AgentPipe.ReadFrame(stream));
        Assert.Equal("connect", frame["Command"]);
        Assert.Equal("global", frame["Data"]);
    }

    [Fact]
    public void ALengthBeyond65536IsRefused()
    {
        // The stream holds only the int 65537 as four bytes, so ReadFrame must refuse that length
        // before reading a body. Writing a string of that length must fail too.
        var stream = new MemoryStream(BitConverter.GetBytes(65537));
        Assert.Throws<IOException>(() => AgentPipe.ReadFrame(stream));
        Assert.Throws<IOException>(() => AgentPipe.WriteFrame(new MemoryStream(), new string('a', 65537)));
    }
}

public class AgentHostTests
{
    [Fact]
    public async Task DisconnectStillDisconnectsWhenTheConnectHasJustEnded()
    {
        using (var host = new AgentHost("http://127.0.0.1:9"))
        {
            // What a connect that ends as the command arrives leaves behind: its source disposed.
            var ended = new CancellationTokenSource();
            ended.Dispose();
            // The private connectCancel field is set to a disposed source, and the private Handle
            // method is called through reflection.
            typeof(AgentHost).GetField("connectCancel", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(host, ended);
            var handle = typeof(AgentHost).GetMethod("Handle", BindingFlags.NonPublic | BindingFlags.Instance);
            var state = (AgentState)await (Task<object>)handle.Invoke(host, new object[] { "disconnect", null });
            Assert.Equal("已断开连接。", state.Message);
        }
    }
}
