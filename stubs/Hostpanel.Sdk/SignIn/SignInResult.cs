// A stand-in for the host panel's SDK, which can't be had: only the members the plug-in and the
// example call.
namespace Hostpanel.Sdk.Plugins.SignIn;

/// <summary>The provider's callback, with what the panel kept from the challenge.</summary>
public sealed record SignInCallbackContext(string Code, Uri RedirectUri, string CodeVerifier, string Nonce);

/// <summary>Who the provider says signed in; the panel binds the account.</summary>
public sealed record ExternalIdentity(string Subject, string? Email, bool EmailVerified, string? GivenName,
    string? FamilyName);

/// <summary>Why a sign-in failed, as the panel shows it.</summary>
public enum SignInFailureReason
{
    ProviderUnavailable,
    ProviderError,
    ProviderMisconfigured,
}

/// <summary>An identity, or the reason there is none.</summary>
public sealed class SignInResult
{
    private SignInResult(ExternalIdentity? identity, SignInFailureReason? failureReason)
    {
        Identity = identity;
        FailureReason = failureReason;
    }

    /// <summary>Set only on success.</summary>
    public ExternalIdentity? Identity { get; }

    /// <summary>Set only on failure.</summary>
    public SignInFailureReason? FailureReason { get; }

    public static SignInResult Succeeded(ExternalIdentity identity)
    {
        ArgumentNullException.ThrowIfNull(identity);
        return new SignInResult(identity, null);
    }

    public static SignInResult Failed(SignInFailureReason reason) => new(null, reason);
}
