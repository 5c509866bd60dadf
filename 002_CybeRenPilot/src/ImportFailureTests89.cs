/*
 * Exercises MarkAbsent and the NativeImport detach checks against canned port listings, with no
 * native device action. Expect throws on the first false check and otherwise counts passes, and
 * the count is printed at the end.
 */
using System.IO;

namespace CybeRen.Pilot;

static class ImportFailureTests89
{
    internal static async Task<int> Run()
    {
        int checks = 0; string other = "";
        void Expect(bool ok) { if (!ok) throw new
            IOException("Failed import ownership guard failed"); checks++; }
        var id = Guid.NewGuid();
        var record = new ImportRecord(id.ToString("N"), "4-1", "0B0E:0301",
            12345, 0, "Pending");
        // The listing holds one import on another local port and bus id, so the test record is
        // absent from it.
        other = "Imported USB devices\n====================\n" +
            "Port 01: device in use at Low Speed(1.5Mbps)\n" +
            "  Protected (04b9:0300)\n  -> usbip://127.0.0.1:23456/2-4\n";
        ImportRecord? saved = null;
        var closed = new TaskCompletionSource();
        bool read = false;
        // With the bridge task unfinished, MarkAbsent must return false before reading ports or
        // saving.
        Expect(!await ImportFailureProof89.MarkAbsent(record, closed.Task, () =>
        { read = true; return Task.FromResult(other); }, r => saved = r)
            && !read && saved is null);
        Expect(await ImportFailureProof89.MarkAbsent(record, Task.CompletedTask,
            () => Task.FromResult(other), r => saved = r)
            && saved?.Phase == "Failed");
        var failed = saved!;
        int detaches = 0;
        // Detaching a Failed record must not invoke the detach action or change its phase.
        await NativeImport.DetachRecord(failed, _ => Task.FromResult(other),
            (_, _) => { detaches++; return Task.CompletedTask; }, r => saved = r);
        Expect(detaches == 0 && saved?.Phase == "Failed");
        PairingRecovery.RequireAbsent(failed, NativeImport.ParsePorts(other));
        checks++;
        // Both variants put local port 12345 back into the listing, one with the record's own bus
        // id and one with another; each must count as present, so MarkAbsent declines and
        // DetachPort throws.
        foreach (string stillPresent in new[]
                 { other.Replace("23456/2-4", "12345/4-1"),
                   other.Replace("23456/2-4", "12345/9-9") })
        {
            saved = null;
            Expect(!await ImportFailureProof89.MarkAbsent(record, Task.CompletedTask,
                () => Task.FromResult(stillPresent), r => saved = r) && saved is null);
            bool blocked = false;
            try { NativeImport.DetachPort(failed, NativeImport.ParsePorts(stillPresent)); }
            catch (IOException) { blocked = true; }
            Expect(blocked);
        }
        bool absent = false;
        // The pending record is absent from the listing, and DetachPort must throw for it.
        try { NativeImport.DetachPort(record, NativeImport.ParsePorts(other)); }
        catch (IOException) { absent = true; }
        Expect(absent);
        // Each copy differs in port, local port or lease id, and Validate against the original
        // lease id must reject all three.
        foreach (var mismatch in new[] { failed with { Port = 2 },
            failed with { LocalPort = 0 }, failed with { LeaseId = "other" } })
        {
            bool rejected = false;
            try { PairingRecovery.Validate(record.LeaseId, mismatch); }
            catch (IOException) { rejected = true; }
            Expect(rejected);
        }
        // Unknown native output must not become a terminal failed state.
        saved = null;
        bool malformed = false;
        try { await ImportFailureProof89.MarkAbsent(record, Task.CompletedTask,
            () => Task.FromResult("unknown native output"), r => saved = r); }
        catch (IOException) { malformed = true; }
        Expect(malformed && saved is null); saved = null;
        bool queryFailed = false;
        // A failed port query must surface as IOException and leave nothing saved.
        try { await ImportFailureProof89.MarkAbsent(record, Task.CompletedTask,
            () => Task.FromException<string>(new IOException("fixture read failure")),
            r => saved = r); } catch (IOException) { queryFailed = true; }
        Expect(queryFailed && saved is null);
        Console.WriteLine($"PASS {checks} completed failed-import/closed-bridge/absence proof, preserved foreign ports, pending uncertainty and failed-query fixtures; no native device action.");
        return 0;
    }
}
