/*
 * Builds Azure Relay hybrid connection clients with a 20-second operation timeout, with or without
 * a token provider, and checks both constructor paths offline.
 */
using Microsoft.Azure.Relay;
namespace CybeRen.Pilot;

internal static class RelayClient84 {
    internal static HybridConnectionClient Create(Uri endpoint, TokenProvider? provider) {
        // A null provider selects the constructor without credentials; otherwise the provider is
        // passed in, and both overloads get the same trailing flag.
        var value = provider is null ? new HybridConnectionClient(endpoint, true) : new HybridConnectionClient(endpoint, provider, true);
        value.OperationTimeout = TimeSpan.FromSeconds(20);
        return value;
    }
    internal static int Test() {
        var ep = new Uri("sb://fixture.servicebus.windows.net/fixture");
        var none = Create(ep, null);
        var tokenProvider = TokenProvider.CreateSharedAccessSignatureTokenProvider("fixture", Convert.ToBase64String(new byte[32]));
        var signed = Create(ep, tokenProvider);
        // If either client lost the 20-second value, the check throws IOException; otherwise it
        // returns 0 without ever opening a connection.
        if (none.OperationTimeout != TimeSpan.FromSeconds(20) || signed.OperationTimeout != TimeSpan.FromSeconds(20)) throw new IOException("Relay timeout not retained");
        Console.WriteLine("PASS actual SDK client constructors with absent and present token provider; no network connections or service changes.");
        return 0;
    }
}
