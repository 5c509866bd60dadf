using System.Drawing;
using System.Drawing.Imaging;
using System.Net.Sockets;
using System.Security.Authentication;
using CybeRen.Pilot;
using Xunit;
namespace Tests;
// Remote help rules the jobs of the cluster rest on, in-process: screen wire, delta frames, motion copies,
// network recovery, the peer stream and the clipboard file request. The jobs that pass are started in PilotJobTests.
public class RemoteHelpJobTests{
static readonly string Session=Guid.NewGuid().ToString("N");
static string Png(){using var b=new Bitmap(2,2);using var s=new MemoryStream();b.Save(s,ImageFormat.Png);return Convert.ToBase64String(s.ToArray());}
static byte[] Frame(RemoteHelpCopy[]? copies)=>RemoteHelpScreenWire.Encode(new("screen-v5",Session,Frame:Wire.Serialize(new RemoteHelpScreenUpdate(5,Session,3,640,480,false,[new(0,0,2,2,"png",Png())],copies))));
// A copy is six ushorts and a long on the wire; null and empty copy lists stay apart; other kinds keep their fields.
[Fact] public void ScreenWireRoundTrips(){
 var copy=new RemoteHelpCopy(1,2,30,40,50,60,2);
 Assert.Equal(20,Frame([copy]).Length-Frame([]).Length);
 var update=Wire.Parse<RemoteHelpScreenUpdate>(RemoteHelpScreenWire.Decode(Frame([copy])).Frame!);
 Assert.Equal(copy,Assert.Single(update.Copies!));Assert.Equal((3L,640,480,false),(update.Sequence,update.Width,update.Height,update.Keyframe));
 Assert.Null(Wire.Parse<RemoteHelpScreenUpdate>(RemoteHelpScreenWire.Decode(Frame(null)).Frame!).Copies);
 Assert.Empty(Wire.Parse<RemoteHelpScreenUpdate>(RemoteHelpScreenWire.Decode(Frame([])).Frame!).Copies!);
 var request=Guid.NewGuid().ToString("N");
 var text=RemoteHelpScreenWire.Decode(RemoteHelpScreenWire.Encode(new("clipboard-result",Session,RequestId:request,Text:"Grüße")));
 Assert.Equal(("clipboard-result",Session,request,"Grüße"),(text.Kind,text.SessionId,text.RequestId,text.Text));
 Assert.Equal(7L,RemoteHelpScreenWire.Decode(RemoteHelpScreenWire.Encode(new("desktop-epoch",Session,DesktopEpoch:7))).DesktopEpoch);
 Assert.Equal(9L,RemoteHelpScreenWire.Decode(RemoteHelpScreenWire.Encode(new("screen-current",Session,ViewRevision:9))).ViewRevision);}
// Bodies that do not end where their fields end, copies off the screen, a null-copies flag with copies, unknown
// kinds and oversized length prefixes are refused before anything is drawn.
[Fact] public async Task ScreenWireRefusesMalformedBodies(){
 var frame=Frame([new(0,0,0,0,1,1)]);
 Assert.Throws<IOException>(()=>RemoteHelpScreenWire.Decode([..frame,0]));
 Assert.Throws<IOException>(()=>RemoteHelpScreenWire.Decode(frame.Take(frame.Length-1).ToArray()));
 var flagged=(byte[])frame.Clone();flagged[33]|=4;Assert.Throws<IOException>(()=>RemoteHelpScreenWire.Decode(flagged));
 Assert.Throws<IOException>(()=>Frame([new(1921,0,0,0,1,1)]));
 Assert.Throws<IOException>(()=>RemoteHelpScreenWire.Encode(new("screen-current",Session)));
 Assert.Throws<IOException>(()=>RemoteHelpScreenWire.Encode(new("frame",Session)));
 Assert.Throws<IOException>(()=>RemoteHelpScreenWire.Encode(new("clipboard-result",Session,Text:"x")));
 await Assert.ThrowsAsync<IOException>(()=>RemoteHelpScreenWire.Read(new MemoryStream([0,3,0xD0,0x91,..new byte[21]]),default));}
// A textured block on a flat background, moved by (dx,dy); four bytes per pixel as the matcher reads them.
static byte[] Scene(int width,int height,int dx,int dy){var f=new byte[width*height*4];
 for(int y=0;y<height;y++)for(int x=0;x<width;x++){int i=(y*width+x)*4,bx=x-16-dx,by=y-16-dy;bool block=bx>=0&&bx<280&&by>=0&&by<200;
  f[i]=(byte)(block?(bx*7^by*13):30);f[i+1]=(byte)(block?bx+by:60);f[i+2]=(byte)(block?by*3:90);f[i+3]=255;}return f;}
static Bitmap Image(byte[] pixels,int width,int height){var b=new Bitmap(width,height,PixelFormat.Format32bppArgb);var d=b.LockBits(new(0,0,width,height),ImageLockMode.WriteOnly,b.PixelFormat);
 System.Runtime.InteropServices.Marshal.Copy(pixels,0,d.Scan0,pixels.Length);b.UnlockBits(d);return b;}
// The matcher finds the move, its copies rebuild the moved pixels from the old frame, and the legacy matcher
// agrees; hints that are missing, zero or as large as the frame find nothing.
[Fact] public void MotionCopiesRebuildTheMovedBlock(){
 var before=Scene(320,240,0,0);var after=Scene(320,240,16,8);
 var copies=RemoteHelpMotion.Find(before,after,320,240,new(16,8));
 Assert.NotEmpty(copies);var rebuilt=RemoteHelpMotion.Apply(before,320,copies);
 foreach(var c in copies){Assert.Equal((c.X-16,c.Y-8,0L),(c.SourceX,c.SourceY,c.SourceSequence));
  for(int y=c.Y;y<c.Y+c.Height;y++)for(int x=c.X;x<c.X+c.Width;x++)Assert.Equal(after[(y*320+x)*4],rebuilt[(y*320+x)*4]);}
 foreach(Point? hint in new Point?[]{new(16,8),new(17,7),new(-16,-8),null,Point.Empty,new(320,0),new(int.MinValue,0)})
  Assert.Equal(LegacyMotionFind271.Find(before,after,320,240,hint),RemoteHelpMotion.Find(before,after,320,240,hint));
 Assert.Empty(RemoteHelpMotion.Find(before,after,320,240,new(int.MinValue,0)));Assert.Empty(RemoteHelpMotion.Find(before,(byte[])before.Clone(),320,240,new(16,8)));}
// Encoder and decoder agree: a keyframe, then a delta that carries the move as copies, rebuild the screen
// pixel for pixel; a replayed or foreign update is refused and leaves the picture as it was.
[Fact] public void DeltaFramesRebuildTheScreen(){
 var encoder=new RemoteHelpDeltaEncoder(false);using var decoder=new RemoteHelpDeltaDecoder();
 using var first=Image(Scene(320,240,0,0),320,240);using var second=Image(Scene(320,240,16,8),320,240);
 var key=encoder.Encode(Session,1,first,0);using(decoder.Apply(key,Session)){}
 var delta=encoder.Encode(Session,2,second,1,new(16,8));
 var update=Wire.Parse<RemoteHelpScreenUpdate>(delta);Assert.False(update.Keyframe);Assert.NotEmpty(update.Copies!);
 Assert.Equal(update,Wire.Parse<RemoteHelpScreenUpdate>(RemoteHelpScreenWire.Decode(RemoteHelpScreenWire.Encode(new("screen-v5",Session,Frame:delta))).Frame!),new UpdateComparer());
 using(var shown=decoder.Apply(delta,Session))for(int y=0;y<240;y+=3)for(int x=0;x<320;x+=3)Assert.Equal(second.GetPixel(x,y).ToArgb(),shown.GetPixel(x,y).ToArgb());
 Assert.Throws<IOException>(()=>decoder.Apply(delta,Session));
 Assert.Throws<IOException>(()=>decoder.Apply(encoder.Encode(Session,3,first,2),Guid.NewGuid().ToString("N")));}
sealed class UpdateComparer:IEqualityComparer<RemoteHelpScreenUpdate>{
 public bool Equals(RemoteHelpScreenUpdate? a,RemoteHelpScreenUpdate? b)=>a!.Sequence==b!.Sequence&&a.Copies!.SequenceEqual(b.Copies!)&&a.Tiles.SequenceEqual(b.Tiles)&&a.ResetHistory==b.ResetHistory;
 public int GetHashCode(RemoteHelpScreenUpdate x)=>0;}
// Only a chain that holds a connectivity error and nothing that rules it out counts as a network failure.
[Fact] public void NetworkFailureRules(){
 Assert.True(RemoteHelpNetworkRecovery.IsNetworkFailure(new IOException("a",new SocketException(11001))));
 Assert.True(RemoteHelpNetworkRecovery.IsNetworkFailure(new TimeoutException()));
 Assert.False(RemoteHelpNetworkRecovery.IsNetworkFailure(new IOException("revoked")));
 Assert.False(RemoteHelpNetworkRecovery.IsNetworkFailure(new IOException("a",new AuthenticationException("b",new SocketException(11001)))));
 Assert.False(RemoteHelpNetworkRecovery.IsNetworkFailure(new IOException("a",new InvalidOperationException("bug"))));
 Assert.False(RemoteHelpNetworkRecovery.IsNetworkFailure(new IOException("a",new OperationCanceledException())));
 Exception deep=new SocketException(11001);for(int i=0;i<16;i++)deep=new IOException("x",deep);Assert.False(RemoteHelpNetworkRecovery.IsNetworkFailure(deep));
 Assert.Equal(new RemoteHelpRequestEnded().Message,RemoteHelpNetworkRecovery.EndMessage(new RemoteHelpRequestEnded()));
 Assert.StartsWith("Fernzugriff beendet.",RemoteHelpNetworkRecovery.EndMessage(new IOException("intern")));}
// Reads are tried three times, commands once; both end as the unavailable control service; a success stops the retries.
[Fact] public async Task OnlyReadsAreRetried(){
 foreach(var (action,expected) in new[]{("poll",3),("remote-status",3),("remote-pair",1)}){int calls=0;
  var error=await Assert.ThrowsAsync<RemoteHelpControlUnavailable>(()=>RemoteHelpNetworkRecovery.Call<int>(action,_=>{calls++;throw new SocketException(11001);},CancellationToken.None));
  Assert.Equal((expected,action),(calls,error.Action));}
 int tries=0;Assert.Equal(5,await RemoteHelpNetworkRecovery.Call("poll",_=>++tries<2?throw new SocketException(11001):Task.FromResult(5),CancellationToken.None));
 tries=0;await Assert.ThrowsAsync<IOException>(()=>RemoteHelpNetworkRecovery.Call<int>("poll",_=>{tries++;throw new IOException("revoked");},CancellationToken.None));Assert.Equal(1,tries);}
// A session keeps one read pending on its peer stream (Link.Fill); a write on the same stream still goes out meanwhile.
[Fact] public async Task PeerStreamWritesWhileReadPends(){
 var link=await Run.Loopback();using var client=link.Client;using var server=link.Server;
 var binding=new RemoteHelpPipeBinding("",true,new string('a',64),new string('b',64));
 using var a=new RemoteHelpPeerStream(client.GetStream(),binding,false);using var b=new RemoteHelpPeerStream(server.GetStream(),binding,false);
 var pending=Task.Run(()=>a.ReadAsync(new byte[1],0,1));await Task.Delay(200);var write=Task.Run(()=>a.WriteAsync([7],0,1));var alone=write.Wait(5000);
 await b.WriteAsync([8],0,1);Assert.Equal(1,await pending);await write;Assert.True(alone);
 var got=new byte[1];Assert.Equal(1,await b.ReadAsync(got,0,1));Assert.Equal(7,got[0]);}
// The host window serves a request its trust rule accepts (TrustedRemoteMonitor224: the policy's viewer while Matches holds)
// without asking; any other request waits for Zulassen/Ablehnen.
[Fact] public void HostWindowAsksUnlessTrusted(){
 string viewer=new('c',32);var request=new RemoteHelpSessionStateView(Session,new('a',32),new('b',32),viewer,"requested");
 using var form=new RemoteHelpWindowsHostForm(Run.Temp(),true,trusted:(r,_)=>Task.FromResult(r.ViewerId==viewer));form.Show();
 // Asked from a worker thread, as the session driver asks.
 Task<bool> Ask(RemoteHelpSessionStateView r)=>Task.Run(()=>(Task<bool>)typeof(RemoteHelpWindowsHostForm).GetMethod("Ask",System.Reflection.BindingFlags.NonPublic|System.Reflection.BindingFlags.Instance)!.Invoke(form,[r,CancellationToken.None])!);
 void Pump(Func<bool> done){for(var i=0;i<100&&!done();i++){System.Windows.Forms.Application.DoEvents();Thread.Sleep(20);}}
 var trusted=Ask(request);Pump(()=>trusted.IsCompleted);Assert.True(trusted.IsCompleted&&trusted.Result);Assert.Equal("Vorschau · keine Bildschirmfreigabe.",form.TestStatus);
 var asked=Ask(request with{ViewerId=new('d',32)});Pump(()=>form.TestStatus.StartsWith("Anfrage wartet"));
 Assert.Equal("Anfrage wartet auf deine Zustimmung.",form.TestStatus);Assert.False(asked.IsCompleted);form.Close();Pump(()=>asked.IsCompleted);Assert.True(asked.IsCompleted);Assert.False(asked.Result);}
// A file request goes out as "clipboard-files" with the shown frame's epoch; only the matching reply answers it,
// an error reply ends it as IOException, and without agreed file copy nothing is sent.
[Fact] public async Task ClipboardFileRequestCarriesEpochAndReply(){
 using var clipboard=new RemoteClipboard303();var request=new FileRequest311("begin","",null,0,0,"","");
 await Assert.ThrowsAsync<IOException>(()=>clipboard.Files(request,4,CancellationToken.None));clipboard.SetEnabled(true,true);
 var answer=clipboard.Files(request,4,CancellationToken.None);Assert.True(clipboard.Requests.TryRead(out var sent));
 Assert.Equal(("clipboard-files",4L),(sent!.Kind,sent.DesktopEpoch));Assert.Equal("begin",Wire.Parse<FileRequest311>(sent.Text!).Action);
 clipboard.Reply(new("clipboard-result",Session,RequestId:Guid.NewGuid().ToString("N"),Text:Wire.Serialize(new FileReply311("late"))));Assert.False(answer.IsCompleted);
 clipboard.Reply(new("clipboard-result",Session,RequestId:sent.RequestId,Text:Wire.Serialize(new FileReply311("files","t"))));Assert.Equal(("files","t"),((await answer).Kind,(await answer).Token));
 var denied=clipboard.Files(request,5,CancellationToken.None);clipboard.Requests.TryRead(out sent);clipboard.Reply(new("clipboard-error",Session,RequestId:sent!.RequestId));
 await Assert.ThrowsAsync<IOException>(()=>denied);}
}
