namespace Renrelia.Hostpanel.Plugins.GoogleSignIn.Infrastructure.Configuration;

/// <summary>
/// Where the plugin looks for Google. This is infrastructure configuration: none of it is fetched
/// from the very provider it is meant to secure, because "fetch the issuer to check the issuer"
/// proves nothing.
/// </summary>
public sealed class GoogleEndpoints
{
    /// <summary>The largest answer accepted from Google, in bytes.</summary>
    public const int MaxAnswerBytes = 65536;

    /// <summary>
    /// Google's discovery document must never supply the authorization address: a document that could
    /// redirect users to another host would make discovery an authority it is only allowed to describe.
    /// </summary>
    public GoogleEndpoints(Uri authorization, Uri discovery)
    {
        // Checked before either is stored, so no instance holds a null address. Published is built
        // through this same constructor.
        ArgumentNullException.ThrowIfNull(authorization);
        ArgumentNullException.ThrowIfNull(discovery);
        // Both properties are get-only, so once built the authorization address cannot be swapped
        // for one taken from discovery.
        Authorization = authorization;
        Discovery = discovery;
    }

    /// <summary>Where the user is sent to authenticate. Configured, never discovered.</summary>
    public Uri Authorization { get; }

    /// <summary>Google's own OpenID Connect discovery document, which supplies the token and key references.</summary>
    public Uri Discovery { get; }

    /// <summary>
    /// How long any single call may take before the callback fails rather than stalls. Bounded so a
    /// provider that accepts the connection and then says nothing cannot hold the panel's request open.
    /// </summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);

    /// <summary>Google's published addresses.</summary>
    public static GoogleEndpoints Published { get; } = new(
        new Uri("https://accounts.google.com/o/oauth2/v2/auth"),
        new Uri("https://accounts.google.com/.well-known/openid-configuration"));
}
