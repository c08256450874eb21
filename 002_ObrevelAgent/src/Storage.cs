/*
 * Holds the data folder and its runtime subfolder, makes random salts, and carries a transport
 * result.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace Obrevel
{
    public sealed class Storage
    {
        public string Folder { get; private set; }
        public string Runtime { get; private set; }

        public Storage(string folder)
        {
            Folder = folder;
            Runtime = Path.Combine(folder, "runtime");
            // Creates the parent folder as well and does nothing when the folder already exists.
            Directory.CreateDirectory(Runtime);
        }
    }

    public static class Passwords
    {
        public static string Salt()
        {
            // 24 random bytes encode to 32 Base64 characters with no padding.
            var bytes = new byte[24];
            using (var random = RandomNumberGenerator.Create()) random.GetBytes(bytes);
            return Convert.ToBase64String(bytes);
        }
    }

    public sealed class TransportResult
    {
        public string ExitIp { get; set; }
        public bool UsedFallback { get; set; }
    }
}
