// Small stand-in for the unavailable Microsoft.Azure.Relay package: shared access signatures (HMAC-SHA256) made and checked locally.
using System.Net;
using System.Security.Cryptography;
using System.Text;
namespace Microsoft.Azure.Relay;
public sealed class SecurityToken
{
 internal SecurityToken(string tokenString)=>TokenString=tokenString;
 public string TokenString{get;}
}
public sealed class TokenProvider
{
 const string Prefix="SharedAccessSignature ";
 readonly string? keyName,key,signature;
 TokenProvider(string? keyName,string? key,string? signature){this.keyName=keyName;this.key=key;this.signature=signature;}
 public static TokenProvider CreateSharedAccessSignatureTokenProvider(string keyName,string sharedAccessKey)=>new(keyName,sharedAccessKey,null);
 // Wraps a token that was already signed elsewhere; it is handed out unchanged.
 public static TokenProvider CreateSharedAccessSignatureTokenProvider(string sharedAccessSignature)=>new(null,null,sharedAccessSignature);
 public Task<SecurityToken> GetTokenAsync(string audience,TimeSpan validFor)
 {
  if(signature is not null)return Task.FromResult(new SecurityToken(signature));
  var resource=WebUtility.UrlEncode(audience);var expiry=DateTimeOffset.UtcNow.Add(validFor).ToUnixTimeSeconds().ToString();
  return Task.FromResult(new SecurityToken(Prefix+"sr="+resource+"&sig="+WebUtility.UrlEncode(Sign(key!,resource,expiry))+"&se="+expiry+"&skn="+WebUtility.UrlEncode(keyName!)));
 }
 static string Sign(string key,string resource,string expiry)
 {
  using var hmac=new HMACSHA256(Encoding.UTF8.GetBytes(key));
  return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(resource+"\n"+expiry)));
 }
 // Returns null when the token is a well-formed signature for this hybrid connection that has not
 // expired. The signature is verified when it names this provider's own rule; this stand-in holds
 // no list of the namespace's other rules.
 internal string? Problem(string token,Uri address)
 {
  if(!token.StartsWith(Prefix,StringComparison.Ordinal))return "Kein Shared-Access-Signature-Token.";
  var fields=new Dictionary<string,string>();
  foreach(var part in token.Substring(Prefix.Length).Split('&'))
  {
   var i=part.IndexOf('=');
   if(i<1||fields.ContainsKey(part.Substring(0,i)))return "Token fehlerhaft.";
   fields.Add(part.Substring(0,i),part.Substring(i+1));
  }
  if(!fields.TryGetValue("sr",out var sr)||!fields.TryGetValue("sig",out var sig)||!fields.TryGetValue("se",out var se)||!fields.TryGetValue("skn",out var skn))return "Token unvollständig.";
  if(!Uri.TryCreate(WebUtility.UrlDecode(sr),UriKind.Absolute,out var resource)||RelayHub.Key(resource)!=RelayHub.Key(address))return "Token gilt nicht für diese Hybridverbindung.";
  if(!long.TryParse(se,out var expiry)||expiry<=DateTimeOffset.UtcNow.ToUnixTimeSeconds())return "Token abgelaufen.";
  if(key is not null&&WebUtility.UrlDecode(skn)==keyName&&!Same(Sign(key,sr,se),WebUtility.UrlDecode(sig)))return "Token-Signatur ungültig.";
  return null;
 }
 static bool Same(string a,string b)
 {
  if(a.Length!=b.Length)return false;
  var diff=0;for(var i=0;i<a.Length;i++)diff|=a[i]^b[i];
  return diff==0;
 }
}
