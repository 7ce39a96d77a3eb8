using System;

namespace Cloud.Api.Rest
{
    /// <summary>
    /// Api Clients use the IRestHttpClient interface as the means of transport to talk to the Api Servers
    /// </summary>
    public interface IRestHttpClient
    {
        /// <summary>
        /// Performs a HTTP "DELETE" called callback when the HTTP call returns
        /// </summary>
        /// <param name="responseAction">Callback</param>
        /// <param name="id">id segment of the Uri</param>
        /// <param name="extraUrisegment">Extrast segment of the Uri</param>
        /// <param name="queryStrings">The query strings</param>
        void DELETE<TObjectType>(Action<RestResult<TObjectType>> responseAction, string id, string extraUrisegment = null, params string[] queryStrings);

        /// <summary>
        /// Performs a HTTP "GET" called callback when the HTTP call returns
        /// </summary>
        /// <param name="responseAction">Callback</param>
        /// <param name="extraUrisegment">Extrast segment of the Uri</param>
        /// <param name="queryStrings">Query strings</param>
        void GET<TObjectType>(Action<RestResult<TObjectType>> responseAction, string extraUrisegment = null, params string[] queryStrings);

        /// <summary>
        /// Performs a HTTP "GET" called callback when the HTTP call returns
        /// </summary>
        /// <param name="responseAction">Callback</param>
        /// <param name="id">id segment of the Uri</param>
        /// <param name="extraUrisegment">Extrast segment of the Uri</param>
        /// <param name="queryStrings">Query strings</param>
        void GET<TObjectType>(Action<RestResult<TObjectType>> responseAction, string id, string extraUrisegment = null, params string[] queryStrings);

        /// <summary>
        /// Performs a HTTP "POST" called callback when the HTTP call returns
        /// </summary>
        /// <param name="responseAction">Callback</param>
        /// <param name="obj">Object to post to the server</param>
        /// <param name="extraUrisegment">Extrast segment of the Uri</param>
        /// <param name="queryStrings">Query strings</param>
        void POST<TObjectType>(Action<RestResult<TObjectType>> responseAction, TObjectType obj, string extraUrisegment = null, params string[] queryStrings);

        /// <summary>
        /// Performs a HTTP "PUT" called callback when the HTTP call returns
        /// </summary>
        /// <param name="responseAction">Callback</param>
        /// <param name="obj">Object to put to the server</param>
        /// <param name="id">id segment of the Uri</param>
        /// <param name="extraUrisegment">Extrast segment of the Uri</param>
        /// <param name="queryStrings">Query strings</param>
        void PUT<TObjectType>(Action<RestResult<TObjectType>> responseAction, TObjectType obj, string id, string extraUrisegment = null, params string[] queryStrings);
    }
}
