/*
 * Wires the remote-help product to the local service and adds a self-contained test harness. Peer
 * streams carry a pair of 64-hex-digit certificate hashes: either derived from a mutually
 * authenticated TLS session or received as a binding over a local pipe. The control class hands
 * permits, calls and peer streams off to LocalServiceClient. The fixture runs a GUI callback over
 * a current-user pipe that is bridged to TLS. Run checks owner, session and permit-binding rules
 * plus stream validation, returning 0 on success and 1 on any exception.
 */
using System.Collections.Concurrent;
using System.Drawing;
using System.IO.Pipes;
using System.Net.Security;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Azure.Relay;
using System.Drawing.Drawing2D;

namespace CybeRen.Pilot;
public sealed record RemoteHelpProductContext(Registration Registration, Board Board, RemoteHelpProductInfo Info) { }
public sealed record RemoteHelpPipeRequest(string SessionId, bool Host) { }
public sealed record RemoteHelpPipeBinding(string SessionId, bool IsServer, string LocalHash, string RemoteHash) { }
public sealed class RemoteHelpPeerStream : Stream
{ readonly Stream inner; readonly bool owns; public string LocalHash { get; } public string RemoteHash { get; } public bool IsServer { get; }
  internal RemoteHelpPeerStream(Stream stream, RemoteHelpPipeBinding binding, bool owns)
  { if (binding.LocalHash.Length != 64 || binding.RemoteHash.Length != 64 || !binding.LocalHash.All(Uri.IsHexDigit) || !binding.RemoteHash.All(Uri.IsHexDigit)) throw new IOException("Fernzugriff-Gegenstelle nicht bestätigt."); inner= stream; this.owns=owns; LocalHash=binding.LocalHash; RemoteHash=binding.RemoteHash; IsServer=binding.IsServer; }
  public static RemoteHelpPeerStream FromTls(SslStream tls, bool owns=false)
  { if (!tls.IsMutuallyAuthenticated || !tls.IsEncrypted) throw new IOException("Fernzugriff benötigt gegenseitig geprüfte Verschlüsselung."); var localHash=Convert.ToHexString(SHA256.HashData(tls.LocalCertificate!.GetRawCertData())); var remoteHash=Convert.ToHexString(SHA256.HashData(tls.RemoteCertificate!.GetRawCertData())); return new(tls,new("",tls.IsServer,localHash,remoteHash),owns); }
  /// <summary>
  /// The conversion uses the default owns=false, so disposing the wrapper leaves the TLS stream
  /// open.
  /// </summary>
  public static implicit operator RemoteHelpPeerStream(SslStream tls)=>FromTls(tls);
  /// <summary>
  /// Only forwarding is supported; length, position and seeking throw.
  /// </summary>
  public override bool CanRead=>inner.CanRead; public override bool CanWrite=>inner.CanWrite; public override bool CanSeek=>false; public override long Length=>throw new NotSupportedException(); public override long Position{get=>throw new NotSupportedException(); set=>throw new NotSupportedException();}
  public override void Flush()=>inner.Flush(); public override Task FlushAsync(CancellationToken ct)=>inner.FlushAsync(ct);
  public override int Read(byte[] b,int o,int n)=>inner.Read(b,o,n); public override void Write(byte[] b,int o,int n)=>inner.Write(b,o,n);
  public ValueTask<int> ReadAsync(Memory<byte> b,CancellationToken ct=default)=>inner.ReadAsync(b,ct);
  public ValueTask WriteAsync(ReadOnlyMemory<byte> b,CancellationToken ct=default)=>inner.WriteAsync(b,ct);
  public override Task<int> ReadAsync(byte[] b,int o,int n,CancellationToken ct)=>inner.ReadAsync(b,o,n,ct); public override Task WriteAsync(byte[] b,int o,int n,CancellationToken ct)=>inner.WriteAsync(b,o,n,ct);
  public override long Seek(long offset,SeekOrigin origin)=>throw new NotSupportedException(); public override void SetLength(long value)=>throw new NotSupportedException();
  /// <summary>
  /// The inner stream is closed only when this wrapper was created as its owner.
  /// </summary>
  protected override void Dispose(bool disposing){ if(disposing&&owns)inner.Dispose(); base.Dispose(disposing); } }
public sealed class RemoteHelpProductControl:IRemoteHelpControl,IDisposable
{ RemoteHelpProductContext ctx; string otherId; string root;
  public RemoteHelpProductControl(RemoteHelpProductContext context,string otherId,string root){ctx=context;this.otherId=otherId;this.root=root;}
  public string Root=>root; public string OwnId=>ctx.Registration.HostId; public string TenantId=>ctx.Registration.TenantId; public string OtherId=>otherId;
  public string IssuerPublicKey=>ctx.Info.IssuerPublicKey; public RemoteHelpPerformance Performance{get;set;}
  public void PrepareHost(){}
  /// <summary>
  /// Only the "poll" action is renamed; every other action name reaches the service unchanged.
  /// </summary>
  public Task<T> Call<T>(string action,object payload,CancellationToken ct)=>LocalServiceClient.Call<T>(action=="poll"?"remote-poll":action,payload,false,ct);
  /// <summary>
  /// The session id itself is the payload of the status request that returns the signed permit.
  /// </summary>
  public Task<RemoteHelpSignedPermit> Permit(string session,CancellationToken ct)=>Call<RemoteHelpSignedPermit>("remote-status",session,ct);
  public Task<RemoteHelpPeerStream> Connect(string session,bool host,CancellationToken ct)=>LocalServiceClient.RemoteStream(new(session,host),ct);
  public void Dispose(){} }
public static class RemoteHelpProductFixture
{ static int imageSequence;
  /// <summary>
  /// The 50×50 square at (5,60) alternates colour per call: the first call increments to 1 (odd)
  /// and paints it blue, the second paints it red. Interlocked keeps the counter consistent across
  /// threads. The caller owns the returned bitmap.
  /// </summary>
  public static Bitmap NextImage() { var image=RemoteHelpForm.DemoScreen(); using var g=Graphics.FromImage(image); using var motion=new SolidBrush(Interlocked.Increment(ref imageSequence)%2==0?Color.Red:Color.Blue); g.FillRectangle(motion,5,60,50,50); return image; } 
  public static async Task HostPipe(SslStream tls,Func<RemoteHelpPeerStream,Task> host,CancellationToken ct)
  { var name="BrameRixConnect-RemoteProductFixture-"+Guid.NewGuid().ToString("N"); using var end=CancellationTokenSource.CreateLinkedTokenSource(ct); using var pipe=new NamedPipeServerStream(name,PipeDirection.InOut,1,PipeTransmissionMode.Byte,PipeOptions.Asynchronous|PipeOptions.CurrentUserOnly,0,0,PipeSecurity.CurrentUser);
    // The client reads the server's binding reply before doing anything else. The wrapper does not
    // own the pipe, which its own using disposes after host returns.
    var gui=Task.Run(async()=>{ using var client=new NamedPipeClientStream(".",name,PipeDirection.InOut,PipeOptions.Asynchronous); await client.ConnectAsync(end.Token); LocalReply reply=await PipeProtocol.ReadReply(client,end.Token); if(!reply.Ok)throw new IOException("Fixture pipe rejected"); using var channel=new RemoteHelpPeerStream(client,Wire.Parse<RemoteHelpPipeBinding>(reply.Payload),false); await host(channel);},end.Token);
    // The reply is sent only after a client connects. FromTls throws first if TLS is not mutually
    // authenticated, so no binding is sent in that case. The wrapper does not own tls, so
    // disposing it leaves the connection open for the bridge.
    await pipe.WaitForConnectionAsync(end.Token); using var authenticated=RemoteHelpPeerStream.FromTls(tls); await PipeProtocol.SendReply(pipe,new LocalReply(true,Wire.Serialize(new RemoteHelpPipeBinding("",true,authenticated.LocalHash,authenticated.RemoteHash)),""),end.Token);
    // Awaiting gui propagates any host or handshake failure. Cancelling in finally stops the
    // bridge, and only the shutdown exceptions it may then raise are swallowed.
    var bridge=Frames.Bridge(pipe,tls,end.Token); try{await gui;}finally{end.Cancel(); try{await bridge;}catch(Exception ex)when(ex is OperationCanceledException||ex is IOException||ex is ObjectDisposedException){}}
  }
}

public static class RemoteHelpProductTests
{ public static int Run()
  { int checks=0; void Check(Action action){action();checks++;}
    // Only IOException or UnauthorizedAccessException counts as a rejection. A successful action,
    // or any other exception, reaches the outer catch and makes Run return 1.
    void Reject(Action action){try{action();}catch(Exception ex)when(ex is IOException||ex is UnauthorizedAccessException){checks++;return;} throw new IOException("Unsafe local remote authorization accepted");}
    try
    { var owner="S-1-5-21-1-2-3-1001"; var caller=new RemoteHelpLocalCaller(owner,3);
      // The owner is accepted in Windows session 3. Session 0 and a different SID must both be
      // refused.
      Check(()=>RemoteHelpLocalPolicy.RequireOwner(caller,owner)); Reject(()=>RemoteHelpLocalPolicy.RequireOwner(caller with{SessionId=0},owner)); Reject(()=>RemoteHelpLocalPolicy.RequireOwner(caller with{Sid="S-1-5-21-1-2-3-1002"},owner));
      var reg=new Registration(new string('a',32),new string('b',32),"https://relay-sample.example/usb-product-control-test");
      // The claims match the registration, the request's session, Windows session 3 and the owner
      // SID. Each following Reject changes exactly one of these fields and expects RequireBinding
      // to throw.
      var request=new RemoteHelpPipeRequest(new string('c',32),true); var now=DateTimeOffset.UtcNow; var claims=new RemoteHelpPermitClaims(1,reg.TenantId,request.SessionId,reg.HostId,new string('d',32),new string('e',64),new string('f',64),3,owner,1,now,now.AddSeconds(20),now.AddDays(1));
      Check(()=>RemoteHelpLocalPolicy.RequireBinding(claims,reg,request,caller));
      Reject(()=>RemoteHelpLocalPolicy.RequireBinding(claims with{TenantId=new string('f',32)},reg,request,caller));
      Reject(()=>RemoteHelpLocalPolicy.RequireBinding(claims with{HostId=new string('f',32)},reg,request,caller));
      Reject(()=>RemoteHelpLocalPolicy.RequireBinding(claims with{SessionId=new string('f',32)},reg,request,caller));
      Reject(()=>RemoteHelpLocalPolicy.RequireBinding(claims with{WindowsSessionId=4},reg,request,caller));
      Reject(()=>RemoteHelpLocalPolicy.RequireBinding(claims with{HostUserSid="S-1-5-21-1-2-3-1002"},reg,request,caller));
      // The same claims are expected to be refused when the request is not the host side.
      Reject(()=>RemoteHelpLocalPolicy.RequireBinding(claims,reg,request with{Host=false},caller));
      Reject(()=>{new RemoteHelpPeerStream(new MemoryStream(),new RemoteHelpPipeBinding("",true,"","" ),true);});
      Reject(()=>{new RemoteHelpPeerStream(new MemoryStream(),new RemoteHelpPipeBinding("",true,new string('x',64),new string('a',64)),true);});
      // The stream owns its MemoryStream, so the using disposes both.
      using var good=new RemoteHelpPeerStream(new MemoryStream(new byte[]{1,2,3}),new RemoteHelpPipeBinding("",true,new string('a',64),new string('b',64)),true);
      if(good.ReadByte()!=1||good.LocalHash!=new string('a',64)||!good.IsServer)throw new IOException("Peer stream binding lost");
      // Counted by hand because the read check above is not wrapped in Check.
      checks++;
      Console.WriteLine($"PASS {checks} product user/session isolation and authenticated peer stream checks; no installed service touched."); return 0;
    }catch(Exception e){Console.Error.WriteLine(e);return 1;}
  }
}
