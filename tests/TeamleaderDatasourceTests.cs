/*
 * Checks a datasource's COM class against the stub server: the connection test with the right and
 * a wrong secret, the preview format, the export file, and paging through more contacts than one
 * page holds. Settings are comma-separated key=value pairs. Export writes to a temporary file,
 * reads its lines and deletes it.
 */
using System.IO;
using System.Linq;
using TeamleaderDatasourceDll;
using Xunit;

[Collection("stub")]
public class TeamleaderDatasourceTests
{
    const string Settings = "apigroup=12345,apisecret=tl-secret-0815";

    static TeamleaderDatasourceDelphiComDll Com(string settings)
    {
        var com = new TeamleaderDatasourceDelphiComDll();
        com.SetSettings(settings);
        return com;
    }

    static string[] Export()
    {
        string file = Path.GetTempFileName();
        // ExportData must report success before the file is read.
        Assert.True(Com(Settings).ExportData(file));
        string[] lines = File.ReadAllLines(file);
        File.Delete(file);
        return lines;
    }

    [Fact]
    public void TestSucceedsWithTheSecret() => Assert.Equal("", Com(Settings).Test());

    [Fact]
    public void TestWithAWrongSecretAsksToCheckIt() => Assert.StartsWith("Failed to connect", Com("apigroup=12345,apisecret=wrong").Test());

    [Fact]
    public void PreviewGivesHeaderTypesAndRecords()
    {
        string preview = Com(Settings).RequestData(1);
        // RequestData(1) gives three quoted rows: the header, the column types with S for the
        // phone number and C for the rest, and one record; quotes inside each row are doubled
        // because the row is quoted again.
        Assert.Equal("\"\"\"PhoneNumber\"\",\"\"PhoneLabel\"\",\"\"Identifier\"\",\"\"DisplayName\"\",\"\"Type\"\",\"\"PopUpUri\"\"\",\"\"\"S\"\",\"\"C\"\",\"\"C\"\",\"\"C\"\",\"\"C\"\",\"\"C\"\"\","
            + "\"\"\"+32 9 123 45 67\"\",\"\"telephone\"\",\"\"301\"\",\"\"Janssens, Jan\"\",\"\"Contact\"\",\"\"\"\"\"", preview);
    }

    [Fact]
    public void ExportWritesContactAndCompanyNumbers()
    {
        string[] lines = Export();
        // Each phone number is its own line, so contact 301 appears once for telephone and once
        // for gsm; contacts come before companies, and PopUpUri is empty.
        Assert.Equal(new[] {
            "\"PhoneNumber\",\"PhoneLabel\",\"Identifier\",\"DisplayName\",\"Type\",\"PopUpUri\"",
            "\"+32 9 123 45 67\",\"telephone\",\"301\",\"Janssens, Jan\",\"Contact\",\"\"",
            "\"+32 470 12 34 56\",\"gsm\",\"301\",\"Janssens, Jan\",\"Contact\",\"\"",
            "\"+32 475 98 76 54\",\"gsm\",\"302\",\"Peeters, Els\",\"Contact\",\"\"",
            "\"+32 3 555 01 01\",\"telephone\",\"401\",\"Brouwerij De Hop NV\",\"Company\",\"\"",
            "\"+32 2 555 02 02\",\"telephone\",\"402\",\"Teamwork BVBA\",\"Company\",\"\"" }, lines);
    }

    [Fact]
    public void ExportPagesThroughMoreThanOnePageOfContacts()
    {
        // 150 contacts with one gsm number each, ids 0 to 149.
        string contacts = string.Join(",", Enumerable.Range(0, 150).Select(i => "{\"id\":" + i + ",\"forename\":\"F\",\"surname\":\"S" + i + "\",\"gsm\":\"+32 470 00 0" + i + "\"}"));
        StubServer.SetData("{\"teamleader\":{\"api_group\":\"12345\",\"api_secret\":\"tl-secret-0815\",\"contacts\":[" + contacts + "],\"companies\":[]}}");
        try
        {
            string[] lines = Export();
            // A header plus 150 rows, and the last row being contact 149 shows the export went
            // past the first page.
            Assert.Equal(151, lines.Length);
            Assert.StartsWith("\"+32 470 00 0149\",\"gsm\",\"149\"", lines.Last());
        }
        finally
        {
            StubServer.SetData(StubServer.Data("teamleader"));
        }
    }
}
