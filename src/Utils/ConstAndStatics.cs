/*
 * Holds the endpoint paths, URL bases, format templates, a timeout value and token-life numbers
 * used by the OAuth helpers. The two const paths are fixed at compile time. The other members are
 * public static fields, so any code can reassign them at run time and later readers will see the
 * new value.
 */
using System.Configuration.Internal;

namespace ROAHelper.Utils
{
	public class ConstAndStatics
	{
		//Platform end points - request token
		public const string REQUEST_API = "/oauth/v1/get_request_token";

		//Platform end points - Access token
		public const string ACCESS_API = "/oauth/v1/get_access_token";

		//Platform API to create QB&QBES consumer
		public static string OAUTH_API_PART = "/oauth/v1/create_consumer?appToken=";
		public static string APPTOKEN_QBDT_E2E = "YOUR_E2E_APP_TOKEN";
		public static string APPTOKEN_QBDT_PROD = "YOUR_PROD_APP_TOKEN";

		//DRATETIA end points
		public static string OAUTH_API = "{0}{1}";
		public static int INT_TIMEOUT = 30000;

		public static long ROAHELPERTOKENLIFE_MIN = 300;   // Minimum 300
		/// <summary>
		/// 15552000 is 180 × 86400, which is 180 days if the value is read as seconds.
		/// </summary>
		public static long ROAHELPERTOKENLIFE = 15552000;  // Six months

		public static string DRATETIA_USER_INFO = "/v1/users/me/";
		public static string IAM_HYDRATION = "https://accounts.platform.vendor.example/v1/hydration";
		public static string OAUTH_CALLBACK_URL = "qbdt://oauthresponse";
		public static string OAUTH_CUSTOM_FLOW = "{0}&flow={1}";
		/// <summary>
		/// Takes five format arguments. When {0} is OAUTH_CUSTOM, whose text ends in '?', the
		/// result is a query string with five parameters.
		/// </summary>
		public static string OAUTH_CUSTOM_PART = "{0}offering_id={1}&username={2}&userid_readonly={3}&show_sign_up_link={4}";

		//OAuth2 Parameters

		public static string sOAuth2RedirectUriText = "https://oauth2.vendor.example/nativeredirect/v1";
		public static string signInBaseUrlText = "https://accounts-e2e.vendor.example/plain-oauth-signin.html";
		public static string sampleServiceUrlText = "https://accounts-e2e.platform.vendor.example/v1/users/me";
		public static string OAUTH_DOMAIN = "https://oauth.vendor.example";
		public static string DRATETIA = "https://accounts.platform.vendor.example";
		public static string OAUTH_CUSTOM = "https://accounts.vendor.example/plain-oauth-signin.html?";
	}
}
