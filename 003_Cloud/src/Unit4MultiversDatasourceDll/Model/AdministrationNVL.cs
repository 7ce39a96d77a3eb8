/*
 * A List of Administration whose type name skips the administration URL segment.
 */
using System.Collections.Generic;

namespace Unit4MultiversDatasourceDll.Model
{
	

    public class AdministrationNVL : List<Administration>
    {
        public AdministrationNVL()
        {
        }

    }
}
