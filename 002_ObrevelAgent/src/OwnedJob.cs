/*
 * Ties a process to an anonymous Windows job object whose limit flag is set to kill on close.
 * Closing the handle in Dispose, or the owner exiting, then ends the process. The structs copy the
 * extended limit layout that SetInformationJobObject expects.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Obrevel {
// A Windows job object that kills the core process when the agent closes it or exits.
public sealed class OwnedJob:IDisposable {
    [StructLayout(LayoutKind.Sequential)]
    struct BasicLimits {public long PerProcessUserTimeLimit,PerJobUserTimeLimit;public uint LimitFlags;public UIntPtr MinimumWorkingSetSize,MaximumWorkingSetSize;public uint ActiveProcessLimit;public UIntPtr Affinity;public uint PriorityClass,SchedulingClass;}
    [StructLayout(LayoutKind.Sequential)]
    struct IoCounters {public ulong ReadOperationCount,WriteOperationCount,OtherOperationCount,ReadTransferCount,WriteTransferCount,OtherTransferCount;}
    [StructLayout(LayoutKind.Sequential)]
    struct ExtendedLimits {public BasicLimits Basic;public IoCounters Io;public UIntPtr ProcessMemoryLimit,JobMemoryLimit,PeakProcessMemoryUsed,PeakJobMemoryUsed;}
    const int ExtendedLimitInformation=9;
    const uint KillOnJobClose=0x2000;
    [DllImport("kernel32.dll",SetLastError=true,CharSet=CharSet.Unicode)] static extern IntPtr CreateJobObject(IntPtr attributes,string name);
    [DllImport("kernel32.dll",SetLastError=true)] static extern bool SetInformationJobObject(IntPtr job,int infoClass,ref ExtendedLimits info,uint length);
    [DllImport("kernel32.dll",SetLastError=true)] static extern bool AssignProcessToJobObject(IntPtr job,IntPtr process);
    [DllImport("kernel32.dll",SetLastError=true)] static extern bool CloseHandle(IntPtr handle);
    IntPtr handle;
    public OwnedJob(Process process) {
        handle=CreateJobObject(IntPtr.Zero,null);
        if(handle==IntPtr.Zero) throw new Win32Exception();
        var limits=new ExtendedLimits();
        limits.Basic.LimitFlags=KillOnJobClose;
        // The limit must be set before the process is assigned. If either step fails, the error is
        // captured before Dispose, so CloseHandle cannot replace the last error.
        if(!SetInformationJobObject(handle,ExtendedLimitInformation,ref limits,(uint)Marshal.SizeOf(typeof(ExtendedLimits)))||!AssignProcessToJobObject(handle,process.Handle)) {
            var error=new Win32Exception();
            Dispose();
            throw error;
        }
    }
    /// <summary>
    /// Zeroing the handle makes repeated Dispose calls do nothing.
    /// </summary>
    public void Dispose() {
        if(handle!=IntPtr.Zero) {CloseHandle(handle);handle=IntPtr.Zero;}
    }
}
}
