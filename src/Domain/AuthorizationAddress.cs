using Hostpanel.Sdk.Plugins.SignIn;

namespace Renrelia.Hostpanel.Plugins.GoogleSignIn.Domain;

/// <summary>
/// Builds the URL the browser is sent to. Every name and value is encoded, so nothing a caller
/// supplies can write another query parameter: a <c>state</c> of <c>x&amp;client_id=attacker</c>
/// arrives at Google as data rather than as a second parameter.
/// </summary>
public static class AuthorizationAddress
{
    /// <summary>
    /// <c>openid</c> is what makes the result a sign-in at all. <c>email</c> and <c>profile</c> ask for
    /// who the person is and nothing else.
    /// </summary>
    public const string Scope = "openid email profile";

    public const string ResponseType = "code";

    /// <param name="authorizationEndpoint">From configuration, never from Google's discovery document.</param>
    /// <param name="hostedDomain">Restricts which accounts Google will authenticate; null for any.</param>
    public static Uri Build(
        Uri authorizationEndpoint,
        string clientId,
        SignInChallengeContext context,
        string? hostedDomain)
    {
        ArgumentNullException.ThrowIfNull(authorizationEndpoint);
        ArgumentException.ThrowIfNullOrEmpty(clientId);
        ArgumentNullException.ThrowIfNull(context);

        // Every value must be non-null, since Uri.EscapeDataString throws on null.
        var parameters = new List<KeyValuePair<string, string>>
        {
            new("client_id", clientId),
            new("response_type", ResponseType),
            new("scope", Scope),
            new("redirect_uri", context.RedirectUri.AbsoluteUri),
            new("state", context.State),
            new("nonce", context.Nonce),
            new("code_challenge", context.CodeChallenge),
            new("code_challenge_method", "S256"),
        };

        // Sent only when it has visible text, and sent untrimmed.
        if (!string.IsNullOrWhiteSpace(context.LoginHint))
        {
            parameters.Add(new("login_hint", context.LoginHint));
        }

        if (hostedDomain is not null)
        {
            parameters.Add(new("hd", hostedDomain));
        }

        var query = new System.Text.StringBuilder();
        foreach (var (name, value) in parameters)
        {
            // "&" goes only between pairs, never before the first or after the last.
            if (query.Length > 0)
            {
                query.Append('&');
            }

            // A state of "x&client_id=y" becomes "x%26client_id%3Dy", and the spaces in Scope
            // become %20.
            query.Append(Uri.EscapeDataString(name)).Append('=').Append(Uri.EscapeDataString(value));
        }

        // Setting Query replaces any query already on the configured endpoint rather than
        // appending to it.
        return new UriBuilder(authorizationEndpoint) { Query = query.ToString() }.Uri;
    }
}
