/*
 * Drives the local performance recorder in a fixture folder and checks its JSON snapshot:
 * per-stage count, total, maximum and byte sums, the copy-rectangle and motion-hint tallies, and
 * three false content flags. It then records 100 samples in parallel and checks that none are
 * lost. After disposal it checks that the file on disk is marked Ended and that no temporary file
 * remains. It also checks that a recorder rooted at a nonexistent folder does not throw.
 */
namespace CybeRen.Pilot;
public static class RemoteHelpPerformanceTests {
 /// <summary>
 /// Check throws with the number of checks already passed, which is the zero-based index of the
 /// failing check.
 /// </summary>
 public static int Run(string output){Directory.CreateDirectory(output);string f=Path.Combine(output,"performance-fixture");Directory.CreateDirectory(f);int checks=0;void Check(bool ok){if(!ok)throw new IOException("Performance check failed at "+checks);checks++;}
  // The two capture samples of 12 and 20 ms must give Count 2, TotalMs 32 and MaximumMs 20, and
  // the tallies of 2 and 1 can only come from the encode sample.
  using(var p=new RemoteHelpPerformance(f,"host")){p.Record("capture",12,0,0,false,false);p.Record("capture",20,0,0,false,false);p.Record("encode",40,8000,2,true,true);p.Record("budget",1400,0,0,false,false);p.Record("send",30,8000,0,false,false);using var j=System.Text.Json.JsonDocument.Parse(p.Snapshot());var root=j.RootElement;var stages=root.GetProperty("Stages");Check(stages.GetProperty("capture").GetProperty("Count").GetInt64()==2);Check(stages.GetProperty("capture").GetProperty("TotalMs").GetDouble()==32);Check(stages.GetProperty("capture").GetProperty("MaximumMs").GetDouble()==20);Check(stages.GetProperty("budget").GetProperty("MaximumMs").GetDouble()==1400);Check(stages.GetProperty("send").GetProperty("TotalBytes").GetInt64()==8000);Check(root.GetProperty("CopyRectangles").GetInt64()==2);Check(root.GetProperty("MotionHints").GetInt64()==1);Check(!root.GetProperty("ContainsScreenContent").GetBoolean()&&!root.GetProperty("ContainsInputContent").GetBoolean()&&!root.GetProperty("ContainsAccessTokens").GetBoolean());Parallel.For(0,100,_=>p.Record("control",1,0,0,false,false));using var concurrent=System.Text.Json.JsonDocument.Parse(p.Snapshot());Check(concurrent.RootElement.GetProperty("Stages").GetProperty("control").GetProperty("Count").GetInt64()==100);}
  // The file is read only after the using block above has disposed the recorder, and it must be
  // marked Ended by then.
  using(var final=System.Text.Json.JsonDocument.Parse(File.ReadAllText(Path.Combine(f,"remote-help-performance.json")))){Check(final.RootElement.GetProperty("Ended").GetBoolean());}Check(!File.Exists(Path.Combine(f,"remote-help-performance.json.tmp")));using(var noRoot=new RemoteHelpPerformance(Path.Combine(f,"missing"),"viewer")){noRoot.Record("display",1500,0,0,false,false);Check(true);}File.WriteAllText(Path.Combine(output,"performance-tests.json"),Wire.Serialize(new{Passed=true,Checks=checks,AtomicLocalWrite=true,ConcurrentStages=true,MissingLogCannotEndSession=true,NoScreenOrInputOrCredentialsRecorded=true}));Console.WriteLine("PASS "+checks+" local performance recorder checks");return 0;}
}
