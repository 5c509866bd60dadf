/*
 * Immutable record holding a relay endpoint, listen and send keys, and an optional expiry.
 */
using System;

namespace CybeRen.Pilot;

public sealed record RemoteHelpInternetBootstrap(
    string RelayEndpoint,
    string ListenKey,
    string SendKey,
    DateTimeOffset? ExpiresAt = null,
    bool TokenOnly = false);
