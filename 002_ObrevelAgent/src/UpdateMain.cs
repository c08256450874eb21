/*
 * Applies a staged update as a separate process. It accepts one install.json ticket, rechecks its
 * contents against the payload, and waits for the old processes to exit. It then swaps each file
 * in with a backup and launches the new Obrevel.exe. If the new version does not write its ready
 * marker in time, the updater restores the backups, restarts the old version and records the
 * outcome in result.txt.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Linq;
using System.Web.Script.Serialization;

namespace Obrevel {
  public static class UpdateMain {
    [DllImport("kernel32.dll")] private static extern uint SetErrorMode(uint mode);
    /// <summary>
    /// Reads the PE headers and accepts only an MZ image whose PE signature, found at the offset
    /// stored at 0x3C, is followed by the x64 machine type. Any read error counts as not
    /// executable.
    /// </summary>
    private static bool IsExecutable(string file){try{using(var b=new BinaryReader(File.OpenRead(file))){if(b.BaseStream.Length<128 || b.ReadUInt16()!=0x5A4D)return false;b.BaseStream.Position=0x3C;var off=b.ReadInt32();if(off<64||off>b.BaseStream.Length-6)return false;b.BaseStream.Position=off;return b.ReadUInt32()==0x00004550 && b.ReadUInt16()==0x8664;}}catch{return false;}}
    /// <summary>
    /// Returns at once if the process is gone, which makes GetProcessById throw ArgumentException,
    /// or if the PID now belongs to a process with a different start time. Otherwise it waits up to
    /// 30 seconds.
    /// </summary>
    private static void Wait(int id,long started){try{using(var p=System.Diagnostics.Process.GetProcessById(id)){if(p.StartTime.ToUniversalTime().Ticks!=started)return;if(!p.WaitForExit(30000))throw new Exception("程序尚未退出，更新已取消。");}}catch(ArgumentException){}}
    public static int Main(string[] args){
      SetErrorMode(0x8003); if(args.Length!=1)return 1; UpdateRequest request=null; var applied=new List<UpdateFile>();System.Diagnostics.Process child=null;
      try{
        var expected=Path.GetFullPath(HotUpdates.Root)+Path.DirectorySeparatorChar;var ticket=Path.GetFullPath(args[0]);
        // The ticket must resolve to an install.json file somewhere inside the updates root.
        if(!ticket.StartsWith(expected,StringComparison.OrdinalIgnoreCase) || Path.GetFileName(ticket)!="install.json")return 1;
        request=Json.Serializer.Deserialize<UpdateRequest>(File.ReadAllText(ticket));
        // Repeats the manifest's list rules, and ties the request both to the ticket's own folder
        // and to this updater's own installation directory.
        if(Path.GetFullPath(request.Folder)!=Path.GetDirectoryName(ticket) ||
           Path.GetFullPath(request.Target).TrimEnd('\\')!=AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\') ||
           (request.Kind!="ui" && request.Kind!="core") ||
           request.Files==null || request.Files.Length==0 || request.Files.Length>8 ||
           request.Files.Select(f=>f.path).Distinct(StringComparer.OrdinalIgnoreCase).Count()!=request.Files.Length)
          throw new Exception("更新目标无效。");
        // The payload is hashed again here, since it may have changed after the agent staged it.
        foreach(var file in request.Files){ if(!HotUpdates.Allowed(file.path,request.Kind) || !HotUpdates.ValidHash(file.sha256) || !HotUpdates.Hash(Path.Combine(request.Folder,"payload",file.path)).Equals(file.sha256,StringComparison.OrdinalIgnoreCase))throw new Exception("更新文件校验失败。"); }
        foreach(var file in request.Files.Where(f=>f.path.EndsWith(".exe",StringComparison.OrdinalIgnoreCase))) if(!IsExecutable(Path.Combine(request.Folder,"payload",file.path)))throw new Exception("更新包不是有效的 Windows x64 程序。");
        // The UI is waited on first, then the agent for a core update, so that no target file is
        // in use during replacement.
        Wait(request.Pid,request.Started); if(request.Kind=="core" && request.AgentPid!=0)Wait(request.AgentPid,request.AgentStarted);
        foreach(var file in request.Files){string target=Path.Combine(request.Target,file.path),backup=Path.Combine(request.Folder,"backup",file.path),next=target+".next";Directory.CreateDirectory(Path.GetDirectoryName(target));Directory.CreateDirectory(Path.GetDirectoryName(backup));
          // Each file is first copied beside its target as .next, then swapped in with
          // File.Replace, which keeps the old file in backup. The applied list records what must
          // be rolled back.
          File.Copy(Path.Combine(request.Folder,"payload",file.path),next,true); if(File.Exists(target))File.Replace(next,target,backup);else File.Move(next,target);applied.Add(file); }
        // A leftover marker is cleared so that only the newly started process can confirm success.
        var ready=Path.Combine(request.Folder,"ready");if(File.Exists(ready))File.Delete(ready);
        child=System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Path.Combine(request.Target,"Obrevel.exe"),"--updated "+Path.GetFileName(request.Folder)){UseShellExecute=false,WorkingDirectory=request.Target});
        // Polls every 200 ms for up to 150 rounds, about 30 seconds, and stops early if the new
        // process exits.
        for(int i=0;i<150 && !File.Exists(ready) && !child.HasExited;i++)Thread.Sleep(200);
        if(!File.Exists(ready))throw new Exception("新版启动未通过，已恢复旧版本。");
        // pending.json is removed only after success, so a failed update remains visible to
        // ReadPending.
        if(File.Exists(HotUpdates.Pending))File.Delete(HotUpdates.Pending);
        File.WriteAllText(Path.Combine(request.Folder,"result.txt"),"更新成功；UI 更新保留连接进程。");return 0;
      }catch(Exception ex){
        // Stops the new version before rollback, since it may hold the replaced files open.
        if(child!=null)try{if(!child.HasExited){child.Kill();child.WaitForExit(5000);}}catch{}
        bool restored=true;
        if(request!=null && applied.Count>0){
          // For a core update, the restarted agent is asked to shut down so that its files can be
          // restored. Failures here are ignored.
          if(request.Kind=="core"){try{var s=AgentPipe.Call<AgentState>("status",null,500);if(!s.Connected && !s.Busy && AgentPipe.Call<bool>("idle-shutdown",null,4000))using(var p=System.Diagnostics.Process.GetProcessById(s.Pid))p.WaitForExit(5000);}catch{}}
          // Restores files in reverse order. A file without a backup did not exist before the
          // update, so it is deleted. One failed restore marks the rollback as partial but does
          // not stop the others.
          foreach(var file in applied.AsEnumerable().Reverse()){try{var backup=Path.Combine(request.Folder,"backup",file.path);if(File.Exists(backup))File.Copy(backup,Path.Combine(request.Target,file.path),true);else File.Delete(Path.Combine(request.Target,file.path));}catch{restored=false;}}
          try{System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Path.Combine(request.Target,"Obrevel.exe")){UseShellExecute=false,WorkingDirectory=request.Target});}catch{}
        }
        // Only a partial rollback adds the note advising repair with the full installer.
        if(request!=null)try{File.WriteAllText(Path.Combine(request.Folder,"result.txt"),"更新未完成："+ex.Message+(restored?"":" 部分文件未能恢复，请在主动断开后使用完整安装包修复。"));}catch{}
        return 1;
      }
    }
  }
}
