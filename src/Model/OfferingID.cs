using ROAHelper.Utils;
using ROAHelper.Logger;

namespace ROAHelper.Model
{
	/// <summary>
	/// Enumeration for all Offering IDs.
	/// </summary>
	public enum OfferingID
    {
       
        /// <summary>
        /// Intuit SBG Quick Books Win US
        /// </summary>
        IntuitSbgQuickbooksWinUs,

        /// <summary>
        /// Intuit SBG Payments Payments Login
        /// </summary>
        IntuitSbgPaymentsPaymentslogin,
        
        /// <summary>
        /// Intuit SBG IDP Login
        /// </summary>
        IntuitSbgIDPLogin
    }  
}
