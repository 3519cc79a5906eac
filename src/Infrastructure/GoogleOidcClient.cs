/*
 * Talks to Google's OpenID Connect endpoints: it reads the discovery document, trades an
 * authorization code for an ID token, and fetches RSA signing keys. Both public methods first get
 * provider metadata from the shared cache, handing it ReadDiscoveryAsync as the loader. Key reads
 * also go through the cache, with ReadKeysAsync as the loader. Every request passes through
 * SendAsync, which adds a JSON Accept header, reads a size-bounded body and turns transport
 * failures into GoogleApiException. Non-OK statuses and unparseable bodies also become
 * GoogleApiException with a failure kind.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using Hostpanel.Sdk.Plugins.Http;
using Hostpanel.Sdk.Plugins.SignIn;
using Renrelia.Hostpanel.Plugins.GoogleSignIn.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.GoogleSignIn.Domain;
using Renrelia.Hostpanel.Plugins.GoogleSignIn.Domain.Enums;
using Renrelia.Hostpanel.Plugins.GoogleSignIn.Domain.Exceptions;
using Renrelia.Hostpanel.Plugins.GoogleSignIn.Infrastructure.Configuration;
using Renrelia.Hostpanel.Plugins.GoogleSignIn.Infrastructure.Dtos;
namespace Renrelia.Hostpanel.Plugins.GoogleSignIn.Infrastructure;

internal sealed class GoogleOidcClient(HttpClient http, PluginHttp pluginHttp, GoogleClientOptions options, GoogleEndpoints endpoints, ProviderMetadataCache cache, TimeProvider time) : IGoogleOidcApi
{
    private const string DiscoveryOperation = "read discovery document";
    private const string KeysOperation = "read signing keys";
    private const string ExchangeOperation = "exchange code";
    private const string AuthorizationCodeGrant = "authorization_code";
    private const string InvalidClient = "invalid_client";
    private const string UnauthorizedClient = "unauthorized_client";
    private const string RsaKeyType = "RSA";
    private const string SignatureUse = "sig";
    /// <summary>
    /// Applied before filtering: only the first 20 JWKS entries are examined, so if all of them are
    /// unusable the set is empty even when later entries are valid.
    /// </summary>
    private const int MaxKeys = 20;

    public async Task<string> ExchangeCodeAsync(SignInCallbackContext context, CancellationToken ct)
    {
        // Metadata is resolved on every exchange, so the token endpoint always comes from the
        // discovery document rather than configuration.
        ProviderMetadata metadata = await cache.GetMetadataAsync(ReadDiscoveryAsync, time.GetUtcNow(), ct);
        List<KeyValuePair<string, string>> form = new()
        {
            new("grant_type", AuthorizationCodeGrant),
            new("code", context.Code),
            new("redirect_uri", context.RedirectUri.AbsoluteUri),
            new("client_id", options.ClientId),
            new("client_secret", options.ClientSecret),
            new("code_verifier", context.CodeVerifier),
        };
        using HttpRequestMessage request = new(HttpMethod.Post, metadata.TokenEndpoint)
        {
            Content = new FormUrlEncodedContent(form),
        };
        (HttpStatusCode status, byte[] answer) = await SendAsync(request, metadata.TokenEndpoint, ExchangeOperation, ct);
        // Anything but 200 fails here, including other 2xx codes, which KindOfTokenError maps to
        // UnreadableAnswer.
        if (status != HttpStatusCode.OK)
        {
            throw new GoogleApiException(ExchangeOperation, KindOfTokenError(status, answer), (int)status);
        }
        TokenWire wire = Read<TokenWire>(answer, ExchangeOperation);
        // A 200 body without an ID token is treated like malformed JSON.
        if (string.IsNullOrEmpty(wire.IdToken))
        {
            throw new GoogleApiException(ExchangeOperation, GoogleFailureKind.UnreadableAnswer, (int)status);
        }
        return wire.IdToken;
    }

    public async Task<SigningKeySet> GetSigningKeysAsync(bool refresh, CancellationToken ct)
    {
        ProviderMetadata metadata = await cache.GetMetadataAsync(ReadDiscoveryAsync, time.GetUtcNow(), ct);

        return await cache.GetKeysAsync((token) => ReadKeysAsync(metadata.JwksUri, token), refresh, time.GetUtcNow(), ct);
    }

    private static T Read<T>(byte[] answer, string operation) where T : class
    {
        try
        {
            // Deserialize returns null for a literal JSON null, which is reported the same way as
            // a syntax error.
            T? wire = JsonSerializer.Deserialize<T>(answer);
            return wire ?? throw new GoogleApiException(operation, GoogleFailureKind.UnreadableAnswer);
        }
        catch (JsonException)
        {
            throw new GoogleApiException(operation, GoogleFailureKind.UnreadableAnswer);
        }
    }

    private static GoogleFailureKind KindOfTokenError(HttpStatusCode status, byte[] answer)
    {
        // Throttling and server errors count as temporary: 429 or 503 both give Unavailable.
        if (status == HttpStatusCode.TooManyRequests || (int)status >= 500)
        {
            return GoogleFailureKind.Unavailable;
        }
        // Leftover statuses below 400, such as 204 or 302, mean an unexpected answer rather than a
        // refusal.
        if ((int)status < 400)
        {
            return GoogleFailureKind.UnreadableAnswer;
        }
        string? error;
        try
        {
            // An unparseable error body leaves the code null, so it falls through to GrantRefused.
            error = JsonSerializer.Deserialize<TokenErrorWire>(answer)?.Error;
        }
        catch (JsonException)
        {
            error = null;
        }
        // A 401 with error invalid_client gives ClientRefused; a 400 with invalid_grant gives
        // GrantRefused.
        if (error is InvalidClient or UnauthorizedClient)
        {
            return GoogleFailureKind.ClientRefused;
        }
        return GoogleFailureKind.GrantRefused;
    }

    private static bool TryHttps(string? text, out Uri? address)
    {
        address = null;
        // Requires an absolute https address with no user info; for example, an address with a
        // user name before the host is rejected.
        if (!Uri.TryCreate(text, UriKind.Absolute, out Uri? uri) || uri.Scheme != Uri.UriSchemeHttps
            || uri.UserInfo.Length > 0)
        {
            return false;
        }
        address = uri;
        return true;
    }

    private static SigningKey? ToSigningKey(JwkWire jwk)
    {
        // A key is kept only if it is RSA, has a key id, has use absent or sig, has alg absent or
        // RS256, and its modulus and exponent decode as Base64Url.
        if (!string.Equals(jwk.KeyType, RsaKeyType, StringComparison.Ordinal)
            || string.IsNullOrEmpty(jwk.KeyId)
            || jwk.Use is not null && !string.Equals(jwk.Use, SignatureUse, StringComparison.Ordinal)
            || jwk.Algorithm is not null && !string.Equals(jwk.Algorithm, IdTokenValidator.Rs256, StringComparison.Ordinal)
            || !Base64Url.TryDecode(jwk.Modulus, out byte[]? modulus)
            || !Base64Url.TryDecode(jwk.Exponent, out byte[]? exponent))
        {
            return null;
        }
        SigningKey key = new(jwk.KeyId, modulus, exponent);
        // Keys whose IsStrongEnough is false are dropped silently instead of failing the whole
        // set.
        return key.IsStrongEnough ? key : null;
    }

    private async Task<ProviderMetadata> ReadDiscoveryAsync(CancellationToken ct)
    {
        using HttpRequestMessage request = new(HttpMethod.Get, endpoints.Discovery);
        (HttpStatusCode status, byte[] answer) = await SendAsync(request, endpoints.Discovery, DiscoveryOperation, ct);
        // Unlike the token exchange, any non-200 discovery status is reported as Unavailable.
        if (status != HttpStatusCode.OK)
        {
            throw new GoogleApiException(DiscoveryOperation, GoogleFailureKind.Unavailable, (int)status);
        }
        DiscoveryWire wire = Read<DiscoveryWire>(answer, DiscoveryOperation);
        // The issuer must match exactly, with ordinal comparison. Both endpoints the client later
        // contacts must be https.
        if (!string.Equals(wire.Issuer, GoogleIssuers.Https, StringComparison.Ordinal)
            || !TryHttps(wire.TokenEndpoint, out Uri? tokenEndpoint) || tokenEndpoint is null
            || !TryHttps(wire.JwksUri, out Uri? jwksUri) || jwksUri is null)
        {
            throw new GoogleApiException(DiscoveryOperation, GoogleFailureKind.UnreadableAnswer, (int)status);
        }
        return new(tokenEndpoint, jwksUri);
    }

    private async Task<SigningKeySet> ReadKeysAsync(Uri address, CancellationToken ct)
    {
        using HttpRequestMessage request = new(HttpMethod.Get, address);
        (HttpStatusCode status, byte[] answer) = await SendAsync(request, address, KeysOperation, ct);
        if (status != HttpStatusCode.OK)
        {
            throw new GoogleApiException(KeysOperation, GoogleFailureKind.Unavailable, (int)status);
        }
        JwksWire jwks = Read<JwksWire>(answer, KeysOperation);
        // A document without a keys array yields an empty set rather than an error.
        IEnumerable<JwkWire> candidates = jwks.Keys ?? [];
        // Take comes before the filter, so rejected entries still use up the 20-entry limit.
        List<SigningKey> keys = candidates.Take(MaxKeys).Select(ToSigningKey).OfType<SigningKey>().ToList();
        return new SigningKeySet(keys);
    }

    private async Task<(HttpStatusCode Status, byte[] Answer)> SendAsync(HttpRequestMessage request, Uri address, string operation, CancellationToken ct)
    {
        // The header is added here so every caller gets it without setting it itself.
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        try
        {
            using HttpResponseMessage response = await pluginHttp.SendAsync(http, request, GoogleEndpoints.Timeout, ct);
            // Done before the body is read, so the bounded read only happens after this check.
            PluginHttp.EnsureFinalHost(response, address);
            byte[] answer = await pluginHttp.ReadBoundedAsync(response, GoogleEndpoints.MaxAnswerBytes, GoogleEndpoints.Timeout, ct);
            return (response.StatusCode, answer);
        }
        catch (PluginHttpException)
        {
            // No status is attached because the failure happened before or while reading the
            // response.
            throw new GoogleApiException(operation, GoogleFailureKind.Unavailable);
        }
    }
}
