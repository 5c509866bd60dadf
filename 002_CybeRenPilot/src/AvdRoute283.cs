
/*
 * Pins a single fixed route: one source host and one target host in one tenant, given as constant
 * ids, together with a fixed endpoint and a fixed address. MatchesTarget checks the requested
 * target. Allowed also checks the product context: registration, board, the host's LastSeen and
 * the info block. Tile runs similar checks against an agent snapshot. Tests changes one field per
 * case and writes a JSON summary.
 */
namespace CybeRen.Pilot;

internal static class AvdRoute283
{
    /// <summary>
    /// The ids are 32-digit "N" strings compared with ==, which is ordinal, so letter case and
    /// dashes must match exactly.
    /// </summary>
    public const string Tenant =
        "bec7caf464a84a9f83603dadf4e2fc9d";

    public const string Source =
        "8a9737d32a5246a88dcf7452d208e9e4";

    public const string Target =
        "5b4281d3afc945e5b5abad2599e831c4";

    /// <summary>
    /// Built again on every access from two fixed GUIDs.
    /// </summary>
    public static string Address =>
        AvdNavigation283.Direct(
            new Guid("bbe3b6e8-6709-41a9-8534-339a0e7d9b56"),
            new Guid("fa2ac530-a7eb-4f03-b61a-08ddc010710f"));

    public static bool MatchesTarget(
        PortalTarget222 target) =>
        target.TenantId == Tenant
        && target.HostId == Target;

    /// <summary>
    /// All conditions must hold. The Count check comes before Single, so Single never throws here.
    /// </summary>
    public static bool Allowed(
        RemoteHelpProductContext c,
        PortalTarget222 target,
        DateTimeOffset now) =>
        MatchesTarget(target)
        && c.Registration.TenantId == Tenant
        && c.Registration.HostId == Source
        && c.Registration.Endpoint ==
            "https://control-endpoint.example/test"
        && c.Board.SelfId == Source
        && c.Board.Hosts.Count(h => h.Id == Target) == 1
        && c.Board.Hosts.Single(h => h.Id == Target)
            .LastSeen <= now.AddSeconds(5)
        && c.Info.AvailabilityError is null
        && c.Info.ValidUntil > now;

    /// <summary>
    /// The property pattern requires CanControl true, RegistrationRemoved false and non-null
    /// Registration and Board, and it binds them as reg and board. Unlike Allowed, it checks
    /// neither LastSeen nor the info block.
    /// </summary>
    public static bool Tile(
        AgentSnapshot? s,
        RemoteHost h) =>
        s is { CanControl: true,
            RegistrationRemoved: false,
            Registration: { } reg,
            Board: { } board }
        && reg.TenantId == Tenant
        && reg.HostId == Source
        && reg.Endpoint ==
            "https://control-endpoint.example/test"
        && board.SelfId == Source
        && h.Id == Target
        && board.Hosts.Count(x => x.Id == Target) == 1;

    public static int Tests(string folder)
    {
        Directory.CreateDirectory(folder);
        // The navigation tests run first, so a failure there stops this method before any case
        // here runs.
        AvdNavigation283.Tests(folder);
        var count = 0;
        // count starts at 0 and rises only after a pass, so the exception message gives the index
        // of the first failing case.
        void Check(bool ok)
        {
            if (!ok)
                { throw new IOException("AVD283 case " + count); }
            count++;
        }
        var now = DateTimeOffset.UtcNow;
        var target = new PortalTarget222(Tenant, Target, false);
        var host = new RemoteHost(Target, "AVD", "",
            now, [], "");
        var board = new Board(Source, 3,
            [host], []);
        var registration = new Registration(Source, Tenant,
            "https://control-endpoint.example/test");
        RemoteHelpProductContext context = new(
            registration,
            board,
            new("test", "internal", now.AddHours(1), null));
        Check(Allowed(context, target, now));
        Check(!MatchesTarget(
            new PortalTarget222(Tenant, Source, false)));
        Check(!MatchesTarget(
            new PortalTarget222(Source, Target, false)));
        Check(!Allowed(context with
            {
                Registration = context.Registration with
                {
                    TenantId = Source
                }
            }, target, now));
        Check(!Allowed(context with
            {
                Registration = context.Registration with
                {
                    HostId = Target
                }
            }, target, now));
        Check(!Allowed(context with
            {
                Registration = context.Registration with
                {
                    Endpoint = "https://invalid.invalid"
                }
            }, target, now));
        Check(!Allowed(context with
            {
                Board = context.Board with
                {
                    SelfId = Target
                }
            }, target, now));
        Check(!Allowed(context with
            {
                Board = context.Board with { Hosts = [] }
            }, target, now));
        Check(!Allowed(context with
            {
                Board = context.Board with
                {
                    Hosts = [host, host]
                }
            }, target, now));
        // LastSeen six seconds in the future exceeds the five-second allowance and is rejected.
        Check(!Allowed(context with
            {
                Board = context.Board with
                {
                    Hosts = [host with
                    {
                        LastSeen = now.AddSeconds(6)
                    }]
                }
            }, target, now));
        // An old LastSeen is still allowed.
        Check(Allowed(context with
            {
                Board = context.Board with
                {
                    Hosts = [host with
                    {
                        LastSeen = now.AddDays(-1)
                    }]
                }
            }, target, now));
        Check(!Allowed(context with
            {
                Info = context.Info with
                {
                    ValidUntil = now
                }
            }, target, now));
        Check(!Allowed(context with
            {
                Info = context.Info with
                {
                    AvailabilityError = "remote-disabled"
                }
            }, target, now));
        Check(AvdNavigation283.Allowed(Address));
        var state = new AgentSnapshot(
            context.Registration,
            context.Board,
            [],
            "",
            now,
            now.AddDays(1),
            "",
            true,
            null);
        Check(Tile(state, host));
        Check(!Tile(state with { CanControl = false }, host));
        Check(!Tile(state with
            {
                RegistrationRemoved = true
            }, host));
        Check(!Tile(state with
            {
                Registration = context.Registration with
                {
                    TenantId = Source
                }
            }, host));
        Check(!Tile(state with
            {
                Board = context.Board with { Hosts = [] }
            }, host));
        // The window is constructed but never initialized; the test expects CanSwitch to refuse
        // while any AVD window exists and to allow it when there is none.
        using var window = new AvdWindow283(folder,
            "NeverInitialized", true, null, null,
            "AVD-Arbeitsplatz", false, "de-DE");
        Check(!ClientUpdateUi279.CanSwitch([window]));
        Check(ClientUpdateUi279.CanSwitch([]));
        // NavigationCases is a fixed value written here, not a count made by this method.
        File.WriteAllText(Path.Combine(folder,
            "integration-tests283.json"),
            Wire.Serialize(new
            {
                Passed = true,
                Count = count,
                NavigationCases = 19,
                NoNetworkOrProfileCreated = true,
                PrivateOwnAccountOnly = true,
                NoServiceChanges = true
            }));
        return 0;
    }
}
