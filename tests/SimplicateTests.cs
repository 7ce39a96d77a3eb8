/*
 * Checks one datasource two ways against the stub server. The first way uses its COM class,
 * configured through SetSettings and then asked to test the connection, preview rows or export to
 * a file. The second uses the datasource class through its IDatasource calls GetData and
 * Replicate. Settings builds the JSON settings pointing at the stub server, with an optional
 * secret and endpoint.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BravaLor.Datasources.RUS2015.Interface;
using BravaLor.Datasources.Simplicate.DelphiComDll;
using BravaLor.Datasources.Simplicate.RUS2015;
using Newtonsoft.Json.Linq;
using Xunit;

// 009 through its COM class as the host joins it, and SimplicateDatasource through its RUS2015 calls.
[Collection("stub")]
public class SimplicateTests
{
    /// <summary>
    /// Endpoint is left out of the JSON when it is null, so the COM tests run without one.
    /// </summary>
    static string Settings(string secret = "sim-secret-Zt31", string endpoint = null) =>
        "{\"Url\":\"" + StubServer.Http + "\",\"ApiKey\":\"sim-key-4Fq8\",\"ApiSecret\":\"" + secret + "\"" + (endpoint == null ? "" : ",\"Endpoint\":\"" + endpoint + "\"") + "}";

    static SimplicateDatasourceDelphiComDll Com(string settings)
    {
        var com = new SimplicateDatasourceDelphiComDll();
        com.SetSettings(settings);
        return com;
    }

    [Fact]
    public void Test_accepts_key_and_secret() => Assert.Equal("", Com(Settings()).Test());

    [Fact]
    public void Preview_starts_with_the_organizations()
    {
        // The preview is one CSV line whose items are themselves quoted rows with doubled quotes;
        // EndsWith checks only the last two rows, both organizations, and ignores whatever
        // precedes them.
        Assert.EndsWith(",\"\"\"+31 50 555 0400\"\",\"\"phone\"\",\"\"organization:a1\"\",\"\"Houtbouw Noord\"\",\"\"Organization\"\"\","
            + "\"\"\"+31 40 555 0500\"\",\"\"phone\"\",\"\"organization:a2\"\",\"\"Glashandel Zuid\"\",\"\"Organization\"\"\"", Com(Settings()).RequestData(2));
    }

    [Fact]
    public void Export_adds_the_work_numbers_of_organization_links()
    {
        string file = Path.GetTempFileName();
        Assert.True(Com(Settings()).ExportData(file));
        string[] lines = File.ReadAllLines(file);
        File.Delete(file);
        // The export holds eight lines: the sixth is a person's work mobile, and the organization
        // named below must not appear at all.
        Assert.Equal(8, lines.Length);
        Assert.Equal("\"+31 6 5555 0611\",\"work_mobile\",\"person:p1\",\"Marieke Bos\",\"Person\"", lines[5]);
        Assert.DoesNotContain(lines, l => l.Contains("Stil Archief"));
    }

    [Fact]
    public void Wrong_secret_fails_test_and_export()
    {
        // A wrong secret makes Test return this exact message, and ExportData reports false
        // instead of throwing.
        Assert.Equal("Failed to connect: The remote server returned an error: (401) Unauthorized.", Com(Settings("wrong")).Test());
        string file = Path.GetTempFileName();
        Assert.False(Com(Settings("wrong")).ExportData(file));
        File.Delete(file);
    }

    [Fact]
    public void SimplicateDatasource_reads_its_endpoint_and_finishes_getdata_and_replicate()
    {
        IDatasource datasource = new SimplicateDatasource();
        // Size 2 with the Person endpoint returns the first two persons as JSON objects, along
        // with a JSON field list that describes the phone column.
        var result = datasource.GetData(new DatasourceGetDataRequest { JsonDatasourceSettings = Settings(endpoint: "Person"), Size = 2 });
        Assert.Equal(new[] { "person:p1", "person:p2" }, result.Data.Select(r => (string)((JObject)r)["id"]));
        Assert.Contains("{\"Identifier\":\"phone\",\"FieldLabel\":\"phone\",\"FieldType\":\"Phone number\"}", result.JsonDatasourceFields);

        var ends = new List<string>();
        var records = new List<object>();
        // Handlers are attached before Replicate, and the assertions straight after it rely on
        // every event having been raised by then.
        datasource.OnDatasourceNewHashRecords += (s, e) => records.AddRange(e.Records.Select(r => r.Data));
        datasource.OnDatasourceReplicationCompleted += (s, e) => ends.Add("Completed " + e.TotalCount);
        datasource.OnDatasourceReplicationFailed += (s, e) => ends.Add("Failed " + e.Error);
        datasource.Replicate(new DatasourceReplicateRequest { JsonDatasourceSettings = Settings(endpoint: "Organization"), PortionSize = 2 });
        // With portions of two, the three organization records still end in exactly one Completed
        // event carrying their total, and with no Failed event.
        Assert.Equal(new[] { "Completed 3" }, ends);
        Assert.Equal(3, records.Count);
    }
}
