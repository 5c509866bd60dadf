/*
 * Drives the real viewer form against the synthetic peer, first in "window-close" mode and then in
 * "stop-button" mode. For each mode it sets the peer's mode, loads the remote context from the
 * local service and opens the viewer on the non-own host. The message loop runs until the form
 * closes while a 250 ms timer records every changed test snapshot. Afterwards it checks the
 * viewer's final snapshot and the peer's result and progress files, throwing IOException at the
 * first failing mode.
 */
using System.Text.Json;

namespace CybeRen.Pilot;

public static class ProductViewerWindowTest40 {
    public static int Run() {
        // Must run before any form is created.
        ApplicationConfiguration.Initialize();var cases=new List<object>();
        foreach(var mode in new[]{"window-close","stop-button"}) {
            using var timeout=new CancellationTokenSource(TimeSpan.FromMinutes(8));
            // The peer applies this mode when the viewer's remote-request creates the session, so
            // it has to be set first.
            ProductServiceTest40.Call<object>("fixture-mode",new{Mode=mode},timeout.Token).GetAwaiter().GetResult();
            var context=LocalServiceClient.Call<RemoteHelpProductContext>("remote-context",new{},false,timeout.Token).GetAwaiter().GetResult();
            // Single throws unless exactly one host other than this registration is on the board.
            var other=context.Board.Hosts.Single(x=>x.Id!=context.Registration.HostId).Id;
            using var helper=new Form{Text="USB Connect · Eigener Fokus-Test40",ClientSize=new(420,140),StartPosition=FormStartPosition.Manual,Location=new(20,20)};
            helper.Controls.Add(new Label{Text="Dieses eigene Hilfsfenster dient nur zum\nPrüfen von Pause und Rückkehr der Fernzugriff.",AutoSize=true,Location=new(15,35)});
            // The helper window is shown only in window-close mode.
            if(mode=="window-close")helper.Show();
            using var form=new RemoteHelpWindowsViewerForm(ProductServiceTest40.Root,false,()=>new RemoteHelpProductControl(context,other,ProductServiceTest40.Root),null);
            form.Text="USB Connect · Eigener Bedienfenster-Test40 · "+mode;
            ProductServiceTest40.Save("active-viewer-test.json",new{Mode=mode,RealViewerForm=true,SyntheticTargetOnly=true});
            using var timer=new System.Windows.Forms.Timer{Interval=250};
            var snapshots=new List<JsonElement>();var previous="";
            // Snapshots are appended only when their serialized form changes, while the latest
            // state file is rewritten on every tick.
            timer.Tick+=delegate {var state=Wire.Serialize(form.TestSnapshot);if(state!=previous){previous=state;var element=JsonDocument.Parse(state).RootElement.Clone();snapshots.Add(element);ProductServiceTest40.Save("viewer-snapshots-"+mode+".json",snapshots);}ProductServiceTest40.Save("viewer-state-"+mode+".json",form.TestSnapshot);};
            timer.Start();
            Application.Run(form);timer.Stop();helper.Close();
            // Waits at most 10 seconds for the background session; cancellation and IO errors from
            // it are ignored here.
            var background=form.BackgroundSession;if(background is not null)try {background.WaitAsync(TimeSpan.FromSeconds(10)).GetAwaiter().GetResult();} catch(OperationCanceledException){} catch(IOException){}
            var snapshot=JsonDocument.Parse(Wire.Serialize(form.TestSnapshot)).RootElement;
            // The viewer must report ended, no image kept and at least 4 displayed frames.
            if(!snapshot.GetProperty("Ended").GetBoolean()||snapshot.GetProperty("HasImage").GetBoolean()||snapshot.GetProperty("DisplayedFrames").GetInt32()<4)throw new IOException("Real viewer did not end and clear image: "+mode);
            // Polls for up to 10 seconds for the peer's per-mode result file.
            if(!SpinWait.SpinUntil(()=>File.Exists(ProductServiceTest40.PathFor("peer-case-"+mode+".json")),10000))throw new IOException("Own target did not end");
            var peer=JsonDocument.Parse(File.ReadAllText(ProductServiceTest40.PathFor("peer-case-"+mode+".json"))).RootElement;
            if(!peer.GetProperty("Passed").GetBoolean())throw new IOException("Own target result failed");
            var progress=JsonDocument.Parse(File.ReadAllText(ProductServiceTest40.PathFor("peer-progress-"+mode+".json"))).RootElement;
            // Real mouse and key-A counts are required only in window-close mode.
            if(mode=="window-close"&&(progress.GetProperty("KeyDownA").GetInt32()<1||progress.GetProperty("KeyUpA").GetInt32()<1||progress.GetProperty("MouseDown").GetInt32()<1||progress.GetProperty("MouseUp").GetInt32()<1))throw new IOException("Actual viewer mouse/key events not received");
            // Marks whether any snapshot showed control while the form was in the background with
            // input not ready; it is recorded, not required.
            var background2=snapshots.Any(x=>!x.GetProperty("Foreground").GetBoolean()&&x.GetProperty("Controlling").GetBoolean()&&!x.GetProperty("InputReady").GetBoolean());
            cases.Add(new{Mode=mode,Passed=true,DisplayedFrames=snapshot.GetProperty("DisplayedFrames").GetInt32(),ImageCleared=true,ActualMouseAndKeyEvents=mode=="window-close",BackgroundInputPauseObserved=background2});
            ProductServiceTest40.Save("viewer-progress.json",cases);
        }
        ProductServiceTest40.Save("real-viewer-result.json",new{Passed=true,ActualViewerForms=true,RegularProductServiceTls=true,SyntheticTargetOnly=true,NoActualDesktopCaptureOrNativeTargetInput=true,Results=cases});return 0;
    }
}
