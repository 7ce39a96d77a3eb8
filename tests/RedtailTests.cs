/*
 * Drives the VELVOVIK2017 executable under mono as a child process, one task per stdin line, and
 * checks the events it prints for export, getdata and getinfo tasks. It also checks the datasource
 * class's paging through a subclass. Velvovik owns the process, and Send writes a task and gathers
 * stdout lines until a terminal event. Its static helpers build task text, pick out one event's
 * JSON, read bulk-insert files, clear stored hashes and change the stub server's data. Tests that
 * depend on hashes clear them first, and the test that changes server data restores the shipped
 * data afterwards.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using VELVOVIK2017DatasourceRedtail;
using Xunit;

/// <summary>VELVOVIK2017.exe (020) fed one task a line, for the T-datasources 013, 015, 016 and 021;
/// the users' culture is German (015 reads numbers with its dialling rules).</summary>
sealed class Velvovik : IDisposable
{
    /// <summary>
    /// The executable and its Delta folder are found under the repository root that StubServer
    /// locates.
    /// </summary>
    public static readonly string Bin = Path.Combine(StubServer.Root, "020_VELVOVIK2017", "bin", "Debug");
    readonly Process process;
    /// <summary>
    /// Filled from the output handler thread and drained by Send; lines that arrive after a
    /// terminal event stay queued for the next Send.
    /// </summary>
    readonly BlockingCollection<string> lines = new BlockingCollection<string>();

    public Velvovik()
    {
        // Standard input and output are redirected so tasks can be written and events read, which
        // needs UseShellExecute set to false.
        var info = new ProcessStartInfo("mono", "VELVOVIK2017.exe") { WorkingDirectory = Bin, UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
        // MONO_IOMAP=all lets mono map Windows-style paths and letter-case differences onto the
        // file system.
        info.EnvironmentVariables["MONO_IOMAP"] = "all";
        info.EnvironmentVariables["LANG"] = "de_DE.UTF-8";
        process = Process.Start(info);
        // The handler is attached before BeginOutputReadLine so no line is missed, and the null
        // Data that marks the end of the stream is dropped.
        process.OutputDataReceived += (s, e) => { if (e.Data != null) lines.Add(e.Data); };
        process.BeginOutputReadLine();
    }

    /// <summary>Sends a task; the events up to the one that ends it.</summary>
    public List<string> Send(string task)
    {
        process.StandardInput.WriteLine(task);
        var result = new List<string>();
        // The 30-second limit applies to each line, not to the whole task, so a task that keeps
        // printing never times out here.
        while (lines.TryTake(out string line, 30000))
        {
            result.Add(line);
            // The trailing space means a line only counts as terminal when it begins with the
            // whole event name.
            if (new[] { "Completed ", "Failed ", "Cancelled ", "GetDataResult ", "GetInfoResult " }.Any(line.StartsWith))
                return result;
        }
        // The exception message carries the lines received so far, which shows where the task
        // stopped.
        throw new TimeoutException(string.Join("\n", result));
    }

    /// <summary>
    /// settings is spliced in unquoted, so it must already be JSON object text; for guid "rt-delta"
    /// the UpdateReference becomes "rt-delta-u".
    /// </summary>
    public static string Export(string type, string guid, string settings) =>
        "export {\"UpdateReference\":\"" + guid + "-u\",\"DatasourceType\":\"" + type + "\",\"IntegrationGuid\":\"" + guid + "\",\"ActionId\":\"DataExport\",\"DatasourceSettings\":" + settings + "}";

    public static string GetData(string type, int size, string settings) =>
        "getdata {\"DatasourceType\":\"" + type + "\",\"ReturnSize\":" + size + ",\"DatasourceSettings\":" + settings + "}";

    /// <summary>
    /// Returns the JSON after "name " in the one matching line, or null when none matches;
    /// SingleOrDefault throws if two lines match.
    /// </summary>
    public static JToken Event(List<string> lines, string name) =>
        lines.Where(l => l.StartsWith(name + " ")).Select(l => JToken.Parse(l.Substring(name.Length + 1))).SingleOrDefault();

    /// <summary>The rows (without their hash) of the bulk-insert files that AddData named.</summary>
    public static List<string[]> Added(List<string> lines) =>
        (Event(lines, "AddData")?["BulkInsertFiles"] ?? new JArray()).SelectMany(f => File.ReadAllLines((string)f["FilePath"])).Select(l => l.Split('\t').Skip(1).ToArray()).ToList();

    /// <summary>Clears the stored hashes of an integration.</summary>
    public static void Forget(string guid) => File.Delete(Path.Combine(Bin, "Delta", guid + ".hash"));

    /// <summary>Changes the data of one service of the stand-in (restore with StubServer.Data).</summary>
    public static void Change(string service, Action<JObject> change)
    {
        // Starts from the shipped file rather than the server's current data, so successive Change
        // calls do not build on each other.
        var data = JObject.Parse(StubServer.Data(service));
        change((JObject)data[service]);
        StubServer.SetData(data.ToString());
    }

    public void Dispose()
    {
        // quit asks the process to end itself; if it has not exited after 10 seconds it is killed
        // so it cannot outlive the test.
        process.StandardInput.WriteLine("quit");
        if (!process.WaitForExit(10000))
            process.Kill();
    }
}

[Collection("stub")]
public class RedtailTests
{
    const string Settings = "{\"UserName\":\"advisor\",\"PassWord\":\"secret\",\"ApiKey\":\"rt-api-key\"}";

    [Fact]
    public void Export_AllContactsOverEveryPage_ThenOnlyTheChanges()
    {
        // Clearing the hashes first makes the first export treat every row as new, whatever
        // earlier runs stored.
        Velvovik.Forget("rt-delta");
        try
        {
            using (var run = new Velvovik())
            {
                var first = run.Send(Velvovik.Export("Redtail", "rt-delta", Settings));
                // One row per phone number, with the contact id first, so contact 11 yields two
                // rows.
                Assert.Equal(new[] { "11", "11", "12", "14", "15" }, Velvovik.Added(first).Select(r => r[0]));
                Assert.Equal(new[] { "11", "Alice Archer", "+1 917 555 0112", "https://crm.redtailtechnology.com/contacts/11", "Mobile", "alice@archer.example", "1 Main St", "Suite 2", "New York", "Archer Wealth" }, Velvovik.Added(first)[1]);

                // Applied to the shipped data: one contact's first phone changes, one contact is
                // removed and contact 16 is added.
                Velvovik.Change("redtail", r =>
                {
                    var contacts = (JArray)r["contacts"];
                    contacts[1]["Phones"][0]["Number"] = "+1 415 555 0999";
                    contacts[3].Remove();
                    contacts.Add(JObject.Parse("{\"ClientID\":16,\"Name\":\"Fay Fox\",\"Phones\":[{\"Number\":\"+1 646 555 0161\",\"TypeDesc\":\"Work\"}]}"));
                });
                // The same guid reuses the hashes stored by the first export, so only contacts 12
                // and 16 are added again, two rows are deleted, and the total stays at five.
                var second = run.Send(Velvovik.Export("Redtail", "rt-delta", Settings));
                Assert.Equal(new[] { "12", "16" }, Velvovik.Added(second).Select(r => r[0]));
                Assert.Equal(2, Velvovik.Event(second, "DeleteData")["Data"].Count());
                Assert.Equal(5, (int)Velvovik.Event(second, "Completed")["TotalCount"]);
            }
        }
        finally
        {
            StubServer.SetData(StubServer.Data("redtail"));
        }
    }

    [Fact]
    public void GetData_And_GetInfoUserKey_WithUserKeyOrPassword()
    {
        using (var run = new Velvovik())
        {
            // getinfo for the UserKey resource turns the user name, password and API key into the
            // user key that the next call uses.
            var info = Velvovik.Event(run.Send("getinfo {\"DatasourceType\":\"Redtail\",\"Request\":{\"Resource\":\"UserKey\",\"Settings\":" + Settings + "}}"), "GetInfoResult");
            Assert.Equal("rt-user-key-1", (string)info["GetInfoResult"]);
            // These settings carry the user key instead of a user name and password; ReturnSize 3
            // limits the result to three rows, whose third column holds the phone number.
            var data = Velvovik.Event(run.Send(Velvovik.GetData("Redtail", 3, "{\"ApiKey\":\"rt-api-key\",\"UserKey\":\"rt-user-key-1\"}")), "GetDataResult");
            Assert.Equal("", (string)data["FailReason"]);
            Assert.Equal(new[] { "+1 212 555 0111", "+1 917 555 0112", "+1 415 555 0121" }, data["GetDataResult"]["Data"].Select(r => (string)r[2]));
        }
    }

    [Fact]
    public void WrongPassword_Fails_With401()
    {
        Velvovik.Forget("rt-wrong");
        using (var run = new Velvovik())
        {
            // Only the password differs from the good settings, and the Failed event's Error text
            // carries the HTTP 401 status.
            var failed = Velvovik.Event(run.Send(Velvovik.Export("Redtail", "rt-wrong", Settings.Replace("secret", "wrong"))), "Failed");
            Assert.Contains("(401) Unauthorized", (string)failed["Error"]);
        }
    }

    /// <summary>
    /// Subclasses the datasource so the test can call its initialisation and row-portion methods
    /// directly, without the executable.
    /// </summary>
    class Paging : TDatasourceRedtail
    {
        public List<string[]> ReadAll(int portion)
        {
            InitializeDatasource(Settings, true);
            var rows = new List<string[]>();
            int index = 0;
            // At most 20 portions are read, so paging that never ends fails the test instead of
            // hanging it.
            for (int calls = 0; calls < 20; calls++)
            {
                var portionRows = new List<string[]>();
                // index advances through the rows by ref, and the return value says whether more
                // rows remain.
                bool more = AddDatasourceRows(ref index, portion, null, portionRows);
                Assert.True(portionRows.Count <= portion + 1); // a contact's phones stay together
                rows.AddRange(portionRows);
                if (!more)
                    return rows;
            }
            throw new InvalidOperationException("paging did not end");
        }
    }

    [Theory]
    [InlineData(1)]
    [InlineData(3)]
    [InlineData(100)]
    public void Paging_ReadsEveryPhoneOnce_WhateverThePortion(int portion)
    {
        var rows = new Paging().ReadAll(portion);
        // Portions of 1, 3 and 100 rows must all yield the same five rows in the same order as the
        // export.
        Assert.Equal(new[] { "11", "11", "12", "14", "15" }, rows.Select(r => r[0]));
        // Five distinct phone numbers across five rows means no number was read twice at a portion
        // boundary.
        Assert.Equal(5, rows.Select(r => r[2]).Distinct().Count());
    }
}
