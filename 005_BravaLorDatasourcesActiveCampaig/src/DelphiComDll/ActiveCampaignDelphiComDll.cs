/*
 * Registers a COM-visible class, with a fixed GUID and the ProgId "ActiveCampaign", that wraps an
 * ActiveCampaignSimpleDatasource in the ConvertIDatasourceToDelphiComDll adapter and raises its
 * events through the IDatasourceDelphiComDllEvents source interface.
 */
using System;

using BravaLor.Datasources.DelphiComDll;

using System.Runtime.InteropServices;
using BravaLor.Datasources.ActiveCampaign.RUS2015;

namespace BravaLor.Datasources.ActiveCampaign.DelphiComDll
{
    // Values are random GUID for specific values see:
    // "https://msdn.microsoft.com/en-us/library/system.runtime.interopservices.guidattribute.aspx"
    [ComVisible(true)]
    [Guid("20E870ED-AA74-4DB4-AF19-4B6B5DEA3361")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComSourceInterfaces(typeof(Datasources.DelphiComDll.Interface.IDatasourceDelphiComDllEvents))]
    [ProgId("ActiveCampaign")]
    public class ActiveCampaignDelphiComDll : ConvertIDatasourceToDelphiComDll
    {
        /// <summary>
        /// COM creates instances through this parameterless constructor, and each instance gets its
        /// own datasource.
        /// </summary>
        public ActiveCampaignDelphiComDll()
            : base(new ActiveCampaignSimpleDatasource())
        { }
    }
}
