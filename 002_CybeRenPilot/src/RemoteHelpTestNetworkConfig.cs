/*
 * Immutable record of address, port and required expiry, with an optional relay endpoint.
 */
using System;

namespace CybeRen.Pilot;

public sealed record RemoteHelpTestNetworkConfig(
    string Address,
    int Port,
    DateTimeOffset ExpiresAt,
    string RelayEndpoint = "");
