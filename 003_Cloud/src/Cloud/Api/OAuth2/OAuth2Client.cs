/*
 * Wraps an OAuth2 authentication Process behind events. A subclass fills Settings, then Initialize
 * creates the Process and subscribes to it; Authenticate and both Authorize overloads need that
 * Process to exist. Tokens come in as a refresh token, as a given authorization code, or as a code
 * captured from a modal browser form. Logs, authentication results, network activity and REST
 * failures leave through events raised by protected virtual helpers that subclasses call.
 */
using System;
using System.Net;
using Cloud.Api.Rest;
using Cloud.General;
using Cloud.Api.OAuth2.Authentication;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Windows.Forms;

namespace Cloud.Api.OAuth2
{
    public class  OAuth2Client
    {
        /// <summary>
        /// Shared redirect URI that subclasses pass into their server authentication settings when
        /// they build Settings.
        /// </summary>
        protected const string redirectUri = "https://www.oauth-redirect.example/webapi/oauth2";

        protected Process Process { get; set; }
        protected Settings Settings { get; set; }
        protected IRestRequestBuilder RestRequestBuilder { get; set; }

	    public event EventHandler<LogEventArgs> OnLog;
	    public event EventHandler<AuthenticatedEventArgs> Authenticated;
	    public event EventHandler AuthenticationFailed;

        public event EventHandler NetworkTrafficStarted;
        public event EventHandler NetworkTrafficStopped;
        public event EventHandler<RestErrorEventArgs> ErrorOccured;

        /// <summary>
        /// True once Initialize has assigned Process; it says nothing about whether authentication
        /// succeeded, which HasAuthenticated reports.
        /// </summary>
        public bool HasInitialized
        {
            get
            {
                if (this.Process == null)
                    return false;
                return true;
            }
        }

        public bool HasAuthenticated
        {
            get
            {
                return (this.Process != null && this.Process.HasAuthenticated);
            }
        }

        /// <summary>
        /// Settings must already be assigned, as the subclass constructor in this document does, or
        /// this throws. Calling it again builds a fresh Process and subscribes to that one.
        /// </summary>
        public void Initialize()
        {
            this.FireLog(LogLevel.Info, "Initialize OAuth2Client");

            if (Settings==null)
                throw new System.ArgumentNullException("Settings for OAuth2Client required.");
            
            Process = new Process(this.Settings);
            // The process reports a failure as Authenticated with null args: it is forwarded as
            // Authenticated and also raises AuthenticationFailed.
            Process.Authenticated += OnProcessAuthenticatedEvent;
            Process.Authenticated += OnProcessAuthenticationFailedEvent;
        }

        /// <summary>
        /// Authenticates by handing the given refresh token to the authentication process.
        /// </summary>
        public void Authenticate(string RefreshToken)
        {
            // Needs Initialize first, since Process is dereferenced; a null or empty token throws
            // instead of being passed on.
            if (!string.IsNullOrEmpty(RefreshToken))
            {
				this.FireLog(LogLevel.Info, "Authenticate using RefreshToken");
				this.Process.RefreshToken = RefreshToken;
            }
            else
                throw new ArgumentNullException("RefreshToken", "Refreshtoken is required. Please Authorize first to obtain a RefreshToken");
        }

        /// <summary>
        /// Shows the authentication page in a web-form and authorizes the retrieved authorizationcode.
        /// </summary>
        public void Authorize()
        {
			this.FireLog(LogLevel.Info, "Authorize application for AuthorizationCode");
            OAuth2AuthorizationForm form = new OAuth2AuthorizationForm();
			string url = Process.AuthenticationUri;

			this.FireLog(LogLevel.Debug, "Navigate form to Url " + url);
            form.Navigate(Process.AuthenticationUri);
            // ShowDialog blocks until the form closes; the code is read afterwards and only when
            // the form reports OK, so a cancelled dialog leaves Process untouched.
            form.ShowDialog();
			this.FireLog(LogLevel.Debug, "DialogResult=" + form.DialogResult);

            if (form.DialogResult == DialogResult.OK)
            {
                this.FireLog(LogLevel.Info, "Use AuthorizationCode to access data");
                this.FireLog(LogLevel.Trace, "AuthorizationCode received");
                Process.AuthorizationCode = form.Code;
            }
            form.Dispose();
        }

        /// <summary>
        /// Authorizes using GetAccessToken/GetAccessCode interface by using an Authorizationcode
        /// </summary>
        /// <param name="AuthorizationCode"></param>
		public void Authorize(string AuthorizationCode)
		{
			this.FireLog(LogLevel.Info, "Authorize application using AuthorizationCode");
			// A null or empty code is skipped without an error here, unlike Authenticate, which
			// throws.
			if (!String.IsNullOrEmpty(AuthorizationCode))
			{
				Process.AuthorizationCode = AuthorizationCode;
			}
		}

        private void OnProcessAuthenticatedEvent(object sender, AuthenticatedEventArgs e)
        {
            this.FireAuthenticatedEvent(e);
        }

        private void OnProcessAuthenticationFailedEvent(object sender, EventArgs e)
        {
            // A null args value is the failure signal, so a success with non-null args reaches
            // callers only through the other handler.
            if (e == null)
                this.FireAuthenticationFailedEvent();
        }

		protected virtual void FireAuthenticatedEvent(AuthenticatedEventArgs args)
		{
			// Copying the delegate first means a handler removed on another thread between the
			// null check and the call cannot cause a null reference.
			var handler = Authenticated;
			if (handler != null)
				handler(this, args);
		}

		protected virtual void FireAuthenticationFailedEvent()
		{
			var handler = AuthenticationFailed;
			if (handler != null)
                handler(this, EventArgs.Empty);
		}

	    protected virtual void FireLog(LogLevel level, string message)
	    {
		    var handler = OnLog;
		    if (handler != null)
		    {
			    LogEventArgs e = new LogEventArgs(level, message);
			    handler(this, e);
		    }
	    }

        protected virtual void FireNetworkTrafficStartedEvent()
        {
            var handler = NetworkTrafficStarted;
            if (handler!=null)
                handler(this, EventArgs.Empty);
        }

        protected virtual void FireNetworkTrafficStoppedEvent()
        {
            var handler = NetworkTrafficStopped;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        /// <summary>
        /// Builds an error RestResult, lets the caller's callback see it first, and raises
        /// ErrorOccured only if the callback leaves IsErrorHandled false. Example: a ConnectFailure
        /// whose callback ignores it raises ErrorOccured with the message Cannot connect to host;
        /// any other status carries an empty friendly message.
        /// </summary>
        protected virtual void OnErrorOccured<T>(Action<RestResult<T>> responseAction, WebException exception)
        {
            RestResult<T> rr = new RestResult<T>()
            {
                Exception = exception  
            };
			bool errorHandled = false;
           
            switch (exception.Status)
            {
                case WebExceptionStatus.ConnectFailure:
                    rr.FriendlyErrorMessage = "Cannot connect to host";
                    break;

                default:
                    rr.FriendlyErrorMessage = String.Empty;
                    break;
            }

            // If the callback throws, the exception is dropped and errorHandled stays false, so
            // ErrorOccured is still raised.
            try
            {
                responseAction.Invoke(rr); // call application with restresult
                errorHandled = rr.IsErrorHandled;
            }
            catch (Exception ex)
		    {
		    }
            if (!errorHandled)
            {
                var handler = ErrorOccured;
                if (handler != null)
                    handler(this, new RestErrorEventArgs(rr.Exception, rr.FriendlyErrorMessage));
            }
        }
    }
}
