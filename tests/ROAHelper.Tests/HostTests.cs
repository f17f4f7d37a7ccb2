/*
 * Runs the library on its default host dependencies. Each test rewrites the host's INI files
 * through TestHost.UseHost, sets replies on the in-process services, and then checks both the
 * returned values and the lines the host wrote to its calls file. The constructor resets the host
 * to empty settings and signs the user out, so each test starts without the sign-in that an
 * earlier test left in the library's statics. The expiry and pre-MFA tests sign in through
 * TestHost.SignIn and then read only the host calls made after their own UseHost.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using DevDefined.OAuth.Framework;
using ROAHelper.Model;
using ROAHelper.UI;
using ROAHelper.Utils;
using Xunit;

namespace ROAHelper.Tests
{
    /// <summary>
    /// The ECR status, the hard token expiry, the pre-MFA warning and the host's INI settings,
    /// through ProxyToQb and the FeaturesBridge stand-in as the application runs them.
    /// </summary>
    public class HostTests
    {
        private const string User = "pat@example.com";
        /// <summary>
        /// An ECR reply with submitted "false" and error code "0", which GetECRSubmissionStatus is
        /// expected to return as "false".
        /// </summary>
        private const string Submitted = "{\"submitted\":\"false\",\"error_code\":\"0\"}";
        /// <summary>
        /// Host settings whose SBSSettings PREMFA entry sends the ECR status lookup to the
        /// listener's /ecr path; the other host settings in these tests append sections to it.
        /// </summary>
        private static readonly string Ecr = "[SBSSettings]\nPREMFA=" + TestHost.Services.BaseUrl + "/ecr\n";
        // The host's alert days replace the caller's; the stand-in SDK signs out after 180 days.
        private static readonly string NearSignOut = Ecr + "[FeaturesBridge]\nGetNumberOfDaysForTokenAlert=200\n";

        public HostTests()
        {
            // Reinstalls the default dependencies with empty host settings, so neither a
            // TestDependencies object installed by TestHost.Use nor another test's INI carries
            // over.
            TestHost.UseHost(string.Empty);
            DRATETIAHelper.SignOutSync(Options());
        }

        private static DRATETIAOptions Options()
        {
            // The offering is fixed so that sign-in, header lookups and sign-out all use the same
            // client.
            return new DRATETIAOptions(User, false) { OfferingId = OfferingID.IntuitSbgQuickbooksWinUs };
        }

        [Fact]
        public void EcrStatusIsTheServicesAnswerOrItsError()
        {
            TestHost.UseHost(Ecr);
            TestHost.Services.Reply("/ecr", 200, "{\"submitted\":\"true\",\"error_code\":\"0\"}");
            Assert.Equal("true", DRATETIAHelper.GetECRSubmissionStatus("u 1", User));
            // The user id "u 1" goes out percent-escaped as u%201 and the "@" of the email as %40,
            // with user_id ahead of email_id.
            Assert.Equal("?user_id=u%201&email_id=pat%40example.com", TestHost.Services.Last("/ecr").Query);

            TestHost.Services.Reply("/ecr", 200, Submitted);
            Assert.Equal("false", DRATETIAHelper.GetECRSubmissionStatus(string.Empty, User));
            // An empty user id drops the user_id parameter altogether and leaves only email_id.
            Assert.Equal("?email_id=pat%40example.com", TestHost.Services.Last("/ecr").Query);

            TestHost.Services.Reply("/ecr", 200, "{\"submitted\":\"false\",\"error_code\":\"E12\"}");
            // A nonzero error code is returned in place of the submitted flag.
            Assert.Equal("E12", DRATETIAHelper.GetECRSubmissionStatus(string.Empty, User));

            TestHost.Services.Reply("/ecr", 503, "ecr down");
            // A non-200 reply returns its body text as the status.
            Assert.Equal("ecr down", DRATETIAHelper.GetECRSubmissionStatus(string.Empty, User));
        }

        [Fact]
        public async Task HardExpirySignsTheUserOutAndRecordsTheVersion()
        {
            // With a host version set, ManageToken is expected to sign the user out (an empty
            // header) and to record exactly one SetVersionToDB call, tab-separated as the version
            // and then 0.
            TestHost.UseHost("[FeaturesBridge]\nGetVersionValue=34.0 R2\n");
            await TestHost.SignIn(Options());
            Assert.True(ManageOAuthToken.ManageToken(User, false, string.Empty, false));
            Assert.Equal(string.Empty, DRATETIAHelper.GetOAuth2HeaderInfo(false, User));
            Assert.Equal(new[] { "SetVersionToDB\t34.0 R2\t0" }, TestHost.HostCalls());

            // IsTokenExpiredViaOCD=0 keeps the token alive: ManageToken reports false, the header
            // stays, and the host is told nothing.
            TestHost.UseHost("[FeaturesBridge]\nIsTokenExpiredViaOCD=0\n");
            await TestHost.SignIn(Options());
            Assert.False(ManageOAuthToken.ManageToken(User, false, string.Empty, false));
            Assert.NotEqual(string.Empty, DRATETIAHelper.GetOAuth2HeaderInfo(false, User));
            Assert.Empty(TestHost.HostCalls());

            // A sign-out that fails is reported, and no version is recorded.
            TestHost.UseHost(string.Empty);
            TestHost.Use();
            TestHost.Dependencies.QbwIniFailure = new InvalidOperationException("sign-out failed");
            // Drops the cached clients, so the client that ManageToken needs next is built anew
            // and hits QbwIniFailure.
            DRATETIAHelper.FileCloseROACleanup(Options());
            Assert.False(ManageOAuthToken.ManageToken(User, false, string.Empty, false));
            Assert.Empty(TestHost.HostCalls());
        }

        [Fact]
        public async Task PreMfaPageOpensThroughTheHostWhenSignOutIsNear()
        {
            // The unhydrated page the host is told to open: the license 1234-1234-1234-123 loses
            // its dashes as LK=123412341234123, the user name is escaped, and the offering id is
            // appended.
            const string link = "https://camps.vendor.example/app/qbdtroa/index.html?LK=123412341234123&username=pat%40example.com&cid=qbdtpremfa-core-01&offeringId=Intuit.sbg.quickbooks-win-us";
            // The host's 200 alert days are more than the 180 days before sign-out, so a token
            // that was just issued already counts as near sign-out.
            TestHost.UseHost(NearSignOut);
            TestHost.Services.Reply("/ecr", 200, Submitted);
            // A failing hydration call leaves the plain link to be opened.
            TestHost.Services.Reply("/v1/hydration", 500, string.Empty);
            await TestHost.SignIn(Options());
            // The caller passes 1 alert day; the host's 200 replace it, which is what makes the
            // page open.
            Assert.Equal((int)EPreMfaReturnCode.ECR_SUBMITTED, ShowExpiryMessage.ShowPreMFAScreenForCore(User, string.Empty, true, 1, "1234-1234-1234-123"));
            Assert.Equal(new[] { "OpenQBPreMFABrowser\t" + link + "\t" }, TestHost.HostCalls());

            TestHost.UseHost(NearSignOut);
            // The /ecr reply from the first part still answers, because UseHost does not clear
            // Routes.
            TestHost.Services.Reply("/v1/hydration", 200, "{\"url\":\"https://hydrated.example/premfa\"}");
            ShowExpiryMessage.ShowPreMFAScreenForCore(User, string.Empty, true, 1, "1234-1234-1234-123");
            // The hydration request carries the plain link in its body, and the hydrated address
            // it returns is opened instead.
            Assert.Contains(link, TestHost.Services.Last("/v1/hydration").Body);
            Assert.Equal(new[] { "OpenQBPreMFABrowser\thttps://hydrated.example/premfa\t" }, TestHost.HostCalls());
        }

        [Fact]
        public async Task PreMfaPageStaysClosedUntilEcrIsSubmittedAndSignOutIsNear()
        {
            TestHost.UseHost(NearSignOut);
            TestHost.Services.Reply("/ecr", 200, "{\"submitted\":\"true\",\"error_code\":\"0\"}");
            await TestHost.SignIn(Options());
            // With submitted "true", the result is expected to be ECR_NOT_SUBMITTED and no browser
            // call is made.
            Assert.Equal((int)EPreMfaReturnCode.ECR_NOT_SUBMITTED, ShowExpiryMessage.ShowPreMFAScreenForCore(User, string.Empty, true, 1, string.Empty));
            Assert.Empty(TestHost.HostCalls());

            // Without the host's alert days, its OAUTH2 EXPIRYDAYS replace the caller's 200.
            TestHost.UseHost(Ecr + "[OAUTH2]\nEXPIRYDAYS=10\n");
            TestHost.Services.Reply("/ecr", 200, Submitted);
            // Ten expiry days from the host replace the caller's 200, so the token is not inside
            // the window and nothing opens.
            Assert.Equal((int)EPreMfaReturnCode.IS_NOT_ABOUT_TO_EXPIRE, ShowExpiryMessage.ShowPreMFAScreenForCore(User, string.Empty, true, 200, string.Empty));
            Assert.Empty(TestHost.HostCalls());
        }

        [Fact]
        public void RoaHelperIniSetsTheTokenLifeAndLengthensTheTimeout()
        {
            const string createConsumer = "/oauth/v1/create_consumer";
            // TOKENLIFE 1000 goes into the authorization URL unchanged; TIMEOUT 5000 is what the
            // slow route below depends on.
            TestHost.UseHost(string.Empty, "[ROAHELPER]\nTOKENLIFE=1000\nTIMEOUT=5000\n");
            Assert.Contains("&x_expiration_seconds=1000&", DRATETIAHelper.GetAuthenticationURL(Options(), new TokenBase() { Token = "rt" }));

            int defaultTimeout = ConstAndStatics.INT_TIMEOUT;
            // INT_TIMEOUT is static, so it is lowered to 300 ms for this test and restored in
            // finally so that later tests see the default.
            ConstAndStatics.INT_TIMEOUT = 300;
            try
            {
                // The route waits 1000 ms, longer than the 300 ms default; the call still succeeds
                // only because the INI's TIMEOUT of 5000 lengthens the wait.
                TestHost.Services.Routes[createConsumer] = request =>
                {
                    Thread.Sleep(1000);
                    return Tuple.Create(200, "oauth_consumer_key=ck&oauth_consumer_secret=cs");
                };
                Assert.Equal("ck", DRATETIAHelper.GetSessionAsyn(Options()).Credentials.ConsumerKey);

                TestHost.UseHost(string.Empty, "[ROAHELPER]\nTOKENLIFE=60\n");
                // Without TIMEOUT the 300 ms limit applies and the slow reply ends in a
                // DRATETIAException; FakeServices ignores the failed write to the abandoned
                // connection.
                Assert.Throws<DRATETIAException>(() => DRATETIAHelper.GetConsumerDetails(Options()));
                // A token life of 60 comes out as 300 seconds in the URL.
                Assert.Contains("&x_expiration_seconds=300&", DRATETIAHelper.GetAuthenticationURL(Options(), new TokenBase() { Token = "rt" }));
            }
            finally
            {
                ConstAndStatics.INT_TIMEOUT = defaultTimeout;
            }
        }

        [Fact]
        public async Task SignInSessionPassesTheConnectivityCheck()
        {
            // Runs right after the constructor's sign-out, and the check is still expected to pass
            // for the active client.
            Assert.True(await DRATETIAHelper.GetSessionAsynOAuth2(Options(), DRATETIAHelper.getActiveClient(Options())));
        }
    }
}
