/*
 * Tests the ActiveCampaign datasource in two ways. The first is through
 * ActiveCampaignDelphiComDll, whose SetSettings call comes before each Test, RequestData or
 * ExportData call. The second is through ActiveCampaignSimpleDatasource.Replicate, whose outcome
 * the nested Run class gathers from the replication events. All tests share the StubServer of the
 * "stub" collection, so a test that changes its data restores the saved copy in a finally block.
 * The expected counts and names follow from the contact data that StubServer serves.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BravaLor.Datasources.ActiveCampaign.DelphiComDll;
using BravaLor.Datasources.ActiveCampaign.RUS2015;
using BravaLor.Datasources.RUS2015.Interface;
using Xunit;

// 005 through the COM class as the host joins it, and the RUS2015 rules of 004's DatasourceBase
// that its Replicate rests on.
[Collection("stub")]
public class ActiveCampaignTests
{
    /// <summary>
    /// AccountUrl points at localhost, where StubServer answers, and ApiKey is the key that lets
    /// Test and Replicate succeed; WrongKey differs only in the key.
    /// </summary>
    const string Good = "{\"AccountUrl\":\"https://localhost\",\"ApiKey\":\"ac-7f3e9b21\"}";
    const string WrongKey = "{\"AccountUrl\":\"https://localhost\",\"ApiKey\":\"wrong-key\"}";

    /// <summary>
    /// Creates the COM object and applies the settings JSON, so every COM call in these tests runs
    /// after SetSettings.
    /// </summary>
    static ActiveCampaignDelphiComDll Com(string settings)
    {
        var com = new ActiveCampaignDelphiComDll();
        com.SetSettings(settings);
        return com;
    }

    [Fact]
    public void Test_reads_the_first_contact()
    {
        // An empty string from Test means success, but the wrong-key test shows that a failure can
        // also return "", so this only counts together with that test.
        Assert.Equal("", Com(Good).Test());
    }

    [Fact]
    public void Preview_gives_names_types_and_the_asked_number_of_contacts()
    {
        // RequestData returns a single CSV line whose fields are themselves quoted CSV rows: the
        // field names, one type code per field, then exactly the asked 2 contacts. Every inner
        // quote appears doubled because each row is wrapped as a quoted field of the outer line.
        Assert.Equal("\"\"\"PhoneNumber\"\",\"\"PhoneLabel\"\",\"\"Identifier\"\",\"\"DisplayName\"\",\"\"Type\"\"\",\"\"\"S\"\",\"\"C\"\",\"\"C\"\",\"\"C\"\",\"\"C\"\"\","
            + "\"\"\"+31 20 555 1000\"\",\"\"phone\"\",\"\"101\"\",\"\"Anna de Vries\"\",\"\"Contact\"\"\","
            + "\"\"\"+31 20 555 1001\"\",\"\"phone\"\",\"\"102\"\",\"\"Bram Jansen\"\",\"\"Contact\"\"\"", Com(Good).RequestData(2));
    }

    [Fact]
    public void Export_pages_to_the_end_and_skips_contacts_without_phone()
    {
        // The file is read into memory and deleted before the assertions, so a failing assertion
        // leaves no temp file behind.
        string file = Path.GetTempFileName();
        Assert.True(Com(Good).ExportData(file));
        string[] lines = File.ReadAllLines(file);
        File.Delete(file);
        // 21 lines with contact 122 last shows that the export kept reading pages until the data
        // ran out, not just the first page.
        Assert.Equal(21, lines.Length);
        Assert.Equal("\"+31 20 555 1021\",\"phone\",\"122\",\"Victor Blom\",\"Contact\"", lines[20]);
        // Eva Visser has an empty phone in the data, and a contact without a phone produces no
        // line.
        Assert.DoesNotContain(lines, l => l.Contains("Eva Visser"));
    }

    [Fact]
    public void Wrong_key_is_logged_and_gives_no_records()
    {
        var com = Com(WrongKey);
        var log = new List<string>();
        // With a wrong key, Test still returns "", so the warning passed to OnLog is the only sign
        // of the authorization failure.
        com.OnLog += log.Add;
        Assert.Equal("", com.Test());
        Assert.Contains(log, l => l.Contains("[Warning]") && l.Contains("You are not authorized to access this file"));
        // The preview still ends with the type row, meaning names and types are written but no
        // contact rows follow them.
        Assert.EndsWith("\"\"\"S\"\",\"\"C\"\",\"\"C\"\",\"\"C\"\",\"\"C\"\"\"", com.RequestData(5));
    }

    /// <summary>
    /// Subscribes to all five replication events before calling Replicate, then keeps what they
    /// raised. The tests read the fields right after construction, so they rely on Replicate
    /// raising every event before it returns.
    /// </summary>
    class Run
    {
        /// <summary>
        /// Terminal events in arrival order; comparing against a one-element array checks that
        /// exactly one of Completed, Failed or Cancelled was raised.
        /// </summary>
        public List<string> Ends = new List<string>();
        /// <summary>
        /// Maps each handed-out hash to its record data; Dictionary.Add throws on a repeated hash,
        /// so a record delivered twice fails the test.
        /// </summary>
        public Dictionary<string, object> New = new Dictionary<string, object>();
        public List<string> Deleted = new List<string>();
        public int Total;

        public Run(IDatasource datasource, DatasourceReplicateRequest request, bool cancel = false)
        {
            datasource.OnDatasourceNewHashRecords += (s, e) =>
            {
                // With cancel set, Cancel is called from inside the first batch handler, which is
                // why the cancelled run holds exactly one portion.
                foreach (var r in e.Records) New.Add(r.Hash, r.Data);
                if (cancel) datasource.Cancel();
            };
            datasource.OnDatasourceDeleteHashes += (s, e) => Deleted.AddRange(e.Hashes);
            datasource.OnDatasourceReplicationCompleted += (s, e) => { Ends.Add("Completed"); Total = e.TotalCount; };
            datasource.OnDatasourceReplicationFailed += (s, e) => Ends.Add("Failed: " + e.UserFriendlyMessage);
            datasource.OnDatasourceReplicationCancelled += (s, e) => Ends.Add("Cancelled");
            datasource.Replicate(request);
        }
    }

    [Fact]
    public void Second_replicate_after_a_change_gives_only_new_rows_and_deleted_hashes()
    {
        // With PortionSize 7 the 20 records arrive in portions of 7, 7 and 6, so the count also
        // checks that no portion is lost.
        var first = new Run(new ActiveCampaignSimpleDatasource(), new DatasourceReplicateRequest { JsonDatasourceSettings = Good, PortionSize = 7 });
        Assert.Equal(new[] { "Completed" }, first.Ends);
        Assert.Equal(20, first.New.Count);
        Assert.Empty(first.Deleted);

        // The current data is saved so that the finally block can restore it for the other tests
        // in the collection.
        string data = StubServer.Data("activecampaign");
        // One new number for Bram, a new name for Carla, every empty phone filled (Eva and Niels),
        // and Dirk's number blanked so that he drops out.
        StubServer.SetData(data.Replace("+31 20 555 1001", "+31 20 555 9001").Replace("\"Carla Smit\"", "\"Carla Smit-Kok\"")
            .Replace("\"phone\": \"\"", "\"phone\": \"+31 6 1234 5678\"").Replace("+31 20 555 1003", ""));
        try
        {
            // The first run's hashes are passed as the stored set. Records whose hash is already
            // stored are not handed out again, and stored hashes missing from the new data come
            // back through OnDatasourceDeleteHashes.
            var second = new Run(new ActiveCampaignSimpleDatasource(), new DatasourceReplicateRequest { JsonDatasourceSettings = Good, PortionSize = 7, Hashes = first.New.Keys });
            Assert.Equal(new[] { "Completed" }, second.Ends);
            // TotalCount counts all current records, not only the new ones: 20 minus Dirk plus Eva
            // and Niels gives 21.
            Assert.Equal(21, second.Total);
            // Bram's new number, Carla's new name, Eva and Niels now with a phone.
            Assert.Equal(new[] { "Bram Jansen", "Carla Smit-Kok", "Eva Visser", "Niels Koster" },
                second.New.Values.Select(r => (string)Newtonsoft.Json.Linq.JObject.FromObject(r)["DisplayName"]).OrderBy(n => n));
            // Bram's and Carla's old rows, and Dirk who no longer has a phone.
            Assert.Equal(3, second.Deleted.Count);
            // Every deleted hash must be one that the first run stored; a hash the datasource
            // never produced would fail here.
            Assert.All(second.Deleted, h => Assert.Contains(h, first.New.Keys));
            Assert.Equal(new[] { "Bram Jansen", "Carla Smit", "Dirk Bakker" },
                second.Deleted.Select(h => (string)Newtonsoft.Json.Linq.JObject.FromObject(first.New[h])["DisplayName"]).OrderBy(n => n));
        }
        finally
        {
            StubServer.SetData(data);
        }
    }

    // In portions of 11 the buffer holds 20 contacts when the last page is read.
    [Fact]
    public void Replicate_hands_out_every_buffered_contact_after_the_last_page()
    {
        // One portion of 11 goes out, and the remaining 9 buffered contacts must still be
        // delivered after the last page: 11 + 9 = 20.
        var run = new Run(new ActiveCampaignSimpleDatasource(), new DatasourceReplicateRequest { JsonDatasourceSettings = Good, PortionSize = 11 });
        Assert.Equal(new[] { "Completed" }, run.Ends);
        Assert.Equal(20, run.New.Count);
    }

    [Fact]
    public void Replicate_ends_with_exactly_one_of_failed_or_cancelled_and_deletes_nothing_then()
    {
        // A single stored hash, so that any wrongful deletion on a failed or cancelled run would
        // appear in Deleted.
        var stored = new[] { "0000000000000000000000000000000000000000" };

        // The settings lack AccountUrl, so replication fails and the ArgumentNullException message
        // becomes UserFriendlyMessage.
        var failed = new Run(new ActiveCampaignSimpleDatasource(), new DatasourceReplicateRequest { JsonDatasourceSettings = "{\"ApiKey\":\"ac-7f3e9b21\"}", Hashes = stored });
        // Carriage returns are stripped so that the comparison holds whichever newline the
        // exception message uses.
        Assert.Equal(new[] { "Failed: Value cannot be null.\nParameter name: AccountUrl" }, failed.Ends.Select(e => e.Replace("\r", "")));
        Assert.Empty(failed.Deleted);

        var cancelled = new Run(new ActiveCampaignSimpleDatasource(), new DatasourceReplicateRequest { JsonDatasourceSettings = Good, PortionSize = 5, Hashes = stored }, cancel: true);
        Assert.Equal(new[] { "Cancelled" }, cancelled.Ends);
        // 5 is exactly one portion of PortionSize 5, handed out before Cancel took effect.
        Assert.Equal(5, cancelled.New.Count);
        Assert.Empty(cancelled.Deleted);
    }
}
