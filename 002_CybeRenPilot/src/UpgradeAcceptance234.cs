/*
 * Runs an upgrade acceptance check that proceeds only on one named test machine with the
 * TorraRixCustomer profile, and only when the output path lies inside a fixed desktop folder. Run
 * sets the shared FailStart flag, calls ExistingUpgrade234.Install and compares whether the
 * install threw with the requested failure mode. CheckInjectedStart throws when FailStart is set
 * and records FaultReached. A matching outcome is written to the output file, and SafeRun turns
 * any exception into exit code 1.
 */
using System;
using System.IO;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;

namespace CybeRen.Pilot;

public static class UpgradeAcceptance234
{
    public static bool FailStart { get; private set; }

    public static bool FaultReached { get; private set; }

    public static void CheckInjectedStart()
    {
        if (FailStart)
        {
            FaultReached = true;
            throw new IOException("Synthetischer Startfehler in der freigegebenen Abnahme.");
        }
    }

    /// <summary>
    /// Returns Run's code on success. Any exception, including the guard failures in Run, yields 1
    /// and prints only the type name, such as IOException, not the message.
    /// </summary>
    public static async Task<int> SafeRun(string output, bool fail)
    {
        try { return await Run(output, fail); }
        catch (Exception error)
        {
            await Console.Error.WriteLineAsync(error.GetType().Name);
            return 1;
        }
    }

    public static async Task<int> Run(string output, bool fail)
    {
        if (Environment.MachineName != "USBCTEST102" || !ServicePaths.Admin)
            throw new IOException(
                "Updateabnahme ausschließlich in der freigegebenen Testmaschine.");
        dynamic locator = Activator.CreateInstance(Type.GetTypeFromProgID("WbemScripting.SWbemLocator")!)!;
        dynamic service = locator.ConnectServer(".", @"root\cimv2");
        var product = false;
        // Each row overwrites product, so the result reflects the last row returned. An empty
        // result leaves it false, and the check below rejects the machine.
        foreach (var hardware in service.ExecQuery(
            "SELECT UUID FROM Win32_ComputerSystemProduct"))
            product = string.Equals((string)hardware.UUID,
                "8CE7EAEF-5A04-40AD-9688-FFCAA22B5D1E", StringComparison.OrdinalIgnoreCase);
        if (!product)
            throw new IOException(
                "Die virtuelle Hardware gehört nicht zur freigegebenen Testmaschine.");
        if (UpgradeProfile234.Current.Name != "TorraRixCustomer")
            throw new IOException("Falsches Abnahmeprofil.");
        var root = Path.GetFullPath(
            @"C:\Users\USBInstallTest\Desktop\USB-Connect-Update234");
        var destination = Path.GetFullPath(output);
        // Appending the separator requires the output to lie strictly below root, so root itself
        // or a sibling such as ...Update2345\x.json fails the prefix test.
        if (!destination.StartsWith(root + Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase) || !Directory.Exists(root))
            throw new IOException("Falscher Abnahmeordner.");
        // FailStart stays set after Run returns, since nothing here clears it.
        FailStart = fail;
        var rejected = false;
        var error = "";
        try
        {
            await ExistingUpgrade234.Install(
                WindowsIdentity.GetCurrent().User!.Value, false, _ => { }, CancellationToken.None);
        }
        catch (Exception failure)
        {
            rejected = true;
            error = failure.GetType().Name;
        }
        // With fail false the install must succeed. With fail true it must throw and FaultReached
        // must be true, and only CheckInjectedStart sets FaultReached, so an exception thrown
        // elsewhere is not accepted.
        if (fail != rejected || (fail && !FaultReached))
            throw new IOException(
                "Unerwartetes Abnahmeergebnis; tatsächlicher Dienst-Startversuch fehlt.");
        File.WriteAllText(
            destination,
            Wire.Serialize(new
            {
                Passed = true,
                ExpectedFailure = fail,
                ActualFailure = rejected,
                FaultReached,
                ErrorType = error,
                Version = ProductSetup.Version,
                RealWindowsServiceTransaction = true
            }));
        return 0;
    }
}
