/*
 * Defines the status report a paired host signs and posts.
 */
using System.Security.Cryptography;

namespace UsbAdminStatus;
public sealed record StatusReport351(string TenantId, string HostId, string State, string Version, long TimeUnixMs, string Nonce, string Signature = "");
