/*
 * Reports through its exit code whether the install directory named by its one argument is in use:
 * 0 when free, 2 when a matching mutex exists or a listed file can't be opened exclusively, 3 on
 * bad arguments or other errors.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;

internal static class InstallGuard
{
    private static int Main(string[] args)
    {
        if (args.Length != 1)
        {
            return 3;
        }

        try
        {
            string fullRoot = Path.GetFullPath(args[0]);
            // Forcing exactly one trailing backslash makes C:\App and C:\App\ give the same mutex
            // name.
            string root = fullRoot.TrimEnd('\\') + "\\";
            string mutexName;
            using (SHA256 hash = SHA256.Create())
            {
                // The name is the first 24 hex digits of SHA-256 over the lowercased root plus the
                // user's SID, so it differs per user and per directory.
                mutexName = "Local\\Obrevel.Agent." + BitConverter.ToString(
                    hash.ComputeHash(Encoding.UTF8.GetBytes(root.ToLowerInvariant() + WindowsIdentity.GetCurrent().User.Value))
                ).Replace("-", "").Substring(0, 24);
            }
            try
            {
                using (Mutex ignored = Mutex.OpenExisting(mutexName))
                {
                    return 2;
                }
            }
            catch (WaitHandleCannotBeOpenedException)
            {
            }

            string[] files = { "Obrevel.exe", "Obrevel.Agent.exe", "Obrevel.Updater.exe", "Obrevel.Launcher.exe", "core\\sing-box.exe", "core\\libcronet.dll" };
            foreach (string file in files)
            {
                string path = Path.Combine(root, file);
                if (File.Exists(path))
                {
                    // An exclusive open throws IOException while any process holds the file;
                    // absent files are skipped.
                    using (FileStream ignored = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                    {
                    }
                }
            }
            return 0;
        }
        catch (IOException)
        {
            return 2;
        }
        catch (UnauthorizedAccessException)
        {
            return 2;
        }
        catch
        {
            return 3;
        }
    }
}
