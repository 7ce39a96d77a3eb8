/*
 * Tests OAuth2 clients against StubServer. The Unit4 Multivers sandbox client refreshes with a
 * refresh token and reads administrations, reports a body that does not deserialize as an
 * exception result, and keeps its old refresh token when the answer has none. The Exact Online
 * client must raise AuthenticationFailed for an unknown code. Results arrive through callbacks and
 * events, so each test waits up to 5 seconds on an AutoResetEvent.
 */
using System.Threading;
using Cloud.Api.OAuth2;
using Cloud.Crm.ExactOnline;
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
        // Initialize comes before subscribing to events and before any request.
        client.Initialize();
        client.Authenticated += (s, e) => done.Set();
        // The argument is a refresh token, so authentication is a refresh, not a code exchange.
        client.Authenticate("u4-refresh-92d1");
        Assert.True(done.WaitOne(5000));
        Assert.True(client.HasAuthenticated);
        AdministrationNVL administrations = null;
        // The same AutoResetEvent is reused; its earlier Set was consumed by the previous WaitOne,
        // so this wait only ends on the GET callback.
        client.GET<AdministrationNVL>(r => { administrations = r.DataObject; done.Set(); });
        Assert.True(done.WaitOne(5000));
        Assert.Equal(new[] { "MVL48759", "MVL48760" }, administrations.ConvertAll(a => a.Name));
    }

    [Fact]
    public void GetWhoseBodyDoesNotDeserializeCallsBackWithAnError()
    {
        // one administration as an object where the client reads a list
        StubServer.SetData("{\"unit4multivers\":{\"client_id\":\"YOUR_CLIENT_ID\",\"users\":[{\"refresh_token\":\"u4-refresh-92d1\",\"administrations\":{\"Name\":\"MVL48759\"}}]}}");
        try
        {
            var client = new Unit4MultiversOnlineSandboxOAuth2Client();
            var done = new AutoResetEvent(false);
            client.Initialize();
            client.Authenticated += (s, e) => done.Set();
            client.Authenticate("u4-refresh-92d1");
            Assert.True(done.WaitOne(5000));
            bool failed = false;
            // A body that cannot be deserialized arrives as IsException in the callback instead of
            // a thrown exception.
            client.GET<AdministrationNVL>(r => { failed = r.IsException; done.Set(); });
            Assert.True(done.WaitOne(5000));
            Assert.True(failed);
        }
        finally
        {
            StubServer.SetData(StubServer.Data("unit4multivers"));
        }
    }

    [Fact]
    public void RefreshAnswerWithoutRefreshTokenKeepsTheOldOne()
    {
        // With reissue_refresh_token false, the refresh answer carries no new refresh token.
        StubServer.SetData("{\"unit4multivers\":{\"client_id\":\"YOUR_CLIENT_ID\",\"reissue_refresh_token\":false,\"users\":[{\"refresh_token\":\"u4-refresh-92d1\",\"administrations\":[]}]}}");
        try
        {
            var client = new Unit4MultiversOnlineSandboxOAuth2Client();
            var done = new AutoResetEvent(false);
            string refreshToken = null;
            client.Initialize();
            // The event argument is read through ?., so a null argument leaves refreshToken null
            // and fails the check.
            client.Authenticated += (s, e) => { refreshToken = e?.RefreshToken; done.Set(); };
            client.Authenticate("u4-refresh-92d1");
            Assert.True(done.WaitOne(5000));
            // The client keeps the refresh token it authenticated with.
            Assert.Equal("u4-refresh-92d1", refreshToken);
        }
        finally
        {
            StubServer.SetData(StubServer.Data("unit4multivers"));
        }
    }

    [Fact]
    public void RejectedCodeExchangeRaisesAuthenticationFailed()
    {
        // This client takes StubServer.Http in its constructor.
        var client = new ExactOnlineOAuth2Client(StubServer.Http);
        var failed = new AutoResetEvent(false);
        client.Initialize();
        client.AuthenticationFailed += (s, e) => failed.Set();
        // The unknown code is rejected during the exchange, which must raise AuthenticationFailed.
        client.Authorize("no-such-code");
        Assert.True(failed.WaitOne(5000));
    }
}
