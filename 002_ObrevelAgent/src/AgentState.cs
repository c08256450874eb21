/*
 * Holds an agent's reported status as plain settable properties: process and connection flags,
 * identity and token, mode and message, profile, local proxy port and secret, applied revision,
 * download speed and active transport. It contains no logic, so keeping the fields consistent is
 * up to whoever fills them.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Windows;

namespace Obrevel
{
    public sealed class AgentState
    {
        public int Protocol { get; set; }
        public int Pid { get; set; }
        public bool Connected { get; set; }
        public bool Alive { get; set; }
        public bool Busy { get; set; }
        public bool Admin { get; set; }
        public string Token { get; set; }
        public string Username { get; set; }
        public string Mode { get; set; }
        public string Message { get; set; }
        public long ConnectedTicks { get; set; }
        public ManagedProfile Profile { get; set; }
        public int ProxyPort { get; set; }
        public string ProxySecret { get; set; }
        public int AppliedRevision { get; set; }
        public double DownloadMbps { get; set; }
        public string ActiveTransport { get; set; }
    }
}
