/*
 * Runs the OAuth1 path against FakeServices: consumer creation, request token, the verifier
 * exchange for an access token, the profile lookup and the authorization URL. The constructor
 * calls TestHost.Use, which clears the INI answers, so TOKENLIFE reads 0 unless a test sets it.
 * Requests are checked from the provider's side, by reading the OAuth header parameters that the
 * listener captured and recomputing their HMAC-SHA1 signature with the secrets the test expects.
 */
using DevDefined.OAuth.Consumer;
using DevDefined.OAuth.Framework;
using ROAHelper.Model;
using ROAHelper.Utils;
using Xunit;

namespace ROAHelper.Tests
{
    /// <summary>
    /// The OAuth1 consumer, session and token exchange against the provider on the listener.
    /// </summary>
    public class OAuth1Tests
    {
        private const string CreateConsumer = "/oauth/v1/create_consumer";
        private const string RequestTokenPath = "/oauth/v1/get_request_token";
        private const string AccessTokenPath = "/oauth/v1/get_access_token";
        private const string UsersMe = "/v1/users/me/";

        public OAuth1Tests()
        {
            TestHost.Use();
        }

        private static DRATETIAOptions Options()
        {
            return new DRATETIAOptions("pat@example.com", true);
        }

        [Fact]
        public void ConsumerDetailsComeFromTheProvider()
        {
            TestHost.Services.Reply(CreateConsumer, 200, "oauth_consumer_key=ck&oauth_consumer_secret=cs");
            OAuthCredentials consumer = DRATETIAHelper.GetConsumerDetails(Options());
            Assert.Equal(new[] { "ck", "cs" }, new[] { consumer.ConsumerKey, consumer.ConsumerKeySecret });
            // Without an APPID, the production app token goes out as appToken.
            Assert.Equal("?appToken=" + ConstAndStatics.APPTOKEN_QBDT_PROD, TestHost.Services.Last(CreateConsumer).Query);

            DRATETIAOptions options = Options();
            options.APPID = "app-1";
            // A set APPID is sent as the appToken of the OAuth2 variant.
            Assert.Equal("ck", DRATETIAHelper.GetConsumerDetailsOAuth2(options).ConsumerKey);
            Assert.Equal("?appToken=app-1", TestHost.Services.Last(CreateConsumer).Query);
        }

        /// <summary>
        /// A 401 maps to unauthorized and a 503 to service unavailable, any other failing status is
        /// a web exception, and a 200 reply without a consumer secret is a consumer-details error;
        /// both variants must raise the same code.
        /// </summary>
        [Theory]
        [InlineData(401, "", DRATETIAStatusCode.ErrorTokenUnauthorized)]
        [InlineData(503, "", DRATETIAStatusCode.ErrorServiceUnavailable)]
        [InlineData(500, "", DRATETIAStatusCode.ErrorWebException)]
        [InlineData(200, "oauth_consumer_key=ck", DRATETIAStatusCode.ErrorGettingConsumerDetails)]
        public void ConsumerDetailsFailuresCarryTheirCode(int status, string reply, DRATETIAStatusCode code)
        {
            TestHost.Services.Reply(CreateConsumer, status, reply);
            DRATETIAException ex = Assert.Throws<DRATETIAException>(() => DRATETIAHelper.GetConsumerDetails(Options()));
            Assert.Equal(code, ex.DRATETIAExceptionCode);
            Assert.Equal(code, Assert.Throws<DRATETIAException>(() => DRATETIAHelper.GetConsumerDetailsOAuth2(Options())).DRATETIAExceptionCode);
        }

        [Fact]
        public void VerifierIsExchangedForTheUsersTokensAndProfile()
        {
            TestHost.Services.Reply(RequestTokenPath, 200, "oauth_token=rt&oauth_token_secret=rts");
            // The access token secret arrives form-encoded, so ats%3D should be decoded to ats=
            // before it is used.
            TestHost.Services.Reply(AccessTokenPath, 200, "oauth_token=at&oauth_token_secret=ats%3D");
            TestHost.Services.Reply(UsersMe, 200, "{\"userId\":\"42\",\"username\":\"pat@example.com\",\"fullName\":[{\"givenName\":\"Pat\",\"surName\":\"Lee\"}]}");
            OAuthCredentials consumer = new OAuthCredentials() { ConsumerKey = "ck", ConsumerKeySecret = "cs" };

            OAuthSession session = DRATETIAHelper.GetUserSession(consumer, Options());
            IToken requestToken = session.GetRequestToken();
            SeenRequest asked = TestHost.Services.Last(RequestTokenPath);
            // The request-token call has no token yet, so it is signed with the consumer secret
            // and an empty token secret.
            Assert.True(TestHost.Services.IsSignedWith(asked, "cs", null));
            Assert.Equal(new[] { "ck", ConstAndStatics.OAUTH_CALLBACK_URL }, new[] { asked.OAuth["oauth_consumer_key"], asked.OAuth["oauth_callback"] });
            Assert.Equal("rt", requestToken.Token);

            // The response is read as name/value pairs, here oauth_verifier followed by v1.
            OAuthCredentials user = DRATETIAHelper.ExtractVerifierAndAccessToken(new[] { "oauth_verifier", "v1" }, session, consumer, requestToken, Options());
            SeenRequest exchange = TestHost.Services.Last(AccessTokenPath);
            // The exchange is signed with the request token's secret rts and carries the request
            // token and the verifier.
            Assert.True(TestHost.Services.IsSignedWith(exchange, "cs", "rts"));
            Assert.Equal(new[] { "rt", "v1" }, new[] { exchange.OAuth["oauth_token"], exchange.OAuth["oauth_verifier"] });
            // The profile lookup is signed with the decoded access secret, which shows that the
            // decoding happened.
            Assert.True(TestHost.Services.IsSignedWith(TestHost.Services.Last(UsersMe), "cs", "ats="));
            // The first and last names come from the first fullName entry.
            Assert.Equal(new[] { "Pat", "Lee", "42", "pat@example.com", "at", "ats=" },
                new[] { user.FName, user.LName, user.AuthId, user.Email, user.AccessKey, user.AccessKeySecret });

            // A response without a verifier yields null rather than an exception.
            Assert.Null(DRATETIAHelper.ExtractVerifierAndAccessToken(new[] { "denied" }, session, consumer, requestToken, Options()));
            TestHost.Services.Reply(UsersMe, 401, string.Empty);
            // A 401 from the profile lookup surfaces as ErrorTokenUnauthorized.
            Assert.Equal(DRATETIAStatusCode.ErrorTokenUnauthorized, Assert.Throws<DRATETIAException>(() =>
                DRATETIAHelper.ExtractVerifierAndAccessToken(new[] { "oauth_verifier", "v1" }, session, consumer, requestToken, Options())).DRATETIAExceptionCode);
        }

        /// <summary>
        /// A life of 0 gives 15552000 seconds (180 days × 86400), 60 comes out as 300, and 1000
        /// passes through unchanged.
        /// </summary>
        [Theory]
        [InlineData(0, 15552000)]
        [InlineData(60, 300)]
        [InlineData(1000, 1000)]
        public void AuthenticationUrlFollowsTheTokenLifeRule(int tokenLife, long expirationSeconds)
        {
            TestHost.Dependencies.Ini["ROAHELPER/TOKENLIFE"] = tokenLife;
            string url = DRATETIAHelper.GetAuthenticationURL(Options(), new TokenBase() { Token = "rt" });
            // The user name stays unescaped while the scope value is percent-escaped, and the
            // parameters keep this exact order.
            Assert.Equal(ConstAndStatics.OAUTH_CUSTOM + "offering_id=Intuit.sbg.quickbooks-win-us&username=pat@example.com&userid_readonly=true&show_sign_up_link=true"
                + "&oauth_token=rt&x_expiration_seconds=" + expirationSeconds + "&x_oauth_scope=qbdt%3A%2F%2Foauthresponse", url);
        }

        [Fact]
        public void AuthenticationUrlCarriesTheFlowAndRejectsBraces()
        {
            DRATETIAOptions options = Options();
            options.FlowString = "external_accountant";
            options.ShowSignupLink = false;
            // The flow parameter sits between show_sign_up_link and oauth_token.
            Assert.Contains("&show_sign_up_link=false&flow=external_accountant&oauth_token=rt&", DRATETIAHelper.GetAuthenticationURL(options, new TokenBase() { Token = "rt" }));

            options.UserEmailID = "{pat}";
            // Braces in the user email make building the URL fail with
            // ErrorCreatingAuthorizationURL.
            Assert.Equal(DRATETIAStatusCode.ErrorCreatingAuthorizationURL, Assert.Throws<DRATETIAException>(() =>
                DRATETIAHelper.GetAuthenticationURL(options, new TokenBase() { Token = "rt" })).DRATETIAExceptionCode);
        }
    }
}
