// A stand-in for the host panel's SDK, which can't be had: only the members the plug-in and the
// example call.
namespace Hostpanel.Sdk.Plugins.SignIn;

/// <summary>A sign-in provider the panel offers beside its own passwords.</summary>
public interface ISignInPlugin
{
    /// <summary>The key the panel links an account to this provider by.</summary>
    string ProviderKey { get; }

    /// <summary>False hides the provider's button.</summary>
    bool IsConfigured { get; }

    /// <summary>Where the browser is sent to sign in.</summary>
    Task<SignInChallenge> CreateChallengeAsync(SignInChallengeContext context, CancellationToken ct);

    /// <summary>Turns the provider's callback into an identity or a failure.</summary>
    Task<SignInResult> CompleteAsync(SignInCallbackContext context, CancellationToken ct);
}
