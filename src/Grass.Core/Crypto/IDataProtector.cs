namespace Grass.Core.Crypto;

/// <summary>
/// Protects key material at rest. Unprotect throws CryptographicException for data it cannot
/// read, for example keys copied from another machine.
/// </summary>
public interface IDataProtector
{
    byte[] Protect(byte[] data);
    byte[] Unprotect(byte[] data);
}
