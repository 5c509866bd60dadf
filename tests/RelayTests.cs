/*
 * Opens a Hybrid Connections listener, connects the program's RelayClient84 to the same address,
 * and checks that four bytes travel each way; the listener is closed in finally even when an
 * assertion fails.
 */
using System.Text;
using CybeRen.Pilot;
using Microsoft.Azure.Relay;
using Xunit;
namespace Tests;
public class RelayTests{
// A listener and the program's own relay client meet through the stand-in and exchange bytes both ways.
[Fact] public async Task ClientAndListenerExchangeBytes(){
 // Binding port 0 lets the system pick a free loopback port; the listener stops at once so only
 // the number is kept, for the variable set next.
 var port=new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback,0);port.Start();var free=((System.Net.IPEndPoint)port.LocalEndpoint).Port;port.Stop();
 Environment.SetEnvironmentVariable("RELAY_STUB_PORT",free.ToString());
 var address=new Uri("sb://relay-test.example/round-trip");var key=Convert.ToBase64String(new byte[32]);
 var listener=new HybridConnectionListener(address,TokenProvider.CreateSharedAccessSignatureTokenProvider("listen",key),true);await listener.OpenAsync(CancellationToken.None);
 // The accept is started before the client connects, so the connection made below meets a waiting
 // accept.
 try{var accept=listener.AcceptConnectionAsync();
  using var client=await RelayClient84.Create(address,TokenProvider.CreateSharedAccessSignatureTokenProvider("listen",key)).CreateConnectionAsync();
  using var server=(await accept)!;
  await client.WriteAsync(Encoding.UTF8.GetBytes("ping"),0,4);var b=new byte[4];await server.ReadAsync(b,0,4);Assert.Equal("ping",Encoding.UTF8.GetString(b));
  await server.WriteAsync(Encoding.UTF8.GetBytes("pong"),0,4);await client.ReadAsync(b,0,4);Assert.Equal("pong",Encoding.UTF8.GetString(b));}
 finally{await listener.CloseAsync(TimeSpan.FromSeconds(5));}}
}
