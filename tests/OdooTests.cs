/*
 * Runs the Odoo datasource through Velvovik export and GetData requests, with settings pointing at
 * StubServer's HTTP address and the shop database. The delta test edits the partners list through
 * Velvovik.Change and restores the odoo data in a finally block. Partners without a phone number
 * give no row.
 */
using System.Linq;
using BravaLor.Datasource2;
using Newtonsoft.Json.Linq;
using Xunit;

[Collection("stub")]
public class OdooTests
{
    static readonly string Settings = "{\"url\":\"" + StubServer.Http + "/\",\"database\":\"shop\",\"user\":\"admin\",\"password\":\"odoo-pw\"}";

    [Fact]
    public void Export_CustomersWithANumber_ThenOnlyTheChanges()
    {
        Velvovik.Forget("od-delta");
        try
        {
            using (var run = new Velvovik())
            {
                var first = run.Send(Velvovik.Export("Odoo", "od-delta", Settings));
                Assert.Equal(new[] { "7", "8", "10" }, Velvovik.Added(first).Select(r => r[0]));
                // A row holds the id, name, phone, mobile and a web link built from the base URL,
                // the record id and the model.
                Assert.Equal(new[] { "7", "Azure Interior", "+32 2 555 0107", "+32 470 55 01 07", StubServer.Http + "/web#id=7&model=res.partner" }, Velvovik.Added(first)[0]);

                Velvovik.Change("odoo", o =>
                {
                    var partners = o["databases"]["shop"]["partners"];
                    // Giving partner 9 a phone adds its row; removing the second partner gives
                    // exactly one deleted row.
                    partners[2]["phone"] = "+32 3 555 0109";
                    partners[1].Remove();
                });
                var second = run.Send(Velvovik.Export("Odoo", "od-delta", Settings));
                Assert.Equal(new[] { "9" }, Velvovik.Added(second).Select(r => r[0]));
                Assert.Single(Velvovik.Event(second, "DeleteData")["Data"]);
            }
        }
        finally
        {
            StubServer.SetData(StubServer.Data("odoo"));
        }
    }

    [Fact]
    public void GetData_StopsAtTheRequestedSize()
    {
        using (var run = new Velvovik())
        {
            var data = Velvovik.Event(run.Send(Velvovik.GetData("Odoo", 2, Settings)), "GetDataResult");
            Assert.Equal("", (string)data["FailReason"]);
            Assert.Equal(new[] { "7", "8" }, data["GetDataResult"]["Data"].Select(r => (string)r[0]));
            // The field list arrives as a JSON string, so it is parsed before the second field's
            // type is compared with String.
            Assert.Equal((int)TDatasourceFieldTypeEnum.String, (int)JArray.Parse((string)data["GetDataResult"]["JsonDatasourceFields"])[1]["FieldType"]);
        }
    }

    [Fact]
    public void WrongPassword_Fails_AccessDenied()
    {
        Velvovik.Forget("od-wrong");
        using (var run = new Velvovik())
        {
            var failed = Velvovik.Event(run.Send(Velvovik.Export("Odoo", "od-wrong", Settings.Replace("odoo-pw", "wrong"))), "Failed");
            // The wrong password makes the export fail with an access-denied error.
            Assert.Contains("Access Denied", (string)failed["Error"]);
        }
    }
}
