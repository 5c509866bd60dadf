/*
 * Records for a signed client update: release payload fields, a payload-and-signature envelope,
 * and an offer pairing a release with envelope text.
 */
using System;

namespace CybeRen.Pilot
{
public sealed record ClientUpdatePayload279(string Product,string Channel,string Version,
    string Url,long Bytes,string SHA256,string LicenseSHA256,DateTimeOffset PublishedAt,
    DateTimeOffset ExpiresAt);
public sealed record ClientUpdateEnvelope279(string Payload,string Signature);
public sealed record ClientUpdateOffer279(ClientUpdatePayload279 Release,string Envelope);
}
