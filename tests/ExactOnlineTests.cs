/*
 * Runs the Exact Online datasource against StubServer's HTTP endpoint in two ways: through
 * ExactOnlineRestApi, whose settings are a refresh token and a base URI, and through the
 * lower-level OAuth2 client. Failure cases hook OnLog and swap StubServer's data mid-export so the
 * token stops matching. Each of those tests puts the original data back in a finally block, so
 * later tests in the "stub" collection see it. Other tests cover paging over divisions and pages,
 * the accounts-then-contacts order of an export, and reusing one object for repeated calls.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Cloud.Api.Rest;
using Cloud.Crm.ExactOnline;
using ExactOnlineDatasourceDll;
using Xunit;

[Collection("stub")]
public class ExactOnlineTests
{
    static ExactOnlineRestApi Api(string token)
    {
        var api = new ExactOnlineRestApi();
        // The baseuri pair sends every REST call to StubServer.Http.
        api.SetSettings("token=" + token + ",baseuri=" + StubServer.Http);
        return api;
    }

    [Fact]
    public void TestAcceptsTheRefreshToken() => Assert.Equal("", Api("eol-refresh-7f3a").Test());

    [Fact]
    public void WrongRefreshTokenFailsTheTest() => Assert.Equal("Unable to contact Exact Online API.", Api("no-such-token").Test());

    [Fact]
    public void TokenMayHoldEqualsSigns() => Assert.Equal("", Api("ZW9sLXJlZnJlc2gtYjY0=").Test());

    [Theory]
    [InlineData("Current Division: ")] // the divisions request fails
    [InlineData("Add record: 1:")]     // division 302's accounts request fails
    [InlineData("Add record: 4:")]     // the first contacts request fails
    public void ExportFailsWhenARequestFails(string logged)
    {
        // the token is revoked once the line is logged, so every later request gets 401
        var api = Api("eol-refresh-7f3a");
        // The swap happens inside the log callback, so the first request to fail is the one that
        // follows the matched line.
        api.OnLog += log => { if (log.Contains(logged)) StubServer.SetData(StubServer.Data("exactonline").Replace("eol-refresh-7f3a", "revoked")); };
        string file = Path.GetTempFileName();
        try
        {
            Assert.False(api.ExportData(file));
        }
        finally
        {
            File.Delete(file);
            // Restores the unmodified data even when the assertion throws.
            StubServer.SetData(StubServer.Data("exactonline"));
        }
    }

    [Fact]
    public void OneObjectServesManyCallsInARow()
    {
        // as in the host, which keeps the object: each sign-in must free its connection (Mono keeps 2 per host)
        var api = Api("eol-refresh-7f3a");
        // Six rounds go well past two connections, so each round depends on the earlier ones
        // having released theirs.
        for (int i = 0; i < 6; i++)
        {
            Assert.Equal("", api.Test());
            Assert.Contains("Graanhandel Smit", api.RequestData(3));
        }
    }

    [Fact]
    public void PreviewTakesAccountsOverPagesAndDivisions()
    {
        string text = Api("eol-refresh-7f3a").RequestData(4);
        // header, field map, then 3 accounts of division 301 (two pages) and the first of 302
        Assert.Contains("Hotel De Linde", text);
        Assert.Contains("Makelaardij Vos", text);
        // The four-record limit is reached before any contact and before the second account of
        // division 302.
        Assert.DoesNotContain("Jan Bakker", text);
        Assert.DoesNotContain("Niet Zichtbaar", text);
    }

    [Fact]
    public void ExportWritesAccountsThenContacts()
    {
        string file = Path.GetTempFileName();
        Assert.True(Api("eol-refresh-7f3a").ExportData(file));
        string[] lines = File.ReadAllLines(file);
        File.Delete(file);
        // Header plus seven records.
        Assert.Equal(8, lines.Length);
        Assert.StartsWith("\"Id\",\"Name\"", lines[0]);
        // Contacts follow the accounts. This contact's row ends with the type "Contact", a further
        // id, division 301 and a name.
        Assert.Equal("\"1d000000-0000-4000-8000-000000000002\",\"Sanne Jansen\",\"Hotel De Linde\",\"+31 20 6231124\",\"\",\"\",\"+31 20 4440001\",\"\",\"\",\"Contact\",\"1a4c2e10-0000-4000-8000-000000000003\",\"301\",\"Bakkerij de Wit BV\"", lines[6]);
    }

    [Fact]
    public void RestCallsGoToTheGivenBaseUri()
    {
        var client = new ExactOnlineOAuth2Client(StubServer.Http);
        string url = null;
        client.OnLog += (s, e) => { if (e.Message.StartsWith("Exact Online Api Call")) url = e.Message; };
        // One AutoResetEvent serves both waits; it resets after each WaitOne, so the second wait
        // needs a new Set.
        var done = new AutoResetEvent(false);
        client.Initialize();
        client.Authenticated += (s, e) => done.Set();
        client.Authenticate("eol-refresh-7f3a");
        // Authentication completes asynchronously; the five-second limit turns a hang into a test
        // failure.
        Assert.True(done.WaitOne(5000));
        string division = null;
        client.CurrentDivision<Cloud.Crm.ExactOnline.Model.Me>(r => { division = r.DataObject.d.results.First().CurrentDivision; done.Set(); });
        Assert.True(done.WaitOne(5000));
        Assert.Equal("301", division);
        // The logged call message holds the quoted URL, which must start with the base URI
        // followed by /api/v1/.
        Assert.Contains("\"" + StubServer.Http + "/api/v1/", url);
    }
}
