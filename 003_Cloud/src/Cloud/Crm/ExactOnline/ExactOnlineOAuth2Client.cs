/*
 * Calls the Exact Online REST API over OAuth2, turning typed GET, POST, PUT and DELETE calls into
 * asynchronous HttpWebRequests whose JSON responses are deserialized into the requested type. Each
 * public method asks the request builder for a URL built from the type name, id, extra segment and
 * query strings. An Execute method then obtains an access code through Process.GetAccessCode,
 * builds a request with a Bearer header and runs it with the Begin/End callback pattern. Success
 * wraps the object in a RestResult for the caller's callback, while failures go through
 * OnErrorOccured. A traffic-started event precedes each request and a stopped event follows its
 * completion or failure.
 */
using System;
using Cloud.Api.Rest;
using Newtonsoft.Json;
using System.Net;
using System.IO;
using System.Globalization;
using Newtonsoft.Json.Converters;
using Cloud.Api.OAuth2.Authentication;
using Cloud.Api.OAuth2;
using Cloud.General;

namespace Cloud.Crm.ExactOnline
{
    /// <summary>
    /// Process, Settings, RestRequestBuilder and the Fire/OnErrorOccured helpers used below are
    /// inherited from OAuth2Client, since this class declares none of them.
    /// </summary>
    public class ExactOnlineOAuth2Client : OAuth2Client,IRestHttpClient
    {

        private const string defaultBaseUri = "https://start.exactonline.nl";
        private const string clientId = "YOUR_CLIENT_ID"; 
        private const string clientSecret = "YOUR_CLIENT_SECRET";
        private const string scope = "";
        private const string tokenEndPoint = "/api/oauth2/token";
        private const string authEndPoint = "/api/oauth2/auth";

        #region " Constructors "

        /// <summary>
        /// A null or empty baseUri falls back to the Exact Online start URI; the same URI feeds
        /// both the server settings and the request builder, whose constructor throws unless it is
        /// an absolute, well-formed URI.
        /// </summary>
        public ExactOnlineOAuth2Client(string baseUri = defaultBaseUri)
        {

            if(string.IsNullOrEmpty(baseUri))
            {
                baseUri = defaultBaseUri;
            }


            // No approval endpoint is configured, so null is passed in its place.
            ServerAuthenticationSettings ServerSettings = new ServerAuthenticationSettings(baseUri, redirectUri, tokenEndPoint, null, authEndPoint);

            ClientAuthenticationSettings ClientAuthSettings = new ClientAuthenticationSettings(clientId, scope, clientSecret);
            this.Settings = new Settings(ServerSettings, ClientAuthSettings);
            RestRequestBuilder = new ExactOnlineRestRequestBuilder(baseUri);

        }
        #endregion

        #region " Public API Methods "
        /// <summary>
        /// The type argument's name becomes the last path segment after Current; with the Me model
        /// type the URL is the base URI followed by /api/v1/Current/Me/.
        /// </summary>
        public void CurrentDivision<Me>(Action<RestResult<Me>> responseAction)
        {
            string url = RestRequestBuilder.BuildScalarUrl<Me>(null, "Current");
            ExecuteGet<Me>(url, responseAction);
        }

        #region DELETE

        /// <summary>
        /// The id is placed before the extra segment and the type name; for example, id 42 for
        /// Account gives base/api/v1/42/Account/.
        /// </summary>
        public void DELETE<TObjectType>(Action<RestResult<TObjectType>> responseAction, string id, string extraUrisegment = null, params string[] queryStrings)
        {
            string url = RestRequestBuilder.BuildScalarUrl<TObjectType>(id, extraUrisegment, queryStrings);
            ExecuteDelete<TObjectType>(url, responseAction);
        }

        /// <summary>
        /// Nothing is sent until Process.GetAccessCode supplies a token; the request is passed as
        /// async state so the callback can recover it for EndGetResponse.
        /// </summary>
        private void ExecuteDelete<TObjectType>(string url, Action<RestResult<TObjectType>> responseAction)
        {
            Process.GetAccessCode((accesscode) =>
            {
                var request = CreateRestfulJSonHttpRequest(url, accesscode, RequestType.DELETE);
                FireNetworkTrafficStartedEvent();
                request.BeginGetResponse(ar =>
                {
                    try
                    {

                        var webReq = ar.AsyncState as HttpWebRequest;
                        // EndGetResponse throws a WebException for error status codes, and the
                        // first catch forwards it unchanged.
                        using (var webresp = webReq.EndGetResponse(ar))
                        {
                            using (var sr = new StreamReader(webresp.GetResponseStream()))
                            {
                                string text = sr.ReadToEnd();
                                // Every verb parses response dates with the same
                                // IsoDateTimeConverter set to the nl-NL culture.
                                var retobj = JsonConvert.DeserializeObject<TObjectType>(text
                                       , new IsoDateTimeConverter() { Culture = new CultureInfo("nl-NL") });

                                // An exception thrown by responseAction itself is also caught
                                // below and reported through OnErrorOccured.
                                responseAction(new RestResult<TObjectType>()
                                {
                                    DataObject = retobj
                                });
                            }
                        }
                    }
                    catch (WebException webex)
                    {
                        OnErrorOccured<TObjectType>(responseAction, webex);
                    }
                    catch (Exception ex)
                    {
                        // Non-web failures such as JSON parse errors are wrapped in a WebException
                        // that keeps the original as its inner exception, so error handlers deal
                        // with one type.
                        OnErrorOccured<TObjectType>(responseAction, new WebException(ex.Message, ex));
                    }
                    finally
                    {
                        // Runs on every path, matching the started event fired before
                        // BeginGetResponse.
                        FireNetworkTrafficStoppedEvent();
                    }
                }, request);
            });
        }
        #endregion

        #region GET

        /// <summary>
        /// Lists or fetches without an id; the URL is base/api/v1/, then the optional extra
        /// segment, then TypeName/, then any query strings.
        /// </summary>
        public void GET<TObjectType>(Action<RestResult<TObjectType>> responseAction, string extraUrisegment = null, params string[] queryStrings)
        {
            string url = RestRequestBuilder.BuildScalarUrl<TObjectType>(null, extraUrisegment, queryStrings);
            ExecuteGet<TObjectType>(url, responseAction);
        }


        /// <summary>
        /// Same as the overload above, but an id segment is inserted before the extra segment.
        /// </summary>
        public void GET<TObjectType>(Action<RestResult<TObjectType>> responseAction, string id, string extraUrisegment = null, params string[] queryStrings)
        {
            string url = RestRequestBuilder.BuildScalarUrl<TObjectType>(id, extraUrisegment, queryStrings);
            ExecuteGet<TObjectType>(url, responseAction);
        }

        /// <summary>
        /// Logs the target URL at trace level before waiting for a token; being protected, derived
        /// clients can pass URLs they built themselves.
        /// </summary>
        protected void ExecuteGet<TObjectType>(string url, Action<RestResult<TObjectType>> responseAction)
        {
            FireLog(Cloud.General.LogLevel.Trace, "Exact Online Api Call to \"" + url +"\"");

            Process.GetAccessCode((accesscode) =>
            {
                var request = CreateRestfulJSonHttpRequest(url, accesscode, RequestType.GET);
                FireNetworkTrafficStartedEvent();
                request.BeginGetResponse(ar =>
                {
                    try
                    {
                        var webReq = ar.AsyncState as HttpWebRequest;
                        using (var webresp = webReq.EndGetResponse(ar))
                        {
                            using (var sr = new StreamReader(webresp.GetResponseStream()))
                            {
                                string text = sr.ReadToEnd();
                                var retobj = JsonConvert.DeserializeObject<TObjectType>(text
                                       , new IsoDateTimeConverter() { Culture = new CultureInfo("nl-NL") });

                                responseAction(new RestResult<TObjectType>()
                                {
                                    DataObject = retobj
                                });
                            }
                        }
                    }
                    catch (WebException webex)
                    {
                        OnErrorOccured<TObjectType>(responseAction, webex);
                    }
                    catch (Exception ex)
                    {
                        OnErrorOccured<TObjectType>(responseAction, new WebException(ex.Message, ex));
                    }
                    finally
                    {
                        FireNetworkTrafficStoppedEvent();
                    }
                }, request);
            });
        }

        #endregion

        #region POST

        public void POST<TObjectType>(Action<RestResult<TObjectType>> responseAction, TObjectType obj, string extraUrisegment = null, params string[] queryStrings)
        {
            string url = RestRequestBuilder.BuildScalarUrl<TObjectType>(null, extraUrisegment, queryStrings);
            ExecutePost(url, responseAction, obj);
        }

        /// <summary>
        /// Two asynchronous stages, first writing the body and then reading the response; each
        /// stage has its own error path because the finally that fires the stopped event belongs
        /// only to the second.
        /// </summary>
        private void ExecutePost<TObjectType>(string url, Action<RestResult<TObjectType>> responseAction, TObjectType obj)
        {
            Process.GetAccessCode(accesscode =>
            {
                HttpWebRequest request = CreateRestfulJSonHttpRequest(url, accesscode, RequestType.POST);
                FireNetworkTrafficStartedEvent();
                request.BeginGetRequestStream(new AsyncCallback(requestCallBack =>
                {
                    var webReq = requestCallBack.AsyncState as HttpWebRequest;

                    try
                    {
                        // The body is obj serialized by Json.NET with default settings and sent as
                        // UTF-8; the Dutch date converter applies only to responses.
                        var toBePosted = JsonConvert.SerializeObject(obj);
                        var requestPayload = System.Text.Encoding.UTF8.GetBytes(toBePosted);
                        using (var stream = webReq.EndGetRequestStream(requestCallBack))
                            stream.Write(requestPayload, 0, requestPayload.Length);
                    }
                    catch (Exception ex)
                    {
                        // A failed write ends the call here, so the stopped event is fired now;
                        // the later finally is never reached on this path.
                        OnErrorOccured<TObjectType>(responseAction, ex as WebException ?? new WebException(ex.Message, ex));
                        FireNetworkTrafficStoppedEvent();
                        return;
                    }

                    webReq.BeginGetResponse(AsyncResult =>
                    {
                        try
                        {
                            var httpWebResponse = (HttpWebResponse)webReq.EndGetResponse(AsyncResult);
                            var dataStream = httpWebResponse.GetResponseStream();
                            var reader = new StreamReader(dataStream);
                            var rawResponse = reader.ReadToEnd();
                            // The response is closed once its body has been read, before
                            // deserialization runs.
                            httpWebResponse.Close();

                            var response = JsonConvert.DeserializeObject<TObjectType>(rawResponse
                                                   , new IsoDateTimeConverter() { Culture = new CultureInfo("nl-NL") });
                            responseAction(new RestResult<TObjectType>()
                            {
                                DataObject = response
                            });
                        }
                        catch (WebException webex)
                        {
                            OnErrorOccured<TObjectType>(responseAction, webex);
                        }
                        catch (Exception ex)
                        {
                            OnErrorOccured<TObjectType>(responseAction, new WebException(ex.Message, ex));
                        }
                        finally
                        {
                            FireNetworkTrafficStoppedEvent();
                        }
                    }, webReq);
                }), request);
            });
        }
        #endregion

        #region PUT

        /// <summary>
        /// The id becomes a path segment before the type name; for example, a PUT of an Account
        /// with id 7 goes to base/api/v1/7/Account/.
        /// </summary>
        public void PUT<TObjectType>(Action<RestResult<TObjectType>> responseAction, TObjectType obj, string id, string extraUrisegment = null, params string[] queryStrings)
        {
            string url = RestRequestBuilder.BuildScalarUrl<TObjectType>(id, extraUrisegment, queryStrings);
            ExecutePut(url, responseAction, obj);
        }


        /// <summary>
        /// The steps match ExecutePost apart from the HTTP method, so a change to the body or error
        /// handling of one needs the same change in the other.
        /// </summary>
        private void ExecutePut<TObjectType>(string url, Action<RestResult<TObjectType>> responseAction, TObjectType obj)
        {
            Process.GetAccessCode(accesscode =>
            {
                HttpWebRequest request = CreateRestfulJSonHttpRequest(url, accesscode, RequestType.PUT);
                FireNetworkTrafficStartedEvent();
                request.BeginGetRequestStream(new AsyncCallback(requestCallBack =>
                {
                    var webReq = requestCallBack.AsyncState as HttpWebRequest;

                    try
                    {
                        var toBePosted = JsonConvert.SerializeObject(obj);
                        var requestPayload = System.Text.Encoding.UTF8.GetBytes(toBePosted);
                        using (var stream = webReq.EndGetRequestStream(requestCallBack))
                            stream.Write(requestPayload, 0, requestPayload.Length);
                    }
                    catch (Exception ex)
                    {
                        OnErrorOccured<TObjectType>(responseAction, ex as WebException ?? new WebException(ex.Message, ex));
                        FireNetworkTrafficStoppedEvent();
                        return;
                    }

                    webReq.BeginGetResponse(AsyncResult =>
                    {
                        try
                        {
                            var httpWebResponse = (HttpWebResponse)webReq.EndGetResponse(AsyncResult);
                            var dataStream = httpWebResponse.GetResponseStream();
                            var reader = new StreamReader(dataStream);
                            var rawResponse = reader.ReadToEnd();
                            httpWebResponse.Close();

                            var response = JsonConvert.DeserializeObject<TObjectType>(rawResponse
                                                   , new IsoDateTimeConverter() { Culture = new CultureInfo("nl-NL") });
                            responseAction(new RestResult<TObjectType>()
                            {
                                DataObject = response
                            });
                        }
                        catch (WebException webex)
                        {
                            OnErrorOccured<TObjectType>(responseAction, webex);
                        }
                        catch (Exception ex)
                        {
                            OnErrorOccured<TObjectType>(responseAction, new WebException(ex.Message, ex));
                        }
                        finally
                        {
                            FireNetworkTrafficStoppedEvent();
                        }
                    }, webReq);
                }), request);
            });
        }
        #endregion

        #endregion

        /// <summary>
        /// Builds the request without sending it; the method string is the RequestType member name,
        /// so enum names must be valid HTTP verbs.
        /// </summary>
        private HttpWebRequest CreateRestfulJSonHttpRequest(string Url, string AccessCode, RequestType RequestType)
        {
            
            var res = (HttpWebRequest)WebRequest.Create(Url);

            // DELETE gets no Content-Type header, while GET receives one even though no body is
            // written for it.
            if (RequestType == RequestType.PUT || RequestType == RequestType.POST || RequestType == RequestType.GET)
            {
                res.ContentType = "application/json";
            }

            res.Accept = "application/json";
            res.Method = RequestType.ToString();
            // The access code from Process.GetAccessCode is sent as a Bearer token on every
            // request.
            res.Headers[HttpRequestHeader.Authorization] = string.Format("Bearer {0}", AccessCode);

            return res;
        }

    }


}
