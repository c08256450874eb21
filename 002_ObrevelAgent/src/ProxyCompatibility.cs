/*
 * Finds the local proxy ports that environment variables and Windows Internet Settings point at,
 * then keeps only those still free to bind. ConfiguredPorts gathers the raw values, Parse reduces
 * them to loopback ports, and VacantPorts drops the two given ports and any port IsVacant finds in
 * use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Microsoft.Win32;

namespace Obrevel {
public static class ProxyCompatibility {
    public static int[] Parse(IEnumerable<string> values) {
        var result = new HashSet<int>();
        foreach (var value in values)
        {
            if (String.IsNullOrWhiteSpace(value)) continue;
            foreach (var part in value.Split(';'))
            {
                var text = part.Trim();
                var equals = text.IndexOf('=');
                if (equals >= 0) text = text.Substring(equals + 1).Trim();
                if (!text.Contains("://")) text = "http://" + text;
                Uri endpoint;
                if (Uri.TryCreate(text, UriKind.Absolute, out endpoint)
                    && String.IsNullOrEmpty(endpoint.UserInfo)
                    && (endpoint.Scheme == "http"
                        || endpoint.Scheme == "https"
                        || endpoint.Scheme == "socks"
                        || endpoint.Scheme == "socks5"
                        || endpoint.Scheme == "socks5h")
                    && (endpoint.Host == "127.0.0.1" || endpoint.Host == "localhost")
                    && endpoint.Port >= 1024 && endpoint.Port <= 65535)
                    result.Add(endpoint.Port);
            }
        }
        // The set merges duplicates; the result is the lowest four ports in ascending order, or
        // empty.
        return result.OrderBy(p => p).Take(4).ToArray();
    }
    public static int[] ConfiguredPorts() {
        var values = new System.Collections.Generic.List<string>();
        foreach (var scope in new[] { EnvironmentVariableTarget.Process, EnvironmentVariableTarget.User, EnvironmentVariableTarget.Machine })
            foreach (var name in new[]{"HTTP_PROXY","HTTPS_PROXY","ALL_PROXY"}) values.Add(Environment.GetEnvironmentVariable(name, scope));
        try { using (var settings = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings")) if (settings != null) values.Add(settings.GetValue("ProxyServer") as string); } catch {}
        return Parse(values);
    }
    public static bool IsVacant(int port) {
        // Tests only IPv4 loopback: if an exclusive bind succeeds the port counts as free, and the
        // listener is stopped either way.
        var listener = new TcpListener(IPAddress.Loopback, port);
        try { listener.ExclusiveAddressUse = true; listener.Start(); return true; }
        catch (SocketException) { return false; }
        finally { listener.Stop(); }
    }
    public static int[] VacantPorts(int mixedPort, int apiPort) {
        return ConfiguredPorts().Where(p => p != mixedPort && p != apiPort && IsVacant(p)).ToArray();
    }
}
}
