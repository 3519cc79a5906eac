/*
 * Drives GoogleSignInPlugin through its jobs. Each plug-in is built from in-memory configuration,
 * the shared FakeTimeProvider and an HttpClient over Front, which records every requested address
 * and may answer in place of GoogleSignInStandIn. SignInAsync runs a whole round: it creates the
 * challenge, calls SignIn on _google for an account, then calls CompleteAsync with the returned
 * code. Each test bends one piece (a configuration value, the nonce or verifier, an HTTP answer,
 * the clock or the signing key). It then checks the SignInFailureReason, the counts in Front.Asked
 * and the lines RecordingLogger kept. xUnit creates a new instance per test, so _time, _google,
 * _front and _log never carry over between tests.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Web;
using Hostpanel.Sdk.Plugins.SignIn;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Time.Testing;
using Renrelia.Hostpanel.Plugins.GoogleSignIn.Application;
using Renrelia.Hostpanel.Plugins.GoogleSignIn.Infrastructure.Configuration;
using Stubs.Google;

namespace Renrelia.Hostpanel.Plugins.GoogleSignIn.Tests;

/// <summary>The plug-in's jobs, through GoogleSignInPlugin as the host joins it, with Google's stand-in behind it.</summary>
public sealed class GoogleSignInPluginTests
{
    /// <summary>
    /// ClientId and ClientSecret are given both to _google and to the plug-in's configuration. A
    /// test that passes the plug-in another secret therefore gets ProviderMisconfigured.
    /// </summary>
    private const string ClientId = "panel.apps.googleusercontent.com";
    private const string ClientSecret = "s3cret";
    /// <summary>
    /// Challenge() derives the code challenge from this verifier. Completing with any other
    /// verifier therefore ends in ProviderError in Job5.
    /// </summary>
    private const string Verifier = "verifier-of-forty-three-characters-or-more-0";
    private static readonly Uri RedirectUri = new("https://panel.test/sign-in/google");
    /// <summary>
    /// Ann's hosted domain matches the one some tests require; the wrong-domain case copies Ann
    /// with a changed HostedDomain.
    /// </summary>
    private static readonly GoogleAccount Ann = new("ann@example.com", "Ann", "Lee", "example.com");

    /// <summary>
    /// The clock stays put unless a test calls Advance, so the key-refresh timing in Job6 comes out
    /// the same on every run.
    /// </summary>
    private readonly FakeTimeProvider _time = new(new DateTimeOffset(2026, 1, 1, 10, 0, 0, TimeSpan.Zero));
    private readonly GoogleSignInStandIn _google;
    private readonly Front _front;
    private readonly RecordingLogger _log = new();

    public GoogleSignInPluginTests()
    {
        // _google and every plug-in share _time, so advancing it moves both.
        _google = new GoogleSignInStandIn(ClientId, ClientSecret, _time);
        _front = new Front(_google);
    }

    /// <summary>
    /// Each call builds a new plug-in, and the discovery and size tests rely on that: a later
    /// Plugin() fetches discovery afresh and sees the changed answer. A null clientSecret or an
    /// invalid hostedDomain leaves the plug-in unconfigured.
    /// </summary>
    private ISignInPlugin Plugin(string? clientSecret = ClientSecret, string? hostedDomain = null)
    {
        IConfiguration configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["integration:google-signin:client_id"] = ClientId,
            ["integration:google-signin:client_secret"] = clientSecret,
            ["integration:google-signin:hosted_domain"] = hostedDomain,
        }).Build();
        // Unlike the host's constructor, this one takes the HttpClient directly, the test clock
        // and GoogleEndpoints.Published.
        return new GoogleSignInPlugin(configuration, _log, new HttpClient(_front), _time, GoogleEndpoints.Published);
    }

    /// <summary>
    /// Each call builds the same values. The code challenge is the unpadded base64url SHA-256 of
    /// Verifier's ASCII bytes.
    /// </summary>
    private static SignInChallengeContext Challenge() => new(RedirectUri, "state-1", "nonce-1",
        System.Buffers.Text.Base64Url.EncodeToString(SHA256.HashData(Encoding.ASCII.GetBytes(Verifier))), "ann@example.com");

    /// <summary>
    /// callbackNonce and verifier let a test complete with values that differ from those in the
    /// challenge. A null account means Ann.
    /// </summary>
    private async Task<SignInResult> SignInAsync(ISignInPlugin plugin, GoogleAccount? account = null,
        string callbackNonce = "nonce-1", string verifier = Verifier)
    {
        SignInChallenge challenge = await plugin.CreateChallengeAsync(Challenge(), CancellationToken.None);
        var callback = HttpUtility.ParseQueryString(_google.SignIn(challenge.Address, account ?? Ann).Query);
        // Checking state proves the code came back from this round's challenge before it is
        // redeemed.
        Assert.Equal("state-1", callback["state"]);
        return await plugin.CompleteAsync(new SignInCallbackContext(callback["code"]!, RedirectUri, verifier, callbackNonce),
            CancellationToken.None);
    }

    /// <summary>
    /// Counts the requests to exactly this address that passed through Front, including those
    /// Answer handled in place.
    /// </summary>
    private int Fetches(Uri address) => _front.Asked.Count(asked => asked == address);

    [Fact]
    public void Job1_it_is_configured_only_with_valid_client_values()
    {
        Assert.Equal(("google", true), (Plugin().ProviderKey, Plugin().IsConfigured));
        Assert.False(Plugin(clientSecret: null).IsConfigured);
        // A malformed hosted domain makes the whole plug-in unconfigured; it does not merely drop
        // the domain.
        Assert.False(Plugin(hostedDomain: "not a domain").IsConfigured);
    }

    [Fact]
    public async Task Job2_the_consent_redirect_goes_to_google_with_the_challenge()
    {
        // The hosted domain is configured as Example.com, and the query below expects it
        // lower-cased in hd.
        SignInChallenge challenge = await Plugin(hostedDomain: "Example.com").CreateChallengeAsync(Challenge(), CancellationToken.None);
        var query = HttpUtility.ParseQueryString(challenge.Address.Query);

        Assert.Equal(SignInResponseMode.ProviderRedirect, challenge.Mode);
        Assert.Equal(GoogleEndpoints.Published.Authorization.AbsolutePath, challenge.Address.AbsolutePath);
        // login_hint comes from the email in Challenge(), and code_challenge is checked against
        // the value Challenge() computes.
        Assert.Equal((ClientId, "openid email profile", RedirectUri.AbsoluteUri, "state-1", "nonce-1", Challenge().CodeChallenge,
                "ann@example.com", "example.com"),
            (query["client_id"], query["scope"], query["redirect_uri"], query["state"], query["nonce"], query["code_challenge"],
                query["login_hint"], query["hd"]));
    }

    [Fact]
    public async Task Job3_the_callback_turns_the_code_into_a_proved_identity()
    {
        // The first round requires Ann's own hosted domain. The second, on an unrestricted
        // plug-in, must return the same subject, so the subject follows the account and not the
        // configuration.
        SignInResult result = await SignInAsync(Plugin(hostedDomain: "example.com"));
        ExternalIdentity? identity = result.Identity;

        Assert.NotNull(identity);
        Assert.Equal(("ann@example.com", true, "Ann", "Lee"),
            (identity.Email, identity.EmailVerified, identity.GivenName, identity.FamilyName));
        Assert.Equal(identity.Subject, (await SignInAsync(Plugin())).Identity?.Subject);
    }

    [Fact]
    public async Task Job4_a_token_that_fails_a_check_is_a_provider_error_with_the_reason_only_in_the_log()
    {
        // Both refusals reach the panel only as ProviderError. The specific IdTokenRejection
        // appears in the log and nowhere else.
        Assert.Equal(SignInFailureReason.ProviderError, (await SignInAsync(Plugin(), callbackNonce: "nonce-2")).FailureReason);
        Assert.Equal(SignInFailureReason.ProviderError,
            (await SignInAsync(Plugin(hostedDomain: "example.com"), Ann with { HostedDomain = "other.com" })).FailureReason);
        // The exact list also shows that these two rounds log nothing else.
        Assert.Equal(["Google sign-in refused the id_token: WrongNonce", "Google sign-in refused the id_token: WrongHostedDomain"],
            _log.Lines);
    }

    [Theory]
    [InlineData("503 at the token endpoint", SignInFailureReason.ProviderUnavailable)]
    [InlineData("transport failure", SignInFailureReason.ProviderUnavailable)]
    [InlineData("unreadable token answer", SignInFailureReason.ProviderUnavailable)]
    [InlineData("wrong client secret", SignInFailureReason.ProviderMisconfigured)]
    [InlineData("wrong code verifier", SignInFailureReason.ProviderError)]
    public async Task Job5_provider_failures_become_the_reason_the_panel_shows(string failure, SignInFailureReason expected)
    {
        // The switch keys on the failure name and on whether the request targets the token
        // endpoint. A null answer falls through to _google. The transport failure throws on every
        // request, so the first fetch already fails. The 503 and the unreadable body hit only the
        // token exchange, and discovery and keys work as usual.
        _front.Answer = request => (failure, request.RequestUri == GoogleSignInStandIn.TokenEndpoint) switch
        {
            ("503 at the token endpoint", true) => new HttpResponseMessage(HttpStatusCode.ServiceUnavailable),
            ("transport failure", _) => throw new HttpRequestException("Connection refused."),
            ("unreadable token answer", true) => new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("<html>") },
            _ => null,
        };
        // A different secret or a different verifier is refused by _google's token endpoint. The
        // plug-in maps the first to ProviderMisconfigured and the second to ProviderError.
        ISignInPlugin plugin = Plugin(clientSecret: failure == "wrong client secret" ? "other" : ClientSecret);

        SignInResult result = await SignInAsync(plugin, verifier: failure == "wrong code verifier" ? "other" : Verifier);

        Assert.Equal(expected, result.FailureReason);
    }

    [Fact]
    public async Task Job5_a_callback_without_valid_settings_is_misconfigured()
    {
        // No challenge is created first; the unconfigured plug-in is asked to complete directly.
        SignInResult result = await Plugin(clientSecret: null).CompleteAsync(
            new SignInCallbackContext("code", RedirectUri, Verifier, "nonce-1"), CancellationToken.None);
        Assert.Equal(SignInFailureReason.ProviderMisconfigured, result.FailureReason);
        // Nothing was requested, so an unconfigured plug-in stops before any network call.
        Assert.Empty(_front.Asked);
    }

    [Fact]
    public async Task Job6_keys_are_cached_and_a_rotated_key_is_found_by_at_most_one_refresh_a_minute()
    {
        // Trace: two rounds fetch discovery and keys once each. Two minutes later a rotated key
        // forces one refresh, making two key fetches. A second rotation at the same moment finds
        // no key but may not refresh within the minute, so it fails with UnknownKey. After 61 more
        // seconds a refresh is allowed, making three key fetches, and discovery is still fetched
        // only once.
        ISignInPlugin plugin = Plugin();
        Assert.NotNull((await SignInAsync(plugin)).Identity);
        Assert.NotNull((await SignInAsync(plugin)).Identity);
        Assert.Equal((1, 1), (Fetches(GoogleSignInStandIn.Discovery), Fetches(GoogleSignInStandIn.JwksUri)));

        _time.Advance(TimeSpan.FromMinutes(2));
        _google.RotateKey();
        Assert.NotNull((await SignInAsync(plugin)).Identity);
        Assert.Equal(2, Fetches(GoogleSignInStandIn.JwksUri));

        _google.RotateKey();
        Assert.Equal(SignInFailureReason.ProviderError, (await SignInAsync(plugin)).FailureReason);
        Assert.Equal(2, Fetches(GoogleSignInStandIn.JwksUri));
        // Single() shows that the successful refresh logged nothing; only the refused round did.
        Assert.Equal("Google sign-in refused the id_token: UnknownKey", _log.Lines.Single());

        _time.Advance(TimeSpan.FromSeconds(61));
        Assert.NotNull((await SignInAsync(plugin)).Identity);
        Assert.Equal((1, 3), (Fetches(GoogleSignInStandIn.Discovery), Fetches(GoogleSignInStandIn.JwksUri)));
    }

    /// <summary>
    /// Each row spoils one member of the real discovery document: an issuer without its scheme, an
    /// issuer with a trailing slash, a plain-http token endpoint, and a key address carrying user
    /// info. Any of these makes the provider ProviderUnavailable rather than ProviderError.
    /// </summary>
    [Theory]
    [InlineData("issuer", "accounts.google.com")]
    [InlineData("issuer", "https://accounts.google.com/")]
    [InlineData("token_endpoint", "http://oauth2.googleapis.com/token")]
    [InlineData("jwks_uri", "https://user@www.googleapis.com/oauth2/v3/certs")]
    public async Task Discovery_must_name_googles_issuer_and_https_endpoints(string member, string value)
    {
        // ReadAsync goes straight to _google, bypassing Front, so reading the document adds
        // nothing to Asked.
        JsonNode discovery = await ReadAsync(GoogleSignInStandIn.Discovery);
        discovery[member] = value;
        AnswerAt(GoogleSignInStandIn.Discovery, discovery.ToJsonString());

        Assert.Equal(SignInFailureReason.ProviderUnavailable, (await SignInAsync(Plugin())).FailureReason);
    }

    [Fact]
    public async Task An_answer_over_64_KiB_or_from_another_host_is_refused()
    {
        string discovery = (await ReadAsync(GoogleSignInStandIn.Discovery)).ToJsonString();
        // The padding is trailing spaces, which JSON ignores, so only the length changes. An
        // answer of 65536 characters still works and one of 65537 is refused.
        AnswerAt(GoogleSignInStandIn.Discovery, discovery.PadRight(65536));
        Assert.NotNull((await SignInAsync(Plugin())).Identity);

        AnswerAt(GoogleSignInStandIn.Discovery, discovery.PadRight(65537));
        Assert.Equal(SignInFailureReason.ProviderUnavailable, (await SignInAsync(Plugin())).FailureReason);

        // The body is the real document, but its RequestMessage names another host, and that alone
        // makes the plug-in refuse it.
        AnswerAt(GoogleSignInStandIn.Discovery, discovery, new Uri("https://accounts.example.net/"));
        Assert.Equal(SignInFailureReason.ProviderUnavailable, (await SignInAsync(Plugin())).FailureReason);
    }

    /// <summary>
    /// Each row spoils the first published key: its key type, its use, its algorithm, or a modulus
    /// too short. UnknownKey, rather than an unavailable provider, shows that the key is dropped
    /// from the set while the document is still accepted.
    /// </summary>
    [Theory]
    [InlineData("kty", "EC")]
    [InlineData("use", "enc")]
    [InlineData("alg", "RS512")]
    [InlineData("n", "weak")]
    public async Task Keys_that_are_weak_or_not_rsa_sig_rs256_are_dropped(string member, string value)
    {
        JsonNode keys = await ReadAsync(GoogleSignInStandIn.JwksUri);
        // 256 bytes whose first byte has the top bit clear make a 2047-bit modulus, one bit below
        // the minimum.
        byte[] weak = new byte[256];
        weak[0] = 0x7F;
        keys["keys"]![0]![member] = value == "weak" ? System.Buffers.Text.Base64Url.EncodeToString(weak) : value;
        AnswerAt(GoogleSignInStandIn.JwksUri, keys.ToJsonString());

        Assert.Equal(SignInFailureReason.ProviderError, (await SignInAsync(Plugin())).FailureReason);
        Assert.Equal("Google sign-in refused the id_token: UnknownKey", _log.Lines.Single());
    }

    /// <summary>
    /// With disposeHandler false, this client never disposes _google, which the test goes on using.
    /// </summary>
    private async Task<JsonNode> ReadAsync(Uri address) =>
        JsonNode.Parse(await new HttpClient(_google, disposeHandler: false).GetStringAsync(address))!;

    /// <summary>Answers the address with the body instead of the stand-in, from the given host when one is named.</summary>
    private void AnswerAt(Uri address, string json, Uri? from = null) =>
        _front.Answer = request => request.RequestUri != address ? null : new HttpResponseMessage(HttpStatusCode.OK)
        {
            Content = new StringContent(json),
            RequestMessage = new HttpRequestMessage(HttpMethod.Get, from ?? address),
        };

    /// <summary>Stands in front of Google's stand-in: records each address asked and may answer instead.</summary>
    private sealed class Front(HttpMessageHandler google) : DelegatingHandler(google)
    {
        /// <summary>
        /// The default answers nothing, so every request passes through to _google. AnswerAt and
        /// Job5 replace it, so only one override is in force at a time.
        /// </summary>
        public Func<HttpRequestMessage, HttpResponseMessage?> Answer { get; set; } = _ => null;

        public List<Uri> Asked { get; } = [];

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // The address is recorded before Answer runs, so requests that are answered in place,
            // or whose answer throws, are still counted.
            Asked.Add(request.RequestUri!);
            return Answer(request) ?? await base.SendAsync(request, ct);
        }
    }

    /// <summary>
    /// Records the formatted message at every level and ignores scopes, so the tests can compare
    /// the exact lines the plug-in logged.
    /// </summary>
    private sealed class RecordingLogger : ILogger<GoogleSignInPlugin>
    {
        public List<string> Lines { get; } = [];

        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => true;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception,
            Func<TState, Exception?, string> formatter) => Lines.Add(formatter(state, exception));
    }
}
