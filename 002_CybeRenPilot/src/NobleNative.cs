/*
 * Tells apart the results of a native tool run from its captured stdout and stderr. The test
 * launches this same executable with fixture flags and requires that NativeInventory.RunDetailed86
 * keeps a success with a warning, plain informational output, a finished nonzero exit and a
 * timeout apart.
 */
namespace CybeRen.Pilot;
using System.Text.RegularExpressions;
public sealed record NativeToolOutput86(string Output,string Diagnostic) {
    /// <summary>
    /// Both words only need to appear somewhere in the diagnostic text, in any case and order, so
    /// "Reboot is required" and "required: reboot" both count.
    /// </summary>
    public bool RestartRequired=>Diagnostic.Contains("reboot",StringComparison.OrdinalIgnoreCase)&&Diagnostic.Contains("required",StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// The multiline pattern matches a line that begins, after optional whitespace, with "usbipd:
    /// warning:" in any letter case, and a reboot notice counts as a warning even without that
    /// prefix.
    /// </summary>
    public bool HasWarning=>RestartRequired||Regex.IsMatch(Diagnostic,@"(?im)^\s*usbipd:\s*warning:");
}
public sealed class NativeToolFailed86(int code,string diagnostic):IOException(diagnostic.Trim(),null) { public int ExitCode{get;}=code; }
internal static class NativeToolTests89 {
    internal static async Task<int> Run(){
        var self=Environment.ProcessPath??throw new IOException("Own test executable missing");
        var outcome=await NativeInventory.RunDetailed86(self,new[]{"--native-warning-fixture89"},TimeSpan.FromSeconds(20),CancellationToken.None);
        if(outcome.Output.Trim()!="fixture-ok"||!outcome.HasWarning||!outcome.RestartRequired)throw new IOException("Successful native stderr warning lost");
        var informational=await NativeInventory.RunDetailed86(self,new[]{"--native-info-fixture89"},TimeSpan.FromSeconds(20),CancellationToken.None);
        if(informational.HasWarning||informational.RestartRequired)throw new IOException("Informational output treated as reboot instruction");
        var failed=false;try{await NativeInventory.RunDetailed86(self,new[]{"--native-failure-fixture89"},TimeSpan.FromSeconds(20),CancellationToken.None);}catch(NativeToolFailed86 e) when(e.ExitCode==7){failed=true;}
        if(!failed)throw new IOException("Completed nonzero process not distinguished");
        // Catching only IOExceptions that are not NativeToolFailed86 means the test passes only
        // when a timeout carries no exit code.
        var timeout=false;try{await NativeInventory.RunDetailed86(self,new[]{"--native-wait-fixture89"},TimeSpan.FromMilliseconds(150),CancellationToken.None);}catch(IOException e) when(e is not NativeToolFailed86){timeout=true;}
        if(!timeout)throw new IOException("Timeout incorrectly treated as verified native failure");
        Console.WriteLine("PASS actual child-process success/stderr reboot warning, informational output, completed failure and timeout distinction; no driver or service action.");
        return 0;
    }
}
