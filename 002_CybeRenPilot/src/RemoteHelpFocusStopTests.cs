/*
 * Runs an end-to-end self-test of remote help view freshness, acknowledgment encoding and session
 * stop behavior, with a host task and a viewer talking over a loopback TLS connection that both
 * sides authenticate. Freshness and wire-format checks run first. Exercise then runs twice: once
 * stopping the viewer gracefully and once dropping the transport. Any failed check throws
 * IOException. If every check passes, the results are written to a JSON file in the output
 * directory.
 */
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Threading.Channels;

namespace CybeRen.Pilot;

/// <summary>Executed over the real mutually authenticated TLS connection. Exercises the public host/viewer methods only: no state-machine bypass or production test seam.</summary>
public static class RemoteHelpFocusStopTests {
  /// <summary>
  /// Counts applied events and release calls with Interlocked, because the host applies input on
  /// its own task while the test polls these counts.
  /// </summary>
  sealed class Sink: IRemoteHelpInput { public int Events; public int Releases; public void Apply(RemoteHelpInput value) => Interlocked.Increment(ref Events); public void ReleaseAll() => Interlocked.Increment(ref Releases); }
  public static async Task<int> Run(string output) {
    Directory.CreateDirectory(output);
    var cases = new List<string>();
    // A failed check throws, so the first failure aborts Run; passing case names are collected for
    // the report.
    void Check(bool ok, string name) { if (!ok) throw new IOException("FAIL " + name); cases.Add(name); }
    // The revision is taken while viewing; after leaving and re-entering the view, that old
    // revision must no longer count as current.
    var fresh = new RemoteHelpViewFreshness(); fresh.SetViewing(true); var before = fresh.Snapshot().Revision; fresh.SetViewing(false);
    Check(!fresh.IsCurrent(before), "Background rejects old acknowledgment");
    fresh.SetViewing(true); Check(!fresh.IsCurrent(before) && fresh.IsCurrent(fresh.Snapshot().Revision), "Rapid return rejects prior generation");
    var id = Guid.NewGuid().ToString("N");
    var captureAck = RemoteHelpScreenWire.Encode(new RemoteHelpPacket("screen-current", id, ViewRevision: 3));
    // A capture acknowledgment must encode to exactly 29 bytes and decode back to revision 3.
    Check(captureAck.Length == 29 && RemoteHelpScreenWire.Decode(captureAck).ViewRevision == 3, "29-byte authenticated capture acknowledgment roundtrip");
    // Passes only when Decode throws IOException; other exceptions propagate, and a successful
    // decode fails the run.
    void Malformed(byte[] bytes) { try { RemoteHelpScreenWire.Decode(bytes); } catch (IOException) { cases.Add("Malformed acknowledgment rejected"); return; } throw new IOException("Malformed acknowledgment accepted"); }
    // One byte short.
    Malformed(captureAck[..^1]);
    // One byte too long.
    Malformed([.. captureAck, 1]);
    var changedRevision = (byte[])captureAck.Clone();
    // Zeroes the last eight of the 29 bytes (offsets 21 to 28); the altered packet must still be
    // rejected.
    Array.Clear(changedRevision, 21, 8);
    Malformed(changedRevision);
    // Creates new certificates, issuer key, listener and freshness tracker on each call, so the
    // two runs share no state.
    async Task<object> Exercise(bool graceful) {
      using var hostCert = RemoteHelpNetworkTests.Certificate("Static42Host");
      using var viewerCert = RemoteHelpNetworkTests.Certificate("Static42Viewer");
      // The random password is used only to round-trip each certificate through PFX export and
      // load.
      string password = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
      using var host = RemoteHelpNetworkTests.Load(Convert.ToBase64String(hostCert.Export(X509ContentType.Pfx, password)), password);
      using var viewer = RemoteHelpNetworkTests.Load(Convert.ToBase64String(viewerCert.Export(X509ContentType.Pfx, password)), password);
      using var issuer = ECDsa.Create(ECCurve.NamedCurves.nistP256);
      string pub = Convert.ToBase64String(issuer.ExportSubjectPublicKeyInfo());
      string id = Guid.NewGuid().ToString("N"), tenant = Guid.NewGuid().ToString("N"), hid = Guid.NewGuid().ToString("N"), vid = Guid.NewGuid().ToString("N");
      // The 14-second limit bounds every wait in the run, including accept and the TLS handshake.
      using var limit = new CancellationTokenSource(TimeSpan.FromSeconds(14));
      using var viewerStop = new CancellationTokenSource();
      // Host and viewer both call this concurrently, so the lock serializes use of the single
      // ECDsa issuer key. The claims bind both certificates' SHA-256 hashes, the current session
      // and the current user.
      Task<RemoteHelpSignedPermit> MintPermit(CancellationToken ct) { ct.ThrowIfCancellationRequested(); lock (issuer) { var now = DateTimeOffset.UtcNow; return Task.FromResult(RemoteHelpPermit.Sign(new RemoteHelpPermitClaims(1, tenant, id, hid, vid, Convert.ToHexString(SHA256.HashData(host.RawData)), Convert.ToHexString(SHA256.HashData(viewer.RawData)), Process.GetCurrentProcess().SessionId, WindowsIdentity.GetCurrent().User!.Value, 2, now, now.AddSeconds(20), now.AddHours(1)), issuer)); } }
      int captures = 0;
      // Each capture is a uniform 320x180 image, so the screen never changes between frames.
      Bitmap Capture() { Interlocked.Increment(ref captures); var image = new Bitmap(320, 180); using var graphics = Graphics.FromImage(image); graphics.Clear(Color.SteelBlue); return image; }
      // Port 0 lets the OS choose a free port, which the viewer later reads from LocalEndpoint.
      var listener = new TcpListener(IPAddress.Loopback, 0); listener.Start();
      var sink = new Sink(); Exception? hostError = null; int frames = 0; bool viewing = true; long confirmed = 0;
      var fresh = new RemoteHelpViewFreshness(); fresh.SetViewing(true);
      double elapsed = 0;
      var hostTask = Task.Run(async () => {
        using var tcp = await listener.AcceptTcpClientAsync(limit.Token);
        using var tls = await UsbTransport.TlsCertificate(tcp.GetStream(), host, Convert.ToBase64String(viewer.RawData), true, limit.Token);
        // The host's exception is stored instead of thrown, so the abrupt case can inspect it.
        try { await RemoteHelpConnection.Host(tls, MintPermit, pub, (_, _) => Task.FromResult(true), Capture, sink, limit.Token); } catch (Exception error) { hostError = error; }
      });
      // The finally block cancels the limit, stops the listener and awaits the host task while
      // ignoring its errors, so neither run leaves the host running.
      try {
        Task viewingTask;
        // Polls every 15 ms. If the viewer task has already ended, it is awaited so its exception
        // surfaces instead of the loop waiting for the timeout.
        async Task WaitDone(Func<bool> done) {
          while (!done()) {
            limit.Token.ThrowIfCancellationRequested();
            if (viewingTask.IsCompleted) await viewingTask;
            await Task.Delay(15, limit.Token);
          }
        }
        using var tcp = new TcpClient(); await tcp.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port, limit.Token);
        using var tls = await UsbTransport.TlsCertificate(tcp.GetStream(), viewer, Convert.ToBase64String(host.RawData), false, limit.Token);
        var typed = Channel.CreateBounded<RemoteHelpInput>(32);
        // The frame callback disposes each image and counts it; the last callback records the
        // latest acknowledged revision.
        viewingTask = RemoteHelpConnection.Viewer(tls, MintPermit, pub, typed.Reader, _ => { _.Dispose(); Interlocked.Increment(ref frames); return Task.CompletedTask; }, viewerStop.Token, () => Volatile.Read(ref viewing), default, default, fresh, revision => Interlocked.Exchange(ref confirmed, revision));
        // Waits until the current revision is acknowledged and at least one frame has arrived.
        await WaitDone(() => Interlocked.Read(ref confirmed) == fresh.Snapshot().Revision && Volatile.Read(ref frames) > 0);
        if (graceful) {
          int staticFrames = Volatile.Read(ref frames);
          fresh.SetViewing(false); Volatile.Write(ref viewing, false);
          // During this 1.1-second background window, the static image must not produce new
          // frames.
          await Task.Delay(1100, limit.Token);
          Check(Volatile.Read(ref frames) == staticFrames, "Static background sends no redundant image");
          fresh.SetViewing(true); Volatile.Write(ref viewing, true);
          var watch = Stopwatch.StartNew(); long revision = fresh.Snapshot().Revision;
          await WaitDone(() => Interlocked.Read(ref confirmed) == revision);
          elapsed = watch.Elapsed.TotalMilliseconds;
          // After returning, the new revision must be confirmed in under 2000 ms with no extra
          // frame.
          Check(elapsed < 2000 && Volatile.Read(ref frames) == staticFrames, "Static return confirms within2seconds without another frame");
          // Queues five inputs; the channel capacity of 32 leaves room for all of them.
          foreach (var value in new RemoteHelpInput[] { new(1, "move", 30000, 30000, 0, 0), new(1, "down", 0, 0, 1, 0), new(1, "up", 0, 0, 1, 0), new(1, "key-down", 0, 0, 65, 0), new(1, "key-up", 0, 0, 65, 0) }) typed.Writer.TryWrite(value);
          await WaitDone(() => Volatile.Read(ref sink.Events) >= 5);
          // Cancelling the viewer token is the graceful stop; the host must then finish without
          // error and release input.
          viewerStop.Cancel();
          try { await viewingTask; } catch (OperationCanceledException) {}
          await hostTask.WaitAsync(limit.Token);
          Check(hostError is null && sink.Releases > 0, "Explicit viewer stop completes host normally and releases input");
        } else {
          // Disposing the viewer's TcpClient drops the transport abruptly; viewer errors are
          // tolerated only if IsExpected accepts them.
          tcp.Dispose();
          try { await viewingTask.WaitAsync(limit.Token); } catch (Exception bad) when (RemoteHelpNetworkRecovery.IsExpected(bad)) {}
          await hostTask.WaitAsync(limit.Token);
          Check(hostError is not null && RemoteHelpNetworkRecovery.EndMessage(hostError).Contains("unterbrochen"), "Abrupt transport loss remains an interruption");
        }
        return new { Graceful = graceful, Frames = frames, Captures = captures, ResumeMs = elapsed, HostError = hostError?.GetType().Name, InputEvents = sink.Events, InputReleases = sink.Releases };
      } finally { limit.Cancel(); listener.Stop(); try { await hostTask; } catch {} }
    }
    // The graceful run comes first; since failures throw, the report is written only when both
    // runs pass.
    var graceful = await Exercise(true); var abrupt = await Exercise(false);
    // Passed is a constant because this line is reached only after every check has succeeded.
    File.WriteAllText(Path.Combine(output, "focus-stop-result42.json"), Wire.Serialize(new { Passed = true, Cases = cases, Normal = graceful, Abrupt = abrupt, RealTls = true, NativeScreenOrInput = false }));
    Console.WriteLine($"PASS {cases.Count} focus/static-image/graceful-stop/abrupt-loss checks over real local peer TLS.");
    return 0;
  }
}
