/*
 * Tests users signed in through the sign-in SDK's AuthorizationClient. The constructor installs
 * TestDependencies, signs out and drops the cached clients, so each test starts signed out with
 * fresh clients. Users sign in either through the web redirect flow or through TestHost.SignIn
 * with a fixed code; the library's header, refresh, auth id, hydration and sign-out calls are then
 * checked against what the client holds. One test calls getActiveClient from two threads to check
 * that each options value keeps its own client.
 */
using System;
using System.Collections.Specialized;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Intuit.Spc.Authorization;
using ROAHelper.Model;
using ROAHelper.Utils;
using Xunit;

namespace ROAHelper.Tests
{
    /// <summary>
    /// Sign-in, headers, sign-out, token refresh and the auth id of a user signed in through the
    /// sign-in SDK's client.
    /// </summary>
    public class OAuth2Tests
    {
        private const string User = "pat@example.com";

        public OAuth2Tests()
        {
            TestHost.Use();
            DRATETIAHelper.SignOutSync(Options());
            DRATETIAHelper.FileCloseROACleanup(Options());
        }

        private static DRATETIAOptions Options()
        {
            return new DRATETIAOptions(User, false) { OfferingId = OfferingID.IntuitSbgQuickbooksWinUs };
        }

        private static Task SignIn()
        {
            return TestHost.SignIn(Options());
        }

        [Fact]
        public async Task SignInPageRedirectIsRecognizedAndSignsTheUserIn()
        {
            AuthorizationClient client = DRATETIAHelper.getActiveClient(Options());
            Uri signInPage = await client.CreateWebSignInRequestAsync(new Uri(Options().OAUTH_CUSTOM_URL), new NameValueCollection { { "username", User } });
            // The sign-in page itself is not taken for the redirect that ends sign-in.
            Assert.False(DRATETIAHelper.CheckTheRedirectURL(signInPage.AbsoluteUri));

            NameValueCollection query = HttpUtility.ParseQueryString(signInPage.Query);
            // Builds the redirect the provider would send back: the client's own redirect_uri with
            // a code and the same state value.
            Uri redirect = new Uri(query["redirect_uri"] + "?code=c1&state=" + query["state"]);
            Assert.True(DRATETIAHelper.CheckTheRedirectURL(redirect.AbsoluteUri));

            await client.SignInWithWebAuthorizationResponseAsync(redirect);
            Assert.StartsWith("Authorization: Bearer ", DRATETIAHelper.GetOAuth2HeaderInfo(false, User));
        }

        [Fact]
        public async Task HeaderIsGivenToASignedInUserOnly()
        {
            Assert.Equal(string.Empty, DRATETIAHelper.GetOAuth2HeaderInfo(false, User));
            await SignIn();
            Assert.StartsWith("Authorization: Bearer ", DRATETIAHelper.GetOAuth2HeaderInfo(false, User));
            // GetOAuth2Header returns only the value under the Authorization key, without the
            // "Authorization: " prefix that GetOAuth2HeaderInfo adds.
            Assert.StartsWith("Bearer ", DRATETIAHelper.GetOAuth2Header(Options())[HttpRequestHeader.Authorization]);
            DRATETIAHelper.SignOutSync(Options());
            Assert.Equal(string.Empty, DRATETIAHelper.GetOAuth2HeaderInfo(false, User));
        }

        /// <summary>
        /// 403 and 499 count as authorization failures and 500 does not; a WebException that
        /// carries no response is never one.
        /// </summary>
        [Theory]
        [InlineData(403, true)]
        [InlineData(499, true)]
        [InlineData(500, false)]
        public void OnlyAuthorizationFailuresAskForARefresh(int status, bool authorizationFailure)
        {
            TestHost.Services.Reply("/status", status, string.Empty);
            // WebRequest throws WebException on a non-success status, and the response it carries
            // holds that status.
            WebException wex = Assert.Throws<WebException>(() => WebRequest.Create(TestHost.Services.BaseUrl + "/status").GetResponse());
            Assert.Equal(authorizationFailure, DRATETIAHelper.isAuthorizationFailure(wex));
            Assert.False(DRATETIAHelper.isAuthorizationFailure(new WebException("no response")));
        }

        [Fact]
        public async Task SignedInUserIsRefreshedIdentifiedAndSignedOut()
        {
            await SignIn();
            string header = DRATETIAHelper.GetOAuth2HeaderInfo(false, User);
            Assert.True(DRATETIAHelper.doRefreshAuthTokens(Options()));
            // A successful refresh issues a new token, so the header text changes.
            Assert.NotEqual(header, DRATETIAHelper.GetOAuth2HeaderInfo(false, User));

            AuthorizationClient client = DRATETIAHelper.getActiveClient(Options());
            string authId = (await client.RetrieveUserInfoAsync()).UserId;
            Assert.Equal(authId, DRATETIAHelper.GetAuthID(User));

            string scope = null, appToken = null, offeringId = null, slot = null;
            // The E2E app token is expected, matching the E2E environment that TestHost's
            // endpoints file selects; the slot is the user name.
            DRATETIAHelper.FillRequiredDetailsForIDP(ref scope, ref appToken, ref offeringId, ref slot);
            Assert.Equal(new[] { "Tenant", ConstAndStatics.APPTOKEN_QBDT_E2E, "Intuit.sbg.quickbooks-win-us", User }, new[] { scope, appToken, offeringId, slot });

            // Closing a company file drops the cached clients, not the sign-in.
            DRATETIAHelper.FileCloseROACleanup(Options());
            // A new client is built after cleanup, yet the auth id still resolves, so the sign-in
            // survived.
            Assert.NotSame(client, DRATETIAHelper.getActiveClient(Options()));
            Assert.Equal(authId, DRATETIAHelper.GetAuthID(User));

            // Signing out of another offering leaves the QBDT header in place; only the QBDT
            // sign-out clears it.
            DRATETIAHelper.SignOutFromTokens("PAYMENTS", User);
            Assert.NotEqual(string.Empty, DRATETIAHelper.GetOAuth2HeaderInfo(false, User));
            DRATETIAHelper.SignOutFromTokens("QBDT", User);
            Assert.Equal(string.Empty, DRATETIAHelper.GetOAuth2HeaderInfo(false, User));
        }

        [Fact]
        public async Task ClientsAskedForAtOnceAreEachTheirOwnOfferings()
        {
            // Counts any call that got no client, or a different client on the second request with
            // the same options.
            int wrong = 0;
            Action<string> askForNewClients = caller =>
            {
                for (int i = 0; i < 20000; i++)
                {
                    // The prefixes "a" and "b" keep the two threads' flow strings apart, so every
                    // options value is new and neither thread reuses a client made by the other.
                    DRATETIAOptions options = new DRATETIAOptions(User, false) { FlowString = caller + i };
                    AuthorizationClient client = DRATETIAHelper.getActiveClient(options);
                    if (client == null || client != DRATETIAHelper.getActiveClient(options))
                        Interlocked.Increment(ref wrong);
                }
            };
            // LongRunning gives each loop its own thread, so the two actually overlap.
            await Task.WhenAll(Task.Factory.StartNew(() => askForNewClients("a"), TaskCreationOptions.LongRunning),
                Task.Factory.StartNew(() => askForNewClients("b"), TaskCreationOptions.LongRunning));
            // Drops the 40000 cached clients before the assertion so that a failure does not leave
            // them behind.
            DRATETIAHelper.FileCloseROACleanup(Options());
            Assert.Equal(0, wrong);
        }

        [Fact]
        public async Task HydrationLinkIsAskedForWithTheUsersHeader()
        {
            const string page = "https://page.example/premfa?LK=1";
            TestHost.Services.Reply("/v1/hydration", 200, "{\"url\":\"https://hydrated.example/x\"}");
            // Signed out, the hydration lookup gives an empty string.
            Assert.Equal(string.Empty, OAuthWebRequestProcessor.GetHydrationURLFromIAMOAuth2(page, Options()));

            await SignIn();
            Assert.Equal("https://hydrated.example/x", OAuthWebRequestProcessor.GetHydrationURLFromIAMOAuth2(page, Options()));
            SeenRequest request = TestHost.Services.Last("/v1/hydration");
            Assert.StartsWith("Bearer ", request.Authorization);
            // The body is JSON whose url field holds the page to hydrate.
            Assert.Equal(page, new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<System.Collections.Generic.Dictionary<string, string>>(request.Body)["url"]);

            TestHost.Services.Reply("/v1/hydration", 500, string.Empty);
            // A failing service also yields an empty string rather than an exception.
            Assert.Equal(string.Empty, OAuthWebRequestProcessor.GetHydrationURLFromIAMOAuth2(page, Options()));
        }
    }
}
