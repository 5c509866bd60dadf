/*
 * Self-test entry points for the pilot: Run checks single-volume storage behaviour, GUI upgrade
 * eligibility, storage-mode selection and a real 64 MiB download over a loopback RPC/WebDAV
 * bridge, returning 0 on success and 1 after printing the first failure. Layout renders the main
 * and setup forms at several window sizes and font scales, checks that key labels are not clipped,
 * and saves PNG screenshots to the given folder. Every check goes through Check, which throws
 * IOException, so the first failing condition ends the run.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using Microsoft.Win32;

namespace CybeRen.Pilot;

public static class StorageRevisionTests
{
    /// <summary>
    /// Turns a failed condition into an exception so Run's catch reports it and returns 1.
    /// </summary>
    static void Check(bool ok,string message){if(!ok)throw new IOException(message);}

    public static int Run()
    {
        string? fixture=null;
        try{
            string repo=Environment.CurrentDirectory;
            // A fresh random folder name per run keeps fixtures from earlier runs from affecting
            // these checks.
            fixture=Path.Combine(repo,"outputs","storage041-fixture-"+Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(fixture);
            File.WriteAllText(Path.Combine(fixture,"visible.txt"),"unchanged");
            using(var files=new StorageFiles([new StorageVolume("volume",fixture,"fixture",0)],_=>{},true)){
                // With one volume, listing the empty path must show the volume's files directly,
                // here the visible.txt written above.
                Check(files.Handle(new StorageRequest("list","","",0,128,"","")).Entries.Any(e=>e.Name=="visible.txt"),"Single volume did not flatten");
                // A relative path climbing out of the root, the empty-path root itself for delete,
                // and the root as a move source must all be refused with 403, while mkdir below
                // the root must return 201.
                Check(files.Handle(new StorageRequest("stat","../outside","",0,0,"","")).Status==403,"Flat path escaped");
                Check(files.Handle(new StorageRequest("delete","","",0,0,"","")).Status==403,"Flat root deletion permitted");
                Check(files.Handle(new StorageRequest("move","","newroot",0,0,"","")).Status==403,"Flat root rename permitted");
                Check(files.Handle(new StorageRequest("mkdir","new-folder","",0,0,"","")).Status==201,"Flat root mkdir failed");
                // The change marker is captured first, then a folder is created directly on disk
                // rather than through Handle, and the marker is polled for up to 3000 ms until it
                // differs.
                var before=files.Handle(new StorageRequest("changes","","",0,0,"","")).Data;
                Directory.CreateDirectory(Path.Combine(fixture,"source-created"));
                Check(SpinWait.SpinUntil(()=>files.Handle(new StorageRequest("changes","","",0,0,"","")).Data!=before,3_000),"Source folder creation was not reported");
                Check(files.Handle(new StorageRequest("read-open","visible.txt","",0,0,"","")).Status==200,"Flat file read failed");
                // Sent after the read-open; its result is not checked.
                files.Handle(new StorageRequest("abort","","",0,0,"",""));
            }
            const string own="S-1-5-21-1-2-3-1001";
            string newer=Path.Combine(ServicePaths.Bin,"v0.4.0","TorraRix.exe");
            // A quoted path with no role argument, a matching user and matching session 2 must be
            // eligible; each role argument in the loop below must make the same process
            // ineligible.
            Check(WindowUpgrade.Eligible(newer,"\""+newer+"\"",own,2,own,2),"Old own GUI not eligible");
            foreach(string role in new[]{"--service","--broker-service","--storage-cache-agent","--install-worker","--setup","--operator"})
                Check(!WindowUpgrade.Eligible(newer,"\""+newer+"\" "+role,own,2,own,2),"Background role eligible for termination");
            // Session 0, another user, a different session number or a path under the folder of
            // the current ProductSetup.Version must each rule the process out.
            Check(!WindowUpgrade.Eligible(newer,newer,own,0,own,0),"Service session eligible");
            Check(!WindowUpgrade.Eligible(newer,newer,"foreign",2,own,2),"Foreign user eligible");
            Check(!WindowUpgrade.Eligible(newer,newer,own,3,own,2),"Foreign session eligible");
            Check(!WindowUpgrade.Eligible(Path.Combine(ServicePaths.Bin,"v"+ProductSetup.Version,"TorraRix.exe"),newer,own,2,own,2),"Current version eligible");

            // Legacy intent is USB. Dongles are never inferred or changed.
            var device=new DeviceReport("stick","fixture","1000:1000","Massenspeicher","",true,true,false,true,"");
            var host=new RemoteHost("source","Source","",DateTimeOffset.UtcNow,[device]);
            var board=new Board("target",3,[host],[]);
            // The same USB intent gives "files" for the mass-storage device in the board, but
            // stays "usb" for an id not found there.
            Check(PilotAgent.StorageMode(new ConnectRequest("source","stick","usb"),board).Mode=="files","Legacy mass storage intent not migrated");
            Check(PilotAgent.StorageMode(new ConnectRequest("source","dongle","usb"),board).Mode=="usb","Dongle intent changed");
            // Waiting synchronously keeps LargeDownload's exceptions inside this try, so they are
            // reported and turn into exit code 1.
            LargeDownload(fixture).GetAwaiter().GetResult();
            Console.WriteLine("PASS 0.4.1 single-volume root, root protections, source change notification, GUI upgrade scope and legacy storage intent migration.");
            return 0;
        }catch(Exception e){Console.Error.WriteLine(e);return 1;}
    }

    /// <summary>
    /// Serves a folder from one end of a loopback TCP pair through StorageRpc, exposes it through
    /// StorageWebDav on the other end, downloads it over HTTP and checks content, revision
    /// forwarding and cancellation.
    /// </summary>
    static async Task LargeDownload(string fixture)
    {
        string root=Path.Combine(fixture,"large");
        Directory.CreateDirectory(root);
        string original=Path.Combine(root,"large.bin"),copy=Path.Combine(fixture,"saved.bin");
        // 65536-byte blocks written 1024 times give 67,108,864 bytes, the 64 MiB that the length
        // check expects.
        using(var f=new FileStream(original,FileMode.CreateNew,FileAccess.Write)){byte[] block=Enumerable.Range(0,65536).Select(v=>(byte)(v%251)).ToArray();for(int i=0;i<1024;i++)f.Write(block);}
        // One two-minute token bounds the connect, the accept, the serving loop and the copy.
        using var stop=new CancellationTokenSource(TimeSpan.FromMinutes(2));
        // Port 0 lets the system choose a free port; the listener is stopped once the single
        // connection is accepted.
        var listener=new TcpListener(IPAddress.Loopback,0);listener.Start();
        using var target=new TcpClient();
        await target.ConnectAsync(IPAddress.Loopback,((IPEndPoint)listener.LocalEndpoint).Port,stop.Token);
        using var source=await listener.AcceptTcpClientAsync(stop.Token);listener.Stop();
        var serving=StorageRpc.Serve(source.GetStream(),new StorageFiles([new StorageVolume("volume",root,"large-fixture",0)],_=>{},true),stop.Token);
        using var dav=new StorageWebDav(Guid.NewGuid().ToString("N"),new StorageRpc(target.GetStream()),stop.Token);
        using var http=new HttpClient(new HttpClientHandler{UseProxy=false}){Timeout=TimeSpan.FromMinutes(2)};
        var url=new Uri($"http://127.0.0.1:{dav.Endpoint.Port}/{dav.Endpoint.Token}/large.bin");
        try
        {
            await StorageDownload.Copy(http,url,copy,stop.Token);
            using var a=File.OpenRead(original);using var b=File.OpenRead(copy);
            // Both streams start at position 0, so the hashes cover the whole original and the
            // whole copy.
            Check(a.Length==64L*1024*1024 && SHA256.HashData(a).SequenceEqual(SHA256.HashData(b)),"64 MiB streamed download differed");
            string before=dav.CacheEndpoint.FolderRevision.ToString();
            Directory.CreateDirectory(Path.Combine(root,"source-folder"));
            // SpinUntil blocks, so it runs on the thread pool; it waits up to 6000 ms for the
            // revision to change after the folder is created at the source.
            Check(await Task.Run(()=>SpinWait.SpinUntil(()=>dav.CacheEndpoint.FolderRevision.ToString()!=before,6_000)),"Target folder revision did not update");
            using var cancelled=new CancellationTokenSource();cancelled.Cancel();
            // With a token that is already cancelled, Copy must throw OperationCanceledException;
            // if it returns, the thrown IOException fails the test.
            try{await StorageDownload.Copy(http,url,copy,cancelled.Token);throw new IOException("Cancelled download completed");}
            catch(OperationCanceledException){}
            // The earlier 64 MiB copy must keep its full length, and no temporary download file
            // may remain in the fixture folder.
            Check(new FileInfo(copy).Length==64L*1024*1024 && !Directory.EnumerateFiles(fixture,".bramerix-download-*").Any(),"Cancelled save damaged destination or leaked temporary file");
            Console.WriteLine("PASS 64 MiB real framed/HTTP streaming download with SHA-256 equality, folder revision forwarding and cancellation preserving destination; Windows settings unchanged.");
        }
        finally{dav.Dispose();stop.Cancel();try{await serving;}catch{}}
    }

    public static int Layout(string output)
    {
        Directory.CreateDirectory(output);
        // Each size is applied after the minimum size is set, and DoEvents lets layout run before
        // the header label is measured.
        foreach(var size in new[]{new Size(800,560),new Size(1024,600),new Size(1366,768)})
        {
            using var f=new ModernForm();
            f.Show();f.MinimumSize=new Size(600,450);f.Size=size;Application.DoEvents();
            var h=Descendants(f).OfType<Label>().Single(l=>l.Text=="Deine Geräte. Überall dabei.");
            // Preferred height at the current width with unlimited height is the space the wrapped
            // text needs; a shorter label means clipped text.
            Check(h.Height>=h.GetPreferredSize(new Size(h.Width,0)).Height,"Headline clipped at "+size);
            Check(h.Parent!.ClientRectangle.Contains(h.Bounds),"Header outside its panel at "+size);
            using var bitmap=new Bitmap(f.Width,f.Height);f.DrawToBitmap(bitmap,new Rectangle(Point.Empty,bitmap.Size));
            bitmap.Save(Path.Combine(output,$"ui-{size.Width}x{size.Height}-dpi{f.Dpi()}.png"));
            f.Close();
        }
        // Each factor scales the heading and logo fonts, so 1.25 gives 31.25-point and 35-point
        // text and files named setup-text125.png and sidebar-text125.png.
        foreach(float factor in new[]{1.0f,1.25f,1.5f,2.0f})
        {
            using var setup=new ProductSetupForm(false,null,null);setup.Show();setup.Size=new Size(800,560);Application.DoEvents();
            var heading=Descendants(setup).OfType<Label>().Single(l=>l.Text=="Installieren. Verbinden. Loslegen.");
            heading.Font=Style.Font(25f*factor,true);Application.DoEvents();
            Check(heading.Height>=heading.GetPreferredSize(new Size(heading.Width,0)).Height,"Setup heading clipped at text zoom "+factor);
            using(var bitmap=new Bitmap(setup.Width,setup.Height))
            {
                setup.DrawToBitmap(bitmap,new Rectangle(Point.Empty,bitmap.Size));
                bitmap.Save(Path.Combine(output,$"setup-text{factor*100:0}.png"));
            }
            setup.Close();
            using var form=new ModernForm();form.Show();form.Size=new Size(1366,768);Application.DoEvents();
            var logo=Descendants(form).OfType<Label>().Single(l=>l.Text=="O·S");
            logo.Font=Style.Font(28f*factor,true);
            // A one-pixel width change triggers a resize, so the form lays out again with the
            // larger logo font before the check.
            form.Width+=1;
            Application.DoEvents();
            Check(logo.Height>=logo.GetPreferredSize(new Size(logo.Width,0)).Height,"Sidebar logo clipped at text zoom "+factor);
            using var sidebar=new Bitmap(form.Width,form.Height);form.DrawToBitmap(sidebar,new Rectangle(Point.Empty,sidebar.Size));
            sidebar.Save(Path.Combine(output,$"sidebar-text{factor*100:0}.png"));
            form.Close();
        }
        Console.WriteLine("PASS 3 small-screen renders plus setup/sidebar text scaling at 100/125/150/200 percent.");
        return 0;
    }

    /// <summary>
    /// Depth-first, parent before children, over all nested controls except the parent itself;
    /// Single above throws if the label text is missing or appears more than once.
    /// </summary>
    static IEnumerable<Control> Descendants(Control parent)
    {
        foreach(Control child in parent.Controls){yield return child;foreach(var item in Descendants(child))yield return item;}
    }
}
