using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace CybeRen.Pilot;

/// <summary>
/// Runs capture and coordinate reads per-monitor DPI aware, so screen rectangles, the virtual
/// desktop and captured pixels all use physical pixels even on scaled monitors.
/// </summary>
public static class PixelCaptureContext251
{
    [DllImport("user32.dll")] static extern IntPtr SetThreadDpiAwarenessContext(IntPtr context);
    // DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2
    static readonly IntPtr PerMonitorV2 = new(-4);
    static T Aware<T>(Func<T> action)
    {
        if (!OperatingSystem.IsWindows()) return action();
        // Zero means the context could not be set (before Windows 10 1703); the call then runs
        // in the process context.
        var previous = SetThreadDpiAwarenessContext(PerMonitorV2);
        try { return action(); }
        finally { if (previous != IntPtr.Zero) SetThreadDpiAwarenessContext(previous); }
    }
    /// <summary>
    /// The virtual desktop (SM_XVIRTUALSCREEN..SM_CYVIRTUALSCREEN) in physical pixels; it must
    /// contain the capture rectangle.
    /// </summary>
    public static Rectangle VirtualFor(Rectangle capture)
    {
        var desktop = Aware(() => System.Windows.Forms.SystemInformation.VirtualScreen);
        if (desktop.Width < 1 || desktop.Height < 1 || !desktop.Contains(capture)) throw new IOException("Bildschirmbereich liegt nicht auf dem Windows-Desktop.");
        return desktop;
    }
    /// <summary>
    /// A frame larger than the requested desktop would mean the capture ran in another scale and
    /// is discarded.
    /// </summary>
    public static Bitmap Frame(Rectangle desktop, Func<Bitmap> capture)
    {
        var frame = Aware(capture);
        if (frame.Width > desktop.Width || frame.Height > desktop.Height) { frame.Dispose(); throw new IOException("Bildschirmaufnahme hat falsche Pixelmaße."); }
        return frame;
    }
}

/// <summary>
/// Draws decoded image tiles 1:1 in pixels. DrawImageUnscaled honours the tile's stored DPI, so a
/// PNG saved at 144 dpi was drawn two thirds its size and blurred; this copies exact pixels.
/// </summary>
public static class PixelCopy251
{
    public static void Draw(Graphics graphics, Image image, int x, int y)
    {
        var interpolation = graphics.InterpolationMode; var offset = graphics.PixelOffsetMode;
        try
        {
            graphics.InterpolationMode = InterpolationMode.NearestNeighbor; graphics.PixelOffsetMode = PixelOffsetMode.Half;
            graphics.DrawImage(image, new Rectangle(x, y, image.Width, image.Height), 0, 0, image.Width, image.Height, GraphicsUnit.Pixel);
        }
        finally { graphics.InterpolationMode = interpolation; graphics.PixelOffsetMode = offset; }
    }
    static Bitmap Pattern(int width, int height, int seed)
    {
        var image = new Bitmap(width, height, PixelFormat.Format32bppArgb);
        for (int y = 0; y < height; y++) for (int x = 0; x < width; x++)
            image.SetPixel(x, y, Color.FromArgb(255, (x * 37 + y * 11 + seed) & 255, (x * 5 ^ y * 19 + seed) & 255, (x + y) % 2 == 0 ? 0 : 255));
        return image;
    }
    public static int Tests(string root)
    {
        if (Directory.Exists(root)) throw new IOException("Unique test folder required");
        Directory.CreateDirectory(root); var checks = 0;
        void Check(bool ok) { if (!ok) throw new IOException("Pixel copy regression " + checks); checks++; }
        foreach (var dpi in new[] { 72f, 96f, 120f, 144f, 192f })
        foreach (var size in new[] { new Size(1, 1), new Size(3, 2), new Size(64, 64), new Size(63, 17) })
        {
            using var tile = Pattern(size.Width, size.Height, (int)dpi);
            // A PNG round trip keeps the stored resolution, as decoded wire tiles do.
            tile.SetResolution(dpi, dpi);
            using var stream = new MemoryStream(); tile.Save(stream, ImageFormat.Png); stream.Position = 0;
            using var decoded = new Bitmap(Image.FromStream(stream)); decoded.SetResolution(dpi, dpi);
            using var canvas = new Bitmap(size.Width + 10, size.Height + 7, PixelFormat.Format32bppArgb);
            using (var graphics = Graphics.FromImage(canvas)) { graphics.Clear(Color.Black); graphics.CompositingMode = CompositingMode.SourceCopy; Draw(graphics, decoded, 5, 3); }
            var exact = true;
            for (int y = 0; y < size.Height; y++) for (int x = 0; x < size.Width; x++) exact &= canvas.GetPixel(x + 5, y + 3).ToArgb() == tile.GetPixel(x, y).ToArgb();
            Check(exact);
            // Pixels around the tile stay untouched.
            Check(canvas.GetPixel(4, 3).ToArgb() == Color.Black.ToArgb() && canvas.GetPixel(5 + size.Width, 3).ToArgb() == Color.Black.ToArgb() && canvas.GetPixel(5, 2).ToArgb() == Color.Black.ToArgb() && canvas.GetPixel(5, 3 + size.Height).ToArgb() == Color.Black.ToArgb());
        }
        using (var canvas = new Bitmap(8, 8)) using (var graphics = Graphics.FromImage(canvas))
        {
            graphics.InterpolationMode = InterpolationMode.HighQualityBicubic; graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
            using var tile = Pattern(2, 2, 1); Draw(graphics, tile, 0, 0);
            Check(graphics.InterpolationMode == InterpolationMode.HighQualityBicubic && graphics.PixelOffsetMode == PixelOffsetMode.HighQuality);
        }
        var frameRejected = false;
        try { using var frame = PixelCaptureContext251.Frame(new Rectangle(0, 0, 4, 4), () => new Bitmap(5, 4)); } catch (IOException) { frameRejected = true; }
        Check(frameRejected);
        using (var frame = PixelCaptureContext251.Frame(new Rectangle(0, 0, 4, 4), () => new Bitmap(4, 4))) Check(frame.Size == new Size(4, 4));
        File.WriteAllText(Path.Combine(root, "pixel-tests251.json"), Wire.Serialize(new { Passed = true, Checks = checks, ExactPixelsAtAnyStoredDpi = true, SurroundingPixelsUntouched = true, GraphicsStateRestored = true, OversizedFrameRejected = true, NoScreenCaptured = true, NoInputSent = true }));
        Console.WriteLine("PASS " + checks + " exact pixel copy cases at stored 72-192 dpi; synthetic pixels only.");
        return 0;
    }
    /// <summary>
    /// Captures the primary screen five times through the product capture path on an interactive,
    /// non-elevated session of the released test machine and reports sizes only; no image is saved
    /// or sent. Like the probe of 248, 2 is the wrong machine or session, 3 the folder, 4 elevation.
    /// </summary>
    public static int LiveProbe()
    {
        if (!OperatingSystem.IsWindows() || !Environment.MachineName.Equals("USBCTEST102", StringComparison.OrdinalIgnoreCase) || Process.GetCurrentProcess().SessionId < 1) return 2;
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "USBConnect-Pixel251"); var report = Path.Combine(folder, "pixel-live251.json");
        if (!Directory.Exists(folder) || (File.GetAttributes(folder) & FileAttributes.ReparsePoint) != 0 || File.Exists(report)) return 3;
        try
        {
            using (var identity = WindowsIdentity.GetCurrent()) if (new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator)) return 4;
            var bounds = System.Windows.Forms.Screen.PrimaryScreen?.Bounds ?? throw new IOException("No primary screen");
            var virtualDesktop = PixelCaptureContext251.VirtualFor(bounds); var size = Size.Empty; var timings = new List<double>();
            for (var attempt = 0; attempt < 5; attempt++) { var watch = Stopwatch.StartNew(); using var image = RemoteHelpWindowsInput.Capture(bounds); size = image.Size; timings.Add(watch.Elapsed.TotalMilliseconds); }
            File.WriteAllText(report, Wire.Serialize(new { Passed = true, Version = ProductSetup.Version, Machine = Environment.MachineName, Screen = bounds, VirtualDesktop = virtualDesktop, Width = size.Width, Height = size.Height, ElapsedMs = timings, NoImageSavedOrTransmitted = true, NoInputSent = true }));
            return 0;
        }
        catch (Exception error) { File.WriteAllText(report, Wire.Serialize(new { Passed = false, Version = ProductSetup.Version, Errors = CaptureFailure244.Errors(error), Stages = CaptureTrace247.Read(error) })); return 1; }
    }
}
