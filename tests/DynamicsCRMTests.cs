/*
 * Checks that the Dynamics CRM datasource stops when no organization service can be reached. Test
 * is called with an endpoint where nothing answers, and preview and export are called with an
 * empty serviceurl.
 */
using System.IO;
using DynamicsCRMDatasourceDll;
using Xunit;

// 010: the Dynamics CRM server is not rebuilt here, so the jobs run to their connection.
public class DynamicsCRMTests
{
    static DynamicsCRMSdk Create(string serviceurl)
    {
        var api = new DynamicsCRMSdk();
        api.SetSettings("username=jan@example.com,password=secret,serviceurl=" + serviceurl);
        return api;
    }

    [Fact]
    public void Test_returns_its_own_message_when_the_organization_service_is_not_there()
    {
        Assert.StartsWith("Communication failed. Make sure that Windows Identity Framework KB974405 is installed.",
            Create("http://127.0.0.1:9/XRMServices/2011/Organization.svc").Test());
    }

    [Fact]
    public void Preview_and_export_stop_at_an_empty_serviceurl()
    {
        var api = Create("");
        string file = Path.GetTempFileName();
        // The temp file is deleted first, so the final check proves that ExportData created
        // nothing.
        File.Delete(file);
        Assert.Equal("", api.RequestData(5));
        Assert.False(api.ExportData(file));
        Assert.False(File.Exists(file));
    }
}
