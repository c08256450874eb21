/*
 * Downloads, verifies and stages application updates, then hands them to a separate updater
 * process. Check fetches and validates a manifest. Download streams the package into a fresh
 * folder under Root, then Extract verifies it and unpacks it into that folder's payload subfolder.
 * Download also records the staged request in pending.json, which ReadPending returns later. Begin
 * stops the agent for core updates, writes install.json and starts Obrevel.Updater.exe, and Ready
 * writes the marker that the updater polls to confirm that the new version started.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Obrevel {
  public static class HotUpdates {
    public static string Root { get {return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Obrevel","updates");}}
    public static string Pending { get {return Path.Combine(Root,"pending.json");}}
    /// <summary>
    /// Produces the SHA-256 of the file as 64 lowercase hex characters, so that ValidHash accepts
    /// it and comparisons can ignore case.
    /// </summary>
    public static string Hash(string path){using(var s=File.OpenRead(path))using(var h=SHA256.Create())return BitConverter.ToString(h.ComputeHash(s)).Replace("-","").ToLowerInvariant();}
    public static bool ValidHash(string value){return value!=null && System.Text.RegularExpressions.Regex.IsMatch(value,"^[a-fA-F0-9]{64}$");}
    /// <summary>
    /// Paths are compared exactly and case-sensitively, so they must use '/' separators as written.
    /// A "ui" update may only contain the two Obrevel.exe files, while "core" may also contain the
    /// six agent, core and rule files.
    /// </summary>
    public static bool Allowed(string path,string kind){ return path=="Obrevel.exe" || path=="Obrevel.exe.config" || (kind=="core" && new[]{"Obrevel.Agent.exe","Obrevel.Agent.exe.config","core/sing-box.exe","core/libcronet.dll","rules/geosite-cn.srs","rules/geoip-cn.srs"}.Contains(path));}    
    public static void Validate(UpdateManifest data){
      Version version;
      Uri uri;
      // Requires an absolute https URL with no user info, protocol 1, a kind of "ui" or "core", a
      // well-formed hash and a size from 1 byte to 150 MiB.
      if(data==null || !Version.TryParse(data.version,out version) || (data.kind!="ui" && data.kind!="core") || data.protocol!=1 || !Uri.TryCreate(data.download_url,UriKind.Absolute,out uri) || uri.Scheme!="https" || !string.IsNullOrEmpty(uri.UserInfo) || !ValidHash(data.sha256) || data.size<1 || data.size>157286400L)
        throw new Exception("更新清单不完整或不兼容，请联系管理员。");
      // Allows one to eight files with distinct paths, ignoring case, and every manifest must
      // include Obrevel.exe.
      if(data.files==null || data.files.Length==0 || data.files.Length>8 || data.files.Any(f=>!Allowed(f.path,data.kind) || !ValidHash(f.sha256)) || data.files.Select(f=>f.path).Distinct(StringComparer.OrdinalIgnoreCase).Count()!=data.files.Length || !data.files.Any(f=>f.path=="Obrevel.exe"))
        throw new Exception("更新文件清单无效。");
    }
    public static async Task<UpdateManifest> Check(string address,CancellationToken token){
      Uri uri; if(!Uri.TryCreate(address,UriKind.Absolute,out uri) || uri.Scheme!="https" || !string.IsNullOrEmpty(uri.UserInfo)) throw new Exception("暂无有效更新源。");
      // Redirects are disabled, so only the validated https address is contacted. The response
      // body is capped at 64 KiB and the request times out after 15 seconds.
      using(var handler=new HttpClientHandler{AllowAutoRedirect=false}) using(var client=new HttpClient(handler){Timeout=TimeSpan.FromSeconds(15),MaxResponseContentBufferSize=65536})
      using(var response=await client.GetAsync(uri,token)){response.EnsureSuccessStatusCode();var manifest=Json.Serializer.Deserialize<UpdateManifest>(await response.Content.ReadAsStringAsync());Validate(manifest);return manifest;}
    }
    public static async Task<UpdateRequest> Download(UpdateManifest manifest,CancellationToken token,Action<string> progress){
      // Each download gets its own folder, named by a GUID in "N" form, which is the same form
      // that Ready accepts when the new version reports back.
      Validate(manifest);Directory.CreateDirectory(Root);var dir=Path.Combine(Root,Guid.NewGuid().ToString("N"));Directory.CreateDirectory(dir);var zip=Path.Combine(dir,"package.zip");
      using(var handler=new HttpClientHandler{AllowAutoRedirect=false}) using(var client=new HttpClient(handler){Timeout=TimeSpan.FromMinutes(8)})
      using(var response=await client.GetAsync(manifest.download_url,HttpCompletionOption.ResponseHeadersRead,token)){response.EnsureSuccessStatusCode();using(var source=await response.Content.ReadAsStreamAsync())using(var target=File.Create(zip)){
        var buffer=new byte[65536];long total=0;int count;
        // Stops as soon as the stream passes the declared size instead of after the download.
        // Progress is an integer percentage, so 5,000,000 of 10,000,000 bytes reports 50%.
        while((count=await source.ReadAsync(buffer,0,buffer.Length,token))>0){total+=count;if(total>manifest.size)throw new Exception("更新包大小不符。");await target.WriteAsync(buffer,0,count,token);progress("下载更新 "+(total*100/manifest.size)+"% · VPN 保持连接");}
        // A stream that ends early is rejected as well, so the byte count must match the size
        // exactly.
        if(total!=manifest.size)throw new Exception("更新包下载不完整。");
      }}
      Extract(zip,dir,manifest);
      var request=new UpdateRequest{Folder=dir,Target=AppDomain.CurrentDomain.BaseDirectory,Kind=manifest.kind,Files=manifest.files};
      // pending.json is written only after the package has been extracted and verified.
      File.WriteAllText(Pending,Json.Serializer.Serialize(request),new UTF8Encoding(false));
      return request;
    }
    public static void Extract(string zip,string folder,UpdateManifest manifest){
      // Checks the archive's hash before opening it, so an altered package is never unpacked.
      Validate(manifest); if(!Hash(zip).Equals(manifest.sha256,StringComparison.OrdinalIgnoreCase))throw new Exception("更新包校验失败，已保留当前版本。");
      // The number of entries must match the manifest, and each entry must match exactly one
      // declared path.
      using(var archive=ZipFile.OpenRead(zip)){ if(archive.Entries.Count!=manifest.files.Length)throw new Exception("更新包文件数量不符。"); long total=0;
        // Fails on an undeclared entry, or when the combined uncompressed size exceeds 250 MiB.
        foreach(var entry in archive.Entries){var declared=manifest.files.SingleOrDefault(f=>f.path==entry.FullName); if(declared==null || (total+=entry.Length)>262144000L)throw new Exception("更新包包含未授权文件。");
        // ExtractToFile is called without overwrite, so a repeated entry name throws. Each
        // extracted file is hashed again after it is written.
        var target=Path.Combine(folder,"payload",declared.path.Replace('/',Path.DirectorySeparatorChar));Directory.CreateDirectory(Path.GetDirectoryName(target));entry.ExtractToFile(target,false); if(!Hash(target).Equals(declared.sha256,StringComparison.OrdinalIgnoreCase))throw new Exception("更新文件校验失败，已保留当前版本。");}
      }
    }
    /// <summary>
    /// Any read or parse failure is reported the same way as having no pending update.
    /// </summary>
    public static UpdateRequest ReadPending(){try{return File.Exists(Pending)?Json.Serializer.Deserialize<UpdateRequest>(File.ReadAllText(Pending)):null;}catch{return null;}}
    public static bool Begin(UpdateRequest request){
      // The start time is recorded alongside the PID so that the updater waits on this exact
      // process and not on a later process that reuses the ID.
      if(request==null)return false;request.Pid=System.Diagnostics.Process.GetCurrentProcess().Id;request.Started=System.Diagnostics.Process.GetCurrentProcess().StartTime.ToUniversalTime().Ticks;
      // A core update goes ahead only while the agent reports that it is neither connected nor
      // busy and agrees to shut down. Otherwise false is returned and the pending update is kept.
      if(request.Kind=="core"){var state=AgentPipe.Call<AgentState>("status",null,4000);if(state.Connected||state.Busy)return false;request.AgentPid=state.Pid;using(var p=System.Diagnostics.Process.GetProcessById(state.Pid))request.AgentStarted=p.StartTime.ToUniversalTime().Ticks;if(!AgentPipe.Call<bool>("idle-shutdown",null,4000))return false;}
      // The updater accepts only a file named install.json located directly in the staged folder.
      var ticket=Path.Combine(request.Folder,"install.json");File.WriteAllText(ticket,Json.Serializer.Serialize(request),new UTF8Encoding(false));
      System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"Obrevel.Updater.exe"),"\""+ticket+"\""){UseShellExecute=false,CreateNoWindow=true,WorkingDirectory=AppDomain.CurrentDomain.BaseDirectory});
      return true;
    }
    /// <summary>
    /// The id is the staged folder's name, passed back by the new version. An id that does not
    /// parse as an "N"-form GUID is ignored.
    /// </summary>
    public static void Ready(string id){Guid guid;if(!Guid.TryParseExact(id,"N",out guid))return;var dir=Path.Combine(Root,id);if(Directory.Exists(dir))File.WriteAllText(Path.Combine(dir,"ready"),"ready");}
  }
}
