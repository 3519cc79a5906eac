/*
 * Builds compact tokens as IdTokenValidator expects them. The header carries RS256 and the kid,
 * the payload is the given JSON, and an RSA PKCS#1 v1.5 SHA-256 signature covers the ASCII bytes
 * of header.payload. Each part is unpadded base64url. PublicKey turns the key's public half into
 * the SigningKey the validator checks against.
 */
using System.Security.Cryptography;
using System.Text;
using Renrelia.Hostpanel.Plugins.GoogleSignIn.Domain;

namespace Renrelia.Hostpanel.Plugins.GoogleSignIn.Tests;

/// <summary>Signs compact RS256 tokens with a key the test made.</summary>
internal static class TestTokens
{
    public static string Sign(RSA signer, string keyId, string payload)
    {
        // The doubled dollar sign makes single braces literal JSON, and only the double braces
        // insert keyId.
        string input = Encode($$"""{"alg":"RS256","kid":"{{keyId}}"}""") + "." + Encode(payload);
        byte[] signature = signer.SignData(Encoding.ASCII.GetBytes(input), HashAlgorithmName.SHA256,
            RSASignaturePadding.Pkcs1);
        return input + "." + System.Buffers.Text.Base64Url.EncodeToString(signature);
    }

    public static SigningKey PublicKey(RSA key, string keyId)
    {
        // Passing false exports only the public modulus and exponent.
        RSAParameters parameters = key.ExportParameters(false);
        return new SigningKey(keyId, parameters.Modulus!, parameters.Exponent!);
    }

    private static string Encode(string json) => System.Buffers.Text.Base64Url.EncodeToString(Encoding.UTF8.GetBytes(json));
}
