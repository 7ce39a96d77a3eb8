/*
 * Groups response data objects with arrays of Error and Debug entries.
 */
namespace BravaLor.Datasources.Simplicate.API
{
    public class ApiResult
    {
        public object[] data { get; set; }
        public Error[] errors { get; set; }
        public Debug[] debug { get; set; }
    }
}
