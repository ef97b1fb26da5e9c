/*
 * Hashes passwords with PBKDF2-HMAC-SHA256 into "salt:hash" text. Verify splits that text,
 * re-derives with the stored salt through the same Derive, and compares in constant time.
 */
using System.Security.Cryptography;
using System.Text;

namespace Brilelin.Infrastructure.Authentication;

internal sealed class PasswordCompatibilityService
{
    private const int Iterations = 120_000;
    private const int HashLength = 32;

    public string Hash(string password)
    {
        // Sixteen random bytes become a 32-character hex salt, and Derive uses that hex text, as
        // UTF-8, as the salt.
        var salt = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
        var passwordHash = Derive(password, salt);

        return salt + ":" + Convert.ToHexStringLower(passwordHash);
    }

    public bool Verify(string password, string stored)
    {
        var parts = (stored ?? string.Empty).Split(':', 2);

        // A 32-byte key is 64 hex characters. Null, no colon, an empty salt or a wrong length
        // returns false without deriving.
        if (parts.Length != 2 || parts[0].Length == 0 || parts[1].Length != 64)
        {
            return false;
        }

        try
        {
            var expected = Convert.FromHexString(parts[1]);

            return CryptographicOperations.FixedTimeEquals(Derive(password, parts[0]), expected);
        }
        catch (FormatException)
        {
            return false;
        }
    }

    private static byte[] Derive(string password, string salt)
        => Rfc2898DeriveBytes.Pbkdf2(
            Encoding.UTF8.GetBytes(password),
            Encoding.UTF8.GetBytes(salt),
            Iterations,
            HashAlgorithmName.SHA256,
            HashLength);
}
