/*
 * Shared JSON, hashing and random-secret helpers, plus the newline-joined text that a signed
 * request's fields are reduced to.
 */
using System.Security.Cryptography;
using System.Text.Json;
namespace CybeRen.Pilot;
public sealed record SignedRequest(string Action,string HostId,long Time,string Nonce,string Payload,string Signature);
public sealed record EnrollRequest(string Code,string Name,string Certificate,string Proof);
public static class Wire {public const string Endpoint="https://gateway.example/hub";public static readonly JsonSerializerOptions Json=new(){PropertyNameCaseInsensitive=true};
 public static string Serialize<T>(T value)=>JsonSerializer.Serialize(value,Json);
 /// <summary>
 /// A JSON "null" deserializes to null and is rejected here.
 /// </summary>
 public static T Parse<T>(string value){var result=JsonSerializer.Deserialize<T>(value,Json);if(result==null) throw new InvalidDataException("Unvollständige Antwort.");return result;}
 /// <summary>
 /// Produces 64 uppercase hex characters from the UTF-8 SHA-256 digest.
 /// </summary>
 public static string Hash(string value)=>Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(value)));
 /// <summary>
 /// 20 random bytes give a 40-character hex string.
 /// </summary>
 public static string Secret()=>Convert.ToHexString(RandomNumberGenerator.GetBytes(20));
 /// <summary>
 /// The payload enters only as its hash, so the signed text has a fixed shape whatever the payload
 /// size.
 /// </summary>
 public static string Canonical(string action,string hostId,long time,string nonce,string payload)=>action+"\n"+hostId+"\n"+time+"\n"+nonce+"\n"+Hash(payload);}
