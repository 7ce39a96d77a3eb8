/*
 * Generic name/value pair whose parameterless constructor leaves both at their defaults;
 * Administration fixes both types to string.
 */
namespace Unit4MultiversDatasourceDll.Model
{
    public class NameValuePair<T,Q>
    {
        public T Name { get; set; }
        public Q Value { get; set; }

        public NameValuePair()
        {
        }

        public NameValuePair(T x, Q y)
        {
            Name = x;
            Value = y;
        }

    }


    public class Administration : NameValuePair<string,string>
    {

    }
}
