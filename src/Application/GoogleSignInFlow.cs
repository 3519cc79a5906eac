using Hostpanel.Sdk.Plugins.SignIn;
using Renrelia.Hostpanel.Plugins.GoogleSignIn.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.GoogleSignIn.Domain;
using Renrelia.Hostpanel.Plugins.GoogleSignIn.Domain.Enums;
using Renrelia.Hostpanel.Plugins.GoogleSignIn.Domain.Exceptions;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.GoogleSignIn.Application;

/// <summary>
/// The callback: code → id_token, proved by the parse → find → verify → check order. A rejection
/// belongs to the earliest stage that can know it. Every <see cref="GoogleApiException"/> becomes a
/// <c>SignInResult</c> failure, so a dead answer never escapes as an exception and the panel always
/// has something to show the visitor.
/// </summary>
public sealed class GoogleSignInFlow
{
    public GoogleSignInFlow(IGoogleOidcApi api, string clientId, string? hostedDomain, TimeProvider time,
        ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(api);
        ArgumentException.ThrowIfNullOrEmpty(clientId);
        ArgumentNullException.ThrowIfNull(time);
        ArgumentNullException.ThrowIfNull(logger);
        _api = api;
        _clientId = clientId;
        _hostedDomain = hostedDomain;
        _time = time;
        _logger = logger;
    }

    private readonly IGoogleOidcApi _api;
    private readonly string _clientId;
    private readonly string? _hostedDomain;
    private readonly TimeProvider _time;
    private readonly ILogger _logger;

    /// <summary>Returns an identity only for a token built, signed, and checked by this flow.</summary>
    public async Task<SignInResult> CompleteAsync(SignInCallbackContext context, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(context);
        try
        {
            // A null or empty token from the exchange is refused by TryParse as malformed.
            string? idToken = await _api.ExchangeCodeAsync(context, ct);
            if (!JsonWebToken.TryParse(idToken, out JsonWebToken? token) || token is null)
            {
                return Refuse(IdTokenRejection.Malformed);
            }

            // Checked before the key lookup, so a token with a foreign algorithm never triggers a
            // key fetch or refresh.
            if (!IdTokenValidator.HasAllowedAlgorithm(token))
            {
                return Refuse(IdTokenRejection.UnsupportedAlgorithm);
            }

            SigningKey? key = await FindKeyAsync(token.KeyId, ct);
            if (key is null)
            {
                return Refuse(IdTokenRejection.UnknownKey);
            }

            // The clock is read after the key fetches, so time spent on the network counts against
            // the token.
            var expected = new IdTokenExpectations(_clientId, context.Nonce, _hostedDomain, _time.GetUtcNow(),
                IdTokenExpectations.DefaultSkew);
            IdTokenVerdict verdict = IdTokenValidator.Validate(token, key, expected);
            IdTokenClaims? claims = verdict.Claims;
            if (claims is null)
            {
                // Validate always sets a rejection when it has no claims; the fallback only keeps
                // this non-null.
                return Refuse(verdict.Rejection ?? IdTokenRejection.Malformed);
            }

            return SignInResult.Succeeded(ExternalIdentityFactory.Create(claims));
        }
        catch (GoogleApiException exception)
        {
            _logger.LogWarning("Google sign-in failed: {Operation} {Kind} {Status}",
                exception.Operation, exception.Kind, exception.Status);
            return SignInResult.Failed(ReasonOf(exception.Kind));
        }
    }

    /// <summary>
    /// A new GoogleFailureKind needs a mapping here. Otherwise this throws from inside the catch
    /// and the exception escapes.
    /// </summary>
    private static SignInFailureReason ReasonOf(GoogleFailureKind kind) =>
        kind switch
        {
            GoogleFailureKind.Unavailable => SignInFailureReason.ProviderUnavailable,
            GoogleFailureKind.UnreadableAnswer => SignInFailureReason.ProviderUnavailable,
            GoogleFailureKind.GrantRefused => SignInFailureReason.ProviderError,
            GoogleFailureKind.ClientRefused => SignInFailureReason.ProviderMisconfigured,
            _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "Unknown Google failure kind."),
        };

    // The key the header named, looked up in the cached set first, then once more in a fresh one (the
    // provider rotates its keys). Not found anywhere is a refusal, never a moment of trust.
    private async Task<SigningKey?> FindKeyAsync(string? keyId, CancellationToken ct)
    {
        if (keyId is null)
        {
            return null;
        }

        // At most two key fetches per callback. A kid missing from the refreshed set is refused,
        // not retried.
        SigningKeySet cached = await _api.GetSigningKeysAsync(false, ct);
        if (cached.TryFind(keyId, out SigningKey? key))
        {
            return key;
        }

        SigningKeySet fresh = await _api.GetSigningKeysAsync(true, ct);
        return fresh.TryFind(keyId, out key) ? key : null;
    }

    private SignInResult Refuse(IdTokenRejection rejection)
    {
        _logger.LogWarning("Google sign-in refused the id_token: {Rejection}", rejection);
        // Every rejection shows the visitor the same ProviderError; the specific reason goes only
        // to the log.
        return SignInResult.Failed(SignInFailureReason.ProviderError);
    }
}
