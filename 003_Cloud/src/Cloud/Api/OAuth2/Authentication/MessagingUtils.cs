using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Cloud.Api.OAuth2.Authentication
{
    /// <summary>
    /// A simple utility class to assist on building URis.
    /// </summary>
    public static class MessagingUtils
    {
        /// <summary>
        /// These characters are not escaped by <see cref="Uri.HexEscape"/>, so they must
        /// already be escaped or this will result in an incorrect signature.
        /// </summary>
        private static readonly string[] UriRfc3986CharsToEscape = new[] { "!", "*", "'", "(", ")" };

        /// <summary>
        /// Hex characters
        /// </summary>
        private static readonly char[] HexUpperChars =
                {
                    '0', '1', '2', '3', '4', '5', '6', '7', '8', '9', 'A', 'B', 'C', 'D', 'E', 'F'
                };


        /// <summary>
        /// Escape a string according to RFC 3986
        /// </summary>
        /// <param name="value">string to escape</param>
        /// <returns>escaped string</returns>
        public static string EscapeUriDataStringRfc3986(string value)
        {
            // Start with RFC 2396 escaping by calling the .NET method to do the work.
            // This MAY sometimes exhibit RFC 3986 behavior (according to the documentation).
            // If it does, the escaping we do that follows it will be a no-op since the
            // characters we search for to replace can't possibly exist in the string.
            var escaped = new StringBuilder(Uri.EscapeDataString(value));

            // Upgrade the escaping to RFC 3986, if necessary.
            for (var i = 0; i < UriRfc3986CharsToEscape.Length; i++)
            {
                // Each character in the list is replaced by its uppercase percent form, e.g. "("
                // becomes "%28".
                escaped.Replace(UriRfc3986CharsToEscape[i], HexEscape(UriRfc3986CharsToEscape[i][0]));
            }

            // Return the fully-RFC3986-escaped string.
            return escaped.ToString();
        }

        /// <summary>
        /// Creates a string of key value pairs as a query string
        /// </summary>
        /// <param name="args">key value pairs (all values will be escaped according from RFC 3986</param>
        /// <returns>Query String (key1=value1&key2=value2)</returns>
        public static string CreateQueryString(IEnumerable<KeyValuePair<string, string>> args)
        {
            // With no pairs the result is empty; otherwise pairs are joined with '&' in the order
            // given.
            if (!args.Any())
            {
                return string.Empty;
            }

            // The capacity of ten characters per pair is only a starting size; the builder grows
            // as needed.
            var queryString = new StringBuilder(args.Count() * 10);
            foreach (var p in args)
            {
                queryString.Append(EscapeUriDataStringRfc3986(p.Key));
                queryString.Append('=');
                queryString.Append(EscapeUriDataStringRfc3986(p.Value));

                queryString.Append('&');
            }

            // Removes the '&' after the last pair, e.g. "a=1&b=2&" becomes "a=1&b=2".
            --queryString.Length;

            return queryString.ToString();
        }

        /// <summary>
        /// Hex escaping method according to spec
        /// </summary>
        /// <param name="character">character to escape</param>
        /// <returns>escaped string</returns>
        /// <exception cref="ArgumentOutOfRangeException">will be thrown if character</exception>
        public static string HexEscape(char character)
        {
            // Only characters up to 255 fit the two hex digits written below.
            if (character > 255)
            {
                throw new ArgumentOutOfRangeException("character");
            }

            char[] chArray = new char[3];
            int pos = 0;
            EscapeAsciiChar(character, chArray, ref pos);
            return new string(chArray);
        }


        internal static void EscapeAsciiChar(char ch, char[] to, ref int pos)
        {
            to[pos++] = '%';
            // The high nibble comes first, e.g. '!' (0x21) gives "%21".
            to[pos++] = HexUpperChars[(ch & '\xf0') >> 4];
            to[pos++] = HexUpperChars[ch & '\x000f'];
        }
    }
}
