/*
 * Turns the start reply into a confirmed exchange. The server writes the reply and waits for a
 * "received" message that echoes its PID, and the client sends that message after validating the
 * reply. Test first reproduces a reply lost when the server disconnects straight after writing,
 * then runs the confirmed exchange in three modes.
 */
using System.Diagnostics;using System.IO.Pipes;
namespace CybeRen.Pilot;
/// <summary>
/// Reply accepts only a "received" action carrying the reply's PID in the epoch field, with no
/// permit or input. Received refuses a reply that is not Ok or has no positive PID.
/// </summary>
public static class RemoteAdminHandshake308 {public static async Task Reply(Stream pipe,RemoteAdminReply303 reply,CancellationToken ct){await RemoteAdminWire303.Write(pipe,Wire.Serialize(reply),ct).ConfigureAwait(false);var check=Wire.Parse<RemoteAdminMessage303>(await RemoteAdminWire303.Read(pipe,ct).ConfigureAwait(false));if(check.Action!="received"||check.Epoch!=reply.Pid||check.Permit!=null||check.Input!=null)throw new IOException("Startantwort nicht bestätigt.");} public static Task Received(Stream pipe,RemoteAdminReply303 reply,CancellationToken ct){if(!reply.Ok||reply.Pid<1)throw new IOException("Startantwort ungültig.");return RemoteAdminWire303.Write(pipe,Wire.Serialize(new RemoteAdminMessage303("received",null,null,reply.Pid)),ct);} 
    /// <summary>
    /// The first block disconnects right after writing and requires the client's read to fail with
    /// IOException.
    /// </summary>
    public static async Task Test(){
        {var oldName="NorneVel.Handshake308.Old."+Guid.NewGuid().ToString("N");using var oldServer=new NamedPipeServerStream(oldName,PipeDirection.InOut,1,PipeTransmissionMode.Byte,PipeOptions.Asynchronous|PipeOptions.CurrentUserOnly,1<<16,1<<16,PipeSecurity.CurrentUser);using var oldClient=new NamedPipeClientStream(".",oldName,PipeDirection.InOut,PipeOptions.Asynchronous);using var oldLimit=new CancellationTokenSource(TimeSpan.FromSeconds(5));var oldAccept=oldServer.WaitForConnectionAsync(oldLimit.Token);await oldClient.ConnectAsync(oldLimit.Token).ConfigureAwait(false);await oldAccept.ConfigureAwait(false);await RemoteAdminWire303.Write(oldServer,Wire.Serialize(new RemoteAdminReply303(true,"",12345,"",0)),oldLimit.Token).ConfigureAwait(false);oldServer.Disconnect();var oldLost=false;try{await RemoteAdminWire303.Read(oldClient,oldLimit.Token).ConfigureAwait(false);}catch(IOException){oldLost=true;}if(!oldLost)throw new IOException("Alter Datenverlust nicht reproduziert.");}
        for(var mode=0;mode<3;mode++){var name="NorneVel.Handshake308."+Guid.NewGuid().ToString("N");using var server=new NamedPipeServerStream(name,PipeDirection.InOut,1,PipeTransmissionMode.Byte,PipeOptions.Asynchronous|PipeOptions.CurrentUserOnly,1<<16,1<<16,PipeSecurity.CurrentUser);using var client=new NamedPipeClientStream(".",name,PipeDirection.InOut,PipeOptions.Asynchronous);using var limit=new CancellationTokenSource(TimeSpan.FromSeconds(5));var accept=server.WaitForConnectionAsync(limit.Token);await client.ConnectAsync(limit.Token).ConfigureAwait(false);await accept.ConfigureAwait(false);
            // After 150 ms Reply must still be pending, which shows that it waits for the receipt.
            // Mode 2 gets a 700 ms limit so that the missing receipt times out quickly.
            using var replyLimit=new CancellationTokenSource(mode==2?700:4000);var replying=Reply(server,new RemoteAdminReply303(true,"",12345,"",0),replyLimit.Token);await Task.Delay(150,limit.Token).ConfigureAwait(false);if(replying.IsCompleted)throw new IOException("Startkanal vor Empfang geschlossen.");var reply=Wire.Parse<RemoteAdminReply303>(await RemoteAdminWire303.Read(client,limit.Token).ConfigureAwait(false));if(reply.Pid!=12345)throw new IOException("Startantwort verloren.");
            // Mode 0 acknowledges correctly, mode 1 sends PID 12346 and must get IOException, and
            // mode 2 sends nothing and must get cancellation.
            if(mode==0){await Received(client,reply,limit.Token).ConfigureAwait(false);await replying.ConfigureAwait(false);}
            else if(mode==1){await RemoteAdminWire303.Write(client,Wire.Serialize(new RemoteAdminMessage303("received",null,null,12346)),limit.Token).ConfigureAwait(false);try{await replying.ConfigureAwait(false);throw new InvalidOperationException("Falsche Empfangsbestätigung akzeptiert.");}catch(IOException){}}
            else{try{await replying.ConfigureAwait(false);throw new InvalidOperationException("Fehlende Empfangsbestätigung akzeptiert.");}catch(OperationCanceledException){}}
            server.Disconnect();
        }
    }
}
