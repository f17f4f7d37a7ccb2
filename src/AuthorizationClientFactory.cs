/*
 * Caches one AuthorizationClient per key built from the options' offering ID plus any flow string,
 * and builds a new one under a lock the first time a key is asked for. Building reads the identity
 * environment from the QB environment, defaulting to "Production". It may turn on verbose SDK
 * logging from an INI setting, then picks an app token from the options or a constant chosen by
 * environment. The client is built either over a supplied secure storage object or over
 * user-scoped storage with an optional email. ROACleanup empties the cache so later calls build
 * fresh clients.
 */
using Intuit.Spc.Authorization;
using ROAHelper.ConfigHelper;
using ROAHelper.Model;
using ROAHelper.Utils;
using System;
using System.Collections.Generic;

namespace ROAHelper
{
    /// <summary>
    /// AuthorizationClientFactory class to create AuthorizationClient instance if required
    /// </summary>
    internal static class AuthorizationClientFactory
    {

        /// <summary>
        /// AuthorizationClient instance variable
        /// </summary>
        public static volatile AuthorizationClient mAuthorizationClient = null;
        /// <summary>
        /// Keyed by offering ID plus flow string; in this file it is read and written only inside
        /// the lock on syncRoot.
        /// </summary>
        public static volatile Dictionary<string, AuthorizationClient> mAuthClientMap = new Dictionary<string, AuthorizationClient>();
        /// <summary>
        /// Guards the map and mAuthorizationClient so that a check followed by an add on the same
        /// key cannot interleave across threads.
        /// </summary>
        private static object syncRoot = new object();

        /// <summary>
        /// method to return the AuthorizationClient instance
        /// </summary>
        /// <returns>AuthorizationClient instance</returns>
        public static AuthorizationClient CreateAuthorizationClient(DRATETIAOptions options)
        {

            // A null argument is replaced by default options, so it still maps to a cached client
            // instead of failing on the property reads below.
            if (options == null)
            {
                options = new DRATETIAOptions(string.Empty, false, null);
            }
            string offeringString = string.Empty;

            // Example: offering "ABC" with flow "X" gives key "ABCX"; with an empty or null flow
            // the key is just "ABC".
            if (String.IsNullOrEmpty(options.FlowString))
            {
                offeringString = options.OfferingIDString;
            }
            else
            {
                offeringString = options.OfferingIDString + options.FlowString;
            }

            lock (syncRoot)
            {
                // TryGetValue writes the shared field even on a miss, setting it to null until the
                // branch below assigns the new client.
                if (mAuthClientMap.TryGetValue(offeringString, out mAuthorizationClient))
                {
                    return mAuthorizationClient;
                }
                else
                {
                    // Creation stays inside the lock, so concurrent callers with the same key
                    // build only one client and later callers get the cached instance.
                    mAuthorizationClient = CreateAuthorizationClientUsingCustomSecureStorageProvider(options);
                    mAuthClientMap.Add(offeringString, mAuthorizationClient);
                }
                return mAuthorizationClient;
            }
        }

        /// <summary>
        /// Clears every cached client; mAuthorizationClient keeps the last value it was given.
        /// </summary>
        public static void ROACleanup(DRATETIAOptions options) {
            lock (syncRoot)
            {
                mAuthClientMap.Clear();
            }
        }

        private static AuthorizationClient CreateAuthorizationClientUsingCustomSecureStorageProvider(DRATETIAOptions options)
        {
            QBEnvironment qbEnvironment = QBEnvironment.CreateQBEnvironment();
            string identityEnv = qbEnvironment.ReadBaseURLForKey("IDENTITY_ENV");
            string appToken = ConstAndStatics.APPTOKEN_QBDT_E2E;

            // An empty or missing IDENTITY_ENV value falls back to "Production", which also drives
            // the app token choice below.
            if (identityEnv == string.Empty || identityEnv == null)
            {
                identityEnv = "Production";
            }

            IdentityEnvironment identityEnvironment = AuthorizationClient.ConvertIdentityEnvironmentTextToEnumeration(identityEnv);

            // Verbose logging is turned on only when the INI value is exactly 1; it sets the
            // library's static Logger level, not a per-client setting.
            if (DRATETIAHelper.ProxyToQbInst.GetQbwINI("debugging", "ENABLEOAUTH2SDKVERBOSELOGS") == 1)
            {
                Intuit.Spc.Authorization.Logger.TraceSourceLevels = System.Diagnostics.SourceLevels.Verbose;
            }

            // Only the offering ID reaches the client, while the cache key above also includes the
            // flow string.
            string offeringString = options.OfferingIDString;

            // An explicit APPID wins; otherwise the token is the production constant for
            // "Production" and the E2E constant for any other environment text.
            if (string.IsNullOrEmpty(options.APPID))
            {
                if (identityEnv == "Production")
                {
                    appToken = ConstAndStatics.APPTOKEN_QBDT_PROD;
                }
                else
                {
                    appToken = ConstAndStatics.APPTOKEN_QBDT_E2E;
                }
            }
            else
            {
                appToken = options.APPID;
            }

            // When a storage object is supplied, the client uses it and the email below plays no
            // part.
            if (options.SecureStorageObj != null)
            {
                return new AuthorizationClient(options.SecureStorageObj, identityEnvironment, appToken, offeringString);
            }

            string userEmailID = string.Empty;

            // An empty email is turned into null before user-scoped storage is created.
            if (options.UserEmailID != string.Empty && options.UserEmailID != null)
            {
                userEmailID = options.UserEmailID;
            }
            else
            {
                userEmailID = null;
            }

            return new AuthorizationClient(DataStorageScope.User, identityEnvironment, appToken, offeringString, userEmailID);
        }
    }
}
