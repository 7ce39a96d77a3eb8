/*
 * Exposes the PipelineDeals datasource as a COM object with ProgId "PipelineDeals", with events
 * raised through the shared Delphi COM events interface.
 */
using BravaLor.Datasources.DelphiComDll;
using BravaLor.Datasources.PipelineDeals.RUS2015;
using System;
using System.Runtime.InteropServices;

namespace BravaLor.Datasources.PipelineDeals.DelphiComDll
{
    [ComSourceInterfaces(typeof(BravaLor.Datasources.DelphiComDll.Interface.IDatasourceDelphiComDllEvents))]
    [Guid("2587171A-AC0D-4B27-9BEC-0E158771BC0B")]
    [ProgId("PipelineDeals")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public class PipelineDealsDatasourceDelphiComDll : ConvertIDatasourceToDelphiComDll
    {
        /// <summary>
        /// COM activation uses this parameterless constructor, which wraps a new
        /// PipelineDealsSimpleDatasource in the base adapter.
        /// </summary>
        public PipelineDealsDatasourceDelphiComDll()
            : base(new PipelineDealsSimpleDatasource())
        { }
    }
}
