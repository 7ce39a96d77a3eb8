/*
 * Keeps one OAuth2 token set for a client and hands its access token to callers through callbacks.
 * GetAccessCode serves a valid token at once, starts a refresh when the held token has expired,
 * and otherwise queues the callback; while a request is in flight, further callbacks also queue.
 * Setting AuthorizationCode posts the code to the token endpoint. Both that exchange and the
 * refresh run asynchronously and end by raising Authenticated. The instance subscribes to that
 * event itself and, on success, drains the queue under _sync; on failure the event carries null
 * args and the queue is left as it is.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using Cloud.Api.OAuth2.Authentication;

namespace Cloud.Api.OAuth2.Authentication
{
    /// <summary>
    /// Process for Authentication.
    /// This includes Authorization Codes, Refresh Tokens, Access Tokens
    /// </summary>
    public class Process
    {
        public string ApprovalEndPoint { get; private set; }
        public string AuthEndPoint { get; private set; }

        public string BaseUri { get; set; }
        public string ClientId { get; private set; }
        public string ClientSecret { get; private set; }

        /// <summary>
        /// Guards _isAuthenticating, the callback queue and the token reads in GetAccessCode,
        /// TokenExpiresAt, Logout and the Authenticated handler.
        /// </summary>
        private readonly object _sync = new object();

        /// <summary>
        /// Callbacks waiting for a token. GetAccessCode fills it, and it is emptied in arrival
        /// order only after a successful Authenticated event.
        /// </summary>
        private readonly Queue<Action<string>> _queuedRequests = new Queue<Action<string>>();

        public string RedirectUri { get; set; }
        public string Scope { get; private set; }
        public string TokenEndPoint { get; private set; }
        /// <summary>
        /// Set from the moment GetAccessCode starts waiting or refreshing until the next
        /// Authenticated event, whether that event reports success or failure. While it is set, new
        /// callbacks are queued instead of starting another request.
        /// </summary>
        private bool _isAuthenticating;

        /// <summary>
        /// Construct a new instance of the Authentication Process
        /// </summary>
        /// <param name="settings">Access Settings</param>
        public Process(Settings settings)
        {
            BaseUri = settings.Server.BaseUri;
            RedirectUri = settings.Server.RedirectUri;
            ApprovalEndPoint = settings.Server.ApprovalEndPoint;
            TokenEndPoint = settings.Server.TokenEndPoint;
            AuthEndPoint = settings.Server.AuthenticationEndPoint;

            ClientId = settings.Client.ClientId;
            ClientSecret = settings.Client.Secret;
            Scope = settings.Client.Scope;

            // The instance listens to its own event, so every completed exchange or refresh
            // releases the queued callbacks, whichever caller started it.
            Authenticated += (_authenticationProcessOnAuthenticated);
        }

        /// <summary>
        /// Retrieves the Access Code and fires a callback when it has authenticated
        /// </summary>
        /// <param name="callback"><see cref="Action" /> to handle the Response after the Access Code has been acquired (success/error)</param>
        public void GetAccessCode(Action<String> Callback)
        {
            lock (_sync)
            {
                if (_isAuthenticating)
                {
                    // A refresh or code exchange is already pending, so the callback waits for its
                    // outcome instead of starting a second request.
                    _queuedRequests.Enqueue(Callback);
                    return;
                }

                if (HasAuthenticated)
                {
                    if (AuthenticationResult.IsExpired == false)
                    {
                        // The callback runs synchronously on the caller's thread while _sync is
                        // still held.
                        Callback.Invoke(AuthenticationResult.access_token);
                        return;
                    }

                    // The token has expired. The refresh is marked as pending before it starts, so
                    // concurrent callers queue behind it; its response raises Authenticated and
                    // drains the queue.
                    _isAuthenticating = true;
                    _queuedRequests.Enqueue(Callback);
                    RefreshAuthenticationToken(_authenticationResult.refresh_token);
                    return;
                }

                // No token is held yet, and nothing is requested here. The callback waits until a
                // code arrives through AuthorizationCode or ExchangeAuthorizationCodeForTokens, or
                // a refresh token arrives through RefreshToken.
                _isAuthenticating = true;
                _queuedRequests.Enqueue(Callback);
            }
        }

        private void _authenticationProcessOnAuthenticated(object sender, EventArgs e)
        {
            lock (_sync)
            {
                // This is cleared on failure too, so the next GetAccessCode call is not left
                // queuing behind a request that has already finished.
                _isAuthenticating = false;
                // On failure (null args) the queued callbacks stay queued and are not invoked, not
                // even with a still held expired token; they are served by the next successful
                // authentication.
                if (e == null || AuthenticationResult == null)
                    return;

                // Every queued callback receives the same access token, in the order the callbacks
                // were queued, and all of them run while _sync is held.
                while (_queuedRequests.Count > 0)
                    _queuedRequests.Dequeue().Invoke(AuthenticationResult.access_token);
            }
        }

        public string AuthenticationUri
        {
            get
            {
                var ar = new Dictionary<string, string>()
                       {
                           { "client_id" , ClientId  },
                           { "redirect_uri", RedirectUri },
                           { "scope", Scope },
                           { "response_type", "code" }
                       };
                // The result is BaseUri, then AuthEndPoint, then '?' and the escaped query. For
                // example, a scope of "a b(c)" is written as a%20b%28c%29.
                return String.Format("{0}{1}?{2}", BaseUri, AuthEndPoint, MessagingUtils.CreateQueryString(ar));
            }
        }

        private AuthenticationResult _authenticationResult;
        private string _code;

        /// <summary>
        /// Raised with null args when a code exchange or refresh fails or when an empty code is
        /// supplied. Raised with non-null args after a new token set has been stored.
        /// </summary>
        public event EventHandler<AuthenticatedEventArgs> Authenticated;

        public AuthenticationResult AuthenticationResult
        {
            get
            {
                return this._authenticationResult;
            }
            private set
            {
                _authenticationResult = value;
            }
        }

        public string AuthorizationCode
        {
            get
            {
                return _code;
            }
            set
            {
                // A percent-encoded code is decoded once. A null code becomes an empty string,
                // which the exchange then reports as a failure.
                _code = Uri.UnescapeDataString(value ?? String.Empty);
                // Setting the property starts the token exchange immediately, after the decoded
                // code has been stored.
                ExchangeAuthorizationCodeForTokens(AuthorizationCode);
            }
        }

        public DateTime TokenExpiresAt
        {
            get
            {
                lock (_sync)
                {
                    if (HasAuthenticated)
                    {
                        return AuthenticationResult.ExpiresAt;
                    }
                }
                // DateTime.MinValue stands for "no token held" and compares earlier than any real
                // expiry.
                return DateTime.MinValue;
            }
        }

        /// -------------------- METHODS ---------------

        public void ExchangeAuthorizationCodeForTokens(string AuthorizationCode)
        {
            if (String.IsNullOrEmpty(AuthorizationCode))
            {
                // An empty code raises the failure event synchronously. This clears
                // _isAuthenticating but leaves queued callbacks waiting.
                OnAuthenticated(null);
            }
            else
            {
                // GetAccessToken is the success continuation: it stores the result and raises
                // Authenticated.
                ExchangeCodeForToken(AuthorizationCode, GetAccessToken, TokenEndPoint, ClientId, ClientSecret);
            }
        }

        public void Logout()
        {
            lock (_sync)
            {
                Revoke();
                AuthenticationResult = null;
            }
        }

        protected virtual void OnAuthenticated(AuthenticatedEventArgs args)
        {
            // The delegate is copied first, so a handler removed on another thread between the
            // null check and the call cannot cause a null invocation.
            var handler = Authenticated;
            if (handler != null)
                handler(this, args);
        }

        public void Revoke()
        {
            _authenticationResult = null;
        }

        public bool HasAuthenticated
        {
            // A result whose access_token is null or empty counts as not authenticated, so
            // GetAccessCode waits instead of passing out an empty token.
            get { return _authenticationResult != null && String.IsNullOrEmpty(_authenticationResult.access_token) == false; }
        }

        private void ExchangeCodeForToken(string code, Action<AuthenticationResult> responseAction, string tokenEndpoint, string clientId, string secret)
        {
            // Form fields for the authorization_code grant. CreateQueryString escapes each key and
            // value per RFC 3986 and joins the pairs with '&'.
            var args = new Dictionary<string, string>();
            args.Add("code", code);
            args.Add("client_id", clientId);
            args.Add("client_secret", secret);
            args.Add("redirect_uri", RedirectUri);
            args.Add("grant_type", "authorization_code");
            var content = MessagingUtils.CreateQueryString(args);

            // The token URL is BaseUri and the endpoint path concatenated as they are, so one of
            // them must supply the separating slash.
            var request = (HttpWebRequest)WebRequest.Create(BaseUri + tokenEndpoint);
            request.Method = "POST";
            request.ContentType = "application/x-www-form-urlencoded";

            // The request is passed as async state, and each callback recovers it from AsyncState.
            request.BeginGetRequestStream(a =>
            {
                // after the request postdata is assicated with the request object prepare for sending
                var req = a.AsyncState as HttpWebRequest;
                // The body is plain ASCII after percent-escaping, so its UTF-8 bytes match its
                // characters one for one.
                byte[] postBytes = new UTF8Encoding(false).GetBytes(content);

                // get the request stream and write the post data into it
                try
                {
                    using (Stream requestStream = req.EndGetRequestStream(a))
                    {
                        requestStream.Write(postBytes, 0, postBytes.Length);
                    }
                }
                catch (WebException)
                {
                    // If the body cannot be written, the attempt ends as a failed authentication,
                    // which clears the pending flag.
                    OnAuthenticated(null);
                    return;
                }

                // asynchronously get a response
                req.BeginGetResponse(
                    b =>
                    {
                        try
                        {
                            var response = req.EndGetResponse(b) as HttpWebResponse;
                            var str = response.GetResponseStream();
                            var sr = new StreamReader(str);
                            var data = sr.ReadToEnd();
                            response.Close();
                            // Json.NET maps the response body onto AuthenticationResult; the
                            // continuation then stores the result and raises Authenticated.
                            var result = Newtonsoft.Json.JsonConvert.DeserializeObject<AuthenticationResult>(data);
                            responseAction(result);
                        }
                        catch (WebException ex)
                        {
                            // An error body is read and discarded; the event is raised with null
                            // args, as for a failed refresh.
                            if (ex.Response != null)
                            {
                                var str = ex.Response.GetResponseStream();
                                var sr = new StreamReader(str);
                                sr.ReadToEnd();
                                ex.Response.Close();
                            }
                            OnAuthenticated(null);
                        }
                    }, request);
            },
            request);
        }


        private void GetAccessToken(AuthenticationResult Response)
        {
            // Replaces any earlier token set as a whole. The event args then carry the new refresh
            // token.
            _authenticationResult = Response;
            OnAuthenticated(new AuthenticatedEventArgs(RefreshToken));
        }

        public string RefreshToken
        {
            get
            {
                // Dereferences _authenticationResult without a null check, so read it only while a
                // result is held.
                return _authenticationResult.refresh_token;
            }
            set
            {
                // Assigning starts a refresh with the given token. Nothing is stored until the
                // response arrives.
                RefreshAuthenticationToken(value);
            }
        }

        private void RefreshAuthenticationToken(string refreshToken)
        {
            var request = (HttpWebRequest)WebRequest.Create(BaseUri + TokenEndPoint);
            request.Method = "POST";
            request.ContentType = "application/x-www-form-urlencoded";

            request.BeginGetRequestStream(ar =>
            {
                // after the request postdata is assicated with the request object prepare for sending
                var req = ar.AsyncState as HttpWebRequest;
                // Form fields for the refresh_token grant. Unlike the code exchange, no
                // redirect_uri is sent, and the body is built inside the stream callback.
                var args = new Dictionary<string, string>();
                args.Add("refresh_token", refreshToken);
                args.Add("client_id", ClientId);
                args.Add("client_secret", ClientSecret);
                args.Add("grant_type", "refresh_token");
                var content = MessagingUtils.CreateQueryString(args);
                byte[] postBytes = System.Text.Encoding.UTF8.GetBytes(content);

                // get the request stream and write the post data into it
                try
                {
                    using (Stream requestStream = req.EndGetRequestStream(ar))
                    {
                        requestStream.Write(postBytes, 0, postBytes.Length);
                    }
                }
                catch (WebException)
                {
                    OnAuthenticated(null);
                    return;
                }
                // asynchronously get a response
                req.BeginGetResponse(
                    ab =>
                    {
                        try
                        {
                            var response = req.EndGetResponse(ab) as HttpWebResponse;
                            var str = response.GetResponseStream();
                            var sr = new StreamReader(str);
                            var data = sr.ReadToEnd();
                            response.Close();
                            // The new result replaces the old one; an answer without a refresh
                            // token keeps the one just used.
                            var result = Newtonsoft.Json.JsonConvert.DeserializeObject<AuthenticationResult>(data);
                            if (String.IsNullOrEmpty(result.refresh_token))
                                result.refresh_token = refreshToken;
                            _authenticationResult = result;
                        }
                        catch (WebException ex)
                        {
                            if (ex.Response != null)
                            {
                                var str = ex.Response.GetResponseStream();
                                var sr = new StreamReader(str);
                                sr.ReadToEnd();
                                ex.Response.Close();
                            }
                            OnAuthenticated(null);
                            return;
                        }
                        
                        // Reached only after a successful parse, so RefreshToken reads the refresh
                        // token of the result just stored.
                        OnAuthenticated(new AuthenticatedEventArgs(RefreshToken));

                    }, req);
            },
            request);
        }
    }
}
