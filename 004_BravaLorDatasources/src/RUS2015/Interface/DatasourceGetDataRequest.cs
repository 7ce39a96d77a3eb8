/*
 * Size defaults to 100 and stores any assigned value unchecked, even zero or a negative.
 */
namespace BravaLor.Datasources.RUS2015.Interface
{
    public class DatasourceGetDataRequest : DatasourceRequest
    {
        private int size = 100;
        public int Size
        {
            get { return size; }
            set { size = value; }
        }
    }
}
