/*
 * Checks EndpointMigration.ForTarget: the migrated copy keeps both ids and points at Target while
 * the input keeps Source, and migrating again returns an equal record. An unrelated relay host,
 * Source with a query suffix, a short host id and a non-hex tenant id must each throw IOException.
 * Any failed check throws; the outer catch prints it and returns 1, otherwise 0.
 */
using System;
using System.IO;
namespace CybeRen.Pilot;

/// <summary>
///     Small fail-closed checks for the pairing conversion. It verifies that login identities and the stored old
///     rollback base do not change when the new endpoint is attempted.
/// </summary>
public static class EndpointMigrationTests
{
    public static int Run()
    {
        try
        {
            var old = new Registration(new string('a', 32), new string('b', 32),
                EndpointMigration.Source);
            var migrated = EndpointMigration.ForTarget(old);
            if (migrated.HostId != old.HostId || migrated.TenantId != old.TenantId
                || migrated.Endpoint != EndpointMigration.Target || old.Endpoint != EndpointMigration.Source)
            {
                throw new Exception("Migration changed identity or rollback source");
            }
            // Records compare by value, so an equal copy passes even though a new instance is
            // returned.
            if (EndpointMigration.ForTarget(migrated) != migrated)
            {
                throw new Exception("Migration not idempotent");
            }
            foreach (var bad in new[]
                     {
                         old with
                         {
                             Endpoint = "https://attacker.servicebus.windows.net/usb-product-control-test"
                         },
                         old with
                         {
                             Endpoint = EndpointMigration.Source + "?redirect=1"
                         },
                         old with
                         {
                             HostId = "invalid"
                         },
                         old with
                         {
                             TenantId = new string('z', 32)
                         }
                     })
            {
                try
                {
                    EndpointMigration.ForTarget(bad);
                    // This plain Exception is not an IOException, so it escapes the inner catch
                    // and the outer catch reports the failure.
                    throw new Exception("Unapproved migration accepted");
                }
                catch (IOException)
                {
                }
            }
            Console.WriteLine("PASS 6 endpoint migration assertions: identity, rollback, idempotence, exact origins and IDs");
            return 0;
        }
        catch (Exception ex)
        {
            Console.WriteLine("FAIL endpoint migration: " + ex.Message);
            return 1;
        }
    }
}
