/*
 * Tests CarerixDatasource directly through GetData, Replicate and GetInfo against StubServer's
 * Carerix data, with settings built from a system name and an access token. Replicate is observed
 * through its events for two portion sizes that end on different kinds of last page. A wrong token
 * comes out as a WebException with status 401.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using BravaLor.Datasources.Carerix.RUS2015;
using BravaLor.Datasources.RUS2015.Interface;
using Newtonsoft.Json.Linq;
using Xunit;

// 007 Carerix through its RUS2015 calls (it has no COM class), against the stand-in on
// api.carerix.com: 7 companies, 9 phone numbers.
[Collection("stub")]
public class CarerixTests
{
    const string Good = "{\"SystemName\":\"demo-bureau\",\"AccessToken\":\"crx-5d1a77\"}";

    [Fact]
    public void GetData_of_one_record_reads_a_page_of_one_company_with_its_name()
    {
        // Size 1 requests a page of one company, and that company's first phone number becomes the
        // single record.
        var result = new CarerixDatasource().GetData(new DatasourceGetDataRequest { JsonDatasourceSettings = Good, Size = 1 });
        var record = JObject.FromObject(result.Data.Single());
        Assert.Equal("Acme Uitzend BV", (string)record["DisplayName"]);
        Assert.Equal("+31 20 555 2001", (string)record["PhoneNumber"]);
        Assert.Equal("private phone", (string)record["PhoneLabel"]);
        // PopUrl is built from the system name and the company id.
        Assert.Equal("https://demo-bureau.carerix.net/#CRCompany/301", (string)record["PopUrl"]);
        // A single GetData reports -1 as TotalRecords instead of a count.
        Assert.Equal(-1, result.TotalRecords);
    }

    // Portion 3 ends on a page of one company, portion 7 on an empty page.
    [Theory]
    [InlineData(3)]
    [InlineData(7)]
    public void Replicate_reads_to_the_last_page(int portion)
    {
        // Each run uses its own datasource, so the events from one theory case cannot mix with
        // another's.
        var datasource = new CarerixDatasource();
        var names = new List<string>();
        var ends = new List<string>();
        datasource.OnDatasourceNewHashRecords += (s, e) => names.AddRange(e.Records.Select(r => (string)JObject.FromObject(r.Data)["DisplayName"]));
        datasource.OnDatasourceReplicationCompleted += (s, e) => ends.Add("Completed " + e.TotalCount);
        datasource.OnDatasourceReplicationFailed += (s, e) => ends.Add("Failed " + e.UserFriendlyMessage);
        datasource.Replicate(new DatasourceReplicateRequest { JsonDatasourceSettings = Good, PortionSize = portion });
        // Exactly one Completed event, whose total counts phone-number records, not companies.
        Assert.Equal(new[] { "Completed 9" }, ends);
        // Distinct is needed because a company with several numbers yields several records.
        Assert.Equal(new[] { "Acme Uitzend BV", "Bouwgroep Noord", "Delta Techniek", "Eiland Logistiek", "Flora Kwekers", "Groen & Co" }, names.Distinct());
    }

    [Fact]
    public void GetInfo_lists_the_endpoints()
    {
        // The GetInfo result is cast to string[].
        Assert.Equal(new[] { "Companies" }, (string[])new CarerixDatasource().GetInfo("{\"Resource\":\"info\"}"));
    }

    [Fact]
    public void Wrong_token_fails_with_401()
    {
        const string wrong = "{\"SystemName\":\"demo-bureau\",\"AccessToken\":\"wrong\"}";
        // GetData lets the WebException through instead of returning a failure.
        var e = Assert.Throws<WebException>(() => new CarerixDatasource().GetData(new DatasourceGetDataRequest { JsonDatasourceSettings = wrong }));
        Assert.Equal(HttpStatusCode.Unauthorized, ((HttpWebResponse)e.Response).StatusCode);
    }
}
