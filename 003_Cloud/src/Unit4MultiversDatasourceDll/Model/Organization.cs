/*
 * An organization represented as a string name/value pair.
 */
namespace Unit4MultiversDatasourceDll.Model
{
    public class Organization : NameValuePair<string,string>
    {
    }
}
