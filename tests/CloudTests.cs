using System.Threading;
using Cloud.Crm.Unit4Multivers;
using Unit4MultiversDatasourceDll.Model;
using Xunit;

[Collection("stub")]
public class CloudTests
{
    [Fact]
    public void Unit4ClientRefreshesAndReadsTheAdministrations()
    {
        var client = new Unit4MultiversOnlineSandboxOAuth2Client();
        var done = new AutoResetEvent(false);
        client.Initialize();
        client.Authenticated += (s, e) => done.Set();
        client.Authenticate("u4-refresh-92d1");
        Assert.True(done.WaitOne(5000));
        Assert.True(client.HasAuthenticated);
        AdministrationNVL administrations = null;
        client.GET<AdministrationNVL>(r => { administrations = r.DataObject; done.Set(); });
        Assert.True(done.WaitOne(5000));
        Assert.Equal(new[] { "MVL48759", "MVL48760" }, administrations.ConvertAll(a => a.Name));
    }
}
