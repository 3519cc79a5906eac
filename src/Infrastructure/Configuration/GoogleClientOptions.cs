namespace Renrelia.Hostpanel.Plugins.GoogleSignIn.Infrastructure.Configuration;

/// <summary>
/// The panel's credential for its own Google OAuth client, read from plugin configuration and never
/// written back. It is deliberately separate from <see cref="GoogleEndpoints"/>: the credential is
/// something an owner supplies, where the endpoints are published by Google.
/// </summary>
public sealed class GoogleClientOptions
{
    /// <summary>
    /// Stores values as given, with no checks of its own. ReadClient trims and validates them
    /// before calling this.
    /// </summary>
    public GoogleClientOptions(string clientId, string clientSecret, string? hostedDomain)
    {
        ClientId = clientId;
        ClientSecret = clientSecret;
        HostedDomain = hostedDomain;
    }

    /// <remarks>Public: it is sent to the user's browser in the authorization request.</remarks>
    public string ClientId { get; }

    /// <remarks>Secret: it authenticates the token exchange and must never reach a client.</remarks>
    public string ClientSecret { get; }

    /// <summary>The Google Workspace domain staff sign in with, or null to allow any account.</summary>
    public string? HostedDomain { get; }
}

/// <summary>Where the credential lives. Kept beside the reader that produces it.</summary>
public static class GoogleConfigKeys
{
    /// <summary>
    /// Each is the last segment of the path GoogleSettingsReader reads, for example
    /// integration:google-signin:client_id.
    /// </summary>
    public const string ClientId = "client_id";
    public const string ClientSecret = "client_secret";
    public const string HostedDomain = "hosted_domain";

    /// <summary>
    /// Every key the reader looks up, in the order ReadClient reads them.
    /// </summary>
    public static IReadOnlyList<string> All { get; } = [ClientId, ClientSecret, HostedDomain];
}
