/*
 * Builds a verification report for the packaged installer. Two driver resources are checked
 * against fixed digests, and eight embedded resources must be non-empty and are listed with size
 * and hash. The assembly version must agree with the setup version and the install path.
 * SaveReport serialises this report into a file under the working directory, and the test entry
 * runs the same checks before returning Release107.Tests.
 */
namespace CybeRen.Pilot;
using System.Collections.Generic; using System.IO; using System.Security.Cryptography;
public sealed class Package50NotReleased():IOException("Prüffassung: Gerätefreigabe, Fehlerbereinigung und abschließende Praxisabnahme werden noch geprüft. Installation, Dienststart und Entfernen sind noch nicht freigegeben.");
public static class Package50 {
 public const string ReleaseMessage="Prüffassung: Gerätefreigabe, Fehlerbereinigung und abschließende Praxisabnahme werden noch geprüft. Installation, Dienststart und Entfernen sind noch nicht freigegeben.";
 public static void RequireRelease() { Release107.RequireTarget(); }
 /// <summary>
 /// Convert.ToHexString yields uppercase hex, the same form as the digests written in Verify.
 /// </summary>
 static string Hash(byte[] bytes)=>Convert.ToHexString(SHA256.HashData(bytes));
 public static object Verify() {
  ProductSetup.VerifyResource("DriverServer","1C984914AEC944DE19B64EFF232421439629699F8138E3DDC29301175BC6D938");
  ProductSetup.VerifyResource("DriverClient","38CAD6D4432B52D5BB9409D9AD03B72FDFFC4ADA4CD3A48FBECA1A2752A8518A");
  var resources=new List<object>();
  foreach(var id in new[] { "DriverServer","DriverClient","LicenseServer","LicenseClient","SourceServer.zip","SourceClient.zip","LicenseWebView","NoticeWebView" }) {var bytes=ProductSetup.Resource(id);if(bytes.Length==0)throw new IOException("Leerer Installationsbestand: "+id);resources.Add(new{Name=id,Bytes=bytes.Length,SHA256=Hash(bytes)});}
  var version=typeof(Package50).Assembly.GetName().Version.ToString(3);
  if(ProductSetup.Version!=version||!ProductSetup.ApplicationFile.Contains($"v{version}{Path.DirectorySeparatorChar}"))throw new IOException("Installationsversion passt nicht zur App.");
  return new {Version=version,DistributionTarget="self-contained win-x64",Features=new[]{"USB","StorageFiles","RemoteHelpScreenMouseKeyboard"},Resources=resources,UpdateCandidate=true,PublicReleaseApproved=false,PriorBoundedUsbAcceptancePassed=true,SupportsFreshInstall=true,ExistingProfilePreserved=true,Reason="Combined installer; fresh and update acceptance is recorded separately",PerformsServiceChanges=false,ReadsExistingPairings=false,InstallerTarget=ProductSetup.ApplicationFile};
 }
 /// <summary>
 /// The root gets a trailing separator before the case-insensitive prefix test. With a current
 /// directory of C:\work, a report at C:\work2\r.json is therefore refused rather than matched by
 /// plain string prefix.
 /// </summary>
 public static void SaveReport(string file) { var root=Path.GetFullPath(Environment.CurrentDirectory)+Path.DirectorySeparatorChar;var fullReport=Path.GetFullPath(file);if(!fullReport.StartsWith(root,StringComparison.OrdinalIgnoreCase))throw new IOException("Prüfbericht bitte im Arbeitsordner speichern.");Directory.CreateDirectory(Path.GetDirectoryName(fullReport)!);File.WriteAllText(fullReport,Wire.Serialize(Verify()));}
}
public static class Package50Tests {
 public static int Run() {Package50.Verify();return Release107.Tests();}
}
