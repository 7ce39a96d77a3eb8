using System.Collections.Generic;

namespace BravaLor.Datasources.RUS2015.Interface
{
    /// <summary>
    /// Hashes are the record hashes the caller stored after the previous run: records whose hash
    /// is among them are not sent again, and those not seen again are reported as deleted. None
    /// given: every record is new and nothing is deleted.
    /// </summary>
    public class DatasourceReplicateRequest : DatasourceRequest
    {
        public string TenantGuid { get; set; }
        public bool FullImport { get; set; }
        private int portionSize = 500;
        public int PortionSize
        {
            get { return portionSize; }
            set { portionSize = value; }
        }
        public IEnumerable<string> Hashes { get; set; }
    }
}
