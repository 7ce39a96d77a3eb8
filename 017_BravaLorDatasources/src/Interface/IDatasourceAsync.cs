/*
 * Task-based datasource contract: test, preview a Skip/Take window (defaults 0 and 100), and
 * export into several files of RecordsPerFile records.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace BravaLor.Datasources.Interface
{
    public interface IDatasourceAsync
    {
        Task<bool> TestAsync();
        Task<string> PreviewAsync(int Skip = 0, int Take = 100);
        Task<IEnumerable<string>> ToFilesAsync(string Path, string Name, int RecordsPerFile);
    }
}
