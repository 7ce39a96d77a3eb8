/*
 * Runs the VELVOVIK2017.exe back end as a child process under mono and speaks its line protocol:
 * each command is one line on standard input, and each event comes back as a line holding the
 * event name, a space and JSON. Start.Send collects output lines until one of the awaited events,
 * Events parses the JSON of one event name, and the files under Delta show which hashes the back
 * end kept. Most tests use Brightpearl on StubServer; two call TDatasourceBrightpearl directly,
 * and two run ActiveCampaign through the same commands.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BravaLor.Datasource2;
using Newtonsoft.Json.Linq;
using QuareBex;
using Xunit;

// The Back end service through its start VELVOVIK2017.exe (020), with Brightpearl (014) on the stand-in.
[Collection("stub")]
public class BackendTests
{
    const string Settings = "{\"AppReference\":\"backend\",\"AppToken\":\"acme-token\",\"Account\":\"acme\",\"Domain\":\"euw1.brightpearl.com\"}";
    /// <summary>
    /// The back end's build folder: the process's working directory and the root of its Delta hash
    /// files.
    /// </summary>
    static readonly string Bin = Path.Combine(StubServer.Root, "020_VELVOVIK2017", "bin", "Debug");

    /// <summary>VELVOVIK2017.exe, fed one task a line; Until returns its output lines up to the first of the given events.</summary>
    sealed class Start : IDisposable
    {
        readonly Process process;
        /// <summary>
        /// Filled on the process's output-reading thread and drained by Send; BlockingCollection
        /// hands lines between the two threads.
        /// </summary>
        readonly BlockingCollection<string> lines = new BlockingCollection<string>();

        public Start()
        {
            var info = new ProcessStartInfo("mono", "VELVOVIK2017.exe") { WorkingDirectory = Bin, UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
            // MONO_IOMAP=all lets mono resolve Windows-style paths regardless of case and
            // separator.
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            process = Process.Start(info);
            // A null Data marks the end of the stream and is not queued.
            process.OutputDataReceived += (s, e) => { if (e.Data != null) lines.Add(e.Data); };
            // Asynchronous reading starts only after the handler is attached, so no line is lost.
            process.BeginOutputReadLine();
        }

        public List<string> Send(string line, params string[] until)
        {
            process.StandardInput.WriteLine(line);
            var result = new List<string>();
            // Each wait lasts up to 30 seconds. If no awaited event arrives, the lines read so far
            // go into the TimeoutException to show where the back end stopped.
            while (lines.TryTake(out string output, 30000))
            {
                result.Add(output);
                // Matching the name plus a space accepts only that exact event name, not a longer
                // name that starts with it.
                if (until.Any(e => output.StartsWith(e + " ")))
                    return result;
            }
            throw new TimeoutException(string.Join("\n", result));
        }

        public void Dispose()
        {
            // Asks the back end to quit and kills it if it has not exited within 10 seconds.
            process.StandardInput.WriteLine("quit");
            if (!process.WaitForExit(10000))
                process.Kill();
        }
    }

    /// <summary>
    /// Drops the "Name " prefix and parses the rest of the line as JSON.
    /// </summary>
    static List<JToken> Events(List<string> lines, string name) =>
        lines.Where(l => l.StartsWith(name + " ")).Select(l => JToken.Parse(l.Substring(name.Length + 1))).ToList();

    /// <summary>
    /// The settings are inserted as raw JSON, not as a string, and UpdateReference is the guid with
    /// "-u" appended.
    /// </summary>
    static string Export(string guid, string settings = Settings, string action = "DataExport") =>
        "export {\"UpdateReference\":\"" + guid + "-u\",\"DatasourceType\":\"Brightpearl\",\"IntegrationGuid\":\"" + guid + "\",\"ActionId\":\"" + action + "\",\"DatasourceSettings\":" + settings + "}";

    static string HashFile(string guid)
    {
        // Deleting the stored hash file makes the first export for this guid start with no known
        // hashes; the path is returned so the test can count the stored lines.
        string path = Path.Combine(Bin, "Delta", guid + ".hash");
        File.Delete(path);
        return path;
    }

    /// <summary>The contact ids (second column) of the bulk-insert files that AddData named.</summary>
    static List<string> AddedIds(List<string> lines) =>
        Events(lines, "AddData").SelectMany(a => a["BulkInsertFiles"]).SelectMany(f => File.ReadAllLines((string)f["FilePath"])).Select(l => l.Split('\t')[1]).OrderBy(i => i).ToList();

    static void SetBrightpearl(Action<JObject> change)
    {
        // Parses the current data, lets the caller edit its brightpearl part, and writes the
        // result back.
        var data = JObject.Parse(StubServer.Data("brightpearl"));
        change((JObject)data["brightpearl"]);
        StubServer.SetData(data.ToString());
    }

    [Fact]
    public void Export_FirstAllNew_SecondOnlyChanges_PurgeAllAgain()
    {
        string hashFile = HashFile("bp-delta");
        try
        {
            using (var start = new Start())
            {
                var first = start.Send(Export("bp-delta"), "Completed", "Failed");
                // 6 contacts give records on the first export, and AddedIds lists them all as new.
                Assert.Equal(6, (int)Events(first, "Completed").Single()["TotalCount"]);
                Assert.Equal(new[] { "101", "102", "104", "105", "106", "107" }, AddedIds(first));
                // One stored hash line per exported record.
                Assert.Equal(6, File.ReadAllLines(hashFile).Length);

                // 102 leaves, 104 gets another number, 108 comes, 109 comes without a communication object
                SetBrightpearl(b =>
                {
                    var contacts = (JArray)b["accounts"]["acme"]["contacts"];
                    contacts.Where(c => (int)c["contactId"] == 102).Single().Remove();
                    contacts.Where(c => (int)c["contactId"] == 104).Single()["communication"]["telephones"]["SEC"] = "+31 30 555 0144";
                    contacts.Add(JObject.Parse("{\"contactId\":108,\"firstName\":\"Hans\",\"lastName\":\"Kok\",\"communication\":{\"telephones\":{\"PRI\":\"+32 2 555 0108\"}}}"));
                    contacts.Add(JObject.Parse("{\"contactId\":109,\"firstName\":\"Ida\",\"lastName\":\"Nijs\"}"));
                });
                var second = start.Send(Export("bp-delta"), "Completed", "Failed");
                // With stored hashes the second export is a delta, so no Purge is sent.
                Assert.DoesNotContain(second, l => l.StartsWith("Purge "));
                // Only the changed 104 and the new 108 are added; 109 has no communication object
                // and gives no record.
                Assert.Equal(new[] { "104", "108" }, AddedIds(second));
                // Two deletions: 102's record and the old record of 104.
                Assert.Equal(2, Events(second, "DeleteData").Single()["Data"].Count());
                Assert.Equal(6, (int)Events(second, "Completed").Single()["TotalCount"]);
                // 6 - 2 + 2 = 6 hashes after the delta.
                Assert.Equal(6, File.ReadAllLines(hashFile).Length);

                // PurgeDataExport sends one Purge and adds all 6 records again instead of deleting
                // any.
                var purge = start.Send(Export("bp-delta", action: "PurgeDataExport"), "Completed", "Failed");
                Assert.Single(Events(purge, "Purge"));
                Assert.Equal(6, AddedIds(purge).Count);
                Assert.Empty(Events(purge, "DeleteData"));
            }
        }
        finally
        {
            StubServer.SetData(StubServer.Data("brightpearl"));
        }
    }

    [Fact]
    public void GetData_ReturnsFieldsAndFirstRows()
    {
        using (var start = new Start())
        {
            var result = Events(start.Send("getdata {\"DatasourceType\":\"Brightpearl\",\"ReturnSize\":4,\"DatasourceSettings\":" + Settings + "}", "GetDataResult"), "GetDataResult").Single();
            Assert.Equal("", (string)result["FailReason"]);
            // Rows are arrays here, with the contact id in the first column; ReturnSize 4 gives
            // the first four.
            Assert.Equal(new[] { "101", "102", "104", "105" }, result["GetDataResult"]["Data"].Select(r => (string)r[0]));
            // JsonDatasourceFields is a JSON string inside the JSON event, hence the second parse.
            Assert.Equal("Mobile", (string)JArray.Parse((string)result["GetDataResult"]["JsonDatasourceFields"])[4]["Identifier"]);
        }
    }

    [Fact]
    public void GetInfo_Domains()
    {
        using (var start = new Start())
        {
            var result = Events(start.Send("getinfo {\"DatasourceType\":\"Brightpearl\",\"Request\":{\"Resource\":\"Domains\"}}", "GetInfoResult"), "GetInfoResult").Single();
            Assert.Equal(new[] { "euw1.brightpearl.com", "use1.brightpearl.com" }, result["GetInfoResult"].Select(d => (string)d));
        }
    }

    [Fact]
    public void Cancel_DuringExport_ListedInTasks_KeepsNoHashes()
    {
        string hashFile = HashFile("bp-cancel");
        // The delay slows StubServer's answers so that the export is still running when the tasks
        // and cancel commands arrive.
        SetBrightpearl(b => b["delay"] = 0.5);
        try
        {
            using (var start = new Start())
            {
                // Waits only for StatusChanged, so the export is still in progress afterwards.
                start.Send(Export("bp-cancel"), "StatusChanged");
                var tasks = Events(start.Send("tasks", "Tasks"), "Tasks").Single();
                Assert.Equal("bp-cancel", (string)tasks.Single()["IntegrationGuid"]);
                var cancel = start.Send("cancel {\"IntegrationGuid\":\"bp-cancel\"}", "Cancelled", "Completed", "Failed");
                Assert.Single(Events(cancel, "Cancelling"));
                Assert.Empty(Events(cancel, "AddData"));
                Assert.StartsWith("Cancelled ", cancel.Last());
                // A cancelled export adds nothing and writes no hash file.
                Assert.False(File.Exists(hashFile));
            }
        }
        finally
        {
            StubServer.SetData(StubServer.Data("brightpearl"));
        }
    }

    [Fact]
    public void WrongToken_Fails_KeepsStoredHashes()
    {
        string hashFile = HashFile("bp-token");
        string wrong = Settings.Replace("acme-token", "wrong");
        using (var start = new Start())
        {
            // A good export first stores 6 hashes, which the failed run must leave alone.
            start.Send(Export("bp-token"), "Completed", "Failed");
            var failed = start.Send(Export("bp-token", wrong), "Completed", "Failed");
            // the 401 of the contact list sets Failed
            Assert.Contains("(401) Unauthorized", (string)Events(failed, "Failed").Single()["Error"]);
            // The failed export sends no DeleteData and keeps the stored file of 6 hashes.
            Assert.Empty(Events(failed, "DeleteData"));
            Assert.Equal(6, File.ReadAllLines(hashFile).Length);

            // getdata reports the same failure through FailReason instead of a Failed event.
            var data = Events(start.Send("getdata {\"DatasourceType\":\"Brightpearl\",\"ReturnSize\":4,\"DatasourceSettings\":" + wrong + "}", "GetDataResult"), "GetDataResult").Single();
            Assert.Contains("(401) Unauthorized", (string)data["FailReason"]);
        }
    }

    [Fact]
    public void Brightpearl_PortionSmallerThanPage_ReadsEveryContactOnce()
    {
        // Driven directly, without the process; the events fire on this object's handlers.
        var datasource = new TDatasourceBrightpearl();
        var ids = new List<string>();
        int total = -1;
        datasource.OnAddData += (s, e) => ids.AddRange(e.BulkInsertFiles.SelectMany(f => File.ReadAllLines(f.FilePath)).Select(l => l.Split('\t')[1]));
        datasource.OnCompleted += (s, e) => total = e.TotalCount;
        // A portion of 2 is smaller than a page, so pages are handed out in several portions; each
        // id must still come exactly once, in order.
        datasource.Export(new TDatasourceSchedulerUpdateTask() { IntegrationGuid = "bp-portion", ActionId = TDatasourceSchedulerAction.PurgeDataExport, DatasourceSettings = JObject.Parse(Settings) }, 2);
        Assert.Equal(6, total);
        Assert.Equal(new[] { "101", "102", "104", "105", "106", "107" }, ids);
    }

    [Fact]
    public void Brightpearl_APageFailing_FailsTheExport()
    {
        var datasource = new TDatasourceBrightpearl();
        string error = null;
        // after the first portion the token is refused, so the next page gets a 401
        datasource.OnAddData += (s, e) => SetBrightpearl(b => b["accounts"]["acme"]["token"] = "revoked");
        datasource.OnFailed += (s, e) => error = e.Error;
        try
        {
            datasource.Export(new TDatasourceSchedulerUpdateTask() { IntegrationGuid = "bp-page", ActionId = TDatasourceSchedulerAction.PurgeDataExport, DatasourceSettings = JObject.Parse(Settings) }, 2);
            Assert.Contains("(401) Unauthorized", error);
        }
        finally
        {
            StubServer.SetData(StubServer.Data("brightpearl"));
        }
    }

    const string ActiveCampaign = "{\"AccountUrl\":\"https://localhost\",\"ApiKey\":\"ac-7f3e9b21\"}";

    [Fact]
    public void Legacy_ActiveCampaign_Export_FirstAllNew_SecondOnlyChanges()
    {
        string hashFile = HashFile("ac-delta");
        // The same export command with the datasource type changed to ActiveCampaign.
        string export = Export("ac-delta", ActiveCampaign).Replace("Brightpearl", "ActiveCampaign");
        try
        {
            using (var start = new Start())
            {
                var first = start.Send(export, "Completed", "Failed");
                Assert.Equal(20, (int)Events(first, "Completed").Single()["TotalCount"]);
                Assert.Equal(20, AddedIds(first).Count);
                Assert.Equal(20, File.ReadAllLines(hashFile).Length);

                // 102 leaves, 103 gets another number
                var data = JObject.Parse(StubServer.Data("activecampaign"));
                var contacts = (JArray)data["activecampaign"]["contacts"];
                contacts.Where(c => (string)c["id"] == "102").Single().Remove();
                contacts.Where(c => (string)c["id"] == "103").Single()["phone"] = "+31 20 555 1333";
                StubServer.SetData(data.ToString());
                var second = start.Send(export, "Completed", "Failed");
                // Only 103, whose number changed, is added again.
                Assert.Equal(new[] { "103" }, AddedIds(second));
                // Two deletions: 102's record and the old record of 103.
                Assert.Equal(2, Events(second, "DeleteData").Single()["Data"].Count());
                // 20 minus the removed 102 leaves 19 stored hashes.
                Assert.Equal(19, File.ReadAllLines(hashFile).Length);
            }
        }
        finally
        {
            StubServer.SetData(StubServer.Data("activecampaign"));
        }
    }

    [Fact]
    public void Legacy_ActiveCampaign_GetData()
    {
        using (var start = new Start())
        {
            var result = Events(start.Send("getdata {\"DatasourceType\":\"ActiveCampaign\",\"ReturnSize\":3,\"DatasourceSettings\":" + ActiveCampaign + "}", "GetDataResult"), "GetDataResult").Single();
            // Here rows are objects with named fields, unlike Brightpearl's arrays.
            Assert.Equal(new[] { "101", "102", "103" }, result["GetDataResult"]["Data"].Select(r => (string)r["Identifier"]));
            var fields = JArray.Parse((string)result["GetDataResult"]["JsonDatasourceFields"]);
            Assert.Equal(new[] { "Custom field", "Custom field", "Phone number" }, fields.Take(3).Select(f => (string)f["FieldType"]));
        }
    }
}
