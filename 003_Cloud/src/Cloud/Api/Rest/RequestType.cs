/*
 * Lists the four HTTP verbs a REST request can use.
 */
namespace Cloud.Api.Rest
{
    internal enum RequestType
    {
        DELETE,
        GET,
        POST,
        PUT
    }
}
