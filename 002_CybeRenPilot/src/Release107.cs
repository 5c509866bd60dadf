/*
 * Describes this release: RequireTarget accepts only 64-bit Windows, reads the current upgrade
 * profile and passes the bin and data paths to ServicePaths.RegularDirectory; Tests delegates to
 * the upgrade tests, and Manifest reports the release flags.
 */
using System.Runtime.InteropServices;
namespace CybeRen.Pilot;
public static class Release107 {
 public const string Endpoint="https://relay.example/usb-product-control-test";
 public static void RequireTarget(){
  if(!OperatingSystem.IsWindows() || RuntimeInformation.OSArchitecture!=Architecture.X64) throw new IOException("Windows64 und die vorhandene USB-Zentrale sind erforderlich.");
  // The value is discarded; only the act of reading it matters here.
  _=UpgradeProfile234.Current;
  ServicePaths.RegularDirectory(ServicePaths.Bin);
  ServicePaths.RegularDirectory(ServicePaths.Data);
 }
 public static int Tests()=>UpgradeTests234.Run();
 public static object Manifest()=>new{Version=ProductSetup.Version,UpdateOnly=false,SupportsFreshInstall=true,DeferredUpdate=true,ExistingProfilePreserved=true,NoNewPairing=true,EmbeddedPackage=Package50.Verify()};
}
