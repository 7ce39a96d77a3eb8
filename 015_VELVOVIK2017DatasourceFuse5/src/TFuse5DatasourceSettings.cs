using System;

using BravaLor;

namespace VELVOVIK2017DatasourceFuse5 {
  /// <summary>
  /// Angabe der Einstellungen des Fuse5-Datenquellen-Plugins für den Pull vom Fuse5-System
  /// </summary>
  public class TFuse5DatasourceSettings {
    /// <summary>
    /// Der ApiKey eines externen Anwenders für die API-Schnittstelle des Fuse5-Systems
    /// </summary>
    public String ApiKey { get; set; }

    /// <summary>
    /// Die Url einer FUSE5-Installation, generall "https://<domain>/"
    /// </summary>
    public string Url { get; set; }

    /// <summary>
    /// Flag, ob Accounts eingefügt werden sollen
    /// </summary>
    public bool IncludeAccounts { get; set; }

    /// <summary>
    /// Flag, ob Contacts eingefügt werden sollen
    /// </summary>
    public bool IncludeContacts { get; set; }

    /// <summary>
    /// Flag, ob Leads eingefügt werden sollen
    /// </summary>
    public bool IncludeLeads { get; set; }
  }
}
