/*
 * Relays loopback TCP connections and UDP datagrams to one resolved server endpoint, throttling
 * server-to-client bytes through a shared DownloadBudget. Start resolves the host, binds a TCP
 * listener on an ephemeral loopback port and a UDP socket on the same port number, then launches
 * accept, receive and expiry loops as background tasks. Each accepted TCP client gets its own
 * outbound connection with two copy loops. Each loopback UDP source gets its own connected
 * outbound socket, kept in a dictionary keyed by source endpoint. Dispose cancels the shared token
 * and closes every listener, socket and tracked flow, which ends the loops.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Obrevel {
  public sealed class DownloadRelay : IDisposable {
    private readonly DownloadBudget budget;
    private readonly CancellationTokenSource stop = new CancellationTokenSource();
    private readonly List<TcpClient> clients = new List<TcpClient>();
    private readonly Dictionary<string, UdpFlow> flows = new Dictionary<string, UdpFlow>();
    private TcpListener tcp;
    private UdpClient udp;
    private IPEndPoint target;
    public int Port {get;private set;}
    public DownloadRelay(DownloadBudget value) {budget=value;}
    public async Task Start(string host, int port) {
      IPAddress[] addresses = await Dns.GetHostAddressesAsync(host);
      if(addresses.Length==0) throw new Exception("服务器地址无法解析。");
      // The first IPv4 address is preferred, falling back to whatever was resolved first.
      IPAddress address=Array.Find(addresses,a=>a.AddressFamily==AddressFamily.InterNetwork)??addresses[0];
      target=new IPEndPoint(address,port);
      tcp=new TcpListener(IPAddress.Loopback,0);
      tcp.Start();
      Port=((IPEndPoint)tcp.LocalEndpoint).Port;
      // Binding UDP to the TCP port number lets the one Port value serve both protocols.
      udp=new UdpClient(new IPEndPoint(IPAddress.Loopback,Port));
      Run(Accept()); Run(ReceiveUdp()); Run(Expire());
    }
    /// <summary>
    /// Reading t.Exception marks a fault as observed so it is not raised as unobserved; tasks that
    /// succeed run no continuation.
    /// </summary>
    private static void Run(Task task) {task.ContinueWith(t=>{var ignored=t.Exception;},TaskContinuationOptions.OnlyOnFaulted);}
    private async Task Accept() {
      try {
        while(!stop.IsCancellationRequested) {
          var local=await tcp.AcceptTcpClientAsync();
          // Forward also adds each remote socket to this list, so a relayed pair counts twice
          // against the 512 limit.
          lock(clients) {if(clients.Count>=512){local.Close();continue;}clients.Add(local);}
          Run(Forward(local));
        }
      } catch {}
    }
    private async Task Copy(Stream source, Stream destination, bool download) {
      var buffer=new byte[16384]; int count;
      while((count=await source.ReadAsync(buffer,0,buffer.Length,stop.Token))>0) {
        // Only the server-to-client direction waits on the budget before writing, so downloads are
        // throttled and uploads are not.
        if(download) await budget.Take(count,stop.Token);
        await destination.WriteAsync(buffer,0,count,stop.Token);
      }
    }
    private async Task Forward(TcpClient local) {
      using(local)
      using(TcpClient remote=new TcpClient(target.AddressFamily)) {
        lock(clients){ clients.Add(remote); }
        try {
          local.NoDelay=true; remote.NoDelay=true;
          Task connect=remote.ConnectAsync(target.Address,target.Port);
          // The delay shares the stop token, so cancelling during a connect also ends up in this
          // timeout exception.
          if(await Task.WhenAny(connect,Task.Delay(10000,stop.Token))!=connect) throw new IOException("Connect timeout");
          await connect;
          Task upload=Copy(local.GetStream(),remote.GetStream(),false);
          Task download=Copy(remote.GetStream(),local.GetStream(),true);
          // Closing both sockets as soon as one direction ends makes the other copy loop's pending
          // read fail; WhenAll then waits for it and discards its error.
          await Task.WhenAny(upload,download); local.Close(); remote.Close();
          try{await Task.WhenAll(upload,download);}catch{}
        } catch {
        } finally { lock(clients){ clients.Remove(local); clients.Remove(remote); } }
      }
    }
    private sealed class UdpFlow { public UdpClient Remote; public IPEndPoint Local; public DateTime Last; }
    private async Task ReceiveUdp() {
      try {
        while(!stop.IsCancellationRequested) {
          UdpReceiveResult received;
          // Windows reports a local client that has gone away on the next receive of this shared socket.
          try {received=await udp.ReceiveAsync();} catch(SocketException e) when(e.SocketErrorCode==SocketError.ConnectionReset) {continue;}
          // Datagrams from non-loopback sources are dropped.
          if(!IPAddress.IsLoopback(received.RemoteEndPoint.Address)) continue;
          string key=received.RemoteEndPoint.ToString();
          UdpFlow flow;
          lock(flows) {
            if(!flows.TryGetValue(key,out flow)) {
              // With 256 flows open, datagrams from new sources are dropped without being sent.
              if(flows.Count>=256) continue;
              flow=new UdpFlow{Remote=new UdpClient(target.AddressFamily),Local=received.RemoteEndPoint};
              // A connected socket needs no endpoint on SendAsync and only receives datagrams from
              // the target.
              flow.Remote.Connect(target);
              flows.Add(key,flow); Run(ReturnUdp(key,flow));
            }
            flow.Last=DateTime.UtcNow;
          }
          try {
            await flow.Remote.SendAsync(received.Buffer,received.Buffer.Length);
          } catch {}
        }
      } catch {}
    }
    /// <summary>
    /// The loop ends when Expire or Dispose closes the socket; the flow is removed only if the key
    /// still maps to this instance, so a newer flow under the same key stays.
    /// </summary>
    private async Task ReturnUdp(string key, UdpFlow flow) {
      try {
        while(!stop.IsCancellationRequested) {
          var received=await flow.Remote.ReceiveAsync();
          await budget.Take(received.Buffer.Length,stop.Token);
          await udp.SendAsync(received.Buffer,received.Buffer.Length,flow.Local);
          flow.Last=DateTime.UtcNow;
        }
      } catch {}
      finally { flow.Remote.Close(); lock(flows) { UdpFlow current; if(flows.TryGetValue(key,out current) && current==flow) flows.Remove(key); } }
    }
    private async Task Expire() {
      try {
        while(!stop.IsCancellationRequested) {
          await Task.Delay(10000,stop.Token);
          // Closing idle sockets here, rather than removing entries, avoids changing the
          // dictionary during enumeration; ReturnUdp removes them, so a flow idles 60 to about 70
          // seconds.
          lock(flows) foreach(var flow in flows.Values) if((DateTime.UtcNow-flow.Last).TotalSeconds>60) flow.Remote.Close();
        }
      } catch {}
    }
    public void Dispose() {
      stop.Cancel(); if(tcp!=null) tcp.Stop(); if(udp!=null) udp.Close();
      lock(clients) foreach(var client in clients) client.Close();
      lock(flows) foreach(var flow in flows.Values) flow.Remote.Close();
    }
  }
}
