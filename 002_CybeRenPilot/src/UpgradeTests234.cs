/*
 * Runs self-checks of the upgrade selection and rollback policies using in-memory inputs and a
 * scripted fake. For each profile name it builds a service command line, confirms
 * UpgradeProfile234.Select accepts it and maps its data folder under ProgramData, then confirms
 * altered lines are rejected. It then runs UpgradeTransaction234.Run once per injected failure,
 * checking which runs throw, which call Restore, and the exact call order on success. Any failed
 * check throws IOException; otherwise a pass count is printed and 0 returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace CybeRen.Pilot;

// Single-case, testable policy outcomes. These exercise selection and rollback decisions through
// injected fakes only; no service, registry, process, installer, or byte is changed by this proof.
public static class UpgradeTests234
{
    public static int Run()
    {
        // The counter rises only for passing checks, and the first failing check ends the whole
        // run.
        int count = 0; void Check(bool ok) { if (!ok) throw new IOException("Update policy failed"); count++; }
        foreach (string name in UpgradeProfile234.Names)
        {
            string path = "\"C:\\Program Files\\" + name + "\\v0.4.53\\TorraRix.exe\" --service";
            var selected = UpgradeProfile234.Select(new Dictionary<string, string> { [name] = path }, "C:\\Program Files", "C:\\ProgramData", new Version(0, 4, 79, 0));
            Check(selected.Name == name && selected.Data == "C:\\ProgramData\\" + name); Check(selected.ImagePath == path); Check(!selected.Pipe.Contains("RemoteDesktop"));
            // A version above the 0.4.79 given to Select, a different switch, or a path outside
            // Program Files must each make Select throw.
            Check(Rejected(new Dictionary<string, string> { [name] = path.Replace("0.4.53", "0.4.80") }));
            Check(Rejected(new Dictionary<string, string> { [name] = path.Replace("--service", "--broker-service") }));
            Check(Rejected(new Dictionary<string, string> { [name] = path.Replace("C:\\Program Files", "C:\\Temp") }));
        }
        Check(Rejected(new Dictionary<string, string>())); Check(Rejected(new Dictionary<string, string> { ["Other"] = "anything" }));
        // Both names present at once must also be rejected.
        Check(Rejected(new Dictionary<string, string> { ["TorraRix"] = "x", ["TorraRixCustomer"] = "y" }));
        foreach (string fail in new[] { "none", "busy", "became-busy", "changed", "stop", "activate", "start", "identity", "commit", "restore" })
        {
            var f = new Fake(fail); bool threw = false; try { UpgradeTransaction234.Run(f).GetAwaiter().GetResult(); } catch (IOException) { threw = true; }
            Check(threw == (fail != "none"));
            bool restored = f.Events.Contains("restore");
            // Only failures at stop or later should reach Restore; "busy", "became-busy" and
            // "changed" must abort before Stop is ever called.
            Check(restored == new[] { "stop", "activate", "start", "identity", "restore" }.Contains(fail));
            if (fail is "busy" or "became-busy" or "changed") Check(!f.Events.Contains("stop"));
            // On success, Capture runs three times: before Stage, again before Stop, and after
            // Start.
            if (fail == "none") Check(f.Events.SequenceEqual(new[] { "capture", "stage", "capture", "stop", "activate", "start", "capture", "commit" }));
        }
        Console.WriteLine("PASS " + count + " profile-preserving update and failure/rollback policy cases; no real service changed.");
        return 0;
    }
    internal static bool Rejected(Dictionary<string, string> values)
    {
        // Returns true only when Select throws IOException; any other exception still propagates.
        try { UpgradeProfile234.Select(values, "C:\\Program Files", "C:\\ProgramData", new Version(0, 4, 79, 0)); return false; }
        catch (IOException) { return true; }
    }
    sealed class Fake : IUpgradeOperations234
    {
        string failure; public readonly List<string> Events = new(); int captures;
        public Fake(string failure) { this.failure = failure; }
        /// <summary>
        /// For "restore", Start also fails, so the rollback path runs and then Restore itself
        /// throws.
        /// </summary>
        Task Step(string name) { Events.Add(name); if (failure == name || (failure == "restore" && (name == "start" || name == "restore"))) throw new IOException("synthetic " + name); return Task.CompletedTask; }
        /// <summary>
        /// The running capture count picks when a deviation appears: "changed" and "became-busy"
        /// alter the second capture, and "identity" alters the third.
        /// </summary>
        public Task<UpgradeState234> Capture() { Events.Add("capture"); captures++; return Task.FromResult(new UpgradeState234((failure == "changed" && captures == 2) || (failure == "identity" && captures == 3) ? new string('b', 32) : new string('a', 32), new string('c', 32), failure == "busy" || (failure == "became-busy" && captures == 2))); }
        public Task Stage() => Step("stage"); public Task Stop() => Step("stop"); public Task Activate() => Step("activate"); public Task Start() => Step("start"); public Task Commit() => Step("commit"); public Task Restore() => Step("restore");
    }
}
