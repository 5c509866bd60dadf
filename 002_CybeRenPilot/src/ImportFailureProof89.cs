/*
 * Marks a pending, portless import as Failed only after its bridge task completed successfully and
 * the parsed port list shows no endpoint for it. Every other case returns false without saving,
 * and validation, read or parse errors propagate.
 */
namespace CybeRen.Pilot;

static class ImportFailureProof89
{
    internal static async Task<bool> MarkAbsent(ImportRecord record,
        Task closedBridge, Func<Task<string>> readPorts,
        Action<ImportRecord> save)
    {
        PairingRecovery.Validate(record.LeaseId, record);
        if (record.Phase != "Pending" || record.Port != 0 ||
            !closedBridge.IsCompletedSuccessfully) return false;
        var ports = NativeImport.ParsePorts(await readPorts());
        if (NativeImport.EndpointPresent89(record, ports)) return false;
        save(record with { Phase = "Failed" });
        return true;
    }
}
