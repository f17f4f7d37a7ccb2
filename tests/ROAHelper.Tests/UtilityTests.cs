/*
 * Tests the helper library's utilities against a shared test host, which supplies the endpoints,
 * the data folder and the log file. xUnit creates a new instance for each test, so the
 * constructor's TestHost.Use call runs before every test, ahead of any options, parser or logger
 * use. The tests cover environment endpoint lookup and XML round trips. They also cover
 * query-string parsing, response length and JSON content-type checks, and reading token files. The
 * rest check exception user messages, the token remover, and the log file that trace calls write
 * to.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using ROAHelper.ConfigHelper;
using ROAHelper.Logger;
using ROAHelper.Model;
using ROAHelper.Utils;
using Xunit;

namespace ROAHelper.Tests
{
    /// <summary>
    /// Endpoints, response and query-string checks, XML helpers, token files, error texts and the
    /// token remover, and the log every call writes to.
    /// </summary>
    public class UtilityTests
    {
        public UtilityTests()
        {
            TestHost.Use();
        }

        [Fact]
        public void EndpointsComeFromTheCurrentEnvironmentElseTheConstants()
        {
            // The DRATETIA and IppOAuth URLs both resolve to the host's base URL. The current
            // environment has no OAUTH_CUSTOM entry and that lookup returns an empty string, so
            // the options fall back to the constant.
            DRATETIAOptions options = new DRATETIAOptions(string.Empty, false);
            Assert.Equal(TestHost.Services.BaseUrl, options.DRATETIA_URL);
            Assert.Equal(TestHost.Services.BaseUrl, options.IppOAuth);
            Assert.Equal(string.Empty, QBEnvironment.CreateQBEnvironment().ReadBaseURLForKey("OAUTH_CUSTOM"));
            Assert.Equal(ConstAndStatics.OAUTH_CUSTOM, options.OAUTH_CUSTOM_URL);
        }

        [Fact]
        public void XmlPacketsRoundTrip()
        {
            Configurations configurations = new Configurations()
            {
                CurrentEnvironment = "E2E",
                Environments = new[] { new ConfigurationsEnvironment() { Name = "E2E", URL = new[] { new ConfigurationsEnvironmentURL() { ServiceName = "DRATETIA", Value = "http://a.example" } } } }
            };
            // Serializing and then deserializing must keep the nested URL value. The full packet
            // starts with the utf-8 XML declaration, while the no-header form starts straight at
            // the root element and its attribute.
            string packet = XmlParser.GetXmlPacket(configurations);
            Assert.StartsWith("<?xml version=\"1.0\" encoding=\"utf-8\"?>", packet);
            Assert.Equal("http://a.example", XmlParser.GetXmlDeserializedObject<Configurations>(packet).Environments[0].URL[0].Value);
            Assert.StartsWith("<Configurations CurrentEnvironment=\"E2E\">", XmlParser.GetXmlPacketWithNoHeader(configurations));
            // A path that does not exist in the data folder ends in FileNotFoundException.
            Assert.Throws<FileNotFoundException>(() => new XmlParser(typeof(Configurations), Path.Combine(TestHost.Dependencies.DataFolder, "none.xml")).Deserialize());
        }

        [Fact]
        public void QueryStringsAreParsed()
        {
            // Worked example: "a=x%21" decodes to "x!". "flag" has no '=' and does not appear
            // among the keys. "b=c=d" gives "c", so only the text between the first and second '='
            // is kept.
            NameValueCollection query = HttpUtilities.ParseQueryString(new Uri("http://a.example/p?a=x%21&flag&b=c=d"));
            Assert.Equal(new[] { "a", "b" }, query.AllKeys);
            Assert.Equal(new[] { "x!", "c" }, new[] { query["a"], query["b"] });
        }

        [Fact]
        public async Task ResponsesAreCheckedForLengthAndJson()
        {
            // The declared Content-Length must equal the body length. Three bytes pass and two
            // bytes throw, and a non-numeric header also throws instead of being skipped.
            NameValueCollection headers = new NameValueCollection { { "Content-Length", "3" } };
            HttpUtilities.ValidateResponseContent(headers, new byte[3]);
            Assert.Throws<NetworkException>(() => HttpUtilities.ValidateResponseContent(headers, new byte[2]));
            Assert.Throws<NetworkException>(() => HttpUtilities.ValidateResponseContent(new NameValueCollection { { "Content-Length", "x" } }, new byte[2]));

            // The HttpResponseMessage overload applies the same rule asynchronously from the
            // content header, here 3 declared against 2 bytes.
            HttpResponseMessage message = new HttpResponseMessage() { Content = new ByteArrayContent(new byte[2]) };
            message.Content.Headers.ContentLength = 3;
            await Assert.ThrowsAsync<NetworkException>(() => HttpUtilities.ValidateResponseContent(message));

            // The media type matches case-insensitively, and a missing charset is accepted as
            // UTF-8, but any other charset fails. The validating form throws when Content-Type is
            // absent or is not JSON.
            Assert.True(HttpUtilities.IsContentTypeJsonUtf8("application/json"));
            Assert.True(HttpUtilities.IsContentTypeJsonUtf8("Application/JSON; charset=utf-8"));
            Assert.False(HttpUtilities.IsContentTypeJsonUtf8("application/json; charset=iso-8859-1"));
            Assert.False(HttpUtilities.IsContentTypeJsonUtf8("text/html"));
            Assert.Throws<NetworkException>(() => HttpUtilities.ValidateResponseContentTypeIsJsonUtf8(new WebHeaderCollection()));
            Assert.Throws<NetworkException>(() => HttpUtilities.ValidateResponseContentTypeIsJsonUtf8(new WebHeaderCollection { { "Content-Type", "text/html" } }));
        }

        [Fact]
        public void TokenFilesErrorTextsAndTokenRemover()
        {
            string tokenFile = Path.Combine(TestHost.Dependencies.DataFolder, "token.dat");
            // Writes a three-byte file so the read can be compared byte for byte. Adding a suffix
            // to the path names a file that does not exist.
            File.WriteAllBytes(tokenFile, new byte[] { 1, 2, 3 });
            Assert.Equal(new byte[] { 1, 2, 3 }, DRATETIAHelper.GetOAuth2TokenArray(tokenFile));
            Assert.Throws<FileNotFoundException>(() => DRATETIAHelper.GetOAuth2TokenArray(tokenFile + ".none"));

            // For the no-connectivity code, the user message begins with the ErrorMessage text.
            // The other-exception code gives fixed generic text with no prefix.
            Assert.Equal("Offline: Internet connection not detected. \nPlease establish a connection.\nDo you want to retry?",
                new DRATETIAException() { DRATETIAExceptionCode = DRATETIAStatusCode.ErrorNoConnectivity, ErrorMessage = "Offline: " }.UserMessage);
            Assert.Equal("General error in server communicaiton.\nDo you want to retry.",
                new DRATETIAException() { DRATETIAExceptionCode = DRATETIAStatusCode.ErrorOtherException }.UserMessage);

            // With these options, DeleteToken reports success.
            Assert.True(TokenRemoverFactory.GetTokenRemover(new DRATETIAOptions(string.Empty, false)).DeleteToken());
        }

        [Fact]
        public void LogLinesGoToTheApplicationsLogFolder()
        {
            // Error lines are written to ROAHelper.log in the data folder with " ERROR " before
            // the message.
            TraceMessageLocal.Error("log line 1");
            Assert.Contains(" ERROR log line 1", File.ReadAllText(Path.Combine(TestHost.Dependencies.DataFolder, "ROAHelper.log")));

            // The application's own dependencies log their failure to give the folder here too.
            DependencyFactory.CreateDependenciesObjectForQBDT();
            // No assertion follows, so this only shows that logging still completes without
            // throwing after the dependencies object is created.
            TraceMessageLocal.Warning("log line 2");
        }
    }
}
