/*
 * Checks that a named-pipe request and reply complete while the server end blocks synchronously on
 * a WinForms STA thread and the client runs on the thread pool. A hidden form on a background STA
 * thread runs the exchange in its Shown handler and stores success or the exception in captured
 * locals. The caller waits up to 7 seconds and turns a hang, a stored failure or a missing pass
 * into an IOException.
 */
using System.IO.Pipes;
namespace CybeRen.Pilot;
internal static class RemoteUiPipe307
{
	public static void Test()
	{
		Exception? failure=null;var passed=false;
		var thread=new Thread(()=>{using var form=new Form{ShowInTaskbar=false,Text="Getrennte Oberflächen-Pipeprüfung"};
			form.Shown+=(_,_)=>{try
			{
				if(System.Threading.SynchronizationContext.Current is not WindowsFormsSynchronizationContext)
					throw new IOException("Windows UI context missing.");
				// A fresh GUID suffix gives each run its own pipe name.
				var name="BrameRixUi307-"+Guid.NewGuid().ToString("N");
				using var deadline=new CancellationTokenSource(TimeSpan.FromSeconds(4));
				using var server=new NamedPipeServerStream(name,PipeDirection.InOut,1,PipeTransmissionMode.Byte,
					PipeOptions.Asynchronous|PipeOptions.CurrentUserOnly,0,0,PipeSecurity.CurrentUser);
				var worker=Task.Run(async()=>{using var client=new NamedPipeClientStream(".",name,PipeDirection.InOut,
					PipeOptions.Asynchronous);await client.ConnectAsync(deadline.Token);await Task.Delay(150,deadline.Token);
					if(await RemoteAdminWire303.Read(client,deadline.Token)!="ui-request")
						throw new IOException("Request mismatch");await Task.Delay(150,deadline.Token);
					await RemoteAdminWire303.Write(client,"worker-response",deadline.Token);});
				server.WaitForConnectionAsync(deadline.Token).GetAwaiter().GetResult();
				RemoteAdminWire303.Write(server,"ui-request",deadline.Token).GetAwaiter().GetResult();
				if(RemoteAdminWire303.Read(server,deadline.Token).GetAwaiter().GetResult()!="worker-response")
					throw new IOException("Response mismatch");
				worker.GetAwaiter().GetResult();passed=true;
			}catch(Exception e){failure=e;}finally{form.Close();}};
			Application.Run(form);})
			{IsBackground=true,Name="USB Connect isolated STA pipe regression"};
		thread.SetApartmentState(ApartmentState.STA);thread.Start();
		// Seven seconds exceeds the 4-second pipe deadline, so failing to join means the thread
		// hung rather than timed out normally.
		if(!thread.Join(TimeSpan.FromSeconds(7)))throw new IOException("UI pipe deadlock regression failed.");
		if(failure is not null)throw new IOException("UI pipe regression failed.",failure);
		if(!passed)throw new IOException("UI pipe regression did not run.");
	}
}
