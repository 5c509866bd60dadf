/*
 * Self-tests the AVD detection chain with real registry reads but no writes. The checks cover the
 * kind rules, the badge labels and validation, then read the local machine, round-trip the
 * readings through Wire, and scale a badge at 96 and 144 dpi. Finally they open the probe window,
 * save a screenshot and a JSON summary into the folder.
 */
using System.Windows.Forms;
namespace CybeRen.Pilot;
internal static class AvdDetectionTests292{
 /// <summary>
 /// Reads the local registry but changes nothing. Writes avd-probe292.png and avd-detection292.json
 /// into folder; a failed check throws an IOException named after it.
 /// </summary>
 public static int Run(string folder){
  Directory.CreateDirectory(folder);int count=0;void Check(bool ok,string name){if(!ok)throw new IOException(name);count++;}
  Check(AvdDetectionPolicy292.Kind(true,1,true,true)=="avd-agent","Registered agent detected");
  // A registered agent wins even when the read was incomplete or no boot loader was found.
  Check(AvdDetectionPolicy292.Kind(true,1,false,false)=="avd-agent","Registered agent without boot loader detected");
  Check(AvdDetectionPolicy292.Kind(true,0,true,true)=="possible","Unregistered agent only possible");
  Check(AvdDetectionPolicy292.Kind(true,null,false,true)=="possible","Agent key alone only possible");
  Check(AvdDetectionPolicy292.Kind(false,null,true,false)=="possible","Boot loader alone only possible");
  Check(AvdDetectionPolicy292.Kind(false,null,false,true)=="none","Nothing found");
  // An incomplete read matters only when nothing was found: it gives unknown, not none.
  Check(AvdDetectionPolicy292.Kind(false,null,false,false)=="unknown","Incomplete read is not none");
  var agent=AvdDetectionPolicy292.Create(true,1,true,true);var possible=AvdDetectionPolicy292.Create(false,null,true,false);
  Check(AvdDetectionPolicy292.Label(agent)=="AVD erkannt"&&AvdDetectionPolicy292.Label(possible)=="AVD möglich","Badges for agent and trace");
  Check(AvdDetectionPolicy292.Label(AvdDetectionPolicy292.Create(false,null,false,true))==""&&AvdDetectionPolicy292.Label(AvdDetectionPolicy292.Create(false,null,false,false))=="","No badge without trace");
  // Each bad report breaks the rule that the kind follows from the flags: a claimed agent without
  // the agent key, version 2, an unregistered flag under avd-agent, an empty kind, or null.
  foreach(var bad in new[]{possible with{Kind="avd-agent"},possible with{Version=2},agent with{Registered=0},possible with{Kind=""},null}){bool failed=false;try{AvdDetectionPolicy292.Validate(bad);}catch(IOException){failed=true;}Check(failed,"Inconsistent report rejected");}
  var local=AvdDetector292.Read();AvdDetectionPolicy292.Validate(local);Check(local.Version==1,"Local report valid");
  // Equality after the round trip shows that every field, the kind included, survives
  // serialization.
  Check(Wire.Parse<AvdEnvironment292>(Wire.Serialize(local))==local,"Report survives the wire");
  var entry=new AvdEnvironmentEntry292(new('a',32),new('b',32),possible,DateTimeOffset.UtcNow);
  Check(Wire.Parse<AvdEnvironmentEntry292[]>(Wire.Serialize(new[]{entry})).Single()==entry,"Entry survives the wire");
  // Kind must come before Environment, and Environment must begin with Version 1.
  Check(Wire.Serialize(new AvdEnvironmentReport292("avd-environment-report292",local)).StartsWith("{\"Kind\":\"avd-environment-report292\",\"Environment\":{\"Version\":1,",StringComparison.Ordinal),"Report request shape");
  // A 90 px tile must end up 108 px high at 96 dpi and 162 px at 144 dpi, which is 108 × 144 / 96.
  foreach(var (dpi,height) in new[]{(96,108),(144,162)}){using var tile=new Panel{Width=200,Height=90};AvdDetectionClient292.AddBadge(tile,"AVD möglich","Testrechner",dpi);
   Check(tile.Height==height&&tile.Controls.Count==1&&tile.Controls[0].AccessibleName=="Testrechner: AVD möglich","Badge scales with DPI");}
  // An empty label adds no control and keeps the tile at its 90 px height.
  using(var plain=new Panel{Width=200,Height=90}){AvdDetectionClient292.AddBadge(plain,"","Testrechner",144);Check(plain.Height==90&&plain.Controls.Count==0,"Empty badge leaves tile untouched");}
  // DoEvents lets the shown probe process its pending messages before its reading is compared with
  // the direct registry read.
  using(var probe=new AvdProbe292()){probe.Show();Application.DoEvents();Check(probe.Environment==local,"Probe shows the local reading");
   using var shot=new Bitmap(probe.Width,probe.Height);probe.DrawToBitmap(shot,new Rectangle(Point.Empty,shot.Size));shot.Save(Path.Combine(folder,"avd-probe292.png"));probe.Close();}
  // With every check passing, the count written and printed is 22.
  File.WriteAllText(Path.Combine(folder,"avd-detection292.json"),Wire.Serialize(new{Passed=true,Count=count,Local=local,ReadOnlyRegistry=true,NoNetworkOrServiceChanges=true}));Console.WriteLine("PASS "+count);return 0;}
}
