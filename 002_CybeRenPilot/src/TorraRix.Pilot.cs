/*
 * Picks service names, pipe names and the data folder from whichever test profile is active,
 * falling back to the current upgrade profile, and hosts the agent as a Windows service.
 * RunService checks the release package, rejects broker mode and hands a ProductService to the
 * service control manager. OnStart runs the runtime on a background task, and OnStop cancels the
 * shared token and waits briefly for that task.
 */
using System;
using System.IO;
using System.Security.Principal;
namespace CybeRen.Pilot;
public sealed record MachineSettings(string OwnerSid);
public sealed record BrokerProvision(string Key,BrokerState State);
public sealed record PairInput(string Code,string Name);
public static class ServicePaths
{
    public static string AgentName=>UpgradeProfile234.Current.Name;
    public static string BrokerName=>AgentName+"Broker";
    public static string Bin=>UpgradeProfile234.Current.Bin;
    /// <summary>
    /// ServiceAcceptance43 wins over ProductServiceTest40, which wins over the upgrade profile;
    /// Pipe and Name follow the same order.
    /// </summary>
    public static string Data=>ServiceAcceptance43.Active?ServiceAcceptance43.Data:
     (ProductServiceTest40.Active?ProductServiceTest40.Data:UpgradeProfile234.Current.Data);
    public static string Settings=>Path.Combine(Data,"machine.json");
    public static string ControlName="",ImageName="";public static bool ProductTestSystem;
    /// <summary>
    /// In either test mode the broker flag is ignored, so both roles get the same pipe name.
    /// </summary>
    public static string Pipe(bool broker)=>ServiceAcceptance43.Active?
        ("NorneVel.Usb.ProductTest43.Control"):(ProductServiceTest40.Active?
        ("NorneVel.Usb.ProductTest40.Control"):(broker?UpgradeProfile234.Current.Pipe+".Broker":
        UpgradeProfile234.Current.Pipe));
    public static string Name(bool broker)=>ServiceAcceptance43.Active?
        "TorraRixProductTest43":(ProductServiceTest40.Active?
        "TorraRixProductTest40":(broker?BrokerName:AgentName));
    public static bool Admin=>new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(
        WindowsBuiltInRole.Administrator);
    public static void RegularDirectory(string path)
    {
        // Walks from the full path up to the root; any existing level that is a reparse point,
        // such as a symlink or junction, throws. Levels that do not exist are skipped.
        for(var item=new DirectoryInfo(Path.GetFullPath(path));item!=null;item=item.Parent)
            if(item.Exists&&(item.Attributes&FileAttributes.ReparsePoint)!=0)
                throw new IOException("Verknüpfter Programm- oder Datenordner nicht erlaubt.");
    }
}
public sealed class ProductService:System.ServiceProcess.ServiceBase
{
    private readonly bool isBroker;
    private readonly System.Threading.CancellationTokenSource stop;
    private System.Threading.Tasks.Task? running;
    private ServiceRuntime? runtime;
    public ProductService(bool broker)
    {
        isBroker=broker;stop=new System.Threading.CancellationTokenSource();
    }
    public ProductService():this(false){}
    protected override void OnStart(string[] args)
    {
        runtime=new ServiceRuntime(isBroker);
        running=System.Threading.Tasks.Task.Run(async()=>
        {
            try{await runtime.Run(stop.Token);}
            catch(OperationCanceledException)when(stop.IsCancellationRequested){}
            catch(Exception error)
            {
                if(ServiceAcceptance43.Active)
                {
                    ServiceAcceptance43.Record("service-error",new{Type=
                        error.GetType().Name,Message=error.Message});
                    await runtime.DisposeAsync();
                }
                if(ProductServiceTest40.Active)
                    ProductServiceTest40.Save("service-runtime-error.json",new{Error=
                        error.ToString()});
                // Ends the whole process with code 1 rather than leaving the service running
                // without its runtime.
                Environment.Exit(1);
            }
        });
    }
    protected override void OnStop()
    {
        // Asks for 30 seconds, while the wait below is capped at 28, so OnStop returns within the
        // extra time.
        RequestAdditionalTime(30000);
        stop.Cancel();
        // Errors from the task are ignored, and stopping goes ahead even if the task is still
        // running after 28 seconds.
        try{running?.Wait(TimeSpan.FromSeconds(28));}catch{}
    }
    protected override void OnShutdown(){OnStop();}
    public static void RunService(bool broker)
    {
        Package50.RequireRelease();
        // Broker mode is refused after the release check, so only the agent role is handed to Run.
        if(broker)throw new IOException("Local broker is not part of the customer installer.");
        using var service=new ProductService(broker){ServiceName=ServicePaths.Name(broker),
            CanStop=true,CanShutdown=true,AutoLog=false};
        Run(service);
    }
}
