using System;
using Intuit.Spc.Authorization;
using System.Threading.Tasks;
using ROAHelper.Model;

namespace ROAHelper.Utils
{
	/// <summary>
	/// Handles a token that has already expired: it signs the user out, then stores the current
	/// version through TokenExpiry.
	/// </summary>
	public class HardExpiry : ExpireTokenType
	{
		private TokenRemover m_tokenRemover = null;
		private ROAHelper.Model.DRATETIAOptions m_option = null;

		public HardExpiry(TokenRemover tr, ROAHelper.Model.DRATETIAOptions options)
		{
			m_tokenRemover = tr;
			m_option = options;
		}

		public async Task SignOut(ROAHelper.Model.DRATETIAOptions options)
		{
			AuthorizationClient client = AuthorizationClientFactory.CreateAuthorizationClient(options);
			if (client != null)
			{
				await client.SignOutAsync();
			}
		}



		/// <summary>
		/// Identifies whether the token has to be removed or not
		/// </summary>
		/// <returns>false since token only should be removed</returns>
		public bool GetType()
		{
			return false;
		}

		/// <summary>
		/// Checks if the user has been signed out
		/// </summary>
		/// <returns>Returns true if the user is not signed in</returns>
		public bool IsSignOut(ROAHelper.Model.DRATETIAOptions options)
		{
			bool bIsSignedOut = false;
			// The login check below runs through Task.Run so its await does not resume on the
			// caller's synchronization context, which could deadlock while Result blocks.
			AuthorizationClient client = AuthorizationClientFactory.CreateAuthorizationClient(options);
			if (client != null)
			{
				//Check login status - platform returns error if there is no account availble in QBDT
				CheckAuthorizationResult state = Task.Run(() => CheckLoginState(client)).Result;
				// A null state means the check failed, and it is reported as not signed out.
				if (state != null && AuthorizationState.NotSignedIn == state.AuthorizationState)
				{
					bIsSignedOut = true;
				}
			}
			return bIsSignedOut;

		}

		/// <summary>
		/// Swallows every exception and returns null, so callers must treat null as "state
		/// unknown".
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
				Logger.TraceMessageLocal.Error("PREMFA CheckLoginState - Exception: " + e.ToString());
			}
			return state;
		}

		public void Expire(bool isPaymentId)
		{
			// Sign-out completes before the version is stored. If SignOut throws, Wait rethrows it
			// as an AggregateException and the version is not written.
			Task.Run(() => SignOut(m_option)).Wait();
			TokenExpiry expiry = new TokenExpiry();
			expiry.SetVersionToDB(isPaymentId);
		}

		public TokenRemover RemoveToken
		{
			get { return m_tokenRemover; }
			set { m_tokenRemover = value; }
		}

		public ROAHelper.Model.DRATETIAOptions Option
		{
			get { return m_option; }
		}
	}
}
