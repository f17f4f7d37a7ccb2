/*
 * Static helpers that check HTTP responses and parse query strings. The validation methods throw
 * NetworkException, built through its factory methods, when Content-Length disagrees with the body
 * size. They also throw when Content-Type is missing or is not JSON with a UTF-8 or absent
 * charset. Both a raw header collection and an HttpResponseMessage form are offered. Query parsing
 * splits on '&' and '=' into a NameValueCollection.
 */
using System;
using System.Collections.Specialized;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace ROAHelper
{
    public class HttpUtilities
    {
        /// <summary>
        /// Perform validations of the RESTful HTTP response content-header and content.
        /// </summary>
        /// <param name="headers">The HTTP response headers.</param>
        /// <param name="content">The HTTP response content.</param>
        /// <exception cref="NetworkException">If the HTTP response content outright fails validation.</exception>
        public static void ValidateResponseContent(System.Collections.Specialized.NameValueCollection headers, byte[] content)
        {
            // A missing or empty header skips the length check entirely; a non-numeric value is
            // wrapped in NetworkException.
            string AdvertisedContentLengthHeaderValue = headers["Content-Length"];
            long? advertisedContentLength = null;

            try
            {
                if (!string.IsNullOrEmpty(AdvertisedContentLengthHeaderValue))
                {
                    advertisedContentLength = Int64.Parse(AdvertisedContentLengthHeaderValue, CultureInfo.InvariantCulture);
                }
            }
            catch (Exception e)
            {
                throw new NetworkException("Unable to parse 'Content-Length' response header.", e);
            }

            // Null content passes whatever the header says.
            if (content != null)
            {
                if (advertisedContentLength.HasValue)
                {
                    // Example: header "10" with an 8-byte body throws a mismatch naming 10 and 8.
                    if (advertisedContentLength != content.Length)
                    {
                        throw NetworkException.CreateContentLengthMismatchException(advertisedContentLength.Value, content.Length);
                    }
                }
            }
        }

        /// <summary>
        /// Parses a Uri query string into a namevalue collection.
        /// </summary>
        /// <param name="uri">The Uri containing the the querystring to parse.</param>
        /// <returns>A namevalue collection comparable to the query string parameters.</returns>
        public static NameValueCollection ParseQueryString(Uri uri)
        {
            // uri.Query keeps its leading '?', which the key trimming below removes.
            return ParseQueryString(uri.Query);
        }

        /// <summary>
        /// Parses a query string into a namevalue collection.
        /// </summary>
        /// <param name="query">The querystring to parse.</param>
        /// <returns>A namevalue collection comparable to the query string parameters.</returns>
        public static NameValueCollection ParseQueryString(string query)
        {
            NameValueCollection namevalueCollection = new NameValueCollection();

            // Example: "?a=1&b=x+y%21" gives a="1" and b="x y!". Segments without '=' are dropped,
            // and for "a=b=c" only "b" is kept as the value. Repeated keys are all added, so the
            // collection holds several values for that key.
            foreach (var pairString in query.Split('&'))
            {
                var pair = pairString.Split('=');
                if (pair.Length >= 2)
                {
                    // Trimming strips the '?' left on the first key and stray spaces; keys are not
                    // unescaped.
                    String key = pair[0].Trim(new char[] { '?', ' ' });
                    String value = pair[1].Trim();

                    // this helps us unscramble foo=This+is+an+argument%21
                    value = Uri.UnescapeDataString(value.Replace('+', ' '));

                    namevalueCollection.Add(key, value);
                }
            }

            return namevalueCollection;
        }

        public static void ValidateResponseContentTypeIsJsonUtf8(WebHeaderCollection headers)
        {
            // This text only appears in the error message; the actual test is the looser
            // IsContentTypeJsonUtf8.
            string expected = "application/json;charset=UTF-8";
            string contentType = headers["Content-Type"];

            if (contentType == null)
            {
                throw NetworkException.CreateMissingContentTypeException();
            }
            else if (!IsContentTypeJsonUtf8(contentType))
            {
                throw NetworkException.CreateUnexpectedContentTypeException(expected, contentType);
            }

            return;
        }

        public static void ValidateResponseContentTypeIsJsonUtf8(HttpResponseMessage httpResponseMessage)
        {
            string expected = "application/json;charset=UTF-8";
            // The null-conditional gives null when the response carries no Content-Type header,
            // which maps to the missing-type exception.
            string contentType = httpResponseMessage.Content.Headers.ContentType?.ToString();

            if (contentType == null)
            {
                throw NetworkException.CreateMissingContentTypeException();
            }
            else if (!IsContentTypeJsonUtf8(contentType))
            {
                throw NetworkException.CreateUnexpectedContentTypeException(expected, contentType);
            }

            return;
        }

        public static bool IsContentTypeJsonUtf8(string contentType)
        {
            if (string.IsNullOrWhiteSpace(contentType))
            { 
                return false;
            }
            // Example: "application/json; charset=utf-8" and plain "application/json" pass, while
            // "application/json; charset=iso-8859-1" and "text/json" fail.
            string contentTypeCaps = contentType.ToUpperInvariant();
            if (!contentTypeCaps.StartsWith("APPLICATION/JSON", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            if (contentTypeCaps.Contains("CHARSET"))
            {
                if (!(contentTypeCaps.Contains("UTF-8")))
                {
                    return false;
                }
            }
            return true;
        }

        public static async Task ValidateResponseContent(HttpResponseMessage httpResponseMessage)
        {
            // With no advertised length the body is not read or checked at all.
            long? advertisedContentLength = httpResponseMessage.Content.Headers.ContentLength;

            if (!advertisedContentLength.HasValue)
            {
                return;
            }

            if (httpResponseMessage.Content == null)
            {
                throw NetworkException.CreateMissingContentException();
            }

            // The whole body is buffered to compare its byte count with the header.
            byte[] content = await httpResponseMessage.Content.ReadAsByteArrayAsync();

            if (advertisedContentLength.Value != content.Length)
            {
                throw NetworkException.CreateContentLengthMismatchException(advertisedContentLength.Value, content.Length);
            }
        }
    }
}
