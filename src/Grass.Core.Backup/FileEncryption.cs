using System.Security.Cryptography;

namespace Grass.Core.Backup;

/// <summary>
/// AES-256-GCM encryption with per-file HKDF key derivation.
/// </summary>
public static class FileEncryption
{
    /// <summary>
    /// A fresh random nonce is made on every call, so encrypting the same input twice gives
    /// different output.
    /// </summary>
    private const int NonceSize = 12; // 96 bits for GCM
    private const int TagSize = 16;    // 128 bits for GCM tag

    /// <summary>
    /// Encrypt plaintext using AES-256-GCM.
    /// Returns nonce (12) + ciphertext + tag (16).
    /// </summary>
    public static byte[] Encrypt(byte[] plaintext, byte[] key)
    {
        if (key.Length != 32)
            throw new ArgumentException("Key must be 32 bytes (AES-256)");

        var nonce = new byte[NonceSize];
        RandomNumberGenerator.Fill(nonce);

        var ciphertext = new byte[plaintext.Length];
        var tag = new byte[TagSize];

        // AES-GCM does not pad, so the ciphertext is exactly as long as the plaintext; for 100
        // bytes the output is 12 + 100 + 16 = 128 bytes.
        using var aesGcm = new AesGcm(key, TagSize);
        aesGcm.Encrypt(nonce, plaintext, ciphertext, tag);

        // Pack: nonce + ciphertext + tag
        var result = new byte[NonceSize + ciphertext.Length + TagSize];
        nonce.CopyTo(result, 0);
        ciphertext.CopyTo(result, NonceSize);
        tag.CopyTo(result, NonceSize + ciphertext.Length);

        return result;
    }

    /// <summary>
    /// Decrypt using AES-256-GCM. Input format: nonce (12) + ciphertext + tag (16).
    /// </summary>
    public static byte[] Decrypt(byte[] encrypted, byte[] key)
    {
        if (key.Length != 32)
            throw new ArgumentException("Key must be 32 bytes (AES-256)");
        if (encrypted.Length < NonceSize + TagSize)
            throw new ArgumentException("Encrypted data too short");

        var nonce = encrypted[..NonceSize];
        var ciphertext = encrypted[NonceSize..^TagSize];
        var tag = encrypted[^TagSize..];

        var plaintext = new byte[ciphertext.Length];

        using var aesGcm = new AesGcm(key, TagSize);
        // Throws when the tag does not match, and no plaintext is returned in that case.
        aesGcm.Decrypt(nonce, ciphertext, tag, plaintext);

        return plaintext;
    }

    /// <summary>
    /// Derive a per-file encryption key using HKDF-SHA256.
    /// File key = HKDF-SHA256(masterKey, info="grass-file-key:" + filePath, outputLength=32)
    /// </summary>
    public static byte[] DeriveFileKey(byte[] masterKey, string filePath)
    {
        // The path is part of the key, so renaming a file changes its key, and the same master key
        // gives each path its own key.
        var info = System.Text.Encoding.UTF8.GetBytes("grass-file-key:" + filePath);
        return HKDF.DeriveKey(HashAlgorithmName.SHA256, masterKey, 32, salt: null, info: info);
    }
}
