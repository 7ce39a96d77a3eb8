/*
 * Builds Exact Online REST URLs by appending path segments, each followed by a slash, to a base
 * URI that is checked at construction. BuildScalarUrl adds api and v1, then the optional id and
 * extra segment, then the type argument's name, and finally any raw query strings.
 */
using Cloud.Api.OAuth2.Authentication;
using Cloud.Api.Rest;
using System;
using System.Linq;
using System.Text;

namespace Cloud.Crm.ExactOnline
{
    public class ExactOnlineRestRequestBuilder : IRestRequestBuilder
    {
        private const string _apiFormat = "{0}/";
        private const string _apiPath = "api";
        private const string _versionPath = "v1";

        private readonly string _baseUri;

        /// <summary>
        /// Throws for null or for any string that is not a well-formed absolute URI; a base URI
        /// that ends in a slash yields a double slash in every URL.
        /// </summary>
        public ExactOnlineRestRequestBuilder(string BaseUri)
        {
            if (BaseUri == null) throw new ArgumentNullException("BaseUri");
            if (System.Uri.IsWellFormedUriString(BaseUri, UriKind.Absolute) == false) throw new ArgumentException("BaseUri is not a valid url", "BaseUri");

            _baseUri = BaseUri;
        }


        /// <summary>
        /// Returns base/api/v1/current/me/ with lowercase segments, unlike the Current segment the
        /// client passes to BuildScalarUrl.
        /// </summary>
        public string CurrentDivisionUrl()
        {
            StringBuilder sb = new StringBuilder();

            if (!String.IsNullOrEmpty(_baseUri))
            {
                sb.Append(String.Format(_apiFormat, _baseUri));
            }

            sb.Append(String.Format(_apiFormat, _apiPath));
            sb.Append(String.Format(_apiFormat, _versionPath));
            sb.Append(String.Format(_apiFormat, "current"));
            sb.Append(String.Format(_apiFormat, "me"));
            
            return sb.ToString();
        }

        public string BuildScalarUrl<T>(string id, string extraUrisegment, params string[] queryStrings)
        {
            StringBuilder sb = new StringBuilder();

            if (!String.IsNullOrEmpty(_baseUri))
            {
                sb.Append(String.Format(_apiFormat,_baseUri));
            }

            sb.Append(String.Format(_apiFormat, _apiPath));
            sb.Append(String.Format(_apiFormat, _versionPath));

            if (!String.IsNullOrEmpty(id))
            {
                sb.Append(String.Format(_apiFormat, id));
            }

            if (!String.IsNullOrEmpty(extraUrisegment))
            {
                sb.Append(String.Format(_apiFormat, extraUrisegment));
            }


            // Only the simple type name is used, so a nested type such as Me.Data yields just
            // Data.
            string objectType = typeof(T).Name;
            
            sb.Append(String.Format(_apiFormat, objectType));

            // Query strings are appended unencoded, each followed by &; for example, $top=5 for
            // Account gives base/api/v1/Account/?$top=5&, and a null array makes Count() throw
            // ArgumentNullException.
            if (queryStrings.Count() > 0)
            {
                sb.Append("?");

                foreach (var query in queryStrings)
                {
                    sb.Append(query + "&");
                }
            }

            return sb.ToString();
        }

    }
}
