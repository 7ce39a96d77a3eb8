/*
 * Runs the Fuse5 datasource through Velvovik export and GetData requests against StubServer's
 * fuse5 data. It covers a first full export, a delta export after the data is edited, a limited
 * preview, and failing calls. Each export test first forgets its key so the stored rows start
 * empty. Each one also restores the fuse5 data in a finally block, because Velvovik.Change edits
 * data that later tests in the collection read. Rows are read by position: index 0 is the record
 * id, 2 the number and 5 the detail link.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

[Collection("stub")]
public class Fuse5Tests
{
    const string Settings = "{\"ApiKey\":\"f5-key\",\"Url\":\"https://localhost/\",\"IncludeAccounts\":true,\"IncludeContacts\":true,\"IncludeLeads\":true}";

    [Fact]
    public void Export_OneRowPerDistinctNumber_ThenOnlyTheChanges()
    {
        Velvovik.Forget("f5-delta");
        try
        {
            using (var run = new Velvovik())
            {
                var first = run.Send(Velvovik.Export("Fuse5", "f5-delta", Settings));
                // 501's "0049 89 5550501" is its "+49 89 5550 501" again; 602's mobile equals its phone
                Assert.Equal(new[] { "501 +49 89 5550 501", "501 +49 171 5550 502", "503 +44 20 7946 0503", "601 +49 30 5550 601", "601 +49 160 5550 601", "602 +31 20 555 0602", "603 +32 470 55 06 03", "701 +46 8 555 0701" },
                    Velvovik.Added(first).Select(r => r[0] + " " + r[2]));
                // Index 3 is contact 601's first row and index 7 is the lead; the module in the
                // link follows the kind of record.
                Assert.Equal("https://localhost/index.php?module=Contacts&action=DetailView&record=601", Velvovik.Added(first)[3][5]);
                Assert.Equal("https://localhost/index.php?module=Leads&action=DetailView&record=701", Velvovik.Added(first)[7][5]);

                // Three edits: a new number on the second account, a changed mobile on the first
                // contact, and a removed lead.
                Velvovik.Change("fuse5", f =>
                {
                    f["accounts"][1]["phone_numbers"] = new JArray("089 5550 502");
                    f["contacts"][0]["mobile_number"] = "+49 160 5550 699";
                    f["leads"][0].Remove();
                });
                var second = run.Send(Velvovik.Export("Fuse5", "f5-delta", Settings));
                // Only rows that are new after the edits are added: account 502's number and
                // contact 601's new mobile.
                Assert.Equal(new[] { "502 089 5550 502", "601 +49 160 5550 699" }, Velvovik.Added(second).Select(r => r[0] + " " + r[2]));
                // Two stored rows are deleted: contact 601's replaced mobile and the removed
                // lead's number.
                Assert.Equal(2, Velvovik.Event(second, "DeleteData")["Data"].Count());
            }
        }
        finally
        {
            StubServer.SetData(StubServer.Data("fuse5"));
        }
    }

    [Fact]
    public void GetData_ReturnsFieldsAndFirstRows()
    {
        using (var run = new Velvovik())
        {
            // With accounts excluded, only contacts and leads are counted and listed.
            var data = Velvovik.Event(run.Send(Velvovik.GetData("Fuse5", 3, Settings.Replace("\"IncludeAccounts\":true", "\"IncludeAccounts\":false"))), "GetDataResult");
            Assert.Equal("", (string)data["FailReason"]);
            // Three rows were requested: both numbers of 601, then 602.
            Assert.Equal(new[] { "601", "601", "602" }, data["GetDataResult"]["Data"].Select(r => (string)r[0]));
            Assert.Equal(5, (int)data["GetDataResult"]["TotalRecords"]); // 3 contacts + 2 leads
        }
    }

    [Fact]
    public void AFailedCall_FailsWithItsError_AndKeepsTheStoredRows()
    {
        Velvovik.Forget("f5-wrong");
        try
        {
            using (var run = new Velvovik())
            {
                // A first good export stores rows under the key, so the failing runs below can be
                // checked for leaving those rows alone.
                run.Send(Velvovik.Export("Fuse5", "f5-wrong", Settings));
                var failed = run.Send(Velvovik.Export("Fuse5", "f5-wrong", Settings.Replace("f5-key", "wrong")));
                Assert.Equal("Requesting total accounts raised exception: ex=Fuse 5 API responds with authentication unsuccessfull. Error code=AUTH01, message=\"Invalid API key\"", (string)Velvovik.Event(failed, "Failed")["Error"]);
                // No DeleteData event means the stored rows survive the failed call.
                Assert.Null(Velvovik.Event(failed, "DeleteData"));

                // the accounts and contacts counts succeed (logged at Error level), then the leads count fails
                Velvovik.Change("fuse5", f => f.Remove("leads"));
                const string leads = "Requesting total leads raised exception: ex=Fuse 5 API service response doesn't contain data.";
                failed = run.Send(Velvovik.Export("Fuse5", "f5-wrong", Settings));
                Assert.Equal(leads, (string)Velvovik.Event(failed, "Failed")["Error"]);
                Assert.Null(Velvovik.Event(failed, "DeleteData"));
                // GetData reports the same leads failure as its FailReason.
                Assert.Equal(leads, (string)Velvovik.Event(run.Send(Velvovik.GetData("Fuse5", 3, Settings)), "GetDataResult")["FailReason"]);
            }
        }
        finally
        {
            StubServer.SetData(StubServer.Data("fuse5"));
        }
    }
}
