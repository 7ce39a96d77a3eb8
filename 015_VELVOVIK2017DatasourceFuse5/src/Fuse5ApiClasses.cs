using System.Net.Cache;
using System.Net.Security;

namespace VELVOVIK2017DatasourceFuse5 {
  /// <summary>
  /// bisher verwendet für Allidentifier
  /// </summary>
  public class Fuse5ApiAllIdentifier {
    /// <summary>
    /// offset and limit are sent as strings; the request builder fills them from the integer page
    /// index and page size.
    /// </summary>
    public string offset { get; set; }
    public string limit { get; set; }
  }

  /// <summary>
  /// bisher verwendet für Authenticate
  /// </summary>
  public class Fuse5ApiAuthenticate {
    public string apikey { get; set; }
  }

  /// <summary>
  /// bisher verwendet als Request
  /// </summary>
  public class Fuse5ApiRequest {
    public Fuse5ApiAuthenticate authenticate { get; set; }
    /// <summary>
    /// Exactly one service is sent per request, and the reply is only accepted when it holds
    /// exactly one service back.
    /// </summary>
    public Fuse5ApiService[] services { get; set; }
  }

  /// <summary>
  /// bisher verwendet als Response
  /// </summary>
  public class Fuse5ApiResponse {
    public Authenticate authenticate { get; set; }

    public class Authenticate
    {
      public string apikey { get; set; }
      public string status { get; set; }
      public Error error { get; set; }
    }

    public Service[] services { get; set; }

    public class Service
    {
      public Fuse5ApiRequest request { get; set; }
      public Response response { get; set; }
    }

    public class Response
    {
      /// <summary>
      /// Per-service outcome; only data is read by the plug-in, status and msg are left untyped or
      /// unchecked.
      /// </summary>
      public bool status { get; set; }
      public object msg { get; set; }
      /// <summary>
      /// Left as object so each call can return its own shape; it is reparsed as a JToken holding
      /// "rows" and "total".
      /// </summary>
      public object data { get; set; }
    }

    public class Error
    {
      public string code { get; set; }
      public string message { get; set; }
    }

  }

  /// <summary>
  /// bisher verwendet für Services
  /// </summary>
  public class Fuse5ApiService {
    public string call { get; set; }
    public Fuse5ApiAllIdentifier identifier { get; set; }
  }

}
