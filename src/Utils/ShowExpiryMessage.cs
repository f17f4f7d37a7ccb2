/*
 * Decides whether the signed-in OAuth token is close to automatic sign-out and, if it is, opens a
 * browser page asking the user to renew it. Calls enter through the static CheckAndShowPreMFA and
 * go to the singleton's DisplayPreMFA. IsTokenExpiring chooses a day threshold, and
 * IsTokenAboutToExpire asks an authorization client for the sign-in state and the time left. For
 * the Core offering, CheckCoreECRStatus can block the page and sets the return code. ShowPreMFAURL
 * then builds the link and opens it through ProxyToQb. Each stage catches and logs its own
 * exceptions, so callers receive a code or false instead of an exception.
 */
using System;
using System.Web;
using System.Windows.Controls;
using System.Threading.Tasks;
using Microsoft.Win32;

using ROAHelper.ConfigHelper;
using ROAHelper.Utils;
using System.Configuration.Internal;
using Intuit.Spc.Authorization;
using ROAHelper.Logger;
using ROAHelper.Model;
using System.ComponentModel.Design;
using System.Runtime.InteropServices;
using ROAHelper.UI;

namespace ROAHelper.Utils
{
	public class ShowExpiryMessage
	{

		/// <summary>
		/// Created eagerly. The class has no instance fields, so the singleton carries no state
		/// between calls.
		/// </summary>
		private static readonly ShowExpiryMessage instance = new ShowExpiryMessage();

		//Declaring the winninet dll to check for internet connection
		[DllImport("wininet.dll", CharSet = CharSet.Auto)]
		public extern static bool InternetGetConnectedState(ref InternetConnectionState_e lpdwFlags, int dwReserved);

		/// <summary>
		/// Bit flags in the form InternetGetConnectedState writes them, so a value can combine
		/// several members.
		/// </summary>
		public enum InternetConnectionState_e : int
		{
			INTERNET_CONNECTION_MODEM = 0x1,
			INTERNET_CONNECTION_LAN = 0x2,
			INTERNET_CONNECTION_PROXY = 0x4,
			INTERNET_RAS_INSTALLED = 0x10,
			INTERNET_CONNECTION_OFFLINE = 0x20,
			INTERNET_CONNECTION_CONFIGURED = 0x40
		}

		/// <summary>
		/// Uses only the boolean the native call returns. The flags written into State are never
		/// read, and the OFFLINE value exists only so a variable can be passed by ref.
		/// </summary>
		public static bool IsInternetConnectionAvailable()
		{
			bool bConnected = false;
			InternetConnectionState_e State = InternetConnectionState_e.INTERNET_CONNECTION_OFFLINE;
			if (InternetGetConnectedState(ref State, 0))
			{
				bConnected = true;
			}
			return bConnected;
		}

		public static ShowExpiryMessage Instance
		{
			get
			{
				return instance;
			}
		}

		private ShowExpiryMessage() { }

		/// <summary>
		/// Overloaded method to support AR Wizard call
		/// </summary>
		public static int ShowPreMFAScreenForCore(string oiiUser, string URL, bool bIsShowPreMfaFlag, int days, string strLicense)
		{
			// Builds options for the Core offering and passes an empty payment cid, so
			// ShowPreMFAURL keeps its built-in Core cid.
			return CheckAndShowPreMFA(new DRATETIAOptions(oiiUser) { OfferingId = OfferingID.IntuitSbgQuickbooksWinUs }, URL, bIsShowPreMfaFlag, days, strLicense, string.Empty);
		}

		/// <summary>
		/// Overloaded method to support multiple caller
		/// </summary>
		public static int CheckAndShowPreMFA(DRATETIAOptions options, string URL, bool bIsShowPreMfaFlag, int days, string strLicense, string strPaymentCid)
		{
			// Remains 0 only when DisplayPreMFA throws past its own catch. Otherwise
			// DisplayPreMFA's code is returned.
			int result = 0;
			try
			{

				result = Instance.DisplayPreMFA(options, URL, bIsShowPreMfaFlag, days, strLicense, strPaymentCid);
			}
			catch (Exception e)
			{
				TraceMessageLocal.Error("PREMFA CheckAndShowPreMFA Exception: " + e.ToString());
			}
			return result;
		}

		/// <summary>
		/// Returns whether the renewal page may still be shown and writes an EPreMfaReturnCode into
		/// result. A status of "true" (compared case-insensitively) returns false with
		/// ECR_NOT_SUBMITTED. A status of "false" returns true with ECR_SUBMITTED. A null or any
		/// other text returns true with ECR_API_ERR. When bIsUseECRAPI is false, no API call is
		/// made and the method returns true with ECR_DONT_SHOW.
		/// </summary>
		private bool CheckCoreECRStatus(DRATETIAOptions options, ref int result, bool bIsUseECRAPI)
		{

			bool bResult = true;
			try
			{
				if (bIsUseECRAPI)
				{
					string strECRStatus = DRATETIAHelper.GetECRSubmissionStatus(String.Empty, options.UserEmailID);
					//For QBD ECR not submitted - true and submitted - false
					if (0 == String.Compare(strECRStatus, "true", true))
					{
						// Display pop-up to user.
						bResult = false;
						result = (Int32)EPreMfaReturnCode.ECR_NOT_SUBMITTED;
					}
					else if (0 == String.Compare(strECRStatus, "false", true))
					{
						result = (Int32)EPreMfaReturnCode.ECR_SUBMITTED;
					}
					else
					{
						// Error occured while getting ECR status
						result = (Int32)EPreMfaReturnCode.ECR_API_ERR;
					}
				}
				else
				{
					result = (Int32)EPreMfaReturnCode.ECR_DONT_SHOW;
				}
			}
			catch (Exception e)
			{
				result = (Int32)EPreMfaReturnCode.ECR_API_ERR;
				TraceMessageLocal.Error("PREMFA CheckCoreECRStatus Exception: " + e.ToString());
			}
			return bResult;
		}

		public int DisplayPreMFA(DRATETIAOptions options, string URL, bool bIsShowPreMfaFlag, int days, string strLicense, string strPaymentCid)
		{
			// Kept as the result for the Payments offering, and for any offering whose token is
			// not expiring. For Core, CheckCoreECRStatus replaces it.
			int result = (Int32)EPreMfaReturnCode.IS_NOT_ABOUT_TO_EXPIRE;
			try
			{
				if (OfferingID.IntuitSbgQuickbooksWinUs == options.OfferingId)
				{
					TraceMessageLocal.Info("PREMFA Display call for Core");
				}
				if (IsTokenExpiring(days, options))
				{
					if (OfferingID.IntuitSbgQuickbooksWinUs == options.OfferingId)
					{
						// For Core, the flag enters as "query the ECR API" and leaves as "may show
						// the page". For example, passing false skips the API and yields true.
						bIsShowPreMfaFlag = CheckCoreECRStatus(options, ref result, bIsShowPreMfaFlag);
					}
					// The page opens only when both a connection and the flag are present. Other
					// offerings use the caller's flag unchanged.
					if (IsInternetConnectionAvailable() && bIsShowPreMfaFlag)
					{
						ShowPreMFAURL(options, URL, strLicense, strPaymentCid);
					}
				}
			}
			catch (Exception e)
			{
				TraceMessageLocal.Error("PREMFA DisplayPreMFA Exception: " + e.ToString());
			}
			return result;
		}

		/// <summary>
		/// The base link is chosen in this order: the environment's OAUTH2_PREMFA_EXPIRY URL, then
		/// the caller's URL, then the built-in default. LK, username, cid and offeringId parameters
		/// are appended to it. An IAM hydration URL built from that link is opened in its place
		/// whenever one is returned.
		/// </summary>
		private void ShowPreMFAURL(DRATETIAOptions options, string URL, string strLicense, string strPaymentCid)
		{
			ProxyToQb proxy = new ProxyToQb();
			try
			{
				string cid = "qbdtpremfa-core-01";
				string strHydrationURL = string.Empty;

				if (OfferingID.IntuitSbgPaymentsPaymentslogin == options.OfferingId)
				{
					cid = strPaymentCid;
					// In multi-user mode, the page is skipped when the Payments row lock is not
					// acquired. The expiring flag is written to the DB only after the lock step.
					if (proxy.IsMultiUserMode() && false == proxy.AcquirePaymentsPreMFARowLock())
					{
						return;
					}
					proxy.SetPaymentTokenExpiringFlagToDB();
				}


				const string strDefaultURLBase = @"https://camps.vendor.example/app/qbdtroa/index.html";
				string strPreMFALink = strDefaultURLBase;

				QBEnvironment environment = QBEnvironment.CreateQBEnvironment();

				if (!string.IsNullOrEmpty(URL))
				{
					// If controller does not provide URL, default URL will be used.
					strPreMFALink = URL;
				}

				if (environment != null)
				{
					strHydrationURL = environment.ReadBaseURLForKey("OAUTH2_PREMFA_EXPIRY");
				}

				if (!string.IsNullOrEmpty(strHydrationURL))
				{
					strPreMFALink = strHydrationURL;
				}

				string strLinkingKey = string.Empty;

				if (!string.IsNullOrEmpty(strLicense))
				{
					// Removes dashes from the license, for example "AB-CD" becomes "ABCD". An
					// empty license adds no LK parameter.
					strLinkingKey = strLicense.Replace("-", "");
				}

				if (!string.IsNullOrEmpty(strLinkingKey))
				{
					strPreMFALink = strPreMFALink + "?LK=" + strLinkingKey;
				}

				if (!string.IsNullOrEmpty(options.UserEmailID))
				{
					// After LK, each append checks for an existing '?' and chooses '&' or '?' to
					// match. The e-mail is escaped so characters such as '@' or '&' cannot break
					// the query.
					strPreMFALink = strPreMFALink + (strPreMFALink.Contains("?") ? "&" : "?") + "username=" + Uri.EscapeDataString(options.UserEmailID);
				}

				// For Payments, cid comes from the caller and is skipped when empty. For every
				// other offering, it is the Core literal.
				if (!string.IsNullOrEmpty(cid))
				{
					strPreMFALink = strPreMFALink + (strPreMFALink.Contains("?") ? "&" : "?") + "cid=" + cid;
				}

				if (!string.IsNullOrEmpty(options.OfferingIDString))
				{
					strPreMFALink = strPreMFALink + (strPreMFALink.Contains("?") ? "&" : "?") + "offeringId=" + options.OfferingIDString;
				}

				// The variable is reused. A non-empty IAM hydration URL wins over the plain link
				// built above.
				strHydrationURL = OAuthWebRequestProcessor.GetHydrationURLFromIAMOAuth2(strPreMFALink, options);

				if (!string.IsNullOrEmpty(strHydrationURL))
				{
					proxy.OpenQBPreMFABrowser(strHydrationURL, "");
					return;
				}
				proxy.OpenQBPreMFABrowser(strPreMFALink, "");
			}
			catch (Exception e)
			{
				TraceMessageLocal.Error("PREMFA ShowPreMFAURL method:" + e.ToString());
			}
		}

		/// <summary>
		/// Returns TimeSpan.Zero when the call throws. IsTokenAboutToExpire treats Zero as
		/// "unknown" and never flags expiry from it.
		/// </summary>
		private async Task<TimeSpan> GetTimeUntilAutomaticSignOut(AuthorizationClient client)
		{

			TimeSpan timespan = TimeSpan.Zero;

			try
			{
				timespan = await client.GetTimeUntilAutomaticSignOutAsync();
			}
			catch (Exception e)
			{
				TraceMessageLocal.Error("PREMFA GetTimeUntilAutomaticSignOut - Exception: " + e.ToString());
			}
			return timespan;
		}

		/// <summary>
		/// Returns null when the check throws, which callers read as "state unknown".
		/// </summary>
		private async Task<CheckAuthorizationResult> CheckLoginState(AuthorizationClient client)
		{
			CheckAuthorizationResult state = null;
			try
			{
				state = await client.CheckAuthorizationAsync();
			}
			catch (Exception e)
			{
				TraceMessageLocal.Error("PREMFA CheckLoginState - Exception: " + e.ToString());
			}
			return state;
		}

		#region Public methods

		/// <summary>
		/// Returns true only when a client exists, the state is Valid, an OAuth2 header exists, and
		/// a non-zero remaining time has whole Days no greater than days. For example, 59 days 23
		/// hours gives Days = 59, which is true for 60. Each async call runs through Task.Run and
		/// blocks on Result, so its continuations run on pool threads instead of the caller's
		/// synchronization context.
		/// </summary>
		public bool IsTokenAboutToExpire(int days, DRATETIAOptions options)
		{
			bool bIsTokenAboutToExpire = false;
			try
			{
				AuthorizationClient client = AuthorizationClientFactory.CreateAuthorizationClient(options);
				if (client == null)
				{
					return false;
				}

				//Check login status - platform returns error if there is no account availble in QBDT
				CheckAuthorizationResult state = Task.Run(() => CheckLoginState(client)).Result;
				if ((state != null) && (AuthorizationState.Valid == state.AuthorizationState)
					&& DRATETIAHelper.GetOAuth2Header(options) != null)
				{

					TimeSpan timeSpan = Task.Run(() => GetTimeUntilAutomaticSignOut(client)).Result;
					if (timeSpan != TimeSpan.Zero && timeSpan.Days <= days)
					{
						bIsTokenAboutToExpire = true;
					}
				}
			}
			catch (Exception e)
			{
				TraceMessageLocal.Error("PREMFA IsTokenAboutToExpire - Exception: " + e.ToString());
			}
			return bIsTokenAboutToExpire;
		}

		/// <summary>
		/// The threshold comes from the bridge value if it is non-zero, otherwise from the OAUTH2
		/// INI key (PAYMENT_EXPIRYDAYS or EXPIRYDAYS) if that is non-zero, otherwise from the
		/// caller. For example, a caller passing 60, a bridge result of 0 and an INI value of 30
		/// give 30. If the bridge call throws, the catch returns false without reading the INI.
		/// </summary>
		public bool IsTokenExpiring(int days, DRATETIAOptions options)
		{
			bool bIsTokenExpiring = false;
			try
			{
				// Payment premfa expiry days are readfrom TPS internally. Please refer SPLDE-7490
				// KEY & Section are retained for removing redundant API, if TPS fails to provide expiry days
				bool bIsPaymentId = false;
				if (OfferingID.IntuitSbgPaymentsPaymentslogin == options.OfferingId)
				{
					bIsPaymentId = true;
				}
				int nDays = FeatureBridgeHelper.GetNumberOfDaysForTokenAlert(bIsPaymentId);
				if (nDays != 0)
				{
					days = nDays;
				}
				else
				{
					int expiryDays = 0;
					if (bIsPaymentId)
					{
						expiryDays = FEATURESBRIDGE.GetQBDataPrivateProfileInt("OAUTH2", "PAYMENT_EXPIRYDAYS");
					}
					else
					{
						expiryDays = FEATURESBRIDGE.GetQBDataPrivateProfileInt("OAUTH2", "EXPIRYDAYS");
					}
					if (expiryDays != 0)
					{
						days = expiryDays;
					}
				}

				bIsTokenExpiring = IsTokenAboutToExpire(days, options);
			}
			catch (Exception e)
			{
				TraceMessageLocal.Error("PREMFA IsTokenExpiring - Exception: " + e.ToString());
			}
			return bIsTokenExpiring;
		}

		#endregion
	}
}
