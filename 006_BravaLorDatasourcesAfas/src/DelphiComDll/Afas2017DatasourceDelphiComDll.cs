/*
 * Exposes the Afas2017 datasource to COM clients under ProgId Afas2017, with events from
 * IDatasourceDelphiComDllEvents.
 */
using BravaLor.Datasources.DelphiComDll;
using BravaLor.Datasources.DelphiComDll.Interface;
using System;
using System.Runtime.InteropServices;

namespace BravaLor.Datasources.Afas.DelphiComDll
{
    // Implements predefined events for ProgId based controllers
    [ComVisible(true)]
    [Guid("0ADA736A-D3BC-41B8-A105-569FF60B5610")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComSourceInterfaces(typeof(IDatasourceDelphiComDllEvents))]
    [ProgId("Afas2017")]
    public class Afas2017DatasourceDelphiComDll : ConvertIDatasourceToDelphiComDll
    {
        /// <summary>
        /// Each COM instance hands a new Afas2017SimpleDatasource to the base class.
        /// </summary>
        public Afas2017DatasourceDelphiComDll()
            : base(new RUS2015.Afas2017SimpleDatasource())
        {

        }
    }
}
