/*
 * Runs the Exchange Web Services datasource through its SetSettings, Test, RequestData and
 * ExportData calls against a local EWS endpoint. Settings are built as comma-separated key=value
 * pairs. An empty serviceurl makes the datasource use autodiscover, which changes where a wrong
 * password fails. One account has contacts; the other has an empty folder and a password that
 * contains an equals sign.
 */
using System.IO;
using EWSDatasourceDll;
using Xunit;

// 011 through its COM class against the stand-in's contacts and autodiscover service (data/ews.json).
[Collection("stub")]
public class EWSTests
{
    const string Url = "https://localhost/EWS/Exchange.asmx";

    static ExchangeWebServices Create(string password, string serviceurl, string username = "jan@localhost")
    {
        var api = new ExchangeWebServices();
        // The password is not escaped, so the equals-sign test checks that a value holding '='
        // still reaches the sign-in intact.
        api.SetSettings("username=" + username + ",password=" + password + ",serviceurl=" + serviceurl);
        return api;
    }

    [Fact]
    public void Test_passes_with_a_serviceurl_and_with_autodiscover()
    {
        Assert.Equal("", Create("Welkom-01", Url).Test());
        Assert.Equal("", Create("Welkom-01", "").Test());
    }

    [Fact]
    public void Wrong_password_fails_at_the_folder_or_at_autodiscover()
    {
        Assert.Equal("Test failed. Please check your credentials", Create("wrong", Url).Test());
        // Without a serviceurl, autodiscover already refuses the wrong password, so the result is
        // the communication error rather than the credentials message.
        Assert.StartsWith("Communication failed.", Create("wrong", "").Test());
    }

    [Fact]
    public void Password_may_hold_an_equals_sign() => Assert.Equal("", Create("Zomer=2024", Url, "kim@localhost").Test());

    [Fact]
    public void Export_of_an_empty_folder_writes_the_labels()
    {
        string file = Path.GetTempFileName();
        Assert.True(Create("Zomer=2024", Url, "kim@localhost").ExportData(file));
        string[] lines = File.ReadAllLines(file);
        File.Delete(file);
        // For an empty folder, only the label line is written.
        Assert.Single(lines);
    }

    [Fact]
    public void Preview_pages_past_an_item_that_is_no_contact()
    {
        string preview = Create("Welkom-01", Url).RequestData(3);
        // Preview text wraps each CSV row in quotes and doubles every inner quote, so the labels
        // begin with three quotes.
        Assert.StartsWith("\"\"\"Title\"\",\"\"GivenName\"\"", preview);
        // A row of one-letter field types follows the labels.
        Assert.Contains("\"\"C\"\",\"\"S\"\"", preview);
        Assert.Contains("\"\"Kees\"\"", preview);
    }

    [Fact]
    public void Export_writes_the_labels_and_every_contact()
    {
        string file = Path.GetTempFileName();
        Assert.True(Create("Welkom-01", Url).ExportData(file));
        string[] lines = File.ReadAllLines(file);
        File.Delete(file);
        // One label line plus three contacts.
        Assert.Equal(4, lines.Length);
        Assert.StartsWith("\"\",\"Kees\",\"\",\"Bakker\"", lines[3]);
        Assert.Contains("\"+31 10 555 0309\",\"+31 10 555 0301\"", lines[3]);
        Assert.Contains("\"00000000A1B2C3D401\",\"https://localhost/owa/?ItemID=AAMkAGI1-c1&", lines[1]);
    }
}
