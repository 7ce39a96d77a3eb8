using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace BravaLor.Datasource2
{
  /// <summary>
  /// The delta of one export of one integration: the hashes stored by the last completed export
  /// (none on a full import), the new rows written to bulk-insert files, the stored hashes that
  /// are gone, and the hash file written back when the export completes.
  /// </summary>
  public class TDeltaManager
  {
    private readonly string mIntegrationGuid;
    private readonly string mFilePrefix;
    private int mFileCount;
    private readonly HashSet<string> mSeenHashes = new HashSet<string>();
    private readonly HashSet<string> mNewHashes = new HashSet<string>();
    private readonly HashSet<string> mDeletedHashes = new HashSet<string>();

    /// <summary>
    /// Hash files and bulk-insert files lie in the Delta folder beside the program.
    /// </summary>
    public static string IntegrationHashFilePath(string aIntegrationGuid)
    {
      return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Delta", aIntegrationGuid + ".hash");
    }

    /// <summary>
    /// A stable hash of a row: the same values in the same order always give the same hash.
    /// </summary>
    public static string RowHash(string[] aRow)
    {
      using (MD5 lMD5 = MD5.Create())
      {
        byte[] lHash = lMD5.ComputeHash(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(aRow)));
        return BitConverter.ToString(lHash).Replace("-", "").ToLowerInvariant();
      }
    }

    public TDeltaManager(string aIntegrationGuid, bool aFullImport)
    {
      mIntegrationGuid = aIntegrationGuid;
      string lPath = IntegrationHashFilePath(aIntegrationGuid);
      Directory.CreateDirectory(Path.GetDirectoryName(lPath));
      mFilePrefix = Path.Combine(Path.GetDirectoryName(lPath), aIntegrationGuid + "_" + DateTime.UtcNow.Ticks + "_");
      StoredHashes = new HashSet<string>();
      if (!aFullImport && File.Exists(lPath))
      {
        StoredHashes.UnionWith(File.ReadAllLines(lPath).Where(l => l != ""));
      }
    }

    public HashSet<string> StoredHashes { get; private set; }

    /// <summary>
    /// Writes the rows (hash, values) whose hash is neither stored nor already seen in this export
    /// to one new bulk-insert file, and returns it (an empty list when no row is new).
    /// </summary>
    public List<TDatasourceBulkInsertFileInfo> AddRows(IEnumerable<KeyValuePair<string, string[]>> aRows)
    {
      List<string> lLines = new List<string>();
      foreach (KeyValuePair<string, string[]> lRow in aRows)
      {
        if (mSeenHashes.Add(lRow.Key) && !StoredHashes.Contains(lRow.Key))
        {
          mNewHashes.Add(lRow.Key);
          lLines.Add(lRow.Key + "\t" + string.Join("\t", lRow.Value.Select(v => (v ?? "").Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' '))));
        }
      }
      List<TDatasourceBulkInsertFileInfo> lFiles = new List<TDatasourceBulkInsertFileInfo>();
      if (lLines.Count > 0)
      {
        string lFilePath = mFilePrefix + (++mFileCount) + ".txt";
        File.WriteAllLines(lFilePath, lLines);
        lFiles.Add(new TDatasourceBulkInsertFileInfo() { FilePath = lFilePath, RecordCount = lLines.Count });
      }
      return lFiles;
    }

    /// <summary>
    /// The stored hashes that this export did not see again.
    /// </summary>
    public HashSet<string> DeletedHashes()
    {
      mDeletedHashes.UnionWith(StoredHashes.Where(h => !mSeenHashes.Contains(h)));
      return new HashSet<string>(mDeletedHashes);
    }

    /// <summary>
    /// For datasources that work out the deleted hashes themselves.
    /// </summary>
    public void AddDeletedHashes(IEnumerable<string> aHashes)
    {
      mDeletedHashes.UnionWith(aHashes);
    }

    /// <summary>
    /// Rewrites the hash file: the stored hashes less the deleted ones, plus the new ones.
    /// </summary>
    public void Save()
    {
      HashSet<string> lHashes = new HashSet<string>(StoredHashes.Where(h => !mDeletedHashes.Contains(h)));
      lHashes.UnionWith(mNewHashes);
      File.WriteAllLines(IntegrationHashFilePath(mIntegrationGuid), lHashes);
    }
  }
}
