/*
 * Exercises the Highrise datasource through its COM class, whose settings are token and uri pairs,
 * and directly through the people endpoint. The tests pin down the preview text layout and the
 * export's line count across pages of people and companies. They also pin down that a later page
 * is requested by offset. The last test rewrites StubServer's highrise data to 600 single-number
 * companies and no people, and restores it in a finally block.
 */
using System.IO;
using System.Linq;
using BravaLor.Datasources.Highrise.Endpoints;
using HighriseDatasourceDll;
using Newtonsoft.Json.Linq;
using Xunit;

[Collection("stub")]
public class HighriseDatasourceTests
{
    const string Settings = "token=hr-token-4711,uri=https://localhost";

    static HighriseDatasourceDelphiComDll Com(string settings)
    {
        var com = new HighriseDatasourceDelphiComDll();
        com.SetSettings(settings);
        return com;
    }

    [Fact]
    public void TestSucceedsWithTheToken() => Assert.Equal("", Com(Settings).Test());

    [Fact]
    public void TestWithAWrongTokenAsksToCheckIt() => Assert.StartsWith("Failed to connect", Com("token=wrong,uri=https://localhost").Test());

    [Fact]
    public void PreviewGivesHeaderTypesAndRecords()
    {
        string preview = Com(Settings).RequestData(2);
        // The preview holds the header row, a row of field types and then two records, each row
        // quoted again as one cell. The two records are one person's work and mobile numbers, so
        // the limit counts numbers, not people.
        Assert.Equal("\"\"\"PhoneNumber\"\",\"\"PhoneLabel\"\",\"\"Identifier\"\",\"\"DisplayName\"\",\"\"Type\"\",\"\"PopUpUri\"\"\",\"\"\"S\"\",\"\"C\"\",\"\"C\"\",\"\"C\"\",\"\"C\"\",\"\"C\"\"\","
            + "\"\"\"+31 20 123 4567\"\",\"\"Work\"\",\"\"101\"\",\"\"Smith, Anna\"\",\"\"Person\"\",\"\"https://localhost/people/101\"\"\","
            + "\"\"\"+31 6 1234 5678\"\",\"\"Mobile\"\",\"\"101\"\",\"\"Smith, Anna\"\",\"\"Person\"\",\"\"https://localhost/people/101\"\"\"", preview);
    }

    [Fact]
    public void ExportWritesEveryPersonPastTheFirstPageAndTheCompanies()
    {
        string file = Path.GetTempFileName();
        Assert.True(Com(Settings).ExportData(file));
        string[] lines = File.ReadAllLines(file);
        File.Delete(file);
        // 520 people (one without, one with two numbers) and 3 company numbers, after the header
        Assert.Equal(1 + 520 + 3, lines.Length);
        Assert.Contains("\"+31 20 555 0519\",\"Work\",\"10519\",\"Person 519, Test\",\"Person\",\"https://localhost/people/10519\"", lines);
        // Companies come after all people, so the last line is a company number.
        Assert.Equal("\"+44 161 496 0002\",\"Work\",\"202\",\"Globex, Ltd\",\"Company\",\"https://localhost/companies/202\"", lines.Last());
    }

    [Fact]
    public void PreviewPastTheFirstPageRequestsTheNextPageByOffset()
    {
        // the second page is asked for as people.xml?n=500, not under an escaped path
        string preview = Com(Settings).RequestData(510);
        Assert.EndsWith("\"\"\"+31 20 555 0509\"\",\"\"Work\"\",\"\"10509\"\",\"\"Person 509, Test\"\",\"\"Person\"\",\"\"https://localhost/people/10509\"\"\"", preview);
    }

    [Fact]
    public void PeopleEndpointHasNextUntilTheLastPageIsDrained()
    {
        var people = new HighriseApiPersonEndpoint("https://localhost", "hr-token-4711");
        // Five portions of 100 drain the first page, and HasNext stays true because a second page
        // exists.
        for (int i = 0; i < 5; i++)
            Assert.Equal(100, people.GetNextNumberReplicationData(100).Count());
        Assert.True(people.HasNext);
        // The last portion returns the 20 remaining numbers and clears HasNext.
        Assert.Equal(20, people.GetNextNumberReplicationData(100).Count());
        Assert.False(people.HasNext);
    }

    [Fact]
    public void ExportWritesCompaniesPastAPortionThatEndsTheFirstPage()
    {
        // no people; 600 companies of one number each, so the fifth portion of 100 empties the first page of 500
        var data = JObject.Parse(StubServer.Data("highrise"));
        // With the people list empty, the export goes straight to the companies.
        data["highrise"]["people"] = new JArray();
        data["highrise"]["people_count"] = 0;
        data["highrise"]["companies"] = new JArray(Enumerable.Range(0, 600).Select(i => JObject.Parse("{\"id\":" + (1000 + i) + ",\"name\":\"C" + i + "\",\"phones\":[{\"location\":\"Work\",\"number\":\"+31 30 600 " + i + "\"}]}")));
        StubServer.SetData(data.ToString());
        string file = Path.GetTempFileName();
        try
        {
            Assert.True(Com(Settings).ExportData(file));
            // One header line plus one line per company shows that companies beyond the first page
            // of 500 were read too.
            Assert.Equal(1 + 600, File.ReadAllLines(file).Length);
        }
        finally
        {
            File.Delete(file);
            StubServer.SetData(StubServer.Data("highrise"));
        }
    }
}
