using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Web;
using DevDefined.OAuth.Consumer;
using DevDefined.OAuth.Framework;
using ROAHelper.Model;
using ROAHelper.View;
using System.Windows;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using Intuit.Spc.Authorization;
using Intuit.Spc.Authorization.Data;
using ROAHelper.Logger;
using System.Net.Http;
using System.Windows.Controls;
using System.Collections.Specialized;

namespace ROAHelper.Utils
{
    /// <summary>
    /// Every member is static except StoreTheTokenFromRedirectedURL, so only that method needs an
    /// instance of this class.
    /// </summary>
    public class DRATETIAHelper
    {
        #region Win32 API Declarations
        /// <summary>
        /// WinINet connectivity probe. GetSessionAsyn and GetSessionAsynOAuth2 call it before any
        /// network work and use only the returned bool; the connection flags it fills in are
        /// ignored.
        /// </summary>
        [DllImport("WININET", CharSet = CharSet.Auto)]
        static extern bool InternetGetConnectedState(ref InternetConnectionState lpdwFlags, int dwReserved);
        #endregion
        #region Members
        /// <summary>
        /// Static, so one value is shared by every caller in the process; it stays null until
        /// something sets it.
        /// </summary>
        public static Nullable<bool> DialogResults { get; set; }

        /// <summary>
        /// HttpStatusCode has no named member for 499, so isAuthorizationFailure casts the status
        /// to int and compares it with this value.
        /// </summary>
        private const int HttpStatusTokenInvalid = 499;
        #endregion
        #region Properties
        // Used to enable DRATETIA with IPP web token
        public static IDependencies ProxyToQbInst
        {
            // The factory is called again on every read; nothing is cached here, so each GetINI
            // lookup goes through DependencyFactory.
            get { return DependencyFactory.GetDependenciesObject(); } //we should always get proxyToqb if not initialized we need to look into this
        }
        #endregion

        /// <summary>
        /// Fills four ref outputs for the identity provider: the scope name from the enum, a
        /// constant app token, the offering id from a default DRATETIAOptions, and the slot from
        /// the shared authorization client's user name. If any step throws, the error is only
        /// logged: outputs assigned before the failure keep their new values, and the rest keep
        /// whatever the caller passed in.
        /// </summary>
        public static void FillRequiredDetailsForIDP(ref string scope, ref string apptoken, ref string offeringid, ref string slot)
        {
            try
            {
                scope = Intuit.Spc.Authorization.DataStorageScope.Tenant.ToString();
                apptoken = ConstAndStatics.APPTOKEN_QBDT_E2E;
                // Built with an empty email and false only so that its OfferingIDString can be
                // read.
                DRATETIAOptions dratetiaOptions = new DRATETIAOptions(string.Empty, false);
                offeringid = dratetiaOptions.OfferingIDString;
                // The async call runs on a pool thread and .Result blocks until it ends. A failure
                // comes out as an AggregateException, which the catch below logs.
                slot = Task.Run<string>(() =>
                    AuthorizationClientFactory.mAuthorizationClient.GetUsernameAsync()
                ).Result;
            }
            catch (Exception ex)
            {
                TraceMessageLocal.Error("FillRequiredDetailsForIDP Exception: " + ex);
            }
        }
        /// <summary>
        /// Runs only when the SUPPRESS_SCRIPTS setting is above zero. It then uses reflection to
        /// reach the WPF WebBrowser's private COM object and sets its Silent property to Hide,
        /// which controls whether script error dialogs appear.
        /// </summary>
        public static void HideScriptErrors(WebBrowser wb, bool Hide)
        {
            var suppressScripts = DRATETIAHelper.ProxyToQbInst.GetINI("ROAHELPER", "SUPPRESS_SCRIPTS");
            if (suppressScripts > 0)
            {
                // Private instance field of System.Windows.Controls.WebBrowser; GetField returns
                // null if that field does not exist.
                var fiComWebBrowser = typeof(WebBrowser).GetField("_axIWebBrowser2",
                        System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                // Both guards return without error, so when the COM object cannot be reached the
                // call does nothing.
                if (fiComWebBrowser == null) return;
                var objComWebBrowser = fiComWebBrowser.GetValue(wb);
                if (objComWebBrowser == null) return;
                // Sets the Silent property late-bound through IDispatch, because the COM object
                // has no typed wrapper here.
                objComWebBrowser.GetType().InvokeMember("Silent", System.Reflection.BindingFlags.SetProperty, null, objComWebBrowser, new object[] { Hide });
            }
        }

        /// <summary>
        /// Parses the consumer API response body as a URL query string. For example,
        /// "oauth_consumer_key=abc&amp;oauth_consumer_secret=xyz" gives key abc and secret xyz. If
        /// either value is missing or empty, it throws a plain Exception whose message is the whole
        /// body; GetConsumerDetails turns that into ErrorGettingConsumerDetails.
        /// </summary>
        public static OAuthCredentials ParseConsumerKey(string createConsumerAPIResult)
        {
            NameValueCollection queryParts = HttpUtility.ParseQueryString(createConsumerAPIResult);
            OAuthCredentials oauthCredentials = new OAuthCredentials();
            oauthCredentials.ConsumerKey = queryParts["oauth_consumer_key"];
            oauthCredentials.ConsumerKeySecret = queryParts["oauth_consumer_secret"];
            if (string.IsNullOrEmpty(oauthCredentials.ConsumerKey) || string.IsNullOrEmpty(oauthCredentials.ConsumerKeySecret))
            {
                throw new Exception(createConsumerAPIResult);
            }
            return oauthCredentials;
        }

        /// <summary>
        /// Callback signature that takes the sender and the signed-in credentials and returns a
        /// status code.
        /// </summary>
        public delegate DRATETIAStatusCode DelegateLoginSuccessful(object sender, OAuthCredentials creds);

        public delegate void DelegateNoRetryAction();

        /// <summary>
        /// Builds the query part of the OAuth 1.0a sign-in URL from the options and the request
        /// token. Any failure is logged and rethrown as ErrorCreatingAuthorizationURL, so callers
        /// only see DRATETIAException.
        /// </summary>
        public static string GetAuthenticationURL(DRATETIAOptions dratetiaOption, IToken requestToken)
        {
            try
            {
                // The two flags are turned by hand into the lowercase strings "true" and "false"
                // that go into the query.
                string userId_readonly = "true";
                if (dratetiaOption.IsUserIdReadOnly == false)
                {
                    userId_readonly = "false";
                }

                string show_signup_link = "true";
                if (dratetiaOption.ShowSignupLink == false)
                {
                    show_signup_link = "false";
                }

                string oauth_uri = dratetiaOption.OAUTH_CUSTOM_URL;

                // The argument order must match placeholders {0} to {4} in OAUTH_CUSTOM_PART: URL,
                // offering id, email, read-only flag, sign-up flag.
                string AdditionalRequest = string.Format(ConstAndStatics.OAUTH_CUSTOM_PART, oauth_uri, dratetiaOption.OfferingIDString, dratetiaOption.UserEmailID, userId_readonly, show_signup_link);

                // A non-empty FlowString, such as the "external_accountant" value set by
                // GetOAuth2HeaderInfo, is added through OAUTH_CUSTOM_FLOW, wrapping the string
                // built so far.
                if (!string.IsNullOrEmpty(dratetiaOption.FlowString)) // External Accountant 
                {
                    AdditionalRequest = string.Format(ConstAndStatics.OAUTH_CUSTOM_FLOW, AdditionalRequest, dratetiaOption.FlowString);
                }

                // TOKENLIFE is read as an integer and widened to long so it can be compared with
                // the token-life constants.
                long tokenLife = ProxyToQbInst.GetINI("ROAHELPER", "TOKENLIFE");

                // A setting of 0 uses ROAHELPERTOKENLIFE, a setting below ROAHELPERTOKENLIFE_MIN
                // (negative values included) is raised to the minimum, and any other value is
                // kept. This is the same rule ExecuteDRATETIAWidgetOAuth2 uses.
                if (tokenLife == 0)
                    tokenLife = ConstAndStatics.ROAHELPERTOKENLIFE;
                else
                    if (tokenLife < ConstAndStatics.ROAHELPERTOKENLIFE_MIN)
                        tokenLife = ConstAndStatics.ROAHELPERTOKENLIFE_MIN;

                // AdditionalRequest is joined into the format string itself, so {0} and {1} here
                // are the request token and the lifetime. The scope value is already
                // percent-encoded.
                string requestMsg = string.Format(AdditionalRequest +
                                                  "&oauth_token={0}&x_expiration_seconds={1}&x_oauth_scope=qbdt%3A%2F%2Foauthresponse",
                                                           requestToken.Token, tokenLife);
                return requestMsg;
            }
            catch (Exception ex)
            {
                TraceMessageLocal.Error("GetAuthenticationURL Exception: " + ex.ToString());
                // Failures from GetINI or from formatting come out here, with the original message
                // plus a newline.
                DRATETIAException dratetiaException = new DRATETIAException()
                {
                    DRATETIAExceptionCode = DRATETIAStatusCode.ErrorCreatingAuthorizationURL,
                    ErrorMessage = ex.Message + "\n"
                };
                throw dratetiaException;
            }
        }

        /// <summary>
        /// Builds the consumer API URL from IppOAuth, OAUTH_API_PART and an app id, makes a
        /// bodiless GET, reads the whole reply and parses it with ParseConsumerKey. Every failure
        /// leaves as a DRATETIAException whose code depends on how the request failed.
        /// </summary>
        public static OAuthCredentials GetConsumerDetails(DRATETIAOptions options)
        {
            try
            {
                string url = options.IppOAuth;
                url += ConstAndStatics.OAUTH_API_PART;

                // The production app token is the default; a non-empty options.APPID replaces it.
                string qbdtAppId = ConstAndStatics.APPTOKEN_QBDT_PROD;
                if (!string.IsNullOrEmpty(options.APPID))
                    qbdtAppId = options.APPID;

                url = string.Format(ConstAndStatics.OAUTH_API, url, qbdtAppId);
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "GET";
                // Timeouts are in milliseconds. A setting of 0 uses INT_TIMEOUT; any other value
                // goes through Math.Max, so the setting can lengthen the timeout but never shorten
                // it below INT_TIMEOUT. The same value bounds both the connect and the stream
                // reads.
                int intTimeOut = ProxyToQbInst.GetINI("ROAHELPER", "TIMEOUT");
                if (intTimeOut == 0)
                {
                    request.Timeout = ConstAndStatics.INT_TIMEOUT;
                    request.ReadWriteTimeout = ConstAndStatics.INT_TIMEOUT;
                }
                else
                {
                    request.Timeout = Math.Max(intTimeOut, ConstAndStatics.INT_TIMEOUT);
                    request.ReadWriteTimeout = Math.Max(intTimeOut, ConstAndStatics.INT_TIMEOUT);
                }

                // Declares an empty request body for the GET.
                request.ContentLength = 0;
                string result = string.Empty;
                // The using blocks dispose the response and reader even when reading throws.
                using (WebResponse response = request.GetResponse())
                {
                    using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                    {
                        result = reader.ReadToEnd();
                    }
                }
                // A body without both consumer fields makes ParseConsumerKey throw a plain
                // Exception, which the second catch maps to ErrorGettingConsumerDetails.
                return ParseConsumerKey(result);
            }
            catch (WebException wex)
            {
                TraceMessageLocal.Error("GetConsumerDetails WebException: " + wex.ToString());
                // ErrorServiceNameUnResolved stays the code only when no HTTP response came back,
                // for example on a name-resolution failure or a timeout. When there is a response,
                // the switch below replaces it.
                DRATETIAException dratetiaException = new DRATETIAException()
                {
                    DRATETIAExceptionCode = DRATETIAStatusCode.ErrorServiceNameUnResolved,
                    ErrorMessage = wex.Message + "\n"
                };
                // wex.Response is null when the failure happened before any response, hence the
                // null check.
                var resp = (HttpWebResponse)wex.Response;

                if (resp != null)
                {
                    // The raw status is kept for callers. 401 maps to ErrorTokenUnauthorized, 503
                    // to ErrorServiceUnavailable, and any other status to ErrorWebException.
                    dratetiaException.WebResponseCode = resp.StatusCode;
                    switch (resp.StatusCode)
                    {
                        case HttpStatusCode.Unauthorized:
                            dratetiaException.DRATETIAExceptionCode = DRATETIAStatusCode.ErrorTokenUnauthorized;
                            break;
                        case HttpStatusCode.ServiceUnavailable:
                            dratetiaException.DRATETIAExceptionCode = DRATETIAStatusCode.ErrorServiceUnavailable;
                            break;
                        default:
                            dratetiaException.DRATETIAExceptionCode = DRATETIAStatusCode.ErrorWebException;
                            break;
                    }
                }
                throw dratetiaException;
            }
            catch (Exception ex)
            {
                TraceMessageLocal.Error("GetConsumerDetails Exception: " + ex.ToString());
                // Catches everything except WebException, including the parse failure from
                // ParseConsumerKey.
                DRATETIAException dratetiaException = new DRATETIAException()
                {
                    DRATETIAExceptionCode = DRATETIAStatusCode.ErrorGettingConsumerDetails,
                    ErrorMessage = ex.Message + "\n"
                };
                throw dratetiaException;
            }
        }

        /// <summary>
        /// Does the same steps as GetConsumerDetails; only the fallback app id used when
        /// options.APPID is empty differs. It logs under the same "GetConsumerDetails" labels, so
        /// log lines from the two cannot be told apart.
        /// </summary>
        public static OAuthCredentials GetConsumerDetailsOAuth2(DRATETIAOptions options)
        {
            try
            {
                string url = options.IppOAuth;
                url += ConstAndStatics.OAUTH_API_PART;

                string qbdtAppId = "YOUR_OAUTH2_APP_ID";
                if (!string.IsNullOrEmpty(options.APPID))
                    qbdtAppId = options.APPID;

                url = string.Format(ConstAndStatics.OAUTH_API, url, qbdtAppId);
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "GET";
                int intTimeOut = ProxyToQbInst.GetINI("ROAHELPER", "TIMEOUT");
                if (intTimeOut == 0)
                {
                    request.Timeout = ConstAndStatics.INT_TIMEOUT;
                    request.ReadWriteTimeout = ConstAndStatics.INT_TIMEOUT;
                }
                else
                {
                    request.Timeout = Math.Max(intTimeOut, ConstAndStatics.INT_TIMEOUT);
                    request.ReadWriteTimeout = Math.Max(intTimeOut, ConstAndStatics.INT_TIMEOUT);
                }

                request.ContentLength = 0;
                string result = string.Empty;
                using (WebResponse response = request.GetResponse())
                {
                    using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                    {
                        result = reader.ReadToEnd();
                    }
                }
                return ParseConsumerKey(result);
            }
            catch (WebException wex)
            {
                TraceMessageLocal.Error("GetConsumerDetails WebException: " + wex.ToString());
                DRATETIAException dratetiaException = new DRATETIAException()
                {
                    DRATETIAExceptionCode = DRATETIAStatusCode.ErrorServiceNameUnResolved,
                    ErrorMessage = wex.Message + "\n"
                };
                var resp = (HttpWebResponse)wex.Response;

                if (resp != null)
                {
                    dratetiaException.WebResponseCode = resp.StatusCode;
                    switch (resp.StatusCode)
                    {
                        case HttpStatusCode.Unauthorized:
                            dratetiaException.DRATETIAExceptionCode = DRATETIAStatusCode.ErrorTokenUnauthorized;
                            break;
                        case HttpStatusCode.ServiceUnavailable:
                            dratetiaException.DRATETIAExceptionCode = DRATETIAStatusCode.ErrorServiceUnavailable;
                            break;
                        default:
                            dratetiaException.DRATETIAExceptionCode = DRATETIAStatusCode.ErrorWebException;
                            break;
                    }
                }
                throw dratetiaException;
            }
            catch (Exception ex)
            {
                TraceMessageLocal.Error("GetConsumerDetails Exception: " + ex.ToString());
                DRATETIAException dratetiaException = new DRATETIAException()
                {
                    DRATETIAExceptionCode = DRATETIAStatusCode.ErrorGettingConsumerDetails,
                    ErrorMessage = ex.Message + "\n"
                };
                throw dratetiaException;
            }
        }

        /// <summary>
        /// Builds an HMAC-SHA1 OAuthSession from the consumer key and secret and the token
        /// endpoints under IppOAuth. Failures are mapped to DRATETIAException the same way as in
        /// GetConsumerDetails, but neither catch here logs anything.
        /// </summary>
        public static OAuthSession GetUserSession(OAuthCredentials oCreds, DRATETIAOptions options)
        {
            try
            {
                // A new credentials object is made, so nothing is written to oCreds. The access
                // key fields start empty, since no access token exists yet at this point.
                OAuthCredentials creds = new OAuthCredentials()
                {
                    ConsumerKey = oCreds.ConsumerKey,
                    ConsumerKeySecret = oCreds.ConsumerKeySecret,
                    AccessKey = string.Empty,
                    AccessKeySecret = string.Empty
                };

                OAuthConsumerContext consumerContext = new OAuthConsumerContext();
                consumerContext.ConsumerKey = creds.ConsumerKey;
                consumerContext.ConsumerSecret = creds.ConsumerKeySecret;
                // The same signature method is used to sign the request-token and access-token
                // calls made through this session.
                consumerContext.SignatureMethod = "HMAC-SHA1";

                string oauthBaseUrl = options.IppOAuth;
                string requestTokenURL = oauthBaseUrl + ConstAndStatics.REQUEST_API;
                string accessTokenURL = oauthBaseUrl + ConstAndStatics.ACCESS_API;

                // requestTokenURL is passed as both the second and third constructor arguments.
                // The callback URL is the fixed OAUTH_CALLBACK_URL constant.
                OAuthSession session =
                       new OAuthSession(consumerContext, requestTokenURL, requestTokenURL, accessTokenURL, ConstAndStatics.OAUTH_CALLBACK_URL);
                return session;
            }
            catch (WebException wex)
            {
                var resp = (HttpWebResponse)wex.Response;
                DRATETIAException dratetiaException = new DRATETIAException()
                {
                    DRATETIAExceptionCode = DRATETIAStatusCode.ErrorServiceNameUnResolved,
                    ErrorMessage = wex.Message + "\n"
                };

                if (resp != null)
                {
                    dratetiaException.WebResponseCode = resp.StatusCode;
                    switch (resp.StatusCode)
                    {
                        case HttpStatusCode.Unauthorized:
                            dratetiaException.DRATETIAExceptionCode = DRATETIAStatusCode.ErrorTokenUnauthorized;
                            break;
                        case HttpStatusCode.ServiceUnavailable:
                            dratetiaException.DRATETIAExceptionCode = DRATETIAStatusCode.ErrorServiceUnavailable;
                            break;
                        default:
                            dratetiaException.DRATETIAExceptionCode = DRATETIAStatusCode.ErrorWebException;
                            break;
                    }
                }
                throw dratetiaException;
            }
            catch (Exception ex)
            {
                DRATETIAException dratetiaException = new DRATETIAException()
                {
                    DRATETIAExceptionCode = DRATETIAStatusCode.ErrorGettingUserSession,
                    ErrorMessage = ex.Message + "\n"
                };

                throw dratetiaException;
            }
        }

        /// <summary>
        /// Only acts when the first redirect part contains oauth_verifier; oauthReturns[1] must be
        /// the verifier value. Otherwise it returns null. Every failure leaves as
        /// DRATETIAException.
        /// </summary>
        public static OAuthCredentials ExtractVerifierAndAccessToken(string[] oauthReturns, OAuthSession session, OAuthCredentials creds, IToken requestToken, DRATETIAOptions options)
        {
            try
            {
                OAuthCredentials user = null;
                // oauthReturns[0] is only searched for the text, so any first part containing
                // "oauth_verifier" starts the exchange.
                if (oauthReturns[0].Contains("oauth_verifier"))
                {
                    // Exchanges the request token and the verifier for an access token. A
                    // WebException from this call is not inside the inner try, so the outer
                    // WebException catch maps it.
                    IToken accessToken = session.BuildExchangeRequestTokenForAccessTokenContext(requestToken, "GET", oauthReturns[1]);
                    // The access token's string form is split on '&' into name=value pairs, for
                    // example "oauth_token=t&oauth_token_secret=s".
                    string[] accessTokens = accessToken.ToString().Split('&');
                    NameValueCollection nvc = new NameValueCollection();
                    Array.ForEach(accessTokens, s =>
                    {
                        // Splits at the first '=' only, so a value that itself contains '=' stays
                        // whole. A pair with no '=' yields one element, and indexing [1] then
                        // throws, which ends as ErrorExtractVerifierAndAccessToken.
                        string[] keyValuePair = s.Split(new[] { '=' }, 2);
                        nvc.Add(keyValuePair[0], keyValuePair[1]);
                    }
                    );
                    // Writes the access token into the caller's creds object, which the caller
                    // keeps after this returns. If a key appears twice, NameValueCollection
                    // returns both values joined by a comma.
                    creds.AccessKey = nvc["oauth_token"];
                    creds.AccessKeySecret = nvc["oauth_token_secret"];

                    // The processor signs with creds, which now holds both the consumer pair and
                    // the access pair.
                    OAuthWebRequestProcessor reqProcessor = new OAuthWebRequestProcessor(creds);

                    string requestTo = options.DRATETIA_URL;
                    requestTo += ConstAndStatics.DRATETIA_USER_INFO;
                    // The header is signed for this exact URL and method, so requestTo must be the
                    // same URL passed to OpenRead below.
                    string x_oauth_header = reqProcessor.GenerateOAuthHeader(requestTo, "GET");
                    WebClient client = new WebClient();
                    try
                    {
                        client.Headers.Add(HttpRequestHeader.Authorization, x_oauth_header);


                        // Created before the request, but it is returned only if the read and
                        // parse below succeed.
                        user = new OAuthCredentials();
                        using (Stream stream = client.OpenRead(requestTo))
                        {
                            // The profile JSON is mapped onto ROAHelper.Model.User by
                            // JavaScriptSerializer.
                            string jsonData = new StreamReader(stream).ReadToEnd();
                            System.Web.Script.Serialization.JavaScriptSerializer js = new System.Web.Script.Serialization.JavaScriptSerializer();
                            ROAHelper.Model.User deserializedResult = js.Deserialize<ROAHelper.Model.User>(jsonData);
                            // Only the first fullName entry is used. An empty array makes [0]
                            // throw, which the inner catch maps to
                            // ErrorExtractVerifierAndAccessToken.
                            if (deserializedResult.fullName != null)
                            {
                                ROAHelper.Model.FullName fullName = deserializedResult.fullName[0];
                                user.FName = fullName.givenName;
                                user.LName = fullName.surName;
                            }
                            // Email is filled from the profile's username field, not from a
                            // separate email field.
                            user.AuthId = deserializedResult.userId;
                            user.Email = deserializedResult.username;
                            // The access pair is copied onto the returned object; the consumer key
                            // pair is not.
                            user.AccessKey = creds.AccessKey;
                            user.AccessKeySecret = creds.AccessKeySecret;
                        }

                        return user;

                    }
                    catch (WebException wex)
                    {
                        // Maps a failure of the profile request itself; the codes follow the same
                        // status switch as GetConsumerDetails.
                        TraceMessageLocal.Error("ExtractVerifierAndAccessToken WebException: " + wex.ToString());
                        var resp = (HttpWebResponse)wex.Response;
                        DRATETIAException dratetiaException = new DRATETIAException()
                        {
                            DRATETIAExceptionCode = DRATETIAStatusCode.ErrorServiceNameUnResolved,
                            ErrorMessage = wex.Message + "\n"
                        };

                        if (resp != null)
                        {
                            dratetiaException.WebResponseCode = resp.StatusCode;
                            switch (resp.StatusCode)
                            {
                                case HttpStatusCode.Unauthorized:
                                    dratetiaException.DRATETIAExceptionCode = DRATETIAStatusCode.ErrorTokenUnauthorized;
                                    break;
                                case HttpStatusCode.ServiceUnavailable:
                                    dratetiaException.DRATETIAExceptionCode = DRATETIAStatusCode.ErrorServiceUnavailable;
                                    break;
                                default:
                                    dratetiaException.DRATETIAExceptionCode = DRATETIAStatusCode.ErrorWebException;
                                    break;
                            }
                        }
                        throw dratetiaException;
                    }
                    catch (Exception ex)
                    {
                        // Handles deserialization and field-mapping failures from the profile
                        // step. An exception thrown by the WebException catch above is not caught
                        // by this sibling catch.
                        TraceMessageLocal.Error("ExtractVerifierAndAccessToken Exception: " + ex.ToString());
                        DRATETIAException dratetiaException = new DRATETIAException()
                        {
                            DRATETIAExceptionCode = DRATETIAStatusCode.ErrorExtractVerifierAndAccessToken,
                            ErrorMessage = ex.Message + "\n"
                        };

                        throw dratetiaException;
                    }
                }
            }
            catch (DRATETIAException dratetiaException)
            {
                throw dratetiaException;
            }
            catch (WebException wex)
            {
                TraceMessageLocal.Error("ExtractVerifierAndAccessToken WebException: " + wex.ToString());
                var resp = (HttpWebResponse)wex.Response;
                DRATETIAException dratetiaException = new DRATETIAException()
                {
                    DRATETIAExceptionCode = DRATETIAStatusCode.ErrorServiceNameUnResolved,
                    ErrorMessage = wex.Message + "\n"
                };

                if (resp != null)
                {
                    dratetiaException.WebResponseCode = resp.StatusCode;
                    switch (resp.StatusCode)
                    {
                        case HttpStatusCode.Unauthorized:
                            dratetiaException.DRATETIAExceptionCode = DRATETIAStatusCode.ErrorTokenUnauthorized;
                            break;
                        case HttpStatusCode.ServiceUnavailable:
                            dratetiaException.DRATETIAExceptionCode = DRATETIAStatusCode.ErrorServiceUnavailable;
                            break;
                        default:
                            dratetiaException.DRATETIAExceptionCode = DRATETIAStatusCode.ErrorWebException;
                            break;
                    }
                }
                throw dratetiaException;
            }
            catch (Exception ex)
            {
                TraceMessageLocal.Error("ExtractVerifierAndAccessToken Exception: " + ex.ToString());
                DRATETIAException dratetiaException = new DRATETIAException()
                {
                    DRATETIAExceptionCode = DRATETIAStatusCode.ErrorExtractVerifierAndAccessToken,
                    ErrorMessage = ex.Message + "\n"
                };

                throw dratetiaException;
            }
            return null;
        }

        /// <summary>
        /// Resets the widget after a failure: the browser is shown again, the progress animation is
        /// stopped and hidden, and the state returns to NeedInitalization. A dialog appears only
        /// when the exception has a UserMessage; otherwise the reset is silent. Yes reloads the
        /// widget. No runs CallbackForNoRetryAction if it is set, or else closes the host window.
        /// Any exception raised while doing this is only logged.
        /// </summary>
        public static void HandleDRATETIAException(IUSWPFUserControl userControl, DRATETIAException dratetiaEx)
        {
            try
            {
                userControl.EmbBrowser.Visibility = System.Windows.Visibility.Visible;
                userControl.progressGifImage.Visibility = System.Windows.Visibility.Hidden;
                userControl.progressGifImage.StopAnimation();

                // Moving back to NeedInitalization lets LoadDRATETIAWidget start from scratch when
                // the user chooses Yes.
                userControl.DRATETIAState = DRATETIAWidgetState.NeedInitalization;
                if (!string.IsNullOrEmpty(dratetiaEx.UserMessage))
                {
                    string caption = "Login Failed";
                    // Only the no-connectivity code gets its own caption; every other code shows
                    // "Login Failed".
                    if (dratetiaEx.DRATETIAExceptionCode == DRATETIAStatusCode.ErrorNoConnectivity)
                    {
                        caption = "Internet Connection Not Detected";
                    }
                    if (System.Windows.MessageBox.Show(dratetiaEx.UserMessage, caption
                                    , System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Exclamation) == System.Windows.MessageBoxResult.Yes)
                    {
                        userControl.LoadDRATETIAWidget();
                    }
                    else
                    {
                        if (userControl.DRATETIAOptions.CallbackForNoRetryAction != null)
                        {
                            userControl.DRATETIAOptions.CallbackForNoRetryAction();
                        }
                        else
                        {
                            // If GetWindow returns null, or the window was not opened as a dialog
                            // so DialogResult cannot be set, the exception goes to the catch below
                            // and is only logged.
                            Window window = Window.GetWindow(userControl);
                            window.DialogResult = true;
                            window.Close();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                TraceMessageLocal.Error("Exception while executing DRATETIAException: " + ex.ToString());
            }
        }

        /// <summary>
        /// Makes no network request until WinINet reports a connection, so offline users get
        /// ErrorNoConnectivity and its dedicated caption. The request token is left null until
        /// ExecuteDRATETIAWidget fetches it.
        /// </summary>
        public static DRATETIASessionHelper GetSessionAsyn(DRATETIAOptions options)
        {
            // The flags filled in by the probe are not read; only the returned bool decides.
            InternetConnectionState flags = 0;
            if (!InternetGetConnectedState(ref flags, 0))
            {
                DRATETIAException dratetiaException = new DRATETIAException()
                {
                    DRATETIAExceptionCode = DRATETIAStatusCode.ErrorNoConnectivity
                };
                throw dratetiaException;
            }

            // Runs synchronously; this blocking HTTP call can hold the calling thread up to the
            // configured timeout. Its failures arrive as DRATETIAException.
            OAuthCredentials oCreds = GetConsumerDetails(options);
            if (oCreds == null)
            {
                DRATETIAException dratetiaException = new DRATETIAException()
                {
                    DRATETIAExceptionCode = DRATETIAStatusCode.ErrorGettingConsumerDetails
                };
                throw dratetiaException;
            }

            OAuthSession session = GetUserSession(oCreds, options);
            if (session == null)
            {
                DRATETIAException dratetiaException = new DRATETIAException()
                {
                    DRATETIAExceptionCode = DRATETIAStatusCode.ErrorGettingUserSession
                };
                throw dratetiaException;
            }

            // Bundles the session and the consumer credentials for ExecuteDRATETIAWidget, which
            // fills RequestToken.
            DRATETIASessionHelper sessionHelper = new DRATETIASessionHelper();
            sessionHelper.Session = session;
            sessionHelper.Credentials = oCreds;
            sessionHelper.RequestToken = null;

            return sessionHelper;
        }

        /// <summary>
        /// Continues the 1.0a flow: it gets a request token, builds the sign-in URL and loads it in
        /// the control's browser. The state becomes LoginPageLoaded only after navigation starts
        /// without error. Failures are never rethrown; they go to HandleDRATETIAException, so the
        /// caller always gets control back normally.
        /// </summary>
        public static void ExecuteDRATETIAWidget(DRATETIASessionHelper sessionHelper, IUSWPFUserControl userControl)
        {
            try
            {

                // Missing options are replaced with defaults (empty email, false) and stored on
                // the control, so later steps find them.
                if (userControl.DRATETIAOptions == null)
                    userControl.DRATETIAOptions = new DRATETIAOptions(String.Empty, false);
                    

                // Contacts the request-token endpoint. The token is stored on the helper because
                // the later exchange in ExtractVerifierAndAccessToken needs the same token.
                sessionHelper.RequestToken = sessionHelper.Session.GetRequestToken();

                string authURLWithPin = GetAuthenticationURL(userControl.DRATETIAOptions, sessionHelper.RequestToken);

                // Attached before navigation, so the control holds the session and request token
                // that the redirect step needs.
                userControl.SessionHelper = sessionHelper;
                // A static flag chooses between the Cef browser and the WPF WebBrowser; only one
                // of them is navigated.
                if (IUSWPFUserControl.cefBrowserIsEnabled)
                {
                    userControl.EmbBrowserCef.Address = authURLWithPin;
                }
                else
                {
                    userControl.EmbBrowser.Navigate(new Uri(authURLWithPin));
                }

                userControl.DRATETIAState = DRATETIAWidgetState.LoginPageLoaded;

            }
            catch (DRATETIAException dratetiaEx)
            {
                HandleDRATETIAException(userControl, dratetiaEx);
            }
            catch (Exception ex)
            {
                TraceMessageLocal.Error("ExecuteDRATETIAWidget Exception: " + ex.ToString());
                // Unexpected exceptions, such as one from GetRequestToken, are wrapped as
                // ErrorOtherException so they take the same reset and prompt path.
                DRATETIAException dratetiaEx = new DRATETIAException()
                {
                    DRATETIAExceptionCode = DRATETIAStatusCode.ErrorOtherException,
                    ErrorMessage = ex.Message + "\n"
                };
                HandleDRATETIAException(userControl, dratetiaEx);
            }
        }

        /// <summary>
        /// Each call returns a new HttpClient that the caller owns and must dispose. Every
        /// authorization header is copied into its default headers, and an intuit_tid header with a
        /// fresh GUID is added, so each client carries a different id.
        /// </summary>
        private static HttpClient CreateAuthorizedRequest(WebHeaderCollection authorizationHeaders)
        {
            var ret = new HttpClient();

            foreach (string key in authorizationHeaders.AllKeys)
            {
                ret.DefaultRequestHeaders.Add(key, authorizationHeaders[key]);
            }

            ret.DefaultRequestHeaders.Add("intuit_tid", System.Guid.NewGuid().ToString());

            return ret;
        }

        /// <summary>
        /// Checks connectivity and then asks the client for its authorization state. Unknown is
        /// reported with the ErrorGettingConsumerDetails code, reused from the 1.0a flow. Any other
        /// state, Unauthorized included, returns true; the method never returns false, since
        /// failures are thrown.
        /// </summary>
        public async static Task<bool> GetSessionAsynOAuth2(DRATETIAOptions options, AuthorizationClient authorizationClient)
        {
            InternetConnectionState flags = 0;
            if (!InternetGetConnectedState(ref flags, 0))
            {
                DRATETIAException dratetiaException = new DRATETIAException()
                {
                    DRATETIAExceptionCode = DRATETIAStatusCode.ErrorNoConnectivity
                };
                throw dratetiaException;
            }



            var authorizationState = await authorizationClient.GetAuthorizationStateAsync();
            if (authorizationState == AuthorizationState.Unknown)
            {
                DRATETIAException dratetiaException = new DRATETIAException()
                {
                    DRATETIAExceptionCode = DRATETIAStatusCode.ErrorGettingConsumerDetails
                };
                throw dratetiaException;
            }

            return true;

        }

        /// <summary>
        /// Builds the OAuth 2 sign-in URL from OAUTH_CUSTOM_URL plus the username, read-only,
        /// sign-up and expiration parameters, then loads it in the control's browser. The options
        /// object is changed along the way. As in ExecuteDRATETIAWidget, errors are passed to
        /// HandleDRATETIAException and not thrown; an invalid base URL, for example, ends as
        /// ErrorOtherException.
        /// </summary>
        public async static Task ExecuteDRATETIAWidgetOAuth2(IUSWPFUserControl userControl, AuthorizationClient authorizationClient, DRATETIAOptions dratetiaOpts)
        {
            try
            {
                Uri signInPageBaseUrl = new Uri(dratetiaOpts.OAUTH_CUSTOM_URL);
                System.Collections.Specialized.NameValueCollection queryParameters = new System.Collections.Specialized.NameValueCollection();
                //Need to decode with special characters such as % decoded before after decoded for special characters
                dratetiaOpts.UserEmailID = HttpUtility.UrlDecode(dratetiaOpts.UserEmailID);
                // With no email, userid_readonly is always sent as false, whatever the option held
                // before, and the change stays on dratetiaOpts after the call.
                if (string.IsNullOrEmpty(dratetiaOpts.UserEmailID))
                {
                    dratetiaOpts.IsUserIdReadOnly = false; //no-email id, then we will see generic OAuth2.0 UI//     
                }
                // The decoded email is added as is; for example "%2B" arrives here as "+".
                queryParameters.Add("username", dratetiaOpts.UserEmailID);
                // bool.ToString gives "True" or "False", so ToLower is needed to produce the
                // lowercase values.
                queryParameters.Add("userid_readonly", dratetiaOpts.IsUserIdReadOnly.ToString().ToLower()); // API use lowercase
                queryParameters.Add("show_sign_up_link", dratetiaOpts.ShowSignupLink.ToString().ToLower());

                // After this line, UserEmailID holds the URL-encoded form; for example "a+b" is
                // stored as "a%2bb". Callers reading it later get the encoded text.
                dratetiaOpts.UserEmailID = HttpUtility.UrlEncode(dratetiaOpts.UserEmailID); //Encoding it for special characters, to be used further

                // Same token-life rule as GetAuthenticationURL: 0 takes the default, values below
                // the minimum are raised to it, and the result is sent as x_expiration_seconds.
                long tokenLife = ProxyToQbInst.GetINI("ROAHELPER", "TOKENLIFE");
                if (tokenLife == 0)
                    tokenLife = ConstAndStatics.ROAHELPERTOKENLIFE;
                else if (tokenLife < ConstAndStatics.ROAHELPERTOKENLIFE_MIN)
                    tokenLife = ConstAndStatics.ROAHELPERTOKENLIFE_MIN;

                queryParameters.Add("x_expiration_seconds", tokenLife.ToString());

                // The result is discarded; the check is awaited before the sign-in URL is created.
                await authorizationClient.CheckAuthorizationAsync();

                Uri signInPageWithQueryParametersUrl = await authorizationClient.CreateWebSignInRequestAsync(signInPageBaseUrl, queryParameters);

                if (IUSWPFUserControl.cefBrowserIsEnabled)
                {
                    // The Cef control takes a string address, so the URL's OriginalString is used;
                    // the WPF browser takes the Uri itself.
                    userControl.EmbBrowserCef.Address = signInPageWithQueryParametersUrl.OriginalString;
                }
                else
                {
                    userControl.EmbBrowser.Navigate(signInPageWithQueryParametersUrl);
                }

                userControl.DRATETIAState = DRATETIAWidgetState.LoginPageLoaded;
            }
            catch (DRATETIAException dratetiaEx)
            {
                HandleDRATETIAException(userControl, dratetiaEx);
            }
            catch (Exception ex)
            {
                TraceMessageLocal.Error("ExecuteDRATETIAWidget Exception: " + ex.ToString());
                DRATETIAException dratetiaEx = new DRATETIAException()
                {
                    DRATETIAExceptionCode = DRATETIAStatusCode.ErrorOtherException,
                    ErrorMessage = ex.Message + "\n"
                };
                HandleDRATETIAException(userControl, dratetiaEx);
            }
        }

        /// <summary>
        /// Returns the current authorization headers, or null. A WebException that
        /// isAuthorizationFailure accepts triggers a token refresh and a recursive call with
        /// callDepth + 1, and depth 2 returns null at once. Trace: depth 0 gets a 401, refreshes,
        /// depth 1 gets a 401 again, refreshes again, and depth 2 returns null. So there are at
        /// most two header fetches and two refreshes.
        /// </summary>
        public static WebHeaderCollection GetOAuth2Header(DRATETIAOptions dratetiaOpts, int callDepth = 0)
        {
            WebHeaderCollection authorizationHeaders = null;
            try
            {
                //Only retry once!
                if (callDepth > 1)
                {
                    return authorizationHeaders;
                }
                //OAuth2 Only
                if (dratetiaOpts == null)
                {
                    // This is a plain Exception, not a WebException, so the catch below does not
                    // handle it and it reaches the caller.
                    throw new Exception("DRATETIAOptions cannot be null");
                }



                // GetHeader runs on a pool thread and is waited on, so a caller on the UI thread
                // does not deadlock on a captured context. GetResult rethrows a WebException from
                // inside as it is, for the catch below.
                authorizationHeaders = Task.Run<WebHeaderCollection>(() =>
                    GetHeader(dratetiaOpts)

                ).GetAwaiter().GetResult();
            }
            catch (WebException wex)
            {
                TraceMessageLocal.Warning("GETOAUTH2HEADER - WebException received : " + wex.Message);
                if (isAuthorizationFailure(wex) && doRefreshAuthTokens(dratetiaOpts))
                {
                    return GetOAuth2Header(dratetiaOpts, callDepth + 1);
                }
            }

            return authorizationHeaders;
        }

        /// <summary>
        /// Returns the current OAuth 2 authorization headers as text, or an empty string when none
        /// are available. With accnt set, the external accountant flow is used and the email is
        /// cleared.
        /// </summary>
        public static string GetOAuth2HeaderInfo(bool accnt, string userEmailID)
        {
            DRATETIAOptions dratetiaOpts = new DRATETIAOptions(userEmailID, false)
            {
                OfferingId = OfferingID.IntuitSbgQuickbooksWinUs
            };

            if (accnt)
            {
                dratetiaOpts.FlowString = "external_accountant";
                dratetiaOpts.UserEmailID = string.Empty;
            }

            var headerCollection = GetOAuth2Header(dratetiaOpts);

            if (headerCollection == null)
                return string.Empty;

            // WebHeaderCollection.ToString writes each header as "Name: value" followed by CRLF,
            // with a blank line at the end.
            return headerCollection.ToString();

        }

        /// <summary>
        /// Checks for null on the calling thread before starting the task, then blocks until
        /// SignOut finishes. Failures inside SignOut reach the caller wrapped in an
        /// AggregateException by Wait.
        /// </summary>
        public static void SignOutSync(DRATETIAOptions options)
        {
            if (options == null)
            {
                throw new Exception("DRATETIAOptions cannot be null");
            }


            Task task = Task.Run(() =>
                SignOut(options)
            );
            task.Wait();

        }

        /// <summary>
        /// Signs out only when the client reports Authorized. A null client, or any other state,
        /// completes without doing anything.
        /// </summary>
        public static async Task SignOut(DRATETIAOptions options)
        {
            if (options == null)
            {
                throw new Exception("DRATETIAOptions cannot be null");
            }

            AuthorizationClient client = AuthorizationClientFactory.CreateAuthorizationClient(options);
            if (client != null)
            {
                CheckAuthorizationResult authorizationResult = await client.CheckAuthorizationAsync();
                if (authorizationResult.AuthorizationState == Intuit.Spc.Authorization.AuthorizationState.Authorized)
                {
                    await client.SignOutAsync();
                }
            }

        }

        public static AuthorizationClient getActiveClient(DRATETIAOptions options)
        {
            return AuthorizationClientFactory.CreateAuthorizationClient(options);
        }

        /// <summary>
        /// Maps "QBDT" and "PAYMENTS", compared case-sensitively, to offering ids; any other value,
        /// null included, gets the same offering as "QBDT". Because the method is async void, the
        /// caller gets no Task and regains control once SignOut first yields, before the sign-out
        /// has finished.
        /// </summary>
        public static async void SignOutFromTokens(string offeringID, string email)
        {
            DRATETIAOptions opts = new DRATETIAOptions(email, false);
            if (String.Compare(offeringID, "QBDT") == 0)
                opts.OfferingId = OfferingID.IntuitSbgQuickbooksWinUs;
            else if (String.Compare(offeringID, "PAYMENTS") == 0)
                opts.OfferingId = OfferingID.IntuitSbgPaymentsPaymentslogin;
            else
                opts.OfferingId = OfferingID.IntuitSbgQuickbooksWinUs;

            await (DRATETIAHelper.SignOut(opts));

        }

        public static void FileCloseROACleanup(DRATETIAOptions options)
        {
            AuthorizationClientFactory.ROACleanup(options);
        }

        /// <summary>
        /// Reads the file at path id into an array sized from the stream length. Exceptions raised
        /// while reading are logged and give null.
        /// </summary>
        public static byte[] GetOAuth2TokenArray(string id)
        {
            byte[] data;
            FileStream fs = File.OpenRead(id);
            try
            {
                data = new byte[fs.Length];
                fs.Read(data, 0, data.Length);
                fs.Close();
            }
            catch (FileNotFoundException fnfex)
            {
                //only log when an exception occurs!
                TraceMessageLocal.Error("GetOAuth2TokenArray FileNotFoundException Exception: " + fnfex.ToString());
                if (fs != null)
                {
                    fs.Close();
                }
                return null;
            }
            catch (Exception ex)
            {
                TraceMessageLocal.Error("GetOAuth2TokenArray Exception: " + ex.ToString());
                fs.Close();
                return null;
            }

            return data;
        }


        /// <summary>
        /// Returns null rather than throwing for a null client, a non-Authorized state, or any
        /// exception but a WebException, which GetOAuth2Header's refresh retry needs.
        /// </summary>
        private async static Task<WebHeaderCollection> GetHeader(DRATETIAOptions dratetiaOpts)
        {
            try
            {
                // A null client, and a state other than Authorized, both lead to the null return
                // at the end.
                AuthorizationClient client = AuthorizationClientFactory.CreateAuthorizationClient(dratetiaOpts);

                if (client != null)
                {
                    // The headers come from the same result object that reported the state, so
                    // they match the Authorized check.
                    CheckAuthorizationResult authorizationResult = await client.CheckAuthorizationAsync();

                    if (authorizationResult.AuthorizationState == Intuit.Spc.Authorization.AuthorizationState.Authorized)
                    {
                        return authorizationResult.WebRequestAuthorizationHeaders;
                    }
                }
            }
            catch (Exception ex) when (!(ex is WebException))
            {
                TraceMessageLocal.Error("GetHeader Exception: " + ex.ToString());
            }

            return null;
        }

        /// <summary>
        /// Returns true for 401, 402, 403 and 499 responses; GetOAuth2Header refreshes tokens only
        /// in those cases. The response type is checked for an exact match, not with "is". A null
        /// wex.Response throws inside the try, is logged and gives false.
        /// </summary>
        public static bool isAuthorizationFailure(WebException wex)
        {
            // check if we need to attempt to re-validate token and migration is OK!
            try
            {
                if (wex.Response.GetType().Equals(typeof(HttpWebResponse)))
                {
                    HttpWebResponse resp = (HttpWebResponse)wex.Response;
                    if (resp.StatusCode == HttpStatusCode.Unauthorized || resp.StatusCode == HttpStatusCode.PaymentRequired ||
                        resp.StatusCode == HttpStatusCode.Forbidden || (int)resp.StatusCode == HttpStatusTokenInvalid)
                    {
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                TraceMessageLocal.Error("GETOAUTH2HEADER - IsAuthorizationFailure : " + ex.ToString());
            }
            return false;
        }

        /// <summary>
        /// Returns null without refreshing when no client can be created. Otherwise it returns the
        /// string form of the collection that the refresh returns.
        /// </summary>
        public static async Task<string> RefreshAccessToken(DRATETIAOptions dratetiaOpts)
        {
            AuthorizationClient client = AuthorizationClientFactory.CreateAuthorizationClient(dratetiaOpts);
            if (client == null) return null;

            IReadOnlyCollection<string> result = await client.RefreshAccessTokenAsync();

            return result.ToString();
        }

        /// <summary>
        /// Blocks the caller until the refresh ends. A failure comes out of Wait as an
        /// AggregateException, which doRefreshAuthTokens catches.
        /// </summary>
        public static void RefreshAccessTokenSync(DRATETIAOptions dratetiaOpts)
        {
            Task task = Task.Run(() =>
                RefreshAccessToken(dratetiaOpts)
            );
            task.Wait();
        }


        /// <summary>
        /// Returns true whenever the refresh does not throw, including when RefreshAccessToken
        /// returned null because no client exists. In that case GetOAuth2Header still retries.
        /// </summary>
        public static bool doRefreshAuthTokens(DRATETIAOptions opts)
        {
            try
            {
                RefreshAccessTokenSync(opts);
                return true;
            }
            catch (Exception ex)
            {
                //only log when an exception occurs!
                TraceMessageLocal.Error("GETOAUTH2HEADER - doRefreshAuthTokens : " + ex.ToString());
            }

            return false;
        }

        /// <summary>
        /// Any failure, including a null client from the factory, is logged and gives null instead
        /// of an exception.
        /// </summary>
        internal static async Task<Intuit.Spc.Authorization.Data.UserInfoResponse> GetUserInformation(DRATETIAOptions options)
        {

            Intuit.Spc.Authorization.Data.UserInfoResponse userInfo = null;
            try
            {
                userInfo = await AuthorizationClientFactory.CreateAuthorizationClient(options).RetrieveUserInfoAsync();

            }
            catch (Exception ex)
            {
                //only log when an exception occurs!
                TraceMessageLocal.Error("OAUTH2 MIGRATION - GetUserInformation: " + ex.ToString());

            }

            return userInfo;
        }

        /// <summary>
        /// Looks up the user id for an email under the default offering and blocks on a pool
        /// thread. An empty string means no user info was found or a failure was logged.
        /// </summary>
        public static string GetAuthID(string EmailId)
        {
            string authId = string.Empty;
            // The email is set through the initializer after the constructor has already run with
            // an empty email.
            DRATETIAOptions optionsObj = new DRATETIAOptions(string.Empty, false)
            {
                OfferingId = OfferingID.IntuitSbgQuickbooksWinUs,
                UserEmailID = EmailId
            };
            try
            {
                UserInfoResponse userInfoResponse = Task.Run<UserInfoResponse>(() => GetUserInformation(optionsObj)).Result;
                if (userInfoResponse != null)
                {
                    authId = userInfoResponse.UserId;
                }


            }
            catch (Exception ex)
            {
                //only log when an exception occurs!
                TraceMessageLocal.Error("OAUTH2 MIGRATION - GetAuthID : " + ex.ToString());
            }

            return authId;
        }

        /// <summary>
        /// Asks a settings-configured service for a submission status and returns a single string
        /// that can be a status, an error code or an error text. The request is a GET with a
        /// 10-second timeout and a JSON content type.
        /// </summary>
        public static string GetECRSubmissionStatus(string userName, string userEmail)
        {
            string result = string.Empty;
            string strContentType = @"application/json";
            try
            {
                string serviceUrl = ProxyToQb.GetSBSSettingsFor("PREMFA");

                // The query is built on "?" with user_id and/or email_id, each escaped with
                // Uri.EscapeDataString and joined by "&". For example, name "a b" and an empty
                // email give "?user_id=a%20b". With both empty, the URL ends in a bare "?".
                serviceUrl += @"?";

                bool isUrlConfigSet = false;

                if (!string.IsNullOrEmpty(userName))
                {
                    userName = Uri.EscapeDataString(userName);
                    serviceUrl = serviceUrl + @"user_id=" + userName;
                    isUrlConfigSet = true;
                }

                if (!string.IsNullOrEmpty(userEmail))
                {
                    if (isUrlConfigSet)
                        serviceUrl += "&";
                    userEmail = Uri.EscapeDataString(userEmail);
                    serviceUrl = serviceUrl + @"email_id=" + userEmail;
                }

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(serviceUrl);
                request.Method = @"GET";
                request.Timeout = 10 * 1000; //10 secs
                request.ContentType = strContentType;
                request.Accept = strContentType;

                var webResponse = request.GetResponse();
                string data = new StreamReader(webResponse.GetResponseStream()).ReadToEnd();
                webResponse.Close();

                // An empty body leaves result as the empty string.
                if (!string.IsNullOrEmpty(data))
                {
                    System.Web.Script.Serialization.JavaScriptSerializer json_serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                    ECRResponse deserializedResult = json_serializer.Deserialize<ECRResponse>(data);
                    result = deserializedResult.submitted;
                    string errCode = deserializedResult.error_code;

                    // When submitted is "false" (any case) and error_code is not "0", the code is
                    // returned in its place. {"submitted":"false","error_code":"12"} returns "12",
                    // while {"submitted":"false","error_code":"0"} returns "false".
                    if (string.Compare(result, "false", StringComparison.OrdinalIgnoreCase) == 0 && string.Compare(errCode, "0", StringComparison.OrdinalIgnoreCase) != 0)
                        result = errCode;
                }
            }
            catch (WebException e)
            {
                // On an HTTP error, the server's response body is returned as the result; with no
                // response, the exception message is returned.
                HttpWebResponse responseErr = (HttpWebResponse)e.Response;
                string errMsg = e.Message;
                if (responseErr != null)
                {
                    errMsg = new StreamReader(responseErr.GetResponseStream()).ReadToEnd();
                    responseErr.Close();
                }

                result = errMsg;
                TraceMessageLocal.Error("Webexception occurred in GetECRSubmissionStatus(). Details: " + errMsg);
            }
            catch (Exception exp)
            {
                result = exp.Message;
                TraceMessageLocal.Error("Exception occurred in GetECRSubmissionStatus(). Details: " + exp.Message);
            }
            return result;
        }

        /// <summary>
        /// store the Token from the redirected URL and fill the user's credentials
        /// </summary>
        /// <param name="RedirectedURL"></param>
        public async Task StoreTheTokenFromRedirectedURL(Uri RedirectedURL, IUSWPFUserControl userControl)
        {
            // Completes the OAuth 2 sign-in from the redirect URI. Profile details are copied into
            // userControl.OAuthCred only when the client reports Authorized and SecureStorageObj
            // is null. Every exception is logged by its message only, and the returned Task still
            // completes normally.
            try
            {
                AuthorizationClient authorizationClient = AuthorizationClientFactory.CreateAuthorizationClient(userControl.DRATETIAOptions);
                SignInResult signInResult = await authorizationClient.SignInWithWebAuthorizationResponseAsync(RedirectedURL);
                var state = await authorizationClient.CheckAuthorizationAsync();
                if (state.AuthorizationState == Intuit.Spc.Authorization.AuthorizationState.Authorized
                    && userControl.DRATETIAOptions.SecureStorageObj == null)
                {
                    // The lowercased user name becomes the identity slot; a null Username throws
                    // here and ends in the catch.
                    string username = signInResult.Username.ToLower();
                    await authorizationClient.UpdateAuthorizedIdentitySlotAsync(username);

                    //Track interaction - success with oauth2.0
                    Tracking.TrackEvent(TrackingConstants.TrackingCode.oAuth2_SignIn_Success, string.Empty);

                    UserInfoResponse userInfoResponse = await authorizationClient.RetrieveUserInfoAsync();
                    if (userInfoResponse != null)
                    {
                        if (userInfoResponse.FullNames != null)
                        {
                            // Only the first entry of FullNames is used for the given name and
                            // surname.
                            Intuit.Spc.Authorization.Data.FullName fullName = userInfoResponse.FullNames[0];
                            userControl.OAuthCred.FName = fullName.GivenName;
                            userControl.OAuthCred.LName = fullName.Surname;
                        }
                        userControl.OAuthCred.AuthId = userInfoResponse.UserId;
                        userControl.OAuthCred.Email = userInfoResponse.Username;

                        // The four key fields are set to fixed literals; the OAuth 2 sign-in
                        // provides none of these values.
                        userControl.OAuthCred.AccessKey = "InvalidAccessKey";
                        userControl.OAuthCred.AccessKeySecret = "InvalidAccessKeySecret";
                        userControl.OAuthCred.ConsumerKey = "InvalidConsumerKey";
                        userControl.OAuthCred.ConsumerKeySecret = "InvalidConsumerKeySecret";

                    }
                }
            }
            catch (Exception ex)
            {
                TraceMessageLocal.Error("exception in StoreTheTokenFromRedirectedURL " + ex.Message);
            }
        }

        /// <summary>
        /// checks whether the URL is the sign-in redirect URL
        /// </summary>
        /// <param name="RedirectedURL"></param>
        /// <returns></returns>
        public static bool CheckTheRedirectURL(string RedirectedURL)
        {
            // Any string that contains the native redirect address counts, wherever it appears and
            // with case-sensitive matching. A null argument throws on Contains.
            bool retVal = false;

            string nativeRedirectUrl = "https://oauth2.intuit.com/nativeredirect/v1";
            if (RedirectedURL.Contains(nativeRedirectUrl))
            {
                retVal = true;
            }
            return retVal;
        }
        /// <summary>
        /// JavaScriptSerializer fills these public fields by matching their names to the JSON keys.
        /// A key missing from the JSON leaves its field as the empty string.
        /// </summary>
        public class ECRResponse
        {
            public string submitted = string.Empty;
            public string error_code = string.Empty;
        }
    }

}
