// Small working replacement for the OAuth1 client library DevDefined.OAuth, written from what
// ROAHelper calls: an OAuth 1.0a consumer that signs with HMAC-SHA1, fetches a request token and
// exchanges it for an access token.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using DevDefined.OAuth.Framework;

namespace DevDefined.OAuth.Framework
{
    public interface IToken
    {
        string Token { get; }
        string TokenSecret { get; }
    }

    public class TokenBase : IToken
    {
        public string Token { get; set; }
        public string TokenSecret { get; set; }

        /// <summary>
        /// The token in the form a provider replies with.
        /// </summary>
        public override string ToString()
        {
            return "oauth_token=" + Token + "&oauth_token_secret=" + TokenSecret;
        }
    }
}

namespace DevDefined.OAuth.Consumer
{
    public class OAuthConsumerContext
    {
        public string ConsumerKey { get; set; }
        public string ConsumerSecret { get; set; }
        public string SignatureMethod { get; set; }

        /// <summary>
        /// The OAuth 1.0a Authorization header value for a request: HMAC-SHA1 over the method, the
        /// URL, its query parameters and the oauth parameters, with a fresh nonce and timestamp.
        /// </summary>
        public string GenerateAuthorizationHeader(string method, string url, IToken token, IDictionary<string, string> extraOAuthParameters = null)
        {
            Uri uri = new Uri(url);
            // SignatureMethod is not read: HMAC-SHA1 is used whatever it holds, while
            // DevDefined.OAuth signs with the method the context names, PLAINTEXT and RSA-SHA1
            // among them.
            SortedDictionary<string, string> oauthParameters = new SortedDictionary<string, string>(StringComparer.Ordinal)
            {
                { "oauth_consumer_key", ConsumerKey },
                { "oauth_nonce", Guid.NewGuid().ToString("N") },
                { "oauth_signature_method", "HMAC-SHA1" },
                { "oauth_timestamp", ((long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds).ToString() },
                { "oauth_version", "1.0" }
            };
            if (token != null && !string.IsNullOrEmpty(token.Token))
            {
                oauthParameters["oauth_token"] = token.Token;
            }
            if (extraOAuthParameters != null)
            {
                foreach (KeyValuePair<string, string> parameter in extraOAuthParameters)
                {
                    oauthParameters[parameter.Key] = parameter.Value;
                }
            }

            NameValueCollection query = HttpUtility.ParseQueryString(uri.Query);
            IEnumerable<string> normalized = oauthParameters
                .Select(p => Encode(p.Key) + "=" + Encode(p.Value))
                .Concat(query.AllKeys.Where(k => k != null).SelectMany(k => query.GetValues(k).Select(v => Encode(k) + "=" + Encode(v))))
                .OrderBy(p => p, StringComparer.Ordinal);

            string baseUrl = uri.Scheme.ToLowerInvariant() + "://" + uri.Authority.ToLowerInvariant() + uri.AbsolutePath;
            string signatureBase = method.ToUpperInvariant() + "&" + Encode(baseUrl) + "&" + Encode(string.Join("&", normalized));
            string key = Encode(ConsumerSecret) + "&" + Encode(token == null ? null : token.TokenSecret);
            using (HMACSHA1 hmac = new HMACSHA1(Encoding.ASCII.GetBytes(key)))
            {
                oauthParameters["oauth_signature"] = Convert.ToBase64String(hmac.ComputeHash(Encoding.ASCII.GetBytes(signatureBase)));
            }

            return "OAuth " + string.Join(", ", oauthParameters.Select(p => Encode(p.Key) + "=\"" + Encode(p.Value) + "\""));
        }

        /// <summary>
        /// Percent-encoding of RFC 3986: only letters, digits and - . _ ~ stay as they are.
        /// </summary>
        internal static string Encode(string value)
        {
            StringBuilder encoded = new StringBuilder();
            foreach (byte b in Encoding.UTF8.GetBytes(value ?? string.Empty))
            {
                char c = (char)b;
                if ((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '-' || c == '.' || c == '_' || c == '~')
                {
                    encoded.Append(c);
                }
                else
                {
                    encoded.Append('%').Append(b.ToString("X2"));
                }
            }
            return encoded.ToString();
        }
    }

    public class OAuthSession
    {
        private readonly OAuthConsumerContext context;
        private readonly string requestTokenUrl;
        private readonly string accessTokenUrl;
        private readonly string callbackUrl;

        /// <summary>
        /// userAuthorizeUrl is dropped and this stub builds no authorize link for a request token,
        /// which DevDefined.OAuth's session offers.
        /// </summary>
        public OAuthSession(OAuthConsumerContext context, string requestTokenUrl, string userAuthorizeUrl, string accessTokenUrl, string callbackUrl)
        {
            this.context = context;
            this.requestTokenUrl = requestTokenUrl;
            this.accessTokenUrl = accessTokenUrl;
            this.callbackUrl = callbackUrl;
        }

        /// <summary>
        /// Asks the provider for a request token, naming the callback.
        /// </summary>
        public IToken GetRequestToken()
        {
            return RequestToken("GET", requestTokenUrl, null, new Dictionary<string, string> { { "oauth_callback", callbackUrl } });
        }

        /// <summary>
        /// Exchanges an authorized request token and its verifier for an access token.
        /// </summary>
        public IToken BuildExchangeRequestTokenForAccessTokenContext(IToken requestToken, string method, string verifier)
        {
            return RequestToken(method, accessTokenUrl, requestToken, new Dictionary<string, string> { { "oauth_verifier", verifier } });
        }

        private IToken RequestToken(string method, string url, IToken token, IDictionary<string, string> oauthParameters)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method;
            request.Headers.Add(HttpRequestHeader.Authorization, context.GenerateAuthorizationHeader(method, url, token, oauthParameters));
            if (method != "GET")
            {
                request.ContentLength = 0;
            }
            using (WebResponse response = request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
            {
                NameValueCollection reply = HttpUtility.ParseQueryString(reader.ReadToEnd());
                return new TokenBase { Token = reply["oauth_token"], TokenSecret = reply["oauth_token_secret"] };
            }
        }
    }
}
