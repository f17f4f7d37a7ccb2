/*
 * Provides what every test class shares. It starts an HttpListener on a free loopback port that
 * answers each path with the reply a test set and records each request. TestDependencies answers
 * INI reads from a dictionary. TestHost's static constructor rebuilds the data folder with an
 * endpoints file that points the services at that listener. Tests pick either UseHost, which keeps
 * the library's default dependencies with INI files written into the data folder and host calls
 * read back from a calls file, or Use, which installs TestDependencies. Services, Routes and Seen
 * are static and never cleared, so a reply stays until a test overwrites it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Intuit.Spc.Authorization;
using ROAHelper.Model;
using ROAHelper.Utils;
using Xunit;

// The library keeps its dependencies, clients and endpoints in statics: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ROAHelper.Tests
{
    /// <summary>
    /// The application's side for the tests: a data folder whose CloudServices_endpoints.xml points
    /// the cloud services at an HttpListener on 127.0.0.1, and INI answers set by each test.
    /// </summary>
    internal sealed class TestDependencies : IDependencies
    {
        /// <summary>
        /// Ends with a directory separator, so a file name appended by plain concatenation still
        /// lands inside the folder.
        /// </summary>
        public readonly string DataFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "hostdata") + Path.DirectorySeparatorChar;
        /// <summary>
        /// Keyed as "section/name"; a key that was not set reads as 0.
        /// </summary>
        public readonly Dictionary<string, int> Ini = new Dictionary<string, int>();
        /// <summary>Thrown by GetQbwINI, which each new sign-in client asks, when set.</summary>
        public Exception QbwIniFailure;

        public IntPtr GetQBMainWindow() { return IntPtr.Zero; }
        public int GetINI(string keySection, string keyName) { int value; return Ini.TryGetValue(keySection + "/" + keyName, out value) ? value : 0; }
        public int GetQbwINI(string keySection, string keyName) { if (QbwIniFailure != null) throw QbwIniFailure; return 0; }
        public string GetLogFileDirectory() { return DataFolder; }
        public string GetDataFolder() { return DataFolder; }
    }

    /// <summary>
    /// What a service was sent.
    /// </summary>
    internal sealed class SeenRequest
    {
        public string Method, Path, Query, Authorization, Body;
        /// <summary>
        /// The OAuth Authorization header's parameters, unescaped, with oauth_signature among them.
        /// </summary>
        public Dictionary<string, string> OAuth = new Dictionary<string, string>();
    }

    /// <summary>
    /// The cloud services, served in process; each test sets the replies of the paths it uses.
    /// </summary>
    internal sealed class FakeServices
    {
        private readonly HttpListener listener = new HttpListener();
        public readonly string BaseUrl;
        /// <summary>
        /// Concurrent because tests write routes while the server thread reads them.
        /// </summary>
        public readonly ConcurrentDictionary<string, Func<SeenRequest, Tuple<int, string>>> Routes = new ConcurrentDictionary<string, Func<SeenRequest, Tuple<int, string>>>();
        /// <summary>
        /// Guarded by locking on itself, since the server thread adds entries while tests read
        /// them.
        /// </summary>
        public readonly List<SeenRequest> Seen = new List<SeenRequest>();

        public FakeServices()
        {
            // Binding to port 0 lets the OS choose a free port, which is then released for the
            // HttpListener to claim.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            BaseUrl = "http://127.0.0.1:" + port;
            listener.Prefixes.Add(BaseUrl + "/");
            listener.Start();
            // A background thread, so the server does not keep the test process alive.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Reply(string path, int status, string body)
        {
            // The closure fixes this status and body, replacing any earlier route for the path.
            Routes[path] = request => Tuple.Create(status, body);
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                // Blocks for one request at a time, so a route that sleeps delays every request
                // behind it.
                HttpListenerContext context = listener.GetContext();
                SeenRequest seen = new SeenRequest
                {
                    Method = context.Request.HttpMethod,
                    Path = context.Request.Url.AbsolutePath,
                    Query = context.Request.Url.Query,
                    Authorization = context.Request.Headers["Authorization"],
                    Body = new StreamReader(context.Request.InputStream).ReadToEnd()
                };
                if (seen.Authorization != null && seen.Authorization.StartsWith("OAuth "))
                {
                    // Skips the six characters of "OAuth " and takes each comma-separated
                    // key="value" pair.
                    foreach (string part in seen.Authorization.Substring(6).Split(','))
                    {
                        string[] pair = part.Trim().Split('=');
                        // The signature is percent-encoded, so its "=" padding arrives as %3D and
                        // splitting on '=' leaves the value whole.
                        seen.OAuth[Uri.UnescapeDataString(pair[0])] = Uri.UnescapeDataString(pair[1].Trim('"'));
                    }
                }
                lock (Seen)
                {
                    Seen.Add(seen);
                }

                Func<SeenRequest, Tuple<int, string>> route;
                // A path with no route gets 404.
                Tuple<int, string> reply = Routes.TryGetValue(seen.Path, out route) ? route(seen) : Tuple.Create(404, "not found");
                byte[] body = Encoding.UTF8.GetBytes(reply.Item2);
                // A client that timed out has closed its connection, so writing the reply can
                // throw.
                try
                {
                    context.Response.StatusCode = reply.Item1;
                    context.Response.ContentLength64 = body.Length;
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
                catch (Exception)
                {
                    // The client gave up waiting (a timeout test).
                }
            }
        }

        public SeenRequest Last(string path)
        {
            lock (Seen)
            {
                // Throws InvalidOperationException if the path was never requested.
                return Seen.Last(s => s.Path == path);
            }
        }

        /// <summary>
        /// Checks an OAuth1 request's HMAC-SHA1 signature as a provider would.
        /// </summary>
        public bool IsSignedWith(SeenRequest request, string consumerSecret, string tokenSecret)
        {
            Func<string, string> encode = Uri.EscapeDataString;
            // The header parameters other than the signature are escaped, the query pairs are
            // taken as sent (already escaped), and everything is sorted by ordinal order.
            IEnumerable<string> parameters = request.OAuth.Where(p => p.Key != "oauth_signature").Select(p => encode(p.Key) + "=" + encode(p.Value))
                .Concat(request.Query.TrimStart('?').Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
                .OrderBy(p => p, StringComparer.Ordinal);
            // The base string is method, escaped URL and escaped parameter string, joined by "&";
            // the URL is rebuilt from BaseUrl, so the request must have gone to 127.0.0.1.
            string signatureBase = request.Method + "&" + encode(BaseUrl + request.Path) + "&" + encode(string.Join("&", parameters));
            // The key is the escaped consumer secret, "&", then the escaped token secret, left
            // empty when there is none, as in a request-token call.
            using (HMACSHA1 hmac = new HMACSHA1(Encoding.ASCII.GetBytes(encode(consumerSecret) + "&" + encode(tokenSecret ?? ""))))
            {
                return Convert.ToBase64String(hmac.ComputeHash(Encoding.ASCII.GetBytes(signatureBase))) == request.OAuth["oauth_signature"];
            }
        }
    }

    internal static class TestHost
    {
        public static readonly TestDependencies Dependencies = new TestDependencies();
        /// <summary>
        /// Static field initializers run before the static constructor's body, so the listener is
        /// already up and BaseUrl is known when the endpoints file is written.
        /// </summary>
        public static readonly FakeServices Services = new FakeServices();

        static TestHost()
        {
            if (Directory.Exists(Dependencies.DataFolder))
            {
                // Removes a previous run's INI files, calls file and endpoints.
                Directory.Delete(Dependencies.DataFolder, true);
            }
            string endpointsFolder = Path.Combine(Dependencies.DataFolder, "Components", "QBEnvironment");
            Directory.CreateDirectory(endpointsFolder);
            // E2E is the current environment and points every service at the listener; the PROD
            // address uses the reserved .invalid domain, which never resolves.
            File.WriteAllText(Path.Combine(endpointsFolder, "CloudServices_endpoints.xml"),
                "<Configurations CurrentEnvironment=\"E2E\">" +
                "<Environment Name=\"PROD\"><URL ServiceName=\"DRATETIA\">https://prod.invalid</URL></Environment>" +
                "<Environment Name=\"E2E\">" +
                "<URL ServiceName=\"IDENTITY_ENV\">E2E</URL>" +
                "<URL ServiceName=\"DRATETIA\">" + Services.BaseUrl + "</URL>" +
                "<URL ServiceName=\"IppOAuth\">" + Services.BaseUrl + "</URL>" +
                "<URL ServiceName=\"IAM_HYDRATION\">" + Services.BaseUrl + "/v1/hydration</URL>" +
                "<URL ServiceName=\"OAUTH_MIGRATE\">" + Services.BaseUrl + "/oauth2/v1/tokens/migrate</URL>" +
                "<URL ServiceName=\"OAUTH1_REVOKE\">" + Services.BaseUrl + "/oauth/v1/revoke_access_token</URL>" +
                "</Environment></Configurations>");
            // The folder for ROAHelper.ini, which UseHost writes.
            Directory.CreateDirectory(HostFile("components/ROAHelper"));
            Environment.SetEnvironmentVariable("FEATURESBRIDGE_DATA", Dependencies.DataFolder);
        }

        public static string HostFile(string name)
        {
            return Path.Combine(Dependencies.DataFolder, name);
        }

        /// <summary>
        /// Leaves the library its default dependencies, as the application does: ProxyToQb over the
        /// FeaturesBridge stand-in, whose data folder is the test data folder, with the host's
        /// settings and ROAHelper.ini given.
        /// </summary>
        public static void UseHost(string featuresBridgeIni, string roaHelperIni = "")
        {
            DependencyFactory.CreateDependenciesObjectForQBDT();
            // Both INI files are rewritten on each call, so settings never carry over; deleting
            // the calls file makes HostCalls start afresh, and File.Delete ignores a missing file.
            File.WriteAllText(HostFile("FeaturesBridge.ini"), featuresBridgeIni);
            File.WriteAllText(HostFile("components/ROAHelper/ROAHelper.ini"), roaHelperIni);
            File.Delete(HostFile("FeaturesBridge-calls.txt"));
        }

        /// <summary>
        /// What the library told the host since UseHost, a line a call.
        /// </summary>
        public static string[] HostCalls()
        {
            // No calls file means the library has told the host nothing since UseHost.
            return File.Exists(HostFile("FeaturesBridge-calls.txt")) ? File.ReadAllLines(HostFile("FeaturesBridge-calls.txt")) : new string[0];
        }

        public static Task SignIn(DRATETIAOptions options)
        {
            AuthorizationClient client = MigrationAuthorizationClientFactory.CreateAuthorizationClient(options);
            // Completes a sign-in from a fixed authorization code and redirect, with no browser
            // involved.
            return client.SignInWithAuthorizationCodeAsync("auth-code", new Uri("https://example.com/redirect"));
        }

        /// <summary>
        /// Hands the library the test dependencies, as the application does through DRATETIAOptions.
        /// </summary>
        public static void Use()
        {
            // Clears the previous test's INI answers and failure before installing the shared
            // object, since TestDependencies is a single static instance.
            Dependencies.Ini.Clear();
            Dependencies.QbwIniFailure = null;
            DependencyFactory.SetDependenciesObject(Dependencies);
        }
    }
}
