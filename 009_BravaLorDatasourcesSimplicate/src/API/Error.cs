/*
 * Declares an empty type used as the element type of ApiResult.errors.
 */
namespace BravaLor.Datasources.Simplicate.API
{
    public class Error
    {
    }
}
