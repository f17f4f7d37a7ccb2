/*
 * Exception for HTTP response checks that fail, with static factory methods that format standard
 * messages using the invariant culture so numbers read the same in every locale.
 */
using System;
using System.Globalization;
using System.Security.Permissions;
using System.Text;

namespace ROAHelper
{
    [Serializable]
    public sealed class NetworkException : Exception
    {
        internal static NetworkException CreateMissingContentTypeException()
        {
            return new NetworkException("Missing 'Content-Type'.");
        }

        internal static NetworkException CreateUnexpectedContentTypeException(string expected, string actual)
        {
            return new NetworkException(string.Format(CultureInfo.InvariantCulture, "Expected 'Content-Type' of '{0}', but received '{1}'.", expected, actual));
        }

        internal static NetworkException CreateContentLengthMismatchException(long advertisedContentLength, long actualContentLength)
        {
            // Example: advertised 10 and received 8 gives "'Content-Length' response header: '10'
            // does not match length of received content: '8'."
            return new NetworkException(string.Format(CultureInfo.InvariantCulture, "'Content-Length' response header: '{0}' does not match length of received content: '{1}'.", advertisedContentLength, actualContentLength));
        }

        internal static NetworkException CreateMissingContentException()
        {
            return new NetworkException("Missing response content received");
        }

        internal static NetworkException CreateUnexpectedContentException(byte[] actualContent)
        {
            // The bytes are decoded as UTF-8 for the message, so byte sequences that are not valid
            // UTF-8 show up as replacement characters.
            string contentStr = Encoding.UTF8.GetString(actualContent);
            return new NetworkException(string.Format(CultureInfo.InvariantCulture, "Unexpected response content received: '{0}'.", contentStr));
        }
        internal static NetworkException CreateUnexpectedContentException(byte[] actualContent, Exception exception)
        {
            string contentStr = Encoding.UTF8.GetString(actualContent);
            return new NetworkException(string.Format(CultureInfo.InvariantCulture, "Unexpected response content received: '{0}'.", contentStr), exception);
        }
        /// <summary>
        /// Public overload for content that has already been decoded to text.
        /// </summary>
        public static NetworkException CreateUnexpectedContentException(string actualContent, Exception exception)
        {
            return new NetworkException(string.Format(CultureInfo.InvariantCulture, "Unexpected response content received: '{0}'.", actualContent), exception);
        }

        public NetworkException(string message) : base(message) { }
        public NetworkException(string message, Exception innerException) : base(message, innerException) { }
    }
}
