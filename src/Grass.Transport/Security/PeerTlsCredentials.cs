using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Grass.Core.Crypto;

namespace Grass.Transport.Security;

/// <summary>
/// The TLS side of a node's identity. Its certificate is self-signed with the identity key, so the
/// key a peer shows in the handshake is its peer id, and it names the port it serves so that a
/// certificate replayed from another address is refused.
/// </summary>
public class PeerTlsCredentials
{
    private const string PortOid = "2.5.4.11"; // organizationalUnitName
    private readonly PeerIdentity _identity;
    private readonly object _lock = new();
    private X509Certificate2? _certificate;

    /// <summary>
    /// Hole-punched peers answer from a port other than the one their certificate names; callers
    /// set this around calls to such peers.
    /// </summary>
    public static bool SkipPortBound { get; set; }

    /// <summary>The port this node's server listens on, named in its certificate.</summary>
    public int LocalGrpcPort { get; set; }
    public Action<string>? Log { get; set; }

    public PeerTlsCredentials(PeerIdentity identity)
    {
        _identity = identity;
    }

    /// <summary>This node's certificate for LocalGrpcPort, made again when the port changes.</summary>
    public X509Certificate2 Certificate
    {
        get
        {
            lock (_lock)
            {
                if (_certificate == null || PortOf(_certificate) != LocalGrpcPort)
                {
                    var request = new CertificateRequest($"CN={_identity.PeerId}, OU={LocalGrpcPort}", _identity.Key, HashAlgorithmName.SHA256);
                    using var selfSigned = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10));
                    // Re-imported so that Windows' TLS stack can use the private key.
                    _certificate = X509CertificateLoader.LoadPkcs12(selfSigned.Export(X509ContentType.Pfx), null);
                }
                return _certificate;
            }
        }
    }

    public static string PeerIdOf(X509Certificate2 certificate) =>
        PeerIdentity.ComputePeerId(certificate.PublicKey.ExportSubjectPublicKeyInfo());

    /// <summary>
    /// Accepts a server whose key is expectedPeerId (any Grass peer when null) and whose
    /// certificate names the port dialled, unless SkipPortBound is set.
    /// </summary>
    public bool ValidateServer(X509Certificate2? certificate, string? expectedPeerId, int port)
    {
        if (certificate == null) return false;
        var peerId = PeerIdOf(certificate);
        if (expectedPeerId != null && peerId != expectedPeerId)
        {
            Log?.Invoke($"[TLS] Refused {peerId[..8]}...: expected peer {expectedPeerId[..Math.Min(8, expectedPeerId.Length)]}...");
            return false;
        }
        if (!SkipPortBound && PortOf(certificate) != port)
        {
            Log?.Invoke($"[TLS] Refused {peerId[..8]}...: certificate is for port {PortOf(certificate)}, not {port}");
            return false;
        }
        return true;
    }

    private static int? PortOf(X509Certificate2 certificate) =>
        certificate.SubjectName.EnumerateRelativeDistinguishedNames()
            .Where(n => n.GetSingleElementType().Value == PortOid)
            .Select(n => int.TryParse(n.GetSingleElementValue(), out var p) ? p : (int?)null)
            .FirstOrDefault();
}
