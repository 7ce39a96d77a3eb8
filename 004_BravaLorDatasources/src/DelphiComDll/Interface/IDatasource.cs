/*
 * Declares a test, a preview by record count, and export to a named file.
 */
namespace BravaLor.Datasources.DelphiComDll.Interface
{
    public interface IDatasource
    {
        void Test();
        string DelphiComDllPreview(int Count);
        bool DelphiComDllToFile(string FileName);
    }
}
