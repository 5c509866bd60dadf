using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace CybeRen.Pilot;

/// <summary>
/// Creates the linked host and viewer test identities of one isolated test package: one tenant,
/// two distinct device ids, two mutually pinned certificates and a loopback data port. The
/// authority gets only the public half plus the synthetic payment source.
/// </summary>
public static class RemoteHelpLinkedTests
{
    public static void Prepare(string root, string source)
    {
        using var host = RemoteHelpNetworkTests.Certificate("LinkedHost");
        using var viewer = RemoteHelpNetworkTests.Certificate("LinkedViewer");
        var password = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
        string tenant = Guid.NewGuid().ToString("N"), hostId = Guid.NewGuid().ToString("N"), viewerId = Guid.NewGuid().ToString("N");
        var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0); probe.Start();
        var port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
        string hostPublic = Convert.ToBase64String(host.RawData), viewerPublic = Convert.ToBase64String(viewer.RawData);
        var files = new PrivateFiles(root);
        files.Save("device-host", new RemoteHelpDeviceDevelopmentProfile(true, "host", tenant, hostId, viewerId, Convert.ToBase64String(host.Export(X509ContentType.Pfx, password)), password, viewerPublic, port));
        files.Save("device-viewer", new RemoteHelpDeviceDevelopmentProfile(true, "viewer", tenant, viewerId, hostId, Convert.ToBase64String(viewer.Export(X509ContentType.Pfx, password)), password, hostPublic, port));
        files.Save("linked-authority", new { DevelopmentOnly = true, TenantId = tenant, HostId = hostId, ViewerId = viewerId, HostCertificate = hostPublic, ViewerCertificate = viewerPublic, PaymentSource = Path.GetFullPath(source) });
    }
}
