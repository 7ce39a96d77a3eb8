/*
 * Starts the host executable under mono in its build output folder and writes one getinfo command
 * to its standard input. It reads standard output until the GetInfoResult line, then sends quit.
 * Each theory case gives a datasource type, the JSON request sent to it, and the exact compact
 * JSON expected back along with a null ErrorMessage.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

// Each "Legacy": true entry of 020's config.json loaded by VELVOVIK2017.exe from Datasources/
// (its DLL and class, through TDatasourceLegacy) and asked a getinfo. ActiveCampaign's entry is
// run by BackendTests.
[Collection("stub")]
public class LegacyDatasourcesTests
{
    /// <summary>
    /// These settings are embedded in the first case's request, which asks for the connectors
    /// resource.
    /// </summary>
    const string AfasSettings = "{\"ProfitServicesUrl\":\"https://localhost/profitrestservices/\",\"TokenXml\":\"<token><version>1</version><data>5A1B9C7E2D4F</data></token>\"}";

    [Theory]
    [InlineData("Afas2017", "{\"Resource\":\"connectors\",\"Settings\":" + AfasSettings + "}", "[{\"ConnectorId\":\"CTI_Export\",\"Description\":\"CTI export of organisations and contacts\"}]")]
    [InlineData("Carerix", "{\"Resource\":\"info\"}", "[\"Companies\"]")]
    [InlineData("PipelineDeals", "{\"Resource\":\"info\"}", "[\"Companies\",\"People\"]")]
    [InlineData("Simplicate", "{\"Resource\":\"info\"}", "[\"Organization\",\"Person\"]")]
    [InlineData("SimplicateDatasource", "{\"Resource\":\"info\"}", "[\"Organization\",\"Person\"]")]
    public void GetInfo_loads_the_entry_and_answers(string type, string request, string expected)
    {
        var info = new ProcessStartInfo("mono", "VELVOVIK2017.exe")
        {
            WorkingDirectory = Path.Combine(StubServer.Root, "020_VELVOVIK2017", "bin", "Debug"),
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true
        };
        // MONO_IOMAP=all lets mono resolve file paths regardless of letter case and slash
        // direction.
        info.EnvironmentVariables["MONO_IOMAP"] = "all";
        using (var process = Process.Start(info))
        {
            process.StandardInput.WriteLine("getinfo {\"DatasourceType\":\"" + type + "\",\"Request\":" + request + "}");
            string line;
            // Lines before the result are skipped; if the output ends without one, line is null
            // and the NotNull check catches it.
            while ((line = process.StandardOutput.ReadLine()) != null && !line.StartsWith("GetInfoResult "))
            {
            }
            process.StandardInput.WriteLine("quit");
            // Waits at most ten seconds for the host to exit after quit.
            process.WaitForExit(10000);
            Assert.NotNull(line);
            var result = JObject.Parse(line.Substring("GetInfoResult ".Length));
            // Compact formatting keeps the string comparison free of whitespace differences.
            Assert.Equal(expected, result["GetInfoResult"].ToString(Newtonsoft.Json.Formatting.None));
            Assert.Equal(JTokenType.Null, result["ErrorMessage"].Type);
        }
    }
}
