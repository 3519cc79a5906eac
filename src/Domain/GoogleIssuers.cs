namespace Renrelia.Hostpanel.Plugins.GoogleSignIn.Domain;

/// <summary>
/// Google issues tokens under either of two issuer values. Anything else is a different provider,
/// whatever else the token claims.
/// </summary>
public static class GoogleIssuers
{
    public const string Https = "https://accounts.google.com";
    public const string Bare = "accounts.google.com";

    /// <summary>
    /// Exact ordinal match, so a different case, a trailing slash or surrounding whitespace is not
    /// Google.
    /// </summary>
    public static bool IsGoogle(string? issuer) =>
        string.Equals(issuer, Https, StringComparison.Ordinal) || string.Equals(issuer, Bare, StringComparison.Ordinal);
}
