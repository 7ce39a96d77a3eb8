using System.Collections.Generic;

namespace BravaLor.Datasources.Interface
{
    /// <summary>
    /// Synchronous operations a datasource offers: test, preview text and split export to files.
    /// </summary>
    public interface IDatasource
    {
        void Test();
        string Preview(int Count = 100);
        IEnumerable<string> ToFiles(string Path, string Name, int RecordsPerFile);
    }
}
