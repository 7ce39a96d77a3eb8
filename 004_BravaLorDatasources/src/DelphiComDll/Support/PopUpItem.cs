/*
 * A named string value attached to a record; the name is used for lookup, and only the value is
 * exported.
 */
namespace BravaLor.Datasources.DelphiComDll.Support
{
    public class PopUpItem
    {
        public string Name
        {
            get;
            set;
        }
        public string Value
        {
            get;
            set;
        }
    }
}
