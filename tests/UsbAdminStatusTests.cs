using UsbAdminStatus;
using Xunit;
namespace Tests;
public class UsbAdminStatusTests{
static readonly System.Reflection.Assembly Program=typeof(StatusReport351).Assembly;
[Fact] public void WorkerTestsPassElevenChecks(){var (code,output)=Run.Main(Program,"--worker-tests351");Assert.Equal(0,code);Assert.StartsWith("PASS 11 ",output);}
[Fact] public void RunsAloneInEmptyFolder(){var (code,output)=Run.Exe(Run.Alone(Program),60,"--worker-tests351");Assert.True(code==0,output);Assert.StartsWith("PASS 11 ",output);}
[Fact] public void StatusServiceOffWindowsExitsTwo()=>Assert.Equal(2,Run.Main(Program,"--status-service351").Code);
[Fact] public void ExtraArgumentIsNoServiceStart()=>Assert.Equal(2,Run.Main(Program,"--worker-tests351","x").Code);
}
