/*
 * Runs two sign-ins in turn, each followed by one asynchronous request, paced by a single shared
 * AutoResetEvent. SignIn blocks until the client's Authenticated event or ten seconds pass, and
 * Wait blocks until Done reports the request's result or ten seconds pass. When sign-in fails,
 * SignIn calls Done itself, so the following Wait returns at once instead of timing out.
 */
using System;
using System.Linq;
using System.Threading;
using Cloud.Api.OAuth2;
using Cloud.Crm.ExactOnline;
using Cloud.Crm.ExactOnline.Model;
using Cloud.Crm.Unit4Multivers;
using Unit4MultiversDatasourceDll.Model;

// The 003 Cloud library's example: refreshes a token and reads one resource with the Exact Online
// client and with the Unit4 Multivers (sandbox) client.
// Usage: mono CloudExample.exe <Exact Online refresh token> <Exact Online base URI> <Unit4 refresh token>
static class Program
{
    static int Main(string[] args)
    {
        if (args.Length < 3)
        {
            Console.Error.WriteLine("usage: CloudExample.exe <Exact Online refresh token> <Exact Online base URI> <Unit4 refresh token>");
            // Exit code 2 only for too few arguments; every later path returns 0, whatever the
            // requests gave.
            return 2;
        }

        var exact = new ExactOnlineOAuth2Client(args[1]);
        if (SignIn(exact, args[0]))
            exact.CurrentDivision<Me>(r => Done(r.IsException ? "Exact Online Me failed: " + r.Exception.Message
                : "Exact Online Me: " + r.DataObject.d.results.First().FullName + ", current division " + r.DataObject.d.results.First().CurrentDivision));
        Wait();

        var unit4 = new Unit4MultiversOnlineSandboxOAuth2Client();
        if (SignIn(unit4, args[2]))
            unit4.GET<AdministrationNVL>(r => Done(r.IsException ? "Unit4 Multivers AdministrationNVL failed: " + r.Exception.Message
                : "Unit4 Multivers administrations: " + string.Join(", ", r.DataObject.Select(a => a.Name + " " + a.Value))));
        Wait();
        return 0;
    }

    static readonly AutoResetEvent done = new AutoResetEvent(false);

    static bool SignIn(OAuth2Client client, string refreshToken)
    {
        client.OnLog += (s, e) => Console.WriteLine("OnLog: " + e.Level + ": " + e.Message);
        client.Initialize();
        // Subscribed before Authenticate, so an authentication that completes quickly still sets
        // the event.
        client.Authenticated += (s, e) => done.Set();
        client.Authenticate(refreshToken);
        done.WaitOne(TimeSpan.FromSeconds(10));
        if (!client.HasAuthenticated)
            Done(client.GetType().Name + ": the refresh token was refused");
        return client.HasAuthenticated;
    }

    static void Done(string line)
    {
        Console.WriteLine(line);
        // Set releases one waiter and then resets by itself, so each Done frees exactly one Wait.
        done.Set();
    }

    static void Wait() => done.WaitOne(TimeSpan.FromSeconds(10));
}
