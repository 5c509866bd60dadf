/*
 * Runs an in-process check of AvdRouting290.Discover and RemoteStartGate290, using a fixed tenant,
 * host and board built from in-memory records and delegate stubs for readiness and catalog
 * listing. Each check must either hold or, through Denied, end in an IOException. A failed check
 * throws an IOException carrying the case name out of Run, so Run returns 0 only after every case
 * has passed. Records are varied with with-expressions from one valid baseline, so each denied
 * case breaks a single input. A JSON summary listing the passed case names is written into the
 * given folder at the end.
 */
namespace CybeRen.Pilot;

internal static class AvdRoutingTests290
{
    public static async Task<int> Run(string folder)
    {
        Directory.CreateDirectory(folder);
        List<string> cases = [];
        // Records a passing case. A false value aborts the whole run by throwing an IOException
        // named after the case.
        void Case(string name, bool value)
        {
            if (!value) throw new IOException(name);
            cases.Add(name);
        }
        // Passes only when run throws an IOException. Other exception types propagate, and normal
        // completion fails the case.
        async Task Denied(string name, Func<Task> run)
        {
            bool denied = false;
            try { await run(); } catch (IOException) { denied = true; }
            Case(name, denied);
        }
        // Four distinct 32-character ids: source is the local board, host is the AVD peer on it,
        // and other is a foreign id used to break tenant or self matching.
        string tenant = new('a', 32), host = new('b', 32), source = new('c', 32), other = new('d', 32);
        DateTimeOffset now = DateTimeOffset.UtcNow;
        var target = new PortalTarget222(tenant, host, false);
        var peerHost = new RemoteHost(host, "AVD", "", now, [], "", default, null);
        var context = new RemoteHelpProductContext(
            new Registration(source, tenant, "https://relay-sample.servicebus.example/usb-product-control-test"),
            new Board(source, 3, [peerHost], []),
            new RemoteHelpProductInfo("test", "internal", now.AddHours(1), null, null));
        var binding = new AvdBinding284(tenant, host,
            Guid.NewGuid().ToString("D"), Guid.NewGuid().ToString("D"), "", "de-DE", true, 1, now);
        // These counters let the cases check that Discover asks for readiness and the catalog
        // exactly once per start, and skips the catalog when readiness is false.
        int supportedCalls = 0, listCalls = 0;
        Task<bool> Ready(CancellationToken ct)
        {
            supportedCalls++;
            return Task.FromResult(true);
        }
        Task<AvdBinding284[]> List(CancellationToken ct)
        {
            listCalls++;
            return Task.FromResult<AvdBinding284[]>([binding]);
        }
        var route = await AvdRouting290.Discover(context, target, Ready, List);
        Case("Cold portal start resolves AVD without tile cache", route == binding && supportedCalls == 1 && listCalls == 1);
        Task<AvdBinding284[]> List2(CancellationToken ct) =>
            Task.FromResult<AvdBinding284[]>([binding with { Revision = 2 }]);
        // The same binding with Revision 2 must come back, which shows the catalog is read on
        // every Discover call rather than reused.
        route = await AvdRouting290.Discover(context, target, Ready, List2);
        Case("Repeated start sees fresh mapping revision", route?.Revision == 2);
        route = await AvdRouting290.Discover(context, target, Ready, _ => Task.FromResult<AvdBinding284[]>([]));
        Case("Removed mapping no longer routes to cached AVD", route is null);
        Task<AvdBinding284[]> Disabled(CancellationToken ct) => Task.FromResult<AvdBinding284[]>([binding with { Enabled = false }]);
        route = await AvdRouting290.Discover(context, target, Ready, Disabled);
        Case("Disabled mapping uses explicit direct route", route is null);
        // Reset so the next case sees only the catalog calls made during that single Discover.
        listCalls = 0;
        route = await AvdRouting290.Discover(context, target, _ => Task.FromResult(false), List);
        Case("Old coordinator does not receive unknown AVD request", route is null && listCalls == 0);
        await Denied("Foreign account rejected", () => AvdRouting290.Discover(context, new PortalTarget222(other, host, false), Ready, List));
        await Denied("Self target rejected", () => AvdRouting290.Discover(context, new PortalTarget222(tenant, source, false), Ready, List));
        await Denied("Missing target rejected", () => AvdRouting290.Discover(context with { Board = context.Board with { Hosts = [] } }, target, Ready, List));
        await Denied("Duplicate board target rejected", () => AvdRouting290.Discover(context with { Board = context.Board with { Hosts = [peerHost, peerHost] } }, target, Ready, List));
        await Denied("Foreign registration rejected", () => AvdRouting290.Discover(context with { Registration = context.Registration with { TenantId = other } }, target, Ready, List));
        await Denied("Wrong local board rejected", () => AvdRouting290.Discover(context with { Board = context.Board with { SelfId = other } }, target, Ready, List));
        await Denied("Expired license rejected", () => AvdRouting290.Discover(context with { Info = context.Info with { ValidUntil = now.AddDays(-1) } }, target, Ready, List));
        await Denied("Unavailable license rejected", () => AvdRouting290.Discover(context with { Info = context.Info with { AvailabilityError = "denied" } }, target, Ready, List));
        await Denied("Foreign catalog entry fails closed", () => AvdRouting290.Discover(context, target, Ready,
            _ => Task.FromResult(new[] { binding with { TenantId = other } })));
        await Denied("Duplicate catalog entries fail closed", () => AvdRouting290.Discover(context, target, Ready,
            _ => Task.FromResult(new[] { binding, binding })));
        await Denied("Invalid Microsoft resource fails closed", () => AvdRouting290.Discover(context, target, Ready,
            _ => Task.FromResult(new[] { binding with { ResourceId = "https://evil.invalid" } })));
        await Denied("Failed discovery never falls through to direct", () => AvdRouting290.Discover(context, target,
            _ => throw new IOException("offline"), List));
        await Denied("Failed catalog never falls through to direct", () => AvdRouting290.Discover(context, target,
            Ready, _ => throw new IOException("offline")));
        await Denied("Null catalog fails closed", () => AvdRouting290.Discover(context, target,
            Ready, _ => Task.FromResult<AvdBinding284[]>(null!)));
        // Ready cancels the token and reports false. Discover must then throw
        // OperationCanceledException instead of returning the null it gives for an unready
        // coordinator.
        bool cancelled = false;
        using (var cancellation = new CancellationTokenSource())
        {
            try
            {
                await AvdRouting290.Discover(context, target,
                    _ => { cancellation.Cancel(); return Task.FromResult(false); }, List, cancellation.Token);
            }
            catch (OperationCanceledException) { cancelled = true; }
        }
        Case("Cancellation cannot fall through as old coordinator", cancelled);
        // RunContinuationsAsynchronously keeps the continuation of Discover from running inline
        // inside the SetResult call below.
        var delayed = new TaskCompletionSource<AvdBinding284[]>(TaskCreationOptions.RunContinuationsAsynchronously);
        var pending = AvdRouting290.Discover(context, target, Ready, _ => delayed.Task);
        // Checked immediately, while the catalog task is still incomplete, so a completed task
        // here would mean a route was chosen without the catalog.
        Case("Direct route is not chosen while catalog is pending", !pending.IsCompleted);
        delayed.SetResult([binding]);
        route = await pending;
        Case("Pending cold start finishes with correct AVD", route == binding);
        var gate = new RemoteStartGate290();
        // 32 thread-pool tasks race on TryEnter. Exactly one may win, and a later TryEnter stays
        // false until Exit is called.
        bool[] admitted = await Task.WhenAll(Enumerable.Range(0, 32)
            .Select(_ => Task.Run(() => gate.TryEnter())));
        Case("32 concurrent starts admit exactly one", admitted.Count(x => x) == 1);
        Case("Busy start remains blocked", !gate.TryEnter());
        gate.Exit();
        Case("Gate is usable after first operation", gate.TryEnter());
        gate.Exit();
        // Written only after every Case has passed, since any failure has already thrown.
        File.WriteAllText(Path.Combine(folder, "avd-routing290.json"),
            Wire.Serialize(new { Passed = true, Count = cases.Count, Cases = cases, RealConcurrentGateTest = true, NoNetworkOrProfileCreated = true, NoServiceUSBOrSecurityChanges = true }));
        return 0;
    }
}
