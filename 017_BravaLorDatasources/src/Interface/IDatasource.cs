/*
 * Synchronous datasource contract: test the connection, build a preview string, export to a file.
 */
using System.Collections.Generic;

namespace BravaLor.Datasources.Interface
{
    public interface IDatasource
    {
        void Test();
        string DelphiComDllPreview(int Count);
        bool DelphiComDllToFile(string FileName);
    }
}
