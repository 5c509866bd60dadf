/*
 * Runs a per-user background loop that keeps mapped storage drives in line with the local
 * service's connected file leases to this host. Start relaunches the current executable with the
 * agent flag. Run takes a named semaphore, then polls status once a second, reconciling and
 * mapping each matching endpoint.
 */
using System.Diagnostics;
using System.Security.Principal;

namespace CybeRen.Pilot;

public static class StorageCacheAgent
{
    public static void Start()=>Process.Start(new ProcessStartInfo(Environment.ProcessPath!){UseShellExecute=false,CreateNoWindow=true,WindowStyle=ProcessWindowStyle.Hidden,ArgumentList={"--storage-cache-agent"}})?.Dispose();
    public static async Task<int> Run()
    {
        using var singleInstance=new Semaphore(1,1,@"Local\BrameRixConnect.StorageCache."+WindowsIdentity.GetCurrent().User!.Value);
        // The name carries the user's SID, and a zero timeout returns 0 at once if another agent
        // of that user holds it.
        if(!singleInstance.WaitOne(0))return 0;
        try{
            var failures=0;
            // The loop ends after 3 polls in a row with no matching connections or 12 failures in
            // a row.
            for(var idle=0;idle<3&&failures<12;){
                try{
                    var snapshot=await LocalServiceClient.Call<AgentSnapshot>("status");
                    if(!snapshot.CanControl)return 0;
                    var connections=snapshot.Board?.Connections
                        .Where(l=>l.Mode=="files"&&l.TargetId==snapshot.Registration?.HostId&&l.State=="Verbunden").ToArray()??[];
                    StorageDrive.Reconcile(connections.Select(l=>l.Id));
                    foreach(var lease in connections){
                        var endpoint=await LocalServiceClient.Call<StorageEndpoint>("storage-endpoint",lease.Id);
                        await StorageDrive.Map(endpoint,false);
                        StorageDrive.Refresh(endpoint);
                    }
                    failures=0;idle=connections.Length==0?idle+1:0;
                }catch{failures++;}
                await Task.Delay(1000);
            }
            return 0;
        }finally{singleInstance.Release();}
    }
}
