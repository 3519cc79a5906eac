/*
 * Checks AuthorizationAddress.Build, which turns an endpoint, a client id, a
 * SignInChallengeContext and an optional hosted domain into the consent address, by parsing the
 * query it produces.
 */
using System.Web;
using Hostpanel.Sdk.Plugins.SignIn;
using Renrelia.Hostpanel.Plugins.GoogleSignIn.Domain;

namespace Renrelia.Hostpanel.Plugins.GoogleSignIn.Tests;

public sealed class AuthorizationAddressTests
{
    private static readonly Uri Endpoint = new("https://accounts.google.com/o/oauth2/v2/auth?prompt=consent");

    [Fact]
    public void Every_value_stays_data_and_the_endpoints_own_query_is_replaced()
    {
        // The state holds an ampersand and its own client_id, and the redirect address has its own
        // query; if these were not escaped they would add or override parameters. The login hint
        // is blank.
        var context = new SignInChallengeContext(new Uri("https://panel.test/cb?x=1"), "x&client_id=y", "n", "c", "  ");
        Uri address = AuthorizationAddress.Build(Endpoint, "client", context, null);
        var query = HttpUtility.ParseQueryString(address.Query);

        // Spaces in the scope are escaped as %20, not as plus signs.
        Assert.Contains("scope=openid%20email%20profile", address.Query);
        // The exact key list shows three things: the endpoint's own prompt parameter is gone, a
        // blank login hint adds no login_hint, and a null hosted domain adds no hd.
        Assert.Equal("client_id,response_type,scope,redirect_uri,state,nonce,code_challenge,code_challenge_method",
            string.Join(',', query.AllKeys));
        Assert.Equal(("client", "x&client_id=y", "https://panel.test/cb?x=1"),
            (query["client_id"], query["state"], query["redirect_uri"]));
    }

    [Fact]
    public void Login_hint_and_hd_are_sent_when_given()
    {
        var context = new SignInChallengeContext(new Uri("https://panel.test/cb"), "s", "n", "c", " ann@example.com");
        var query = HttpUtility.ParseQueryString(AuthorizationAddress.Build(Endpoint, "client", context, "example.com").Query);
        // A non-blank login hint is sent as given, leading space included, and the hosted domain
        // goes out as hd.
        Assert.Equal((" ann@example.com", "example.com"), (query["login_hint"], query["hd"]));
    }
}
