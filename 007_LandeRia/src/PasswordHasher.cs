using System.Security.Cryptography;

namespace LandeRia;

/// <summary>
/// PBKDF2-HMAC-SHA256 password hashing (RFC 2898).
///
/// Values are stored as base64 text.
/// </summary>
public static class PasswordHasher
{
    /// <summary>PBKDF2-HMAC-SHA256 work factor.</summary>
    public const int Iterations = 210_000;

    /// <summary>Salt length in bytes (16 bytes = 128 bits).</summary>
    public const int SaltSize = 16;

    /// <summary>Hash length in bytes (SHA-256 output size).</summary>
    public const int HashSize = 32;

    /// <summary>
    /// Hashes a password and returns the hash and salt.
    /// A new salt is generated on every call.
    /// </summary>
    public static (string HashBase64, string SaltBase64) HashPassword(string password)
    {
        ArgumentNullException.ThrowIfNull(password, nameof(password));

        // A fresh random salt on every call, so equal passwords give different stored values.
        var salt = RandomNumberGenerator.GetBytes(SaltSize);
        // A 32-byte hash is 44 base64 characters and a 16-byte salt is 24.
        var hash = Rfc2898DeriveBytes.Pbkdf2(
            password,
            salt,
            Iterations,
            HashAlgorithmName.SHA256,
            HashSize);

        return (Convert.ToBase64String(hash), Convert.ToBase64String(salt));
    }

    /// <summary>
    /// True when the given password matches the stored hash and salt.
    /// </summary>
    public static bool Verify(string password, string hashBase64, string saltBase64)
    {
        ArgumentNullException.ThrowIfNull(password, nameof(password));

        byte[] expectedHash;
        byte[] salt;
        try
        {
            // Malformed base64 means no match rather than an exception. A null hash or salt still
            // throws ArgumentNullException.
            expectedHash = Convert.FromBase64String(hashBase64);
            salt = Convert.FromBase64String(saltBase64);
        }
        catch (FormatException)
        {
            return false;
        }

        // Derives as many bytes as the stored hash holds, with the fixed Iterations. Changing
        // Iterations makes every existing hash fail to verify.
        var actualHash = Rfc2898DeriveBytes.Pbkdf2(
            password,
            salt,
            Iterations,
            HashAlgorithmName.SHA256,
            expectedHash.Length);

        // Takes the same time wherever the bytes differ. A length mismatch returns false.
        return CryptographicOperations.FixedTimeEquals(actualHash, expectedHash);
    }
}
