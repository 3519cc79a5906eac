/*
 * Checks GoogleSettingsReader.TryReadClient against an in-memory configuration under the
 * integration:google-signin keys. A refused configuration shows up as a null result from Read.
 */
using Microsoft.Extensions.Configuration;
using Renrelia.Hostpanel.Plugins.GoogleSignIn.Infrastructure.Configuration;

namespace Renrelia.Hostpanel.Plugins.GoogleSignIn.Tests;

public sealed class GoogleSettingsReaderTests
{
    /// <summary>
    /// A null argument leaves its key present with no value. Read turns a false TryReadClient into
    /// null, so each test compares a single value.
    /// </summary>
    private static GoogleClientOptions? Read(string? clientId, string? clientSecret, string? hostedDomain = null)
    {
        IConfiguration configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["integration:google-signin:client_id"] = clientId,
            ["integration:google-signin:client_secret"] = clientSecret,
            ["integration:google-signin:hosted_domain"] = hostedDomain,
        }).Build();
        return new GoogleSettingsReader(configuration).TryReadClient(out GoogleClientOptions options) ? options : null;
    }

    /// <summary>
    /// Each row breaks one rule: a missing id, a blank secret, an id containing a space, a
    /// single-label host as the hosted domain, and a hosted domain with an empty label between its
    /// dots.
    /// </summary>
    [Theory]
    [InlineData(null, "secret", null)]
    [InlineData("id", "   ", null)]
    [InlineData("id with space", "secret", null)]
    [InlineData("id", "secret", "localhost")]
    [InlineData("id", "secret", "example..com")]
    public void Missing_or_malformed_values_leave_the_plugin_unconfigured(string? clientId, string? clientSecret,
        string? hostedDomain)
    {
        Assert.Null(Read(clientId, clientSecret, hostedDomain));
    }

    [Fact]
    public void Values_are_trimmed_and_the_hosted_domain_lowered()
    {
        // Surrounding spaces are trimmed from all three values, and only the hosted domain is
        // lower-cased.
        GoogleClientOptions? options = Read("  id  ", " secret ", "Example.COM");
        Assert.Equal(("id", "secret", "example.com"), (options?.ClientId, options?.ClientSecret, options?.HostedDomain));
    }
}
