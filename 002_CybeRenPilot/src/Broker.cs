/*
 * Frames carries UTF-8 text as messages with a 4-byte big-endian length prefix, capped at 200,000
 * bytes, and can copy two streams into each other. BrokerTransport listens on an Azure Relay
 * hybrid connection and serves two paths. An HTTP POST is read whole, parsed as an enrollment or a
 * signed request, and answered with the engine's result as JSON. A raw connection sends one framed
 * signed request: actions other than "data" go to the persistent control server. Data connections
 * are matched by lease id into a source and target pair in a dictionary guarded by a lock, then
 * bridged; Start must run before anything is accepted.
 */
using System.Buffers.Binary;
using System.Net;
using System.Text;
using Microsoft.Azure.Relay;

namespace CybeRen.Pilot;

public static class Frames
{
    /// <summary>
    /// Encodes the text before writing anything, so an oversized body throws without sending a
    /// partial frame; "ready" becomes 5 bytes with prefix 00 00 00 05.
    /// </summary>
    public static async Task Write(Stream stream, string text, CancellationToken ct)
    {
        var body = Encoding.UTF8.GetBytes(text);
        if (body.Length > 200_000) throw new IOException("Nachricht zu groß.");
        var prefix = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(prefix, body.Length);
        await stream.WriteAsync(prefix, ct).ConfigureAwait(false);
        await stream.WriteAsync(body, ct).ConfigureAwait(false);
        await stream.FlushAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Rejects any length outside 1..200,000, including zero and the negative values a prefix with
    /// its top bit set decodes to. ReadExactlyAsync throws if the stream ends partway through a
    /// frame.
    /// </summary>
    public static async Task<string> Read(Stream stream, CancellationToken ct)
    {
        var length = new byte[4];
        await stream.ReadExactlyAsync(length, ct).ConfigureAwait(false);
        var size = BinaryPrimitives.ReadInt32BigEndian(length);
        if (size is < 1 or > 200_000) throw new IOException("Nachrichtenformat ungültig.");
        var body = new byte[size];
        await stream.ReadExactlyAsync(body, ct).ConfigureAwait(false);
        return Encoding.UTF8.GetString(body);
    }

    /// <summary>
    /// Copies in both directions until either one finishes or faults, then cancels the other.
    /// Cancellation is swallowed, but any other copy exception reaches the caller.
    /// </summary>
    public static async Task Bridge(Stream a, Stream b, CancellationToken ct)
    {
        using var end = CancellationTokenSource.CreateLinkedTokenSource(ct);
        Task first;
        Task second;
        first = a.CopyToAsync(b, 65536, end.Token);
        second = b.CopyToAsync(a, 65536, end.Token);
        await Task.WhenAny(first, second).ConfigureAwait(false);
        end.Cancel();
        try { await Task.WhenAll(first, second).ConfigureAwait(false); }
        catch (OperationCanceledException) { }
    }
}

public sealed class BrokerTransport : IAsyncDisposable
{
    private readonly HybridConnectionListener listener;
    private readonly BrokerEngine engine;
    private readonly CancellationTokenSource stop = new();
    /// <summary>
    /// Caps concurrent raw connections at 32; Accept drops a 33rd at once rather than queueing it.
    /// </summary>
    private readonly SemaphoreSlim clients = new(32);
    /// <summary>
    /// Caps concurrent HTTP requests at 32; further requests get 429 without their body being read.
    /// </summary>
    private readonly SemaphoreSlim httpRequests = new(32);
    private readonly object gate = new();
    /// <summary>
    /// Keyed by lease id and touched only under gate, because both handlers of a pair and
    /// BridgePair change it.
    /// </summary>
    private readonly Dictionary<string, Pair> pairs = new();
    private Task? accepting;
    /// <summary>
    /// Reports true before Start and while accepting; it turns false only once the accept loop has
    /// faulted.
    /// </summary>
    public bool Healthy => accepting?.IsFaulted != true;
    public bool Online => listener.IsOnline;
    /// <summary>
    /// Ready completes once both sides have been sent "ready", and Done completes when the bridge
    /// ends or fails. Asynchronous continuations keep waiters from running inline on the thread
    /// that completes them.
    /// </summary>
    private sealed class Pair
    {
        public Stream? Source, Target;
        public bool Bridging;
        public TaskCompletionSource Ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public TaskCompletionSource Done = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }
    public BrokerTransport(BrokerEngine engine, string key)
    {
        this.engine = engine;
        listener = new(new Uri("https://relay-host.example/usb-product-control-test".Replace("https:", "sb:")), TokenProvider.CreateSharedAccessSignatureTokenProvider("product-listen-test", key), true);
        listener.RequestHandler = HandleHttp;
    }
    /// <summary>
    /// Opens the listener before starting the accept loop, so Accept never calls into a closed
    /// listener.
    /// </summary>
    public async Task Start()
    {
        await listener.OpenAsync(stop.Token).ConfigureAwait(false);
        accepting = Accept();
    }
    /// <summary>
    /// The entered flag makes sure the semaphore is released only if Wait(0) took a slot. Auth and
    /// replay errors map to 401, other ApiErrors to 400, and anything else to 503. The response is
    /// closed in every case.
    /// </summary>
    private async void HandleHttp(RelayedHttpListenerContext context)
    {
        var entered = false;
        try
        {
            if (!httpRequests.Wait(0))
            {
                context.Response.StatusCode = HttpStatusCode.TooManyRequests;
                return;
            }
            entered = true;
            if (context.Request.HttpMethod != "POST")
            {
                context.Response.StatusCode = HttpStatusCode.MethodNotAllowed;
                return;
            }
            // Reading and writing share one 20-second budget, which also ends when the transport
            // stops.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
            timeout.CancelAfter(TimeSpan.FromSeconds(20));
            using var data = new MemoryStream();
            var buffer = new byte[8192];
            int count;
            while ((count = await context.Request.InputStream.ReadAsync(buffer, timeout.Token).ConfigureAwait(false)) > 0)
            {
                // Checked before appending: with 196,000 bytes buffered, a further 8,192-byte read
                // makes 204,192 and is rejected.
                if (data.Length + count > 200_000) throw new ApiError("size", "Anfrage zu groß.");
                data.Write(buffer, 0, count);
            }
            var raw = Encoding.UTF8.GetString(data.ToArray());
            // A path ending in "/enroll" goes to Enroll; every other path is treated as a signed
            // request.
            object result = context.Request.Url!.AbsolutePath.EndsWith("/enroll", StringComparison.Ordinal) ? engine.Enroll(Wire.Parse<EnrollRequest>(raw)) : engine.Handle(Wire.Parse<SignedRequest>(raw));
            var answer = Encoding.UTF8.GetBytes(Wire.Serialize(result));
            context.Response.StatusCode = HttpStatusCode.OK;
            context.Response.Headers["Content-Type"] = "application/json; charset=utf-8";
            context.Response.Headers["Cache-Control"] = "no-store";
            await context.Response.OutputStream.WriteAsync(answer, timeout.Token).ConfigureAwait(false);
        }
        catch (ApiError error) { context.Response.StatusCode = error.Code is "auth" or "replay" ? HttpStatusCode.Unauthorized : HttpStatusCode.BadRequest; await ReplyError(context, error.Message); }
        catch { context.Response.StatusCode = HttpStatusCode.ServiceUnavailable; await ReplyError(context, "Testverwaltung momentan nicht verfügbar."); }
        finally
        {
            if (entered) httpRequests.Release();
            try { await context.Response.CloseAsync().ConfigureAwait(false); } catch { }
        }
    }
    private static async Task ReplyError(RelayedHttpListenerContext c, string message)
    {
        try { await c.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(Wire.Serialize(new { Error = message }))).ConfigureAwait(false); } catch { }
    }
    /// <summary>
    /// A null stream means the listener has closed. HandleData runs without being awaited and
    /// releases its slot itself. Exceptions are swallowed only while stopping, so any other fault
    /// leaves the task faulted and makes Healthy false.
    /// </summary>
    private async Task Accept()
    {
        try
        {
            while (!stop.IsCancellationRequested)
            {
                var stream = await listener.AcceptConnectionAsync().ConfigureAwait(false);
                if (stream is null) return;
                if (!await clients.WaitAsync(0, stop.Token))
                {
                    stream.Dispose();
                    continue;
                }
                _ = HandleData(stream);
            }
        }
        catch when (stop.IsCancellationRequested) { }
    }
    /// <summary>
    /// The 30-second timeout covers the first frame, the handshake and the wait for the other side.
    /// The Done wait is bound only to stop, so a running bridge has no time limit.
    /// </summary>
    private async Task HandleData(Stream stream)
    {
        string? leaseId = null;
        Pair? pair = null;
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
            timeout.CancelAfter(TimeSpan.FromSeconds(30));
            var request = Wire.Parse<SignedRequest>(await Frames.Read(stream, timeout.Token));
            // The control server takes over the stream; when it returns, the finally block
            // disposes the stream and frees the slot.
            if (request.Action != "data") { await PersistentControlServer.Run(stream, request, engine.Handle, stop.Token); return; }
            var lease = (Lease)engine.Handle(request);
            // Only leases in the connecting or connected state may open a data channel.
            if (lease.State is not ("Wird verbunden" or "Verbunden")) throw new IOException("Verbindungsstatus erlaubt keinen Datenkanal.");
            leaseId = lease.Id;
            var bridge = false;
            lock (gate)
            {
                if (!this.pairs.TryGetValue(leaseId, out pair))
                {
                    pair = new();
                    this.pairs.Add(leaseId, pair);
                }
                // The role comes from comparing HostId with the lease's SourceId; any other host
                // is taken as the target, and a second stream for a filled role throws.
                if (request.HostId == lease.SourceId)
                {
                    if (pair.Source is not null) throw new IOException("Quellkanal schon belegt.");
                    pair.Source = stream;
                }
                else
                {
                    if (pair.Target is not null) throw new IOException("Zielkanal schon belegt.");
                    pair.Target = stream;
                }
                // Setting Bridging under the lock means exactly one of the two handlers starts the
                // bridge.
                if (pair.Source is not null && pair.Target is not null && !pair.Bridging) { pair.Bridging = true; bridge = true; }
            }
            if (bridge)
            {
                // The handler that completed the pair sends "ready" to both streams, releases the
                // other handler's Ready wait and starts the bridge.
                await Frames.Write(pair.Source!, "ready", timeout.Token).ConfigureAwait(false);
                await Frames.Write(pair.Target!, "ready", timeout.Token).ConfigureAwait(false);
                pair.Ready.TrySetResult();
                _ = BridgePair(leaseId, pair);
            }
            await pair.Ready.Task.WaitAsync(timeout.Token).ConfigureAwait(false);
            await pair.Done.Task.WaitAsync(stop.Token).ConfigureAwait(false);
        }
        catch
        {
            if (leaseId is not null)
            {
                // Marks the lease uncertain, fails Ready so the other handler's wait throws too,
                // and completes Done so nothing stays blocked.
                engine.Uncertain(leaseId); pair?.Ready.TrySetException(new IOException("Gegenstelle nicht rechtzeitig verbunden.")); pair?.Done.TrySetResult();
            }
        }
        finally
        {
            // Removes the entry only if bridging never started or its ready handshake failed, and
            // the entry is still this pair. Once the bridge runs, BridgePair removes it.
            if (leaseId is not null && pair is not null && (!pair.Bridging || pair.Ready.Task.IsFaulted)) lock (gate) if (this.pairs.TryGetValue(leaseId, out var current) && ReferenceEquals(current, pair)) this.pairs.Remove(leaseId);
            // Releases the slot taken in Accept, whatever path the handler took.
            stream.Dispose(); clients.Release();
        }
    }
    /// <summary>
    /// However the bridge ends, it marks the lease uncertain, closes both streams, completes Done
    /// so both handlers return, and removes the entry.
    /// </summary>
    private async Task BridgePair(string id, Pair pair)
    {
        try { await Frames.Bridge(pair.Source!, pair.Target!, stop.Token).ConfigureAwait(false); }
        catch { }
        finally { engine.Uncertain(id); pair.Source?.Dispose(); pair.Target?.Dispose(); pair.Done.TrySetResult(); lock (gate) this.pairs.Remove(id); }
    }
    /// <summary>
    /// Cancels stop first so the accept loop and pending waits end, allows the listener 5 seconds
    /// to close, then closes every registered pair and completes its Done.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        stop.Cancel();
        try { await listener.CloseAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false); } catch { }
        lock (gate) foreach (var p in this.pairs.Values) { p.Source?.Dispose(); p.Target?.Dispose(); p.Done.TrySetResult(); }
        stop.Dispose();
    }
}
