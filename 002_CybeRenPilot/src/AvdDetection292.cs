using Microsoft.Win32;
using System.Security;
namespace CybeRen.Pilot;
/// <summary>
/// What one host reports about itself, and when it was read. The service hands these out per
/// account in "Environments292".
/// </summary>
public sealed record AvdEnvironmentEntry292(string TenantId,string HostId,AvdEnvironment292 Report,DateTimeOffset CheckedAt);
/// <summary>
/// The "remote-request" payload that hands the local reading to the service.
/// </summary>
public sealed record AvdEnvironmentReport292(string Kind,AvdEnvironment292 Environment);
internal static class AvdDetectionPolicy292{
 public const int Version=1;
 /// <summary>
 /// "avd-agent" needs the agent key registered to a host pool; any single trace is only "possible".
 /// Nothing found counts as "none" only when every read succeeded.
 /// </summary>
 public static string Kind(bool agentKey,int? registered,bool bootLoader,bool readComplete)=>agentKey&&registered==1?"avd-agent":agentKey||bootLoader||registered!=null?"possible":readComplete?"none":"unknown";
 public static AvdEnvironment292 Create(bool agentKey,int? registered,bool bootLoader,bool readComplete)=>new(Version,Kind(agentKey,registered,bootLoader,readComplete),agentKey,registered,bootLoader,readComplete);
 /// <summary>
 /// The kind must follow from the flags, so a report cannot claim more than it read.
 /// </summary>
 public static void Validate(AvdEnvironment292? e){if(e is null||e.Version!=Version||e.Kind!=Kind(e.AgentKey,e.Registered,e.BootLoader,e.ReadComplete))throw new IOException("AVD-Erkennung ungültig.");}
 public static string Label(AvdEnvironment292 e)=>e.Kind switch{"avd-agent"=>"AVD erkannt","possible"=>"AVD möglich",_=>""};
}
internal static class AvdDetector292{
 internal const string AgentKey=@"SOFTWARE\Microsoft\RDInfraAgent",BootLoaderKey=@"SOFTWARE\Microsoft\RDAgentBootLoader";
 /// <summary>
 /// Reads only HKLM: the AVD agent key with its IsRegistered value, and the agent boot loader key.
 /// A denied or failing read leaves ReadComplete false.
 /// </summary>
 public static AvdEnvironment292 Read(){bool agent=false,boot=false,complete=true;int? registered=null;
  try{using var hklm=RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,Environment.Is64BitOperatingSystem?RegistryView.Registry64:RegistryView.Default);
   using(var key=hklm.OpenSubKey(AgentKey)){agent=key!=null;if(key?.GetValue("IsRegistered") is int value)registered=value;}
   using(var key=hklm.OpenSubKey(BootLoaderKey))boot=key!=null;}
  catch(Exception e) when(e is SecurityException or UnauthorizedAccessException or IOException){complete=false;}
  return AvdDetectionPolicy292.Create(agent,registered,boot,complete);}
}
