/*
 * Runs a self-checking test of the remote-help network recovery rules and writes the results to
 * the output folder. Read-only RPCs are expected to retry on DNS-style failures, even when those
 * failures are buried in a wrapped exception chain. Mutating RPCs and non-network errors are
 * expected to fail on the first attempt. Cancellation and deadlines are expected to stop retrying.
 * The test also checks UI failure handling and diagnostics, then runs a connected-peer scenario.
 * Any failed check throws at once, so the result file is only written when every check has passed.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Authentication;
using System.Text.Json;
using Microsoft.Azure.Relay;

namespace CybeRen.Pilot;
public static class RemoteHelpNetworkRecoveryTests
{
    /// <summary>
    /// Native socket error code used for every simulated DNS failure; the diagnostics check expects
    /// this same number back in the JSON.
    /// </summary>
    private const int NameResolutionFailure = 11001;
    private const string RemoteDiagnostics = "remote-help-diagnose.json";
    /// <summary>
    /// Returns 0 only after all checks pass; a failure surfaces as an exception instead of a
    /// non-zero code.
    /// </summary>
    public static async Task<int> Run(string output)
    {
        Directory.CreateDirectory(output); var passed = new List<string>();
        // Throws on the first false check, so later checks never run after a failure; passing
        // names are collected for the result file.
        void ok(bool value, string name) { if (!value) throw new Exception("FAIL " + name); passed.Add(name); Console.WriteLine("PASS " + name); }
        foreach (var rpc in new[] { "poll", "remote-incoming", "remote-status" })
        {
            var action = rpc; int calls = 0;
            // Fails twice, then succeeds, so exactly three calls prove that a read-only RPC
            // recovers on its third attempt.
            var value = await RemoteHelpNetworkRecovery.Call(action, (_) => { calls++; return calls >= 3 ? Task.FromResult(42) : Task.FromException<int>(new SocketException(NameResolutionFailure)); }, CancellationToken.None);
            ok(value == 42 && calls == 3, action + ": two DNS failures recover");
        }
        // The same DNS failure wrapped four levels deep must still be recognised as retryable.
        int nestedCalls = 0; var observedChain = await RemoteHelpNetworkRecovery.Call("remote-status", (_) => { nestedCalls++; return nestedCalls >= 3 ? Task.FromResult(42) : Task.FromException<int>(Outer(new SocketException(NameResolutionFailure))); }, CancellationToken.None);
        ok(observedChain == 42 && nestedCalls == 3, "Observed IO/Relay/WebSocket/IO/Socket chain recovers");
        // Each probe fails on every attempt; the expected end is an IOException wrapping the
        // original probe after exactly three calls, which bounds the attempts at three.
        foreach (var probe in new Exception[] { new SocketException(NameResolutionFailure), new HttpRequestException("synthetic", new SocketException(NameResolutionFailure)), new TimeoutException(), Outer(new SocketException(NameResolutionFailure)) })
        {
            int calls = 0;
            // The plain Exception is only reached if Call returns normally; it is not caught by
            // the IOException handler, so it fails the run.
            try { await RemoteHelpNetworkRecovery.Call<int>("remote-status", (_) => { calls++; throw probe; }, CancellationToken.None); throw new Exception("Failure swallowed"); }
            catch (IOException error) { ok(calls == 3 && error.InnerException == probe, (probe.GetType().Name) + ": bounded controlled end"); }
            ok(RemoteHelpNetworkRecovery.IsExpected(probe), (probe.GetType().Name) + ": UI catches original error");
        }
        // Mutating RPCs must surface a DNS failure as an IOException after one call, so a request
        // is not sent twice.
        foreach (var rpc in new[] { "remote-request", "remote-consent", "remote-stop", "remote-data" })
        {
            var action = rpc; int calls = 0;
            try { await RemoteHelpNetworkRecovery.Call<int>(action, (_) => { calls++; throw new SocketException(NameResolutionFailure); }, CancellationToken.None); throw new Exception("Mutation failure swallowed"); }
            catch (IOException) { ok(calls == 1, action + ": never replayed"); }
        }
        // Non-network failures must be rethrown as the same object after one call; the filter
        // rejects any wrapped or replaced exception.
        foreach (var probe in new Exception[] { new AuthenticationException("certificate"), new IOException("revoked"), new InvalidOperationException("bug"), new HttpRequestException("unauthorized") { Data = { ["StatusCode"] = HttpStatusCode.Unauthorized } } })
        {
            int calls = 0;
            try { await RemoteHelpNetworkRecovery.Call("remote-status", (_) => { calls++; return Task.FromException<int>(probe); }, CancellationToken.None); throw new Exception("Failure swallowed"); }
            catch (Exception error) when (error == probe) { ok(calls == 1, "No retry: " + probe.Message); }
        }
        using (var stop = new CancellationTokenSource())
        {
            // Cancelling during the first attempt must raise OperationCanceledException instead of
            // starting a second attempt.
            int calls = 0; var operation = RemoteHelpNetworkRecovery.Call<int>("remote-status", (_) => { calls++; stop.Cancel(); throw new SocketException(NameResolutionFailure); }, stop.Token);
            try { await operation; throw new Exception("Stop ignored"); }
            catch (OperationCanceledException) { ok(calls == 1, "Stop cancels retry"); }
        }
        // An 80 ms budget with only one call expected means the wait before a retry must outlast
        // the caller's deadline.
        using (var deadline = new CancellationTokenSource(80))
        {
            int calls = 0;
            try { await RemoteHelpNetworkRecovery.Call<int>("remote-status", (_) => { calls++; throw new SocketException(NameResolutionFailure); }, deadline.Token); throw new Exception("Deadline ignored"); }
            catch (OperationCanceledException) { ok(calls == 1, "Original deadline bounds recovery"); }
        }
        ok(!RemoteHelpNetworkRecovery.IsExpected(new InvalidOperationException()), "Programming errors remain visible");
        ok(!RemoteHelpNetworkRecovery.IsNetworkFailure(Outer(new AuthenticationException("synthetic auth"))), "Nested authentication never retried");
        ok(!RemoteHelpNetworkRecovery.IsNetworkFailure(Outer(new OperationCanceledException())), "Nested cancellation never retried");
        ok(!RemoteHelpNetworkRecovery.IsNetworkFailure(Outer(new InvalidOperationException())), "Nested unrelated bug never retried");
        ok(!RemoteHelpNetworkRecovery.IsNetworkFailure(new IOException("denied")), "Explicit denial never retried");
        // Counts how many times the UI end-session callback is invoked.
        int uiEnds = 0; Action<Exception> uiEnd = _ => uiEnds++;
        foreach (var uiFailure in new[] { new SocketException(NameResolutionFailure), new HttpRequestException("synthetic"), new TimeoutException(), Outer(new SocketException(NameResolutionFailure)) })
            ok(RemoteHelpNetworkRecovery.HandleUiFailure(uiFailure, uiEnd), "UI callback controlled: " + uiFailure.GetType().Name);
        // Four controlled failures must give exactly four callback invocations.
        ok(uiEnds == 4, "UI callback always ends faulty session");
        // An unrelated error must return false and leave the counter at 4, proving the callback
        // was not invoked.
        ok(!RemoteHelpNetworkRecovery.HandleUiFailure(new InvalidOperationException(), uiEnd) && uiEnds == 4, "UI boundary does not swallow unrelated errors");

        RemoteHelpDiagnostic.Save(output, "viewer", "synthetic", new IOException("do not log messages", new SocketException(NameResolutionFailure)));
        // Checks that the native socket code is recorded and that no top-level Message property is
        // written.
        using (var diagnostics = JsonDocument.Parse(File.ReadAllText(Path.Combine(output, RemoteDiagnostics)))) ok(diagnostics.RootElement.GetProperty("SocketErrors")[0].GetProperty("NativeCode").GetInt32() == NameResolutionFailure && !diagnostics.RootElement.TryGetProperty("Message", out _), "Socket code diagnosed without messages or access data");

        // Prints the failure before rethrowing, so the run still stops.
        try { await RemoteHelpNetworkTests.RecoveryAfterConnection(output); }
        catch (Exception error) { Console.WriteLine("Synthetic connected test: " + error); throw; }
        passed.Add("Real local peer TLS: DNS outage after images, same session recovers, input released");
        File.WriteAllText(Path.Combine(output, "network-recovery-result.json"), Wire.Serialize(new { Passed = true, Count = passed.Count, Cases = passed, ActualExternalNetwork = false, ActualNativeInput = false }));
        Console.WriteLine("PASS network recovery: " + passed.Count + " checks"); return 0;
    }
    /// <summary>
    /// Builds an IO → Relay → WebSocket → IO chain around the given exception, matching the chain
    /// observed in the connected scenario.
    /// </summary>
    internal static Exception Outer(Exception inner) => new IOException("synthetic outer", new RelayException("synthetic relay", new WebSocketException("synthetic websocket", new IOException("synthetic stream", inner))));
}
