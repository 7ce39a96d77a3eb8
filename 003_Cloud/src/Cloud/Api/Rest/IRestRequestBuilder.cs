using System;
using System.Linq;
using Newtonsoft.Json;

namespace Cloud.Api.Rest
{
    /// <summary>
    /// Api Clients use the IRestRequestBuilder interface as the means of obtaining Uri segments known to the Api Servers (Entity 0,1)
    /// </summary>
    public interface IRestRequestBuilder
    {
        /// <summary>
        /// Builds an Uri concatenated from the queryStrings and extra Uri Segments
        /// </summary>
        /// <typeparam name="T">Object to build the Uri for</typeparam>
        /// <param name="id">The identifier of the Entity to retrieve</param>
        /// <param name="extraSegment">Extra segment of the Uri</param>
        /// <param name="queryStrings">Query strings</param>
        /// <returns></returns>
        string BuildScalarUrl<T>(string id, string extraUrisegment = null, params string[] queryStrings);
    }
}
