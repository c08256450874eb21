/*
 * Turns the agent's run-at-logon entry on or off for the current user. Apply writes or removes the
 * Run-key value that starts the executable in agent mode, removes a named scheduled task in both
 * directions, and writes a matching StartupApproved record. If enabling fails, the error surfaces
 * as a 409 ApiError, while a failure during disabling is swallowed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using Microsoft.Win32;

namespace Obrevel {
    internal static class LaunchAtStartup {
        private const string AutorunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string ApprovedKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run";
        private const string Name = "Obrevel";
        private const string TaskName = @"\Northlink client startup";

        public static void Apply(string app, bool enabled) {
            try {
                // The Run key is opened for writing, or created if it is missing.
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(AutorunKey, true) ?? Registry.CurrentUser.CreateSubKey(AutorunKey)) {
                    if (key == null) throw new InvalidOperationException("无法创建用户启动项");
                    if (enabled) {
                        RemoveLegacyTask();
                        // The path is quoted so that a folder name with spaces still launches
                        // correctly, and the agent argument follows it.
                        key.SetValue(Name, "\"" + Path.Combine(app, "Obrevel.exe") + "\" agent", RegistryValueKind.String);
                        SetApproval(true);
                    } else {
                        // Passing false stops DeleteValue from throwing when the value is absent.
                        key.DeleteValue(Name, false);
                        RemoveLegacyTask();
                        SetApproval(false);
                    }
                }
            } catch (Exception error) {
                if (enabled) throw new ApiError(409, "已关闭开机加速，无法写入用户启动项：" + error.Message);
            }
        }

        // Remove the boot-time startup task written by an older installer. Ordinary
        // Obrevel.exe users cannot delete a SYSTEM-owned task directly, so
        // schtasks runs elevated to clean it up, at the cost of a one-time UAC prompt.
        private static void RemoveLegacyTask() {
            try {
                // When already elevated, schtasks runs directly with a 10-second wait; otherwise
                // it goes through the shell with the runas verb, which requires UseShellExecute,
                // and gets 60 seconds.
                if (LocalNetworkCore.IsAdmin) {
                    using (Process task = Process.Start(new ProcessStartInfo { FileName = "schtasks.exe", Arguments = "/Delete /TN \"" + TaskName + "\" /F", CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden, UseShellExecute = false })) task.WaitForExit(10000);
                } else {
                    using (Process task = Process.Start(new ProcessStartInfo { FileName = "schtasks.exe", Arguments = "/Delete /TN \"" + TaskName + "\" /F", CreateNoWindow = true, UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden })) task.WaitForExit(60000);
                }
            } catch { }
        }

        private static void SetApproval(bool enabled) {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(ApprovedKey)) {
                if (key == null) return;
                // The 12-byte value differs only in its first byte between enabled and disabled,
                // and the remaining bytes stay zero.
                byte[] value = new byte[12];
                value[0] = (byte)(enabled ? 2 : 3);
                key.SetValue(Name, value, RegistryValueKind.Binary);
            }
        }
    }
}
