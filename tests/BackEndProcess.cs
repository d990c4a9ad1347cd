/*
 * Runs the back-end stub project with dotnet run on a free loopback port, handing it a token and a
 * temp folder that holds two documents. The constructor does not return until the port accepts a
 * TCP connection, and it throws if the stub exits first or 60 seconds pass. Link writes the
 * address, token, endpoints and optional mass-signing ids into MauiProgram's static fields, so it
 * must be called before a signing run, and those values stay in place for any later code. Dispose
 * kills the whole process tree.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace ValbeTo.Tests;

/// <summary>
/// The stand-in back end, run as its users run it, over a temp folder with two documents.
/// </summary>
public sealed class BackEndProcess : IDisposable
{
    /// <summary>
    /// Link uses this token by default, so a linked run is accepted unless a test passes a
    /// different one.
    /// </summary>
    public const string Token = "token-1";
    /// <summary>
    /// Each instance gets its own folder, so .sig and fallback files from one test never show up in
    /// another.
    /// </summary>
    public readonly string Documents = Directory.CreateTempSubdirectory("valbeto-docs").FullName;
    public readonly string Url;
    private readonly Process process;

    public BackEndProcess()
    {
        File.WriteAllText(Path.Combine(Documents, "a.pdf"), "first document");
        File.WriteAllText(Path.Combine(Documents, "b.pdf"), "second document");
        Url = $"http://127.0.0.1:{FreePort()}";

        // Walks up from the test output folder to the folder that holds ValbeTo.slnx, where the
        // stubs project lives.
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "ValbeTo.slnx")))
            root = Path.GetDirectoryName(root)!;
        // --no-build means the stub must already be built; the arguments after "--" are passed to
        // the stub itself.
        var startInfo = new ProcessStartInfo("dotnet", ["run", "--no-build", "--project", Path.Combine(root, "stubs", "BackEnd"), "--",
            "--urls", Url, "--token", Token, "--documents", Documents]) { RedirectStandardOutput = true };
        // Gives the child the HOME this process started with, not the temp HOME that
        // TestHome.PointHomeAtTempFolder set for the app.
        startInfo.Environment["HOME"] = TestHome.OriginalHome;
        process = Process.Start(startInfo)!;
        // Reads and discards the redirected output so a full pipe cannot stall the child.
        process.OutputDataReceived += (_, _) => { };
        process.BeginOutputReadLine();

        var port = new Uri(Url).Port;
        // Retries every 200 ms; the filter lets a SocketException escape once the deadline passes
        // or the process has exited, which makes the constructor fail.
        for (var stopAt = DateTime.Now.AddSeconds(60); ; Thread.Sleep(200))
        {
            try
            {
                using var client = new TcpClient();
                client.Connect(IPAddress.Loopback, port);
                break;
            }
            catch (SocketException) when (DateTime.Now < stopAt && !process.HasExited) { }
        }
    }

    public static int FreePort()
    {
        // Port 0 lets the OS pick a free port, and the listener is stopped so the stub can bind
        // that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>Points MauiProgram at this back end, as a link would.</summary>
    public void Link(string token = Token, string? attIds = null, string? conId = null)
    {
        MauiProgram.url = Url;
        MauiProgram.token = token;
        MauiProgram.hashEndpoint = "/api/signing/hashes";
        MauiProgram.endpoint = "/api/signing/signatures";
        MauiProgram.reportId = "7";
        MauiProgram.attIds = attIds;
        MauiProgram.conId = conId;
        // Fallback reporting turns on only when both attIds and conId are given; with either one
        // null it stays off.
        MauiProgram.ShouldSendMassSigningFallback = attIds != null && conId != null;
    }

    public void Dispose()
    {
        // Kill(true) also ends the child processes, which matters because dotnet run starts the
        // stub as a child of its own.
        process.Kill(true);
        process.Dispose();
    }
}
