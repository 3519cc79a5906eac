using Hostpanel.Sdk.Plugins.SignIn;

namespace Renrelia.Hostpanel.Plugins.GoogleSignIn.Domain;

/// <summary>
/// Turns verified claims into the SDK's identity type. Lives here rather than on the SDK type so the
/// Google vocabulary stays next to the rest of the Google mapping.
/// </summary>
public static class ExternalIdentityFactory
{
    public static ExternalIdentity Create(IdTokenClaims claims)
    {
        ArgumentNullException.ThrowIfNull(claims);

        // A blank address, or one over 254 characters, is dropped to null.
        var email = string.IsNullOrWhiteSpace(claims.Email) || claims.Email!.Length > 254
            ? null
            : claims.Email;

        // Verified is true only when the email was kept, and a missing subject becomes an empty
        // string.
        return new ExternalIdentity(
            claims.Subject ?? string.Empty,
            email,
            email is not null && claims.EmailVerified,
            TrimmedOrNull(claims.GivenName),
            TrimmedOrNull(claims.FamilyName));
    }

    private static string? TrimmedOrNull(string? name) => string.IsNullOrWhiteSpace(name) ? null : name.Trim();

}
