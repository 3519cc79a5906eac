// A plain stand-in for Google's sign-in service, which is not rebuilt and never called over the
// network: an HttpMessageHandler that answers discovery, the keys and the token endpoint on the
// addresses the plug-in uses, plus the two things a browser and Google's staff do (sign in, rotate
// the key). Everything it answers is computed from what it is sent.
using System.Buffers.Text;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Web;

namespace Stubs.Google;

/// <summary>The Google account that signs in.</summary>
public sealed record GoogleAccount(string Email, string? GivenName, string? FamilyName, string? HostedDomain);

/// <summary>Google's sign-in service for one OAuth client, behind an HttpClient.</summary>
public sealed class GoogleSignInStandIn : HttpMessageHandler
{
    public const string Issuer = "https://accounts.google.com";
    public static readonly Uri Discovery = new("https://accounts.google.com/.well-known/openid-configuration");
    public static readonly Uri TokenEndpoint = new("https://oauth2.googleapis.com/token");
    public static readonly Uri JwksUri = new("https://www.googleapis.com/oauth2/v3/certs");

    private readonly string _clientId;
    private readonly string _clientSecret;
    private readonly TimeProvider _time;
    private readonly Lock _lock = new();
    private readonly Dictionary<string, Grant> _codes = new(StringComparer.Ordinal);
    private RSA _key = RSA.Create(2048);
    private string _keyId = NewId();

    public GoogleSignInStandIn(string clientId, string clientSecret, TimeProvider time)
    {
        ArgumentNullException.ThrowIfNull(clientId);
        ArgumentNullException.ThrowIfNull(clientSecret);
        ArgumentNullException.ThrowIfNull(time);
        _clientId = clientId;
        _clientSecret = clientSecret;
        _time = time;
    }

    /// <summary>
    /// What the browser and the person do at Google: reads the authorization address, issues a
    /// one-time code bound to it, and returns the way back, redirect_uri with code and state.
    /// </summary>
    public Uri SignIn(Uri authorizationAddress, GoogleAccount account)
    {
        ArgumentNullException.ThrowIfNull(authorizationAddress);
        ArgumentNullException.ThrowIfNull(account);
        var query = HttpUtility.ParseQueryString(authorizationAddress.Query);
        string redirectUri = query["redirect_uri"] ?? throw new ArgumentException("The address names no redirect_uri.");
        string code = NewId();
        lock (_lock)
        {
            _codes[code] = new Grant(query["client_id"], redirectUri, query["nonce"], query["code_challenge"], account);
        }

        return new Uri($"{redirectUri}{(redirectUri.Contains('?') ? '&' : '?')}code={code}"
            + $"&state={Uri.EscapeDataString(query["state"] ?? string.Empty)}");
    }

    /// <summary>A new signing key under a new kid, which the keys answer publishes from then on.</summary>
    public void RotateKey()
    {
        lock (_lock)
        {
            _key.Dispose();
            _key = RSA.Create(2048);
            _keyId = NewId();
        }
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        HttpResponseMessage response;
        if (request.Method == HttpMethod.Get && request.RequestUri == Discovery)
        {
            // The discovery answer here carries only issuer, token_endpoint and jwks_uri, while
            // Google's document also lists the authorization endpoint, supported algorithms and
            // more.
            response = Json(HttpStatusCode.OK, new JsonObject
            {
                ["issuer"] = Issuer,
                ["token_endpoint"] = TokenEndpoint.AbsoluteUri,
                ["jwks_uri"] = JwksUri.AbsoluteUri,
            });
        }
        else if (request.Method == HttpMethod.Get && request.RequestUri == JwksUri)
        {
            // Only the current key is published, so after RotateKey a token signed under the old
            // kid no longer verifies; Google's keys endpoint normally lists more than one key at a
            // time, so recently signed tokens still verify.
            response = Json(HttpStatusCode.OK, new JsonObject { ["keys"] = new JsonArray(PublicKey()) });
        }
        else if (request.Method == HttpMethod.Post && request.RequestUri == TokenEndpoint && request.Content is not null)
        {
            response = Exchange(HttpUtility.ParseQueryString(await request.Content.ReadAsStringAsync(ct)));
        }
        else
        {
            response = new HttpResponseMessage(HttpStatusCode.NotFound);
        }

        response.RequestMessage = request;
        return response;
    }

    private HttpResponseMessage Exchange(System.Collections.Specialized.NameValueCollection form)
    {
        if (form["client_id"] != _clientId || form["client_secret"] != _clientSecret)
        {
            return Json(HttpStatusCode.Unauthorized, new JsonObject { ["error"] = "invalid_client" });
        }

        Grant? grant;
        lock (_lock)
        {
            _codes.Remove(form["code"] ?? string.Empty, out grant);
        }

        // A code_verifier is always required here, so a code issued without a code_challenge
        // always ends in invalid_grant; Google accepts such a code without a verifier.
        if (grant is null || grant.ClientId != _clientId || grant.RedirectUri != form["redirect_uri"]
            || form["code_verifier"] is not { } verifier
            || grant.CodeChallenge != Base64Url.EncodeToString(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))))
        {
            return Json(HttpStatusCode.BadRequest, new JsonObject { ["error"] = "invalid_grant" });
        }

        return Json(HttpStatusCode.OK, new JsonObject { ["id_token"] = IdToken(grant) });
    }

    private string IdToken(Grant grant)
    {
        long now = _time.GetUtcNow().ToUnixTimeSeconds();
        GoogleAccount account = grant.Account;
        var claims = new JsonObject
        {
            ["iss"] = Issuer,
            ["aud"] = _clientId,
            ["azp"] = _clientId,
            // Stable for an email, as Google's numeric subject is for an account.
            ["sub"] = BitConverter.ToUInt64(SHA256.HashData(Encoding.UTF8.GetBytes(account.Email.ToLowerInvariant()))).ToString(),
            ["email"] = account.Email,
            ["email_verified"] = true,
            ["given_name"] = account.GivenName,
            ["family_name"] = account.FamilyName,
            ["nonce"] = grant.Nonce,
            ["iat"] = now,
            ["exp"] = now + 3600,
        };
        if (account.HostedDomain is not null)
        {
            claims["hd"] = account.HostedDomain;
        }

        lock (_lock)
        {
            var header = new JsonObject { ["alg"] = "RS256", ["kid"] = _keyId, ["typ"] = "JWT" };
            string input = Encode(header.ToJsonString()) + "." + Encode(claims.ToJsonString());
            byte[] signature = _key.SignData(Encoding.ASCII.GetBytes(input), HashAlgorithmName.SHA256,
                RSASignaturePadding.Pkcs1);
            return input + "." + Base64Url.EncodeToString(signature);
        }
    }

    private JsonObject PublicKey()
    {
        lock (_lock)
        {
            RSAParameters parameters = _key.ExportParameters(false);
            return new JsonObject
            {
                ["kty"] = "RSA",
                ["kid"] = _keyId,
                ["use"] = "sig",
                ["alg"] = "RS256",
                ["n"] = Base64Url.EncodeToString(parameters.Modulus),
                ["e"] = Base64Url.EncodeToString(parameters.Exponent),
            };
        }
    }

    private static HttpResponseMessage Json(HttpStatusCode status, JsonObject body) =>
        new(status) { Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json") };

    private static string Encode(string json) => Base64Url.EncodeToString(Encoding.UTF8.GetBytes(json));

    private static string NewId() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));

    private sealed record Grant(string? ClientId, string RedirectUri, string? Nonce, string? CodeChallenge,
        GoogleAccount Account);
}
