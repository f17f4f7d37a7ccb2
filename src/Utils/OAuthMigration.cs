/*
 * Turns a set of OAuth 1 credentials into a signed-in OAuth 2 session, and can also revoke the old
 * OAuth 1 token. MigrateFromOAuth1ToOAuth2 first checks connectivity. It then sends a POST
 * request, signed with OAuth 1, to the migrate endpoint and reads the "code" value from the JSON
 * reply. It signs in with that code through the authorization client and checks that the client
 * reports a signed-in state. Each step catches its own exceptions and appends a note to the static
 * failureString instead of throwing, so callers read FailureString after a false result. The async
 * client calls are run synchronously through Task.Run(...).Result.
 */
using System;
using System.IO;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;
using Intuit.Spc.Authorization.Data;
using Intuit.Spc.Authorization;

using ROAHelper.Model;
using ROAHelper.ConfigHelper;
using ROAHelper.Logger;








namespace ROAHelper.Utils
{
    /// <summary>
    /// Instances hold only the options used to build authorization clients. The result flag and the
    /// failure text are static fields, so every instance and every call shares them.
    /// </summary>
    public class OAuthMigration
    {
        private const string SDKLog = " OAuth2_SDK ";
        private const string MigrationLog = " MIGRATIONSERVICE ";
        private const string NetworkLog = " NETWORKPROBLEM ";
        private const string OAUTH2_REDIRECT_URI = "https://oauth2.intuit.com/nativeredirect/v1";
        private const string AUTH_CODE_TAG = "code";

        /// <summary>
        /// Set by the constructor and passed to GetInstance each time an instance method needs an
        /// authorization client.
        /// </summary>
        ROAHelper.Model.DRATETIAOptions option;

        /// <summary>
        /// Reset at the start of each MigrateFromOAuth1ToOAuth2 call; it holds the result of the
        /// most recent migration for the whole process.
        /// </summary>
        private static bool migrationSuccessful = false;
        /// <summary>
        /// Collects diagnostic fragments from each step of a migration: the client ID, a
        /// half-masked auth code and exception messages. It is cleared at the start of each
        /// migration.
        /// </summary>
        private static string failureString = string.Empty;

        public static string FailureString
        {
            get { return failureString; }
        }


        /// <summary>
        /// Returns true only when the migrate call yields a non-empty auth code and the client then
        /// reports SignedIn. userName is set to the sign-in result's Username when that result is
        /// non-null; otherwise it keeps the value passed in.
        /// </summary>
        public static bool MigrateFromOAuth1ToOAuth2(OAuthCredentials creds, DRATETIAOptions options, ref string userName)
        {
            migrationSuccessful = false;
            OAuthMigration helper = new OAuthMigration(options);
            try
            {
                failureString = string.Empty;

                //Check Internet Connectivity 
                if (ShowExpiryMessage.IsInternetConnectionAvailable())
                {
                    GetInstance(options);

                    //Get Auth Code
                    string authCode = helper.GetAuthCodeFromOAuth1(creds);
                    // An empty code means the migrate call failed or its reply had no code. The
                    // lower steps have already appended the specific reason, and this message is
                    // added after it.
                    if (!String.IsNullOrEmpty(authCode))
                    {
                        //Exchange Authcode for tokens using OAuth2 Endpoint
                        migrationSuccessful = helper.GetAuth2FromAuthCode(authCode, ref userName);
                    }
                    else
                    {
                        failureString = GetFailureString(failureString, MigrationLog, " AuthCode returned by MigrationService is empty", string.Empty);
                    }
                }
                else
                {
                    // Assigned directly rather than appended, so this message is the whole failure
                    // text for this attempt.
                    failureString = " NETWORKPROBLEM  Internet Connectivity Not Available";
                    TraceMessageLocal.Error("OAUTH2 MIGRATION - Internet connection not available");
                }
            }
            catch (Exception ex)
            {
                // Catches anything thrown outside the helpers' own catch blocks. The exception
                // message is appended with no log tag.
                failureString = GetFailureString(failureString, "", " Exception thrown by Migration API : ", ex.Message);
                TraceMessageLocal.Error("OAUTH2 MIGRATION - MigrateFromOAuth1ToOAuth2 Exception: " + ex.ToString());
                migrationSuccessful = false;
            }
            return migrationSuccessful;
        }
        
        /// <summary>
        /// Best-effort revocation: sends a GET request, signed with OAuth 1, to the revoke endpoint
        /// and reads the response to the end, discarding its content. Every exception is logged and
        /// swallowed, so the caller gets no sign of success or failure.
        /// </summary>
        public static void RevokeAuth1Token(Model.OAuthCredentials creds)
        {
            try
            {
                QBEnvironment env = QBEnvironment.CreateQBEnvironment();
                // This default is replaced when the environment returns a non-empty OAUTH1_REVOKE
                // value. A null environment keeps the default.
                string revokeUrl = "https://oauth.intuit.com/oauth/v1/revoke_access_token";
                string revokeUrlValue = string.Empty;
                if (env != null)
                    revokeUrlValue = env.ReadBaseURLForKey("OAUTH1_REVOKE");
                if (!string.IsNullOrEmpty(revokeUrlValue))
                    revokeUrl = revokeUrlValue; 

                OAuthWebRequestProcessor oah = new OAuthWebRequestProcessor(creds);
                // The header is signed for the same URL and method the request uses below, so any
                // URL override must be applied before this line.
                string oauthHeaderValue = oah.GenerateOAuthHeader(revokeUrl, "GET");

                WebRequest webRequest = WebRequest.Create(revokeUrl);
                webRequest.Method = "GET";
                webRequest.Timeout = ConstAndStatics.INT_TIMEOUT;
                // With an empty header the request goes out without an Authorization header.
                if (!String.IsNullOrEmpty(oauthHeaderValue))
                    webRequest.Headers.Add(HttpRequestHeader.Authorization, oauthHeaderValue);

                Stream objStream = webRequest.GetResponse().GetResponseStream();
                StreamReader objReader = new StreamReader(objStream);
                objReader.ReadToEnd();
                objReader.Close();
            }
            catch (WebException wex)
            {
                TraceMessageLocal.Error("RevokeAuth1Token Web Exception: " + wex.ToString());
                // Closing the error response releases its connection.
                if (wex.Response != null)
                    wex.Response.Close();
            }
            catch (NetworkException exs)
            {
                TraceMessageLocal.Error("RevokeAuth1Token Network Exception: " + exs.ToString());
            }
            catch (Exception ex)
            {
                TraceMessageLocal.Error("RevokeAuth1Token Exception: " + ex.ToString());
            }
        }

        /// <summary>
        /// Joins the existing text, a log tag, a message and an exception message, then keeps only
        /// the first 512 characters. Example: a 500-character failString plus a 15-character tag
        /// and a 30-character message gives 545 characters before the exception text, and the
        /// result is cut to 512. Once the limit is reached, later fragments are dropped.
        /// </summary>
        private static string GetFailureString(string failString, string logString, string msg, string exceptionMsg)
        {
            failString = failString + logString + msg;
            failString = failString + exceptionMsg;

            if (failString.Length > 512)
            {
                failString = failString.Substring(0, 512);
            }
            return failString;

        }
        
        /// <summary>
        /// Creates a new authorization client from the options on every call; the instance methods
        /// call it each time instead of keeping one.
        /// </summary>
        public static AuthorizationClient GetInstance(ROAHelper.Model.DRATETIAOptions options)
        {
            return AuthorizationClientFactory.CreateAuthorizationClient(options);
        }

        /// <summary>
        /// On failure it appends a note to failureString and returns an empty string instead of
        /// throwing.
        /// </summary>
        private async System.Threading.Tasks.Task<string> GetClientID()
        {

            AuthorizationClient authorizationClient = GetInstance(option);

            string clientId = string.Empty;
            try
            {
                clientId = await authorizationClient.GetClientIdAsync();
            }
            catch (Exception ex)
            {
                failureString = GetFailureString(failureString, SDKLog, " Exception from client ID : ", ex.Message);
                TraceMessageLocal.Error("OAUTH2 MIGRATION - GetClientID Exception: " + ex.ToString());
            }
            
            return clientId;
        }

        /// <summary>
        /// The redirect URI is already percent-encoded, while the client ID is inserted as given.
        /// An empty ID still yields "client_id=" with no value.
        /// </summary>
        private string FormPostBody(string clientid)
        {
            string postBody = "client_id=" + clientid +
                            "&redirect_uri=" + "https%3A%2F%2Foauth2.intuit.com%2Fnativeredirect%2Fv1";

            return postBody;
        }

        /// <summary>
        /// Returns the raw response text, or an empty string when any step fails. The inner catch
        /// blocks cover signing, the client ID lookup and the HTTP exchange; the outer one covers
        /// the environment and URL lookup.
        /// </summary>
        private string GetAuthCodeUsingAPI(string methodType, OAuthCredentials oAuth1Token)
        {
            string result = string.Empty;
            try
            {
                QBEnvironment env = QBEnvironment.CreateQBEnvironment();
                // This default is replaced when the environment returns a non-empty OAUTH_MIGRATE
                // value, using the same pattern as RevokeAuth1Token.
                string migrateUrl = "https://oauth.platform.intuit.com/oauth2/v1/tokens/migrate";
                string migrateUrlValue = string.Empty;
                if (env != null)
                    migrateUrlValue = env.ReadBaseURLForKey("OAUTH_MIGRATE");
                if (!string.IsNullOrEmpty(migrateUrlValue))
                    migrateUrl = migrateUrlValue;


                //Create OAuth 1 Header
                try
                {
                    OAuthWebRequestProcessor oah = new OAuthWebRequestProcessor(oAuth1Token);
                    // The header is signed for POST while the request uses methodType. The only
                    // caller passes "POST", so the two match.
                    string oauthHeader = oah.GenerateOAuthHeader(migrateUrl, "POST");


                    // Task.Run moves the async call onto the thread pool, and .Result blocks until
                    // it completes.
                    string clientid = (Task.Run(() => GetClientID())).Result;

                    // Appended without GetFailureString, so this text is only cut to 512
                    // characters when a later GetFailureString call runs.
                    failureString = failureString + " ClientID : " + clientid + "  ";

                    string postBody = FormPostBody(clientid);
                    WebRequest webRequest = WebRequest.Create(migrateUrl);
                    webRequest.Method = methodType;
                    webRequest.Timeout = ConstAndStatics.INT_TIMEOUT;

                    if (!string.IsNullOrEmpty(oauthHeader))
                        webRequest.Headers.Add(HttpRequestHeader.Authorization, oauthHeader);

                    // Create POST data and convert it to a byte array.
                    byte[] byteArray = Encoding.UTF8.GetBytes(postBody);          
                    webRequest.ContentType = "application/x-www-form-urlencoded";
                    // This is the byte count of the UTF-8 body, not its character count. It must
                    // be set before GetRequestStream opens the request.
                    webRequest.ContentLength = byteArray.Length;
                    //Get the Request stream
                    Stream requestStream = webRequest.GetRequestStream();
                    //Write data
                    requestStream.Write(byteArray, 0, byteArray.Length);
                    //Close Stream
                    requestStream.Close();

                    //Get the response
                    Stream objStream = webRequest.GetResponse().GetResponseStream();
                    StreamReader objReader = new StreamReader(objStream);
                    result = objReader.ReadToEnd();
                    objReader.Close();
                }
                catch (WebException wex)
                {
                    // The error response object is logged and then closed to release the
                    // connection; its body is never read.
                    WebResponse errorResponse = wex.Response;
                    TraceMessageLocal.Error("OAUTH2 MIGRATION - GetAuthCodeUsingAPI Web Exception: " + wex.ToString());
                    TraceMessageLocal.Error("OAUTH2 MIGRATION - GetAuthCodeUsingAPI Web Exception - Response: " + (errorResponse != null ? errorResponse.ToString() : string.Empty));
                    if (errorResponse != null)
                        errorResponse.Close();
                    failureString = GetFailureString(failureString, MigrationLog, " exception : ", wex.Message);
                }
                catch (NetworkException exs)
                {
                    failureString = GetFailureString(failureString, MigrationLog, " exception : ", exs.Message);
                    TraceMessageLocal.Error("OAUTH2 MIGRATION - GetAuthCodeUsingAPI Network Exception: " + exs.ToString());
                }
                catch (Exception ex)
                {
                    failureString = GetFailureString(failureString, MigrationLog, " exception : ", ex.Message);
                    TraceMessageLocal.Error("OAUTH2 MIGRATION - GetAuthCodeUsingAPI Exception: " + ex.ToString());
                }
            }
            catch (Exception ex)
            {
                failureString = GetFailureString(failureString, "", " Exception from Getting Auth Code using MigrationService API : ", ex.Message);
                TraceMessageLocal.Error("OAUTH2 MIGRATION - GetAuthCodeUsingAPI Exception: " + ex.ToString());
            }
            return result;
        }

        public OAuthMigration(DRATETIAOptions options)
        {
            option = options;
        }

        /// <summary>
        /// Parses the migrate reply as a JSON object of string values and returns its "code" entry.
        /// Unparsable text or a missing "code" key throws inside the try, so the method returns an
        /// empty string and appends the exception message.
        /// </summary>
        private string GetAuthCodeFromOAuth1(OAuthCredentials oAuth1Token)
        {
            string authcode = string.Empty;
            try
            {
                //Get Migration Token 
                string response = this.GetAuthCodeUsingAPI("POST", oAuth1Token);
                if (!String.IsNullOrEmpty(response))
                {
                    // Parse AuthCode from response
                    JavaScriptSerializer serializer = new JavaScriptSerializer();
                    IDictionary<string, string> token = serializer.Deserialize<Dictionary<string, string>>(response);
                    authcode = token[AUTH_CODE_TAG];
                    string maskedAuthCode = authcode;
                    if (!string.IsNullOrEmpty(maskedAuthCode))
                    {
                        // Masks the second half for the diagnostic text. A 10-character code keeps
                        // its first 5 characters plus 5 asterisks; a 7-character code keeps 3 and
                        // gains 4.
                        maskedAuthCode = maskedAuthCode.Substring(0, maskedAuthCode.Length / 2).PadRight(maskedAuthCode.Length, '*');
                        failureString = failureString + " Auth Code: " + maskedAuthCode + " ";
                    }
                }
            }
            catch (Exception ex)
            {
                failureString = GetFailureString(failureString, "", " Exception thrown by Get Auth Code From OAuth1: ", ex.Message);
                TraceMessageLocal.Error("OAUTH2 MIGRATION - GetAuthCodeFromOAuth1 Exception: " + ex.ToString());
            }
            return authcode;
        }


        /// <summary>
        /// Redeems the auth code with the redirect URI constant, which matches the encoded value
        /// sent in the migrate request body. Returns null when the call throws.
        /// </summary>
        private async System.Threading.Tasks.Task<SignInResult> SignWithAuthCode(string authCode)
        {
            SignInResult signInResult = null;
            try
            {

                AuthorizationClient authorizationClient = GetInstance(option);

                Uri authCodeRedirectUri = new Uri(OAUTH2_REDIRECT_URI);

                signInResult = await authorizationClient.SignInWithAuthorizationCodeAsync(authCode, authCodeRedirectUri);
            }
            catch (Exception ex)
            {
                failureString = GetFailureString(failureString, SDKLog, " Exception from Sign With Auth Code : ", ex.Message);
                TraceMessageLocal.Error("OAUTH2 MIGRATION - SignWithAuthCode Exception: " + ex.ToString());
            }
            return signInResult;
        }


        /// <summary>
        /// Asks a fresh client for the current authorization state; returns null when the call
        /// throws.
        /// </summary>
        private async System.Threading.Tasks.Task<CheckAuthorizationResult> CheckLoginState()
        {
            CheckAuthorizationResult state = null;
            try
            {

                AuthorizationClient authorizationClient = GetInstance(option);

                state = await authorizationClient.CheckAuthorizationAsync();
            }
            catch (Exception ex)
            {
                failureString = GetFailureString(failureString, SDKLog, " Exception returned from Check Login State: ", ex.Message);
                TraceMessageLocal.Error("OAUTH2 MIGRATION - CheckLoginState from Migration Exception: " + ex.ToString());
            }
            return state;
        }

        /// <summary>
        /// Runs the sign-in, then the state check, blocking on each task in turn. A null result
        /// from either step throws when its member is read here. The catch turns that into false
        /// and appends the exception message.
        /// </summary>
        private bool GetAuth2FromAuthCode(string authCode, ref string userName)
        {
            bool success = false;
            try
            {

                SignInResult signInResult = Task.Run(() => SignWithAuthCode(authCode)).Result;
                userName = signInResult.Username;
                CheckAuthorizationResult state = Task.Run(() => CheckLoginState()).Result;

                // Success is judged by the state the client reports after sign-in, not by the
                // sign-in result itself.
                if (state.AuthorizationState == AuthorizationState.SignedIn)
                {
                    success = true;
                }
                else
                {
                    failureString = GetFailureString(failureString, SDKLog, " State returned from SDK is not in a SignIn state ", string.Empty);
                }

            }
            catch (Exception ex)
            {
                failureString = GetFailureString(failureString, SDKLog, " Exception returned from Get Auth From Auth code : ", ex.Message);
                TraceMessageLocal.Error("OAUTH2 MIGRATION - GetAuth2FromAuthCode from Migration Exception: " + ex.ToString());
                success = false;
            }
            return success;
        }

        /// <summary>
        /// Returns user info from a fresh client, or null when the call throws. Unlike the other
        /// helpers it leaves failureString unchanged, and no method in this class calls it.
        /// </summary>
        public async System.Threading.Tasks.Task<UserInfoResponse> GetUserInfo()
        {
            UserInfoResponse userInfo = null;
            try
            {
                AuthorizationClient authorizationClient = GetInstance(option);

                userInfo = await authorizationClient.RetrieveUserInfoAsync();
            }

            catch (Exception ex)
            {
                TraceMessageLocal.Error("OAUTH2 MIGRATION - GetUserInfo from Migration Exception: " + ex.ToString());
            }
            return userInfo;
        }

    }

}
