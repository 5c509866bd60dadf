using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using CybeRen.Pilot;
using Xunit;
namespace Tests;
// Screens drawn to PNG and window jobs, started as a user starts them (under Xvfb). Mono's DrawToBitmap
// paints only the form background, so the pictures are checked as written images, their content by the rules below.
public class ScreenJobTests{
static readonly System.Reflection.Assembly Pilot=typeof(Wire).Assembly;
[Theory]
[InlineData("--prepared-layout241")][InlineData("--exclusive-layout86")]
[InlineData("--unified-layout237","fresh.png","update.png")]
[InlineData("--package-layout50","start.png","usb-und-fernzugriff.png","fernzugriff.png")]
[InlineData("--pending-layout94","pending-1220.png","pending-800.png")]
public void ScreenIsDrawn(string job,params string[] files){
 var dir=Path.Combine(Run.Temp(),"out");var target=files.Length==0?dir+".png":dir;
 var (code,output)=Run.Exe(Pilot,180,job,target);Assert.True(code==0,output);
 foreach(var png in files.Length==0?[target]:files.Select(f=>Path.Combine(dir,f))){using var image=Image.FromFile(png);Assert.True(image.Width>300&&image.Height>200,png);}}
// The preview window, the AVD probe and the AVD app review (with the embedded WebView2 licence and notice) open and
// keep running until the user closes them.
[Theory][InlineData("--package-preview50")][InlineData("--avd-detection-probe292")][InlineData("--avd-ui-update296")]
public void WindowStaysOpen(string job){
 var start=new ProcessStartInfo("mono",$"\"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory,Path.GetFileName(Pilot.Location))}\" {job}"){UseShellExecute=false,RedirectStandardError=true,WorkingDirectory=Run.Temp()};
 using var p=Process.Start(start)!;
 try{if(p.WaitForExit(10000))Assert.Fail("ended: "+p.StandardError.ReadToEnd());}finally{if(!p.HasExited)p.Kill();}}
// On a scaled display the shared screen is whole only in the SystemAware DPI mode, which net48 takes from the manifest in the program file.
[Fact] public void ProgramFileAsksForSystemDpi()=>Assert.Contains("<dpiAware xmlns=\"http://schemas.microsoft.com/SMI/2005/WindowsSettings\">true</dpiAware>",File.ReadAllText(Pilot.Location));
// The client window's preview stands behind the platform check; off Windows x64 nothing is drawn.
[Fact] public void PreviewUiStopsAtPlatformCheck(){var png=Path.Combine(Run.Temp(),"ui.png");var (code,output)=Run.Exe(Pilot,60,"--preview-ui",png);
 Assert.Equal(1,code);Assert.Contains("Windows64 und die vorhandene USB-Zentrale sind erforderlich.",output);Assert.False(File.Exists(png));}
// Setup previews show the fresh or update texts, and accepting the licences and clicking never starts an install.
[Theory][InlineData(true,"Installieren. Verbinden. Loslegen.","Jetzt installieren")][InlineData(false,"Aktualisieren. Weiterarbeiten.","Jetzt aktualisieren")]
public void SetupPreviewNeverInstalls(bool fresh,string heading,string action){
 using var form=new ProductSetupForm(false,null,fresh);form.Show();Application.DoEvents();
 var install=All(form).OfType<ModernButton>().Single();Assert.Equal(action,install.Text);Assert.False(install.Enabled);
 Assert.Single(All(form).OfType<Label>(),l=>l.Text==heading);
 All(form).OfType<CheckBox>().Single().Checked=true;Assert.True(install.Enabled);
 install.PerformClick();Application.DoEvents();
 Assert.Single(All(form).OfType<Label>(),l=>l.Text==heading);Assert.Equal(action,install.Text);Assert.True(install.Enabled);form.Close();}
// The connection card shows the saved mode, keeps every control inside at 150 %, offers "restore automatic"
// only for a chosen mode, and tells of AVD pools where Microsoft picks the server.
[Fact] public void ConnectionCardFollowsSavedMode(){
 foreach(var (mode,configured) in new[]{(ConnectionMode.Automatic,false),(ConnectionMode.Automatic,true),(ConnectionMode.Microsoft,false),(ConnectionMode.Direct,false)}){
  ConnectionMode? saved=null;
  using var card=new ConnectionModeCard(mode,configured,144,m=>{saved=m;return Task.CompletedTask;},()=>Task.CompletedTask){Width=540,Location=new Point(20,20)};
  using var form=new Form{AutoScaleMode=AutoScaleMode.None,ClientSize=new Size(580,card.Height+40)};form.Controls.Add(card);form.Show();Application.DoEvents();
  Assert.Equal(mode,card.Selected);Assert.All(card.Controls.Cast<Control>(),c=>Assert.True(card.ClientRectangle.Contains(c.Bounds),c.Text));
  var reset=card.Controls.OfType<LinkLabel>().Single();Assert.Equal(mode!=ConnectionMode.Automatic,reset.Enabled);
  Assert.Equal(mode==ConnectionMode.Microsoft||configured,card.Controls.OfType<Label>().Any(l=>l.Text.Contains("AVD-Pools")));
  card.Controls.OfType<ModernButton>().Single().PerformClick();Application.DoEvents();
  Assert.Equal(mode,saved);Assert.Equal(mode!=ConnectionMode.Automatic,reset.Enabled);form.Close();}}
// The stop key takes the first free combination, reports the last error when all are taken,
// and releases its registration exactly once.
[Fact] public void StopKeyFallsBackAndReleasesOnce(){
 var released=0;
 using(var key=new RemoteStopKey276((h,id,m,k)=>m==7&&k==0x79,(h,id)=>released++,()=>1409)){
  Assert.True(key.Acquire(5));Assert.Equal("Strg+Alt+Umschalt+F10",key.Display);Assert.Equal(0,key.LastError);
  Assert.True(key.Matches(RemoteStopKey276.Id,(nint)(0x79<<16|7)));Assert.False(key.Matches(RemoteStopKey276.Id,(nint)(0x7a<<16|3)));
  Assert.False(key.Acquire(6));key.Dispose();Assert.False(key.Matches(RemoteStopKey276.Id,(nint)(0x79<<16|7)));
  Assert.Throws<ObjectDisposedException>(()=>key.Acquire(5));}
 Assert.Equal(1,released);
 using var taken=new RemoteStopKey276((h,id,m,k)=>false,(h,id)=>released++,()=>1409);
 Assert.False(taken.Acquire(5));Assert.Equal(1409,taken.LastError);Assert.Equal("Nicht verfügbar",taken.Display);Assert.Throws<ArgumentException>(()=>taken.Acquire(0));
 taken.Dispose();Assert.Equal(1,released);}
static IEnumerable<Control> All(Control c)=>c.Controls.Cast<Control>().SelectMany(x=>All(x).Prepend(x));
}
