/*
 * Checks a datasource class against the stub server: the sign-in test, a password holding '=',
 * empty settings, the preview, paging through all users, and how each call behaves with a wrong
 * password. Create appends the server address to settings that end in url=.
 */
using System.IO;
using System.Linq;
using Xunit;
using ZendeskDatasourceDll;

[Collection("stub")]
public class ZendeskDatasourceTests
{
    const string Good = "username=agent@example.com,password=zd-secret,url=";

    static ZendeskDatasource Create(string settings)
    {
        var datasource = new ZendeskDatasource();
        datasource.SetSettings(settings + StubServer.Http);
        return datasource;
    }

    [Fact]
    public void Test_signs_in()
    {
        Assert.Equal("", Create(Good).Test());
    }

    [Fact]
    public void Password_may_hold_an_equals_sign()
    {
        // The stored password gets an '=' in it, so the test passes only if the password value is
        // read as everything after the first '='.
        StubServer.SetData(StubServer.Data("zendesk").Replace("\"zd-secret\"", "\"zd=secret\""));
        try { Assert.Equal("", Create("username=agent@example.com,password=zd=secret,url=").Test()); }
        finally { StubServer.SetData(StubServer.Data("zendesk")); }
    }

    [Fact]
    public void Empty_settings_fail_the_test_instead_of_throwing()
    {
        var datasource = new ZendeskDatasource();
        datasource.SetSettings("");
        // With nothing set, Test returns the general failure text rather than throwing.
        Assert.Equal("Communication failed.", datasource.Test());
    }

    [Fact]
    public void Preview_gives_header_map_and_the_asked_number_of_users()
    {
        string preview = Create(Good).RequestData(2);
        // Header, then types with S for the phone column, then two users; the name holding quotes
        // shows them doubled twice, once inside the row and once when the row is quoted again.
        Assert.Equal("\"\"\"Id\"\",\"\"Name\"\",\"\"Info\"\",\"\"Phone\"\"\",\"\"\"C\"\",\"\"C\"\",\"\"C\"\",\"\"S\"\"\","
            + "\"\"\"361001\"\",\"\"Anna de Vries\"\",\"\"anna@example.com\"\",\"\"+31 20 555 0101\"\"\","
            + "\"\"\"361002\"\",\"\"Bram \"\"\"\"B\"\"\"\" Jansen\"\",\"\"bram@example.com\"\",\"\"+31 30 555 0102\"\"\"", preview);
    }

    [Fact]
    public void Export_follows_next_page_to_the_last_user()
    {
        // 130 users with a null email, which the export writes as an empty field.
        string users = string.Join(",", Enumerable.Range(1, 130).Select(i => "{\"id\":" + i + ",\"name\":\"User " + i + "\",\"email\":null,\"phone\":\"+31 20 555 " + i + "\"}"));
        StubServer.SetData("{\"zendesk\":{\"credentials\":[{\"username\":\"agent@example.com\",\"password\":\"zd-secret\"}],\"users\":[" + users + "]}}");
        try
        {
            string file = Path.GetTempFileName();
            Assert.True(Create(Good).ExportData(file));
            string[] lines = File.ReadAllLines(file);
            // A header plus 130 rows, so the export kept following the next page up to the last
            // user.
            Assert.Equal(131, lines.Length);
            Assert.Equal("\"130\",\"User 130\",\"\",\"+31 20 555 130\"", lines[130]);
            File.Delete(file);
        }
        finally
        {
            StubServer.SetData(StubServer.Data("zendesk"));
        }
    }

    [Fact]
    public void Wrong_password_fails_every_verb()
    {
        var datasource = Create("username=agent@example.com,password=wrong,url=");
        string file = Path.GetTempFileName();
        // The temp file is removed first so the final check shows that ExportData created no file.
        File.Delete(file);
        Assert.Equal("Communication failed.", datasource.Test());
        // RequestData signals the failure with an empty string rather than an exception.
        Assert.Equal("", datasource.RequestData(5));
        Assert.False(datasource.ExportData(file));
        Assert.False(File.Exists(file));
    }
}
