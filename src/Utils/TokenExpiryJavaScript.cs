/*
 * Declares a token-expiry handler contract that holds options and a TokenRemover, plus an enum of
 * expiry kinds.
 */
using ROAHelper.Logger;
using ROAHelper.Model;

namespace ROAHelper.Utils
{
    public interface ExpireTokenType    
    {
         void Expire(bool isPaymentId);

         bool GetType();

         bool IsSignOut(DRATETIAOptions options);

         TokenRemover RemoveToken { get; set; }

        DRATETIAOptions Option { get; }
    }

    /// <summary>
    /// Numbering starts at one, so a default zero value matches no member.
    /// </summary>
    enum ExpiryType
    {
        SOFT=1,
        HARD=2,
        OTHER=3
    }
}
