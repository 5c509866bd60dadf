// Small stand-in for the unavailable Microsoft.Azure.Relay package: the loopback rendezvous that replaces the relay service.
using System.Net;
using System.Net.Sockets;
using System.Text;
namespace Microsoft.Azure.Relay;
// RELAY_STUB_PORT points the addresses listeners and clients open at 127.0.0.1 on that port. The first listener that
// opens in a process takes the port; clients name their hybrid connection (host and path of the
// address) in the first line, their token (empty without one) in the second, and get "OK" or
// "ERR reason" back, after which the socket belongs to both ends. HTTP requests to that port go to
// the RequestHandler of the listener whose path starts the request path.
internal static class RelayHub
{
 internal const string PortVariable="RELAY_STUB_PORT";
 static readonly object gate=new();
 static readonly Dictionary<string,HybridConnectionListener> listeners=new();
 static TcpListener? tcp;
 internal static int Port()
 {
  if(!int.TryParse(Environment.GetEnvironmentVariable(PortVariable),out var port)||port is<1 or>65535)
   throw new RelayException("Relay nicht erreichbar: "+PortVariable+" ist nicht gesetzt.");
  return port;
 }
 internal static string Key(Uri address)=>(address.Host+"/"+address.AbsolutePath.Trim('/')).ToLowerInvariant();
 internal static void Register(HybridConnectionListener listener)
 {
  var port=Port();var key=Key(listener.Address);
  lock(gate)
  {
   if(listeners.ContainsKey(key))throw new RelayException("Für diese Hybridverbindung ist schon ein Listener geöffnet.");
   if(tcp is null)
   {
    var socket=new TcpListener(IPAddress.Loopback,port);
    try{socket.Start();}catch(SocketException error){throw new RelayException("Relay-Port "+port+" ist belegt.",error);}
    tcp=socket;_=Accept(socket);
   }
   listener.IsOnline=true;listeners.Add(key,listener);
  }
 }
 internal static void Unregister(HybridConnectionListener listener)
 {
  lock(gate)
  {
   var key=Key(listener.Address);
   if(listeners.TryGetValue(key,out var current)&&current==listener)listeners.Remove(key);
   if(listeners.Count==0&&tcp is not null){tcp.Stop();tcp=null;}
  }
 }
 static async Task Accept(TcpListener socket)
 {
  while(true)
  {
   TcpClient client;
   try{client=await socket.AcceptTcpClientAsync().ConfigureAwait(false);}catch{return;}
   _=Serve(client);
  }
 }
 static async Task Serve(TcpClient client)
 {
  try
  {
   var stream=client.GetStream();var first=await ReadLine(stream).ConfigureAwait(false);
   if(first.StartsWith("CONNECT ",StringComparison.Ordinal))
   {
    var address=new Uri(first.Substring(8));var token=await ReadLine(stream).ConfigureAwait(false);
    HybridConnectionListener? listener;lock(gate)listeners.TryGetValue(Key(address),out listener);
    var problem=listener is null||!listener.IsOnline?"Kein Listener für diese Hybridverbindung.":token.Length==0?null:listener.Check(token);
    await WriteLine(stream,problem is null?"OK":"ERR Verbindung abgewiesen: "+problem).ConfigureAwait(false);
    if(problem is null&&listener!.Offer(new HybridConnectionStream(client)))return;
    client.Close();
   }
   else if(first.EndsWith(" HTTP/1.1",StringComparison.Ordinal)||first.EndsWith(" HTTP/1.0",StringComparison.Ordinal))await Http(client,stream,first).ConfigureAwait(false);
   else client.Close();
  }
  catch{client.Close();}
 }
 static async Task Http(TcpClient client,NetworkStream stream,string first)
 {
  var parts=first.Split(' ');var target=parts[1];var path=target.Split('?')[0].TrimEnd('/')+"/";
  var headers=new WebHeaderCollection();string line;
  while((line=await ReadLine(stream).ConfigureAwait(false)).Length>0){var i=line.IndexOf(':');if(i>0)headers.Add(line.Substring(0,i).Trim(),line.Substring(i+1).Trim());}
  var body=new byte[int.TryParse(headers["Content-Length"],out var length)?length:0];
  for(int read=0,n;read<body.Length;read+=n)if((n=await stream.ReadAsync(body,read,body.Length-read).ConfigureAwait(false))==0)throw new IOException("Anfrage unvollständig.");
  HybridConnectionListener? listener;
  lock(gate)listener=listeners.Values.FirstOrDefault(x=>x.IsOnline&&x.RequestHandler is not null&&path.StartsWith("/"+x.Address.AbsolutePath.Trim('/')+"/",StringComparison.OrdinalIgnoreCase));
  var response=new RelayedHttpListenerResponse(client);
  if(listener is null){response.StatusCode=HttpStatusCode.NotFound;await response.CloseAsync().ConfigureAwait(false);return;}
  if(headers["ServiceBusAuthorization"] is { } token&&listener.Check(token) is not null){response.StatusCode=HttpStatusCode.Unauthorized;await response.CloseAsync().ConfigureAwait(false);return;}
  listener.RequestHandler!(new RelayedHttpListenerContext(new RelayedHttpListenerRequest(parts[0],new Uri(new Uri("https://"+listener.Address.Authority),target),new MemoryStream(body,false)),response));
 }
 internal static async Task<string> ReadLine(Stream stream)
 {
  var line=new MemoryStream();var one=new byte[1];
  while(true)
  {
   if(await stream.ReadAsync(one,0,1).ConfigureAwait(false)==0)throw new IOException("Relay-Verbindung vorzeitig beendet.");
   if(one[0]==(byte)'\n')break;
   if(line.Length>=65536)throw new IOException("Relay-Zeile zu lang.");
   line.WriteByte(one[0]);
  }
  return Encoding.UTF8.GetString(line.ToArray()).TrimEnd('\r');
 }
 internal static Task WriteLine(Stream stream,string text){var bytes=Encoding.UTF8.GetBytes(text+"\n");return stream.WriteAsync(bytes,0,bytes.Length);}
}
