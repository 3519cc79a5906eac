// A stand-in for the host panel's SDK, which can't be had: only the members the plug-in and the
// example call.
namespace Hostpanel.Sdk.Plugins.SignIn;

/// <summary>
/// What the panel made for one sign-in: where the provider sends the browser back, the state and
/// nonce it will check, the PKCE challenge, and an optional hint of the account.
/// </summary>
public sealed record SignInChallengeContext(Uri RedirectUri, string State, string Nonce, string CodeChallenge,
    string? LoginHint);

/// <summary>How the panel sends the browser on.</summary>
public enum SignInResponseMode
{
    /// <summary>A redirect to the provider's address.</summary>
    ProviderRedirect,
}

/// <summary>The address the browser goes to, and how.</summary>
public sealed record SignInChallenge(Uri Address, SignInResponseMode Mode);
