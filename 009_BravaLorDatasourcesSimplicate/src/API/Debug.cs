/*
 * Declares an empty type used as the element type of ApiResult.debug.
 */
namespace BravaLor.Datasources.Simplicate.API
{
    public class Debug
    {
    }
}
