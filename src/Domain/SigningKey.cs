using System.Security.Cryptography;

namespace Renrelia.Hostpanel.Plugins.GoogleSignIn.Domain;

/// <summary>
/// A verification key for an id_token signature. It holds public values only: a private half is not
/// refused, it is useless here, because this class can only verify.
/// </summary>
public sealed class SigningKey
{
    /// <summary>Keys smaller than 2048 bits are refused, never used.</summary>
    public const int MinModulusBits = 2048;

    private readonly byte[] _modulus;
    private readonly byte[] _exponent;

    /// <summary>
    /// Only nulls are refused here. Key size is judged at verify time, so a weak key can be built
    /// but never verifies.
    /// </summary>
    public SigningKey(string keyId, byte[] modulus, byte[] exponent)
    {
        ArgumentNullException.ThrowIfNull(keyId);
        ArgumentNullException.ThrowIfNull(modulus);
        ArgumentNullException.ThrowIfNull(exponent);
        KeyId = keyId;
        _modulus = modulus;
        _exponent = exponent;
    }

    /// <summary>The <c>kid</c> header value the key answers to.</summary>
    public string KeyId { get; }

    /// <summary>True when the modulus is large enough to be worth verifying with.</summary>
    public bool IsStrongEnough => ModulusBits(_modulus) >= MinModulusBits && _exponent.Length != 0;

    /// <summary>True when the RSA signature proves the data was signed with this key.</summary>
    public bool VerifyRs256(byte[] data, byte[] signature)
    {
        if (!IsStrongEnough)
        {
            return false;
        }

        try
        {
            using var rsa = RSA.Create();
            // Importing only the modulus and exponent gives a public key.
            rsa.ImportParameters(new RSAParameters { Modulus = _modulus, Exponent = _exponent });
            // RS256 means SHA-256 with PKCS#1 v1.5 padding.
            return rsa.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch (CryptographicException)
        {
            // A malformed key or signature reads as "not proved" instead of throwing.
            return false;
        }
    }

    // Leading zero bytes carry no bits.
    private static int ModulusBits(byte[] modulus)
    {
        int start = 0;
        while (start < modulus.Length && modulus[start] == 0)
        {
            start++;
        }

        if (start == modulus.Length)
        {
            return 0;
        }

        byte top = modulus[start];
        int bits = 0;
        while (top != 0)
        {
            bits++;
            top >>= 1;
        }

        // Example: 257 bytes starting 0x00 0xC5 gives start 1 and 8 top bits, so (257 - 1 - 1) * 8
        // + 8 = 2048. 256 bytes starting 0x7F give 2047, which is refused.
        return ((modulus.Length - start - 1) * 8) + bits;
    }
}
