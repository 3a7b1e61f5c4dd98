using System.Security.Cryptography;

namespace Grass.Core.Crypto;

/// <summary>
/// This node's key pair. The peer id is derived from the public key, so a peer proves its id by
/// holding the key, with no authority to ask.
/// </summary>
public sealed class PeerIdentity
{
    /// <summary>ECDSA P-256 key pair.</summary>
    public ECDsa Key { get; }

    /// <summary>Lowercase hex SHA-256 of the public key's SubjectPublicKeyInfo (64 characters).</summary>
    public string PeerId { get; }

    public PeerIdentity(ECDsa key)
    {
        Key = key;
        PeerId = ComputePeerId(key.ExportSubjectPublicKeyInfo());
    }

    public static string ComputePeerId(byte[] subjectPublicKeyInfo) =>
        Convert.ToHexString(SHA256.HashData(subjectPublicKeyInfo)).ToLowerInvariant();
}
