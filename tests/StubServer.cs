/*
 * Runs the python3 web server from stubs/webapis, loaded with all of its JSON data files, as one
 * process that the test classes in the stub collection share. Tests change its data through
 * SetData and restore it from Data, which reads the shipped file. Root locates the repository by
 * walking up to the folder that holds stubs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

// Starts the stand-in web server of stubs/webapis with every data file, for the tests that need it.
public sealed class StubServer : IDisposable
{
    public const int HttpPort = 8080;
    public static readonly string Root = FindRoot();
    public static string Http => "http://127.0.0.1:" + HttpPort;
    readonly Process process;

    public StubServer()
    {
        string dir = Path.Combine(Root, "stubs", "webapis");
        // Each data file path is quoted so that a path with spaces stays one argument.
        var info = new ProcessStartInfo("python3", "server.py --http " + HttpPort + " " + string.Join(" ", Array.ConvertAll(Directory.GetFiles(Path.Combine(dir, "data"), "*.json"), f => "\"" + f + "\"")))
        {
            WorkingDirectory = dir,
            UseShellExecute = false,
            RedirectStandardError = true,
        };
        process = Process.Start(info);
        // Standard error is read and discarded so the server never blocks on a full pipe.
        process.ErrorDataReceived += (s, e) => { };
        process.BeginErrorReadLine();
        // Waits up to about ten seconds, 100 tries 100 ms apart, until both port 443 and the HTTP
        // port accept a connection.
        for (int i = 0; i < 100; i++)
        {
            try { using (new TcpClient("127.0.0.1", 443)) using (new TcpClient("127.0.0.1", HttpPort)) return; }
            catch (SocketException) { Thread.Sleep(100); }
        }
        throw new InvalidOperationException("The stand-in server did not start");
    }

    /// <summary>Replaces the given top-level keys of the server's data.</summary>
    public static void SetData(string json)
    {
        using (var client = new WebClient())
        {
            client.Headers[HttpRequestHeader.ContentType] = "application/json";
            client.UploadData(Http + "/_stub/data", "POST", Encoding.UTF8.GetBytes(json));
        }
    }

    /// <summary>The data file of one service, as it ships.</summary>
    public static string Data(string name) => File.ReadAllText(Path.Combine(Root, "stubs", "webapis", "data", name + ".json"));

    public void Dispose()
    {
        if (!process.HasExited)
            process.Kill();
    }

    static string FindRoot()
    {
        string dir = AppDomain.CurrentDomain.BaseDirectory;
        // If no ancestor holds stubs, GetDirectoryName ends at null and Path.Combine throws.
        while (!Directory.Exists(Path.Combine(dir, "stubs")))
            dir = Path.GetDirectoryName(dir);
        return dir;
    }
}

/// <summary>
/// xUnit creates one StubServer for the whole collection and runs its tests one at a time, so one
/// test's data changes cannot reach a test running alongside it.
/// </summary>
[CollectionDefinition("stub")]
public class StubCollection : ICollectionFixture<StubServer> { }
