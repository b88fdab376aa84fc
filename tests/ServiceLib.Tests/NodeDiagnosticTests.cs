/*
 * Runs each diagnostic kind through NodeDiagnosticService against a node that points at a local
 * TCP listener. The first run uses diagnostic endpoints on StubServer; the second moves every
 * endpoint to a port that was just freed. A run returns a result with Ok and Summary and reports
 * LogLine entries through a callback, and the last ok line must equal the summary. The core binary
 * next to the test assembly is used, so the test needs it copied there.
 */
using System.Net;
using System.Net.Sockets;
using ServiceLib.Common;
using ServiceLib.Manager;
using ServiceLib.Models.Entities;
using ServiceLib.Services;
using ServiceStub;

namespace ServiceLib.Tests;

public class NodeDiagnosticTests
{
    [Theory]
    [InlineData("latency")]
    [InlineData("tcp")]
    [InlineData("udp")]
    [InlineData("nat")]
    [InlineData("download")]
    [InlineData("upload")]
    public async Task EachTestPassesThroughTheNodeAndFailsWhenItsEndpointIsGone(string test)
    {
        TestEnv.Fresh();
        var ct = TestContext.Current.CancellationToken;
        var config = AppManager.Instance.Config;
        config.CoreBasicItem.CorePath = Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "core.exe" : "core");
        // Port 0 lets the system pick a free port; the listener only has to accept connections so
        // the node's address is reachable.
        var server = new TcpListener(IPAddress.Loopback, 0);
        server.Start();
        var node = new ProfileItem { Remarks = "N", Address = Global.Loopback, Port = ((IPEndPoint)server.LocalEndpoint).Port };
        var item = config.DiagnosticItem;
        item.PingUrl = $"{StubServer.BaseUrl}/diag/generate_204";
        item.DownloadUrl = $"{StubServer.BaseUrl}/diag/down?bytes=3000000";
        item.UploadUrl = $"{StubServer.BaseUrl}/diag/up";
        item.StunServer = $"{Global.Loopback}:{DiagnosticRoutes.Stun!.Port}";
        var log = new List<NodeDiagnosticService.LogLine>();

        // The progress callback is ignored, and only the log lines and the returned result are
        // checked.
        var passed = await NodeDiagnosticService.RunAsync(config, node, test, log.Add, _ => { }, ct);

        Assert.True(passed.Ok, passed.Summary);
        Assert.Equal(passed.Summary, log.Last(t => t.Level == "ok").Text);
        if (test == "nat")
        {
            Assert.StartsWith("锥形", passed.Summary);
        }

        // Nothing listens on a port just freed: the node's server and every endpoint are gone.
        var gone = $"{Global.Loopback}:{Utils.GetFreePort()}";
        server.Stop();
        (item.PingUrl, item.DownloadUrl, item.UploadUrl, item.StunServer) = ($"http://{gone}/", $"http://{gone}/", $"http://{gone}/", gone);
        // The same log list is reused, so lines from the first run remain and only Ok is checked
        // for the failing run.
        var failed = await NodeDiagnosticService.RunAsync(config, node, test, log.Add, _ => { }, ct);
        Assert.False(failed.Ok);
    }
}
