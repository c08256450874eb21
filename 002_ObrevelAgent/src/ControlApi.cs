/*
 * Wraps the service's client HTTP endpoints, all under "api/client/", and holds the signed-in
 * session's bearer token between calls. Every call goes through Request, which serializes the body
 * as JSON, attaches the token when given and turns a failed status into an ApiError. Login and
 * Resume set the token. Profile, Usage, Shadowrocket, Clash, Remember, Heartbeat and Events send
 * it. Suspend, Logout, Forget and Dispose clear it.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Obrevel
{
    public sealed class ControlApi : IDisposable
    {
        /// <summary>
        /// Built with no proxy and no automatic redirects, a 30-second timeout, and a 64 KB
        /// response buffer cap, so larger responses fail instead of being read.
        /// </summary>
        private readonly HttpClient client;
        /// <summary>
        /// Bearer for authenticated calls; null means signed out.
        /// </summary>
        private string token;

        /// <summary>
        /// Reads the base URL from an embedded JSON resource; if the resource is absent the stream
        /// is null and the StreamReader constructor throws.
        /// </summary>
        public static string EmbeddedAddress()
        {
            using (var input = Assembly.GetExecutingAssembly().GetManifestResourceStream("Obrevel.Service.json"))
            using (var reader = new System.IO.StreamReader(input))
            {
                return Json.Serializer.Deserialize<ServiceAddress>(reader.ReadToEnd()).BaseUrl;
            }
        }

        public ControlApi(string address)
        {
            Uri uri;
            bool localDevelopment;
            if (!Uri.TryCreate(address, UriKind.Absolute, out uri)) throw new Exception("服务地址无效，请联系管理员重新提供客户端。");
            localDevelopment = uri.Scheme == "http" && (uri.Host == "127.0.0.1" || uri.Host == "localhost" || uri.Host == "[::1]");
            if (!string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment) || (uri.Scheme != Uri.UriSchemeHttps && !localDevelopment))
                throw new Exception("服务地址无效，请联系管理员重新提供客户端。");
            client = new HttpClient(new HttpClientHandler { UseProxy = false, AllowAutoRedirect = false })
            {
                BaseAddress = new Uri(address.TrimEnd('/') + "/"),
                Timeout = TimeSpan.FromSeconds(30),
                MaxResponseContentBufferSize = 65536
            };
        }

        /// <summary>
        /// Reads the body even on failure so the server's "Message" field can become the error
        /// text; otherwise a generic message is used, with the HTTP status kept on the ApiError.
        /// </summary>
        private async Task<T> Request<T>(string path, HttpMethod method, object data, string bearer = null, CancellationToken cancellation = default(CancellationToken))
        {
            using (var message = new HttpRequestMessage(method, "api/client/" + path))
            {
                if (!string.IsNullOrEmpty(bearer)) message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
                if (data != null) message.Content = new StringContent(Json.Serializer.Serialize(data), Encoding.UTF8, "application/json");
                using (var response = await client.SendAsync(message, cancellation))
                {
                    var body = await response.Content.ReadAsStringAsync();
                    if (!response.IsSuccessStatusCode)
                    {
                        var reason = "服务暂时不可用，请稍后重试。";
                        // A body that is not a JSON object is ignored here, leaving the generic
                        // reason.
                        try { var errorValues = Json.Serializer.Deserialize<Dictionary<string, object>>(body); if (errorValues.ContainsKey("Message")) reason = Convert.ToString(errorValues["Message"]); } catch { }
                        throw new ApiError((int)response.StatusCode, reason);
                    }
                    return Json.Serializer.Deserialize<T>(body);
                }
            }
        }

        public async Task<LoginResult> Login(string username, string password)
        {
            // Cleared first so a failed login leaves the client signed out rather than on an older
            // session.
            token = null;
            var result = await Request<LoginResult>("login", HttpMethod.Post, Json.Obj("Username", username, "Password", password, "Device", DeviceInfo.Current()));
            // A success status with a missing token or username is still treated as failure,
            // reported with code 502.
            if (result == null || string.IsNullOrEmpty(result.Token) || string.IsNullOrEmpty(result.Username)) throw new ApiError(502, "登录服务响应异常，请联系管理员。");
            token = result.Token;
            return result;
        }

        public async Task<RegistrationResult> Register(string username, string password, string confirmPassword)
        {
            // Registration does not sign in; the token is left unchanged.
            var result = await Request<RegistrationResult>("register", HttpMethod.Post, Json.Obj("Username", username, "Password", password, "ConfirmPassword", confirmPassword));
            if (result == null || string.IsNullOrEmpty(result.Username)) throw new ApiError(502, "注册响应异常，请尝试使用该账号登录。");
            return result;
        }

        public Task<ManagedProfile> Profile()
        {
            return Request<ManagedProfile>("config", HttpMethod.Get, null, token);
        }

        public Task<RegistrationStatus> Registration()
        {
            return Request<RegistrationStatus>("registration", HttpMethod.Get, null, null);
        }

        public async Task<AccountUsage> Usage(CancellationToken cancellation)
        {
            var traffic = await Request<MonthlyTraffic>("usage", HttpMethod.Get, null, token, cancellation);
            return AccountUsage.FromTraffic(traffic);
        }

        public Task<ShadowrocketProfile> Shadowrocket()
        {
            // Clash returns the same profile type as Shadowrocket and also posts an empty JSON
            // object.
            return Request<ShadowrocketProfile>("shadowrocket", HttpMethod.Post, Json.Obj(), token);
        }

        public Task<ShadowrocketProfile> Clash()
        {
            return Request<ShadowrocketProfile>("clash", HttpMethod.Post, Json.Obj(), token);
        }

        /// <summary>
        /// Exchanges a remembered token for a new session; unlike Login it checks only Token, and
        /// on failure any existing token stays in place.
        /// </summary>
        public async Task<LoginResult> Resume(string remembered)
        {
            var result = await Request<LoginResult>("resume", HttpMethod.Post, Json.Obj("RememberToken", remembered, "Device", DeviceInfo.Current()));
            if (result == null || string.IsNullOrEmpty(result.Token)) throw new ApiError(502, "自动登录响应异常。");
            token = result.Token;
            return result;
        }

        public async Task<string> Remember()
        {
            // Needs a current session; a null response would throw when reading RememberToken.
            var result = await Request<LoginResult>("remember", HttpMethod.Post, Json.Obj(), token);
            return result.RememberToken;
        }

        public async Task<string> Updates()
        {
            // Unauthenticated; only UpdateUrl is taken from the returned profile.
            var profile = await Request<ManagedProfile>("update", HttpMethod.Get, null, null);
            return profile.UpdateUrl;
        }

        public async Task Suspend()
        {
            // The token is captured and cleared before the request, so the client is signed out
            // even when the server call fails; those failures are swallowed.
            var bearer = token;
            token = null;
            if (string.IsNullOrEmpty(bearer)) return;
            try { await Request<object>("suspend", HttpMethod.Post, Json.Obj(), bearer); } catch { }
        }

        public Task<object> ChangePassword(string username, string oldPassword, string newPassword)
        {
            return Request<object>("password", HttpMethod.Post, Json.Obj("Username", username, "OldPassword", oldPassword, "NewPassword", newPassword));
        }

        public Task<DeviceEvent> Heartbeat(bool connected, int revision)
        {
            return Request<DeviceEvent>("heartbeat", HttpMethod.Post, Json.Obj("Connected", connected, "AppliedRevision", revision, "Version", "0.4.6"), token);
        }

        public Task<DeviceEvent> Events(int revision)
        {
            // The revision goes into the query string as "since".
            return Request<DeviceEvent>("events?since=" + revision, HttpMethod.Get, null, token);
        }

        /// <summary>
        /// Sets the session token directly, with no check against the server.
        /// </summary>
        public void Adopt(string value) { token = value; }
        public string Token { get { return token; } }

        public async Task Logout()
        {
            var bearer = token;
            token = null;
            if (string.IsNullOrEmpty(bearer)) return;
            try { await Request<object>("logout", HttpMethod.Post, Json.Obj(), bearer); } catch { }
        }

        public void Forget() { token = null; }

        public void Dispose()
        {
            // After this, further requests throw because the HttpClient is disposed.
            token = null;
            client.Dispose();
        }
    }
}
