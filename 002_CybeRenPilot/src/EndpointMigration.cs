using System.Linq;
using System.IO;
namespace CybeRen.Pilot;

/// <summary>
///     Converts an approved local pairing to the new Relay endpoint. The saved pairing itself is left unchanged.
/// </summary>
public static class EndpointMigration
{
    public const string Source = "https://relay-legacy.servicebus.example/usb-product-control-test";
    public const string Target = "https://relay-current.servicebus.example/usb-product-control-test";

    /// <summary>
    ///     Validates an approved pairing and changes only its Relay base address. Source and already-migrated target
    ///     origins are accepted; invalid identities and any unrelated relay are rejected.
    /// </summary>
    public static Registration ForTarget(Registration saved)
    {
        // Only exact string matches are accepted. Any other host, or a query string appended to
        // the source, is rejected. Target is accepted too, so repeating the call returns an equal
        // record.
        if ((saved.Endpoint != Source && saved.Endpoint != Target) || !ValidId(saved.HostId) || !ValidId(saved.TenantId))
        {
            throw new IOException("Die gespeicherte Kopplung gehört nicht zu diesem Umzug.");
        }
        // with returns a copy, so the caller's registration keeps its old endpoint for rollback.
        return saved with
        {
            Endpoint = Target
        };
    }

    /// <summary>
    /// Exactly 32 lowercase hex characters. Uppercase or any other character is rejected.
    /// </summary>
    private static bool ValidId(string value) =>
        value.Length == 32 && value.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');
}
