/*
 * Keeps a 1 to 64 byte value only XOR-masked with a random mask of equal length, compares
 * candidates in constant time, and wipes the key, mask and masked bytes on disposal.
 */
using System.Security.Cryptography;

namespace TalnoVan.Security;

public sealed class GuardedFingerprint : IDisposable
{
    private readonly byte[] mask;
    private readonly byte[] maskedValue;
    private readonly byte[] proofKey = RandomNumberGenerator.GetBytes(32);
    private readonly byte[] proof;

    public GuardedFingerprint(ReadOnlySpan<byte> value)
    {
        if (value.Length is <= 0 or > 64) throw new ArgumentOutOfRangeException(nameof(value));
        mask = RandomNumberGenerator.GetBytes(value.Length);
        maskedValue = new byte[value.Length];
        for (var i = 0; i < value.Length; i += 1) maskedValue[i] = (byte)(value[i] ^ mask[i]);
        proof = HMACSHA256.HashData(proofKey, maskedValue);
    }

    public bool Matches(ReadOnlySpan<byte> value)
    {
        // A recomputed HMAC must equal the construction-time proof, so altered stored bytes fail
        // every match; wrong lengths fail first.
        if (value.Length != maskedValue.Length ||
            !CryptographicOperations.FixedTimeEquals(proof, HMACSHA256.HashData(proofKey, maskedValue)))
        {
            return false;
        }

        // Masking the candidate the same way means the stored value is never unmasked.
        Span<byte> maskedCandidate = stackalloc byte[value.Length];
        for (var i = 0; i < value.Length; i += 1) maskedCandidate[i] = (byte)(value[i] ^ mask[i]);
        return CryptographicOperations.FixedTimeEquals(maskedCandidate, maskedValue);
    }

    public void Dispose()
    {
        CryptographicOperations.ZeroMemory(proofKey);
        CryptographicOperations.ZeroMemory(mask);
        CryptographicOperations.ZeroMemory(maskedValue);
    }
}
