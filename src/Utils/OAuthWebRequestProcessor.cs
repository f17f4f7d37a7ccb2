using System;
using System.Collections.Generic;
using System.Net;
using System.Web.Script.Serialization;
using DevDefined.OAuth.Consumer;
using DevDefined.OAuth.Framework;
using ROAHelper.ConfigHelper;
using ROAHelper.Logger;
using ROAHelper.Model;

namespace ROAHelper.Utils
{
    /// <summary>
    /// Signs requests with a user's OAuth1 credentials, and asks IAM for signed-in links with the
    /// OAuth2 headers.
    /// </summary>
    public class OAuthWebRequestProcessor
    {
        private readonly OAuthConsumerContext consumerContext;
        private readonly IToken accessToken;

        public OAuthWebRequestProcessor(OAuthCredentials creds)
        {
            consumerContext = new OAuthConsumerContext()
            {
                ConsumerKey = creds.ConsumerKey,
                ConsumerSecret = creds.ConsumerKeySecret,
                SignatureMethod = "HMAC-SHA1"
            };
            accessToken = new TokenBase() { Token = creds.AccessKey, TokenSecret = creds.AccessKeySecret };
        }

        /// <summary>
        /// The Authorization header value for the request; its signature covers the method and
        /// the URL with its query, so both must match the request sent.
        /// </summary>
        public string GenerateOAuthHeader(string url, string method)
        {
            return consumerContext.GenerateAuthorizationHeader(method, url, accessToken);
        }

        /// <summary>
        /// Returns a link that opens the URL in a browser already signed in as the user, or an
        /// empty string when the user has no OAuth2 headers or IAM fails.
        /// </summary>
        public static string GetHydrationURLFromIAMOAuth2(string url, DRATETIAOptions options)
        {
            string hydrationUrl = string.Empty;
            try
            {
                WebHeaderCollection authorizationHeaders = DRATETIAHelper.GetOAuth2Header(options);
                if (authorizationHeaders == null)
                {
                    return hydrationUrl;
                }

                string serviceUrl = QBEnvironment.CreateQBEnvironment().ReadBaseURLForKey("IAM_HYDRATION");
                if (string.IsNullOrEmpty(serviceUrl))
                {
                    serviceUrl = ConstAndStatics.IAM_HYDRATION;
                }

                JavaScriptSerializer serializer = new JavaScriptSerializer();
                using (WebClient client = new WebClient())
                {
                    client.Headers.Add(authorizationHeaders);
                    client.Headers[HttpRequestHeader.ContentType] = "application/json";
                    string reply = client.UploadString(serviceUrl, serializer.Serialize(new Dictionary<string, string> { { "url", url } }));
                    serializer.Deserialize<Dictionary<string, string>>(reply).TryGetValue("url", out hydrationUrl);
                }
            }
            catch (Exception ex)
            {
                TraceMessageLocal.Error("GetHydrationURLFromIAMOAuth2 Exception: " + ex.ToString());
                hydrationUrl = string.Empty;
            }
            return hydrationUrl ?? string.Empty;
        }
    }
}
