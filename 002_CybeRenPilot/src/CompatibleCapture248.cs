/*
 * Captures a screen rectangle through a GDI memory DC and a DIB section, then copies the raw
 * pixels into a 32-bit Bitmap, as a second path behind another capture routine. Fallback runs the
 * other routine first and switches to this path only when it fails with an IOException wrapping a
 * native error. Capture opens a display DC and hands it to Copy, which creates the memory DC,
 * creates the DIB, selects it, blits, flushes and copies rows. A caller-supplied allowed predicate
 * is polled between steps, so work stops with an IOException as soon as it returns false. Tests
 * drives Copy with synthetic pixels only, and LiveProbe times real captures only when its machine,
 * session, folder and rights conditions hold.
 */
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Security.Principal;

namespace CybeRen.Pilot;
public static class CompatibleCapture248 {
	[DllImport("gdi32.dll", CharSet=CharSet.Unicode, SetLastError=true)] private static extern nint CreateDC(string driver,string device,string port,nint mode);
	[DllImport("gdi32.dll", SetLastError=true)] private static extern nint CreateCompatibleDC(nint source);
	[DllImport("gdi32.dll", SetLastError=true)] private static extern nint CreateDIBSection(nint dc,ref Info info,uint usage,out nint bits,nint section,uint offset);
	[DllImport("gdi32.dll", SetLastError=true)] private static extern nint SelectObject(nint dc,nint value);
	[DllImport("gdi32.dll",SetLastError=true)] private static extern bool BitBlt(nint target,int x,int y,int width,int height,nint source,int sourceX,int sourceY,uint operation);
	[DllImport("gdi32.dll",SetLastError=true)] private static extern bool GdiFlush();
	[DllImport("gdi32.dll")] private static extern bool DeleteDC(nint dc);
	[DllImport("gdi32.dll")] private static extern bool DeleteObject(nint obj);
	[DllImport("user32.dll")] private static extern uint GetGuiResources(nint process,uint kind);
	/// <summary>
	/// SelectObject can fail with either zero or this value, so both are treated as failure and
	/// neither is restored later.
	/// </summary>
	private static readonly nint Invalid=-1;
	/// <summary>
	/// Throws an IOException when the predicate returns false. The exception has no inner
	/// exception, so Fallback's filters never take it for a native failure.
	/// </summary>
	private static void Guard(Func<bool> allowed) { if(!allowed()) throw new IOException("Windows wurde gesperrt oder der sichere Desktop ist aktiv."); }
	/// <summary>
	/// Each side must be 1 to 16384 and the area at most 33554432 pixels. For example, 8192x4096
	/// passes exactly, while 16384x16384 is rejected by the area check; the tests rely on that
	/// rejection.
	/// </summary>
	private static void Validate(Rectangle rectangle) { if(rectangle.Width<1||rectangle.Height<1||rectangle.Width>16384||rectangle.Height>16384||(long)rectangle.Width*rectangle.Height>33554432L) throw new IOException("Bildschirmmaße für die kompatible Aufnahme ungültig."); }
	/// <summary>
	/// The negative height gives a top-down DIB, so row 0 in memory is the top screen row.
	/// ImageSize is width*4*height, for example 24 bytes for 3x2; the checked cast throws on
	/// overflow rather than wrapping.
	/// </summary>
	private static Info Description(int width,int height) { return new Info { Header=new Header { Size=(uint)Marshal.SizeOf<Header>(), Width=width, Height=-height, Planes=1, BitCount=32, Compression=0, ImageSize=checked((uint)(width*4*height)) } }; }
	/// <summary>
	/// Only an IOException whose inner exception is a Win32Exception or ExternalException triggers
	/// the second path; any other exception leaves unchanged. The guard runs before the fallback.
	/// If the fallback also fails natively, the first failure is merged with the second's inner
	/// exception and the second IOException is rethrown.
	/// </summary>
	internal static Bitmap Fallback(Func<Bitmap> existing,Func<Bitmap> compatible,Func<bool> allowed) { try { return existing(); } catch(IOException first) when(first.InnerException is Win32Exception or ExternalException) { Guard(allowed); try { return compatible(); } catch(IOException second) when(second.InnerException is Win32Exception or ExternalException) { CaptureTrace247.Merge(first,second.InnerException); throw; } } }
	public static Bitmap Capture(Rectangle desktop,Func<bool> allowed) {
		// Validation and the guard run before any handle exists, so an early throw leaves nothing
		// to release.
		Validate(desktop); Guard(allowed); var source=IntPtr.Zero;
		try {
			// The display DC belongs to this method and is deleted in the finally block; Copy only
			// borrows it.
			CaptureTrace247.Run("compatible-display-dc",()=>{ source=CreateDC("DISPLAY",null,null,IntPtr.Zero); if(source==IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error()); },0,0);
			// Native errors from Copy come out as a Win32Exception or ExternalException and are
			// wrapped below as IOException, which is the shape Fallback filters on.
			return Copy(source,desktop,allowed);
		} catch(Exception error) when(error is Win32Exception or ExternalException) { throw new IOException("Windows kann die kompatible Bildschirmaufnahme gerade nicht ausführen.",error); }
		finally { if(source!=IntPtr.Zero) DeleteDC(source); }
	}
	/// <summary>
	/// Copies rectangle from source into a new Bitmap, starting at rectangle.X/Y in the source.
	/// Errors are not wrapped here, and each native step runs as a named stage through
	/// CaptureTrace247.Run; the tests read that stage name back from the exception.
	/// </summary>
	internal static Bitmap Copy(nint source,Rectangle rectangle,Func<bool> allowed) {
		// Locals start at zero so the finally block can tell which handles were actually created.
		Validate(rectangle); Guard(allowed); if(source==IntPtr.Zero) throw new ArgumentException("Source DC required."); var memory=IntPtr.Zero; var dib=IntPtr.Zero; var previous=IntPtr.Zero; var bits=IntPtr.Zero; Bitmap? image=null;
		try {
			CaptureTrace247.Run("compatible-create-dc",()=>{ memory=CreateCompatibleDC(source); if(memory==IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error()); },source,0);
			var info=Description(rectangle.Width,rectangle.Height);
			CaptureTrace247.Run("compatible-create-dib",()=>{ dib=CreateDIBSection(source,ref info,0,out bits,IntPtr.Zero,0); if(dib==IntPtr.Zero||bits==IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error()); },source,memory);
			// previous is kept because the DC's original object must be selected back before the
			// DC is deleted.
			CaptureTrace247.Run("compatible-select",()=>{ previous=SelectObject(memory,dib); if(previous==IntPtr.Zero||previous==Invalid) throw new Win32Exception(Marshal.GetLastWin32Error()); },source,memory);
			// The standard raster operation that copies source pixels unchanged.
			const uint SourceCopy=0xCC0020;
			Guard(allowed);
			CaptureTrace247.Run("compatible-bitblt",()=>{ if(!BitBlt(memory,0,0,rectangle.Width,rectangle.Height,source,rectangle.X,rectangle.Y,SourceCopy)) throw new Win32Exception(Marshal.GetLastWin32Error()); },source,memory);
			// GdiFlush makes sure batched drawing has landed in the DIB's memory before the bits
			// are read directly.
			CaptureTrace247.Run("compatible-flush",()=>{ if(!GdiFlush()) throw new Win32Exception(Marshal.GetLastWin32Error()); },source,memory); Guard(allowed);
			// Format32bppRgb ignores the fourth byte, so every copied pixel comes out opaque.
			image=new Bitmap(rectangle.Width,rectangle.Height,PixelFormat.Format32bppRgb);
			var locked=image.LockBits(new Rectangle(Point.Empty,image.Size),ImageLockMode.WriteOnly,PixelFormat.Format32bppRgb);
			// Rows are copied one at a time because the Bitmap's Stride may differ from the DIB's
			// packed width*4. For width 3, each 12-byte row is read at bits+y*12 and written at
			// Scan0+y*Stride.
			try { var rowBytes=checked(rectangle.Width*4); var row=new byte[rowBytes]; for(var y=0;y<rectangle.Height;y++) { Marshal.Copy(IntPtr.Add(bits,checked(y*rowBytes)),row,0,rowBytes); Marshal.Copy(row,0,IntPtr.Add(locked.Scan0,checked(y*locked.Stride)),rowBytes); } } finally { image.UnlockBits(locked); }
			// Clearing image hands ownership to the caller, so the finally block disposes the
			// Bitmap only on failure.
			Guard(allowed); var result=image; image=null; return result;
		} finally { image?.Dispose(); if(memory!=IntPtr.Zero) { if(previous!=IntPtr.Zero&&previous!=Invalid) SelectObject(memory,previous); DeleteDC(memory); } if(dib!=IntPtr.Zero) DeleteObject(dib); }
	}
	/// <summary>
	/// Matches the 40-byte bitmap info header layout; Tests checks the size.
	/// </summary>
	private struct Header { public uint Size; public int Width,Height; public ushort Planes,BitCount; public uint Compression,ImageSize; public int XPels,YPels; public uint Used,Important; }
	private struct Info { public Header Header; public uint Color; }
	/// <summary>
	/// Each Check increments count on success; the first failure throws an IOException carrying the
	/// count of checks passed so far.
	/// </summary>
	public static int Tests(string root) {
		Directory.CreateDirectory(root); var count=0; Action<bool> Check=ok=>{ if(!ok) throw new IOException("Compatible capture test failed "+count); count++; };
		Check(Marshal.SizeOf<Header>()==40); Check(Description(3,2).Header.Height==-2);
		var memory=IntPtr.Zero; var dib=IntPtr.Zero; var old=IntPtr.Zero; var bits=IntPtr.Zero;
		try {
			// A memory DC with a selected 3x2 DIB acts as the source, so no screen is read.
			memory=CreateCompatibleDC(IntPtr.Zero); Check(memory!=IntPtr.Zero);
			var info=Description(3,2); dib=CreateDIBSection(memory,ref info,0,out bits,IntPtr.Zero,0); Check(dib!=IntPtr.Zero&&bits!=IntPtr.Zero);
			old=SelectObject(memory,dib); Check(old!=IntPtr.Zero&&old!=Invalid);
			// A fixed byte pattern is written straight into the DIB; the checks below compare the
			// copied pixels with named colors.
			byte[] colors={0,0,255,0,0,255,0,0,255,255,255,0,255,255,0,0,255,0,255,0,255,0,0,0}; Marshal.Copy(colors,0,bits,colors.Length);
			using(var copied=Copy(memory,new Rectangle(0,0,3,2),()=>true)) { Check(copied.Size==new Size(3,2)); Check(copied.GetPixel(0,0).ToArgb()==Color.Red.ToArgb()); Check(copied.GetPixel(1,0).ToArgb()==Color.Lime.ToArgb()); Check(copied.GetPixel(2,0).ToArgb()==Color.White.ToArgb()); Check(copied.GetPixel(0,1).ToArgb()==Color.Cyan.ToArgb()); Check(copied.GetPixel(1,1).ToArgb()==Color.Magenta.ToArgb()); Check(copied.GetPixel(2,1).ToArgb()==Color.Blue.ToArgb()); Check(copied.GetPixel(0,0).A==255); }
			using(var cropped=Copy(memory,new Rectangle(1,0,2,1),()=>true)) { Check(cropped.GetPixel(0,0).ToArgb()==Color.Lime.ToArgb()); Check(cropped.GetPixel(1,0).ToArgb()==Color.White.ToArgb()); }
			using var process=Process.GetCurrentProcess(); var handlesBefore=GetGuiResources(process.Handle,0);
			// With ++checks<3, the guards in Copy return true, true, then false after the blit and
			// flush. That forces a late failure; 30 repeats must not grow the GUI resource count
			// by more than 2.
			for(var attempt=0;attempt<30;attempt++) { var checks=0; var stopped=false; try { using var bounded=Copy(memory,new Rectangle(0,0,3,2),()=>++checks<3); } catch(IOException) { stopped=true; } Check(stopped); }
			Check(GetGuiResources(process.Handle,0)<=handlesBefore+2);
			for(var attempt=0;attempt<12;attempt++) { using var successful=Copy(memory,new Rectangle(0,0,3,2),()=>true); Check(successful.GetPixel(2,1).ToArgb()==Color.Blue.ToArgb()); }
			var called=false; using(var fast=Fallback(()=>new Bitmap(2,2),()=>{ called=true; return new Bitmap(1,1); },()=>true)) Check(!called&&fast.Width==2);
			using(var fallback=Fallback(()=>{ throw new IOException("fixture",new Win32Exception(6)); },()=>new Bitmap(3,2),()=>true)) Check(fallback.Width==3&&fallback.Height==2);
			var blocked=false; try { using var discarded=Fallback(()=>{ throw new IOException("fixture",new Win32Exception(6)); },()=>{ called=true; return new Bitmap(1,1); },()=>false); } catch(IOException) { blocked=true; } Check(blocked&&!called);
			var unrelated=new IOException("unrelated"); var exact=false; try { using var discarded=Fallback(()=>throw unrelated,()=>new Bitmap(1,1),()=>true); } catch(IOException actual) { exact=ReferenceEquals(actual,unrelated); } Check(exact);
			var large=false; try { using var discarded=Copy(memory,new Rectangle(0,0,16384,16384),()=>true); } catch(IOException) { large=true; } Check(large);
			// Passing the invalid handle makes CreateCompatibleDC fail, and the test expects that
			// stage name to be readable from the exception.
			Win32Exception create=null!; try { using var discarded=Copy(Invalid,new Rectangle(0,0,2,2),()=>true); } catch(Win32Exception error) { create=error; } Check(create!=null&&CaptureTrace247.Read(create).Any(step=>step.Stage=="compatible-create-dc"));
		}
		finally { if(memory!=IntPtr.Zero) { if(old!=IntPtr.Zero&&old!=Invalid) SelectObject(memory,old); DeleteDC(memory); } if(dib!=IntPtr.Zero) DeleteObject(dib); }
		File.WriteAllText(Path.Combine(root,"compatible-tests248.json"),Wire.Serialize(new { Passed=true,Count=count,RealNativeDibCopy=true,TopDownOrientationCorrect=true,OpaqueRgb=true,OffsetCropCorrect=true,RepeatedFailureResourcesReleased=true,ExistingSuccessDoesNotRunFallback=true,SecureDesktopGuardPreserved=true,NoScreenCaptured=true,NoInputSent=true })); Console.WriteLine("PASS "+count+" compatible native DIB color/orientation/crop/resource/fallback cases; synthetic pixels only."); return 0;
	}
	public static int LiveProbe() {
		// Returns 2 unless the machine name matches and the process runs in an interactive
		// session.
		if(!Environment.MachineName.Equals("USBCTEST102",StringComparison.OrdinalIgnoreCase)||Process.GetCurrentProcess().SessionId<1) return 2;
		var folder=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),"USBConnect-Compatible248"); var report=Path.Combine(folder,"compatible-live248.json");
		// Returns 3 if the folder is missing or a reparse point, or if a report already exists.
		// Returns 4 when running elevated.
		if(!Directory.Exists(folder)||(File.GetAttributes(folder)&FileAttributes.ReparsePoint)!=0||File.Exists(report)) return 3; try { using var identity=WindowsIdentity.GetCurrent(); if(new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator)) return 4; var bounds=System.Windows.Forms.Screen.PrimaryScreen?.Bounds??throw new IOException("No primary screen"); var timings=new List<double>(); var size=Size.Empty;
			// Five full captures of the primary screen are timed. Each image is disposed
			// immediately, and only the size of the last one is kept.
			for(var attempt=0;attempt<5;attempt++) { var watch=Stopwatch.StartNew(); using var image=Capture(bounds,RemoteHelpDesktopGuard.Available); size=image.Size; timings.Add(watch.Elapsed.TotalMilliseconds); }
			File.WriteAllText(report,Wire.Serialize(new { Passed=true,Version=ProductSetup.Version,Machine=Environment.MachineName,SessionId=Process.GetCurrentProcess().SessionId,NonElevated=true,Width=size.Width,Height=size.Height,ElapsedMs=timings,NativeCompatiblePathOnly=true,NoImageSavedOrTransmitted=true,NoInputSent=true,NoServiceUSBOrSecurityChanges=true }));
			return 0; }
		catch(Exception error) { File.WriteAllText(report,Wire.Serialize(new { Passed=false,Version=ProductSetup.Version,Errors=CaptureFailure244.Errors(error),Stages=CaptureTrace247.Read(error) })); return 1; }
	}
}
