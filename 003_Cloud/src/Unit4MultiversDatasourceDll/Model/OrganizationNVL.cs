/*
 * A named List of Organization pairs, created empty.
 */
using System.Collections.Generic;

namespace Unit4MultiversDatasourceDll.Model
{
    public class OrganizationNVL : List<Organization>
    {
        public OrganizationNVL() {}
    }
}
