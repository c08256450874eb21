using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Obrevel;
using Xunit;

public class HotUpdatesTests
{
    static string Sha256(byte[] data)
    {
        using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
    }

    static UpdateManifest Manifest(string kind, params UpdateFile[] files)
    {
        return new UpdateManifest { version = "0.4.7", kind = kind, protocol = 1, download_url = "https://updates.example/0.4.7.zip", sha256 = new string('a', 64), size = 1, files = files };
    }

    // A package holding the given entries, and the manifest that describes it.
    static UpdateManifest Package(string zip, params string[] entries)
    {
        var files = new UpdateFile[entries.Length];
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            for (int i = 0; i < entries.Length; i++)
            {
                var data = new byte[] { 77, 90, (byte)i };
                using (var stream = archive.CreateEntry(entries[i]).Open()) stream.Write(data, 0, data.Length);
                files[i] = new UpdateFile { path = entries[i], sha256 = Sha256(data) };
            }
        var manifest = Manifest("ui", files);
        manifest.sha256 = HotUpdates.Hash(zip);
        manifest.size = new FileInfo(zip).Length;
        return manifest;
    }

    [Fact]
    public void ValidateRefusesAManifestThatBreaksItsRules()
    {
        var client = new UpdateFile { path = "Obrevel.exe", sha256 = new string('b', 64) };
        var core = new UpdateFile { path = "core/sing-box.exe", sha256 = new string('c', 64) };
        HotUpdates.Validate(Manifest("core", client, core));
        var plain = Manifest("ui", client);
        plain.download_url = "http://updates.example/0.4.7.zip";
        Assert.Throws<Exception>(() => HotUpdates.Validate(plain));
        var shortHash = Manifest("ui", client);
        shortHash.sha256 = "abc";
        Assert.Throws<Exception>(() => HotUpdates.Validate(shortHash));
        Assert.Throws<Exception>(() => HotUpdates.Validate(Manifest("ui", client, core)));
        Assert.Throws<Exception>(() => HotUpdates.Validate(Manifest("core", core)));
    }

    [Fact]
    public void ExtractTakesOnlyAPackageThatMatchesItsManifest()
    {
        var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        var zip = Path.Combine(folder, "package.zip");
        var manifest = Package(zip, "Obrevel.exe", "Obrevel.exe.config");
        HotUpdates.Extract(zip, folder, manifest);
        Assert.Equal(new byte[] { 77, 90, 0 }, File.ReadAllBytes(Path.Combine(folder, "payload", "Obrevel.exe")));

        manifest.sha256 = new string('d', 64);
        Assert.Throws<Exception>(() => HotUpdates.Extract(zip, Path.Combine(folder, "wrong-hash"), manifest));

        var extra = Path.Combine(folder, "extra.zip");
        manifest = Package(extra, "Obrevel.exe", "Obrevel.Agent.exe");
        manifest.files[1].path = "Obrevel.exe.config";
        Assert.Throws<Exception>(() => HotUpdates.Extract(extra, Path.Combine(folder, "undeclared"), manifest));
        Assert.False(File.Exists(Path.Combine(folder, "undeclared", "payload", "Obrevel.Agent.exe")));
    }

    [Fact]
    public async Task CheckRefusesASourceThatIsNotHttps()
    {
        var error = await Assert.ThrowsAsync<Exception>(() => HotUpdates.Check("http://updates.example/manifest.json", CancellationToken.None));
        Assert.Equal("暂无有效更新源。", error.Message);
    }
}
