/*
 * Keeps the device's signing identity across restarts and rotates it. On first run the constructor
 * creates and saves a key. It then loads the saved identity and any prepared renewal. A renewal
 * runs in two steps. Prepare creates and saves the next key once. Activate, given the broker's
 * reply, makes that key the saved and in-memory identity and deletes the old key. Request signs
 * canonical request text with the current key or the pending key, and Verify checks such a
 * signature against a Base64 certificate.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
namespace CybeRen.Pilot;
/// <summary>
/// Persisted as "identity" (and "renewal-pending") in PrivateFiles. The private key stays in CNG.
/// </summary>
public sealed record IdentityRecord(string KeyName,string Certificate,bool MachineKey=false);
/// <summary>
/// The device identity: a non-exportable CNG RSA key with a self-signed certificate. Signatures
/// are RSA-PSS/SHA-256 over UTF-8 text, Base64 encoded.
/// </summary>
public sealed class LocalIdentity:IDisposable
{
    /// <summary>
    /// Certificates last 180 days. RenewalDue becomes true once fewer than 60 remain.
    /// </summary>
    const int Days=180,RenewBefore=60;
    readonly PrivateFiles files;
    RSA key;X509Certificate2 certificate;
    RSA? pendingKey;IdentityRecord? pending;
    public LocalIdentity(PrivateFiles files)
    {
        this.files=files;
        // If the save fails, the new key is deleted so that none is left behind in the key store.
        // On success the object is only disposed, and Load reopens the key by name.
        if(!files.Exists("identity")){var (record,created)=Create();try{files.Save("identity",record);}catch{Delete(created);throw;}created.Dispose();}
        (key,certificate)=Load(files.Read<IdentityRecord>("identity"));
        // A renewal saved before a restart is picked up again with its key.
        if(files.Exists("renewal-pending")){pending=files.Read<IdentityRecord>("renewal-pending");pendingKey=Load(pending).Key;}
    }
    public X509Certificate2 Certificate=>certificate;
    public string PublicCertificate=>Convert.ToBase64String(certificate.RawData);
    public bool HasPending=>pending is not null;
    /// <summary>
    /// A prepared renewal always counts as due, so an interrupted rotation is finished.
    /// </summary>
    public bool RenewalDue=>HasPending||certificate.NotAfter.ToUniversalTime()<DateTime.UtcNow.AddDays(RenewBefore);
    public string Sign(string text)=>Sign(key,text);
    public SignedRequest Request(string action,string hostId,string payload,bool usePending)
    {
        // Asking for the pending key without a prepared renewal throws; it does not fall back to
        // the current key.
        var signer=usePending?pendingKey??throw new IOException("Keine vorbereitete Erneuerung."):key;
        long time=DateTimeOffset.UtcNow.ToUnixTimeSeconds();string nonce=Guid.NewGuid().ToString("N");
        // The signature covers Wire.Canonical of all five fields, including Unix seconds and a
        // fresh 32-digit hex nonce.
        return new(action,hostId,time,nonce,payload,Sign(signer,Wire.Canonical(action,hostId,time,nonce,payload)));
    }
    /// <summary>
    /// Creates the next key once and keeps it until Activate, so a retry after a restart sends the same certificate.
    /// </summary>
    public RenewalRequest Prepare(string hostId)
    {
        if(pending is null)
        {
            var (record,created)=Create();
            try{files.Save("renewal-pending",record);}catch{Delete(created);throw;}
            pending=record;pendingKey=created;
        }
        string id=Wire.Hash(pending.Certificate);
        // Signs "renew", the host id, the certificate hash and the certificate, joined by
        // newlines, with the new key to show that this device holds it.
        return new(id,pending.Certificate,Sign(pendingKey!,"renew\n"+hostId+"\n"+id+"\n"+pending.Certificate));
    }
    public void Activate(RenewalReply reply)
    {
        // The reply must repeat exactly the pending certificate and its hash.
        if(pending is null||reply.Certificate!=pending.Certificate||reply.Id!=Wire.Hash(pending.Certificate))throw new IOException("Erneuerung nicht bestätigt.");
        var next=Load(pending);
        // identity is written before renewal-pending is removed, so a stop in between still leaves
        // a loadable identity.
        files.Save("identity",pending);files.Remove("renewal-pending");
        var old=key;certificate.Dispose();(key,certificate)=next;pending=null;pendingKey?.Dispose();pendingKey=null;
        // A failed delete of the old key is ignored, because the switch has already happened.
        try{Delete(old);}catch(CryptographicException){}
    }
    public static bool Valid(X509Certificate2 certificate)
    {
        using var rsa=certificate.GetRSAPublicKey();var now=DateTime.UtcNow;
        // Requires an RSA key of at least 2048 bits and an unexpired certificate. NotBefore may
        // lie up to 5 minutes in the future.
        return rsa is {KeySize:>=2048}&&certificate.NotBefore.ToUniversalTime()<=now.AddMinutes(5)&&certificate.NotAfter.ToUniversalTime()>now;
    }
    public static bool Verify(string certificate,string text,string signature)
    {
        try
        {
            using var cert=X509CertificateLoader.LoadCertificate(Convert.FromBase64String(certificate));
            using var rsa=cert.GetRSAPublicKey();
            return rsa is not null&&Valid(cert)&&rsa.VerifyData(Encoding.UTF8.GetBytes(text),Convert.FromBase64String(signature),HashAlgorithmName.SHA256,RSASignaturePadding.Pss);
        }
        catch(Exception e)when(e is CryptographicException or FormatException or ArgumentException){return false;}
    }
    public void Dispose(){certificate.Dispose();key.Dispose();pendingKey?.Dispose();}
    static string Sign(RSA rsa,string text)=>Convert.ToBase64String(rsa.SignData(Encoding.UTF8.GetBytes(text),HashAlgorithmName.SHA256,RSASignaturePadding.Pss));
    /// <summary>
    /// The service (LocalSystem) keeps its key in the machine store, an interactive user in its own.
    /// </summary>
    static (IdentityRecord,RSACng) Create()
    {
        // LocalSystem uses a machine key. The random 32-digit hex suffix gives each created key
        // its own name.
        bool machine=WindowsIdentity.GetCurrent().IsSystem;string name="NorneVelUsbPilot-"+Guid.NewGuid().ToString("N");
        var parameters=new CngKeyCreationParameters{Provider=CngProvider.MicrosoftSoftwareKeyStorageProvider,ExportPolicy=CngExportPolicies.None,
            KeyCreationOptions=machine?CngKeyCreationOptions.MachineKey:CngKeyCreationOptions.None};
        // A 3072-bit key. ExportPolicy None keeps the private key inside CNG, and Load checks this
        // again.
        parameters.Parameters.Add(new CngProperty("Length",BitConverter.GetBytes(3072),CngPropertyOptions.None));
        // RSACng(CngKey) duplicates the key handle, so disposing the CngKey here leaves rsa
        // usable.
        RSACng rsa;using(var created=CngKey.Create(CngAlgorithm.Rsa,name,parameters))rsa=new RSACng(created);
        try
        {
            var now=DateTimeOffset.UtcNow;
            // Validity starts 5 minutes back. The self-signature uses PKCS#1 padding, while
            // request signatures use PSS.
            using var cert=new CertificateRequest("CN=NorneVelUsbPilot",rsa,HashAlgorithmName.SHA256,RSASignaturePadding.Pkcs1).CreateSelfSigned(now.AddMinutes(-5),now.AddDays(Days));
            return (new(name,Convert.ToBase64String(cert.RawData),machine),rsa);
        }
        catch{Delete(rsa);throw;}
    }
    static (RSA Key,X509Certificate2 Certificate) Load(IdentityRecord record)
    {
        using var opened=CngKey.Open(record.KeyName,CngProvider.MicrosoftSoftwareKeyStorageProvider,record.MachineKey?CngKeyOpenOptions.MachineKey:CngKeyOpenOptions.None);
        // Refuses to load a key whose export policy is not None.
        if(opened.ExportPolicy!=CngExportPolicies.None)throw new IOException("Geräteschlüssel ist exportierbar.");
        var rsa=new RSACng(opened);
        try
        {
            using var cert=X509CertificateLoader.LoadCertificate(Convert.FromBase64String(record.Certificate));
            // CopyWithPrivateKey returns a new certificate bound to the key; the loaded
            // certificate is disposed by using.
            return (rsa,cert.CopyWithPrivateKey(rsa));
        }
        catch{rsa.Dispose();throw;}
    }
    /// <summary>
    /// Deletes the stored key from the key store, not only the handle.
    /// </summary>
    static void Delete(RSA rsa){if(rsa is RSACng cng)cng.Key.Delete();rsa.Dispose();}
}
