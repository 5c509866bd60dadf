/*
 * Wraps the Win32 calls the admin worker needs. Failures become Win32Exceptions tagged with a step
 * name by Fail. GetDC(NULL) in Capture reads the desktop the calling thread is attached to, so a
 * thread first attaches to the input desktop through Desktop.Refresh, usually on a thread from
 * OnMta. Encode then scales and compresses the bitmap into the Base64 JPEG that
 * RemoteAdminClient303.Capture accepts. Desktop keeps one input-desktop handle at a time, and
 * Current reports when the input desktop has changed since then.
 */
using System.ComponentModel;
using System.Drawing.Imaging;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Text;
namespace CybeRen.Pilot;
/// <summary>
/// Windows calls of the admin worker: input desktop, session lock state, screen copy and the
/// physical stop chord. SetThreadDesktop fails with error 170 on a thread that owns any window,
/// so desktop work runs on a fresh windowless MTA thread.
/// </summary>
public static class RemoteAdminNative303
{
    const uint GenericAll=0x10000000;
    /// <summary>
    /// SetLastError is set on each import whose failure goes through Fail.
    /// </summary>
    [DllImport("user32.dll",SetLastError=true)]static extern IntPtr OpenInputDesktop(uint flags,bool inherit,uint access);
    [DllImport("user32.dll",EntryPoint="CreateDesktopW",CharSet=CharSet.Unicode,SetLastError=true)]static extern IntPtr CreateDesktop(string name,IntPtr device,IntPtr mode,uint flags,uint access,IntPtr attributes);
    [DllImport("user32.dll",SetLastError=true)]static extern bool SetThreadDesktop(IntPtr desktop);
    [DllImport("user32.dll",SetLastError=true)]static extern bool CloseDesktop(IntPtr desktop);
    /// <summary>
    /// Fail reads the last error on this thread.
    /// </summary>
    [DllImport("user32.dll",EntryPoint="GetUserObjectInformationW",CharSet=CharSet.Unicode,SetLastError=true)]static extern bool ObjectInfo(IntPtr handle,int index,StringBuilder text,int bytes,out int needed);
    [DllImport("user32.dll")]static extern short GetAsyncKeyState(int key);
    [DllImport("user32.dll")]static extern bool SetProcessDPIAware();
    [DllImport("user32.dll")]static extern IntPtr GetDC(IntPtr window);
    [DllImport("user32.dll")]static extern int ReleaseDC(IntPtr window,IntPtr context);
    [DllImport("gdi32.dll",SetLastError=true)]static extern IntPtr CreateCompatibleDC(IntPtr context);
    [DllImport("gdi32.dll",SetLastError=true)]static extern IntPtr CreateCompatibleBitmap(IntPtr context,int width,int height);
    [DllImport("gdi32.dll")]static extern IntPtr SelectObject(IntPtr context,IntPtr value);
    [DllImport("gdi32.dll",SetLastError=true)]static extern bool BitBlt(IntPtr target,int x,int y,int width,int height,IntPtr source,int sourceX,int sourceY,uint operation);
    [DllImport("gdi32.dll")]static extern bool DeleteDC(IntPtr context);
    [DllImport("gdi32.dll")]static extern bool DeleteObject(IntPtr value);
    [DllImport("wtsapi32.dll",EntryPoint="WTSQuerySessionInformationW",SetLastError=true)]static extern bool WTSQuerySessionInformation(IntPtr server,int session,int kind,out IntPtr buffer,out int bytes);
    [DllImport("wtsapi32.dll")]static extern void WTSFreeMemory(IntPtr buffer);
    /// <summary>
    /// GetLastWin32Error is read when the exception is built, so Fail must be called right after
    /// the failing call. RemoteAdminAudit303 records the NativeStep tag.
    /// </summary>
    internal static Win32Exception Fail(string step)=>new(Marshal.GetLastWin32Error()){Data={["NativeStep"]=step}};
    /// <summary>Ctrl, Alt, Shift and F11 all held (high bit set).</summary>
    public static bool StopChord(Func<int,short> state)=>new[]{0x11,0x12,0x10,0x7A}.All(key=>state(key)<0);
    /// <summary>
    /// GetAsyncKeyState returns a negative short while a key is down, which is what StopChord
    /// tests.
    /// </summary>
    internal static bool StopChord()=>StopChord(GetAsyncKeyState);
    internal static void DpiAware()=>SetProcessDPIAware();
    /// <summary>Runs the action on a new windowless MTA thread and rethrows its failure.</summary>
    internal static T OnMta<T>(Func<T> action)
    {
        // The worker writes result and failure from inside the lambda. Join makes them visible
        // before they are read.
        T result=default!;ExceptionDispatchInfo? failure=null;
        var thread=new Thread(()=>{try{result=action();}catch(Exception e){failure=ExceptionDispatchInfo.Capture(e);}}){Name="USB Connect admin desktop"};
        thread.SetApartmentState(ApartmentState.MTA);thread.Start();thread.Join();
        // ExceptionDispatchInfo rethrows the worker's exception on the caller with its original
        // stack trace.
        failure?.Throw();return result;
    }
    /// <summary>
    /// Creates a private test desktop. A thread with a hidden window must be refused with error 170;
    /// a windowless MTA thread must switch. Nothing is shown, captured or typed.
    /// </summary>
    public static object TestThread()
    {
        // The GUID makes each run's desktop name unique, so runs never share a desktop.
        var desktop=CreateDesktop("NorneVelDesktop305-"+Guid.NewGuid().ToString("N"),IntPtr.Zero,IntPtr.Zero,0,GenericAll,IntPtr.Zero);
        if(desktop==IntPtr.Zero)throw Fail("create-test-desktop");
        try{
            int hiddenError=0;bool hiddenSwitched=false;Exception? failure=null;
            // The window makes this thread own a window, which SetThreadDesktop refuses.
            var hidden=new Thread(()=>{try{var window=new NativeWindow();window.CreateHandle(new CreateParams());
                // The error is read right after the call, before DestroyHandle can overwrite it.
                try{hiddenSwitched=SetThreadDesktop(desktop);hiddenError=Marshal.GetLastWin32Error();}finally{window.DestroyHandle();}}catch(Exception e){failure=e;}});
            hidden.SetApartmentState(ApartmentState.STA);hidden.Start();hidden.Join();
            if(failure!=null)throw new IOException("Desktop-Threadprüfung nicht ausgeführt.",failure);
            // The MTA thread must switch and report its apartment. A failure throws a tagged
            // Win32Exception through OnMta.
            var apartment=OnMta(()=>{if(!SetThreadDesktop(desktop))throw Fail("set-thread-desktop");return Thread.CurrentThread.GetApartmentState().ToString();});
            // The check passes only if the windowed thread did not switch, its error was exactly
            // 170 and the windowless thread ran as MTA.
            if(hiddenSwitched||hiddenError!=170||apartment!="MTA")throw new IOException("Desktop-Threadprüfung fehlgeschlagen.");
            return new{HiddenWindowSwitched=hiddenSwitched,HiddenWindowError=hiddenError,WindowlessApartment=apartment,WindowlessSwitched=true};
        }finally{CloseDesktop(desktop);}
    }
    /// <summary>Locked, unlocked from WTSINFOEX level 1: SessionFlags at byte 16, WTS_SESSIONSTATE_UNLOCK is 1.</summary>
    internal static bool Unlocked(int session)
    {
        // Class 25 returns a WTSINFOEX buffer that WTSFreeMemory must release.
        if(!WTSQuerySessionInformation(IntPtr.Zero,session,25,out var buffer,out _))throw Fail("session-state");
        // The level at offset 0 must be 1 before offset 16 is read with that layout.
        try{return Marshal.ReadInt32(buffer,0)==1&&Marshal.ReadInt32(buffer,16)==1;}finally{WTSFreeMemory(buffer);}
    }
    /// <summary>Copies the primary screen of the thread's desktop, layered windows included.</summary>
    internal static Bitmap Capture(Rectangle bounds)
    {
        // The screen DC is released in the outer finally on every path, including the failures
        // below.
        var screen=GetDC(IntPtr.Zero);if(screen==IntPtr.Zero)throw Fail("screen-dc");
        IntPtr memory=IntPtr.Zero,bitmap=IntPtr.Zero;
        try{
            memory=CreateCompatibleDC(screen);if(memory==IntPtr.Zero)throw Fail("compatible-dc");
            bitmap=CreateCompatibleBitmap(screen,bounds.Width,bounds.Height);if(bitmap==IntPtr.Zero)throw Fail("compatible-bitmap");
            // The previous object is selected back before the bitmap is deleted, because GDI does
            // not delete a bitmap that is still selected into a DC.
            var old=SelectObject(memory,bitmap);
            // This raster operation combines SRCCOPY with CAPTUREBLT, which is how layered windows
            // get into the copy.
            try{if(!BitBlt(memory,0,0,bounds.Width,bounds.Height,screen,bounds.X,bounds.Y,0x40CC0020))throw Fail("bitblt");}finally{SelectObject(memory,old);}
            return Image.FromHbitmap(bitmap);
        }finally{if(bitmap!=IntPtr.Zero)DeleteObject(bitmap);if(memory!=IntPtr.Zero)DeleteDC(memory);ReleaseDC(IntPtr.Zero,screen);}
    }
    /// <summary>At most 1920×1080 and 1,500,000 JPEG bytes, the limits RemoteAdminClient303 accepts.</summary>
    internal static string Encode(Bitmap image)
    {
        // Scale never exceeds 1, so small frames keep their size. For example, 3840×2160 gives 0.5
        // and becomes 1920×1080, and 1000×3000 gives 0.36 and becomes 360×1080.
        double scale=Math.Min(1,Math.Min(1920d/image.Width,1080d/image.Height));
        using var frame=new Bitmap(image,new Size(Math.Max(1,(int)(image.Width*scale)),Math.Max(1,(int)(image.Height*scale))));
        // First throws if no JPEG encoder is installed.
        var codec=ImageCodecInfo.GetImageEncoders().First(x=>x.FormatID==ImageFormat.Jpeg.Guid);
        foreach(long quality in new long[]{80,60,40})
        {
            using var stream=new MemoryStream();using var parameters=new EncoderParameters(1);
            parameters.Param[0]=new EncoderParameter(System.Drawing.Imaging.Encoder.Quality,quality);
            frame.Save(stream,codec,parameters);
            // GetBuffer may be longer than the data, so only Length bytes are encoded. The first
            // quality that fits is used, trying 80, then 60, then 40.
            if(stream.Length<=1_500_000)return Convert.ToBase64String(stream.GetBuffer(),0,(int)stream.Length);
        }
        // Thrown when even quality 40 produces more than 1,500,000 bytes.
        throw new IOException("Admin-Bild zu groß.");
    }
    /// <summary>The input desktop this thread is attached to. Refresh follows a desktop switch.</summary>
    internal sealed class Desktop:IDisposable
    {
        IntPtr handle;
        public string Name{get;private set;}="";
        /// <summary>
        /// 512 bytes matches the 256-character buffer in UTF-16.
        /// </summary>
        static string NameOf(IntPtr desktop){var text=new StringBuilder(256);if(!ObjectInfo(desktop,2,text,512,out _))throw Fail("desktop-name");return text.ToString();}
        public string Refresh()
        {
            // GenericAll is needed here because this handle is attached to the thread.
            var next=OpenInputDesktop(0,false,GenericAll);if(next==IntPtr.Zero)throw Fail("open-input-desktop");
            try{
                var name=NameOf(next);
                // If the thread is already on a desktop with the same name, the new handle is
                // closed and nothing changes.
                if(handle!=IntPtr.Zero&&name==Name){CloseDesktop(next);return Name;}
                // On failure the catch closes the new handle, and the old one stays attached.
                if(!SetThreadDesktop(next))throw Fail("set-thread-desktop");
            }catch{CloseDesktop(next);throw;}
            // The old handle is closed only after the thread has moved to the new desktop.
            if(handle!=IntPtr.Zero)CloseDesktop(handle);
            handle=next;return Name=NameOf(next);
        }
        /// <summary>False once the input desktop is another than the one captured from.</summary>
        public bool Current()
        {
            // This handle is only used to read the name, so it opens with narrower access than
            // Refresh. A failure to open counts as "not current".
            var input=OpenInputDesktop(0,false,0x0001);if(input==IntPtr.Zero)return false;
            // The probe handle is closed on every path. A name-read failure also counts as "not
            // current".
            try{return NameOf(input)==Name;}catch(Win32Exception){return false;}finally{CloseDesktop(input);}
        }
        /// <summary>
        /// Zeroing the handle makes a second Dispose do nothing.
        /// </summary>
        public void Dispose(){if(handle!=IntPtr.Zero)CloseDesktop(handle);handle=IntPtr.Zero;}
    }
}
