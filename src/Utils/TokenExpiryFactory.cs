/*
 * Handles a token the bridge reports as expired. ManageToken builds options for the Payments or
 * Core offering and asks TokenExpiryFactory for an ExpireTokenType. The factory returns a
 * HardExpiry when IsTokenExpiredViaOCD is true and returns null otherwise. A HardExpiry then signs
 * out, records the version, and reports whether the user is now signed out. SoftExpiry is a second
 * ExpireTokenType that shows the renewal page through ShowExpiryMessage with a 60-day default
 * threshold.
 */
using System;

namespace ROAHelper.Utils
{
	public class TokenExpiryFactory
	{
		/// <summary>
		/// Also returns null when the bridge call fails, because IsTokenExpiredViaOCD returns false
		/// on exception.
		/// </summary>
		public static ExpireTokenType GetTokenExpireType(ROAHelper.Model.DRATETIAOptions options, string strLicense, bool bIsDontShowPreMfaFlag, bool isPaymentId)
		{
			TokenExpiry tokenExpiry = new TokenExpiry();
			if (tokenExpiry.IsTokenExpiredViaOCD(isPaymentId))
			{
				return new HardExpiry(TokenRemoverFactory.GetTokenRemover(options), options);
			}
			else
			{
				return null;
			}
		}
	}

	public class ManageOAuthToken
	{
		/// <summary>
		/// Returns true only after a hard expiry was processed and the client reports NotSignedIn.
		/// Returns false when there was no expiry or an exception occurred.
		/// </summary>
		public static bool ManageToken(string strOIIUser, bool bIsDontShowPreMfaFlag, string strLicense, bool isPaymentId)
		{
			bool result = false;
			try
			{
				ROAHelper.Model.DRATETIAOptions options = new ROAHelper.Model.DRATETIAOptions(strOIIUser);
				if (isPaymentId)
				{
					options.OfferingId = ROAHelper.Model.OfferingID.IntuitSbgPaymentsPaymentslogin;
				}
				else
				{
					options.OfferingId = ROAHelper.Model.OfferingID.IntuitSbgQuickbooksWinUs;
				}
				ExpireTokenType expireType = TokenExpiryFactory.GetTokenExpireType(options, strLicense, bIsDontShowPreMfaFlag, isPaymentId);
				if (expireType != null)
				{
					// Expire runs first, so IsSignOut checks the state after the sign-out attempt.
					expireType.Expire(isPaymentId);
					result = expireType.IsSignOut(options);
				}
			}
			catch (Exception e)
			{
				ROAHelper.Logger.TraceMessageLocal.Error("OAUTH TOKEN NOTIFICATION : ManageToken Exception: " + e.ToString());
			}
			return result;
		}
	}


	public class SoftExpiry : ExpireTokenType
	{
		private TokenRemover m_tokenRemover = null;
		private ROAHelper.Model.DRATETIAOptions m_option = null;
		private bool m_bIsDontShowPreMfaFlag = false;
		private string m_strLicense = String.Empty;

		public SoftExpiry(TokenRemover tr, ROAHelper.Model.DRATETIAOptions options, string strLicense, bool bIsDontShowPreMfaFlag)
		{
			m_tokenRemover = tr;
			m_option = options;
			m_bIsDontShowPreMfaFlag = bIsDontShowPreMfaFlag;
			m_strLicense = strLicense;
		}
		/// <summary>
		/// Calls PreMFA dialog if the remaining token life days is less than 60days.
		/// </summary>
		/// <param name="isPaymentId"></param>
		public void Expire(bool isPaymentId)
		{
			try
			{
				// 60 is only the fallback day count. IsTokenExpiring replaces it with a non-zero
				// bridge or INI value. The returned code is discarded.
				ROAHelper.Utils.ShowExpiryMessage.CheckAndShowPreMFA(m_option, String.Empty, m_bIsDontShowPreMfaFlag, 60, m_strLicense, string.Empty);
			}
			catch (Exception e)
			{
				ROAHelper.Logger.TraceMessageLocal.Error("OAUTH TOKEN NOTIFICATION : Exception: " + e.ToString());
			}
		}

		/// <summary>
		/// Identifies whether the token has to be removed or not
		/// </summary>
		/// <returns>true since token has to be removed</returns>
		public bool GetType()
		{
			return true;
		}

		/// <summary>
		/// Reports the sign-out state for a soft expiry
		/// </summary>
		/// <returns>Always true</returns>
		public bool IsSignOut(ROAHelper.Model.DRATETIAOptions options)
		{
			return true;
		}

		public bool BIsDontShowPreMfaFlag
		{
			get { return m_bIsDontShowPreMfaFlag; }
			set { m_bIsDontShowPreMfaFlag = value; }
		}

		public string StrLicense
		{
			get { return m_strLicense; }
			set { m_strLicense = value; }
		}

		public ROAHelper.Model.DRATETIAOptions Option
		{
			get { return m_option; }
		}

		public TokenRemover RemoveToken
		{
			get { return m_tokenRemover; }
			set { m_tokenRemover = value; }
		}
	}
}
