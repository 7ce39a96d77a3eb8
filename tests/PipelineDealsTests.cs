/*
 * Settings are a JSON object holding only the ApiKey. The COM tests check Test, the tail of a
 * two-record preview, and a full export. The last test drives the RUS2015 datasource through its
 * IDatasource events with a portion size of 3.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BravaLor.Datasources.PipelineDeals.DelphiComDll;
using BravaLor.Datasources.PipelineDeals.RUS2015;
using BravaLor.Datasources.RUS2015.Interface;
using Xunit;

// 008 through its COM class as the host joins it, and its reading in portions.
[Collection("stub")]
public class PipelineDealsTests
{
    const string Good = "{\"ApiKey\":\"pd-7Hq2LmX9\"}";

    static PipelineDealsDatasourceDelphiComDll Com(string settings)
    {
        var com = new PipelineDealsDatasourceDelphiComDll();
        com.SetSettings(settings);
        return com;
    }

    [Fact]
    public void Test_accepts_the_key() => Assert.Equal("", Com(Good).Test());

    [Fact]
    public void Preview_starts_with_the_companies()
    {
        // Both preview records are numbers of one company, fax first and then phone1.
        Assert.EndsWith(",\"\"\"+1 206 555 0199\"\",\"\"fax\"\",\"\"5101\"\",\"\"Northwind Traders\"\",\"\"Company\"\"\","
            + "\"\"\"+1 206 555 0100\"\",\"\"phone1\"\",\"\"5101\"\",\"\"Northwind Traders\"\",\"\"Company\"\"\"", Com(Good).RequestData(2));
    }

    [Fact]
    public void Export_reads_companies_then_people()
    {
        string file = Path.GetTempFileName();
        Assert.True(Com(Good).ExportData(file));
        string[] lines = File.ReadAllLines(file);
        File.Delete(file);
        // Header plus ten number lines: companies first, people last.
        Assert.Equal(11, lines.Length);
        Assert.Equal("\"+1 206 555 3413\",\"fax\",\"7203\",\"Leverling\",\"Person\"", lines[10]);
        Assert.DoesNotContain(lines, l => l.Contains("Fabrikam"));
    }

    [Fact]
    public void Wrong_key_is_refused_and_an_empty_key_is_asked_for()
    {
        Assert.Equal("Failed to connect: the credentials were refused. Please check the settings.", Com("{\"ApiKey\":\"wrong\"}").Test());
        // An empty key gets a different message from a key that is refused.
        Assert.StartsWith("Failed to connect: Please provide a valid ApiKey.", Com("{\"ApiKey\":\"\"}").Test());
    }

    [Fact]
    public void Replicate_in_small_portions_keeps_the_records_buffered_at_the_end()
    {
        IDatasource datasource = new PipelineDealsSimpleDatasource();
        var records = new List<object>();
        int total = -1;
        // Records arrive in batches through the new-records event, and the completed event carries
        // the total.
        datasource.OnDatasourceNewHashRecords += (s, e) => records.AddRange(e.Records.Select(r => r.Data));
        datasource.OnDatasourceReplicationCompleted += (s, e) => total = e.TotalCount;
        // A portion size of 3 splits 10 records into 3, 3, 3 and 1, so the final single record
        // must still be passed on before completion.
        datasource.Replicate(new DatasourceReplicateRequest { JsonDatasourceSettings = Good, PortionSize = 3 });
        Assert.Equal(10, total);
        Assert.Equal(10, records.Count);
    }
}
