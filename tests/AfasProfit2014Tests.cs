/*
 * Tests AfasProfit2014Api against the StubServer data "afasprofit2014": the credential check,
 * preview and export. ManyRows makes the connector return more rows than one page holds. In the
 * failure tests, an OnProgress handler changes the server data or deletes the target directory
 * after the first batch, so that a later page or write fails and ExportData must return false.
 */
using System.IO;
using System.Linq;
using AfasProfit2014DatasourceDll;
using Newtonsoft.Json.Linq;
using Xunit;

// 002 through its COM class against the stand-in GetConnector (data/afasprofit2014.json, connector BravaLor).
[Collection("stub")]
public class AfasProfit2014Tests
{
    static AfasProfit2014Api Api(string password)
    {
        var api = new AfasProfit2014Api();
        // server=localhost sends the requests to StubServer.
        api.SetSettings("environmentid=PROFIT14,userid=bravalor,password=" + password + ",server=localhost");
        return api;
    }

    /// <summary>
    /// Replaces the connector's rows with 1001 people, one more than the page of 1000 mentioned
    /// below, so that an export needs a second page.
    /// </summary>
    static JObject ManyRows()
    {
        var data = JObject.Parse(StubServer.Data("afasprofit2014"));
        // The persons are numbered 1 to 1001, so the last line can be checked by name.
        data["afasprofit2014"]["connectors"]["BravaLor"] = new JArray(Enumerable.Range(1, 1001).Select(i => new JObject { ["Organisatie_persoon__intern_"] = "P-" + i, ["Naam"] = "Persoon " + i }));
        return data;
    }

    [Fact]
    public void TestAcceptsTheCredentials() => Assert.Equal("", Api("Zon-2014").Test());

    [Fact]
    public void WrongPasswordFailsTheTest() =>
        Assert.Equal("Communication failed. Please check your credentials and BravaLor connector.", Api("wrong").Test());

    [Fact]
    public void EmptySettingsFailTheTestInsteadOfThrowing()
    {
        var api = new AfasProfit2014Api();
        api.SetSettings("");
        // Empty settings give the same message as wrong credentials instead of an exception.
        Assert.Equal("Communication failed. Please check your credentials and BravaLor connector.", api.Test());
    }

    [Fact]
    public void PreviewTakesOnlyTheRequestedRows()
    {
        string text = Api("Zon-2014").RequestData(3);
        // The first preview row holds the field names.
        Assert.StartsWith("\"\"\"Id\"\",\"\"Name\"\",\"\"Info\"\"", text);
        // Quotes inside the name are doubled twice: once inside the row, and again because the row
        // is a quoted field of the preview.
        Assert.Contains("\"\"P-40002\"\",\"\"Joost \"\"\"\"Joop\"\"\"\" de Wit\"\"", text);
        // Three rows stop before the organisation O-30002.
        Assert.DoesNotContain("O-30002", text);
    }

    [Fact]
    public void ExportWritesTheLabelsAndEveryRow()
    {
        string file = Path.GetTempFileName();
        Assert.True(Api("Zon-2014").ExportData(file));
        string[] lines = File.ReadAllLines(file);
        File.Delete(file);
        // A label line plus the data rows, as the 1002 lines for 1001 rows below confirm.
        Assert.Equal(5, lines.Length);
        Assert.Equal("\"P-40001\",\"Marieke Smit\",\"\",\"+31 35 6210012\",\"+31 35 5412233\",\"\",\"+31 6 21212121\",\"\",\"\",\"Persoon\"", lines[2]);
    }

    [Fact]
    public void ExportPagesPastTheFirstThousandRows()
    {
        var data = ManyRows();
        string file = Path.GetTempFileName();
        try
        {
            StubServer.SetData(data.ToString());
            Assert.True(Api("Zon-2014").ExportData(file));
            string[] lines = File.ReadAllLines(file);
            // 1001 data rows plus the label line.
            Assert.Equal(1002, lines.Length);
            Assert.StartsWith("\"P-1001\",\"Persoon 1001\"", lines[1001]);
        }
        finally
        {
            StubServer.SetData(StubServer.Data("afasprofit2014"));
            File.Delete(file);
        }
    }

    [Fact]
    public void ExportFailsWhenALaterPageFails()
    {
        var data = ManyRows();
        string file = Path.GetTempFileName();
        try
        {
            StubServer.SetData(data.ToString());
            var api = Api("Zon-2014");
            // Only the local copy changes here; the server keeps serving the old password until
            // the handler pushes this copy.
            data["afasprofit2014"]["environments"][0]["password"] = "changed";
            // The changed password is pushed after the first page, so the request for the next
            // page is refused and the whole export must report false.
            api.OnProgress += (index, count) => StubServer.SetData(data.ToString()); // after the first page of 1000
            Assert.False(api.ExportData(file));
        }
        finally
        {
            StubServer.SetData(StubServer.Data("afasprofit2014"));
            File.Delete(file);
        }
    }

    [Fact]
    public void ExportFailsWhenALaterBatchCannotBeWritten()
    {
        string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Directory.CreateDirectory(dir);
        try
        {
            StubServer.SetData(ManyRows().ToString());
            var api = Api("Zon-2014");
            // Deleting the directory after the first batch makes writing the next batch fail; the
            // Exists check avoids a second Delete on later progress calls.
            api.OnProgress += (index, count) => { if (Directory.Exists(dir)) Directory.Delete(dir, true); }; // after the first batch
            Assert.False(api.ExportData(Path.Combine(dir, "export.csv")));
        }
        finally
        {
            StubServer.SetData(StubServer.Data("afasprofit2014"));
        }
    }
}
