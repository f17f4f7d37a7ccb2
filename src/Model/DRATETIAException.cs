/*
 * Carries a DRATETIA failure code, optional prefix text and the HTTP status of a failed web
 * request, and turns the code into a message for the user. UserMessage puts ErrorMessage in front
 * of a fixed text chosen by the code. Most texts end by asking whether to retry, and
 * ErrorTokenUnauthorized asks whether to log in again.
 */
using System;
using System.Linq;
using System.Net;

namespace ROAHelper.Model
{
    public class DRATETIAException : Exception
    {
        /// <summary>
        /// Joined to every UserMessage text with no separator, so any spacing or line break must be
        /// part of this value; the empty default leaves only the fixed text.
        /// </summary>
        public string ErrorMessage = string.Empty;
        /// <summary>
        /// Selects the UserMessage text; any value without its own case gets the general server
        /// communication text.
        /// </summary>
        public DRATETIAStatusCode DRATETIAExceptionCode;
        public HttpStatusCode WebResponseCode; //Status code received from the web webrequest, if any

        public string UserMessage
        {
            get
            {
                switch (DRATETIAExceptionCode)
                {
                    case DRATETIAStatusCode.ErrorCreatingWPFWindow:
                        // This is the only text that does not end in a question, so it reads as a
                        // notice rather than a retry prompt.
                        return ErrorMessage + "Failure creating DRATETIA widget window. Please retry.";
                    case DRATETIAStatusCode.ErrorNoConnectivity:
                        return ErrorMessage + "Internet connection not detected. \nPlease establish a connection.\nDo you want to retry?";
                    case DRATETIAStatusCode.ErrorGettingConsumerDetails:
                        return ErrorMessage + "Failure getting consumer key and secrete. \nDo you want to retry.";
                    case DRATETIAStatusCode.ErrorGettingUserSession:
                        return ErrorMessage + "Failure getting user session token. \nDo you want to retry.";
                    case DRATETIAStatusCode.ErrorCreatingAuthorizationURL:
                        return ErrorMessage + "Failure creating authorization URL. \nDo you want to retry.";
                    case DRATETIAStatusCode.ErrorExtractVerifierAndAccessToken:
                        return ErrorMessage + "Failure extracting verifier and access tokens. \nDo you want to retry.";
                    case DRATETIAStatusCode.ErrorInCallback:
                        return ErrorMessage + "Failure calling consumer callback. \nDo you want to retry.";
                    case DRATETIAStatusCode.ErrorJavaScriptSerializer:
                        return ErrorMessage + "Failure creating JS serializer. \nDo you want to retry.";
                    case DRATETIAStatusCode.ErrorTokenUnauthorized:
                        return ErrorMessage + "Request is unauthorized. \nDo you want to login again.";
                    case DRATETIAStatusCode.ErrorServiceUnavailable:
                        return ErrorMessage + "Service is temporarily unavailable. \nDo you want to retry.";
                    case DRATETIAStatusCode.ErrorWebException:
                        return ErrorMessage + "An exception occured while communicating to service. \nDo you want to retry.";
                    case DRATETIAStatusCode.ErrorServiceNameUnResolved:
                        return ErrorMessage + "Service name can't be resolved. \nDo you want to retry.";
                    default:
                        return ErrorMessage + "General error in server communicaiton.\nDo you want to retry.";
                }
            }
        }
    }
}
