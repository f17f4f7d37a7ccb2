/*
 * Lays out, under the machine-wide application data folder, a registration file with two licenses
 * and saved token files for three installations, then checks how the library lists those accounts
 * and migrates one to OAuth2 through the listener's migrate path. Each token file holds the
 * entropy text, a license and a Users XML block, all as UTF-8 bytes. Write records each file and
 * the outermost folder it created, and Dispose removes them newest first and then signs out. The
 * constructor clears MigrateDatFile.Instance.LicenseList, because that singleton keeps the list
 * between tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using ROAHelper.Model;
using ROAHelper.Utils;
using Xunit;

namespace ROAHelper.Tests
{
    /// <summary>
    /// Saved accounts and their migration to OAuth2: the sign-ins that earlier installations saved
    /// under CommonApplicationData (/usr/share under Mono), protected as the FeaturesBridge
    /// stand-in unprotects them: the entropy's bytes, then the plain bytes.
    /// </summary>
    public class MigrationTests : IDisposable
    {
        private const string Pat = "pat@example.com";
        private const string Migrate = "/oauth2/v1/tokens/migrate";
        private const string Entropy = "ENTROPY_PLACEHOLDER";
        private static readonly string Common = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        /// <summary>
        /// Paths in creation order, with a new outermost folder recorded ahead of the file inside
        /// it.
        /// </summary>
        private readonly List<string> written = new List<string>();

        public MigrationTests()
        {
            TestHost.UseHost(string.Empty);
            DRATETIAHelper.SignOutSync(Options());
            // Forces GetAllEmails to rebuild the license list from the registration file written
            // below.
            MigrateDatFile.Instance.LicenseList = null;

            // Version 31's license has dashes and version 32's has none; the listing test expects
            // both in the dashed form.
            Write("Common Files/Intuit/QuickBooks/qbregistration.dat", Encoding.UTF8.GetBytes(
                "<REGISTRATION><VERSION number=\"31\"><FLAVOR><LicenseNumber>1111-2222-3333-444</LicenseNumber></FLAVOR></VERSION>" +
                "<VERSION number=\"32\"><FLAVOR><LicenseNumber>555566667777888</LicenseNumber></FLAVOR></VERSION></REGISTRATION>"));
            // Three accounts in the oldest installation; the third has an empty access token.
            WriteTokens("QuickBooks 2021", "1111-2222-3333-444", Details(Pat, "pck", "pcs", "pat-secret", "pat-token") +
                Details("sam@example.com", "sck", "scs", "sam-secret", "sam-token") + Details("nokeys@example.com", "ck", "cs", "secret", string.Empty));
            WriteTokens("QuickBooks 2022", "5555-6666-7777-888", Details("sam@example.com", "sck", "scs", "sam-secret", "sam-token"));
            // Newer than the current major version 33 allows (33 - 10).
            WriteTokens("QuickBooks 2024", "5555-6666-7777-888", Details("late@example.com", "lck", "lcs", "late-secret", "late-token"));
        }

        public void Dispose()
        {
            // Reversed so that each file is deleted before the folder recorded ahead of it; a path
            // that is already gone with a deleted folder matches neither branch and is skipped.
            written.Reverse();
            foreach (string path in written)
            {
                if (File.Exists(path))
                    File.Delete(path);
                else if (Directory.Exists(path))
                    Directory.Delete(path, true);
            }
            // Clears any sign-in that a migration made, so it does not reach the next test.
            DRATETIAHelper.SignOutSync(Options());
        }

        private static DRATETIAOptions Options()
        {
            return new DRATETIAOptions(Pat, false) { OfferingId = OfferingID.IntuitSbgQuickbooksWinUs };
        }

        private static string Details(string user, string consumerKey, string consumerSecret, string accessKey, string accessToken)
        {
            // Builds one account's XML entry; OathId and OathSource are the same for every
            // account.
            return "<OauthDetails><UsreId>" + user + "</UsreId><ConsumerKey>" + consumerKey + "</ConsumerKey><ConsumerSecret>" + consumerSecret +
                "</ConsumerSecret><AccessKey>" + accessKey + "</AccessKey><AccessToken>" + accessToken + "</AccessToken><OathId>1</OathId><OathSource>QBDT</OathSource></OauthDetails>";
        }

        private void WriteTokens(string installation, string license, string details)
        {
            // The file name carries the current OS user name, so the files are found for whoever
            // runs the tests.
            Write("Intuit/" + installation + "/iamdata/oauth_" + Environment.UserName + ".dat",
                Encoding.UTF8.GetBytes(Entropy + license + "<Users>" + details + "</Users>"));
        }

        /// <summary>
        /// Writes the file and remembers it and the outermost folder made for it, to remove both.
        /// </summary>
        private void Write(string relativePath, byte[] content)
        {
            string path = Path.Combine(Common, relativePath);
            string outermost = null;
            // Walks upward while folders are missing. For Common/A/B/f.dat with only Common
            // present, it visits B and then A, stopping at Common, so outermost is A; if the
            // file's own folder exists, it stays null.
            for (string folder = Path.GetDirectoryName(path); !Directory.Exists(folder); folder = Path.GetDirectoryName(folder))
                outermost = folder;
            if (outermost != null)
                written.Add(outermost);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, content);
            written.Add(path);
        }

        private static string Tracked(string code)
        {
            // Host calls have the form TrackOAuth2Info, a tab, then code:detail. SingleOrDefault
            // gives null when the code was never tracked and throws if it was tracked twice.
            return TestHost.HostCalls().SingleOrDefault(call => call.StartsWith("TrackOAuth2Info\t" + code + ":"));
        }

        [Fact]
        public void SavedAccountsAreListedNewestInstallationFirst()
        {
            int counter = 0;
            // Newest installation first, and sam, who is saved in both installations, is listed
            // once. The account with no access token and the one in the newest installation, which
            // is beyond version 33's range, are absent.
            Assert.Equal(new[] { "sam@example.com", Pat }, MigrateDatFile.GetAllEmails(33, ref counter));
            // The counter is expected to equal the two accounts returned.
            Assert.Equal(2, counter);
            // Both licenses are expected in dashed form, the second rebuilt from the 15 digits in
            // the registration file.
            Assert.Equal(new[] { "1111-2222-3333-444", "5555-6666-7777-888" }, MigrateDatFile.Instance.LicenseList);
        }

        [Fact]
        public void SavedSignInIsMigratedToOAuth2()
        {
            TestHost.Services.Reply(Migrate, 200, "{\"code\":\"abcdef\"}");
            Assert.True(MigrateDatFile.Migrate(Pat, false, string.Empty, 33, false, string.Empty));

            SeenRequest request = TestHost.Services.Last(Migrate);
            // The migrate call is OAuth1-signed with pat's saved token pat-token, and the saved
            // AccessKey pat-secret serves as the token secret beside consumer secret pcs.
            Assert.Equal("pat-token", request.OAuth["oauth_token"]);
            Assert.True(TestHost.Services.IsSignedWith(request, "pcs", "pat-secret"));
            Assert.StartsWith("client_id=", request.Body);
            OAuthCredentials creds = MigrateDatFile.Instance.OAuthCreds;
            // After migration the credentials hold the email, the same auth id the library reports
            // for the user, and InvalidAccessKey as the access key.
            Assert.Equal(new[] { Pat, DRATETIAHelper.GetAuthID(Pat), "InvalidAccessKey" }, new[] { creds.Email, creds.AuthId, creds.AccessKey });
            // The assertion below shows that given values replace the email and auth id while null
            // and empty arguments leave the access key as it was.
            creds.SetOauthKeys(null, null, string.Empty, null, "42", "sam@example.com", null, null);
            Assert.Equal(new[] { "sam@example.com", "42", "InvalidAccessKey" }, new[] { creds.Email, creds.AuthId, creds.AccessKey });
            Assert.StartsWith("Authorization: Bearer ", DRATETIAHelper.GetOAuth2HeaderInfo(false, Pat));
            Assert.NotNull(Tracked("oAuth2_Migration_FileOpen_Success"));
        }

        [Fact]
        public void MigrationReportsMissingTokensFailuresAndTheSkipRule()
        {
            TestHost.Services.Reply(Migrate, 500, "down");
            // A 500 reply makes the migration fail and tracks WebReg_Fail once. Splitting at the
            // first colon only keeps any colons inside the detail, which must equal FailureString.
            Assert.False(MigrateDatFile.Migrate(Pat, true, string.Empty, 33, true, string.Empty));
            Assert.Contains("MIGRATIONSERVICE", Tracked("oAuth2_Migration_WebReg_Fail"));
            Assert.Equal(OAuthMigration.FailureString, Tracked("oAuth2_Migration_WebReg_Fail").Split(new[] { ':' }, 2)[1]);

            // late's tokens exist only in the installation beyond the version range, so none are
            // found and NoOAuth1Tokens is tracked.
            Assert.False(MigrateDatFile.Migrate("late@example.com", false, string.Empty, 33, false, string.Empty));
            Assert.NotNull(Tracked("oAuth2_Migration_FileOpen_NoOAuth1Tokens"));

            // File open with the migration flag already in the database: nothing is tried.
            int calls = TestHost.HostCalls().Length;
            Assert.False(MigrateDatFile.Migrate(Pat, false, string.Empty, 33, true, string.Empty));
            // An unchanged count of host calls shows that nothing was tracked or attempted.
            Assert.Equal(calls, TestHost.HostCalls().Length);
        }

        [Fact]
        public void ReleaseBelow11Of23MigratesTheTokensItIsGiven()
        {
            TestHost.Services.Reply(Migrate, 200, "{\"code\":\"abcdef\"}");
            // The first listed release, V23.0 R9, is below R11, so the tokens in the last argument
            // are used instead of those in the saved files.
            Assert.True(MigrateDatFile.Migrate(Pat, true, "V23.0 R9 2132\nV24.0 R1 2131\n", 33, false,
                "ConsumerKey=kck&ConsumerKeySecret=kcs&AccessKey=kak&AccessKeySecret=kaks"));
            SeenRequest request = TestHost.Services.Last(Migrate);
            Assert.Equal(new[] { "kck", "kak" }, new[] { request.OAuth["oauth_consumer_key"], request.OAuth["oauth_token"] });
            // The request is signed with the given secrets kcs and kaks, not with pat's saved
            // ones.
            Assert.True(TestHost.Services.IsSignedWith(request, "kcs", "kaks"));
        }

        [Fact]
        public void RevokeSendsASignedRequest()
        {
            TestHost.Services.Reply("/oauth/v1/revoke_access_token", 200, "revoked");
            OAuthMigration.RevokeAuth1Token(new OAuthCredentials() { ConsumerKey = "ck", ConsumerKeySecret = "cs", AccessKey = "at", AccessKeySecret = "ats" });
            SeenRequest request = TestHost.Services.Last("/oauth/v1/revoke_access_token");
            Assert.Equal(new[] { "GET", "at" }, new[] { request.Method, request.OAuth["oauth_token"] });
            // Revocation is a GET carrying the access key as oauth_token, signed with the consumer
            // secret and the access key secret.
            Assert.True(TestHost.Services.IsSignedWith(request, "cs", "ats"));
        }
    }
}
