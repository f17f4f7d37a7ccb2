/*
 * Collects the settings for a DRATETIA sign-in: the user email and whether it may be edited, the
 * offering, app id, signup link, OAuth version flag, optional secure storage and a callback for
 * the no-retry case. Every constructor also registers a dependencies object in DependencyFactory,
 * so creating an options object changes that shared state for later code. The three endpoint
 * properties resolve lazily: a non-empty cached value is used first, then the environment
 * configuration read by GetConfigValue, then a constant from ConstAndStatics.
 */
using ROAHelper.Utils;
using Intuit.Spc.Authorization;
using System;

namespace ROAHelper.Model
{
    public class DRATETIAOptions
    {
        public DRATETIAHelper.DelegateNoRetryAction CallbackForNoRetryAction = null;
        public OfferingID OfferingId = OfferingID.IntuitSbgQuickbooksWinUs;
        public string APPID = String.Empty;

        public string UserEmailID;
        public bool IsUserIdReadOnly;
        public bool ShowSignupLink = true;

        private string _dratetiaURL = string.Empty;
        private string _oauthCustomUrl = string.Empty;
        private string _IppOAuth = string.Empty;

        public string FlowString = null;

        public SecureStorageProvider SecureStorageObj = null;

        public bool bIsOAuth2 = true;

        /// <summary>
        /// Passing null makes DependencyFactory create its default dependencies object; otherwise
        /// the given object replaces the registered one. SecureStorageObj stays null on this path.
        /// </summary>
        public DRATETIAOptions(
            String userid,
            bool isUserIDReadOnly,
            IDependencies depencencyObj
            )
        {
            UserEmailID = userid;
            IsUserIdReadOnly = isUserIDReadOnly;

            if (depencencyObj == null)
            {
                DependencyFactory.CreateDependenciesObjectForQBDT();
            }
            else
            {
                DependencyFactory.SetDependenciesObject(depencencyObj);
            }
        }

        /// <summary>
        /// Keeps the dependencies object already set in DependencyFactory; the default one is
        /// created only when none is set.
        /// </summary>
        public DRATETIAOptions(String userid, bool isUserIDReadOnly)
            : this(userid, isUserIDReadOnly, DependencyFactory.GetDependenciesObject())
        {
        }

        /// <summary>
        /// Chains to the two-argument constructor, so the user id can be edited and the
        /// dependencies object already registered is kept.
        /// </summary>
        public DRATETIAOptions(String userid)
            : this(userid, false)
        {
        }

        /// <summary>
        /// Handles dependencies the same way as the three-argument constructor and also stores the
        /// secure storage object, which may be null.
        /// </summary>
        public DRATETIAOptions(
            String userid,
            bool isUserIDReadOnly,
            IDependencies depencencyObj,
            SecureStorageProvider storageObj
            )
        {
            UserEmailID = userid;
            IsUserIdReadOnly = isUserIDReadOnly;

            if (depencencyObj == null)
            {
                DependencyFactory.CreateDependenciesObjectForQBDT();
            }
            else
            {
                DependencyFactory.SetDependenciesObject(depencencyObj);
            }

            SecureStorageObj = storageObj;

        }

        /// <summary>
        /// Maps the offering enum to its identifier string; a value without a case falls back to
        /// the same string as the field's default offering.
        /// </summary>
        public string OfferingIDString
        {
            get
            {
                switch (OfferingId)
                {
                    case OfferingID.IntuitSbgQuickbooksWinUs:
                        return "Intuit.sbg.quickbooks-win-us";
                    case OfferingID.IntuitSbgPaymentsPaymentslogin:
                        return "Intuit.sbg.payments.paymentslogin";
                    case OfferingID.IntuitSbgIDPLogin:
                        return "Intuit.sbg.quickbooks-win-us.idp";
                    default:
                        return "Intuit.sbg.quickbooks-win-us";
                }
            }
        }

        /// <summary>
        /// Returns the configured base URL for the key, or null when no environment object is
        /// created or the entry is empty. A new environment object is created on every call, but
        /// the properties call this only while their cache is empty.
        /// </summary>
        private String GetConfigValue(string endpointKey)
        {
            const string E2E_keyword = "e2e";
            
            ConfigHelper.QBEnvironment qbEnv = ConfigHelper.QBEnvironment.CreateQBEnvironment();

            if (qbEnv != null)
            {
                String endpoint = qbEnv.ReadBaseURLForKey(endpointKey);

                if (!String.IsNullOrEmpty(endpoint))
                {
                    // This condition is useful to understand if QB is pointed to E2E
                    if (endpoint.IndexOf(E2E_keyword, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        Logger.TraceMessageLocal.Info("QB is pointed to E2E environment");
                    }
                    return endpoint;
                }
            }
            return null;
        }

        public string DRATETIA_URL
        {
            get
            {
                // Null and empty both count as unresolved, so setting the property to empty makes
                // the next get read the configuration again. For example, after setting it to
                // empty with no DRATETIA entry configured, the get returns
                // ConstAndStatics.DRATETIA and caches it.
                if (String.IsNullOrEmpty(_dratetiaURL))
                {
                    _dratetiaURL = GetConfigValue("DRATETIA");
                    if(String.IsNullOrEmpty(_dratetiaURL))
                    {
                        _dratetiaURL = ConstAndStatics.DRATETIA;
                    }
                }
                return _dratetiaURL;
            }
            // A non-empty value set here is returned by later gets as it is, and the configuration
            // is not read.
            set
            {
                if (value != _dratetiaURL)
                {
                    _dratetiaURL = value;
                }
            }
        }

        public string OAUTH_CUSTOM_URL
        {
            get
            {
                // Resolved the same way as DRATETIA_URL: configuration first, then the constant.
                if (String.IsNullOrEmpty(_oauthCustomUrl))
                {
                    _oauthCustomUrl = GetConfigValue("OAUTH_CUSTOM");
                    if(String.IsNullOrEmpty(_oauthCustomUrl))
                    {
                        _oauthCustomUrl = ConstAndStatics.OAUTH_CUSTOM;
                    }
                }
                return _oauthCustomUrl;
            }
            set
            {
                if (value != _oauthCustomUrl)
                {
                    _oauthCustomUrl = value;
                }
            }
        }

        public string IppOAuth
        {
            get
            {
                // Resolved the same way as DRATETIA_URL: configuration first, then the constant.
                if (String.IsNullOrEmpty(_IppOAuth))
                {
                    _IppOAuth = GetConfigValue("IppOAuth");
                    if (String.IsNullOrEmpty(_IppOAuth))
                    {
                        _IppOAuth = ConstAndStatics.OAUTH_DOMAIN;
                    }
                }
                return _IppOAuth;
            }
            set
            {
                if (value != _IppOAuth)
                {
                    _IppOAuth = value;
                }
            }
        }
    }
}
