namespace Renrelia.Hostpanel.Plugins.GoogleSignIn.Domain;

/// <summary>The binding the browser proved, the instant the check happens, and how much clock skew is allowed.</summary>
public sealed class IdTokenExpectations
{
    /// <summary>The clock skew allowed by default: two minutes.</summary>
    public static readonly TimeSpan DefaultSkew = TimeSpan.FromMinutes(2);

    /// <summary>
    /// An empty client id or nonce throws here rather than reaching a comparison.
    /// </summary>
    public IdTokenExpectations(string clientId, string nonce, string? hostedDomain, DateTimeOffset now, TimeSpan skew)
    {
        ArgumentException.ThrowIfNullOrEmpty(clientId);
        ArgumentException.ThrowIfNullOrEmpty(nonce);
        ClientId = clientId;
        Nonce = nonce;
        HostedDomain = hostedDomain;
        Now = now;
        // Skew is applied both ways: it extends expiry and tolerates an iat that far ahead of Now.
        Skew = skew;
    }

    public string ClientId { get; }

    public string Nonce { get; }

    /// <summary>The required hosted domain, or null when any Google account may sign in.</summary>
    public string? HostedDomain { get; }

    public DateTimeOffset Now { get; }

    public TimeSpan Skew { get; }
}
