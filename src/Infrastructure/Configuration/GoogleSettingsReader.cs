using System.Text.RegularExpressions;
using Microsoft.Extensions.Configuration;

namespace Renrelia.Hostpanel.Plugins.GoogleSignIn.Infrastructure.Configuration;

/// <summary>
/// Reads the credential the panel's owner configured. It never substitutes a default and never falls
/// back to anything else: a sign-in button with no credential behind it would be worse than no button,
/// because clicking it would fail at the end of a round trip through Google.
/// </summary>
public sealed partial class GoogleSettingsReader
{
    private const string PluginId = "google-signin";
    private const int MaxCredentialLength = 512;

    /// <summary>
    /// Lowercase only, so callers lowercase before matching. Total 1–253 characters, labels 1–63
    /// with no edge hyphen, at least one dot, and letters-only final label. "example.co.uk"
    /// matches; "localhost" does not.
    /// </summary>
    [GeneratedRegex(@"^(?=.{1,253}$)([a-z0-9]([a-z0-9-]{0,61}[a-z0-9])?\.)+[a-z]{2,63}$", RegexOptions.CultureInvariant)]
    private static partial Regex DomainPattern();

    private readonly IConfiguration _configuration;

    public GoogleSettingsReader(IConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        _configuration = configuration;
    }

    /// <exception cref="InvalidOperationException">
    /// The credential is missing or malformed. Thrown rather than returned, because a partial
    /// credential is not a state the rest of the plugin is permitted to work in.
    /// </exception>
    public GoogleClientOptions ReadClient()
    {
        var clientId = Read(GoogleConfigKeys.ClientId);
        // Read has already trimmed, so this rejects whitespace inside the ID. The secret gets no
        // such check.
        if (clientId is null || clientId.Length > MaxCredentialLength || clientId.Any(char.IsWhiteSpace))
        {
            throw Invalid("The client ID is missing or malformed.");
        }

        var clientSecret = Read(GoogleConfigKeys.ClientSecret);
        if (clientSecret is null || clientSecret.Length > MaxCredentialLength)
        {
            throw Invalid("The client secret is missing or too long.");
        }

        // Lowercased before matching because the pattern has no uppercase. "Example.COM" is stored
        // as "example.com".
        var hostedDomain = Read(GoogleConfigKeys.HostedDomain)?.ToLowerInvariant();
        if (hostedDomain is not null && !DomainPattern().IsMatch(hostedDomain))
        {
            throw Invalid("The Google Workspace domain is not a domain name.");
        }

        return new GoogleClientOptions(clientId, clientSecret, hostedDomain);
    }

    public bool TryReadClient(out GoogleClientOptions options)
    {
        try
        {
            options = ReadClient();
            return true;
        }
        catch (InvalidOperationException)
        {
            // On false, options is null and must not be used.
            options = null!;
            return false;
        }
    }

    private static InvalidOperationException Invalid(string message) => new($"Google sign-in: {message}");

    private string? Read(string key)
    {
        var value = _configuration[$"integration:{PluginId}:{key}"];
        // A whitespace-only value counts as missing, so it fails the required checks instead of
        // passing as blank.
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

}
