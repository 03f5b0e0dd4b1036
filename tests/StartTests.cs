/*
 * Runs the Directory and Example programs as separate dotnet processes. Directory is started on a
 * free loopback port, and the test waits until it reports that it is listening. Example is then
 * run with a game file, a folder holding the sample config and a 45 s session, and is pointed at
 * Directory through SERVERLIST_DIRECTORY. The publication and withdrawal lines Directory prints
 * are collected and returned for the tests to check.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace GarroTia.ServerList.Tests;

/// <summary>
/// Starts the directory stand-in and the example, which joins the plugin as Torch does, and reads what
/// the directory accepted. The worker's first send may take 30 s by design, so each session runs 45 s.
/// </summary>
public class StartTests
{
    [Fact]
    public async Task ListingIsPublishedThenWithdrawn()
    {
        var accepted = await RunAsync("game.json");
        // With game.json, the players and sim fields are filled, the cluster field is empty and
        // there are two admins.
        Assert.EndsWith(": \"Garrison Community\" play.garrison.example:27016 players 2/16 sim 1 cluster  / admins 2",
            accepted.First(line => line.StartsWith("publication ")));
        // There is exactly one withdrawal, and it is the last line accepted, after every
        // publication.
        Assert.StartsWith("withdrawal ", accepted[^1]);
        Assert.Single(accepted, line => line.StartsWith("withdrawal "));
    }

    [Fact]
    public async Task NexusClusterIsPublished()
    {
        var accepted = await RunAsync("nexus.json");
        // With nexus.json, the players and sim fields are empty and the cluster shows Nexus with 2
        // of 3.
        Assert.EndsWith(": \"Garrison Community\" play.garrison.example:27016 players / sim  cluster Nexus 2/3 admins 1",
            accepted.First(line => line.StartsWith("publication ")));
    }

    private static async Task<List<string>> RunAsync(string game)
    {
        var samples = Path.Combine(AppContext.BaseDirectory, "example");
        var folder = Directory.CreateTempSubdirectory().FullName;
        File.Copy(Path.Combine(samples, "ServerList.cfg"), Path.Combine(folder, "ServerList.cfg"));
        // Port 0 lets the system choose a free port; the listener is stopped at once so that
        // Directory can bind that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var address = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/";
        listener.Stop();

        var lines = new List<string>();
        // TrySetResult is used because the listening line could be printed more than once.
        var listening = new TaskCompletionSource();
        using var directory = Start("Directory.dll", $"--urls {address}", line =>
        {
            if (line.Contains("Now listening")) listening.TrySetResult();
            // Output events arrive on a reader thread, so the list is locked here and again when
            // it is copied.
            if (line.StartsWith("publication ") || line.StartsWith("withdrawal ")) lock (lines) lines.Add(line);
        });
        try
        {
            // If Directory never starts listening, this throws after 30 s and the finally block
            // still kills it.
            await listening.Task.WaitAsync(TimeSpan.FromSeconds(30));
            var output = new List<string>();
            using var example = Start("Example.dll", $"{Path.Combine(samples, game)} {folder} 45", output.Add, address);
            // The 90 s limit leaves room beyond the 45 s session for startup and withdrawal.
            await example.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(90));
            Assert.Equal(0, example.ExitCode);
            Assert.Contains(output, line => line.Contains("Server list ready"));
        }
        finally { directory.Kill(); }
        lock (lines) return [.. lines];
    }

    private static Process Start(string program, string arguments, Action<string> read, string? directory = null)
    {
        var start = new ProcessStartInfo("dotnet", $"{Path.Combine(AppContext.BaseDirectory, program)} {arguments}")
            { RedirectStandardOutput = true };
        // Only Example gets the directory address; Directory takes its address from --urls.
        if (directory is not null) start.Environment["SERVERLIST_DIRECTORY"] = directory;
        var process = Process.Start(start)!;
        // Data is null when the output stream ends, so no line is passed on for it.
        process.OutputDataReceived += (_, line) => { if (line.Data is not null) read(line.Data); };
        process.BeginOutputReadLine();
        return process;
    }
}
