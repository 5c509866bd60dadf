/*
 * Collects timing and size measurements for a remote-help session on the host or viewer side. It
 * writes them to disk as a JSON snapshot and a German text summary. Every recording method takes
 * the same lock and updates cumulative per-stage totals, a rolling window of recent samples and a
 * bounded queue of image events. It then writes the files when at least one second of uptime has
 * passed since the last successful write. Dispose marks the session ended and forces a final
 * write.
 */
using System.Diagnostics;
using System.Text;
namespace CybeRen.Pilot;
public sealed class RemoteHelpPerformance:IDisposable
{
private readonly string root,role;
private long copies,keyframes,hints;
private int imageRate=RemoteHelpImageBudget.BytesPerSecond;
private bool ended;
public void SetImageRate(int rate)
{
    // Only the two budget constants are accepted, so the reported rate is always one of those two
    // values.
    if(rate!=RemoteHelpImageBudget.BytesPerSecond && rate!=RemoteHelpImageBudget.InteractiveBytesPerSecond) throw new ArgumentOutOfRangeException(nameof(rate));
    lock(gate) imageRate=rate;
}
private readonly Queue<ImageEvent> imageEvents=new();
private readonly object gate=new();
private readonly Stopwatch uptime=Stopwatch.StartNew();
private readonly Dictionary<string,Stage>stages=new();
private readonly Queue<Sample>recent=new();
/// <summary>
/// Starting at -1000 means the first record, even at uptime 0, passes the one-second check and
/// writes at once.
/// </summary>
private long lastWrite=-1000;
public RemoteHelpPerformance(string root,string role)
{
    if(role is not("host" or "viewer")) throw new ArgumentException("Invalid performance role");
    this.root=root;this.role=role;
}
public static double Elapsed(long started)=>Stopwatch.GetElapsedTime(started).TotalMilliseconds;
public void RecordImage(long sequence,string reason,int bytes,int jsonBytes,double wait,bool key,int tiles,int copies,bool moving,bool sent)
{
    // Rejects unknown reasons and out-of-range values: tiles must be 0 to 240 and copies 0 to 32.
    if(sequence<1 || reason is not("initial" or "resume" or "size-change" or "delta" or "changed-screen" or "delta-overflow" or "delta-cost-full" or "quality-refinement") || bytes<1 || jsonBytes<1 || !double.IsFinite(wait) || wait<0 || tiles is<0 or>240 || copies is<0 or>32) throw new ArgumentException("Image timing invalid");
    lock(gate)
    {
        imageEvents.Enqueue(new(uptime.ElapsedMilliseconds,sequence,reason,bytes,jsonBytes,wait,key,tiles,copies,moving,sent));
        while(imageEvents.Count>128)imageEvents.Dequeue();
        if(uptime.ElapsedMilliseconds-lastWrite>=1000)WriteLocked();
    }
}
public void Record(string stage,double ms,int bytes=0,int copied=0,bool keyframe=false,bool motionHint=false)
{
    // Any invalid argument throws with the name of stage, including a bad ms or bytes value.
    if(stage is not("control" or "capture" or "receive" or "display" or "encode" or "budget" or "decode" or "send") || !double.IsFinite(ms) || ms<0 || bytes<0 || copied<0) throw new ArgumentOutOfRangeException(nameof(stage));
    lock(gate)
    {
        // Stage records are immutable, so each sample builds a replacement. For example, an entry
        // (2, 10 ms total, max 6) followed by 4 ms becomes (3, 14, 6) with LastMs 4.
        var existing=stages.GetValueOrDefault(stage)??new(0,0,0,0,0,0);
        stages[stage]=new(existing.Count+1,existing.TotalMs+ms,Math.Max(existing.MaximumMs,ms),ms,existing.TotalBytes+bytes,Math.Max(existing.MaximumBytes,bytes));
        copies+=copied;if(keyframe)keyframes++;if(motionHint)hints++;
        recent.Enqueue(new(uptime.ElapsedMilliseconds,stage,ms,bytes,copied,keyframe,motionHint));Trim();
        if(uptime.ElapsedMilliseconds-lastWrite>=1000)WriteLocked();
    }
}
/// <summary>
/// Samples are queued in time order, so dropping from the head removes those older than 10 seconds
/// and caps the window at 512.
/// </summary>
private void Trim(){while(recent.TryPeek(out var s)&&( s.At<uptime.ElapsedMilliseconds-10000||recent.Count>512))recent.Dequeue();}
private string JsonLocked(){Trim();var local=new Dictionary<string,Stage>();long localCopies=0,localKeys=0,localHints=0;
// Recent statistics are rebuilt from the windowed samples on every snapshot, separately from the
// cumulative totals.
foreach(var s in recent){var existing=local.GetValueOrDefault(s.Name)??new(0,0,0,0,0,0);local[s.Name]=new(existing.Count+1,existing.TotalMs+s.Ms,Math.Max(existing.MaximumMs,s.Ms),s.Ms,existing.TotalBytes+s.Bytes,Math.Max(existing.MaximumBytes,s.Bytes));localCopies+=s.Copies;if(s.Key)localKeys++;if(s.Hint)localHints++;}
return Wire.Serialize(new{Version=ProductSetup.Version,AtUtc=DateTimeOffset.UtcNow,Role=role,ElapsedMs=uptime.ElapsedMilliseconds,Ended=ended,Stages=stages,CopyRectangles=copies,Keyframes=keyframes,MotionHints=hints,RecentWindowSeconds=10,RecentStages=local,RecentCopyRectangles=localCopies,RecentKeyframes=localKeys,RecentMotionHints=localHints,ImageEvents=imageEvents.ToArray(),ImageBytesPerSecond=imageRate,ContainsScreenContent=false,ContainsInputContent=false,ContainsAccessTokens=false,SentOutsideDevice=false});}
/// <summary>
/// Must run with gate held. Each file is written to a .tmp path and moved over the target, so
/// readers see a whole file. lastWrite advances only after the JSON move succeeds, and a swallowed
/// IO or access failure makes the next record try again.
/// </summary>
public string Snapshot(){lock(gate)return JsonLocked();}private void WriteLocked(){try{string path=Path.Combine(root,"remote-help-performance.json");string temporary=path+".tmp";File.WriteAllText(temporary,JsonLocked());File.Move(temporary,path,true);lastWrite=uptime.ElapsedMilliseconds;var text=new StringBuilder();
text.AppendLine("FERNHILFE "+ProductSetup.Version+" - BILDPAKETMESSUNG");text.AppendLine($"Stand UTC: {DateTimeOffset.UtcNow:O} | Rolle: {role} | Beendet: {ended}");
// Only these six stages are printed; control and receive appear in the JSON alone.
foreach(string stage in new[]{"capture","encode","budget","send","decode","display"})if(stages.TryGetValue(stage,out var item))text.AppendLine($"{stage}: Anzahl {item.Count}, Mittel {item.TotalMs/Math.Max(1,item.Count):F2} ms, Maximum {item.MaximumMs:F2} ms");
// Lists the ten events with the longest budget wait.
text.AppendLine("Langsamste Bildpakete aus den letzten 128 Versuchen:");text.AppendLine("Nr | Grund | Bildbytes | Textbytes vorher | Budget-ms | Vollbild | Teile | Kopien | Geschrieben");foreach(var item in imageEvents.OrderByDescending(x=>x.BudgetWaitMs).Take(10))text.AppendLine($"{item.Sequence} | {item.Reason} | {item.WireBytes} | {item.JsonBytes} | {item.BudgetWaitMs:F2} | {item.Keyframe} | {item.Tiles} | {item.Copies} | {item.Sent}");
text.AppendLine("Nur lokale Messwerte. Kein Bild-/Eingabeinhalt. Geschrieben ist keine Messung der Anzeigeankunft.");
string summary=Path.Combine(root,"remote-help-packet-summary.txt");string summaryTemporary=summary+".tmp";File.WriteAllText(summaryTemporary,text.ToString());File.Move(summaryTemporary,summary,true);
}
catch(IOException){} catch(UnauthorizedAccessException){}}
/// <summary>
/// ended is set before the final write so the last files report the session as ended.
/// </summary>
public void Dispose(){lock(gate){ended=true;WriteLocked();}}public sealed record Stage(long Count,double TotalMs,double MaximumMs,double LastMs,long TotalBytes,int MaximumBytes);
private sealed record Sample(long At,string Name,double Ms,int Bytes,int Copies,bool Key,bool Hint);
public sealed record ImageEvent(long ElapsedMs,long Sequence,string Reason,int WireBytes,int JsonBytes,double BudgetWaitMs,bool Keyframe,int Tiles,int Copies,bool Moving,bool Sent);
}
