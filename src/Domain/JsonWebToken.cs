using System.Text;
using System.Text.Json;

namespace Renrelia.Hostpanel.Plugins.GoogleSignIn.Domain;

/// <summary>
/// A JWS token, split into what is signed and what is claimed. This type signature-checks nothing; a
/// caller that has not still reads nothing of the payload.
/// </summary>
public sealed class JsonWebToken
{
    /// <summary>A guard against an unbounded string; an id_token is a few kilobytes.</summary>
    public const int MaxLength = 16_384;

    private JsonWebToken(string algorithm, string? keyId, byte[] signingInput, byte[] payload, byte[] signature)
    {
        Algorithm = algorithm;
        KeyId = keyId;
        SigningInput = signingInput;
        Payload = payload;
        Signature = signature;
    }

    /// <summary>The algorithm the token names for itself.</summary>
    public string Algorithm { get; }

    public string? KeyId { get; }

    /// <summary>The exact bytes that were signed.</summary>
    public byte[] SigningInput { get; }

    public byte[] Payload { get; }

    public byte[] Signature { get; }

    /// <summary>Parses a compact token; false at the first sign of anything else.</summary>
    public static bool TryParse(string? text, out JsonWebToken? token)
    {
        token = null;
        // Length is checked before Split, so oversized input is refused before any part is
        // allocated.
        if (string.IsNullOrEmpty(text) || text.Length > MaxLength)
        {
            return false;
        }

        string[] parts = text.Split('.');
        // Exactly three segments. Any other count, such as the five-segment encrypted form, is
        // refused.
        if (parts.Length != PartCount
            || !Base64Url.TryDecode(parts[0], out byte[]? header)
            || !Base64Url.TryDecode(parts[1], out byte[]? payload)
            || !Base64Url.TryDecode(parts[2], out byte[]? signature)
            || signature.Length == 0)
        {
            return false;
        }

        if (!TryReadHeader(header, out string algorithm, out string? keyId))
        {
            return false;
        }

        // These are the received header and payload characters, not re-encoded JSON; the signature
        // covers exactly these bytes.
        var signingInput = Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]);
        token = new JsonWebToken(algorithm, keyId, signingInput, payload, signature);
        return true;
    }

    // header.payload.signature
    private const int PartCount = 3;

    private static bool TryReadHeader(byte[] header, out string algorithm, out string? keyId)
    {
        algorithm = string.Empty;
        keyId = null;
        try
        {
            using var document = JsonDocument.Parse(header);
            JsonElement root = document.RootElement;
            // The header must be an object with a string alg. A non-string kid is ignored and
            // leaves KeyId null, which later finds no key.
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("alg", out JsonElement alg)
                || alg.ValueKind != JsonValueKind.String)
            {
                return false;
            }

            algorithm = alg.GetString() ?? string.Empty;
            if (root.TryGetProperty("kid", out JsonElement kid) && kid.ValueKind == JsonValueKind.String)
            {
                keyId = kid.GetString();
            }

            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }
}
