/*
 * A named List type holding ContactInfo records.
 */
using System.Collections.Generic;

namespace Unit4MultiversDatasourceDll.Model
{
    public class ContactInfoList : List<ContactInfo>
    {
    }
}
