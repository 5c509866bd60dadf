using System; using System.IO; using System.Linq; using System.Collections.Generic; using System.Threading; using System.Threading.Tasks;
using System.Net; using System.Net.Sockets; using System.Net.Security; using System.Security.Cryptography.X509Certificates;
using System.Runtime.InteropServices;
using System.Drawing;
namespace CybeRen.Pilot;
public static class RemoteHelpTests {
    const string tenant="11111111111141118111111111111111",host="22222222222242228222222222222222",viewer="33333333333343338333333333333333";
    static int checks; static void Check(bool ok,string message){if(!ok)throw new IOException(message);checks++;}
    /// <summary>
    /// Only IOException counts as a rejection. Any other exception escapes and fails the run.
    /// </summary>
    static void Reject(Action action,string message){try{action();}catch(IOException){checks++;return;}throw new IOException(message);}
    public static int Run(){try{var now=DateTimeOffset.UtcNow;long ticks=1000;var license=new RemoteHelpLicense(tenant,true,true,now.AddMinutes(30));
        var sink=new Sink();using var session=new RemoteHelpSession(new(tenant,host,viewer),()=>license,sink,()=>now,()=>ticks);
        Check(!session.TryCapture(()=>1,out _),"Frame before consent");
        Check(!session.Receive(viewer,session.Id,new(1,"key-down",0,0,65)),"Input before consent");
        Reject(()=>session.GrantLocally(false),"Decline granted access");
        license=license with{FullControl=false}; Reject(()=>session.GrantLocally(true),"Old USB-only license granted control");
        license=license with{FullControl=true,TenantId=host}; Reject(()=>session.GrantLocally(true),"Cross-customer license granted control");
        license=license with{TenantId=tenant,ValidUntil=now}; Reject(()=>session.GrantLocally(true),"Expired license granted control");
        license=license with{ValidUntil=now.AddMinutes(30)};
        session.GrantLocally(true); Check(session.Active,"Consent failed");
        Check(!session.Receive(host,session.Id,new(1,"move",0,0,0)),"Other peer input"); Check(!session.Receive(viewer,Guid.NewGuid().ToString("N"),new(1,"move",0,0,0)),"Other session input");
        Check(!session.Receive(viewer,session.Id,new(1,"move",-1,0,0)),"Out of bounds pointer"); Check(!session.Receive(viewer,session.Id,new(1,"shell",0,0,65)),"Arbitrary command accepted");
        // The same sequence number with a different key is still refused, so sequence numbers must
        // grow.
        Check(session.Receive(viewer,session.Id,new(1,"key-down",0,0,65)),"Key rejected"); Check(!session.Receive(viewer,session.Id,new(1,"key-down",0,0,66)),"Replayed input");
        Check(session.TryCapture(()=>42,out var frame) && frame==42,"Active frame rejected");
        // Revocation is noticed when Active is read, and it must call ReleaseAll exactly once.
        license=license with{FullControl=false}; Check(!session.Active && sink.Releases==1,"License revocation failed to release input");
        license=license with{FullControl=true};
        // After the entitlement returns, the revoked session stays dead even with a fresh sequence
        // number.
        Check(!session.Receive(viewer,session.Id,new(2,"key-down",0,0,66)),"Old session revived after entitlement restored");
        using var short_=new RemoteHelpSession(new(tenant,host,viewer),()=>license,sink,()=>now,()=>ticks);
        // A heartbeat at 14,999 ticks is accepted and restarts the window. Another 15,000 ticks
        // after it, the peer counts as gone.
        short_.GrantLocally(true); ticks+=14_999; Check(short_.Heartbeat(viewer,short_.Id),"Live heartbeat rejected"); ticks+=15_000;
        Check(!short_.Active,"Dead peer remained authorized"); Check(!short_.Heartbeat(viewer,short_.Id),"Late heartbeat revived access");
        using var stoppable=new RemoteHelpSession(new(tenant,host,viewer),()=>license,sink,()=>now,()=>ticks);
        stoppable.GrantLocally(true);stoppable.Stop();stoppable.Stop();
        Check(!stoppable.TryCapture<object>(()=>throw new IOException("Capture called after stop"),out _),"Stop failed");
        Check(!stoppable.Receive(viewer,stoppable.Id,new(1,"up",0,0,1)),"Input after stop");
        var mapped=RemoteHelpCoordinates.Normalize(new(0,0),new(1000,1000),new(1920,1080));
        // In a 1000×1000 view a 16:9 image is letterboxed, so (0,0) lies in the empty band and
        // maps to nothing.
        Check(!mapped.HasValue,"Letterbox forwarded input");
        mapped=RemoteHelpCoordinates.Normalize(new(500,500),new(1000,1000),new(1920,1080));
        // The centre of the view should map to about half of 65535 on both axes.
        Check(mapped is {X:>32000 and <34000,Y:>32000 and <34000},"Pointer mapping wrong");
        // The left monitor starts at -1920, which is the origin of the virtual desktop, so its
        // corner maps to 0.
        Check(RemoteHelpCoordinates.DesktopAbsolute(new(0,0),new(-1920,0,1920,1080),new(-1920,0,3840,1080))==Point.Empty,"Negative-monitor mapping wrong");
        Check(RemoteHelpCoordinates.DesktopAbsolute(new(65535,65535),new(0,0,1920,1080),new(-1920,0,3840,1080))==new Point(65535,65535),"Right-monitor mapping wrong");
        Reject(()=>RemoteHelpCoordinates.DesktopAbsolute(Point.Empty,new(9000,0,100,100),new(0,0,1920,1080)),"Foreign monitor accepted");
        // The INPUT struct is 40 bytes in a 64-bit process and 28 in a 32-bit one. A different
        // size makes SendInput reject every event.
        Check(RemoteHelpWindowsInput.NativeInputSize==(Environment.Is64BitProcess?40:28),"SendInput ABI layout wrong");
        using var image=RemoteHelpForm.DemoScreen(); var encoded=RemoteHelpFrames.Encode(stoppable.Id,1,image);
        using(var decoded=RemoteHelpFrames.Decode(encoded,stoppable.Id,0)) Check(decoded.Size==image.Size,"JPEG frame changed dimensions");
        // Decode takes the last sequence seen, and a frame whose sequence is not above it is
        // refused.
        Reject(()=>RemoteHelpFrames.Decode(encoded,session.Id,0),"Cross-session frame accepted"); Reject(()=>RemoteHelpFrames.Decode(encoded,stoppable.Id,1),"Replayed frame accepted");
        // This image is one pixel wider than the encoder accepts.
        using var toLarge=new Bitmap(1281,1); Reject(()=>RemoteHelpFrames.Encode(stoppable.Id,2,toLarge),"Oversized image accepted");
        TlsRoundTrip(encoded).GetAwaiter().GetResult();
        Console.WriteLine($"PASS {checks} remote-help consent/license/revocation/input/frame checks; existing pinned mutual TLS and Frames round trip. Synthetic data only; no screen capture/input injection/live services.");return 0;}
    catch(Exception error){Console.Error.WriteLine(error);return 1;}}
    static X509Certificate2 Certificate(){using var key=System.Security.Cryptography.RSA.Create(2048);var certificateRequest=new System.Security.Cryptography.X509Certificates.CertificateRequest("CN=JaldeNix-RemoteFixture",key,System.Security.Cryptography.HashAlgorithmName.SHA256,System.Security.Cryptography.RSASignaturePadding.Pkcs1);certificateRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(false,false,0,true));certificateRequest.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature|X509KeyUsageFlags.KeyEncipherment,true));
        // The certificate carries both serverAuth and clientAuth, because the same helper builds
        // both ends of mutual TLS.
        certificateRequest.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new System.Security.Cryptography.OidCollection{new System.Security.Cryptography.Oid("1.3.6.1.5.5.7.3.1"),new System.Security.Cryptography.Oid("1.3.6.1.5.5.7.3.2")},true));using var certificate=certificateRequest.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-1),DateTimeOffset.UtcNow.AddHours(1));return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx),null,X509KeyStorageFlags.UserKeySet);}
    static async Task TlsRoundTrip(string frame){using var serverCert=Certificate();using var clientCert=Certificate();using var stranger=Certificate();
        var serverPublic=Convert.ToBase64String(serverCert.RawData);var clientPublic=Convert.ToBase64String(clientCert.RawData);
        // A certificate whose raw bytes differ from the pinned value must be refused.
        Check(!UsbTransport.TrustedPeer(stranger.RawData,clientPublic,"",default,DateTimeOffset.UtcNow),"Unknown TLS peer trusted");
        var listener=new TcpListener(IPAddress.Loopback,0);listener.Start();using var ct=new CancellationTokenSource(TimeSpan.FromSeconds(15));
        try{var receive=Task.Run(async()=>{using var accepted=await listener.AcceptTcpClientAsync(ct.Token);using var tls=await UsbTransport.TlsCertificate(accepted.GetStream(),serverCert,clientPublic,true,ct.Token);
                Check(await Frames.Read(tls,ct.Token)=="remote-help-fixture","Existing frame transport altered request");await Frames.Write(tls,frame,ct.Token);});
            using var client=new TcpClient();await client.ConnectAsync(IPAddress.Loopback,((IPEndPoint)listener.LocalEndpoint).Port,ct.Token);SslStream stream;
            // If the client handshake fails, the server task is awaited so its error is reported
            // along with the client's.
            try{stream=await UsbTransport.TlsCertificate(client.GetStream(),clientCert,serverPublic,false,ct.Token);}catch(Exception clientError){try{await receive;}catch(Exception serverError){throw new AggregateException(clientError,serverError);}throw;}
            using(stream){await Frames.Write(stream,"remote-help-fixture",ct.Token);Check(await Frames.Read(stream,ct.Token)==frame,"TLS round trip altered frame");await receive;}}
        finally{listener.Stop();}
    }
    sealed class Sink:IRemoteHelpInput{public readonly List<RemoteHelpInput> Values=[];public int Releases;public void Apply(RemoteHelpInput value)=>Values.Add(value);public void ReleaseAll()=>Releases++;}
}
public sealed class RemoteHelpViewerInputGate {
    readonly Func<RemoteHelpInput,bool> queue; readonly Action failed;
    readonly HashSet<int> keys=new(),buttons=new();
    public RemoteHelpViewerInputGate(Func<RemoteHelpInput,bool> queue,Action failed){this.queue=queue;this.failed=failed;}
    public bool Active { get; private set; }
    public void SetActive(bool active){if(active){Active=true;return;}
        // The releases are built before clearing, so every key and button still held on the far
        // side gets its up event. Sending stops at the first queue failure.
        Active=false;var releases=keys.Select(code=>new RemoteHelpInput(1,"key-up",0,0,code)).Concat(buttons.Select(code=>new RemoteHelpInput(1,"up",0,0,code))).ToArray();keys.Clear();buttons.Clear();
        foreach(var input in releases) if(!queue(input)){failed();return;}}
    public bool Send(RemoteHelpInput input){if(!Active||!RemoteHelpSession.ValidInput(input))return false;
        // Once the queue refuses, nothing more can be delivered. The gate goes inactive and
        // forgets held keys without trying to release them.
        if(!queue(input)){Active=false;keys.Clear();buttons.Clear();failed();return false;}
        // Held state is recorded only after the event was queued.
        if(input.Kind=="key-down")keys.Add(input.Code);if(input.Kind=="key-up")keys.Remove(input.Code);if(input.Kind=="down")buttons.Add(input.Code);if(input.Kind=="up")buttons.Remove(input.Code);return true;}
}

public sealed class RemoteHelpViewFreshness {
    readonly object sync=new();long revision;bool viewing;
    /// <summary>
    /// The revision moves only on a real change, so a snapshot taken before any toggle no longer
    /// counts as current.
    /// </summary>
    public void SetViewing(bool value){lock(sync){if(viewing==value)return;viewing=value;revision++;}}
    public (long Revision,bool Viewing) Snapshot(){lock(sync)return (revision,viewing);}
    /// <summary>
    /// Revision 0, the state before any viewing began, is never current.
    /// </summary>
    public bool IsCurrent(long value){lock(sync)return viewing&&value>0&&value==revision;}
}
public sealed class RemoteHelpWindowsInput:IRemoteHelpInput {
    struct NativeInput{public uint Type;public InputUnion Data;}
    [StructLayout(LayoutKind.Sequential)]struct MouseInput{public int X,Y;public uint Data,Flags,Time;public nuint Extra;}
    [StructLayout(LayoutKind.Sequential)]struct KeyboardInput{public ushort VirtualKey,Scan;public uint Flags,Time;public nuint Extra;}
    [StructLayout(LayoutKind.Explicit)]struct InputUnion{[FieldOffset(0)]public MouseInput Mouse;[FieldOffset(0)]public KeyboardInput Keyboard;}
    [DllImport("user32.dll",SetLastError=true)]private static extern uint SendInput(uint count,NativeInput[] inputs,int size);
    [DllImport("gdi32.dll",EntryPoint="BitBlt",SetLastError=true)]private static extern bool BitBlt(IntPtr target,int x,int y,int width,int height,IntPtr source,int sourceX,int sourceY,uint operation);
    [DllImport("gdi32.dll",EntryPoint="CreateDCW",CharSet=CharSet.Unicode,SetLastError=true)]private static extern IntPtr CreateDC(string driver,string? device,string? port,IntPtr mode);
    [DllImport("gdi32.dll",EntryPoint="DeleteDC")]private static extern bool DeleteDC(IntPtr context);
    readonly Rectangle capture; readonly HashSet<int> keys=new(),buttons=new(); readonly object gate=new();
    /// <summary>
    /// The discarded call checks up front that the capture rectangle lies inside its virtual
    /// desktop, so a foreign monitor throws here rather than on the first pointer move.
    /// </summary>
    public RemoteHelpWindowsInput(Rectangle capture){this.capture=capture;_=RemoteHelpCoordinates.DesktopAbsolute(Point.Empty,capture,PixelCaptureContext251.VirtualFor(capture));}
    public static int NativeInputSize=>Marshal.SizeOf<NativeInput>();
    public void Apply(RemoteHelpInput value){lock(gate)ApplyLocked(value);}
    void ApplyLocked(RemoteHelpInput value){
        if(!RemoteHelpSession.ValidInput(value))throw new IOException("Ungültige Eingabe.");
        NativeInput native;
        if(value.Kind.StartsWith("key-",StringComparison.Ordinal)){
            bool down=value.Kind=="key-down";
            // The navigation block 0x21–0x2E, both Windows keys, numpad divide, right Ctrl and
            // right Alt need KEYEVENTF_EXTENDEDKEY (1). Without it they arrive as their numpad or
            // left-hand twins. KEYEVENTF_KEYUP is 2.
            bool extended=value.Code is >= 0x21 and <= 0x2E or 0x5B or 0x5C or 0x6F or 0xA3 or 0xA5;
            native=new() {
                Type=1,
                Data=new() {Keyboard=new() {
                    VirtualKey=(ushort)value.Code,
                    Flags=(down?0U:2U)|(extended?1U:0U)
                }}
            };
            if(down)keys.Add(value.Code);else keys.Remove(value.Code);
        }else{
            // A move is MOVE|ABSOLUTE|VIRTUALDESK, so X and Y span the whole virtual desktop on
            // 0–65535. Button code 1 is left, 2 is right, and any other code is middle.
            uint flags=value.Kind switch{"move"=>0xC001U,"down"=>value.Code==1?2U:value.Code==2?8U:0x20U,"up"=>value.Code==1?4U:value.Code==2?0x10U:0x40U,"wheel"=>0x800U,_=>throw new IOException("Eingabe unbekannt.")};
            var point=value.Kind=="move" ? RemoteHelpCoordinates.DesktopAbsolute(new(value.X,value.Y),capture,PixelCaptureContext251.VirtualFor(capture)) : Point.Empty;
            native=new() {
                Type=0,
                Data=new() {Mouse=new() {
                    X=point.X,Y=point.Y,
                    Flags=flags,
                    Data=value.Kind=="wheel" ? (uint) value.Code : 0
                }}
            };
            if(value.Kind=="down")buttons.Add(value.Code);if(value.Kind=="up")buttons.Remove(value.Code);}
        // SendInput returns how many events it inserted. Anything but 1 means Windows refused the
        // event, and the throw stops the session instead of letting input be lost silently.
        if(SendInput(1,[native],Marshal.SizeOf<NativeInput>())!=1)throw new IOException("Windows hat die Eingabe blockiert. Fernzugriff angehalten.");}
    /// <summary>
    /// Each release is tried on its own, so one refused key-up still leaves the others to be sent.
    /// Both sets are cleared either way. Apply re-enters the same lock, which Monitor allows.
    /// </summary>
    public void ReleaseAll(){lock(gate){foreach(int code in keys.ToArray()){try{Apply(new(1,"key-up",0,0,code));}catch{}}foreach(int code in buttons.ToArray()){try{Apply(new(1,"up",0,0,code));}catch{}}keys.Clear();buttons.Clear();}}
    public static Bitmap Capture(Rectangle desktop)=>PixelCaptureContext251.Frame(desktop,()=>CaptureCore(desktop,false));
    internal static Bitmap CaptureDisplayOnly(Rectangle desktop)=>PixelCaptureContext251.Frame(desktop,()=>CaptureCore(desktop,true));
    /// <summary>
    /// An empty or oversized desktop is refused before any bitmap is allocated.
    /// </summary>
    static Bitmap CaptureCore(Rectangle desktop,bool displayOnly){if(desktop.Width<1||desktop.Height<1||desktop.Width>16_384||desktop.Height>16_384)throw new IOException("Bildschirm nicht verfügbar.");
        var bitmap=CompatibleCapture248.Fallback(()=>CaptureGdi247(desktop,displayOnly),()=>CompatibleCapture248.Capture(desktop,RemoteHelpDesktopGuard.Available),RemoteHelpDesktopGuard.Available);
        // Frames are capped at 1920×1080 while keeping the aspect ratio. For example, 3840×2160
        // gives a scale of 0.5 and 1920×1080, and 2560×1080 gives 0.75 and 1920×810.
        try {double scale=Math.Min(1,Math.Min(1920d/desktop.Width,1080d/desktop.Height));if(scale==1)return bitmap;var reduced=new Bitmap(bitmap,new(Math.Max(1,(int)(desktop.Width*scale)),Math.Max(1,(int)(desktop.Height*scale))));bitmap.Dispose();return reduced;}catch{bitmap.Dispose();throw;}}
    static Bitmap CaptureGdi247(Rectangle desktop,bool displayOnly){
        var bitmap=new Bitmap(desktop.Width,desktop.Height);
        try{using var graphics=Graphics.FromImage(bitmap);CaptureAttempts(()=>CaptureTrace247.Run("copy-from-screen",()=>graphics.CopyFromScreen(desktop.Location,Point.Empty,desktop.Size)),()=>CopyDisplay(graphics,desktop),RemoteHelpDesktopGuard.Available,displayOnly);
            return bitmap;}catch{bitmap.Dispose();throw;}}
    internal static void CaptureAttempts(Action primary,Action fallback,Func<bool> allowed,bool displayOnly=false){
        void Guard(){if(!allowed())throw new IOException("Windows wurde gesperrt oder der sichere Desktop ist aktiv. Fernzugriff beendet.");}
        Guard();
        // The guard runs before, between and after the attempts, so a lock or secure desktop that
        // appears mid-capture ends access instead of returning that frame. displayOnly skips
        // straight to the display DC.
        try{if(displayOnly){fallback();}else try{primary();}catch(Exception error) when(error is System.ComponentModel.Win32Exception or ExternalException){Guard();
                try{fallback();}catch(Exception fallbackError) when(fallbackError is System.ComponentModel.Win32Exception or ExternalException){CaptureTrace247.Merge(error,fallbackError);throw;}}Guard();}
        catch(Exception error) when(error is System.ComponentModel.Win32Exception or ExternalException){throw new IOException("Windows kann den AVD-Bildschirm gerade nicht aufnehmen. Fernzugriff beendet; RDP-Sitzung geöffnet lassen und neu freigeben.",error);}
    }
    /// <summary>
    /// 0x00CC0020 is SRCCOPY. The DC from CreateDC is deleted and the HDC released in finally
    /// blocks, even when BitBlt fails.
    /// </summary>
    static void CopyDisplay(Graphics graphics,Rectangle desktop){IntPtr source=IntPtr.Zero;CaptureTrace247.Run("create-display-dc",()=>{source=CreateDC("DISPLAY",null,null,IntPtr.Zero);if(source==IntPtr.Zero)throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());});try{
        IntPtr target=IntPtr.Zero;CaptureTrace247.Run("get-target-dc",()=>target=graphics.GetHdc(),source);
        try{CaptureTrace247.Run("bitblt",()=>{if(!BitBlt(target,0,0,desktop.Width,desktop.Height,source,desktop.Left,desktop.Top,0x00CC0020))
                    throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());},source,target);}
        finally{graphics.ReleaseHdc(target);}}
        finally{DeleteDC(source);}
    }
}
