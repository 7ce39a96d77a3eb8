/*
 * Implements the REST verbs on top of the OAuth2 base client. The constructor fills the inherited
 * Settings and RestRequestBuilder, so Initialize can follow it directly. Each public verb turns
 * the type, id and segments into a URL; its Execute method then asks Process for an access code
 * and, inside that callback, sends an asynchronous HttpWebRequest carrying a Bearer header. POST
 * and PUT first write the object as JSON to the request stream, and every verb reads the JSON
 * reply, deserializes it to the requested type and hands it to responseAction. Failures go through
 * the inherited OnErrorOccured, while NetworkTrafficStarted and NetworkTrafficStopped bracket each
 * request.
 */
using System;
using System.Text;
using Cloud.Api.OAuth2;
using Cloud.Api.Rest;
using Cloud.Api.OAuth2.Authentication;
using Cloud.General;
using System.Windows.Forms;
using System.Net;
using System.IO;
using Newtonsoft.Json;
using System.Globalization;
using Newtonsoft.Json.Converters;
namespace Cloud.Crm.Unit4Multivers
{
    public class Unit4MultiversOAuth2Client : OAuth2Client, IRestHttpClient
    {
        /// <summary>
        /// Token and authorization endpoint paths handed to ServerAuthenticationSettings together
        /// with baseUri and the shared redirect URI.
        /// </summary>
        private const string tokenEndPoint = "/OAuth/token";
        private const string authEndPoint = "/OAuth/Authorize";

        /// <summary>
        /// Only builds configuration; no network call happens here. The REST builder gets baseUri
        /// followed by /api, so a baseUri ending in a slash yields a double slash, and the builder
        /// throws if the joined string is not a well-formed absolute URI.
        /// </summary>
        public Unit4MultiversOAuth2Client (string baseUri, string clientId, string clientSecret, string scope)
		{
            var serverSettings = new ServerAuthenticationSettings(baseUri, OAuth2Client.redirectUri, tokenEndPoint, null, authEndPoint);
            var clientSettings = new ClientAuthenticationSettings(clientId,scope, clientSecret);

            // Settings and RestRequestBuilder must both be set here, since Initialize reads
            // Settings and every verb reads RestRequestBuilder.
            this.Settings = new Settings(serverSettings, clientSettings);
            this.RestRequestBuilder = new Unit4MultiversRestRequestBuilder(baseUri+"/api");
        }

         #region IRestHttpClient Members

        /// <summary>
        /// DELETE targets a single resource, so id becomes the last URL segment; the response body
        /// is still parsed as TObjectType.
        /// </summary>
        public void DELETE<TObjectType>(Action<RestResult<TObjectType>> responseAction, string id, string extraUrisegment = null, params string[] queryStrings)
        {
            string url = this.RestRequestBuilder.BuildScalarUrl<TObjectType>(id, extraUrisegment, queryStrings);
            // Returns at once; the outcome arrives later through responseAction or the
            // ErrorOccured event.
            ExecuteDelete(url, responseAction);
        }

		private void ExecuteDelete<TObjectType>(string url, Action<RestResult<TObjectType>> responseAction)
		{
            // Nothing is sent until Process supplies an access code through this callback;
            // response holds that code and becomes the Bearer token.
            this.Process.GetAccessCode((response) =>
            {
                HttpWebRequest httpRequest = CreateRestfulJSonHttpRequest(url, response, RequestType.DELETE);

                // Raised before the async call; the finally block in the response callback raises
                // the matching stop event whether parsing succeeds or fails.
                this.FireNetworkTrafficStartedEvent();
                // The request travels as the async state so the callback can end the call on it;
                // the callback may run on a worker thread, so responseAction and the events can
                // fire away from the thread that called DELETE.
                httpRequest.BeginGetResponse((ar) =>
                {
                    try
                    {
                        var request = (HttpWebRequest)ar.AsyncState;
                        // EndGetResponse throws a WebException for HTTP error statuses as well as
                        // for transport failures, which sends both to OnErrorOccured; a 404
                        // arrives with status ProtocolError and so gets an empty friendly message.
                        var httpResponse = request.EndGetResponse(ar);
                        using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
                        {
                            // Dates in the JSON are parsed through IsoDateTimeConverter with nl-NL
                            // culture; a body that does not fit TObjectType throws and goes to the
                            // error path.
                            var dataObject = JsonConvert.DeserializeObject<TObjectType>(streamReader.ReadToEnd(),
                                                                                        new IsoDateTimeConverter()
                                                                                        {
                                                                                            Culture = new CultureInfo("nl-NL")
                                                                                        });
                            // An exception thrown by responseAction itself is also caught below,
                            // so the callback is then called a second time with an error result.
                            responseAction.Invoke(new RestResult<TObjectType>() { DataObject = dataObject });
                        }
                    }
                    catch (WebException ex)
                    {
                        // Any other failure, such as bad JSON, reaches the error path wrapped in a
                        // WebException below.
                        OnErrorOccured(responseAction, ex);
                    }
                    catch (Exception ex)
                    {
                        // Wrapping keeps the original exception as InnerException; the wrapper's
                        // Status is UnknownError, so its friendly message is empty.
                        OnErrorOccured(responseAction, new WebException(ex.Message, ex));
                    }
                    finally
                    {
                        this.FireNetworkTrafficStoppedEvent();
                    }
                }, httpRequest);
            });
		}

        /// <summary>
        /// Collection read: with no id, the URL ends at the type name or the extra segment.
        /// </summary>
        public void GET<TObjectType>(Action<RestResult<TObjectType>> responseAction, string extraUrisegment = null, params string[] queryStrings)
		{
            string url = this.RestRequestBuilder.BuildScalarUrl<TObjectType>(null, extraUrisegment, queryStrings);
            ExecuteGet(url, responseAction);
		}

        /// <summary>
        /// Single-item read: id is appended after the extra segment, for example type Customer with
        /// segment x and id 5 gives a URL ending in Customer/x/5/.
        /// </summary>
        public void GET<TObjectType>(Action<RestResult<TObjectType>> responseAction, string id, string extraUrisegment = null, params string[] queryStrings)
        {
            string url = this.RestRequestBuilder.BuildScalarUrl<TObjectType>(id, extraUrisegment, queryStrings);
            ExecuteGet(url, responseAction);
        }

        /// <summary>
        /// Same flow as ExecuteDelete apart from the verb and reading the body into a string first;
        /// it is protected, unlike the other Execute methods, so a subclass can issue a GET to a
        /// URL it builds itself.
        /// </summary>
        protected void ExecuteGet<TObjectType>(string url, Action<RestResult<TObjectType>> responseAction)
        {
            this.Process.GetAccessCode((response) =>
            {
                HttpWebRequest httpRequest = CreateRestfulJSonHttpRequest(url, response, RequestType.GET);

                this.FireNetworkTrafficStartedEvent();
                httpRequest.BeginGetResponse((ar) =>
                {
                    try
                    {
                        var request = (HttpWebRequest)ar.AsyncState;
                        var httpResponse = request.EndGetResponse(ar);
                        // The using block disposes the reader, and with it the response stream,
                        // once the body has been read.
                        using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
                        {
                            string temp = streamReader.ReadToEnd();

                            var dataObject = JsonConvert.DeserializeObject<TObjectType>(temp,
                                                                                        new IsoDateTimeConverter()
                                                                                        {
                                                                                            Culture = new CultureInfo("nl-NL")
                                                                                        });
                            responseAction.Invoke(new RestResult<TObjectType>() { DataObject = dataObject });
                        }
                    }
                    catch (WebException ex)
                    {
                        // HTTP error statuses and transport failures arrive here with their
                        // original Status, so a ConnectFailure gets the friendly message in
                        // OnErrorOccured.
                        OnErrorOccured(responseAction, ex);
                    }
                    catch (Exception ex)
                    {
                        OnErrorOccured(responseAction, new WebException(ex.Message, ex));
                    }
                    finally
                    {
                        // Runs on success and on both failure paths, so listeners counting traffic
                        // see one stop for this start.
                        this.FireNetworkTrafficStoppedEvent();
                    }
                }, httpRequest);
            });

        }

        /// <summary>
        /// Creates a resource; the same TObjectType is serialized as the body and expected back as
        /// the response.
        /// </summary>
        public void POST<TObjectType>(Action<RestResult<TObjectType>> responseAction, TObjectType obj, string extraUrisegment = null, params string[] queryStrings)
        {
            string url = this.RestRequestBuilder.BuildScalarUrl<TObjectType>(null, extraUrisegment, queryStrings);
            ExecutePost(url, responseAction, obj);
        }

        private void ExecutePost<TObjectType>(string url, Action<RestResult<TObjectType>> responseAction, TObjectType obj)
        {
            // Two asynchronous steps run here: writing the body through BeginGetRequestStream,
            // then reading the reply through BeginGetResponse, which starts only once the body is
            // fully written.
            this.Process.GetAccessCode((accesscode) =>
            {
                HttpWebRequest httpRequest = CreateRestfulJSonHttpRequest(url, accesscode, RequestType.POST);

                this.FireNetworkTrafficStartedEvent();

                httpRequest.BeginGetRequestStream((ar) =>
                {
                    var request = (HttpWebRequest)ar.AsyncState;
                    try
                    {
                        // The body is serialized with default settings, without the nl-NL date
                        // converter used for the response.
                        var serializedObj = JsonConvert.SerializeObject(obj);

                        var bytes = Encoding.UTF8.GetBytes(serializedObj);
                        // Disposing the request stream completes the body, which is why
                        // BeginGetResponse comes after this block.
                        using (var postStream = request.EndGetRequestStream(ar))
                            postStream.Write(bytes, 0, bytes.Length);
                    }
                    catch (Exception ex)
                    {
                        // A WebException is passed as is to keep its Status; others are wrapped.
                        // The stop event is raised here and the callback returns, because the
                        // response callback whose finally would raise it is never started.
                        OnErrorOccured(responseAction, ex as WebException ?? new WebException(ex.Message, ex));
                        this.FireNetworkTrafficStoppedEvent();
                        return;
                    }

                    // Uses the same request whose body was just written, passing it again as the
                    // async state.
                    request.BeginGetResponse((ar2) =>
                    {
                        try
                        {
                            // The request captured from the outer lambda is used here instead of
                            // the async state, which holds the same object.
                            var httpResponse = (HttpWebResponse)request.EndGetResponse(ar2);
                            var stream = httpResponse.GetResponseStream();
                            StreamReader reader = new StreamReader(stream);
                            string temp = reader.ReadToEnd();
                            // The response is closed once its body is in a string, so
                            // deserialization works only on that string.
                            httpResponse.Close();
                            var dataObject = JsonConvert.DeserializeObject<TObjectType>(temp,
                                                                                        new IsoDateTimeConverter()
                                                                                        {
                                                                                            Culture = new CultureInfo("nl-NL")
                                                                                        });

                            responseAction.Invoke(new RestResult<TObjectType>() { DataObject = dataObject });
                        }
                        catch (WebException ex)
                        {
                            OnErrorOccured(responseAction, ex);
                        }
                        catch (Exception ex)
                        {
                            // A body that cannot be parsed as TObjectType lands here, wrapped so
                            // OnErrorOccured can take it.
                            OnErrorOccured(responseAction, new WebException(ex.Message, ex));
                        }
                        finally
                        {
                            // Ends the traffic bracket for a request whose body was written
                            // successfully.
                            this.FireNetworkTrafficStoppedEvent();
                        }

                    }, request);
                }, httpRequest);
            });
        }

        /// <summary>
        /// Updates the resource at id with obj as the body; the reply is parsed as TObjectType.
        /// </summary>
        public void PUT<TObjectType>(Action<RestResult<TObjectType>> responseAction, TObjectType obj, string id, string extraUrisegment = null, params string[] queryStrings)
        {
            string url = this.RestRequestBuilder.BuildScalarUrl<TObjectType>(id, extraUrisegment, queryStrings);
            ExecutePut(url, responseAction, obj);
        }

       /// <summary>
       /// Mirrors ExecutePost step by step; only the HTTP verb differs.
       /// </summary>
       private void ExecutePut<TObjectType>(string url, Action<RestResult<TObjectType>> responseAction, TObjectType obj)
        {
            this.Process.GetAccessCode((response) =>
                                           {
                                               HttpWebRequest httpRequest = CreateRestfulJSonHttpRequest(url, response, RequestType.PUT);
                                               this.FireNetworkTrafficStartedEvent();

                                               httpRequest.BeginGetRequestStream((ar) =>
                                                                                     {
                                                                                         // Cast from the async state, which holds httpRequest
                                                                                         // as passed to BeginGetRequestStream.
                                                                                         var request = (HttpWebRequest) ar.AsyncState;
                                                                                         try
                                                                                         {
                                                                                             var serializedObj =
                                                                                                 JsonConvert.SerializeObject
                                                                                                     (obj);

                                                                                             var bytes =
                                                                                                 Encoding.UTF8.GetBytes(
                                                                                                                       serializedObj);
                                                                                             using (
                                                                                                 var postStream =
                                                                                                     request.
                                                                                                         EndGetRequestStream
                                                                                                         (ar))
                                                                                                 postStream.Write(bytes, 0, bytes.Length);
                                                                                         }
                                                                                         catch (Exception ex)
                                                                                         {
                                                                                             // As in ExecutePost, the stop event is raised here
                                                                                             // because no response callback will run.
                                                                                             OnErrorOccured(responseAction, ex as WebException ?? new WebException(ex.Message, ex));
                                                                                             this.FireNetworkTrafficStoppedEvent();
                                                                                             return;
                                                                                         }

                                                                                         request.BeginGetResponse(
                                                                                             (ar2) =>
                                                                                             {
                                                                                                 try
                                                                                                 {
                                                                                                     var httpResponse =
                                                                                                         (HttpWebResponse)
                                                                                                         request.
                                                                                                             EndGetResponse
                                                                                                             (ar2);
                                                                                                     var stream =
                                                                                                         httpResponse.
                                                                                                             GetResponseStream
                                                                                                             ();
                                                                                                     StreamReader reader =
                                                                                                         new
                                                                                                             StreamReader(stream);
                                                                                                     var text = reader.ReadToEnd();
                                                                                                     httpResponse.Close();
                                                                                                     var dataObject =
                                                                                                         JsonConvert.
                                                                                                             DeserializeObject
                                                                                                             <TObjectType>(
                                                                                                              text,
                                                                                                              new IsoDateTimeConverter
                                                                                                                  ()
                                                                                                              {
                                                                                                                  Culture =
                                                                                                                      new
                                                                                                                      CultureInfo(
                                                                                                                      "nl-NL")
                                                                                                              });
                                                                                                     responseAction.
                                                                                                         Invoke(
                                                                                                                new
                                                                                                                    RestResult
                                                                                                                    <
                                                                                                                    TObjectType
                                                                                                                    >()
                                                                                                                    {
                                                                                                                        DataObject
                                                                                                                            =
                                                                                                                            dataObject
                                                                                                                    });
                                                                                                 }
                                                                                                 catch (WebException ex)
                                                                                                 {
                                                                                                     OnErrorOccured(
                                                                                                         responseAction, ex);
                                                                                                 }
                                                                                                 catch (Exception ex)
                                                                                                 {
                                                                                                     // Parsing failures and exceptions from
                                                                                                     // responseAction are wrapped here, as in the other
                                                                                                     // verbs.
                                                                                                     OnErrorOccured(responseAction, new WebException(ex.Message, ex));
                                                                                                 }
                                                                                                 finally
                                                                                                 {
                                                                                                     this.
                                                                                                         FireNetworkTrafficStoppedEvent
                                                                                                         ();
                                                                                                 }
                                                                                             }, request);
                                                                                     }, httpRequest);
                                           });
        }

       #endregion

        #region http request methods
        /// <summary>
        /// Method comes from the enum name, so each RequestType member used must be spelled as its
        /// HTTP verb. Content-Type is set for PUT, POST and GET but not DELETE, while Accept always
        /// asks for JSON. An access code abc becomes the header Bearer abc.
        /// </summary>
        private HttpWebRequest CreateRestfulJSonHttpRequest(string Url, string AccessCode, RequestType RequestType)
        {
            HttpWebRequest httpRequest = (HttpWebRequest)HttpWebRequest.Create(Url);
            if (RequestType == RequestType.PUT || RequestType == RequestType.POST || RequestType == RequestType.GET)
            {
                httpRequest.ContentType = "application/json";
            }
            httpRequest.Accept = "application/json";
            httpRequest.Method = RequestType.ToString();
            httpRequest.Headers[HttpRequestHeader.Authorization] = String.Format("Bearer {0}", AccessCode);
            return httpRequest;
        }
        #endregion
    }

}
