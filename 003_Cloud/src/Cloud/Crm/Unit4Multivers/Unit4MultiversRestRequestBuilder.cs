/*
 * Builds REST URLs from the API base, an optional administration, the type name of T, an optional
 * extra segment and an optional id, each followed by a slash. The constructor rejects a null or
 * non-absolute base.
 */
using System;
using System.Linq;
using System.Text;
using Cloud.Api.Rest;

namespace Cloud.Crm.Unit4Multivers
{
	public class Unit4MultiversRestRequestBuilder : IRestRequestBuilder
	{
		private const string _apiFormat = "{0}/";
		private readonly string _baseUri;
		private string _administration;

		public Unit4MultiversRestRequestBuilder(string ApiUri)
		{
			if (ApiUri == null)
			{
				throw new ArgumentNullException("ApiUri");
			}

			if (!Uri.IsWellFormedUriString(ApiUri, UriKind.Absolute))
			{
				throw new ArgumentException("ApiUri is not a valid url", "ApiUri");
			}

			_baseUri = ApiUri;
			_administration = Division;
		}

		public string Division
		{
			get { return _administration; }
			set { _administration = value; }
		}

		/// <summary>
		/// Example: base B, Division 7, T Customer, no extra segment, id 42 gives B/7/Customer/42/.
		/// For UserNVL, AdministrationNVL, License or UserInfo, matched case-insensitively, the
		/// administration segment is left out; with no Division set it is always left out.
		/// </summary>
		public string BuildScalarUrl<T>(string id, string extraUrisegment = null, params string[] queryStrings)
		{
			var sb = new StringBuilder();

			if (!string.IsNullOrEmpty(_baseUri))
				sb.Append(string.Format(_apiFormat, _baseUri));

			var BO = typeof(T).Name;
			
			if (!string.IsNullOrEmpty(_administration))
			{
				if((!new[]{"UserNVL", "AdministrationNVL","License", "UserInfo"}.Any(AdministrationIndependentObject => AdministrationIndependentObject.Equals(BO, StringComparison.OrdinalIgnoreCase))) && !string.IsNullOrEmpty(_administration))
				{
					sb.Append(string.Format(_apiFormat, _administration));
				}
			}

			sb.Append(string.Format(_apiFormat, BO));
			
			if (!string.IsNullOrEmpty(extraUrisegment))
				sb.Append(string.Format(_apiFormat, extraUrisegment));

			if (!string.IsNullOrEmpty(id))
				sb.Append(string.Format(_apiFormat, id));

			return sb.ToString();
		}
	}
}
