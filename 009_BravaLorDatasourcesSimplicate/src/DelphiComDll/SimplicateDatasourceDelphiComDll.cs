/*
 * Exposes the phone-record datasource to COM clients under a fixed GUID and the ProgId
 * "Simplicate", with no generated class interface and with events raised through
 * IDatasourceDelphiComDllEvents. The constructor only hands a new SimplicateSimpleDatasource to
 * ConvertIDatasourceToDelphiComDll.
 */
using System;
using System.Runtime.InteropServices;

namespace BravaLor.Datasources.Simplicate.DelphiComDll
{
    [ClassInterface(ClassInterfaceType.None)]
    [ComSourceInterfaces(typeof(BravaLor.Datasources.DelphiComDll.Interface.IDatasourceDelphiComDllEvents))]
    [Guid("AC3AB733-BE8B-40D5-B730-6883417AD365")]
    [ComVisible(true)]
    [ProgId("Simplicate")]
    public class SimplicateDatasourceDelphiComDll : BravaLor.Datasources.DelphiComDll.ConvertIDatasourceToDelphiComDll
    {
        public SimplicateDatasourceDelphiComDll() : base(new BravaLor.Datasources.Simplicate.RUS2015.SimplicateSimpleDatasource())
        {

        }
    }
}
