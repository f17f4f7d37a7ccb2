/*
 * A token remover whose DeleteToken reports success and does nothing else.
 */
namespace ROAHelper.Utils
{
	public sealed class QbdtTokenRemover : TokenRemover
	{
		public bool DeleteToken()
		{
			return true;
		}
	}
}
