/*
 * Pairs an endpoint's display label with the Carerix resource name used in API paths.
 */
using System;

namespace BravaLor.Datasources.Carerix.RUS2015
{
    public class CarerixEndpoint
    {
        public String Name { get; set; }
        public String ApiRequest { get; set; }
    }
}
