namespace Renrelia.Hostpanel.Plugins.GoogleSignIn.Domain.Enums;

/// <summary>Why an id_token was refused. Each value names the one check that failed first.</summary>
public enum IdTokenRejection
{
    /// <summary>Not a compact JWS token, or its claims could not be read.</summary>
    Malformed,

    /// <summary>The header names an algorithm other than RS256.</summary>
    UnsupportedAlgorithm,

    /// <summary>No key answers to the header's kid, even in a fresh set.</summary>
    UnknownKey,

    /// <summary>The signature does not prove the token with the key it named.</summary>
    BadSignature,

    WrongIssuer,

    /// <summary>The token is not for this client, by aud or by azp.</summary>
    WrongAudience,

    Expired,

    IssuedInFuture,

    /// <summary>The nonce is not the one this browser's challenge carried.</summary>
    WrongNonce,

    /// <summary>A hosted domain is required and the token names another, or none.</summary>
    WrongHostedDomain,

    /// <summary>The subject is missing or longer than 255 characters.</summary>
    BadSubject,
}
