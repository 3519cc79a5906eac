using System.Security.Cryptography;
using System.Text;
using Renrelia.Hostpanel.Plugins.GoogleSignIn.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.GoogleSignIn.Domain;

/// <summary>
/// Decides whether an id_token was meant for this login, now, by this server and this browser.
/// Pure: the transport is proved, the signature is checked, and the rest is decided here.
/// </summary>
public static class IdTokenValidator
{
    /// <summary>The only signature this flow honours; a foreign algorithm is refused before any verify runs.</summary>
    public const string Rs256 = "RS256";

    /// <summary>True when the algorithm is the one this flow will verify with.</summary>
    public static bool HasAllowedAlgorithm(JsonWebToken token)
    {
        ArgumentNullException.ThrowIfNull(token);
        return string.Equals(token.Algorithm, Rs256, StringComparison.Ordinal);
    }

    /// <summary>Checks the signature, then every claim; the first failure decides.</summary>
    public static IdTokenVerdict Validate(JsonWebToken token, SigningKey key, IdTokenExpectations expected)
    {
        ArgumentNullException.ThrowIfNull(token);
        ArgumentNullException.ThrowIfNull(key);
        ArgumentNullException.ThrowIfNull(expected);

        // A token naming any other algorithm never reaches an RSA verify.
        if (!HasAllowedAlgorithm(token))
        {
            return IdTokenVerdict.Rejected(IdTokenRejection.UnsupportedAlgorithm);
        }

        // The kid must equal this key's id exactly. A token with no kid never matches, because
        // KeyId is never null.
        if (!string.Equals(token.KeyId, key.KeyId, StringComparison.Ordinal)
            || !key.VerifyRs256(token.SigningInput, token.Signature))
        {
            return IdTokenVerdict.Rejected(IdTokenRejection.BadSignature);
        }

        // The payload is read only after the signature has proved it.
        if (!IdTokenClaims.TryRead(token.Payload, out IdTokenClaims? claims) || claims is null)
        {
            return IdTokenVerdict.Rejected(IdTokenRejection.Malformed);
        }

        IdTokenRejection? rejection = CheckClaims(claims, expected);
        // The checks run in a fixed order, so the reported rejection is the first one that fails.
        return rejection is null ? IdTokenVerdict.Accepted(claims) : IdTokenVerdict.Rejected(rejection.Value);
    }

    private static IdTokenRejection? CheckClaims(IdTokenClaims claims, IdTokenExpectations expected)
    {
        if (!GoogleIssuers.IsGoogle(claims.Issuer))
        {
            return IdTokenRejection.WrongIssuer;
        }

        // Ordinal and case-sensitive: a client id differing only in case is refused.
        if (!claims.Audiences.Contains(expected.ClientId, StringComparer.Ordinal))
        {
            return IdTokenRejection.WrongAudience;
        }

        // With several audiences, Google names which of them this token is for; when it did, the
        // token must be for this client.
        if (claims.Audiences.Count > 1 || claims.AuthorizedParty is not null)
        {
            // With two or more audiences, a missing azp fails here. A single audience with no azp
            // skips this check.
            if (!string.Equals(claims.AuthorizedParty, expected.ClientId, StringComparison.Ordinal))
            {
                return IdTokenRejection.WrongAudience;
            }
        }

        // With exp 10:00:00 and 2 minutes of skew, the token is accepted until just before
        // 10:02:00 and refused from 10:02:00 on.
        if (claims.ExpiresAt is not { } expiresAt || expiresAt + expected.Skew <= expected.Now)
        {
            return IdTokenRejection.Expired;
        }

        // With iat 10:05:00 and 2 minutes of skew, the token is accepted from 10:03:00 and refused
        // at 10:02:59.
        if (claims.IssuedAt is not { } issuedAt || issuedAt - expected.Skew > expected.Now)
        {
            return IdTokenRejection.IssuedInFuture;
        }

        if (!SameSecret(claims.Nonce, expected.Nonce))
        {
            return IdTokenRejection.WrongNonce;
        }

        string? requiredDomain = expected.HostedDomain;
        // Case is ignored. A token without hd is refused whenever a domain is required.
        if (requiredDomain is not null && !string.Equals(claims.HostedDomain, requiredDomain, StringComparison.OrdinalIgnoreCase))
        {
            return IdTokenRejection.WrongHostedDomain;
        }

        // The subject must be 1 to 255 characters long.
        if (string.IsNullOrEmpty(claims.Subject) || claims.Subject.Length > 255)
        {
            return IdTokenRejection.BadSubject;
        }

        return null;
    }

    // A nonce is a secret: compare in constant time.
    private static bool SameSecret(string? actual, string expected)
    {
        if (actual is null)
        {
            return false;
        }

        // FixedTimeEquals returns false at once for inputs of different lengths, so only the
        // length is not hidden.
        return CryptographicOperations.FixedTimeEquals(
            Encoding.UTF8.GetBytes(actual), Encoding.UTF8.GetBytes(expected));
    }
}
