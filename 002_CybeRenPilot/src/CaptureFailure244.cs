/*
 * Records a screen-capture failure as a small JSON file under a root folder and reads it back as a
 * one-line key=value summary. Save collects the requested rectangle, the primary screen size, the
 * thread's DPI awareness, the session id, desktop availability, a message-free list of
 * exception-chain rows and a stage trace, then writes the file. Summary reloads that file and
 * formats it, returning null on anything unexpected. Tests runs both end to end and also checks
 * how RemoteHelpDiagnostic reports failures.
 */
using System.ComponentModel;
using System.Drawing;
using System.Runtime.InteropServices;

namespace CybeRen.Pilot;

/// <summary>
/// Snapshot persisted by Save; Errors holds type names and codes only, never exception messages.
/// </summary>
public sealed record CaptureFailureView244(string Version,
    DateTimeOffset AtUtc,
    Rectangle Requested,
    Size Current,
    int DpiAwareness,
    int SessionId,
    bool DesktopAvailable,
    CaptureNative244[] Errors,
    CaptureStage247[]? Stages = null);

public static class CaptureFailure244
{
  [DllImport("user32.dll")] private static extern int GetSystemMetrics(int index);
    [DllImport("user32.dll")] private static extern IntPtr GetThreadDpiAwarenessContext();
    [DllImport("user32.dll")] private static extern int GetAwarenessFromDpiAwarenessContext(IntPtr context);
    private static string FileName(string root)
        => Path.Combine(root, "capture-failure244.json");
    /// <summary>
    /// Walks the InnerException chain from the outer exception inward and stops after 8 rows. Only
    /// a Win32Exception gets a NativeCode; other rows leave it null. For example, an IOException
    /// wrapping Win32Exception(6) gives two rows, and the second has NativeCode 6.
    /// </summary>
    internal static CaptureNative244[] Errors(Exception error)
    {
        var result = new List<CaptureNative244>();
        for(var current = error; current is not null && result.Count < 8; current = current.InnerException)
            result.Add(new(current.GetType().Name, current.HResult, current is Win32Exception native ? native.NativeErrorCode : null));
        return result.ToArray();
    }
    public static void Save(string root, Exception error, Rectangle requested)
    {
        // Any failure while collecting or writing is swallowed, so recording a capture error
        // cannot throw a second one.
        try
        {
            // GetSystemMetrics indexes 0 and 1 give the primary screen width and height.
            var view = new CaptureFailureView244(ProductSetup.Version, DateTimeOffset.UtcNow, requested,
                new Size(GetSystemMetrics(0),GetSystemMetrics(1)), GetAwarenessFromDpiAwarenessContext(GetThreadDpiAwarenessContext()),
                System.Diagnostics.Process.GetCurrentProcess().SessionId, RemoteHelpDesktopGuard.Available(), Errors(error), CaptureTrace247.Read(error));
            // Writing to a .tmp file and then moving it over the target means a reader sees either
            // the old file or the complete new one.
            var file=FileName(root); var temp=file+".tmp"; File.WriteAllText(temp, Wire.Serialize(view)); File.Move(temp,file,true);
        }
        catch(Exception){}
    }
    public static string? Summary(string root)
    {
        try
        {
            var file=FileName(root);
            // Rejects a missing file, one larger than 16384 bytes, or a reparse point before any
            // parsing happens.
            if(!File.Exists(file) || new FileInfo(file).Length>16384 || (File.GetAttributes(file)&FileAttributes.ReparsePoint)!=0)return null;
            var value=Wire.Parse<CaptureFailureView244>(File.ReadAllText(file));
            // Row count must be 1 to 8, the same cap that Errors applies.
            if(value.Errors is null || value.Errors.Length==0 || value.Errors.Length>8)return null;
            // Only rows with a native code contribute, so win32= can be empty even when hr= lists
            // every row.
            var codes=string.Join(",",value.Errors.Where(x=>x.NativeCode is not null).Select(x=>x.NativeCode!.Value));
            var hresults=string.Join(",",value.Errors.Select(x=>x.HResult));
            var r=value.Requested; return $"capture-failure;win32={codes};hr={hresults};requested={r.X},{r.Y},{r.Width},{r.Height};current={value.Current.Width}x{value.Current.Height};dpi={value.DpiAwareness};session={value.SessionId};desktop={value.DesktopAvailable}"+CaptureTrace247.Summary(value.Stages);
        }catch(Exception){return null;}
    }
    /// <summary>
    /// Returns 0 when all checks pass; the first failing check throws an IOException naming how
    /// many checks passed before it.
    /// </summary>
    public static int Tests(string root)
    {
        Directory.CreateDirectory(root);
        var count=0; void Check(bool ok){if(!ok)throw new IOException("Capture diagnostic test failed at "+count);count++;}
        // The marker text lets the checks below prove that exception messages never reach either
        // JSON file.
        var error=new IOException("UNSAFE_ACCESS_TOKEN_MUST_NOT_BE_LOGGED",new Win32Exception(6));
        var rows=Errors(error);
        Check(rows.Length==2 && rows[1].NativeCode==6);
        Check(rows[0].Type=="IOException");
        Check(Errors(new System.Runtime.InteropServices.ExternalException("PRIVATE_MESSAGE",unchecked((int)0x80004005)))[0].HResult==unchecked((int)0x80004005));
        Save(root,error,new Rectangle(0,0,3840,2160));
        var json=File.ReadAllText(FileName(root)); Check(json.Contains("3840")&&json.Contains("2160")); Check(!json.Contains("UNSAFE_ACCESS_TOKEN"));
        Check(Summary(root)?.Contains("win32=6")??false);
        Check(Summary(root)?.Contains("requested=0,0,3840,2160")??false);
        // The saved capture failure is expected to feed into the remote-help diagnostic's
        // FailureCode as win32=6.
        RemoteHelpDiagnostic.Save(root,"host","connection-error",new EndOfStreamException());
        var diagnostic=Wire.Parse<System.Text.Json.JsonElement>(File.ReadAllText(Path.Combine(root,"remote-help-diagnose.json")));
        Check(diagnostic.GetProperty("FailureCode").GetString()?.Contains("win32=6")??false);
        Check(!diagnostic.GetRawText().Contains("UNSAFE_ACCESS_TOKEN"));
        RemoteHelpDiagnostic.Save(root,"viewer","connection-error",new IOException("Bildkachel außerhalb des Bereichs."));
        var viewerDiagnostic=Wire.Parse<System.Text.Json.JsonElement>(File.ReadAllText(Path.Combine(root,"remote-help-diagnose.json")));
        Check(viewerDiagnostic.GetProperty("FailureCode").GetString()=="image-tile-bounds");
        // A missing folder and a 17000-byte file both make Summary return null.
        Check(Summary(Path.Combine(root,"missing"))==null); File.WriteAllText(FileName(root),new string('x',17000)); Check(Summary(root)==null);
        File.WriteAllText(Path.Combine(root,"capture-failure-tests244.json"),Wire.Serialize(new{Passed=true,Count=count,NoScreenCaptured=true,NoInputSent=true,NoTokenOrExceptionMessageRecorded=true,OriginalImageFailureCodesPreserved=true,CaptureMetadataSurvivesStreamEnd=true}));
        Console.WriteLine("PASS "+count+" capture metadata, redaction and stream-end preservation cases."); return 0;
    }
}
