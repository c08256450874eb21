/*
 * Plain data holders for the service's replies (login, registration, device policy, profiles,
 * monthly traffic), plus a device identity helper and an exception that carries a status code.
 * Most types are property bags with no logic. AccountUsage.FromTraffic wraps a traffic reply, and
 * DeviceInfo.Current describes this machine around an identifier kept on disk, so the identifier
 * survives restarts. ApiError lets callers tell service failures apart from other exceptions by
 * type and status.
 */
using System;
using System.IO;

namespace Obrevel
{
    public sealed class ServiceAddress
    {
        public string BaseUrl { get; set; }
    }

    public sealed class LoginResult
    {
        public string Token { get; set; }
        public string RememberToken { get; set; }
        public string Username { get; set; }
        public string DisplayName { get; set; }
        public string DeviceId { get; set; }
    }

    public sealed class RegistrationResult
    {
        public string Username { get; set; }
        public bool ServiceEnabled { get; set; }
        public string Message { get; set; }
    }

    public sealed class RegistrationStatus
    {
        public bool Enabled { get; set; }
        public bool Full { get; set; }
        public int Limit { get; set; }
        public int Used { get; set; }
        public int Remaining { get; set; }
        public string Message { get; set; }
    }

    public sealed class DevicePolicy
    {
        public int Revision { get; set; }
        public double DownloadMbps { get; set; }
        public bool ServerEnforced { get; set; }
    }

    public sealed class ShadowrocketProfile
    {
        public string Uri { get; set; }
        public string ImportUri { get; set; }
        public string ConnectUrl { get; set; }
        public string DeviceId { get; set; }
        public string Message { get; set; }
    }

    public sealed class DeviceEvent
    {
        public bool Revoked { get; set; }
        public string Message { get; set; }
        public DevicePolicy Policy { get; set; }
    }

    public sealed class ManagedProfile
    {
        public int Revision { get; set; }
        public bool Available { get; set; }
        public string Message { get; set; }
        public ServerProfile Server { get; set; }
        public string UpdateUrl { get; set; }
        public DevicePolicy Policy { get; set; }
    }

    public sealed class MonthlyTraffic
    {
        /// <summary>
        /// The byte counts are nullable long values, so an absent count stays distinct from a real
        /// zero.
        /// </summary>
        public bool available { get; set; }
        public string month { get; set; }
        public long? usedBytes { get; set; }
        public long? uploadBytes { get; set; }
        public long? downloadBytes { get; set; }
        public long? monthlyBytes { get; set; }
        public string nextReset { get; set; }
        public bool exhausted { get; set; }
    }

    public sealed class AccountUsage
    {
        public long? monthlyBytes { get; set; }
        public MonthlyTraffic traffic { get; set; }

        /// <summary>
        /// Lifts monthlyBytes to the top level and keeps the same MonthlyTraffic reference in
        /// traffic. A null input gives an instance with both members null rather than throwing.
        /// </summary>
        public static AccountUsage FromTraffic(MonthlyTraffic data)
        {
            return new AccountUsage { monthlyBytes = data == null ? null : data.monthlyBytes, traffic = data };
        }
    }

    public sealed class DeviceInfo
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string OS { get; set; }
        public string Arch { get; set; }
        public string Version { get; set; }

        /// <summary>
        /// Reads the identifier from device-id.txt under the local application data folder,
        /// creating the folder first. When the file is missing or its text does not parse as a
        /// GUID, a new GUID is generated and written back over the file, so later calls return the
        /// same Id. Arch reflects the operating system's bitness, not that of the running process.
        /// </summary>
        public static DeviceInfo Current()
        {
            var app = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Obrevel");
            var file = Path.Combine(app, "device-id.txt");
            Directory.CreateDirectory(app);
            Guid id;
            if (!File.Exists(file) || !Guid.TryParse(File.ReadAllText(file), out id))
            {
                id = Guid.NewGuid();
                File.WriteAllText(file, id.ToString());
            }
            return new DeviceInfo
            {
                Id = id.ToString(),
                Name = Environment.MachineName,
                OS = Environment.OSVersion.VersionString,
                Arch = Environment.Is64BitOperatingSystem ? "x64" : "x86",
                Version = "0.4.6"
            };
        }
    }

    public sealed class ApiError : Exception
    {
        /// <summary>
        /// Set once by the constructor; the message goes to the base Exception.
        /// </summary>
        public readonly int Status;

        public ApiError(int status, string message) : base(message)
        {
            Status = status;
        }
    }
}
