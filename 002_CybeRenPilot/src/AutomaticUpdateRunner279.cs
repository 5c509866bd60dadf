/*
 * Runs the elevated half of a silent update from a saved envelope file. The envelope must pass
 * size, reparse-point, signature-time, version, location, executable and license checks before
 * anything is shown. A small window then runs SetupWorker.Start, showing each stage in its label,
 * and writes a prepared-<version>.json receipt to the update cache whatever the outcome, before it
 * closes itself. ClientUpdateUi279.TrySwitch reads that receipt.
 */
using System.Security.Principal;
using System.Windows.Forms;
using System.Text.Json;
namespace CybeRen.Pilot;
public static class AutomaticUpdateRunner279
{
 public static int Run(string envelopePath)
 {
  // A missing file makes FileInfo.Length throw FileNotFoundException, an IOException, so it fails
  // the same way as an oversized file or a reparse point.
  if (new FileInfo(envelopePath).Length>32768||(File.GetAttributes(envelopePath)&FileAttributes.ReparsePoint)!=0)throw new IOException("Updatefreigabe ungültig.");
  var offer=ClientUpdate279.Verify(File.ReadAllText(envelopePath),DateTimeOffset.UtcNow);
  // The envelope must sit exactly at the path EnvelopePath computes from the offer and cache, so a
  // valid envelope copied elsewhere is refused.
  if(offer.Release.Version!=ProductSetup.Version||Path.GetFullPath(envelopePath)!=Path.GetFullPath(ClientUpdate279.EnvelopePath(offer,ClientUpdate279.Cache))||!ClientUpdate279.Matches(Environment.ProcessPath,offer)||offer.Release.LicenseSHA256!=ClientUpdate279.LicenseHash())throw new IOException("Dieses Update ist nicht freigegeben.");
  Release107.RequireTarget();if(UpgradeProfile234.Current.IsFresh)throw new IOException("Automatische Updates benötigen eine vorhandene Installation.");
  ClientUpdate279.SafeDirectory(ClientUpdate279.Cache);
  using var form=new Form{Text="USB Connect · Automatisches Update "+ProductSetup.Version,ClientSize=new Size(540,180),Font=Style.Font(10),BackColor=Style.Canvas,StartPosition=FormStartPosition.CenterScreen};
  var text=new Label{Dock=DockStyle.Fill,Padding=new Padding(24),Text="USB Connect wird aktualisiert. Bitte bestätige die Windows-Abfrage.\n\nDeine USB-Verbindungen und Kopplungen bleiben erhalten."};
  form.Controls.Add(text);bool working=true;
  // Closing is cancelled while the worker runs; the finally block clears working before Close so
  // its own close goes through.
  form.FormClosing+=(_,args)=>{if(working)args.Cancel=true;};
  form.Shown+=async(_,_)=>{
   bool prepared=false;
   try{
    using var timeout=new CancellationTokenSource(TimeSpan.FromMinutes(15));
    var user=WindowsIdentity.GetCurrent().User!.Value;
    // Stage callbacks can arrive off the UI thread, so label updates go through BeginInvoke and
    // are dropped once the form is disposed.
    var result=await SetupWorker.Start(user,false,stage=>{if(!form.IsDisposed)form.BeginInvoke(()=>text.Text=stage);},timeout.Token,false,false);
    prepared=result.Done&&string.IsNullOrEmpty(result.Error);
   }catch(Exception e)when(e is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception or OperationCanceledException){
    prepared=false;
   }finally{
    // A failed write is ignored so the window still closes; the caller then sees no receipt
    // instead of a failed one.
    try{File.WriteAllText(Path.Combine(ClientUpdate279.Cache,"prepared-"+offer.Release.Version+".json"),JsonSerializer.Serialize(new ClientUpdateReceipt279(offer.Release.Version,prepared,DateTimeOffset.UtcNow)));}catch{}
    working=false;form.Close();
   }
  };
  Application.Run(form);return 0;
 }
}
