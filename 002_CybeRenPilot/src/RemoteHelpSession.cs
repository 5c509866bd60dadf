/*
 * Runs one remote-help connection: a session object gates remote input and screen capture behind a
 * local grant, a tenant licence check, a 15-second heartbeat window and strictly increasing input
 * sequences. Helper classes map viewer points to normalized 0–65535 coordinates and then to
 * virtual-desktop driver coordinates. They also encode whole JPEG frames and validate them on
 * receipt, or build tiled delta updates against a remembered pixel buffer. The session's state is
 * guarded by one lock, and input and capture only work after GrantLocally and until the session
 * ends.
 */
namespace CybeRen.Pilot;

using System.Drawing;
using System.Drawing.Imaging;
using System.Text.Json;

/// <summary>Strikt serialisierte Fernsteuerung; Eingaben sind möglich, nicht automatisch Remote-UAC.</summary>
public sealed class RemoteHelpSession : IDisposable
{
    /// <summary>
    /// Every read or write of the session state happens under this lock, because Usable can call
    /// End and so change state.
    /// </summary>
    private readonly object gate = new();
    private readonly RemoteHelpPeer peer;
    private readonly Func<RemoteHelpLicense> readLicense;
    private readonly Func<DateTimeOffset> utc;
    private readonly Func<long> monotonic;
    private readonly IRemoteHelpInput input;
    /// <summary>
    /// Highest input sequence accepted so far; it starts at 0, so the first accepted input needs
    /// sequence 1 or more.
    /// </summary>
    private long lastSequence;
    private long lastHeartbeat;
    private bool active;
    /// <summary>
    /// Once set, this flag is never cleared; GrantLocally refuses an ended session, so a stopped
    /// session cannot be reactivated.
    /// </summary>
    private bool ended;
    public string Id { get; }
    /// <summary>
    /// Reading this property can end the session, because Usable calls End when the licence or
    /// heartbeat has expired.
    /// </summary>
    public bool Active { get { lock (gate) return Usable(); } }

    public RemoteHelpSession(RemoteHelpPeer peer, Func<RemoteHelpLicense> trustedLicense, IRemoteHelpInput input,
        Func<DateTimeOffset>? utc = null, Func<long>? monotonic = null, string? sessionId = null)
    {
        // All three ids must be 32-digit "N" GUIDs, and the host must differ from the viewer.
        if (!Guid.TryParseExact(peer.TenantId,"N",out _) || !Guid.TryParseExact(peer.HostId,"N",out _) || !Guid.TryParseExact(peer.ViewerId,"N",out _) || peer.HostId==peer.ViewerId) throw new IOException("Ungültige Fernzugriff-Zuordnung.");
        Id = sessionId ?? Guid.NewGuid().ToString("N");
        if (!Guid.TryParseExact(Id,"N",out var parsed) || parsed==Guid.Empty) throw new IOException("Ungültige Sitzung.");
        this.peer = peer; readLicense = trustedLicense; this.input = input;
        this.utc = utc ?? (() => DateTimeOffset.UtcNow);
        // With the default clock, ticks are milliseconds, so the 15000 limit in Usable means 15
        // seconds.
        this.monotonic = monotonic ?? (() => Environment.TickCount64);
    }
    private bool Licensed()
    {
        // The licence is read on every check, so a revoked or expired licence takes effect at the
        // next call; any exception counts as unlicensed.
        try { var l = readLicense(); return l.TenantId==peer.TenantId && l.Active && l.FullControl && l.ValidUntil>utc(); }
        catch { return false; }
    }
    private bool Usable()
    {
        if (!active || ended) return false;
        // Example: a heartbeat at tick 1000 and a check at tick 16000 give a gap of 15000, which
        // ends the session and releases input.
        if (!Licensed() || monotonic()-lastHeartbeat >= 15000) { End(); return false; }
        return true;
    }
    /// <summary>
    /// A session can be granted only once and only while licensed; the grant also starts the
    /// heartbeat clock.
    /// </summary>
    public void GrantLocally(bool accepted) { lock (gate) { if (ended || active || !accepted || !Licensed()) throw new IOException("Fernsteuerung nicht freigegeben."); active=true; lastHeartbeat=monotonic(); } }
    /// <summary>
    /// Usable runs first, so an expired session ends even when the ids do not match; a mismatched
    /// call never refreshes the heartbeat.
    /// </summary>
    public bool Heartbeat(string viewerId, string sessionId)
    { lock (gate) { if (!Usable() || viewerId!=peer.ViewerId || sessionId!=Id) return false; lastHeartbeat=monotonic(); return true; } }
    /// <summary>Erfasst außerhalb des Sitzungs-Locks und verwirft den Frame nach einem zwischenzeitlichen Stopp.</summary>
    public bool TryCapture<T>(Func<T> capture,out T? frame)
    {
        frame=default;
        lock(gate)
        {
            if(!Usable()) return false;
        }
        var value=capture();
        bool usable;
        lock(gate) usable=Usable();
        if(!usable) { (value as IDisposable)?.Dispose(); return false; }
        frame=value;
        return true;
    }
    /// <summary>Behandelt genau einen kleinen Dispatcher-Slot atomar mit Beenden, Abbau und Sequenzfortschritt.</summary>
    public bool Receive(string viewerId, string sessionId, RemoteHelpInput value)
    { lock (gate) { if (!Usable() || viewerId!=peer.ViewerId || sessionId!=Id || value.Sequence<=lastSequence || !ValidInput(value)) return false; lastSequence=value.Sequence; try { input.Apply(value); return true; } catch { End(); throw; } } }
    /// <summary>
    /// Example: a move with X=32768, Y=0, Code=0 passes; a wheel with Code 0 or 1500 fails; button
    /// and key kinds must carry zero coordinates.
    /// </summary>
    public static bool ValidInput(RemoteHelpInput value)=>value.Sequence>0 && ((value.Kind=="move" && value.X is>=0 and<=65535 && value.Y is>=0 and<=65535 && value.Code==0) || ((value.Kind=="down" || value.Kind=="up") && value.Code is>=1 and<=3 && value.X==0 && value.Y==0) || ((value.Kind=="key-down" || value.Kind=="key-up") && value.Code is>=8 and<=254 && value.X==0 && value.Y==0) || (value.Kind=="wheel" && value.Code is>=-1200 and<=1200 && value.Code!=0 && value.X==0 && value.Y==0));
    /// <summary>
    /// End is idempotent, so ReleaseAll runs at most once however often Stop or Dispose is called.
    /// </summary>
    private void End() { if (ended) return; active=false; ended=true; input.ReleaseAll(); }
    public void Stop() { lock (gate) End(); }
    public void Dispose() => Stop();
}
public static class RemoteHelpCoordinates
{
    /// <summary>Bildpixel auf reale Treiberkoordinaten der gemeinsamen Windows-Virtual-Desktop-Fläche.</summary>
    public static Point DesktopAbsolute(Point normalized,Rectangle capture,Rectangle desktop)
    {
        // The capture rectangle must lie inside the desktop rectangle, or the result could leave
        // the 0–65535 range.
        if(normalized.X<0||normalized.X>65535||normalized.Y<0||normalized.Y>65535||capture.Width<1||capture.Height<1||desktop.Width<1||desktop.Height<1||!desktop.Contains(capture)) throw new IOException("Ungültiger Bildschirmbereich.");
        // Maps 0–65535 onto capture pixels: capture Left 0 and width 1920 with X=32768 give
        // 32768/65535*1919 ≈ 959.5, rounded to 960.
        double rx=capture.Left+Math.Round(normalized.X/65535.0*(capture.Width-1)),ry=capture.Top+Math.Round(normalized.Y/65535.0*(capture.Height-1));
        // Re-normalizes against the whole desktop: desktop Left -1920 and width 3840 turn rx=960
        // into 2880/3839*65535 ≈ 49164. Math.Max keeps a 1-pixel desktop from dividing by zero.
        return new((int)Math.Round((rx-desktop.Left)/Math.Max(1,desktop.Width-1)*65535.0),(int)Math.Round((ry-desktop.Top)/Math.Max(1,desktop.Height-1)*65535.0));
    }
    /// <summary>Rechnet einen angezeigten Viewerpunkt in den realen Bildschirmanteil zurück. Proportionale
    /// Letterbox-/Pillarbox-Ränder werden ausdrücklich ausgewertet, damit verzerrungsfreies
    /// Einpassen Klick und Bewegung nicht verschiebt.</summary>
    public static Point? Normalize(Point point, Size viewport, Size desktop)
    {
        if (viewport.Width<=0||viewport.Height<=0||desktop.Width<=0||desktop.Height<=0) return null;
        // The uniform scale fits the desktop into the viewport: an 800x600 viewport and a
        // 1920x1080 desktop give 0.4167, so the image is 800x450 with 75-pixel bars at top and
        // bottom.
        var scale=Math.Min((double)viewport.Width/desktop.Width,(double)viewport.Height/desktop.Height);
        double width=desktop.Width*scale,height=desktop.Height*scale;
        double left=(viewport.Width-width)/2,top=(viewport.Height-height)/2;
        // Points on the bars return null, as with y=50 in that example.
        if(point.X<left||point.X>=left+width||point.Y<top||point.Y>=top+height) return null;
        return new((int)Math.Clamp(Math.Round((point.X-left)/Math.Max(1,width-1)*65535.0),0,65535),
            (int)Math.Clamp(Math.Round((point.Y-top)/Math.Max(1,height-1)*65535.0),0,65535));
    }
}
public static class RemoteHelpFrames
{
    /// <summary>
    /// The same limit is checked on both sides: after encoding here, and after base64 decoding in
    /// Decode.
    /// </summary>
    public const int MaxJpegBytes = 120000;
    public static string Encode(string sessionId,long sequence,Bitmap image)
    {
        if(!Guid.TryParseExact(sessionId,"N",out var _)||sequence<1||image.Width>1280||image.Height>720) throw new IOException("Ungültiges Bildschirmbild.");
        using var memory=new MemoryStream();
        // Single throws unless exactly one JPEG encoder is installed.
        var encoder=ImageCodecInfo.GetImageEncoders().Single(x=>x.FormatID==ImageFormat.Jpeg.Guid);
        using var parameters=new EncoderParameters(1); parameters.Param[0]=new(Encoder.Quality,45L);
        image.Save(memory,encoder,parameters);
        if(memory.Length>MaxJpegBytes) throw new IOException("Bildschirmbild zu groß; Auflösung reduzieren.");
        // Base64 grows the data by about 4/3, so 120000 bytes become 160000 characters, which
        // matches Decode's Jpeg length limit.
        return Wire.Serialize(new RemoteHelpFrame(sessionId,sequence,image.Width,image.Height,Convert.ToBase64String(memory.ToArray())));
    }
    public static Bitmap Decode(string text,string expectedSession,long previousSequence)
    {
        // Oversized text is rejected before JSON parsing.
        if(text.Length>190000) throw new IOException("Bildschirmnachricht zu groß.");
        var frame=Wire.Parse<RemoteHelpFrame>(text);
        // The caller supplies the last accepted frame sequence; equal or older frames are refused.
        if(frame.SessionId!=expectedSession || frame.Sequence<=previousSequence || frame.Width is<1 or>1280 || frame.Height is<1 or>720 || frame.Jpeg.Length>160000) throw new IOException("Falsches Bildschirmbild.");
        var bytes=Convert.FromBase64String(frame.Jpeg);
        if(bytes.Length>MaxJpegBytes) throw new IOException("Bild zu groß.");
        using var stream=new MemoryStream(bytes); using var image=Image.FromStream(stream);
        if(image.Width!=frame.Width||image.Height!=frame.Height) throw new IOException("Bildmaße stimmen nicht überein.");
        // Copies into a new Bitmap so the result does not depend on the stream that is disposed on
        // return.
        return new Bitmap(image);
    }
}
public sealed record RemoteHelpFrame(string SessionId,long Sequence,int Width,int Height,string Jpeg);

/// <summary>Host-seitige Before-/Verlaufs-Pakete für den Viewer.</summary>
public sealed class RemoteHelpBeforePacketEncoder
{
    public const int TileSize = 64;
    public const int MaxText = 145_000;
    /// <summary>
    /// Full pixel snapshots, keyed by the sequence of the update that produced each one.
    /// </summary>
    private readonly Dictionary<long,byte[]> history=new();
    /// <summary>
    /// Sent with every update; it is true after construction, Reset or a size change, and cleared
    /// after the next successful Encode.
    /// </summary>
    private bool resetHistory=true;
    /// <summary>
    /// previous holds the pixel buffer the last returned update produces; width, height and lastKey
    /// describe that update.
    /// </summary>
    private byte[]? previous; private int width,height; private long lastKey;

    /// <summary>
    /// Clearing previous forces the next Encode to produce a keyframe.
    /// </summary>
    public void Reset() { previous=null; history.Clear(); resetHistory=true; }

    /// <summary>
    /// Redraws with SourceCopy into 32bpp ARGB so each pixel is 4 bytes. Rows are copied one at a
    /// time because Stride can exceed width*4; a 1280-wide image gives 5120 bytes per row.
    /// </summary>
    internal static byte[] Pixels(Bitmap image)
    { using var clean=new Bitmap(image.Width,image.Height,PixelFormat.Format32bppArgb);using(var g=Graphics.FromImage(clean)){g.CompositingMode=System.Drawing.Drawing2D.CompositingMode.SourceCopy;g.DrawImageUnscaled(image,0,0);} 
      var data=clean.LockBits(new Rectangle(Point.Empty,clean.Size),ImageLockMode.ReadOnly,PixelFormat.Format32bppArgb); try { var output=new byte[image.Width*image.Height*4]; for(int y=0;y<image.Height;y++) System.Runtime.InteropServices.Marshal.Copy(data.Scan0+y*data.Stride,output,y*image.Width*4,image.Width*4); return output; } finally { clean.UnlockBits(data); } }
    private static byte[] EncodeImage(Bitmap image,string format,long quality=40)
    { using var stream=new MemoryStream(); if(format=="png") image.Save(stream,ImageFormat.Png); else { var encoder=ImageCodecInfo.GetImageEncoders().Single(x=>x.FormatID==ImageFormat.Jpeg.Guid); using var parameters=new EncoderParameters(1); parameters.Param[0]=new(Encoder.Quality,quality); image.Save(stream,encoder,parameters); } return stream.ToArray(); }
    /// <summary>
    /// Keeps whichever of PNG and JPEG is smaller, and prefers PNG on a tie.
    /// </summary>
    private static RemoteHelpTile Tile(Bitmap image,Rectangle rect)
    { using var crop=image.Clone(rect,PixelFormat.Format24bppRgb); var png=EncodeImage(crop,"png"); var jpg=EncodeImage(crop,"jpeg"); bool isPng=png.Length<=jpg.Length; return new(rect.X,rect.Y,rect.Width,rect.Height,isPng?"png":"jpeg",Convert.ToBase64String(isPng?png:jpg)); }
    /// <summary>
    /// Returns null when nothing changed and there are no copies; otherwise returns serialized
    /// update text no longer than MaxText.
    /// </summary>
    public string? Encode(string session,long sequence,Bitmap image,long now,Point? motion=null)
    {
        if(!Guid.TryParseExact(session,"N",out _)||sequence<1||image.Width is<1or>1280||image.Height is<1or>720) throw new IOException("Bildschirmbereich ungültig.");
        if(width!=image.Width||height!=image.Height) { history.Clear(); resetHistory=true; }
        var current=Pixels(image);
        // A keyframe is forced on the first frame, after a resize, when the clock runs backwards,
        // or when 60000 units have passed since the last keyframe.
        bool key=previous==null||width!=image.Width||height!=image.Height||now<lastKey||now-lastKey>=60000;
        var tiles=new List<RemoteHelpTile>();
        RemoteHelpCopy[] copies=key?Array.Empty<RemoteHelpCopy>():RemoteHelpMotion.Find(previous,current,image.Width,image.Height,motion);
        string Wrap(bool keyframe,RemoteHelpTile[] parts)=>Wire.Serialize(new RemoteHelpScreenUpdate(4,session,sequence,image.Width,image.Height,keyframe,parts,keyframe?null:copies,resetHistory));
        // candidate is the baseline compared against the current pixels, built from previous,
        // history and the copies.
        byte[]? candidate=key?null:RemoteHelpHistory.Apply(previous,history,image.Width,copies);
        if(!key)
        {
            var fallback=RemoteHelpHistory.Restore(history,candidate!,current,image.Width,image.Height,copies);
            // Extra copies from Restore are appended, and the baseline is rebuilt with all of
            // them.
            if(fallback.Length>0){copies=copies.Concat(fallback).ToArray();candidate=RemoteHelpHistory.Apply(previous,history,image.Width,copies);}
        }
        if(!key)
        {
            var merged=new List<Rectangle>();
            for(int y=0;y<image.Height;y+=TileSize)
                for(int x=0;x<image.Width;x+=TileSize)
                {
                    // Edge tiles are clipped: with width 1000 the last column starts at x=960 and
                    // is 40 pixels wide.
                    var changed=RemoteHelpMotion.ChangedBounds(candidate!,current,image.Width,new(x,y,Math.Min(TileSize,image.Width-x),Math.Min(TileSize,image.Height-y)));
                    if(!changed.IsEmpty) merged.Add(changed);
                }
            if(merged.Count==0&&copies.Length==0) return null;
            merged=RemoteHelpPatchMerge.Merge(merged);
            // Sehr große Fenstersätze sind billiger und stabiler als unübersichtlich viele PNG-Kacheln.
            if(merged.Count>80||(merged.Count==1&&merged[0]==new Rectangle(Point.Empty,image.Size))) key=true;
            else foreach(var changed in merged) tiles.Add(Tile(image,changed));
        }
        string text=key?"":Wrap(false,tiles.ToArray());
        // A delta that is too large is replaced by a single whole-image keyframe.
        if(key||text.Length>MaxText||tiles.Count>80)
        {
            key=true; var whole=Tile(image,new Rectangle(Point.Empty,image.Size)); text=Wrap(true,new[]{whole});
            // Sehr selten: einzelner vollständiger Screenshot → stufenweise verlustend.
            if(text.Length>MaxText)
                foreach(long q in new long[]{30,20,12,5})
                {
                    var jpg=EncodeImage(image,"jpeg",q);
                    text=Wrap(true,new[]{new RemoteHelpTile(0,0,image.Width,image.Height,"jpeg",Convert.ToBase64String(jpg))});
                    if(text.Length<=MaxText) break;
                }
            // This throws before any state is updated, so the next call starts from the same
            // previous buffer.
            if(text.Length>MaxText) throw new IOException("Bildschirmupdate zu groß.");
        }
        if(key)
        {
            previous=current;
            lastKey=now;
        }
        else
        {
            // The baseline plus the pixels of each sent tile; for a tile at X=64 on row 10 of a
            // 1280-wide image, the row starts at offset 10*5120+256=51456.
            previous=candidate!;
            foreach(var tile in tiles)
                for(int row=tile.Y;row<tile.Y+tile.Height;row++)
                    Array.Copy(current,row*image.Width*4+tile.X*4,previous,row*image.Width*4+tile.X*4,tile.Width*4);
        }
        // The buffer is cloned so later changes to previous cannot alter the stored snapshot.
        history[sequence]=(byte[])previous.Clone();
        var evicted=RemoteHelpHistory.Evict(history);
        // A zero result removes nothing; sequences start at 1, so zero is never a stored key.
        if(evicted!=0) history.Remove(evicted);
        resetHistory=false;
        // Dimensions are recorded last so that the next call compares against this frame.
        width=image.Width; height=image.Height;
        return text;
    }
}
