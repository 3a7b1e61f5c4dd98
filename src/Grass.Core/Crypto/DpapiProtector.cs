using System.Runtime.Versioning;
using System.Security.Cryptography;

namespace Grass.Core.Crypto;

/// <summary>
/// Windows DPAPI for the current user: keys read back only on this machine and account.
/// </summary>
[SupportedOSPlatform("windows")]
public class DpapiProtector : IDataProtector
{
    public byte[] Protect(byte[] data) => ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser);

    public byte[] Unprotect(byte[] data) => ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser);
}
