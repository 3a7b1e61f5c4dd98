using System.Security.Cryptography;

namespace Grass.Core.Crypto;

/// <summary>
/// Keeps this node's identity and database key in keysDir: private.key (protected PKCS#8),
/// public.key (SubjectPublicKeyInfo) and db.key (32 random bytes, protected).
/// </summary>
public class KeyManager
{
    private readonly string _keysDir;
    private readonly IDataProtector _protector;

    public KeyManager(string keysDir, IDataProtector protector)
    {
        _keysDir = keysDir;
        _protector = protector;
    }

    private string PrivateKeyPath => Path.Combine(_keysDir, "private.key");
    private string PublicKeyPath => Path.Combine(_keysDir, "public.key");
    private string DatabaseKeyPath => Path.Combine(_keysDir, "db.key");

    public bool KeysExist() => File.Exists(PrivateKeyPath) && File.Exists(PublicKeyPath);

    /// <summary>Makes a new identity, replacing any key files there were.</summary>
    public async Task<PeerIdentity> GenerateKeysAsync()
    {
        Directory.CreateDirectory(_keysDir);
        var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        await File.WriteAllBytesAsync(PrivateKeyPath, _protector.Protect(key.ExportPkcs8PrivateKey()));
        await File.WriteAllBytesAsync(PublicKeyPath, key.ExportSubjectPublicKeyInfo());
        return new PeerIdentity(key);
    }

    /// <summary>Throws CryptographicException when the protector cannot read the private key.</summary>
    public async Task<PeerIdentity> LoadIdentityAsync()
    {
        var key = ECDsa.Create();
        key.ImportPkcs8PrivateKey(_protector.Unprotect(await File.ReadAllBytesAsync(PrivateKeyPath)), out _);
        return new PeerIdentity(key);
    }

    /// <summary>
    /// The same key on every call: it is both the database password and the backup master key, so
    /// losing it loses both.
    /// </summary>
    public async Task<byte[]> GetOrCreateDatabaseKeyAsync()
    {
        if (File.Exists(DatabaseKeyPath))
            return _protector.Unprotect(await File.ReadAllBytesAsync(DatabaseKeyPath));

        Directory.CreateDirectory(_keysDir);
        var dbKey = RandomNumberGenerator.GetBytes(32);
        await File.WriteAllBytesAsync(DatabaseKeyPath, _protector.Protect(dbKey));
        return dbKey;
    }
}
