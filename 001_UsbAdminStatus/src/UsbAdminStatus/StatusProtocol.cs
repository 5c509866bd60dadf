/*
 * Checks, verifies and displays signed host status reports. Shape enforces field formats,
 * Canonical joins the checked fields with newlines into the text that is signed, and Verify checks
 * scope, the report time, the certificate dates and an RSA-PSS SHA-256 signature over that text.
 * Newer decides whether an incoming report replaces a stored receipt. View turns a stored receipt
 * into the state shown, falling back to "unconfirmed" or "stale".
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
namespace UsbAdminStatus;
public sealed record StatusReceipt351(StatusReport351 Report,string CertificateSHA256,DateTimeOffset ReceivedAt);
public sealed record StatusView351(string HostId,string State,DateTimeOffset? CheckedAt=null,string?Version=null);
public static class StatusPolicy351{
public const string Action="NORNEVEL/AdminStatus/1";
public static bool IsValidId(string? id)=>id!=null&&Regex.IsMatch(id,@"\A[0-9a-f]{32}\z");
/// <summary>
/// Version must match 0.x.y and be at least 0.4.118, so "0.4.117" is rejected and "0.5.0" passes.
/// </summary>
public static void Shape(StatusReport351 r){if(!IsValidId(r.TenantId)||!IsValidId(r.HostId)||!IsValidId(r.Nonce)||r.State is not("installed"or"not_installed"or"stopped"or"mismatch"or"error")||!Regex.IsMatch(r.Version??"",@"\A0\.[0-9]{1,5}\.[0-9]{1,5}\z")||!Version.TryParse(r.Version,out var v)||v<new Version(0,4,118)||r.Signature==null||r.Signature.Length>1024)throw new IOException("Invalid status report.");}
public static string Canonical(StatusReport351 r){Shape(r);string[] f={Action,r.TenantId,r.HostId,r.State,r.Version,r.TimeUnixMs.ToString(CultureInfo.InvariantCulture),r.Nonce};return string.Join("\n",f);}
/// <summary>
/// Returns uppercase hex; Newer and View compare it with plain string equality.
/// </summary>
public static string Hash(string cert)=>Convert.ToHexString(SHA256.HashData(Convert.FromBase64String(cert)));
/// <summary>
/// The report time must fall within one minute either side of now, and the key must be RSA with at
/// least 2048 bits.
/// </summary>
public static void Verify(StatusReport351 r,string tenant,string host,string certificate,DateTimeOffset now){Shape(r);if(r.TenantId!=tenant||r.HostId!=host||r.TimeUnixMs<now.AddMinutes(-1).ToUnixTimeMilliseconds()||r.TimeUnixMs>now.AddMinutes(1).ToUnixTimeMilliseconds())throw new IOException("Status scope or time not confirmed.");using var c=X509CertificateLoader.LoadCertificate(Convert.FromBase64String(certificate));using var key=c.GetRSAPublicKey();if(c.NotBefore.ToUniversalTime()>now.UtcDateTime||c.NotAfter.ToUniversalTime()<=now.UtcDateTime||key==null||key.KeySize<2048||!key.VerifyData(Encoding.UTF8.GetBytes(Canonical(r)),Convert.FromBase64String(r.Signature),HashAlgorithmName.SHA256,RSASignaturePadding.Pss))throw new IOException("Status identity not confirmed.");}
/// <summary>
/// A different certificate hash always counts as newer; with the same certificate an equal
/// timestamp does not.
/// </summary>
public static bool Newer(StatusReceipt351?old,StatusReport351 next,string hash)=>old==null||old.CertificateSHA256!=hash||next.TimeUnixMs>old.Report.TimeUnixMs;
/// <summary>
/// A receipt dated more than five seconds ahead, or a receipt or report older than three minutes,
/// shows as stale.
/// </summary>
public static StatusView351 View(string tenant,string host,string cert,StatusReceipt351?receipt,DateTimeOffset now){if(receipt==null||receipt.Report.TenantId!=tenant||receipt.Report.HostId!=host||receipt.CertificateSHA256!=Hash(cert))return new StatusView351(host,"unconfirmed");var r=receipt.Report;if(receipt.ReceivedAt>now.AddSeconds(5)||receipt.ReceivedAt<now.AddMinutes(-3)||r.TimeUnixMs<now.AddMinutes(-3).ToUnixTimeMilliseconds())return new StatusView351(host,"stale",receipt.ReceivedAt,r.Version);return new StatusView351(host,r.State,receipt.ReceivedAt,r.Version);}
}
