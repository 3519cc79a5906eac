using Hostpanel.Sdk.Plugins.SignIn;
using Renrelia.Hostpanel.Plugins.GoogleSignIn.Domain;

namespace Renrelia.Hostpanel.Plugins.GoogleSignIn.Application.Interfaces;

/// <summary>
/// What the callback needs of Google. Every failure surfaces as a GoogleApiException, never as a
/// trust decision.
/// </summary>
public interface IGoogleOidcApi
{
    /// <summary>Exchanges the callback's code for the id_token, still unproved.</summary>
    Task<string> ExchangeCodeAsync(SignInCallbackContext context, CancellationToken ct);

    /// <summary>The signing keys, cached unless a refresh is asked for.</summary>
    Task<SigningKeySet> GetSigningKeysAsync(bool refresh, CancellationToken ct);
}
