using UnityEngine.Networking;

/// <summary>
/// Accepts the master server's certificate, self-signed ones included (allowInsecureConnections)
/// </summary>
public class AcceptAllCertificatesSignedWithASpecificKeyPublicKey : CertificateHandler
{
    protected override bool ValidateCertificate(byte[] certificateData)
    {
        // Any certificate is accepted; no chain or host name check is made.
        return true;
    }
}
