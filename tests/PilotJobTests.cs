using Xunit;
namespace Tests;
// Each job is started as a user starts it: "mono CybeRenPilot.exe SWITCH [DIR]" (under Xvfb for windows).
public class PilotJobTests{
static readonly System.Reflection.Assembly Pilot=typeof(CybeRen.Pilot.Wire).Assembly;
static string Job(params string[] args){var (code,output)=Run.Exe(Pilot,180,args);Assert.True(code==0,output);Assert.Contains("PASS",output);return output;}
[Theory]
[InlineData("--exclusive-tests86")][InlineData("--failed-import-tests89")][InlineData("--notebook-tests91")]
[InlineData("--relay-client-test84")][InlineData("--remote-product-test")][InlineData("--admin-status-setup-tests351")]
public void SelfCheck(string job)=>Job(job);
[Fact] public void RunsAloneInEmptyFolder(){var (code,output)=Run.Exe(Run.Alone(Pilot),180,"--exclusive-tests86");Assert.True(code==0,output);Assert.Contains("PASS",output);}
[Theory]
[InlineData("--compact-choice-tests344")][InlineData("--computer-tile-tests224")][InlineData("--motion-pacing-tests269")]
[InlineData("--pixel-tests251")][InlineData("--capture-dispatch-tests245")][InlineData("--remote-workspace-test129")]
[InlineData("--usage-tests240")]
public void SuiteWritesToFolder(string job)=>Job(job,Path.Combine(Run.Temp(),"out"));
[Theory]
[InlineData("--broker")][InlineData("--operator")][InlineData("--setup-broker")][InlineData("--worker-broker")][InlineData("--broker-service")]
public void OperatorSwitchesAreRefused(string job){var (code,output)=Run.Exe(Pilot,60,job);Assert.Equal(1,code);Assert.Contains("Die Betreiberverwaltung wird nicht lokal installiert.",output);}
// Off Windows x64 with an installation, the platform check stops the job before it acts.
[Fact] public void ReleasePreflightStopsAtPlatformCheck(){var (code,output)=Run.Exe(Pilot,60,"--release-preflight107");Assert.Equal(1,code);Assert.Contains("Windows64 und die vorhandene USB-Zentrale sind erforderlich.",output);}
// The licence hash needs the shipped licence files; without them nothing is answered.
[Fact] public void ClientUpdateInfoNeedsInstalledLicences(){var (code,output)=Run.Exe(Pilot,60,"--client-update-info279");Assert.Equal(1,code);Assert.Contains("Installationsbestand unvollständig",output);Assert.DoesNotContain("LicenseSHA256",output);}
}
