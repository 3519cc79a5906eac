/*
 * Holds the claims of an id_token payload and reads them from its JSON. TryRead is strict about
 * the payload's shape and about aud, exp and iat, failing the whole read on a wrong type. It is
 * lenient elsewhere: any other claim that is absent or not a string becomes null, and
 * IdTokenValidator refuses a token missing a claim it needs.
 */
using System.Text.Json;

namespace Renrelia.Hostpanel.Plugins.GoogleSignIn.Domain;

/// <summary>
/// The claims read out of a validly signed id_token. A token this build cannot make sense of is "not
/// read", never a half-empty success.
/// </summary>
public sealed class IdTokenClaims
{
    /// <summary>
    /// Stores the values exactly as given, with no checks; TryRead is where types are enforced.
    /// </summary>
    public IdTokenClaims(string? issuer, IReadOnlyList<string> audiences, string? authorizedParty,
        string? subject, DateTimeOffset? expiresAt, DateTimeOffset? issuedAt, string? nonce,
        string? hostedDomain, string? email, bool emailVerified, string? givenName, string? familyName)
    {
        Issuer = issuer;
        Audiences = audiences;
        AuthorizedParty = authorizedParty;
        Subject = subject;
        ExpiresAt = expiresAt;
        IssuedAt = issuedAt;
        Nonce = nonce;
        HostedDomain = hostedDomain;
        Email = email;
        EmailVerified = emailVerified;
        GivenName = givenName;
        FamilyName = familyName;
    }

    public string? Issuer { get; }

    public IReadOnlyList<string> Audiences { get; }

    public string? AuthorizedParty { get; }

    public string? Subject { get; }

    public DateTimeOffset? ExpiresAt { get; }

    public DateTimeOffset? IssuedAt { get; }

    public string? Nonce { get; }

    public string? HostedDomain { get; }

    public string? Email { get; }

    public bool EmailVerified { get; }

    public string? GivenName { get; }

    public string? FamilyName { get; }

    /// <summary>Reads the claims object. A non-object payload or a claim of the wrong type fails.</summary>
    public static bool TryRead(byte[] payload, out IdTokenClaims? claims)
    {
        claims = null;
        try
        {
            using var document = JsonDocument.Parse(payload);
            JsonElement root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return false;
            }

            // Only these three can fail the read; the rest cannot, since Text and IsTrue fall back
            // to null or false.
            if (!TryReadAudiences(root, out IReadOnlyList<string> audiences)
                || !TryReadTime(root, "exp", out DateTimeOffset? expires)
                || !TryReadTime(root, "iat", out DateTimeOffset? issued))
            {
                return false;
            }

            claims = new IdTokenClaims(
                Text(root, "iss"),
                audiences,
                Text(root, "azp"),
                Text(root, "sub"),
                expires,
                issued,
                Text(root, "nonce"),
                Text(root, "hd"),
                Text(root, "email"),
                IsTrue(root, "email_verified"),
                Text(root, "given_name"),
                Text(root, "family_name"));
            return true;
        }
        catch (JsonException)
        {
            // Invalid JSON is reported as not read rather than thrown to the caller.
            return false;
        }
    }

    /// <summary>
    /// A claim of any other kind reads as absent: "sub": 123 gives a null Subject, which the
    /// validator refuses as BadSubject.
    /// </summary>
    private static string? Text(JsonElement root, string name) =>
        root.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>
    /// Accepts the JSON literal true or the string "true" in any case, such as "True"; anything
    /// else, including absence, is false.
    /// </summary>
    private static bool IsTrue(JsonElement root, string name) =>
        root.TryGetProperty(name, out JsonElement value)
        && value.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.String => string.Equals(value.GetString(), "true", StringComparison.OrdinalIgnoreCase),
            _ => false,
        };

    private static bool TryReadAudiences(JsonElement root, out IReadOnlyList<string> audiences)
    {
        audiences = Array.Empty<string>();
        if (!root.TryGetProperty("aud", out JsonElement value))
        {
            // A missing aud is a successful read with no audiences; the validator then finds no
            // match for the client and refuses it.
            return true;
        }

        if (value.ValueKind == JsonValueKind.String)
        {
            // A single string becomes a one-item list, so callers handle both aud forms alike.
            audiences = new[] { value.GetString() ?? string.Empty };
            return true;
        }

        if (value.ValueKind != JsonValueKind.Array)
        {
            return false;
        }

        var collected = new List<string>();
        foreach (JsonElement item in value.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.String)
            {
                // One non-string entry fails the whole read instead of being skipped.
                return false;
            }

            collected.Add(item.GetString() ?? string.Empty);
        }

        audiences = collected;
        return true;
    }

    private static bool TryReadTime(JsonElement root, string name, out DateTimeOffset? time)
    {
        time = null;
        if (!root.TryGetProperty(name, out JsonElement value))
        {
            // Absence is not an error here; a null time is refused later by the expiry and
            // issued-at checks.
            return true;
        }

        if (value.ValueKind != JsonValueKind.Number || !value.TryGetDouble(out double seconds))
        {
            return false;
        }

        // The upper bound is the largest second DateTimeOffset.FromUnixTimeSeconds accepts, so the
        // conversion below cannot throw; negative times are refused too.
        if (double.IsNaN(seconds) || seconds is < 0 or > 253_402_300_799D)
        {
            return false;
        }

        // Fractions are floored: 1700000000.9 becomes 1700000000.
        time = DateTimeOffset.FromUnixTimeSeconds((long)Math.Floor(seconds));
        return true;
    }
}
