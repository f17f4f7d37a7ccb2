using ROAHelper.Logger;

namespace ROAHelper.Utils
{
    /// <summary>
    /// Each member is a single bit, so several states can be combined and tested with bitwise
    /// operations. For example, LAN plus proxy gives 0x6.
    /// </summary>
    public enum InternetConnectionState
    {
        INTERNET_CONNECTION_MODEM = 0x1,
        INTERNET_CONNECTION_LAN = 0x2,
        INTERNET_CONNECTION_PROXY = 0x4,
        INTERNET_RAS_INSTALLED = 0x10,
        INTERNET_CONNECTION_OFFLINE = 0x20,
        INTERNET_CONNECTION_CONFIGURED = 0x40
    }

		/// <summary>
        /// interface to return control for all classes that remove tokens
        /// This is needed because we dont want QBW to keep all these classes,
        /// it will try to call the method it needs when user clicks on signout
        /// for eg. QBW only needs UnAuthorizeAccessToken from TokenStore, but by exposing this object, QBW can access anything here
        /// </summary>
        public interface TokenRemover
        {
            /// <summary>
            /// Remove Tokens
            /// </summary>
            /// <returns>Returns True if Delete is successful, else Returns False</returns>
            bool DeleteToken();
        }

    /// <summary>
    /// The first four states are implicitly numbered 0 to 3. The two cancel states have fixed
    /// values 10 and 11, the same numbers as CallbackCloseWindow and CallbackRelaunchSignin.
    /// </summary>
    public enum DRATETIAWidgetState
    {
        NeedInitalization,
        LoginPageLoaded,
        LoginInProcess,
        ProcessingTokens,
        UserCancelledLoginCloseWindow = 10,
        UserCancelledLoginSkipStep = 11,
        InitComplete = NeedInitalization
    }
}
