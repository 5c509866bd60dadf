namespace CybeRen.Pilot;
/// <summary>
/// Permit, desktop and input rules of one admin worker. The first accepted permit fixes the peer
/// (session, viewer and its certificate). Every desktop change raises Epoch, so input authorized by
/// an older picture is refused. A locked Windows session and Stop are terminal.
/// </summary>
public sealed class RemoteAdminPolicy303(RemoteAdminConfig303 config,string callerSid,int callerSession)
{
    readonly object gate=new();
    RemoteHelpPermitClaims? peer;DateTimeOffset expires;string? desktop;long epoch,sequence;bool locked,stopped;
    public long Epoch{get{lock(gate)return epoch;}}
    public void Renew(RemoteHelpSignedPermit permit,DateTimeOffset now)
    {
        lock(gate){
            Active();
            var c=RemoteHelpPermit.Verify(permit,config.IssuerPublicKey,now);
            // The caller of the pipe, the stored owner and the permit must name the same Windows
            // user and interactive session, and the permit this computer and its certificate.
            if(callerSession<1||c.WindowsSessionId!=callerSession||c.HostUserSid!=callerSid||c.HostUserSid!=config.OwnerSid||
                c.TenantId!=config.TenantId||c.HostId!=config.HostId||c.HostCertificateSha256!=config.HostCertificateSha256)
                throw new UnauthorizedAccessException("Admin-Fernzugriff gehört nicht zu dieser Windows-Sitzung.");
            if(peer!=null&&(c.SessionId!=peer.SessionId||c.ViewerId!=peer.ViewerId||c.ViewerCertificateSha256!=peer.ViewerCertificateSha256))
                throw new UnauthorizedAccessException("Fernzugriff-Gegenstelle passt nicht zur Freigabe.");
            peer??=c;expires=c.ExpiresAt;
        }
    }
    /// <summary>Only the normal ("Default") and the secure ("Winlogon") desktop of an unlocked session pass.</summary>
    public void Require(DateTimeOffset now,bool unlocked,string name)
    {
        lock(gate){
            Active();
            if(peer==null)throw new UnauthorizedAccessException("Admin-Fernzugriff nicht freigegeben.");
            if(!unlocked){locked=true;throw new UnauthorizedAccessException("Windows wurde gesperrt. Admin-Fernzugriff beendet.");}
            if(now>=expires)throw new IOException("Fernhilfe-Freigabe abgelaufen.");
            if(name is not("Default" or "Winlogon"))throw new IOException("Unbekannter Windows-Bildschirm.");
            if(name!=desktop){desktop=name;epoch++;}
        }
    }
    /// <summary>False for input that names an older picture; a repeated or older sequence throws.</summary>
    public bool Input(long pictureEpoch,RemoteHelpInput input)
    {
        lock(gate){
            Active();
            if(peer==null||epoch<1||pictureEpoch!=epoch)return false;
            if(input.Sequence<=sequence)throw new IOException("Eingabe wiederholt.");
            sequence=input.Sequence;return true;
        }
    }
    public void Stop(){lock(gate)stopped=true;}
    void Active(){if(stopped||locked)throw new UnauthorizedAccessException("Admin-Fernzugriff beendet.");}
}
