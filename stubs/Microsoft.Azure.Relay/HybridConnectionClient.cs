// Small stand-in for the unavailable Microsoft.Azure.Relay package: sender side of a hybrid connection, meets the listener through RelayHub.
using System.Net;
using System.Net.Sockets;
namespace Microsoft.Azure.Relay;
public sealed class HybridConnectionClient
{
 readonly Uri address;readonly TokenProvider? tokenProvider;
 public HybridConnectionClient(Uri address,bool webSocket){this.address=address;}
 public HybridConnectionClient(Uri address,TokenProvider tokenProvider,bool webSocket){this.address=address;this.tokenProvider=tokenProvider;}
 public TimeSpan OperationTimeout{get;set;}=TimeSpan.FromMinutes(1);
 // Completes once the listener of the same hybrid connection has taken the connection; a client
 // without a token provider connects without a token.
 public async Task<HybridConnectionStream> CreateConnectionAsync()
 {
  var port=RelayHub.Port();
  var tcp=new TcpClient(AddressFamily.InterNetwork);
  using var timer=new CancellationTokenSource(OperationTimeout);
  var expire=timer.Token.Register(tcp.Close);
  try
  {
   await tcp.ConnectAsync(IPAddress.Loopback,port).ConfigureAwait(false);
   var token=tokenProvider is null?"":(await tokenProvider.GetTokenAsync(address.AbsoluteUri,TimeSpan.FromHours(1)).ConfigureAwait(false)).TokenString;
   var stream=tcp.GetStream();
   await RelayHub.WriteLine(stream,"CONNECT "+address.AbsoluteUri).ConfigureAwait(false);
   await RelayHub.WriteLine(stream,token).ConfigureAwait(false);
   var reply=await RelayHub.ReadLine(stream).ConfigureAwait(false);
   if(reply!="OK")throw new RelayException(reply.StartsWith("ERR ",StringComparison.Ordinal)?reply.Substring(4):"Ungültige Antwort des Relays.");
   expire.Dispose();
   if(timer.IsCancellationRequested)throw new TimeoutException("Relay-Verbindung nicht rechtzeitig hergestellt.");
   return new HybridConnectionStream(tcp);
  }
  catch(Exception error)
  {
   expire.Dispose();tcp.Close();
   if(timer.IsCancellationRequested)throw new TimeoutException("Relay-Verbindung nicht rechtzeitig hergestellt.",error);
   if(error is RelayException)throw;
   throw new RelayException("Relay nicht erreichbar.",error);
  }
 }
}
