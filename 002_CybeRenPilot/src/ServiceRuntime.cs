/*
 * Runs the background service in one of two roles, broker or agent, chosen by the constructor
 * flag. The constructor checks the data and settings paths, loads the machine settings and builds
 * that role's objects. Run then serves one framed request per connection on a single-instance
 * local named pipe. Actions starting with "remote-" go to RemoteControl and all others go to
 * Handle. In agent role a second pipe bridges owner-approved remote sessions over TLS. In broker
 * role MaintainBroker keeps the relay alive and updates brokerStatus, which the status action
 * reads.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Security.AccessControl;
using System.IO.Pipes;

namespace CybeRen.Pilot;

public sealed class ServiceRuntime : IAsyncDisposable
{
    private readonly bool broker;
    private readonly PrivateFiles files;
    private readonly MachineSettings settings;
    private readonly PilotClient client;
    private readonly PilotAgent agent;
    private readonly IRemoteHelpServiceBackend remoteBackend;
    /// <summary>
    /// Stays null until a provision exists: it is loaded in the constructor or created by the
    /// "provision" action.
    /// </summary>
    private BrokerEngine? engine;
    /// <summary>
    /// Owned by MaintainBroker, which replaces it whenever it is unhealthy or has failed.
    /// </summary>
    private BrokerTransport? relay;
    /// <summary>
    /// Captured in Run so a later "provision" request can start MaintainBroker for the service's
    /// lifetime instead of the request's 35-second token.
    /// </summary>
    private CancellationToken serviceToken;
    /// <summary>
    /// 0 until the first DisposeAsync; the Interlocked swap turns every later call into a no-op.
    /// </summary>
    private int disposeState;
    private string brokerStatus = "Bereit zur Einrichtung";
    public ServiceRuntime(bool broker)
    {
        // Refuses to start unless the process identity is LocalSystem.
        if (!WindowsIdentity.GetCurrent().IsSystem)
            throw new UnauthorizedAccessException("Hintergrundbetrieb benötigt den installierten Windows-Dienst.");
        this.broker = broker;
        // The two named modes only check the paths through their own helpers. Regular mode
        // requires the data directory through RegularDirectory and rejects a settings file that is
        // a reparse point, so settings come from the file itself and not from a link target.
        if (ServiceAcceptance43.Active)
        {
            ServiceAcceptance43.RequirePath(ServicePaths.Data);
            ServiceAcceptance43.RequirePath(ServicePaths.Settings);
        }
        else if (ProductServiceTest40.Active)
        {
            ProductServiceTest40.RequireTestPath(ServicePaths.Data);
            ProductServiceTest40.RequireTestPath(ServicePaths.Settings);
        }
        else
        {
            ServicePaths.RegularDirectory(ServicePaths.Data);
            if ((File.GetAttributes(ServicePaths.Settings) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Einrichtung nicht eindeutig.");
        }
        settings = Wire.Parse<MachineSettings>(File.ReadAllText(ServicePaths.Settings));
        // Constructing a SecurityIdentifier validates the OwnerSid format, so a malformed value
        // fails at startup rather than at the first owner comparison.
        _ = new SecurityIdentifier(settings.OwnerSid);
        // Each role keeps its private files in its own subdirectory, for example Data\Broker or
        // Data\Agent.
        files = new(Path.Combine(ServicePaths.Data, broker ? "Broker" : "Agent"));
        if (!broker)
        {
            // These two modes return early. The first builds a client but no agent, and the second
            // builds only a backend. Run and DisposeAsync reach the null fields only through null
            // checks.
            if (ServiceAcceptance43.Active)
            {
                client = new(files);
                remoteBackend = new PilotRemoteHelpServiceBackend(client);
                return;
            }
            if (ProductServiceTest40.Active)
            {
                remoteBackend = new ProductServiceBackend40(files);
                return;
            }
            client = new(files); agent = new(client);
            remoteBackend = new PilotRemoteHelpServiceBackend(client);
        }
        else if (files.Exists("provision"))
        {
            // A saved state file takes precedence over the state embedded in the provision, so the
            // broker resumes from its last saved state. The callback persists each new state to
            // "state".
            var provision = files.Read<BrokerProvision>("provision");
            engine = new(files.Exists("state") ? files.Read<BrokerState>("state") : provision.State, s => files.Save("state", s), null);
        }
    }
    public async Task Run(CancellationToken ct)
    {
        // The linked source lets the acceptance deadline and the finally block cancel everything
        // started with ct, including the background tasks.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
        if (ServiceAcceptance43.Active)
            linked.CancelAfter(ServiceAcceptance43.Selection.Until - DateTimeOffset.UtcNow);
        ct = linked.Token; serviceToken = ct;
        if (ServiceAcceptance43.Active)
            await ServiceAcceptance43.PrepareClient(client, ct);
        agent?.Start();
        var presence = ServiceAcceptance43.Active
            ? ServiceAcceptance43.Presence(client, ct) : null;
        // The remote desktop pipe runs only in agent role. Its task is watched in the loop below,
        // so an unexpected end stops the service.
        var remotePipe = broker ? null : RunRemoteDesktopPipe(ct);
        if (broker && files.Exists("provision") && engine is not null) _ = MaintainBroker(ct);
        var acl = new PipeSecurity();
        // Protection without inherited rules means only the rules added here apply. The deny rule
        // for NetworkSid refuses callers connecting from another machine.
        acl.SetAccessRuleProtection(true, false);
        acl.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.NetworkSid, null), PipeAccessRights.FullControl, AccessControlType.Deny));
        foreach (var sid in new[] { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid })
            acl.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(sid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
        // Only the agent pipe admits any authenticated user, and Handle then decides per caller;
        // the broker pipe stays limited to SYSTEM and Administrators.
        if (!broker)
            acl.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
        // One server instance plus FirstPipeInstance makes creation fail if the name is already
        // taken, and requests are served strictly one at a time.
        using var pipe = NamedPipeServerStreamAcl.Create(ServicePaths.Pipe(broker), PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.FirstPipeInstance, 65536, 65536, acl);
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var connection = pipe.WaitForConnectionAsync(ct);
                if (remotePipe is not null)
                {
                    // If the remote pipe task ends first, awaiting it rethrows its exception. If
                    // it ended through cancellation, ThrowIfCancellationRequested stops the loop.
                    // Otherwise the end is treated as a failure.
                    var endedFirst = await Task.WhenAny(connection, remotePipe);
                    if (endedFirst == remotePipe)
                    { await remotePipe; ct.ThrowIfCancellationRequested(); throw new IOException("Fernzugriff-Dienstkanal unerwartet beendet."); }
                }
                await connection;
                using var operation = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // Reading, handling and replying together share a 35-second budget per request.
                operation.CancelAfter(TimeSpan.FromSeconds(35));
                try
                {
                    bool control = false, admin = false;
                    // Impersonates the pipe client to read its token. Control goes to
                    // administrators or the configured owner SID, and admin is kept separately for
                    // broker actions and renew-now.
                    pipe.RunAsClient(() => { using var identity = WindowsIdentity.GetCurrent(); var principal = new WindowsPrincipal(identity); admin = principal.IsInRole(WindowsBuiltInRole.Administrator); control = admin || identity.User?.Value == settings.OwnerSid; });
                    var request = Wire.Parse<LocalRequest>(await Frames.Read(pipe, operation.Token));
                    // In agent role, remote actions skip Handle's control checks; RemoteControl
                    // checks ownership itself from the pipe caller.
                    object value = !broker && request.Action.StartsWith("remote-", StringComparison.Ordinal)
                        ? await RemoteControl(request, RemoteHelpLocalPipe.Caller(pipe), operation.Token)
                        : await Handle(request, control, admin, operation.Token);
                    await PipeProtocol.SendReply(pipe, new(true, Wire.Serialize(value), ""), operation.Token);
                }
                catch (Exception exception)
                {
                    // The error reply carries only the message. If the client has already gone,
                    // the send failure is swallowed so the loop keeps serving.
                    try { await PipeProtocol.SendReply(pipe, new(false, "", exception.Message), operation.Token); } catch { }
                }
                finally { RemoteHelpLocalPipe.Disconnect(pipe); }
            }
        }
        finally
        {
            // Cancels first so the presence and remote pipe tasks stop before they are awaited.
            // Only cancellation exceptions are swallowed; other failures propagate after disposal.
            linked.Cancel();
            if (presence is not null) try { await presence; } catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
            try
            {
                if (remotePipe is not null) try { await remotePipe; } catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
            }
            finally
            {
                // Sits in the inner finally so disposal still happens when awaiting the remote
                // pipe task throws.
                await DisposeAsync();
                if (ServiceAcceptance43.Active) ServiceAcceptance43.Record("service-ended", new { RemoteTaskAwaited = true, Disposed = true });
            }
            if (ProductServiceTest40.Active) ProductServiceTest40.Save("service-runtime-ended.json", new { RemoteTaskAwaited = true, Disposed = true, Pid = Environment.ProcessId });
        }
    }
    /// <summary>
    /// Checks roughly every 10 seconds and rebuilds an unhealthy relay with the key read again from
    /// the provision file. After any other failure it drops the relay, reports the reconnecting
    /// status and retries after the same delay.
    /// </summary>
    private async Task MaintainBroker(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                if (relay is not null && !relay.Healthy) { await relay.DisposeAsync(); relay = null; }
                if (relay is null)
                {
                    relay = new(engine!, files.Read<BrokerProvision>("provision").Key);
                    await relay.Start();
                    brokerStatus = "Testverwaltung verbunden · Hintergrunddienst aktiv";
                }
                brokerStatus = relay.Online ? "Testverwaltung verbunden · Hintergrunddienst aktiv" : "Azure wird automatisch wieder verbunden";
                await Task.Delay(TimeSpan.FromSeconds(10), ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch
            {
                if (relay is not null) await relay.DisposeAsync();
                relay = null; brokerStatus = "Azure wird automatisch wieder verbunden";
                await Task.Delay(TimeSpan.FromSeconds(10), ct);
            }
        }
    }
    /// <summary>
    /// Checks run in a fixed order. The named modes reject every non-remote action, and status is
    /// open to any caller the pipe admitted, with control passed to Snapshot. Every other action
    /// needs control, and broker actions also need admin.
    /// </summary>
    private async Task<object> Handle(LocalRequest request, bool control, bool admin, CancellationToken ct)
    {
        if (ServiceAcceptance43.Active || ProductServiceTest40.Active)
            throw new IOException("Isolated remote-service acceptance permits only remote actions.");
        if (request.Action == "status")
            return broker ? new { Status = brokerStatus, Hosts = engine?.Export().Hosts.Count ?? 0 } : agent.Snapshot(control);
        if (!control) throw new UnauthorizedAccessException("Zum Koppeln und Steuern ist der Einrichter oder ein Administrator erforderlich.");
        if (broker)
        {
            if (!admin) throw new UnauthorizedAccessException("Betreiberverwaltung benötigt Administratorrechte.");
            if (request.Action == "provision")
            {
                // An existing provision is never overwritten. The key must decode to at least 32
                // bytes; for example, 44 base64 characters encoding 32 bytes pass. Invalid base64
                // throws and becomes an error reply.
                if (engine is not null || files.Exists("provision")) throw new IOException("Vorhandene Betreiberverwaltung wird nicht überschrieben.");
                var input = Wire.Parse<BrokerProvision>(request.Payload);
                if (Convert.FromBase64String(input.Key).Length < 32) throw new IOException("Begrenzter Azure-Zugang ungültig.");
                files.Save("provision", input);
                engine = new BrokerEngine(input.State, s => files.Save("state", s), null);
                // Uses serviceToken because the request token is cancelled after 35 seconds, which
                // would stop the relay loop.
                _ = MaintainBroker(serviceToken);
                return new { Message = "Betreiberverwaltung übernommen" };
            }
            if (request.Action == "bootstrap") return engine?.Bootstrap("USB-Testkonto") ?? throw new IOException("Betreiberverwaltung zuerst einrichten.");
            throw new IOException("Unbekannte Betreiberaktion.");
        }
        // Checked before the switch and answered without touching the agent.
        if (request.Action == "pair-proof65") return Notebook91.Proof(client);
        switch (request.Action)
        {
            case "reset-pairing": await agent.ResetPairing(ct); return agent.Snapshot(control);
            case "enroll": { var i = Wire.Parse<PairInput>(request.Payload); await client.Enroll(i.Code, i.Name, ct); return agent.Snapshot(control); }
            case "invite": return await client.Call<InviteResponse>("invite", new { }, ct);
            case "share": return await client.Call<object>("share", Wire.Parse<ShareRequest>(request.Payload), ct);
            case "unshare-unavailable": await agent.UnshareUnavailable86(Wire.Parse<string>(request.Payload), ct); return agent.Snapshot(control);
            case "exclusive-check": await agent.CompleteExclusive86(Wire.Parse<string>(request.Payload), false, ct); return agent.Snapshot(control);
            case "exclusive-cancel": await agent.CompleteExclusive86(Wire.Parse<string>(request.Payload), true, ct); return agent.Snapshot(control);
            case "share-exclusive": await agent.ShareExclusive86(Wire.Parse<ExclusiveShareRequest86>(request.Payload), ct); return agent.Snapshot(control);
            case "connect": await agent.Connect(Wire.Parse<ConnectRequest>(request.Payload), ct); return new { Message = "Automatisches Verbinden gespeichert" };
            case "disconnect": await agent.Disconnect(Wire.Parse<ConnectRequest>(request.Payload), ct); return new { Message = "Automatisches Verbinden ausgeschaltet" };
            case "storage-endpoint": return agent.StorageEndpoint(Wire.Parse<string>(request.Payload));
            // Renewal additionally requires admin, so the owner alone cannot trigger it.
            case "renew-now": if (!admin) throw new UnauthorizedAccessException(); await client.Renew(ct); return agent.Snapshot(control);
            default: throw new IOException("Unbekannte Programmfunktion.");
        }
    }
    public async ValueTask DisposeAsync()
    {
        // Disposes the agent first, then the relay, backend and client. Null checks cover the
        // fields that a role or mode never created.
        if (Interlocked.Exchange(ref disposeState, 1) != 0) return;
        if (agent is not null) await agent.DisposeAsync();
        if (relay is not null) await relay.DisposeAsync();
        remoteBackend?.Dispose();
        client?.Dispose();
        if (ServiceAcceptance43.Active) ServiceAcceptance43.DeleteOwnIdentity(files);
    }

    /// <summary>
    /// The named modes use fixed pipe names; regular operation takes the name from the current
    /// upgrade profile.
    /// </summary>
    internal static string RemotePipe => ServiceAcceptance43.Active
        ? "NorneVel.Usb.ProductTest43.Image"
        : ProductServiceTest40.Active ? "NorneVel.Usb.ProductTest40.Image" : UpgradeProfile234.Current.RemotePipe;

    private async Task<object> RemoteControl(LocalRequest request, RemoteHelpLocalCaller caller, CancellationToken ct)
    {
        // Every remote action requires the caller to be the configured owner.
        RemoteHelpLocalPolicy.RequireOwner(caller, settings.OwnerSid);
        if (request.Action == "remote-context")
            return await RemoteHelpContextLoader.Load(
                remoteBackend.Registration,
                token => remoteBackend.Call<Board>("poll", new { }, token),
                token => remoteBackend.Call<RemoteHelpProductInfo>(
                    "remote-info", new { }, token),
                ct);
        if (request.Action == "remote-poll")
            return await remoteBackend.Call<Board>("poll", new { }, ct);
        if (request.Action == "remote-consent")
        {
            var consent = Wire.Parse<RemoteHelpLocalConsent>(request.Payload);
            return await remoteBackend.Call<object>(
                "remote-consent",
                new
                {
                    consent.SessionId, consent.Accepted, WindowsSessionId = caller.SessionId,
                    HostUserSid = caller.Sid
                }, ct);
        }
        // Only these listed actions are forwarded, with the payload passed on as raw JSON; any
        // other remote action is refused.
        if (request.Action is not ("remote-info" or "remote-incoming" or
            "remote-request" or "remote-status" or "remote-stop"))
            throw new IOException("Unzulässige Fernzugriff-Aktion.");
        return await remoteBackend.Call<object>(
            request.Action, Wire.Parse<System.Text.Json.JsonElement>(request.Payload), ct);
    }

    /// <summary>
    /// Serves one session at a time, and setup has a 30-second budget. The caller must be the
    /// owner, and the session id must be 32 hex digits in "N" format. The signed permit from
    /// remote-status is verified against the issuer key from remote-info at the current time. It
    /// must then match the registration, request and caller before the peer is looked up on the
    /// board.
    /// </summary>
    private async Task RunRemoteDesktopPipe(CancellationToken ct)
    {
        using var pipe = RemoteHelpLocalPipe.Create(RemotePipe, settings.OwnerSid);
        try
        {
            while (!ct.IsCancellationRequested)
            {
                await pipe.WaitForConnectionAsync(ct);
                try
                {
                    var caller = RemoteHelpLocalPipe.Caller(pipe);
                    RemoteHelpLocalPolicy.RequireOwner(caller, settings.OwnerSid);
                    using var operation = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    operation.CancelAfter(TimeSpan.FromSeconds(30));
                    var request = Wire.Parse<RemoteHelpPipeRequest>(
                        await Frames.Read(pipe, operation.Token));
                    if (!Guid.TryParseExact(request.SessionId, "N", out _))
                        throw new IOException("Ungültige Fernzugriff-Sitzung.");
                    var reg = remoteBackend.Registration
                        ?? throw new IOException("Rechner noch nicht gekoppelt.");
                    var info = await remoteBackend.Call<RemoteHelpProductInfo>(
                        "remote-info", new { }, operation.Token);
                    var queried = await remoteBackend.Call<RemoteHelpSignedPermit>(
                        "remote-status", request.SessionId, operation.Token);
                    var claims = RemoteHelpPermit.Verify(queried, info.IssuerPublicKey, DateTimeOffset.UtcNow);
                    RemoteHelpLocalPolicy.RequireBinding(claims, reg, request, caller);
                    var board = await remoteBackend.Call<Board>(
                        "poll", new { }, operation.Token);
                    var peerId = request.Host ? claims.ViewerId : claims.HostId;
                    // Single throws when the peer is missing or listed twice, which ends this
                    // connection.
                    var peer = board.Hosts.Single(x => x.Id == peerId);
                    using var data = await remoteBackend.RemoteData(
                        request.SessionId, operation.Token);
                    using var tls = await UsbTransport.TlsCertificate(
                        data, remoteBackend.Certificate, peer.Certificate,
                        request.Host, operation.Token);
                    using var bound = RemoteHelpPeerStream.FromTls(tls, false);
                    // With Host true, the local certificate must hash to HostCertificateSha256 and
                    // the remote one to ViewerCertificateSha256; the roles swap when Host is
                    // false. This ensures the TLS peers are the certificates the permit named.
                    if (bound.LocalHash != (request.Host ? claims.HostCertificateSha256 :
                            claims.ViewerCertificateSha256) ||
                        bound.RemoteHash != (request.Host ? claims.ViewerCertificateSha256 :
                            claims.HostCertificateSha256))
                        throw new IOException("Fernzugriff-Zertifikat inzwischen geändert.");
                    await PipeProtocol.SendReply(pipe, new(true,
                        Wire.Serialize(new RemoteHelpPipeBinding(
                            request.SessionId, request.Host,
                            bound.LocalHash, bound.RemoteHash)), ""), operation.Token);
                    // Bridges with the service token, not the 30-second operation token, so an
                    // established session is not cut off after setup.
                    await Frames.Bridge(pipe, tls, ct);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                { break; }
                catch (Exception exception)
                {
                    // Failures only drop the connection. They are logged just in the named modes,
                    // and the loop then waits for the next client.
                    if (ProductServiceTest40.Active)
                        File.AppendAllText(ProductServiceTest40.PathFor(
                            "remote-service-test-errors.txt"),
                            exception + Environment.NewLine);
                    if (ServiceAcceptance43.Active)
                        ServiceAcceptance43.Record("peer-error",
                            new { Type = exception.GetType().Name });
                }
                finally { RemoteHelpLocalPipe.Disconnect(pipe); }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
    }
    /// <summary>
    /// Payload of "remote-consent"; the caller-specific fields are added from the pipe connection.
    /// </summary>
    private sealed record RemoteHelpLocalConsent(string SessionId, bool Accepted);
}
