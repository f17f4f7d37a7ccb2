namespace ROAHelper
{
    /// <summary>
    /// Enumeration with output status codes
    /// </summary>
    public enum DRATETIAStatusCode
    {
        /// <summary>
        /// Widget called its callback function with this error, when there is problem displaying its
        /// widget that contains a browser
        /// </summary>
        ErrorCreatingWPFWindow = -1,
        /// <summary>
        /// No Internet detected
        /// </summary>
        ErrorNoConnectivity = -2,
        /// <summary>
        /// Widget called its callback function with this error, when there is problem calling server's authorization URL
        /// </summary>
        ErrorCreatingAuthorizationURL = -3,
        /// <summary>
        /// Widget called its callback function with this error, when there is a server error in getting the consumer ID details
        /// </summary>
        ErrorGettingConsumerDetails = -4,
        /// <summary>
        /// Widget called its callback function with this error, when there is problem fetching session context
        /// </summary>
        ErrorGettingUserSession = -5,
        /// <summary>
        /// Widget called its callback function with this error, when there is problem fetching verifier and access tokens
        /// </summary>
        ErrorExtractVerifierAndAccessToken = -6,
        /// <summary>
        /// These values are returned to the caller through the widget callback as plain integers,
        /// so existing numbers must not be changed. Negative values are errors, zero is success,
        /// and positive values are user actions such as closing or relaunching the sign-in window.
        /// </summary>
        ErrorJavaScriptSerializer = -7,
        /// <summary>
        /// Widget called its callback function with this error, when there is problem calling client callback function url
        /// </summary>
        ErrorInCallback = -8,
        /// <summary>
        /// Widget called its callback function with this error, when there is other exception
        /// </summary>
        ErrorOtherException = -10,
        /// <summary>
        /// When WebComponent Module has thrown WebException
        /// </summary>
        ErrorServiceUnavailable = -20,
        /// <summary>
        /// This is done to check if we get specific SSO server errors. We also use Error Service Unavailable to throw the exception
        /// </summary>
        ErrorWebException = -21,
        /// <summary>
        /// Error From the server if the Authorization header is invalid eg if the Token is invalid
        /// </summary>
        ErrorTokenUnauthorized = -22,

        /// <summary>
        /// This continues the block from -20 to -23, which covers service and server failures. It
        /// stays separate from the widget-level errors from -1 to -10. A new code should get an
        /// unused negative number rather than reuse one, because callers compare the numeric value.
        /// </summary>
        ErrorServiceNameUnResolved = -23,

        /// <summary>
        /// Widget called its callback function with this status when there is no error
        /// </summary>
        SUCCESS = 0,
        /// <summary>
        /// Widget called its callback function with this user action when signin process was made aware to close the browser 
        /// </summary>
        CallbackCloseWindow = 10,
        /// <summary>
        /// Widget called its callback function with this user action when signin process was made aware to relaunch signin browser if it was closed
        /// </summary>
        CallbackRelaunchSignin = 11,
        /// <summary>
        /// When sign in is done in the widget, sent this to tell caller not to close the browser
        /// </summary>
        CallbackNoCloseWindow =12
    }
}
