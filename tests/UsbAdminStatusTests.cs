/*
 * Runs the UsbAdminStatus program through Run with command-line switches and checks the exit codes
 * and output.
 */
using UsbAdminStatus;
using Xunit;
namespace Tests;
public class UsbAdminStatusTests{
static readonly System.Reflection.Assembly Program=typeof(StatusReport351).Assembly;
[Fact] public void WorkerTestsPassElevenChecks(){var (code,output)=Run.Main(Program,"--worker-tests351");Assert.Equal(0,code);Assert.StartsWith("PASS 11 ",output);}
/// <summary>
/// The output is the assertion message, so a nonzero exit shows what the program printed.
/// </summary>
[Fact] public void RunsAloneInEmptyFolder(){var (code,output)=Run.Exe(Run.Alone(Program),60,"--worker-tests351");Assert.True(code==0,output);Assert.StartsWith("PASS 11 ",output);}
[Fact] public void StatusServiceOffWindowsExitsTwo()=>Assert.Equal(2,Run.Main(Program,"--status-service351").Code);
// The status source accepts each service image that the main program's upgrade profile accepts as its installation.
[Fact] public void StatusSourceFindsTheInstalledProgram(){var root=Run.Temp();
 foreach(var name in CybeRen.Pilot.UpgradeProfile234.Names){var image="\""+Path.Combine(root,name,"v0.4.118","TorraRix.exe")+"\" --service";
  // With no assertion, this test fails only if Select or CheckImage throws for some profile name.
  var p=CybeRen.Pilot.UpgradeProfile234.Select(new Dictionary<string,string>{[name]=image},root,root,new Version(0,4,121));StatusService351.CheckImage(p.ImagePath,p.Bin);}}
/// <summary>
/// The extra argument turns the self-test's exit code of 0 into 2.
/// </summary>
[Fact] public void ExtraArgumentIsNoServiceStart()=>Assert.Equal(2,Run.Main(Program,"--worker-tests351","x").Code);
}
