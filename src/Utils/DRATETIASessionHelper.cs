/*
 * Bundles an OAuth session, its credentials and a request token as public fields.
 */
using DevDefined.OAuth.Consumer;
using DevDefined.OAuth.Framework;
using ROAHelper.Model;

namespace ROAHelper.Utils
{
	public class DRATETIASessionHelper
	{
		public OAuthSession Session;
		public ROAHelper.Model.OAuthCredentials Credentials;
		public IToken RequestToken;
	}
}
