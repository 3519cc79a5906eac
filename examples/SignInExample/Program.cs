// The host panel's part, and no more: it configures, makes and calls the plug-in as the panel
// would, with the stand-in for Google's sign-in service behind the plug-in's HttpClient.
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using Hostpanel.Sdk.Plugins.SignIn;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Renrelia.Hostpanel.Plugins.GoogleSignIn.Application;
using Stubs.Google;

// Settings come only from command-line --key=value pairs; a missing client id or secret reaches
// the google handler as an empty string.
IConfiguration configuration = new ConfigurationBuilder().AddCommandLine(args).Build();
var google = new GoogleSignInStandIn(configuration["integration:google-signin:client_id"] ?? string.Empty,
    configuration["integration:google-signin:client_secret"] ?? string.Empty, TimeProvider.System);
var services = new ServiceCollection().AddLogging(logging => logging.AddConsole().SetMinimumLevel(LogLevel.Warning));
// Any client the factory makes under the plug-in's id gets google as its primary handler, so those
// calls are answered in-process instead of over the network.
services.AddHttpClient(GoogleSignInPlugin.PluginId).ConfigurePrimaryHttpMessageHandler(() => google);
using ServiceProvider provider = services.BuildServiceProvider();

ISignInPlugin plugin = new GoogleSignInPlugin(configuration, provider.GetRequiredService<ILogger<GoogleSignInPlugin>>(),
    provider.GetRequiredService<IHttpClientFactory>());
Console.WriteLine($"Provider: {plugin.ProviderKey}, configured: {plugin.IsConfigured}");
// The pattern both checks for the email and binds it; if either check fails, the run exits with 1.
if (!plugin.IsConfigured || configuration["account:email"] is not { } email)
{
    Console.WriteLine("Give --integration:google-signin:client_id=…, client_secret=… and --account:email=….");
    return 1;
}

// What the panel keeps for this browser until the callback.
string state = NewSecret(), nonce = NewSecret(), verifier = NewSecret();
// This is the PKCE S256 form: the base64url of the SHA-256 of the verifier's ASCII bytes; only the
// challenge goes out now, and the verifier is kept for CompleteAsync.
string codeChallenge = Base64Url.EncodeToString(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
var redirectUri = new Uri("https://panel.example/sign-in/google/callback");
SignInChallenge challenge = await plugin.CreateChallengeAsync(
    new SignInChallengeContext(redirectUri, state, nonce, codeChallenge, email), CancellationToken.None);
Console.WriteLine($"Consent: {challenge.Address.AbsoluteUri}");

var account = new GoogleAccount(email, configuration["account:given_name"], configuration["account:family_name"],
    configuration["account:hd"]);
// SignIn plays the browser at the consent address and gives back the callback address, whose query
// is parsed here.
var callback = HttpUtility.ParseQueryString(google.SignIn(challenge.Address, account).Query);
// A state other than the one made above means the callback belongs to another browser; code is
// bound only when present.
if (callback["state"] != state || callback["code"] is not { } code)
{
    Console.WriteLine("The callback's state is not this browser's.");
    return 1;
}

// The callback reuses the same redirectUri, verifier and nonce the challenge was built from.
SignInResult result = await plugin.CompleteAsync(
    new SignInCallbackContext(code, redirectUri, verifier, nonce), CancellationToken.None);
if (result.Identity is not { } identity)
{
    Console.WriteLine($"Sign-in failed: {result.FailureReason}");
    return 1;
}

Console.WriteLine($"Signed in: subject {identity.Subject}, email {identity.Email} (verified: {identity.EmailVerified}), "
    + $"name {identity.GivenName} {identity.FamilyName}");
return 0;

// Thirty-two random bytes encode to 43 unpadded base64url characters, within PKCE's 43-to-128
// verifier range.
static string NewSecret() => Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));
