/*
 * Runs the PerfectView Online datasource with settings of api key, database id and user id, plus
 * an apiurl pointing its service proxy at StubServer. The preview checks cover the header and
 * field-type rows, and how a contact whose company number comes from its relation is shown. The
 * export test replaces StubServer's data with 60 generated relations, every tenth one inactive,
 * and restores the original data in a finally block. An unknown key must fail Test, RequestData
 * and ExportData alike.
 */
using System.IO;
using System.Linq;
using PerfectViewOnlineDatasourceDll;
using Xunit;

[Collection("stub")]
public class PerfectViewOnlineTests
{
    /// <summary>
    /// Keys ends with a comma so that an apiurl pair can be appended directly.
    /// </summary>
    const string Keys = "databaseid=5d1c0a7e-0000-4000-8000-000000000002,userid=5d1c0a7e-0000-4000-8000-000000000003,";
    const string Good = "apikey=5d1c0a7e-0000-4000-8000-000000000001," + Keys;
    static string Url => StubServer.Http + "/V1/perfectview.asmx";

    static PerfectViewOnlineApiV1 Create(string settings)
    {
        var datasource = new PerfectViewOnlineApiV1();
        datasource.SetSettings(settings);
        return datasource;
    }

    [Fact]
    public void Test_signs_in_at_the_apiurl_setting()
    {
        Assert.Equal("", Create(Good + "apiurl=" + Url).Test());
        // The apiurl setting reaches the proxy: nothing listens there, so the test fails.
        Assert.NotEqual("", Create(Good + "apiurl=http://127.0.0.1:1/V1/perfectview.asmx").Test());
    }

    [Fact]
    public void Preview_stops_at_count_and_names_a_relationship_number_after_its_relation()
    {
        string preview = Create(Good + "apiurl=" + Url).RequestData(2);
        // The labels row opens the preview, and the types row follows it.
        Assert.StartsWith("\"\"\"Id\"\",\"\"Name\"\",\"\"Info\"\",\"\"ComFax\"\",", preview);
        Assert.Contains(",\"\"\"C\"\",\"\"C\"\",\"\"C\"\",\"\"S\"\",", preview);
        Assert.Contains("\"\"Bakkerij Hendriks\"\",\"\"Utrecht\"\",\"\"030 555 0202\"\",\"\"\"\",\"\"030 555 0201\"\"", preview);
        // Jan's company number comes from his relation: his name carries it, COM_phone is dropped.
        Assert.Contains("\"\"Jan Hendriks (Bakkerij Hendriks)\"\",\"\"Owner\"\",\"\"\"\",\"\"\"\",\"\"\"\",", preview);
        Assert.DoesNotContain("Sanne", preview);
    }

    [Fact]
    public void Export_reads_every_page_and_skips_inactive_relations()
    {
        // Relation i gets an id ending in i as two digits, the name R followed by i, and one
        // contact phone whose value is i. IsInactive is true when i is a multiple of ten.
        string relations = string.Join(",", Enumerable.Range(1, 60).Select(i => "{\"Id\":\"a0000000-0000-4000-8000-0000000000" + i.ToString("00") + "\",\"DisplayName\":\"R" + i
            + "\",\"Info\":\"\",\"IsInactive\":" + (i % 10 == 0 ? "true" : "false") + ",\"TelephoneNumbers\":[{\"Type\":\"Contact\",\"Name\":\"R\",\"Field\":\"CON_phone\",\"Value\":\"" + i + "\"}]}"));
        StubServer.SetData("{\"perfectview\":{\"credentials\":[{\"ApiKey\":\"5d1c0a7e-0000-4000-8000-000000000001\",\"DatabaseId\":\"5d1c0a7e-0000-4000-8000-000000000002\",\"UserId\":\"5d1c0a7e-0000-4000-8000-000000000003\"}],\"relations\":[" + relations + "]}}");
        try
        {
            string file = Path.GetTempFileName();
            Assert.True(Create(Good + "apiurl=" + Url).ExportData(file));
            string[] lines = File.ReadAllLines(file);
            // Sixty relations minus the six inactive ones (10, 20 … 60) leave 54 lines after the
            // header.
            Assert.Equal(1 + 54, lines.Length);
            // The last line is relation 59, with its number in the ninth column and the other
            // columns empty.
            Assert.Equal("\"a0000000-0000-4000-8000-000000000059\",\"R59\",\"\",\"\",\"\",\"\",\"\",\"\",\"59\",\"\",\"\",\"\"", lines[54]);
            Assert.DoesNotContain(lines, l => l.Contains("\"R50\""));
            File.Delete(file);
        }
        finally
        {
            StubServer.SetData(StubServer.Data("perfectview"));
        }
    }

    [Fact]
    public void Unknown_api_key_fails_every_verb()
    {
        var datasource = Create("apikey=5d1c0a7e-0000-4000-8000-000000000009," + Keys + "apiurl=" + Url);
        string file = Path.GetTempFileName();
        // Deleting the temp file lets the last check prove that the failed export creates no file.
        File.Delete(file);
        Assert.StartsWith("Communication with PerfectView Online failed.", datasource.Test());
        // On failure, RequestData returns an empty string.
        Assert.Equal("", datasource.RequestData(5));
        Assert.False(datasource.ExportData(file));
        Assert.False(File.Exists(file));
    }
}
