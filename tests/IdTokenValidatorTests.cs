/*
 * Checks IdTokenValidator.Validate on tokens signed by TestTokens. Validate starts from a claim
 * set that passes, lets each test change it, then signs and parses the token. It validates the
 * token against Key's public half under kid k1, with a fixed clock and
 * IdTokenExpectations.DefaultSkew. The result is the IdTokenRejection, or null when the token is
 * accepted.
 */
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Renrelia.Hostpanel.Plugins.GoogleSignIn.Domain;
using Renrelia.Hostpanel.Plugins.GoogleSignIn.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.GoogleSignIn.Tests;

public sealed class IdTokenValidatorTests
{
    private const string ClientId = "client-1.apps.googleusercontent.com";
    private const string Nonce = "nonce-1";
    private static readonly DateTimeOffset Now = new(2026, 1, 1, 10, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// One 2048-bit key serves every test; a token signed with it under k1 is valid until a claim
    /// is changed.
    /// </summary>
    private static readonly RSA Key = RSA.Create(2048);

    private static IdTokenRejection? Validate(Action<JsonObject> change, string keyId = "k1", RSA? signer = null,
        string? hostedDomain = null)
    {
        var claims = new JsonObject
        {
            ["iss"] = "https://accounts.google.com",
            ["aud"] = ClientId,
            ["sub"] = "1234",
            ["exp"] = Now.ToUnixTimeSeconds() + 3600,
            ["iat"] = Now.ToUnixTimeSeconds(),
            ["nonce"] = Nonce,
        };
        change(claims);
        // Parsing is asserted to succeed, so every rejection below comes from validation, not from
        // the token's shape.
        Assert.True(JsonWebToken.TryParse(TestTokens.Sign(signer ?? Key, keyId, claims.ToJsonString()), out JsonWebToken? token));
        var expected = new IdTokenExpectations(ClientId, Nonce, hostedDomain, Now, IdTokenExpectations.DefaultSkew);
        return IdTokenValidator.Validate(token!, TestTokens.PublicKey(Key, "k1"), expected).Rejection;
    }

    [Fact]
    public void A_kid_or_signature_that_does_not_match_the_key_is_refused()
    {
        Assert.Null(Validate(_ => { }));
        // The right key under the label k2 is refused as BadSignature, just like a token signed by
        // another key.
        Assert.Equal(IdTokenRejection.BadSignature, Validate(_ => { }, keyId: "k2"));
        using var other = RSA.Create(2048);
        Assert.Equal(IdTokenRejection.BadSignature, Validate(_ => { }, signer: other));
    }

    /// <summary>
    /// Rows: an issuer without its scheme is accepted, but a trailing slash or different letter
    /// case is refused. The audience is compared with case. An audience array holding this client
    /// beside another is refused when azp is absent. An azp naming another client is refused even
    /// with a single audience.
    /// </summary>
    [Theory]
    [InlineData("iss", "\"accounts.google.com\"", null)]
    [InlineData("iss", "\"https://accounts.google.com/\"", IdTokenRejection.WrongIssuer)]
    [InlineData("iss", "\"https://Accounts.google.com\"", IdTokenRejection.WrongIssuer)]
    [InlineData("aud", "\"CLIENT-1.apps.googleusercontent.com\"", IdTokenRejection.WrongAudience)]
    [InlineData("aud", $"[\"other\",\"{ClientId}\"]", IdTokenRejection.WrongAudience)]
    [InlineData("azp", "\"other\"", IdTokenRejection.WrongAudience)]
    [InlineData("nonce", "\"nonce-2\"", IdTokenRejection.WrongNonce)]
    public void Issuer_audience_and_nonce_must_match_exactly(string claim, string json, IdTokenRejection? expected)
    {
        Assert.Equal(expected, Validate(claims => claims[claim] = JsonNode.Parse(json)));
    }

    [Fact]
    public void Several_audiences_need_an_azp_naming_this_client()
    {
        // Several audiences are accepted once azp names this client.
        Assert.Null(Validate(claims =>
        {
            claims["aud"] = new JsonArray("other", ClientId);
            claims["azp"] = ClientId;
        }));
    }

    /// <summary>
    /// The rows fix the 120-second skew at both edges. An exp 119 s in the past is still valid, and
    /// one 120 s in the past has expired. An iat 120 s ahead passes, and 121 s ahead counts as
    /// issued in the future.
    /// </summary>
    [Theory]
    [InlineData("exp", -119, null)]
    [InlineData("exp", -120, IdTokenRejection.Expired)]
    [InlineData("iat", 120, null)]
    [InlineData("iat", 121, IdTokenRejection.IssuedInFuture)]
    public void Times_are_allowed_two_minutes_of_skew(string claim, int secondsFromNow, IdTokenRejection? expected)
    {
        Assert.Equal(expected, Validate(claims => claims[claim] = Now.ToUnixTimeSeconds() + secondsFromNow));
    }

    [Fact]
    public void A_required_hosted_domain_is_matched_without_regard_to_case()
    {
        // hd is compared without regard to case. When a domain is required, a token with another
        // hd or with no hd at all is refused.
        Assert.Null(Validate(claims => claims["hd"] = "Example.COM", hostedDomain: "example.com"));
        Assert.Equal(IdTokenRejection.WrongHostedDomain,
            Validate(claims => claims["hd"] = "other.com", hostedDomain: "example.com"));
        Assert.Equal(IdTokenRejection.WrongHostedDomain, Validate(_ => { }, hostedDomain: "example.com"));
    }

    [Fact]
    public void The_subject_is_1_to_255_characters()
    {
        // 255 characters is the longest subject accepted; 256 characters and an empty subject are
        // both refused.
        Assert.Null(Validate(claims => claims["sub"] = new string('1', 255)));
        Assert.Equal(IdTokenRejection.BadSubject, Validate(claims => claims["sub"] = new string('1', 256)));
        Assert.Equal(IdTokenRejection.BadSubject, Validate(claims => claims["sub"] = ""));
    }
}
