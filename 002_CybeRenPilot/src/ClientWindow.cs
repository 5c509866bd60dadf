/*
 * Runs the main client window as one instance per Windows user, with the preview kept separate
 * through a name suffix. A later instance forwards its portal target or signals a named event, and
 * then exits. Once the first instance's message loop ends, it releases its listeners and mutex,
 * then starts any update installer the form recorded.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Security.Principal;
using WinFormsTimer = System.Windows.Forms.Timer;
using WinProcess = System.Diagnostics.Process;
namespace CybeRen.Pilot;
public static class ClientWindow
{
 public static void Run(bool preview=false,PortalTarget222? portal=null,bool startHidden=false)
 {
  if(!preview)Release107.RequireTarget();
  var suffix=WindowsIdentity.GetCurrent().User!.Value+(preview?".Preview":"");
  string? update=null;bool visible=false;
  // The SID and preview suffix in the name let a preview window run beside the normal one for the
  // same user.
  using var mutex=new Mutex(true,@"Local\"+ServicePaths.AgentName+".Window."+suffix,out bool first);
  using var show=new EventWaitHandle(false,EventResetMode.AutoReset,@"Local\"+ServicePaths.AgentName+".Show."+suffix);
  if(!first){if(portal!=null)PortalLink222.Send(portal);else show.Set();return;}
  using var form=new ModernForm(preview,preview);
  using var linkStop=new CancellationTokenSource();Task? linkListener=null;
  if(!preview)PortalLink222.RegisterInstalled();
  form.Shown+=(_,_)=>
  {
   if(!preview)linkListener=PortalLink222.Listen(form,linkStop.Token);
   if(portal!=null)form.BeginInvoke(()=>form.OpenPortalTarget(portal));
   else if(startHidden)form.Hide();
  };
  RegisteredWaitHandle? listener=null;
  // The wait is registered with executeOnlyOnce false, so every Set from a later instance restores
  // the window again.
  form.Shown+=(_,_)=>listener=ThreadPool.RegisterWaitForSingleObject(show,(_,_)=>
  {
   try{if(!form.IsDisposed)form.BeginInvoke((Action)form.RestoreWindow);}catch(InvalidOperationException){}
  },null,Timeout.Infinite,false);
  // The update path and visibility are read only after the message loop returns, once the form has
  // chosen to exit for an update.
  try{Application.Run(form);update=form.UpdatePath279;visible=form.UpdateVisible279;}finally
  {
   linkStop.Cancel();listener?.Unregister(null);mutex.ReleaseMutex();
  }
  // Install only after every controller/agent handle and relay subprocess has been released.
  if(update!=null)WinProcess.Start(new ProcessStartInfo(update,visible?"":"--trusted-start"){UseShellExecute=true});
 }
}
