/*
 * Produces and checks six-digit, 30-second TOTP codes using HMAC-SHA1 over base32 secrets, and
 * builds the otpauth URI that authenticator apps read. Stored secrets are sealed with AES-GCM in a
 * versioned dotted text format. Recovery codes are kept only as HMAC-SHA256 hex digests and are
 * removed from the list on use. A single key, derived by hashing the configured material, serves
 * both the encryption and the recovery-code HMAC.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace Brilelin.Infrastructure.Authentication;

/// <summary>
/// 保持 RFC 6238 兼容性及数据库行格式，使现有
/// 部署中已使用的账户不被迫重新绑定 MFA。
/// </summary>
internal sealed class TotpCompatibilityService
{
    private const string Base32Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
    /// <summary>
    /// The alphabet has exactly 32 characters, so mapping a random byte with % 32 picks each
    /// character with equal chance, since 256 divides evenly by 32.
    /// </summary>
    private const string RecoveryAlphabet = "23456789ABCDEFGHJKLMNPQRSTUVWXYZ";
    private const long PeriodSeconds = 30;

    private readonly byte[] _encryptionKey;

    public TotpCompatibilityService(AuthenticationOptions options)
    {
        // SHA-256 turns material of any length into the 32-byte key needed for AES-256-GCM; the
        // same bytes key the recovery-code HMAC.
        _encryptionKey = SHA256.HashData(Encoding.UTF8.GetBytes(options.TotpEncryptionMaterial));
    }

    public string CreateSecret()
    {
        // 20 random bytes are 160 bits, which encode to exactly 32 base32 characters with no
        // padding.
        return EncodeBase32(RandomNumberGenerator.GetBytes(20));
    }

    public long? Verify(
        string? code,
        string secret,
        long? lastUsedStep = null,
        DateTimeOffset? now = null
    )
    {
        var normalized = new string((code ?? string.Empty).Where(character => !char.IsWhiteSpace(character)).ToArray());
        // After whitespace is removed, input must be exactly six ASCII digits, so a code typed as
        // "123 456" is accepted.
        if (normalized.Length != 6 || normalized.Any(character => !char.IsAsciiDigit(character)))
        {
            return null;
        }

        // Example: at Unix time 1,000,000,000 the current step is 33,333,333, and steps 33,333,332
        // to 33,333,334 are tried to absorb clock drift.
        var current = (now ?? DateTimeOffset.UtcNow).ToUnixTimeSeconds() / PeriodSeconds;
        for (var offset = -1; offset <= 1; offset++)
        {
            var step = current + offset;
            // Steps at or before the last accepted step are skipped, so a code cannot be used
            // twice. The matched step is returned so the caller can store it as the new
            // lastUsedStep.
            if (lastUsedStep.HasValue && step <= lastUsedStep.Value)
            {
                continue;
            }
            var expected = Encoding.ASCII.GetBytes(AtStep(secret, step));
            var supplied = Encoding.ASCII.GetBytes(normalized);
            if (CryptographicOperations.FixedTimeEquals(expected, supplied))
            {
                return step;
            }
        }
        return null;
    }

    public string AtStep(string secret, long step)
    {
        Span<byte> counter = stackalloc byte[8];
        // The step number is hashed as an 8-byte big-endian counter.
        BinaryPrimitives.WriteInt64BigEndian(counter, step);
        var hash = HMACSHA1.HashData(DecodeBase32(secret), counter);
        // The low four bits of the last byte pick an offset from 0 to 15. Four bytes are read
        // there, the sign bit is masked off, and the result is reduced modulo 1,000,000 and
        // zero-padded to six digits.
        var offset = hash[^1] & 0x0f;
        var binary = ((BinaryPrimitives.ReadInt32BigEndian(hash.AsSpan(offset, 4)) & int.MaxValue) % 1_000_000);
        return binary.ToString("D6", System.Globalization.CultureInfo.InvariantCulture);
    }

    public string BuildOtpAuthUri(string secret, string account, string issuer)
    {
        var label = Uri.EscapeDataString(issuer + ":" + account);
        // The label escapes the colon between issuer and account, and the query fixes SHA1, six
        // digits and 30 seconds to match AtStep and Verify.
        return $"otpauth://totp/{label}?secret={FormEncode(secret)}&issuer={FormEncode(issuer)}&algorithm=SHA1&digits=6&period=30";
    }

    public string EncryptSecret(string secret)
    {
        // A fresh random 12-byte nonce is generated for each encryption.
        var nonce = RandomNumberGenerator.GetBytes(12);
        var plaintext = Encoding.UTF8.GetBytes(secret);
        var ciphertext = new byte[plaintext.Length];
        var tag = new byte[16];
        using var aes = new AesGcm(_encryptionKey, tag.Length);
        aes.Encrypt(nonce, plaintext, ciphertext, tag);
        // The output is v1.nonce.tag.ciphertext, each part in base64url without padding.
        return $"v1.{Base64UrlEncode(nonce)}.{Base64UrlEncode(tag)}.{Base64UrlEncode(ciphertext)}";
    }

    public string DecryptSecret(string value)
    {
        var parts = value.Split('.');
        // Anything other than four non-empty parts starting with v1 is rejected before decryption
        // is attempted.
        if (parts.Length != 4 || parts[0] != "v1" || parts.Skip(1).Any(string.IsNullOrEmpty))
        {
            throw new CryptographicException("TOTP 密钥数据无效");
        }
        var nonce = Base64UrlDecode(parts[1]);
        var tag = Base64UrlDecode(parts[2]);
        var ciphertext = Base64UrlDecode(parts[3]);
        var plaintext = new byte[ciphertext.Length];
        using var aes = new AesGcm(_encryptionKey, tag.Length);
        // Decrypt throws a CryptographicException when the tag does not match the key and data.
        aes.Decrypt(nonce, ciphertext, tag, plaintext);
        return Encoding.UTF8.GetString(plaintext);
    }

    public IReadOnlyList<string> CreateRecoveryCodes(int count = 8)
    {
        var codes = new List<string>(count);
        for (var index = 0; index < count; index++)
        {
            var raw = new string(RandomNumberGenerator.GetBytes(10)
                .Select(value => RecoveryAlphabet[value % RecoveryAlphabet.Length])
                .ToArray());
            // Ten characters are split into a XXXXX-XXXXX form.
            codes.Add(raw[..5] + "-" + raw[5..]);
        }
        return codes;
    }

    public string HashRecoveryCode(string code)
    {
        // Case and every non-alphanumeric character are normalized away, so "abcde fghij" and
        // "ABCDE-FGHIJ" hash the same.
        var normalized = new string((code ?? string.Empty)
            .ToUpperInvariant()
            .Where(char.IsAsciiLetterOrDigit)
            .ToArray());
        return Convert.ToHexStringLower(HMACSHA256.HashData(_encryptionKey, Encoding.UTF8.GetBytes(normalized)));
    }

    public IReadOnlyList<string>? ConsumeRecoveryCode(
        string code,
        IReadOnlyList<string> hashes
    )
    {
        var candidate = Encoding.ASCII.GetBytes(HashRecoveryCode(code));
        for (var index = 0; index < hashes.Count; index++)
        {
            var existing = Encoding.ASCII.GetBytes(hashes[index] ?? string.Empty);
            if (existing.Length == candidate.Length
                && CryptographicOperations.FixedTimeEquals(existing, candidate))
            {
                // Only the first matching entry is dropped; the rest are returned in order. Null
                // is returned when nothing matches, and null entries compare as empty strings.
                return hashes.Where((_, itemIndex) => itemIndex != index).ToArray();
            }
        }
        return null;
    }

    private static string FormEncode(string value)
    {
        // Spaces become + instead of %20 in the query values.
        return Uri.EscapeDataString(value).Replace("%20", "+", StringComparison.Ordinal);
    }

    private static string EncodeBase32(ReadOnlySpan<byte> bytes)
    {
        // The capacity is the character count rounded up: 20 bytes give (160 + 4) / 5 = 32.
        var output = new StringBuilder((bytes.Length * 8 + 4) / 5);
        var buffer = 0;
        var bits = 0;
        foreach (var value in bytes)
        {
            buffer = (buffer << 8) | value;
            bits += 8;
            while (bits >= 5)
            {
                bits -= 5;
                output.Append(Base32Alphabet[(buffer >> bits) & 31]);
            }
        }
        if (bits > 0)
        {
            // Leftover bits are shifted left to fill a final character. Example: the single byte
            // 0xFF emits index 31, then (0xFF << 2) & 31 = 28, giving "74".
            output.Append(Base32Alphabet[(buffer << (5 - bits)) & 31]);
        }
        return output.ToString();
    }

    private static byte[] DecodeBase32(string value)
    {
        // Lowercase letters are accepted, and characters outside the alphabet, such as '=' padding
        // or spaces, are dropped.
        var normalized = new string(value.ToUpperInvariant()
            .Where(character => Base32Alphabet.Contains(character))
            .ToArray());
        var output = new List<byte>();
        var buffer = 0;
        var bits = 0;
        foreach (var character in normalized)
        {
            var index = Base32Alphabet.IndexOf(character, StringComparison.Ordinal);
            if (index < 0)
            {
                throw new FormatException("TOTP 密钥格式无效");
            }
            buffer = (buffer << 5) | index;
            bits += 5;
            if (bits >= 8)
            {
                bits -= 8;
                // A byte is emitted each time 8 bits are buffered; trailing bits fewer than 8 are
                // discarded.
                output.Add((byte)((buffer >> bits) & 255));
            }
        }
        return output.ToArray();
    }

    private static string Base64UrlEncode(byte[] value)
    {
        return Convert.ToBase64String(value)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
    }

    private static byte[] Base64UrlDecode(string value)
    {
        var normalized = value.Replace('-', '+').Replace('_', '/');
        // Restores the padding that was trimmed. A 22-character tag gets (4 - 2) % 4 = 2 '='
        // characters, and a 16-character nonce gets none.
        normalized += new string('=', (4 - normalized.Length % 4) % 4);
        return Convert.FromBase64String(normalized);
    }
}
