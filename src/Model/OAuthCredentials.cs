/*
 * Holds the OAuth consumer and access key pairs, plus the auth id, email, first name and last name
 * of the signed-in user. SetOauthKeys merges new values in, GetOauthKeys copies all eight fields
 * out, and ResetKeys sets every field back to empty.
 */
using System;
using System.Web;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using DevDefined.OAuth.Consumer;
using DevDefined.OAuth.Framework;
using ROAHelper.Utils;

namespace ROAHelper.Model
{
    /*
     * Authentication credentials for the OAuth Token.
     * Contains the consumer key/secret and the access key/secret.
     */
    public class OAuthCredentials
    {
        /// <summary>
        /// All fields start empty rather than null, and ResetKeys restores that state, so readers
        /// can test them with string.IsNullOrEmpty either way.
        /// </summary>
        public string ConsumerKey = string.Empty;
        public string ConsumerKeySecret = string.Empty;
        public string AccessKey = string.Empty;
        public string AccessKeySecret = string.Empty;
        public string AuthId = String.Empty;
        public string Email = string.Empty;
        public string FName = String.Empty;
        public string LName = String.Empty;

        /// <summary>
        /// Each argument replaces its field only when it is non-empty, so a caller can update a
        /// subset by passing null for the rest. For example, a new access token and secret passed
        /// with nulls elsewhere keep the consumer pair, auth id, email and names. A field can't be
        /// cleared here; ResetKeys does that.
        /// </summary>
        public void SetOauthKeys(String consumerKey, String consumerSecret, String accessToken, String accessTokenSecret, String authId, String email, String fname, String lname)
        {
            if (!String.IsNullOrEmpty(consumerKey))
            {
                ConsumerKey = consumerKey;
            }
            if (!String.IsNullOrEmpty(consumerSecret))
            {
                ConsumerKeySecret = consumerSecret;
            }
            if (!String.IsNullOrEmpty(accessToken))
            {
                AccessKey = accessToken;
            }
            if (!String.IsNullOrEmpty(accessTokenSecret))
            {
                AccessKeySecret = accessTokenSecret;
            }
            if (!String.IsNullOrEmpty(fname))
            {
                FName = fname;
            }
            if (!String.IsNullOrEmpty(lname))
            {
                LName = lname;
            }

            if (!String.IsNullOrEmpty(authId))
            {
                AuthId = authId;
            }
            if (!String.IsNullOrEmpty(email))
            {
                Email = email;
            }
        }

        /// <summary>
        /// Copies out the current values; fields never set come back as empty strings.
        /// </summary>
        public void GetOauthKeys(out String consumerKey, out String consumerSecret, out String accessToken,
            out String accessTokenSecret, out String authId, out String email, out String fname, out String lname)
        {
            consumerKey = ConsumerKey;
            consumerSecret = ConsumerKeySecret;
            accessToken = AccessKey;
            accessTokenSecret = AccessKeySecret;
            authId = AuthId;
            email = Email;
            fname = FName;
            lname = LName;
        }

        public void ResetKeys()
        {
            ConsumerKey = string.Empty;
            ConsumerKeySecret = string.Empty;
            AccessKey = string.Empty;
            AccessKeySecret = string.Empty;
            AuthId = String.Empty;
            Email = string.Empty;
            FName = String.Empty;
            LName = String.Empty;
        }
    }
}
