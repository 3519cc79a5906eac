using Renrelia.Hostpanel.Plugins.GoogleSignIn.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.GoogleSignIn.Domain;

/// <summary>The outcome of validating an id_token: an identity, or the one reason for refusal.</summary>
public sealed class IdTokenVerdict
{
    /// <summary>
    /// Exactly one of Claims and Rejection is set; callers test Claims for null.
    /// </summary>
    private IdTokenVerdict(IdTokenClaims? claims, IdTokenRejection? rejection)
    {
        Claims = claims;
        Rejection = rejection;
    }

    public IdTokenClaims? Claims { get; }

    public IdTokenRejection? Rejection { get; }

    public static IdTokenVerdict Accepted(IdTokenClaims claims)
    {
        // A success without claims would look like a rejection, so it is refused here.
        ArgumentNullException.ThrowIfNull(claims);
        return new IdTokenVerdict(claims, null);
    }

    public static IdTokenVerdict Rejected(IdTokenRejection rejection) => new(null, rejection);
}
