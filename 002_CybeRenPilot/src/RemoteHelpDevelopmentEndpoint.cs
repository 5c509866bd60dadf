/*
 * Immutable records describing a development endpoint and a success-or-error reply.
 */
using System;

namespace CybeRen.Pilot;

public sealed record RemoteHelpDevelopmentEndpoint(
    int Port,
    string Address,
    string Certificate,
    string IssuerPublicKey,
    bool TestPaymentsOnly,
    bool TestRelay = false,
    DateTimeOffset? ExpiresAt = null,
    string RelayEndpoint = "");

/// <summary>
/// Error defaults to an empty string when omitted.
/// </summary>
public sealed record RemoteHelpDevelopmentReply(bool Ok, string Payload, string Error = "");
