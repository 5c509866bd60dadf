/*
 * Defines the JSON shapes exchanged for certificate renewal, lease reconciliation, agent state
 * snapshots and local action calls, plus an exception that carries an error code. Every record
 * property is pinned to an explicit camelCase wire name, so renaming a C# property leaves the JSON
 * unchanged, while changing a name string breaks compatibility with the other side. Optional
 * trailing parameters supply defaults, such as enabled connections in usb mode, when callers
 * construct records without those values.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace CybeRen.Pilot;

// Wire records; field names ride the wire verbatim as camelCase.
// property-naming-policy: allow-next-line
public sealed record RenewalRequest([property: JsonPropertyName("id")] string Id,
                                    [property: JsonPropertyName("certificate")] string Certificate,
                                    [property: JsonPropertyName("proof")] string Proof);

// property-naming-policy: allow-next-line
public sealed record RenewalReply([property: JsonPropertyName("id")] string Id,
                                  [property: JsonPropertyName("certificate")] string Certificate);

// property-naming-policy: allow-next-line
public sealed record ReconcileRequest([property: JsonPropertyName("leaseId")] string LeaseId,
                                      [property: JsonPropertyName("importAbsent")] bool ImportAbsent);

// property-naming-policy: allow-next-line
public sealed record DesiredConnection([property: JsonPropertyName("sourceId")] string SourceId,
                                       [property: JsonPropertyName("deviceId")] string DeviceId,
                                       [property: JsonPropertyName("enabled")] bool Enabled = true,
                                       [property: JsonPropertyName("mode")] string Mode = "usb");

// `Desired` is null when the field is absent.
// property-naming-policy: allow-next-line
public sealed record AgentSnapshot([property: JsonPropertyName("registration")] Registration Registration,
                                   [property: JsonPropertyName("board")] Board Board,
                                   [property: JsonPropertyName("localDevices")] List<DeviceReport> LocalDevices,
                                   [property: JsonPropertyName("status")] string Status,
                                   [property: JsonPropertyName("updated")] DateTimeOffset Updated,
                                   [property: JsonPropertyName("certificateExpires")] DateTimeOffset CertificateExpires,
                                   [property: JsonPropertyName("renewalStatus")] string RenewalStatus,
                                   [property: JsonPropertyName("canControl")] bool CanControl = false,
                                   [property: JsonPropertyName("desired")] List<DesiredConnection>? Desired = null,
                                   [property: JsonPropertyName("registrationRemoved")] bool RegistrationRemoved = false,
                                   [property: JsonPropertyName("pendingExclusive")] List<string>? PendingExclusive = null);

// property-naming-policy: allow-next-line
public sealed record LocalRequest([property: JsonPropertyName("action")] string Action,
                                  [property: JsonPropertyName("payload")] string Payload);

// property-naming-policy: allow-next-line
public sealed record LocalReply([property: JsonPropertyName("ok")] bool Ok,
                                [property: JsonPropertyName("payload")] string Payload,
                                [property: JsonPropertyName("error")] string Error = "");

/// <summary>
/// Exception that pairs a short code with a human-readable message, letting callers branch on Code
/// while Message keeps the descriptive text passed to the base Exception.
/// </summary>
public sealed class ApiError : Exception
{
    /// <summary>
    /// Both arguments are stored as given with no validation, so a null or empty code passes
    /// through unchanged.
    /// </summary>
    public ApiError(string code, string message) : base(message)
    {
        Code = code;
    }

    /// <summary>
    /// Get-only, so the code is fixed at construction and cannot be altered by handlers that catch
    /// and rethrow the same instance.
    /// </summary>
    public string Code { get; }
}
