/*
 * Returns a new QbdtTokenRemover for every options object, whatever its offering.
 */
using ROAHelper.Model;

namespace ROAHelper.Utils
{
	public static class TokenRemoverFactory
	{
		public static TokenRemover GetTokenRemover(ROAHelper.Model.DRATETIAOptions options)
		{
			OfferingID offeringId = options.OfferingId;
			return new QbdtTokenRemover();
		}
	}
}
