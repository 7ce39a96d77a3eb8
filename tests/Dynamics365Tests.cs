/*
 * Drives the Dynamics 365 datasource in two ways. Velvovik runs send Export and GetData requests
 * and read back the logged lines and events, and a subclass calls the protected row-building
 * members directly. Each test edits the shared Settings JSON by one field. Sign-in fails in every
 * case here, so the tests check which failure each path ends in and which rows are built from
 * settings read before that failure.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xrm.Sdk;
using RenraBex;
using Xunit;

[Collection("stub")]
public class Dynamics365Tests
{
    const string Settings = "{\"UserName\":\"crm@contoso.example\",\"Password\":\"pw\",\"ServiceUrl\":\"https://contoso.api.crm4.dynamics.com/\",\"DatasourceVersion\":\"2\"}";

    [Fact]
    public void Export_And_GetData_EndInTheSignInFailure()
    {
        // Forgets the "d3-run" key before the run starts, so the outcome does not depend on an
        // earlier run under the same key.
        Velvovik.Forget("d3-run");
        using (var run = new Velvovik())
        {
            var export = run.Send(Velvovik.Export("Dynamics365", "d3-run", Settings));
            Assert.Contains(export, l => l.Contains("Dynamics365 unable to sign in. LastError=") && l.Contains("contoso.api.crm4.dynamics.com"));
            // The Failed event carries only the short error; the full LastError and the service
            // host appear in the log line checked above.
            Assert.Equal("Unable to sign in", (string)Velvovik.Event(export, "Failed")["Error"]);
            // GetData with the same settings does not raise a Failed event; it reports the same
            // reason in its FailReason field.
            var data = Velvovik.Event(run.Send(Velvovik.GetData("Dynamics365", 2, Settings)), "GetDataResult");
            Assert.Equal("Unable to sign in", (string)data["FailReason"]);
        }
    }

    [Fact]
    public void MissingPassword_Fails_BeforeSignIn()
    {
        using (var run = new Velvovik())
        {
            // Removing the Password pair from the JSON makes the export fail with a missing-field
            // error instead of the sign-in error.
            var failed = Velvovik.Event(run.Send(Velvovik.Export("Dynamics365", "d3-wrong", Settings.Replace("\"Password\":\"pw\",", ""))), "Failed");
            Assert.Equal("Missing Password", (string)failed["Error"]);
        }
    }

    /// <summary>Reaches the row building through the class's own protected members: its settings are read
    /// before the sign-in fails.</summary>
    class Rows : TDatasourceDynamics365
    {
        public List<string[]> Build(string version, Entity e)
        {
            // Replacing the quoted "2" puts the requested version into DatasourceVersion. The
            // expected sign-in exception is caught, so the settings read before it stay in place
            // for the row building below.
            try { InitializeDatasource(Settings.Replace("\"2\"", "\"" + version + "\""), true); }
            catch (Exception ex) { Assert.Equal("Unable to sign in", ex.Message); }
            var rows = new List<string[]>();
            // Makes one TryAddDatasourceRecord call per phone attribute the entity holds. The
            // email is passed with surrounding spaces and is expected back trimmed.
            foreach (string attribute in new[] { "telephone1", "telephone2", "mobilephone" })
                if (e.Attributes.Contains(attribute))
                    TryAddDatasourceRecord(e.LogicalName, attribute, e.Attributes[attribute].ToString(), e.Id.ToString(), (string)e["fullname"], "popup", "Contoso", " c@contoso.example ", "Main St 1", "Utrecht", "NL", rows);
            return rows;
        }
    }

    [Fact]
    public void Rows_OnePerNonEmptyNumber_VersionTwoAddsFiveColumns()
    {
        var contact = new Entity("contact", Guid.NewGuid());
        // The trailing space in the name and the empty telephone2 are the edge cases: the name
        // comes back trimmed and the empty number yields no row.
        contact["fullname"] = "Dana Dekker ";
        contact["telephone1"] = "+31 30 555 0101";
        contact["telephone2"] = "";
        contact["mobilephone"] = "+31 6 5550 0101";

        var v2 = new Rows().Build("2", contact);
        // Three numbers minus the empty one give two rows, in attribute order.
        Assert.Equal(2, v2.Count);
        Assert.Equal(new[] { contact.Id.ToString(), "Dana Dekker", "contact", "+31 30 555 0101", "telephone1", "popup", "", "Contoso", "c@contoso.example", "Main St 1", "Utrecht", "NL" }, v2[0]);
        Assert.Equal("mobilephone", v2[1][4]);
        // Version "1" gives seven columns, against the twelve that version "2" produces.
        Assert.Equal(7, new Rows().Build("1", contact)[0].Length);
    }
}
