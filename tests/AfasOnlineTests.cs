/*
 * Tests AfasOnlineApi, whose settings are comma-separated key=value pairs. It covers the
 * credential check through Test, parsing of a trailing comma and of an '=' inside the password,
 * how the preview mixes organisations and persons, and the export contents.
 */
using System.IO;
using AfasOnlineDatasourceDll;
using Xunit;

[Collection("stub")]
public class AfasOnlineTests
{
    static AfasOnlineApi Api(string password)
    {
        var api = new AfasOnlineApi();
        // The password comes last in the string, so each test can append unusual text to it.
        api.SetSettings("environmentid=O12345AA,userid=47110,password=" + password);
        return api;
    }

    [Fact]
    public void TestAcceptsTheCredentials() => Assert.Equal("", Api("Tulp2024").Test());

    [Fact]
    public void WrongPasswordFailsTheTest() => Assert.Equal("Communication failed. Please check your credentials.", Api("wrong").Test());

    /// <summary>
    /// The trailing comma yields an empty extra pair, which must not disturb the three real
    /// settings.
    /// </summary>
    [Fact]
    public void TrailingCommaKeepsTheSettings() => Assert.Equal("", Api("Tulp2024,").Test());

    [Fact]
    public void PasswordMayHoldAnEqualsSign()
    {
        // The server accepts "Tulp=2024" for this test only, and the finally block restores the
        // normal data.
        StubServer.SetData(StubServer.Data("afas").Replace("\"Tulp2024\"", "\"Tulp=2024\""));
        // Passes only if the '=' inside the value stays part of the password.
        try { Assert.Equal("", Api("Tulp=2024").Test()); }
        finally { StubServer.SetData(StubServer.Data("afas")); }
    }

    [Fact]
    public void PreviewFillsUpWithPersonsAfterTheDistinctOrganisations()
    {
        string text = Api("Tulp2024").RequestData(4);
        // 4 organisation rows of which one repeats: 3 organisations, then 1 person
        Assert.Contains("Karin van Dam", text);
        Assert.DoesNotContain("Ruud Hendriks", text);
        // Splitting on the name yields one more part than it has occurrences, so 1 means the
        // repeated organisation appears only once.
        Assert.Equal(1, text.Split(new[] { "Tuincentrum Groenrijk" }, System.StringSplitOptions.None).Length - 1);
    }

    [Fact]
    public void ExportWritesEveryContactOnce()
    {
        string file = Path.GetTempFileName();
        Assert.True(Api("Tulp2024").ExportData(file));
        string[] lines = File.ReadAllLines(file);
        File.Delete(file);
        Assert.Equal(7, lines.Length);
        // Quotes inside a name are doubled in the CSV, and every column is quoted even when it is
        // empty.
        Assert.Equal("\"10003\",\"Bouwbedrijf \"\"De Toren\"\"\",\"\",\"+31 40 2440000\",\"\",\"\",\"+31 6 40404040\",\"\",\"\",\"Organisatie\"", lines[3]);
        Assert.Equal("\"20003\",\"Els Mulder\",\"\",\"\",\"\",\"+31 40 2440001\",\"\",\"\",\"\",\"Persoon\"", lines[6]);
    }
}
