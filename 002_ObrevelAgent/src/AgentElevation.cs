/*
 * Talks to a separately running agent through AgentPipe status calls. When that agent lacks admin
 * rights, it relaunches it elevated through the shell's runas verb and polls until the agent
 * reports admin or the wait fails. RetireIdleAgent instead asks an idle non-admin agent to shut
 * down and waits for its process to exit.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Obrevel
{
    public static class AgentElevation
    {
		public static ProcessStartInfo StartInfo(string basePath)
		{
			return new ProcessStartInfo(Path.Combine(basePath, "Obrevel.Agent.exe"), "--elevate")
			{
				UseShellExecute = true,
				Verb = "runas",
				WorkingDirectory = basePath,
				WindowStyle = ProcessWindowStyle.Hidden
			};
		}

        public static bool RetireIdleAgent()
        {
            if(!LocalNetworkCore.IsAdmin) return false;
            AgentState state;
            try
            {
                state = AgentPipe.Call<AgentState>("status", null, 700);
            }
            catch
            {
                // No answer to the status call is treated as no agent running, so there is nothing
                // to retire.
                return true;
            }
            if(state.Admin || state.Connected || state.Busy) return false;
            if(!AgentPipe.Call<bool>("idle-shutdown", null, 4000)) return false;
            try
            {
                // GetProcessById throws ArgumentException when the process has already exited,
                // which also counts as success.
                using(var process = Process.GetProcessById(state.Pid))
                    return process.WaitForExit(8000);
            }
            catch(ArgumentException)
            {
                return true;
            }
        }

		public static AgentState Ensure(string basePath, CancellationToken token)
		{
			token.ThrowIfCancellationRequested();
			AgentState state = AgentPipe.Call<AgentState>("status", null, 4000);
			if(state.Admin) return state;
			if(state.Connected || state.Busy) throw new IOException("连接进程正在工作，请稍后重试。");
			Process started;
			try { started = Process.Start(StartInfo(basePath)); }
			catch(Win32Exception error)
			{
				// 1223 is the Win32 cancelled-by-user code, raised when the elevation prompt is
				// declined.
				if(error.NativeErrorCode == 1223) throw new IOException("已取消 Windows 权限授权。登录已保留；再次点击连接即可重试。");
				throw new IOException("无法启动连接服务，请运行检查更新后重试。", error);
			}
			using(Process process = started)
			{
				Stopwatch timeout = Stopwatch.StartNew();
				// Polls for up to 15 seconds, using 250 ms status calls with 100 ms pauses between
				// them.
				while(timeout.Elapsed.TotalSeconds < 15.0)
				{
					token.ThrowIfCancellationRequested();
					try
					{
						AgentState next = AgentPipe.Call<AgentState>("status", null, 250);
						if(next.Admin) return next;
					}
					catch { }
					if(process != null && process.HasExited) throw new IOException("连接服务未能取得权限，请重试。");
					if(token.WaitHandle.WaitOne(100)) token.ThrowIfCancellationRequested();
				}
			}
			throw new IOException("连接服务启动超时，登录已保留，请重试。");
		}
	}
}
