/*
 * Starts Obrevel.exe from the launcher's own folder without waiting for it, and exits with 0, or
 * with 1 after an error dialog if starting fails.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

internal static class Launcher
{
    [STAThread]
    private static int Main()
    {
        try
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            ProcessStartInfo psi = new ProcessStartInfo(Path.Combine(baseDir, "Obrevel.exe"));
            psi.UseShellExecute = false;
            // Using BaseDirectory here keeps relative paths working when the launcher is run from
            // another directory.
            psi.WorkingDirectory = baseDir;
            Process.Start(psi);
            return 0;
        }
        catch
        {
            // Any start failure, such as a missing executable, shows this message asking the user
            // to rerun the installer.
            MessageBox.Show("客户端文件不完整，请重新运行蜡笔小新VPN 安装包修复。", "蜡笔小新VPN");
            return 1;
        }
    }
}
