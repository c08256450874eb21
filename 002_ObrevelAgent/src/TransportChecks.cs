/*
 * Confirms a working connection by fetching a trace page through a caller-built client and
 * returning the exit IP it reports. Establish makes one 15-second attempt with no fallback,
 * otherwise tries 8 then 3 seconds, runs the fallback after network failures and retries once at
 * 12 seconds. SelectFallback can serve as that fallback: it switches the local "proxy" group to
 * "fallback".
 */
using System; using System.Diagnostics; using System.IO; using System.Net.Http; using System.Text; using System.Threading; using System.Threading.Tasks;
namespace Obrevel{
public static class TransportChecks {
 /// <summary>
 /// UseProxy is off so the loopback call is not sent through a system proxy; a non-success status
 /// throws.
 /// </summary>
 public static async Task SelectFallback(int apiPort,string secret,CancellationToken token){using(var handler=new HttpClientHandler{UseProxy=false}) using(var http=new HttpClient(handler){Timeout=TimeSpan.FromSeconds(3)}){http.DefaultRequestHeaders.Authorization=new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer",secret);using(var req=new HttpRequestMessage(HttpMethod.Put,"http://127.0.0.1:"+apiPort+"/proxies/proxy")){req.Content=new StringContent("{\"name\":\"fallback\"}",Encoding.UTF8,"application/json");using(var response=await http.SendAsync(req,token)) response.EnsureSuccessStatusCode();}}}
 static async Task<string> Trace(Func<int,HttpClient> factory,int seconds,CancellationToken token){using(var client=factory(seconds)) using(var response=await client.GetAsync(NetworkChecks.TraceUrl,token)){response.EnsureSuccessStatusCode();return NetworkChecks.ExitIp(await response.Content.ReadAsStringAsync());}}
 public static async Task<TransportResult> Establish(Func<int,HttpClient> factory,Func<Task> fallback,CancellationToken token){
  // Timeouts arrive as TaskCanceledException, so they count as network failures; the token is
  // checked first so real cancellation never triggers the fallback.
  foreach(var seconds in fallback==null?new[]{15}:new[]{8,3}){token.ThrowIfCancellationRequested();try{var result=new TransportResult();result.ExitIp=await Trace(factory,seconds,token);return result;}catch(Exception ex){token.ThrowIfCancellationRequested();if(fallback==null||!(ex is HttpRequestException||ex is TaskCanceledException||ex is IOException))throw;}}
  // Reached only when a fallback exists and every attempt failed; errors here propagate.
  token.ThrowIfCancellationRequested();await fallback();token.ThrowIfCancellationRequested();var recovered=new TransportResult();recovered.ExitIp=await Trace(factory,12,token);recovered.UsedFallback=true;return recovered;
}}
}
