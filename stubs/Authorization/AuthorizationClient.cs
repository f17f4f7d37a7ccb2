// Stand-in for the sign-in SDK (Intuit.Spc.Authorization) that ROAHelper signs its users in with.
// A sign-in service is not rebuilt here: this plain stand-in keeps each offering's sign-in in
// memory for the life of the process, standing in for the SDK's per-user token store, and has only
// the members ROAHelper calls.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Net;
using System.Threading.Tasks;
using System.Web;
using Intuit.Spc.Authorization.Data;

namespace Intuit.Spc.Authorization
{
    public enum AuthorizationState
    {
        Unknown,
        NotSignedIn,
        SignedIn,
        Authorized = SignedIn,
        Valid = SignedIn
    }

    public enum DataStorageScope
    {
        User,
        Tenant
    }

    public enum IdentityEnvironment
    {
        Production,
        E2E
    }

    /// <summary>
    /// Storage the caller hands in for the tokens.
    /// </summary>
    public abstract class SecureStorageProvider
    {
    }

    public class CheckAuthorizationResult
    {
        public AuthorizationState AuthorizationState { get; set; }
        public WebHeaderCollection WebRequestAuthorizationHeaders { get; set; }
    }

    public class SignInResult
    {
        public string Username { get; set; }
    }

    public static class Logger
    {
        public static SourceLevels TraceSourceLevels { get; set; }
    }

    public class AuthorizationClient
    {
        private const string NativeRedirectUri = "https://oauth2.intuit.com/nativeredirect/v1";
        private const long DefaultTokenLifeSeconds = 15552000; // six months

        /// <summary>
        /// One signed-in user of an offering.
        /// </summary>
        private class Session
        {
            public string AccessToken;
            public string Username;
            public string UserId;
            public DateTime SignedInAt;
            public long LifeSeconds;
        }

        private static readonly Dictionary<string, Session> sessions = new Dictionary<string, Session>();

        private readonly string appToken;
        private readonly string offeringId;
        private readonly string email;
        private string issuedState;
        private string requestedUsername;
        private long requestedLifeSeconds = DefaultTokenLifeSeconds;

        public AuthorizationClient(SecureStorageProvider storage, IdentityEnvironment environment, string appToken, string offeringId)
            : this(DataStorageScope.User, environment, appToken, offeringId, null)
        {
        }

        /// <summary>
        /// environment is not used, so Production and E2E behave alike in this stub; the SDK signs
        /// in against the identity service of the environment given.
        /// </summary>
        public AuthorizationClient(DataStorageScope scope, IdentityEnvironment environment, string appToken, string offeringId, string email)
        {
            this.appToken = appToken;
            this.offeringId = offeringId ?? string.Empty;
            this.email = email;
        }

        public static IdentityEnvironment ConvertIdentityEnvironmentTextToEnumeration(string text)
        {
            return (IdentityEnvironment)Enum.Parse(typeof(IdentityEnvironment), text, true);
        }

        private Session Current
        {
            get
            {
                lock (sessions)
                {
                    Session session;
                    sessions.TryGetValue(offeringId, out session);
                    return session;
                }
            }
        }

        private Session SignedInSession()
        {
            Session session = Current;
            if (session == null)
            {
                throw new InvalidOperationException("No user is signed in to " + offeringId);
            }
            return session;
        }

        private static string NewSecret()
        {
            return Guid.NewGuid().ToString("N");
        }

        public Task<AuthorizationState> GetAuthorizationStateAsync()
        {
            return Task.FromResult(Current == null ? AuthorizationState.NotSignedIn : AuthorizationState.SignedIn);
        }

        public Task<CheckAuthorizationResult> CheckAuthorizationAsync()
        {
            Session session = Current;
            CheckAuthorizationResult result = new CheckAuthorizationResult { AuthorizationState = AuthorizationState.NotSignedIn };
            if (session != null)
            {
                result.AuthorizationState = AuthorizationState.SignedIn;
                result.WebRequestAuthorizationHeaders = new WebHeaderCollection();
                result.WebRequestAuthorizationHeaders.Add(HttpRequestHeader.Authorization, "Bearer " + session.AccessToken);
            }
            return Task.FromResult(result);
        }

        /// <summary>
        /// The sign-in page with the caller's query, the client id, the redirect and a fresh state.
        /// </summary>
        public Task<Uri> CreateWebSignInRequestAsync(Uri signInPage, NameValueCollection query)
        {
            NameValueCollection parameters = HttpUtility.ParseQueryString(signInPage.Query);
            parameters.Add(query);
            parameters["client_id"] = appToken;
            parameters["redirect_uri"] = NativeRedirectUri;
            parameters["response_type"] = "code";
            issuedState = NewSecret();
            parameters["state"] = issuedState;

            requestedUsername = query["username"];
            long life;
            requestedLifeSeconds = long.TryParse(query["x_expiration_seconds"], out life) ? life : DefaultTokenLifeSeconds;

            UriBuilder builder = new UriBuilder(signInPage) { Query = parameters.ToString() };
            return Task.FromResult(builder.Uri);
        }

        public Task<SignInResult> SignInWithWebAuthorizationResponseAsync(Uri response)
        {
            NameValueCollection parameters = HttpUtility.ParseQueryString(response.Query);
            if (string.IsNullOrEmpty(parameters["code"]) || issuedState == null || parameters["state"] != issuedState)
            {
                throw new InvalidOperationException("The sign-in response has no code or an unknown state.");
            }
            issuedState = null;
            return Task.FromResult(SignIn(requestedUsername, requestedLifeSeconds));
        }

        /// <summary>
        /// Any non-empty code signs in here without a server call, and redirectUri is ignored; the
        /// SDK exchanges the code for tokens with the identity service.
        /// </summary>
        public Task<SignInResult> SignInWithAuthorizationCodeAsync(string code, Uri redirectUri)
        {
            if (string.IsNullOrEmpty(code))
            {
                throw new ArgumentException("An authorization code is required.", "code");
            }
            return Task.FromResult(SignIn(null, DefaultTokenLifeSeconds));
        }

        private SignInResult SignIn(string username, long lifeSeconds)
        {
            Session session = new Session
            {
                AccessToken = NewSecret(),
                Username = string.IsNullOrEmpty(username) ? email : username,
                UserId = NewSecret(),
                SignedInAt = DateTime.UtcNow,
                LifeSeconds = lifeSeconds
            };
            lock (sessions)
            {
                sessions[offeringId] = session;
            }
            return new SignInResult { Username = session.Username };
        }

        public Task UpdateAuthorizedIdentitySlotAsync(string slot)
        {
            SignedInSession().Username = slot;
            return Task.FromResult(0);
        }

        public Task<string> GetUsernameAsync()
        {
            Session session = Current;
            return Task.FromResult(session == null ? null : session.Username);
        }

        public Task<UserInfoResponse> RetrieveUserInfoAsync()
        {
            Session session = SignedInSession();
            return Task.FromResult(new UserInfoResponse { UserId = session.UserId, Username = session.Username });
        }

        /// <summary>
        /// A new random token is made locally; the SDK asks the identity service for fresh tokens.
        /// </summary>
        public Task<IReadOnlyCollection<string>> RefreshAccessTokenAsync()
        {
            Session session = SignedInSession();
            session.AccessToken = NewSecret();
            IReadOnlyCollection<string> tokens = new List<string> { session.AccessToken };
            return Task.FromResult(tokens);
        }

        public Task SignOutAsync()
        {
            lock (sessions)
            {
                sessions.Remove(offeringId);
            }
            return Task.FromResult(0);
        }

        public Task<string> GetClientIdAsync()
        {
            return Task.FromResult(appToken);
        }

        public Task<TimeSpan> GetTimeUntilAutomaticSignOutAsync()
        {
            Session session = Current;
            if (session == null)
            {
                return Task.FromResult(TimeSpan.Zero);
            }
            return Task.FromResult(session.SignedInAt.AddSeconds(session.LifeSeconds) - DateTime.UtcNow);
        }
    }
}

namespace Intuit.Spc.Authorization.Data
{
    public class FullName
    {
        public string GivenName { get; set; }
        public string Surname { get; set; }
    }

    public class UserInfoResponse
    {
        public string UserId { get; set; }
        public string Username { get; set; }
        public IList<FullName> FullNames { get; set; }
    }
}
