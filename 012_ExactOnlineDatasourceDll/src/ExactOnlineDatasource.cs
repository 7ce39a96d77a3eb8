/*
 * Connects a COM-visible host to a REST API client through an OAuth2 refresh token and returns
 * accounts and contacts from every division as quoted comma-separated text. The constructor
 * authenticates, then each read lists the divisions and pages through accounts and then contacts
 * per division. Every request is asynchronous, so its callback stores results in shared fields and
 * signals the `_autoResetEvent` field, on which the caller waits with a timeout. Paging state
 * lives in `_skipToken`, which the callbacks update between requests. Progress and log messages
 * reach the host through the two events, and any exception a handler throws is swallowed.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Runtime.InteropServices;
using System.Web;
using Microsoft.Win32;

using Cloud.Api.Rest;
using Cloud.Api.OAuth2;
using Cloud.Crm.ExactOnline;
using Cloud.Crm.ExactOnline.Model;

namespace ExactOnlineDatasourceDll
{
  // this defines an C language entry points what are the events fired by library for Host process
  // all event funcs names should start with prefix "On" and returns void  
  [Guid("32AAFB53-C530-423E-B44D-459950873903")]
  [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
  [ComVisible(true)]
  public interface IExactOnlineRestApiEvents {
    /// <summary>
    /// RecordCount is passed as -1 by this class, so only ExportIndex carries a running count.
    /// </summary>
    void OnProgress(int ExportIndex, int RecordCount);
    void OnLog(string Log);
  }

  // this defines an C language functions made available by library for Host process
  [Guid("8FD295D3-DA7A-444E-A86A-49E47DADE343")]
  [InterfaceType(ComInterfaceType.InterfaceIsDual)]
  [ComVisible(true)]
  public interface IExactOnlineRestApi {
    string Test();
    void SetSettings(string aSettings);
    string RequestData(int aCount);
    bool ExportData(string aFileName);
  }

  /// <summary>
  /// Signatures match the dispatch interface's event methods, so host handlers can be attached to
  /// the instance events.
  /// </summary>
  public delegate void ProgressEventHandler(int ExportIndex, int RecordCount);
  public delegate void LogEventHandler(string Log);

  internal class ExactOnlineRestInstance {
    /// <summary>
    /// One row per account or contact; account rows leave Info and Phone3–Phone6 null. Header
    /// labels come from these property names by reflection, values are written in a fixed order in
    /// ExactOnlineExportRecordListToString, and fieldMap holds one code per column, so adding a
    /// property means changing all three.
    /// </summary>
    public class EOLExportRecord {
      public string Id { get; set; }
      public string Name { get; set; }
      public string Info { get; set; }
      public string Phone1 { get; set; }
      public string Phone2 { get; set; }
      public string Phone3 { get; set; }
      public string Phone4 { get; set; }
      public string Phone5 { get; set; }
      public string Phone6 { get; set; }
      public string ExportType { get; set; }
      public string AccountId { get; set; }
      public string DivisionId { get; set; }
      public string DivisionName { get; set; }
    }

    private ProgressEventHandler _progressEvHandler;
    public event ProgressEventHandler OnProgress {
      add { _progressEvHandler += value; }
      remove { _progressEvHandler -= value; }
    }
    private LogEventHandler _logEvHandler;
    public event LogEventHandler OnLog {
      add { _logEvHandler += value; }
      remove { _logEvHandler -= value; }
    }

    private ExactOnlineOAuth2Client _oAuthClient = null;
    /// <summary>
    /// Thirteen codes, one per record column in output order: the six Phone columns get "S" and the
    /// rest "C". They are emitted as the second line only when IncludeMap is set.
    /// </summary>
    private readonly string[] fieldMap = new string[] {"C", "C", "C", "S", "S", "S", "S", "S", "S", "C", "C", "C", "C"};
    /// <summary>
    /// Replaced before most requests; a callback signals whichever instance the field holds when it
    /// runs, and each wait reads the field at the moment WaitOne is called.
    /// </summary>
    private AutoResetEvent _autoResetEvent = new AutoResetEvent(false);
    private string _currentdivision;
    private List<Division> _divisions;
    private List<Cloud.Crm.ExactOnline.Model.Account> _accounts;
    private List<Cloud.Crm.ExactOnline.Model.Contact> _contacts;
    /// <summary>
    /// Next-page token shared by the account and contact paging loops; null or empty means there
    /// are no more pages.
    /// </summary>
    private string _skipToken = null;

    /// <summary>
    /// An empty or null refresh token throws. Otherwise the client is kept even if it fails to
    /// initialize or authenticate within five seconds, and Test() reports whether authentication
    /// succeeded.
    /// </summary>
    public ExactOnlineRestInstance(string BaseUri, string RefreshToken) {
      if (!string.IsNullOrEmpty(RefreshToken)) {
        _oAuthClient = new ExactOnlineOAuth2Client(BaseUri);
        _oAuthClient.Initialize();
        if (_oAuthClient.HasInitialized) {
          EventHandler<AuthenticatedEventArgs> authenticatedHandler = delegate(object sender, AuthenticatedEventArgs args) {
            _autoResetEvent.Set();
          };
          _oAuthClient.Authenticated += authenticatedHandler;
          _oAuthClient.Authenticate(RefreshToken);
          // The wait result is not checked, so a slow authentication does not stop construction.
          _autoResetEvent.WaitOne(TimeSpan.FromSeconds(5));
          _oAuthClient.Authenticated -= authenticatedHandler;
        }
      } else {
        throw new ArgumentException("RefreshToken is invalid", RefreshToken);
      }
    }
    
    /// <summary>
    /// The first successful lookup is cached. A failure or a timeout returns null and leaves the
    /// field empty, so the next call tries again. Returns null when there is no client.
    /// </summary>
    public string CurrentDivision() {
      if (string.IsNullOrEmpty(_currentdivision) && _oAuthClient != null) {
        try {
          _autoResetEvent = new AutoResetEvent(false);
          // getCurrentDivision signals the new event from its callback, which lets the five-second
          // wait end early.
          getCurrentDivision();
          _autoResetEvent.WaitOne(TimeSpan.FromSeconds(5));
        } catch (Exception ex) {
          FireLog("Exception occurred while processing CurrentDivision(): message=" + ex.Message);
        }
        return _currentdivision;
      } else return _currentdivision;
    }

    /// <summary>
    /// Each line (labels, field map, then records) is quoted again as one value by listToCommaText.
    /// For example, the line "1","A" becomes """1"",""A""", so the result is a single row whose
    /// cells are complete CSV lines.
    /// </summary>
    public string GetCommaText(int Count) {
      List<EOLExportRecord> records = getEOLRecords(Count);
      // A failed request gives no records, and the caller gets "" as on its other failures.
      if (records == null)
        return "";
      List<string> listRecords = ExactOnlineExportRecordListToString(records, true);
      return listToCommaText(listRecords);
    }

    public List<string> GetRecords() {
      // The large count effectively removes the limit. Unlike GetCommaText, no field-map line is
      // added, and a failure gives null.
      List<EOLExportRecord> records = getEOLRecords(10000000);
      if (records == null)
        return null;
      return ExactOnlineExportRecordListToString(records);
    }

    /// <summary>
    /// True only when a client exists and it reports a completed authentication.
    /// </summary>
    public bool Test() {
      FireLog("Test instance");
      bool result = false;
      if (_oAuthClient != null)
        result = _oAuthClient.HasAuthenticated;
      return result;
    }

    private void getCurrentDivision() {
      _oAuthClient.CurrentDivision<Cloud.Crm.ExactOnline.Model.Me>(delegate (RestResult<Cloud.Crm.ExactOnline.Model.Me> args) {
        if (!args.IsException) {
          Cloud.Crm.ExactOnline.Model.Me me = args.DataObject;
          // The division is taken from the first result of the "me" response.
          _currentdivision = me.d.results.First().CurrentDivision;
        } else {
          FireLog(args.FriendlyErrorMessage + " : " + args.Exception.Message);
        }
        _autoResetEvent.Set();
      });
    }

    /// <summary>
    /// The division argument is evaluated first. If it is not cached, CurrentDivision replaces
    /// _autoResetEvent and consumes its signal. The divisions callback then signals that newer
    /// event, which is also the one GetDivisionsList waits on.
    /// </summary>
    private void getDivisions() {
      _oAuthClient.GET<Divisions>(delegate (Cloud.Api.Rest.RestResult<Cloud.Crm.ExactOnline.Model.Divisions> args) {
        if (!args.IsException) {
          Cloud.Crm.ExactOnline.Model.Divisions divisions = args.DataObject;
          _divisions = divisions.d.results;
        } else {
          FireLog(args.FriendlyErrorMessage + " : " + args.Exception.Message);
        }
        _autoResetEvent.Set();
      }, CurrentDivision(), "hrm");
    }

    /// <summary>
    /// The first page is requested without a skip token. Later pages pass "$skiptoken=" plus the
    /// token parsed from the previous response.
    /// </summary>
    private void getAccounts(string Division, string SkipToken) {
      string skiptoken = null;
      if (!string.IsNullOrEmpty(SkipToken))
        skiptoken = "$skiptoken=" + SkipToken;
      _oAuthClient.GET<Cloud.Crm.ExactOnline.Model.Accounts>(GetAccounts, Division, "crm", skiptoken);
    }

    private void getContacts(string Division, string SkipToken) {
      string skiptoken = null;
      if (!string.IsNullOrEmpty(SkipToken))
        skiptoken = "$skiptoken=" + SkipToken;
      _oAuthClient.GET<Cloud.Crm.ExactOnline.Model.Contacts>(GetContacts, Division, "crm", skiptoken);
    }

    /// <summary>
    /// On success, stores the page and reads the next token from the $skiptoken parameter of the
    /// __next link. If a next link carries abc as the previous one did, paging stops so the loop
    /// cannot repeat forever. On failure _accounts stays null, which the caller treats as a failed
    /// read.
    /// </summary>
    void GetAccounts(RestResult<Cloud.Crm.ExactOnline.Model.Accounts> args) {
      _accounts = null;
      if (!args.IsException) {
        Cloud.Crm.ExactOnline.Model.Accounts accounts = args.DataObject;
        _accounts = accounts.d.results;
        if (accounts.d.__next != null) {
          Uri nextlink = new Uri(accounts.d.__next);
          string nextskip = System.Web.HttpUtility.ParseQueryString(nextlink.Query).Get("$skiptoken");
          if (_skipToken != nextskip) {
            _skipToken = nextskip;
          } else {
            FireLog("Received same skiptoken, abort loop.");
            _skipToken = null;
          }
        } else {
          _skipToken = null;
        }
      } else {
        FireLog(args.FriendlyErrorMessage + " : " + args.Exception.Message);
      }
      _autoResetEvent.Set();
    }

    /// <summary>
    /// Same paging and token handling as GetAccounts, applied to contacts.
    /// </summary>
    void GetContacts(RestResult<Cloud.Crm.ExactOnline.Model.Contacts> args) {
      _contacts = null;
      if (!args.IsException) {
        Cloud.Crm.ExactOnline.Model.Contacts contacts = args.DataObject;
        _contacts = contacts.d.results;
        if (contacts.d.__next != null) {
          Uri nextlink = new Uri(contacts.d.__next);
          string nextskip = System.Web.HttpUtility.ParseQueryString(nextlink.Query).Get("$skiptoken");
          if (_skipToken != nextskip) {
            _skipToken = nextskip;
          } else {
            FireLog("Received same skiptoken, abort loop.");
            _skipToken = null;
          }
        } else {
          _skipToken = null;
        }
      } else {
        FireLog(args.FriendlyErrorMessage + " : " + args.Exception.Message);
      }
      _autoResetEvent.Set();
    }

    /// <summary>
    /// Pairs are division Code as text with its Description. Returns null when no divisions were
    /// received within five seconds, and an empty list when there is no client.
    /// </summary>
    private List<KeyValuePair<string,string>> GetDivisionsList() {
      List<KeyValuePair<string, string>> result = new List<KeyValuePair<string, string>>();
      if (_oAuthClient != null) {
        _autoResetEvent = new AutoResetEvent(false);
        getDivisions();
        _autoResetEvent.WaitOne(TimeSpan.FromSeconds(5));
        if (_divisions == null)
          return null;
        foreach (Division d in _divisions) {
          result.Add(new KeyValuePair<string, string>(d.Code.ToString(), d.Description));
        }
      }
      return result;
    }

    /// <summary>
    /// Reads accounts for every division, then contacts, and stops once Requested records are
    /// collected. Each division's pages are all fetched before any are counted. For example, with
    /// Requested 5 and 60 accounts in the first division, all pages are read, 5 rows are kept and
    /// contacts are skipped. Because the check follows the increment, a Requested of 0 still
    /// returns one row if any exists.
    /// </summary>
    private List<EOLExportRecord> getEOLRecords(int Requested) {
      List<EOLExportRecord> result = new List<EOLExportRecord>();
      List<KeyValuePair<string,string>> divisions = GetDivisionsList();
      if (divisions == null)
        return null;

      int count = 0;
      bool ready = false;
      foreach (KeyValuePair<string, string> division in divisions) { // first get the accounts
        List<Cloud.Crm.ExactOnline.Model.Account> allaccounts = new List<Cloud.Crm.ExactOnline.Model.Account>();
        do {
          // A new event before each request means a Set left over from an earlier callback cannot
          // release this wait. The callback signals whatever _autoResetEvent holds when it runs.
          // The wait is up to 600 seconds per page. A page that fails or times out leaves
          // _accounts null, and the whole read returns null.
          _autoResetEvent = new AutoResetEvent(false);
          _accounts = null;
          getAccounts(division.Key, _skipToken);
          _autoResetEvent.WaitOne(TimeSpan.FromSeconds(600));
          if (_accounts == null)
            return null;
          allaccounts.AddRange(_accounts);
        } while (!string.IsNullOrEmpty(_skipToken));
        foreach (Cloud.Crm.ExactOnline.Model.Account account in allaccounts) {
          EOLExportRecord record = new EOLExportRecord() {
            ExportType = "Account",
            Id = account.ID.ToString(),
            Name = account.Name,
            Phone1 = account.Phone,
            Phone2 = account.Fax,
            AccountId = account.ID.ToString(),
            DivisionId = division.Key,
            DivisionName = division.Value
          };
          result.Add(record);
          count++;
          FireLog(String.Format("Add record: {0}: division={1}, record={2}, {3}", count, division.Key, record.Id, record.Name));
          FireProgress(count, -1);
          if (count >= Requested) {
            ready = true;
            break;
          }
        }
        if (ready) break;
      }

      // Contacts are read only when the accounts did not reach the limit.
      if (!ready) {
        foreach (KeyValuePair<string, string> division in divisions) { // second: get the conatcts
          List<Cloud.Crm.ExactOnline.Model.Contact> allcontacts = new List<Cloud.Crm.ExactOnline.Model.Contact>();
          do {
            _autoResetEvent = new AutoResetEvent(false);
            _contacts = null;
            getContacts(division.Key, _skipToken);
            _autoResetEvent.WaitOne(TimeSpan.FromSeconds(600));
            if (_contacts == null)
              return null;
            allcontacts.AddRange(_contacts);
          } while (!string.IsNullOrEmpty(_skipToken));
          foreach (Cloud.Crm.ExactOnline.Model.Contact contact in allcontacts) {
            EOLExportRecord record = new EOLExportRecord() {
              ExportType = "Contact",
              Id = contact.ID.ToString(),
              Name = contact.FullName,
              Info = contact.AccountName,
              Phone1 = contact.BusinessPhone,
              Phone2 = contact.BusinessFax,
              Phone3 = contact.BusinessMobile,
              Phone4 = contact.Phone,
              Phone5 = contact.Mobile,
              AccountId = contact.Account.ToString(),
              DivisionId = division.Key,
              DivisionName = division.Value
            };
            result.Add(record);
            count++;
            FireLog(String.Format("Add record: {0}: division={1}, record={2}, {3}, {4}", count, division.Key, record.Id, record.Name, contact.AccountName));
            FireProgress(count, -1);
            if (count >= Requested) {
              ready = true;
              break;
            }
          }
          if (ready) break;
        }
      }
      // Forced so the host receives the final total even when it is not a multiple of 1000.
      FireProgress(count, -1, true);
      return result;
    }

    private string getFieldLabels() {
      FireLog("getFieldLabels()");
      List<string> result = new List<string>();
      foreach (var p in typeof(EOLExportRecord).GetProperties()) {
        result.Add(p.Name);
      }
      return listToCommaText(result);
    }

    private string getFieldMap() {
      FireLog("getFieldMap()");
      List<string> result = new List<string>();
      foreach (string field in fieldMap) {
        result.Add(field);
      }
      return listToCommaText(result);
    }

    /// <summary>
    /// Null property values become "" through listToCommaText. Records are written in the same
    /// column order as the labels and the field map.
    /// </summary>
    private List<string> ExactOnlineExportRecordListToString(List<EOLExportRecord> records, bool IncludeMap = false) {
      List<string> result = new List<string>();
      // add headerline
      result.Add(getFieldLabels());
      if (IncludeMap) {
        result.Add(getFieldMap());
      }
      List<string> record;
      foreach (EOLExportRecord rec in records) {
        record = new List<string>();
        record.Add(rec.Id);
        record.Add(rec.Name);
        record.Add(rec.Info);
        record.Add(rec.Phone1);
        record.Add(rec.Phone2);
        record.Add(rec.Phone3);
        record.Add(rec.Phone4);
        record.Add(rec.Phone5);
        record.Add(rec.Phone6);
        record.Add(rec.ExportType);
        record.Add(rec.AccountId);
        record.Add(rec.DivisionId);
        record.Add(rec.DivisionName);
        result.Add(listToCommaText(record));
      }
      return result;
    }

    /// <summary>
    /// Each value is wrapped in double quotes with inner quotes doubled, so He said "hi" becomes
    /// "He said ""hi""". Null gives "", and an empty list gives an empty string.
    /// </summary>
    private string listToCommaText(List<string> record) {
      List<string> quote = new List<string>();
      foreach (string entry in record) {
        if (entry != null)
          quote.Add("\"" + entry.Replace("\"", "\"\"") + "\"");
        else
          quote.Add("\"\"");
      }
      return String.Join(",", quote);
    }

    /// <summary>
    /// Handler exceptions are swallowed so that logging can never abort a read.
    /// </summary>
    protected virtual void FireLog(string Log) {
      try {
        if (_logEvHandler != null) {
          _logEvHandler("[ExactOnlineXmlInstance]: " + Log);
        }
      } catch (Exception) {
        // Ignore
      }
    }

    protected virtual void FireProgress(int ExportIndex, int RecordCount, bool Force = false) {
      try {
        // Reports only every 1000th record unless forced: counts 1000 and 2000 are sent, and 1500
        // is not.
        if (ExportIndex % 1000 == 0 || Force) {
          if (_progressEvHandler != null) {
            _progressEvHandler(ExportIndex, RecordCount);
          }
        }
      } catch (Exception) {
        // Ignore
      }
    }
  }
}
