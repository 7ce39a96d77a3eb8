using System;
using System.Net;

namespace Cloud.Api.Rest
{
	/// <summary>
	/// Result handed to every callback: holds data on success or a WebException on failure.
	/// </summary>
	public class RestResult<TObjectType>
	{
        private string _friendlyErrorMessage;
		/// <summary>
        /// Object with data returned by the RestApi;
		/// </summary>
		public TObjectType DataObject { get; set; }

		/// <summary>
		/// Friendly error message returned by the RestApi;
		/// </summary>
        public string FriendlyErrorMessage
		{
			get { return _friendlyErrorMessage; }
			set { _friendlyErrorMessage = value; }
		}

        /// <summary>
        /// Set to true if the caller handles the error. This prevents the firing of the error event.
        /// </summary>
        public bool IsErrorHandled { get; set; }

		/// <summary>
		/// Technical error message returned by the RestApi
		/// </summary>
		public WebException Exception { get; set; }

		/// <summary>
		/// True when the call failed; a failure other than a WebException comes wrapped in one.
		/// </summary>
		public bool IsException
		{
			get { return !(Exception == null); }
		}
	}
}
