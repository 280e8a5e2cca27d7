using System.Net;
using System.Net.Sockets;
using System.Text;
using BBoundry.Services;
using Xunit;

namespace BBoundry.Tests;

/// <summary>Serves a feed on 127.0.0.1 and points BBOUNDRY_UPDATE_URL at it.</summary>
public class UpdateServiceTests : IDisposable
{
    private readonly HttpListener _server = new();
    private readonly string _installer = $"bb-setup-{Guid.NewGuid():N}.cmd";
    private string _feedVersion = "1.0.0.0"; // the assembly's own version

    public UpdateServiceTests()
    {
        // Port 0 lets the OS pick a free port. The probe is stopped so HttpListener can take it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _server.Prefixes.Add($"http://127.0.0.1:{port}/");
        _server.Start();
        _ = Task.Run(Serve);
        Environment.SetEnvironmentVariable("BBOUNDRY_UPDATE_URL", $"http://127.0.0.1:{port}/feed/update.json");
    }

    public void Dispose()
    {
        // The variable is process-wide, so it is cleared for the tests that follow.
        Environment.SetEnvironmentVariable("BBOUNDRY_UPDATE_URL", null);
        _server.Close();
        File.Delete(Path.Combine(Path.GetTempPath(), _installer));
    }

    private async Task Serve()
    {
        while (_server.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _server.GetContextAsync(); }
            catch { return; }
            string path = ctx.Request.Url!.AbsolutePath;
            string body = path == "/feed/update.json"
                ? $"{{\"version\": \"{_feedVersion}\", \"installer\": \"{_installer}\"}}"
                : "@echo stand-in";
            // Only the feed and this test's installer answer 200. Any other path gets 404.
            ctx.Response.StatusCode = path == "/feed/update.json" || path == "/feed/" + _installer ? 200 : 404;
            await ctx.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(body));
            ctx.Response.Close();
        }
    }

    private (List<string> Messages, bool Exit) Check()
    {
        var messages = new List<string>();
        bool exit = false;
        // Wait blocks until the check finishes, so messages and exit are final when read.
        UpdateService.CheckAndUpdateAsync(messages.Add, () => exit = true).Wait();
        return (messages, exit);
    }

    [Fact]
    public void NewerVersionIsAnnouncedAndItsInstallerDownloaded()
    {
        _feedVersion = "1.2.0";

        var (messages, exit) = Check();

        Assert.Contains("1.2.0", Assert.Single(messages));
        // the installer sits relative to the feed, and lands in the temp folder
        Assert.Equal("@echo stand-in", File.ReadAllText(Path.Combine(Path.GetTempPath(), _installer)));
        // a .cmd can't start here, so the app is not asked to exit for it
        Assert.Equal(OperatingSystem.IsWindows(), exit);
    }

    [Fact]
    public void SameVersionShowsNothing()
    {
        var (messages, exit) = Check();

        Assert.Empty(messages);
        Assert.False(exit);
        Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), _installer)));
    }

    [Fact]
    public void NoFeedOrAnUnreadableOneShowsNothing()
    {
        _feedVersion = "9.0.0";
        string feed = Environment.GetEnvironmentVariable("BBOUNDRY_UPDATE_URL")!;

        // With the variable unset there is no feed to ask. The second check gets a 404.
        Environment.SetEnvironmentVariable("BBOUNDRY_UPDATE_URL", null);
        var (unset, unsetExit) = Check();
        Environment.SetEnvironmentVariable("BBOUNDRY_UPDATE_URL", feed.Replace("update.json", "missing.json"));
        var (missing, missingExit) = Check();

        Assert.Empty(unset);
        Assert.Empty(missing);
        Assert.False(unsetExit || missingExit);
    }
}
