/*
 * Stores one remembered login per service address in a file encrypted with Windows DPAPI for the
 * current user, keyed by a SHA-256 hash of the normalized address. It also reads release notes
 * from an embedded JSON resource and provides a small gate that rejects poll results started
 * before a login began or ended.
 */
using System;
using System.IO;
using System.Text;
using System.Reflection;
using System.Security.Cryptography;


namespace Obrevel
{
    public sealed class ReleaseEntry
    {
        public string version { get; set; }
        public string date { get; set; }
        public string title { get; set; }
        public string summary { get; set; }
        public string[] changes { get; set; }
    }
    public sealed class ReleaseCatalog
    {
        public ReleaseEntry[] releases { get; set; }
        public static ReleaseEntry[] Load()
        {
            // Reads the embedded JSON resource in full and returns only its releases array.
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Obrevel.ReleaseNotes.json"))
            using (var reader = new StreamReader(stream))
                return Json.Serializer.Deserialize<ReleaseCatalog>(reader.ReadToEnd()).releases;
        }
    }
    public sealed class RememberedLogin
    {
        public string Username { get; set; }
        public string RememberToken { get; set; }
    }
    public sealed class LoginVault
    {
        private readonly string file;
        private readonly byte[] entropy;
        public LoginVault(string folder, string service)
        {
            Directory.CreateDirectory(folder);
            service = service.TrimEnd('/').ToLowerInvariant();
            if (service == "https://service.example") service = "https://203.0.113.2";
            using (var hash = SHA256.Create()) entropy = hash.ComputeHash(Encoding.UTF8.GetBytes(service));
            // The hash is also the name source: dashed hex such as "AB-CD-…" loses its dashes, and
            // the first 16 characters (8 bytes) name the file.
            file = Path.Combine(folder, "login-" + BitConverter.ToString(entropy).Replace("-", "").Substring(0, 16) + ".dat");
        }
        public void Save(LoginResult login)
        {
            // A login without a token leaves any existing file untouched.
            if (login == null || string.IsNullOrEmpty(login.RememberToken)) return;
            var remembered = new RememberedLogin { Username = login.Username, RememberToken = login.RememberToken };
            var secret = ProtectedData.Protect(Encoding.UTF8.GetBytes(Json.Serializer.Serialize(remembered)),
                entropy, DataProtectionScope.CurrentUser);
            var temp = file + ".tmp";
            File.WriteAllBytes(temp, secret);
            // File.Replace needs an existing destination, so the first save moves the temp file
            // into place instead.
            if (File.Exists(file)) File.Replace(temp, file, null); else File.Move(temp, file);
        }
        public RememberedLogin Load()
        {
            try
            {
                return File.Exists(file) ? Json.Serializer.Deserialize<RememberedLogin>(Encoding.UTF8.GetString(
                    ProtectedData.Unprotect(File.ReadAllBytes(file), entropy, DataProtectionScope.CurrentUser))) : null;
            }
            catch (CryptographicException) { Clear(); return null; }
        }
        public void Clear() { if (File.Exists(file)) File.Delete(file); }
    }
    public sealed class LoginGate
    {
        public bool Busy { get; private set; }
        public int Epoch { get; private set; }
        /// <summary>
        /// Both Begin and End advance Epoch. A poll that captured epoch 0 fails once Begin makes it
        /// 1 and End makes it 2.
        /// </summary>
        public void Begin() { Busy = true; Epoch++; }
        public void End() { Epoch++; Busy = false; }
        public bool AcceptPoll(int epoch) { return !Busy && epoch == Epoch; }
    }
}
