/*
 * Exercises AvdEnvironmentCache297 tickets and AvdMonitor297 release rules with no network,
 * throwing IOException at the first failed assertion and writing a JSON summary when all pass. A
 * ticket from Select commits only until a later Select or Clear supersedes it, and Find returns
 * entries only for the same tenant and self host while they are fresh.
 */
using System.Windows.Forms;
namespace CybeRen.Pilot;
internal static class AvdCustomerTests297{public static async Task<int> Run(string folder){int count=0;void Check(bool ok){if(!ok)throw new IOException("AVD297 assertion "+count);count++;}
 // Turning off AutoInstall keeps new Form instances from installing a Windows Forms
 // synchronization context, so the awaits below continue without a message loop.
 WindowsFormsSynchronizationContext.AutoInstall=false;var cache=new AvdEnvironmentCache297();var now=DateTimeOffset.UtcNow;string tenant=new('a',32),other=new('b',32),self=new('c',32),host=new('d',32);var entry=new AvdEnvironmentEntry292(tenant,host,new AvdEnvironment292(1,"possible",false,null,true,false),now);
 var current=cache.Select(tenant,self);Check(cache.Commit(current,tenant,self,[self,host],[entry],now));Check(cache.Find(tenant,self,host,now)==entry);
 // The entry is hidden for another tenant, another self host, and ten minutes later.
 Check(cache.Find(other,self,host,now)==null);Check(cache.Find(tenant,host,host,now)==null);Check(cache.Find(tenant,self,host,now.AddMinutes(10))==null);
 cache.Select(other,self);Check(cache.Find(tenant,self,host,now)==null);
 var stale=cache.Select(tenant,self);Check(stale!=current);Check(!cache.IsCurrent(current,tenant,self));Check(cache.IsCurrent(stale,tenant,self));Check(!cache.Commit(current,tenant,self,[self,host],[entry],now));Check(cache.Commit(stale,tenant,self,[self,host],[entry],now));
 // Each of these must throw: a duplicate entry, a foreign tenant, a host missing from the board
 // list, a check time 6 s ahead, an unset check time, and a changed report kind.
 foreach(var bad in new Action[]{()=>cache.Commit(stale,tenant,self,[self,host],[entry,entry],now),()=>cache.Commit(stale,tenant,self,[self,host],[entry with{TenantId=other}],now),()=>cache.Commit(stale,tenant,self,[self],[entry],now),()=>cache.Commit(stale,tenant,self,[self,host],[entry with{CheckedAt=now.AddSeconds(6)}],now),()=>cache.Commit(stale,tenant,self,[self,host],[entry with{CheckedAt=default}],now),()=>cache.Commit(stale,tenant,self,[self,host],[entry with{Report=entry.Report with{Kind="avd-agent"}}],now)})
  {bool failed=false;try{bad();}catch(IOException){failed=true;}Check(failed);}
 // An entry checked 11 minutes ago still commits but is already too old for Find.
 Check(cache.Commit(stale,tenant,self,[self,host],[entry with{CheckedAt=now.AddMinutes(-11)}],now));Check(cache.Find(tenant,self,host,now)==null);
 cache.Clear();Check(!cache.Commit(stale,tenant,self,[self,host],[entry],now));
 // A window disposed before it is shown still gets exactly one release, and no keep runs
 // afterwards.
 int keeps=0,releases=0;var window=new Form();var monitor=new AvdMonitor297(window,()=>{keeps++;return Task.CompletedTask;},()=>{releases++;return Task.CompletedTask;});window.Dispose();await monitor.End();await monitor.DisposeAsync();Check(releases==1);await monitor.CheckNow();Check(keeps==0);
 window=new();monitor=new AvdMonitor297(window,()=>throw new IOException("fixture keep failed"),()=>{releases++;return Task.CompletedTask;});await monitor.CheckNow();await monitor.End();Check(window.IsDisposed);Check(releases==2);await monitor.End();Check(releases==2);
 // Ending while a keep is pending releases at once, and the keep finishing later adds no second
 // release.
 var pending=new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);window=new();monitor=new AvdMonitor297(window,()=>pending.Task,()=>{releases++;return Task.CompletedTask;});var check=monitor.CheckNow();window.Dispose();await monitor.End();Check(releases==3);pending.SetResult();await check;Check(releases==3);
 Directory.CreateDirectory(folder);File.WriteAllText(Path.Combine(folder,"avd-customer297.json"),Wire.Serialize(new{Passed=true,Count=count,AccountSwitchAndLateReply=true,StaleAndForeignMetadataRejected=true,UnopenedWindowDisposalReleasesExactlyOnce=true,NoNetworkOrUSBChanges=true}));Console.WriteLine("PASS "+count);return 0;}}
