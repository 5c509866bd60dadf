/*
 * Exercises the storage layer end to end against throwaway fixture folders. Run calls StorageFiles
 * directly for a fixed sequence of cases over one volume named "stick", then drives the same files
 * over a loopback TCP pair through StorageRpc and StorageWebDav with real HTTP. The cases share
 * files on disk, so their order matters: later cases rely on files written or changed by earlier
 * ones. NativeDrive maps a Windows drive letter to a loopback WebDAV endpoint, checks file access
 * through that drive against the fixture folder, and writes a JSON result file. Both entry points
 * return 0 on success and 1 on the first failure.
 */
namespace CybeRen.Pilot;

public static class StorageTests
{
	/// <summary>
	/// Counts cases whose delegate returned without throwing; the final summary line reports it.
	/// </summary>
	private static int count;
	/// <summary>
	/// Set on the copy source in NativeDrive together with Archive, to check that copying a file
	/// carrying this attribute to the drive still works.
	/// </summary>
	private const FileAttributes Pinned=(FileAttributes)0x80000;
	/// <summary>
	/// Throws a plain Exception, which the catch in Run or NativeDrive turns into exit code 1, so
	/// no later case runs.
	/// </summary>
	private static void Check(bool ok, string message){ if(!ok) throw new Exception(message); }
	/// <summary>
	/// There is no catch here, so a failing case aborts the whole run, and PASS is printed only
	/// after the test returns.
	/// </summary>
	private static void Case(string name, Action test){ test(); count++; Console.WriteLine($"PASS storage: {name}"); }
	private static void Status(StorageReply reply, int expected){ Check(reply.Status == expected, $"Expected {expected}, got {reply.Status}"); }

	public static int Run()
	{
		try
		{
			// A 32-hex-digit GUID makes each run's fixture folder unique under outputs. Nothing
			// here deletes it afterwards.
			string root=Path.Combine(Environment.CurrentDirectory,"outputs","storage-fixtures-"+Guid.NewGuid().ToString("N")); Directory.CreateDirectory(root);
			// Requests address files as "stick/..." and this binding maps that name onto the
			// volume folder.
			string volume=Path.Combine(root,"volume"); Directory.CreateDirectory(volume); var binding=new StorageVolume("stick",volume,"Teststick",1);
			File.WriteAllText(Path.Combine(volume,"source.txt"),"lokal");
			// Each case gets a fresh StorageFiles over the same binding with a no-op callback and
			// disposes it through using. Files on disk persist from one case to the next.
			StorageFiles S()=>new([binding],_=>{},false);
			// After a listing of the volume, ordinary File APIs must still be able to read the
			// source file.
			Case("source remains readable during remote listing",()=>{using var s=S(); Status(s.Execute(new("list","stick","",0,128,"","")),200); Check(File.ReadAllText(Path.Combine(volume,"source.txt"))=="lokal","Source unavailable");});
			// read-open binds the session to a file, and the following read with an empty path
			// continues on it. A 4096-byte chunk returns all 5 bytes of "lokal" at once, so End
			// must be set. The data arrives as base64.
			Case("remote reads same original bytes",()=>{using var s=S(); Status(s.Handle(new("read-open","stick/source.txt","",0,0,"","")),200); var r=s.Handle(new("read","","",0,4096,"","")); Check(System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(r.Data!))=="lokal"&&r.End,"Wrong file");});
			// The upload opens with "*" in the last field, sends one base64 chunk and commits,
			// which must answer 201. new.txt is reused by the move check further down.
			Case("remote new file appears at source",()=>{using var s=S(); Status(s.Handle(new("put-open","stick/new.txt","",0,0,"","*")),200); Status(s.Handle(new("put","","",0,0,Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("remote")),"")),200); Status(s.Handle(new("put-commit","stick/new.txt","",0,0,"","")),201); Check(File.ReadAllText(Path.Combine(volume,"new.txt"))=="remote","Remote write missing");});
			// The session is disposed without a commit. Disposal must leave the original bytes and
			// remove every ".bramerix-upload-*" staging file from the volume.
			Case("interrupted upload preserves original",()=>{using(var s=S()){ Status(s.Handle(new("put-open","stick/source.txt","",0,0,"","")),200); Status(s.Handle(new("put","","",0,0,"bmV3","")),200);} Check(File.ReadAllText(Path.Combine(volume,"source.txt"))=="lokal"&&!Directory.EnumerateFiles(volume,".bramerix-upload-*").Any(),"Interrupted upload damaged source");});
			// The ETag is taken from stat before the file changes locally, so put-open presenting
			// that stale ETag must get 412.
			Case("stale edit refused",()=>{using var s=S(); var current=s.Handle(new("stat","stick/source.txt","",0,0,"","")).Entry!.ETag!; File.WriteAllText(Path.Combine(volume,"source.txt"),"changed locally"); Status(s.Handle(new("put-open","stick/source.txt","",0,0,"",current)),412);});
			// While an upload to source.txt is open, a local write to that file must throw
			// IOException. The abort releases it so later cases can replace the file.
			Case("existing source file cannot change while remote upload is staged",()=>{using var s=S(); Status(s.Handle(new("put-open","stick/source.txt","",0,0,"","")),200); bool blocked=false; try{File.WriteAllText(Path.Combine(volume,"source.txt"),"wrong");}catch(IOException){blocked=true;} Check(blocked,"Write race accepted"); Status(s.Handle(new("abort","","",0,0,"","")),200);});
			// The chunk is base64 for "updated", as the check shows. This leaves source.txt
			// holding "updated", which the GET in Loopback expects.
			Case("remote update commits and remains locally accessible",()=>{using var s=S(); Status(s.Handle(new("put-open","stick/source.txt","",0,0,"","")),200); Status(s.Handle(new("put","","",0,0,"dXBkYXRlZA==","")),200); Status(s.Execute(new("put-commit","stick/source.txt","",0,0,"","")),201); Check(File.ReadAllText(Path.Combine(volume,"source.txt"))=="updated","Update missing");});
			// Each path must be refused with 403: a parent segment, a colon, a backslash, a device
			// name, a trailing dot, an empty segment, a leading slash, and that reserved folder
			// name.
			Case("path escapes, alternate streams and device names denied",()=>{using var s=S(); foreach(string path in new[]{"stick/../outside","stick/a:b","stick/a\\b","stick/CON.txt","stick/file.","stick/a//b","/stick/a","stick/System Volume Information/x"}) Status(s.Handle(new("stat",path,"",0,0,"","")),403);});
			// A volume name that is not bound gives 404, not 403.
			Case("unselected volume denied",()=>{using var s=S(); Status(s.Handle(new("stat","other/source.txt","",0,0,"","")),404);});
			// Deleting the volume root must give 403, and moving it to "other" must give 404.
			Case("volume root cannot be deleted or renamed",()=>{using var s=S(); Status(s.Handle(new("delete","stick","",0,0,"","")),403); Status(s.Handle(new("move","stick","other",0,0,"","")),404);});
			// An operation name outside the known set gives 405, and a read asking for 10,000,000
			// bytes gives 400.
			Case("unknown operation and oversized chunk refused",()=>{using var s=S(); Status(s.Handle(new("format","stick","",0,0,"","")),405); Status(s.Handle(new("read","","",0,10000000,"","")),400);});
			// A callback that throws IOException must make even a plain stat fail with 409.
			Case("replaced or unplugged volume fails closed",()=>{using var replaced=new StorageFiles([binding],_=>throw new IOException("volume changed"),false); Status(replaced.Handle(new("stat","stick/source.txt","",0,0,"","")),409);});
			// Moving new.txt from the earlier upload onto the existing source.txt must be refused
			// with 412 and not overwrite it.
			Case("directory rename does not overwrite another file",()=>{using var s=S(); Status(s.Handle(new("mkdir","stick/folder","",0,0,"","")),201); Status(s.Handle(new("move","stick/new.txt","stick/source.txt",0,0,"","")),412);});
			// The folder and its file are created on disk before the session exists.
			Case("nonempty directory delete refused",()=>{var folder=Path.Combine(volume,"notempty");Directory.CreateDirectory(folder);File.WriteAllText(Path.Combine(folder,"keep"),"keep");using var s=S();Status(s.Handle(new("delete","stick/notempty","",0,0,"","")),409);});
			Case("network drive endpoint is strictly loopback and opaque",()=>{var endpoint=new StorageEndpoint(Guid.NewGuid().ToString("N"),45678,new string('a',64),null,"USB-Speicher",0,null); endpoint.Validate(); Check(endpoint.Unc.StartsWith(@"\\127.0.0.1@45678\DavWWWRoot\",StringComparison.Ordinal),"Nonlocal endpoint"); bool rejected=false; try{(endpoint with{Token="../../bad"}).Validate();}catch(IOException){rejected=true;} Check(rejected,"Unsafe endpoint accepted");});
			Case("native filesystem boundary survives link substitution",()=>StorageBoundaryTests.Run(root));
			// The async check is blocked on synchronously because Case only takes an Action.
			Case("real loopback WebDAV reads and writes through framed data transport",()=>Loopback(binding).GetAwaiter().GetResult());
			Console.WriteLine($"PASS {count} storage cases; isolated fixture files only. No device, service, registry or cloud changes.");
			return 0;
		}
		catch(Exception error) { Console.Error.WriteLine(error); return 1; }
	}

	/// <summary>
	/// Connects a TCP socket pair on loopback. One end serves StorageFiles over RPC, and the other
	/// feeds StorageWebDav, which an HttpClient calls over real HTTP. A 30-second token bounds
	/// every await.
	/// </summary>
	private static async Task Loopback(StorageVolume binding)
	{
		using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
		// Port 0 lets the OS choose a free port. The listener is stopped after its single accept.
		var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
		listener.Start();
		using var target = new System.Net.Sockets.TcpClient();
		await target.ConnectAsync(System.Net.IPAddress.Loopback, ((System.Net.IPEndPoint)listener.LocalEndpoint).Port, cts.Token);
		using var source = await listener.AcceptTcpClientAsync(cts.Token);
		listener.Stop();
		// Serving runs in the background and is awaited only at teardown.
		var serve = StorageRpc.Serve(source.GetStream(), new StorageFiles([binding], _ => { }, false), cts.Token);
		using var dav = new StorageWebDav(Guid.NewGuid().ToString("N"), new StorageRpc(target.GetStream()), cts.Token, false, "USB-Speicher");
		// Without a proxy the requests go straight to loopback. The token is the first path
		// segment, and the trailing slash makes relative URIs resolve beneath it.
		using var http = new HttpClient(new HttpClientHandler { UseProxy = false }) { BaseAddress = new Uri($"http://127.0.0.1:{dav.Endpoint.Port}/{dav.Endpoint.Token}/") };
		// A Depth 1 PROPFIND on the volume must answer 207 Multi-Status and list source.txt.
		using (var request = new HttpRequestMessage(new HttpMethod("PROPFIND"), "stick/"))
		{
			request.Headers.Add("Depth", "1");
			using var response = await http.SendAsync(request, cts.Token);
			Check(response.StatusCode == System.Net.HttpStatusCode.MultiStatus && (await response.Content.ReadAsStringAsync(cts.Token)).Contains("source.txt"), "Real PROPFIND failed");
		}
		// Expects the contents left by the "remote update commits" case.
		Check(await http.GetStringAsync("stick/source.txt", cts.Token) == "updated", "Real GET failed");
		using (var write = await http.PutAsync("stick/http.txt", new StringContent("http upload"), cts.Token))
		{
			Check(write.StatusCode == System.Net.HttpStatusCode.Created,"Real PUT failed");
		}
		Check(File.ReadAllText(Path.Combine(binding.Root,"http.txt")) == "http upload", "HTTP write missing at source");
		using (var request = new HttpRequestMessage(HttpMethod.Get,"stick/source.txt"))
		{
			// A request carrying a browser Origin header must be refused with 403.
			request.Headers.Add("Origin","https://hostile.example");
			using var response=await http.SendAsync(request,cts.Token);
			Check(response.StatusCode==System.Net.HttpStatusCode.Forbidden,"Browser origin accepted");
		}
		// Replacing the token segment with another value must not yield a success status.
		using(var bypass=await http.GetAsync("http://127.0.0.1:"+dav.Endpoint.Port+"/wrong/stick/source.txt",cts.Token)) Check(!bypass.IsSuccessStatusCode,"Capability bypass");
		// Disposing dav and cancelling ends the RPC loop. The cancellation or IO exception this
		// raises at teardown is expected and swallowed.
		dav.Dispose(); cts.Cancel(); try{await serve;}catch(OperationCanceledException){}catch(IOException){}
	}

	/// <summary>
	/// Same wiring as Loopback, but it passes true to StorageFiles and maps a real drive letter. It
	/// writes storage-native-drive-result.json on both success and failure, and it always
	/// reconciles drives and tears down in finally. The overall budget is three minutes.
	/// </summary>
	public static async Task<int> NativeDrive()
	{
		string root=Path.Combine(Environment.CurrentDirectory,"outputs","storage-drive-fixture-"+Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(root);File.WriteAllText(Path.Combine(root,"source.txt"),"native-source");
		using var cts=new CancellationTokenSource(TimeSpan.FromMinutes(3));
		var listener=new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback,0);listener.Start();
		using var target=new System.Net.Sockets.TcpClient();await target.ConnectAsync(System.Net.IPAddress.Loopback,((System.Net.IPEndPoint)listener.LocalEndpoint).Port,cts.Token);
		using var source=await listener.AcceptTcpClientAsync(cts.Token);listener.Stop();
		var serving=StorageRpc.Serve(source.GetStream(),new StorageFiles([new StorageVolume("stick",root,"Fixture",0)],_=>{},true),cts.Token);
		using var dav=new StorageWebDav(Guid.NewGuid().ToString("N"),new StorageRpc(target.GetStream()),cts.Token,false,"USB-Speicher");
		try
		{
			StorageDrive.EnsureAvailable(true);
			string drive=await StorageDrive.Map(dav.Endpoint,false);
			// SpinWait polls for up to 5000 ms until the shell label contains the friendly name.
			Check(SpinWait.SpinUntil(()=>StorageDrive.DisplayLabel(drive).Contains("USB-Speicher",StringComparison.Ordinal),5000),"Friendly mapped-drive label missing: "+StorageDrive.LabelError);
			string name=StorageDrive.DisplayLabel(drive);
			Check(StorageDrive.ShortLabel(name,"USB-Speicher"),"Mapped drive still has a technical path: "+name);
			Console.WriteLine("PASS short mapped-drive display: "+name);
			var renamed=new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
			// Renames the drive's item in the shell's display to a wrong name through COM,
			// reporting success or the exception through the completion source.
			Action sabotageDisplay=()=>{try{dynamic app=Activator.CreateInstance(Type.GetTypeFromProgID("Shell.Application")!)!;dynamic folder=app.NameSpace(17);dynamic item=folder.ParseName(drive.TrimEnd('\\'));item.Name="Vorübergehend falsche Laufwerksanzeige";renamed.SetResult();}catch(Exception error){renamed.SetException(error);}};
			// The private OnShell method is invoked by reflection so that the sabotage runs the
			// same way StorageDrive runs its own shell work.
			typeof(StorageDrive).GetMethod("OnShell",System.Reflection.BindingFlags.NonPublic|System.Reflection.BindingFlags.Static)!.Invoke(null,new object?[]{sabotageDisplay});
			await renamed.Task.WaitAsync(TimeSpan.FromSeconds(5));
			await Task.Delay(TimeSpan.FromSeconds(5.1));
			// Mapping again must restore the short label, which the next check polls for up to 5
			// s.
			await StorageDrive.Map(dav.Endpoint,false);
			Check(SpinWait.SpinUntil(()=>StorageDrive.ShortLabel(StorageDrive.DisplayLabel(drive),"USB-Speicher"),5000),"Mapped-drive label did not recover after reset");
			Console.WriteLine("PASS mapped-drive name is repaired after a later Windows display reset.");
			Check(File.ReadAllText(Path.Combine(drive,"source.txt"))=="native-source","Windows redirector read failed");
			File.WriteAllText(Path.Combine(drive,"target.txt"),"native-target");
			Check(File.ReadAllText(Path.Combine(root,"target.txt"))=="native-target","Windows redirector write failed");
			File.WriteAllText(Path.Combine(root,"local.txt"),"still-local");Check(File.ReadAllText(Path.Combine(drive,"local.txt"))=="still-local","Source update not visible at target");
			// After a local edit, RefreshCache is called, and a read through the drive must return
			// the new contents.
			File.WriteAllText(Path.Combine(root,"source.txt"),"local-change-after-remote-read");dav.RefreshCache();
			Check(File.ReadAllText(Path.Combine(drive,"source.txt"))=="local-change-after-remote-read","Stale target data after local edit");
			// 7 * 1024 * 1024 = 7,340,032 bytes whose values cycle 0 to 250. SequenceEqual checks
			// the whole array.
			var large=Enumerable.Range(0,7*1024*1024).Select(i=>(byte)(i%251)).ToArray();
			string localSource=Path.Combine(root,"local-copy-source.bin");File.WriteAllBytes(localSource,large);
			File.Copy(localSource,Path.Combine(drive,"local-copied.bin"));
			Check(File.ReadAllBytes(Path.Combine(root,"local-copied.bin")).SequenceEqual(large),"7 MiB local-to-drive copy failed");
			File.SetAttributes(localSource,FileAttributes.Archive|Pinned);
			File.Copy(localSource,Path.Combine(drive,"pinned-copied.bin"));
			Check(File.ReadAllBytes(Path.Combine(root,"pinned-copied.bin")).SequenceEqual(large),"7 MiB pinned local-to-drive copy failed");
			// The non-ASCII name checks that such names survive a write through the drive.
			File.WriteAllBytes(Path.Combine(drive,"größer.bin"),large);
			Check(File.ReadAllBytes(Path.Combine(root,"größer.bin")).SequenceEqual(large),"Multi-chunk write failed");
			Check(File.ReadAllBytes(Path.Combine(drive,"größer.bin")).SequenceEqual(large),"Multi-chunk read failed");
			// Renaming into a new subfolder, copying within the drive and deleting are all checked
			// against the fixture folder.
			Directory.CreateDirectory(Path.Combine(drive,"Ordner"));File.Move(Path.Combine(drive,"größer.bin"),Path.Combine(drive,"Ordner","renamed.bin"));
			Check(File.Exists(Path.Combine(root,"Ordner","renamed.bin")),"Native rename failed");
			File.Copy(Path.Combine(drive,"Ordner","renamed.bin"),Path.Combine(drive,"copied.bin"));Check(File.ReadAllBytes(Path.Combine(root,"copied.bin")).SequenceEqual(large),"Native copy failed");
			File.Delete(Path.Combine(drive,"Ordner","renamed.bin"));Directory.Delete(Path.Combine(drive,"Ordner"));
			Console.WriteLine("PASS actual Windows network-drive mapping/read/write and simultaneous source access; loopback fixture only.");
			File.WriteAllText(Path.Combine(AppContext.BaseDirectory,"storage-native-drive-result.json"),Wire.Serialize(new{Passed=true,FixtureOnly=true,RealUsbChanged=false,CloudChanged=false,WebClientAvailable=true,CheckedAtUtc=DateTimeOffset.UtcNow}));return 0;
		}
		catch(Exception error)
		{
			// The failure record includes the exception text and the HTTP diagnostics collected by
			// dav.
			Console.Error.WriteLine(error);File.WriteAllText(Path.Combine(AppContext.BaseDirectory,"storage-native-drive-result.json"),Wire.Serialize(new{Passed=false,FixtureOnly=true,RealUsbChanged=false,CloudChanged=false,Error=error.ToString(),HttpDiagnostics=dav.Diagnostics.ToArray(),CheckedAtUtc=DateTimeOffset.UtcNow}));return 1;
		}
		finally
		{
			// Reconcile is called with an empty list before dav is disposed. Every exception from
			// the serving task is swallowed so teardown cannot replace the result.
			StorageDrive.Reconcile([]);dav.Dispose();cts.Cancel();try{await serving;}catch{}
		}
	}
}
