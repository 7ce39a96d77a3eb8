/*
 * Drives the Afas2017 datasource through Afas2017DatasourceDelphiComDll, configured by Com with a
 * profit services URL, a token XML and an InSite URL. It also calls GetInfo on
 * Afas2017SimpleDatasource, which is created by reflection from the same assembly. The tests cover
 * the token check, preview, export and connector listing against StubServer; swapping the token is
 * enough to switch from success to failure.
 */
using System;
using System.IO;
using BravaLor.Datasources.Afas.DelphiComDll;
using BravaLor.Datasources.RUS2015.Interface;
using Newtonsoft.Json;
using Xunit;

// 006 through its COM class as the host joins it, and GetInfo as the Back end calls it.
[Collection("stub")]
public class Afas2017Tests
{
    const string Token = "<token><version>1</version><data>5A1B9C7E2D4F</data></token>";
    const string Url = "https://localhost/profitrestservices/";

    static Afas2017DatasourceDelphiComDll Com(string token = Token)
    {
        var com = new Afas2017DatasourceDelphiComDll();
        // Serializing an anonymous object escapes the token XML properly inside the JSON string.
        com.SetSettings(JsonConvert.SerializeObject(new { ProfitServicesUrl = Url, TokenXml = token, InSiteUrl = "https://localhost/insite/" }));
        return com;
    }

    [Fact]
    public void Test_accepts_the_token() => Assert.Equal("", Com().Test());

    [Fact]
    public void Preview_gives_one_record_per_filled_phone_column()
    {
        // An organisation with two filled phone columns gives two records, each labelled with its
        // column name, so the 2-row preview holds just that one organisation.
        Assert.EndsWith(",\"\"\"+31 20 555 0101\"\",\"\"TelWerk\"\",\"\"10001\"\",\"\"Bakkerij De Molen B.V.\"\",\"\"Organisatie\"\"\","
            + "\"\"\"+31 20 555 0102\"\",\"\"FaxWerk\"\",\"\"10001\"\",\"\"Bakkerij De Molen B.V.\"\",\"\"Organisatie\"\"\"", Com().RequestData(2));
    }

    [Fact]
    public void Export_writes_every_phone_and_skips_rows_without_one()
    {
        string file = Path.GetTempFileName();
        Assert.True(Com().ExportData(file));
        string[] lines = File.ReadAllLines(file);
        File.Delete(file);
        Assert.Equal(10, lines.Length);
        // Contact-level columns carry a "Contact" prefix in their label, and a department row is
        // typed "Afdeling bij organisatie".
        Assert.Equal("\"+31 30 555 0211\",\"ContactFaxWerk\",\"20002\",\"Inkoop\",\"Afdeling bij organisatie\"", lines[9]);
        // A person without any phone number produces no line at all.
        Assert.DoesNotContain(lines, l => l.Contains("Kees Zonder Nummer"));
    }

    [Fact]
    public void Wrong_token_fails_test_and_export()
    {
        // With a bad token the failure already occurs at endpoint detection, and Test returns its
        // message instead of throwing.
        Assert.Equal("Failed to connect: Failed to detect GetConnector Endpoints", Com("<token>wrong</token>").Test());
        string file = Path.GetTempFileName();
        // ExportData reports the same failure by returning false.
        Assert.False(Com("<token>wrong</token>").ExportData(file));
        File.Delete(file);
    }

    [Fact]
    public void GetInfo_lists_the_connectors_with_the_settings_of_the_request()
    {
        // The type is looked up by name, and passing true lets Activator use a non-public
        // constructor.
        var datasource = (IDatasource)Activator.CreateInstance(typeof(Afas2017DatasourceDelphiComDll).Assembly.GetType("BravaLor.Datasources.Afas.RUS2015.Afas2017SimpleDatasource"), true);
        // The GetInfo request carries its own settings next to the resource name, so no
        // SetSettings call is needed.
        var info = datasource.GetInfo(JsonConvert.SerializeObject(new { Resource = "connectors", Settings = new { ProfitServicesUrl = Url, TokenXml = Token } }));
        Assert.Equal("[{\"ConnectorId\":\"CTI_Export\",\"Description\":\"CTI export of organisations and contacts\"}]", JsonConvert.SerializeObject(info));
    }
}
