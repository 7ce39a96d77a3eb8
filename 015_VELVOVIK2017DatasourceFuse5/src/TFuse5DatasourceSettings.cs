using System;

using BravaLor;

namespace VELVOVIK2017DatasourceFuse5 {
  /// <summary>
  /// Angabe der Einstellungen des Fuse5-Datenquellen-Plugins f√ºr den Pull vom Fuse5-System
  /// </summary>
  public class TFuse5DatasourceSettings {
    /// <summary>
    /// Der ApiKey eines externen Anwenders f√ºr die API-Schnittstelle des Fuse5-Systems
    /// </summary>
    public String ApiKey { get; set; }

    /// <summary>
    /// Die Url einer FUSE5-Installation, generall "https://<domain>/"
    /// </summary>
    public string Url { get; set; }

    /// <summary>
    /// Flag, ob Accounts eingef√ºgt werden sollen
    /// </summary>
    public bool IncludeAccounts { get; set; }

    /// <summary>
    /// Flag, ob Contacts eingef√ºgt werden sollen
    /// </summary>
    public bool IncludeContacts { get; set; }

    /// <summary>
    /// Flag, ob Leads eingef√ºgt werden sollen
    /// </summary>
    public bool IncludeLeads { get; set; }
  }
}
