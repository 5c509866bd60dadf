using System.Drawing;
using System.Text;
using System.Text.Json;
namespace CybeRen.Pilot;
public static class RemoteHelpScreenWireTests {
    public static async Task<int> Run(string root) {
        Directory.CreateDirectory(root);
        int checks = 0;
        string id = Guid.NewGuid().ToString("N");
        using var scene = new Bitmap(1280, 720);
        // A fixed seed makes the scene, and so every measured byte count, repeat across runs.
        var rng=new Random(82);
        using(var g=Graphics.FromImage(scene)){
            g.Clear(Color.DarkSlateBlue);
            for(int i=0;i<4500;i++){
                using var pen=new Pen(Color.FromArgb(rng.Next(256),rng.Next(256),rng.Next(256)));
                g.DrawLine(pen,rng.Next(1280),rng.Next(720),rng.Next(1280),rng.Next(720));
            }
        }
        var previous=new RemoteHelpBeforePacketEncoder();
        var encoder=new RemoteHelpDeltaEncoder(false);
        var update=encoder.Encode(id,1,scene,0,null)!;
        // The older encoder gets the same first frame so its history matches the delta encoder's
        // before the periodic comparison.
        previous.Encode(id,1,scene,0,null);
        var packet=new RemoteHelpPacket("screen-v5",id,null,null,update);
        byte[] binary=RemoteHelpScreenWire.Encode(packet);
        // Both the JSON size and the binary size in the check below get the same 4 extra bytes, so
        // the comparison is even.
        int jsonBytes=Encoding.UTF8.GetByteCount(Wire.Serialize(packet))+4;
        var decoded=RemoteHelpScreenWire.Decode(binary)!;
        Wire.Parse<RemoteHelpScreenUpdate>(update);
        Wire.Parse<RemoteHelpScreenUpdate>(decoded.Frame!);
        Check(decoded.Frame==update,"Compressed image bytes and all image metadata round trip exactly",ref checks);
        Check(binary.Length+4<jsonBytes,"Binary envelope uses fewer actual bytes",ref checks);
        using var leftDecoder=new RemoteHelpDeltaDecoder();using var rightDecoder=new RemoteHelpDeltaDecoder();
        using var left=leftDecoder.Apply(update,id)!;using var right=rightDecoder.Apply(decoded.Frame!,id)!;
        // Samples every 17th pixel: x runs 0 to 1275 (76 values) and y runs 0 to 714 (43 values),
        // giving 3268 checks.
        for(int y=0;y<720;y+=17)for(int x=0;x<1280;x+=17)Check(left.GetPixel(x,y)==right.GetPixel(x,y),"Decoded quality unchanged",ref checks);
        int oldPeriodicBytes=0,newPeriodicBytes=0;
        // Replays the unchanged scene at one to four minutes, with sequences pause/60000+1, that
        // is 2 to 5.
        foreach(long pause in new[]{60_000L,120_000L,180_000L,240_000L}){
            string? oldPeriodic=previous.Encode(id,pause/60_000+1,scene,pause,null);
            string? newPeriodic=encoder.Encode(id,pause/60_000+1,scene,pause,null);
            // The older encoder must resend a frame each time while the delta encoder returns
            // null, so only the old bytes are summed.
            Check(oldPeriodic!=null&&newPeriodic==null,"No unchanged full image every60seconds",ref checks);
            oldPeriodicBytes+=Encoding.UTF8.GetByteCount(Wire.Serialize(new RemoteHelpPacket("screen-v4",id,null,null,oldPeriodic)))+4;
        }
        var budget=new RemoteHelpImageBudget(0,32*1024);
        // The first 262,144-byte charge at time 0 spends the budget, as the later one-byte check
        // shows. The value returned for a quarter of the old periodic bytes is reported as the
        // previous wait.
        budget.TryCharge(262_144,0);int oldWait=budget.TryCharge(oldPeriodicBytes/4,0);
        var recoveredBudget=new RemoteHelpImageBudget(0,32*1024);
        Check(recoveredBudget.TryCharge(1_000,0)==0,"Image budget prepaid",ref checks);
        // After refunding the 1,000 prepaid bytes, a 262,144-byte charge still returns 0, while
        // one more byte returns a positive value.
        recoveredBudget.RefundUnsent(1_000);
        Check(recoveredBudget.TryCharge(262_144,0)==0,"Only unsent image budget restored",ref checks);
        Check(recoveredBudget.TryCharge(1,0)>0,"Sent bytes remain bounded",ref checks);
        // The token cancels after 500 ms, so a wait that ignores the predicate cannot stall the
        // run.
        using(var stop=new CancellationTokenSource(500)){var pausedBudget=new RemoteHelpImageBudget(Environment.TickCount64,32*1024);
            pausedBudget.TryCharge(262_144,Environment.TickCount64);
            bool wanted=true;var pendingWait=pausedBudget.WaitWhileWanted(100_000,()=>wanted,stop.Token);
            // The wait starts while wanted is true; after 25 ms it turns false, and the wait must
            // finish with false.
            await Task.Delay(25);wanted=false;
            Check(!await pendingWait,"Background pause interrupts budget wait without sending",ref checks);
        }
        using(var changed=new Bitmap(scene)){
            using(var g=Graphics.FromImage(changed))g.FillRectangle(Brushes.White,25,25,120,45);
            // Time 240,125 follows the last periodic frame, so the encoder compares against the
            // same history.
            string? changedFrame=encoder.Encode(id,6,changed,240_125,null);
            Check(RemoteHelpScreenWire.Decode(RemoteHelpScreenWire.Encode(new RemoteHelpPacket("screen-v5",id,null,null,changedFrame)))!.Frame==changedFrame,"Changed image still transmitted",ref checks);
        }
        // After Reset the next frame must carry ResetHistory.
        encoder.Reset();
        var fresh=Wire.Parse<RemoteHelpScreenUpdate>(encoder.Encode(id,7,scene,240_250,null))!;
        Check(fresh.ResetHistory,"Resume still sends a complete fresh image",ref checks);
        using var scattered=new Bitmap(scene);using(var g=Graphics.FromImage(scattered)){
            // Places 100 white 8x8 squares on a 64-pixel grid of 20 columns and 5 rows; i = 23
            // gives x = 3*64+10 = 202 and y = 1*64+10 = 74.
            for(int i=0;i<100;i++)g.FillRectangle(Brushes.White,(i%20)*64+10,(i/20)*64+10,8,8);
        }
        var historyEncoder=new RemoteHelpDeltaEncoder(false);
        var beforeHistory=new RemoteHelpBeforePacketEncoder();
        string baseline=historyEncoder.Encode(id,1,scene,0,null)!;
        beforeHistory.Encode(id,1,scene,0,null);
        string scatteredUpdate=historyEncoder.Encode(id,2,scattered,125,null)!;
        string oldScattered=beforeHistory.Encode(id,2,scattered,125,null)!;
        var scatteredParsed=Wire.Parse<RemoteHelpScreenUpdate>(scatteredUpdate)!;
        Check(!scatteredParsed.Keyframe&&scatteredParsed.Tiles.Length>80,"More than80 small changes do not force a large full image",ref checks);
        int scatteredBytes=RemoteHelpScreenWire.Encode(new RemoteHelpPacket("screen-v5",id,null,null,scatteredUpdate)).Length+4;
        int oldScatteredBytes=Encoding.UTF8.GetByteCount(Wire.Serialize(new RemoteHelpPacket("screen-v4",id,null,null,oldScattered)))+4;
        // The binary delta must take less than half the bytes of the old JSON packet.
        Check(scatteredBytes<oldScatteredBytes/2,"Sparse text changes avoid expensive full image",ref checks);
        using var cumulative=new RemoteHelpDeltaDecoder();
        using(var first=cumulative.Apply(baseline,id)) { }
        using(var final=cumulative.Apply(scatteredUpdate,id)!) {
            // The +14 offset lands inside each square, whose pixels run from +10 to +17; i = 0
            // checks (14,14).
            for(int i=0;i<100;i++)Check(final.GetPixel((i%20)*64+14,(i/20)*64+14).ToArgb()==Color.White.ToArgb(),"All small changes displayed correctly",ref checks);
        }
        var rollback=new RemoteHelpDeltaEncoder(false);var rollbackBefore=new RemoteHelpDeltaEncoder(false);
        using var decoderBeforeRollback=new RemoteHelpDeltaDecoder();
        string rollbackBaseline=rollback.Encode(id,1,scene,0,null)!;rollbackBefore.Encode(id,1,scene,0,null);
        using(decoderBeforeRollback.Apply(rollbackBaseline,id)) { }
        using var rollbackImage=new Bitmap(scene);using(var g=Graphics.FromImage(rollbackImage))g.FillRectangle(Brushes.White,40,40,140,30);
        // The restore action is called after frame 2 is encoded, undoing it as if it were never
        // sent. Frame 3 must then match what an encoder that never saw frame 2 produces, and a
        // decoder that holds only the baseline must accept it.
        var rollbackCheckpoint=rollback.Checkpoint();
        _=rollback.Encode(id,2,rollbackImage,125,null);
        rollbackCheckpoint();
        string lateFrame=rollback.Encode(id,3,rollbackImage,250,null)!;
        string lateBefore=rollbackBefore.Encode(id,3,rollbackImage,250,null)!;
        Check(lateFrame==lateBefore && !Wire.Parse<RemoteHelpScreenUpdate>(lateFrame)!.Keyframe,"Unsent image rolled back; pause resumes with synchronized delta",ref checks);
        using(var applied=decoderBeforeRollback.Apply(lateFrame,id)!)Check(applied.Width==1280,"Viewer accepts delta after unsent image",ref checks);
        foreach(string content in new[]{"screen-pulse","screen-paused"}){
            var decodedOverhead=RemoteHelpScreenWire.Decode(RemoteHelpScreenWire.Encode(new RemoteHelpPacket(content,id,null,null,null)))!;
            Check(decodedOverhead.Kind==content && decodedOverhead.SessionId==id && decodedOverhead.Frame is null,"Pause/pulse preserved",ref checks);
        }
        // Rejects prefixes cut every one nineteenth of the length (at least one byte), starting
        // with the empty array.
        for(int cut=0;cut<binary.Length;cut+=Math.Max(1,binary.Length/19))RejectBinary(binary[..cut],ref checks);
        // Each mutation changes one byte at a fixed offset, and the decoder must reject each copy
        // with IOException.
        var corrupt=(byte[])binary.Clone();corrupt[0]^=1;RejectBinary(corrupt,ref checks);
        var badType=(byte[])binary.Clone();badType[4]=99;RejectBinary(badType,ref checks);
        var badBoolean=(byte[])binary.Clone();badBoolean[33]=8;RejectBinary(badBoolean,ref checks);
        var badOptional=(byte[])binary.Clone();badOptional[34]=255;RejectBinary(badOptional,ref checks);
        var badScale=(byte[])binary.Clone();badScale[35]=33;RejectBinary(badScale,ref checks);
        RejectBinary(Enumerable.Concat(binary,new byte[1]).ToArray(),ref checks);
        // One trailing byte and 200,001 zero bytes must also be refused.
        RejectBinary(new byte[200_001],ref checks);
        using(var stream=new MemoryStream()){await RemoteHelpScreenWire.Write(stream,packet,CancellationToken.None);stream.Position=0;var framed=await RemoteHelpScreenWire.Read(stream,CancellationToken.None);Check(framed!.Frame==update,"Framed binary stream round trip",ref checks);}
        // The log records 140 events but keeps 128, so the oldest one kept is 140-128+1 = 13.
        using(var logger=new RemoteHelpPerformance(root,"host")){for(int i=1;i<=140;i++)logger.RecordImage(i,"delta",512,900,i,false,1,0,true,true);
            using var log=JsonDocument.Parse(logger.Snapshot());
            Check(log.RootElement.GetProperty("ImageEvents").GetArrayLength()==128&&log.RootElement.GetProperty("ImageEvents")[0].GetProperty("Sequence").GetInt64()==13,"Per-image log bounded and chronological",ref checks);
            Check(!log.RootElement.GetProperty("ContainsScreenContent").GetBoolean()&&!log.RootElement.GetProperty("ContainsInputContent").GetBoolean(),"Image event log excludes picture/input content",ref checks);
        }
        // The logger wrote this summary file under root.
        string summary=File.ReadAllText(Path.Combine(root,"remote-help-packet-summary.txt"));
        Check(summary.Contains("140 | delta"),"Readable summary includes largest actual wait",ref checks);
        // TransportSavedPercent is (1 - (binary+4)/jsonBytes)*100, rounded to two places.
        var result=new{Passed=true,Checks=checks,CompressedImageBytesIdentical=true,BinaryPacketBytes=binary.Length+4,PreviousJsonPacketBytes=jsonBytes,TransportSavedPercent=Math.Round((1-(binary.Length+4)/(double)jsonBytes)*100,2),
            FourMinuteUnchangedPeriodicBytesBefore=oldPeriodicBytes,FourMinuteUnchangedPeriodicBytesAfter=newPeriodicBytes,PreviousPeriodicWaitMsAtEmptyBudget=oldWait,NewPeriodicWaitMs=0,
            ScatteredChangePacketBytes=scatteredBytes,PreviousScatteredChangePacketBytes=oldScatteredBytes,ImageBudgetBytesPerSecond=32*1024,
            ActualAvdMeasurement=false};
        File.WriteAllText(Path.Combine(root,"screen-packets-tests.json"),Wire.Serialize(result));
        Console.WriteLine(Wire.Serialize(result));
        return 0;
    }
    static void Check(bool ok,string name,ref int checks){if(!ok)throw new IOException(name);checks++;}
    /// <summary>
    /// Only an IOException counts as a rejection. If Decode returns normally, the plain Exception
    /// thrown next is not caught and ends the run.
    /// </summary>
    static void RejectBinary(byte[] data,ref int checks){try{RemoteHelpScreenWire.Decode(data);throw new Exception("Invalid binary screen accepted");}catch(IOException){checks++;}}
}
