/*
 * Runs EnvironmentCheckService's checks in their declared order, reports each result through a
 * callback, then applies fixes by key and runs the checks again. The setup makes the first two
 * checks fail: the core path names no file, and the local port is held by another listener. Fixing
 * the port then makes the system proxy check fail until its own fix runs.
 */
using System.Net;
using System.Net.Sockets;
using ServiceLib.Enums;
using ServiceLib.Manager;
using static ServiceLib.Services.EnvironmentCheckService;

namespace ServiceLib.Tests;

public class EnvironmentCheckTests
{
    [Fact]
    public async Task ChecksRunInOrderAndTheFixesRepairWhatFailed()
    {
        TestEnv.Fresh();
        // A core another test left running would count the port as this program's own.
        await CoreManager.Instance.CoreStop();
        var ct = TestContext.Current.CancellationToken;
        var config = AppManager.Instance.Config;
        config.CoreBasicItem.CorePath = Path.Combine(AppContext.BaseDirectory, "missing-core");
        var other = new TcpListener(IPAddress.Loopback, 0);
        other.Start();
        // Taking the local port from a live listener makes the port check fail.
        config.InItem.LocalPort = ((IPEndPoint)other.LocalEndpoint).Port;
        config.SystemProxyItem.SysProxyType = ESysProxyType.ForcedChange;
        var seen = new List<CheckResult>();

        var results = await RunAllAsync(config, seen.Add, ct);

        // The callback receives results in the same order as Items.
        Assert.Equal(Items.Select(t => t.Key), seen.Select(t => t.Key));
        Assert.Equal([CheckLevel.Fail, CheckLevel.Fail, CheckLevel.Ok, CheckLevel.Ok], results.Select(t => t.Level));
        // The core failure offers no fix, while the port failure offers "更换端口".
        Assert.Equal((null, "更换端口"), (results[0].FixLabel, results[1].FixLabel));

        config.CoreBasicItem.CorePath = Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "core.exe" : "core");
        await FixAsync("port");
        // The port fix moves to a port other than the one the listener holds.
        Assert.NotEqual(((IPEndPoint)other.LocalEndpoint).Port, config.InItem.LocalPort);
        // The system proxy now points at the new port, where nothing listens.
        results = await RunAllAsync(config, _ => { }, ct);
        Assert.Equal([CheckLevel.Ok, CheckLevel.Ok, CheckLevel.Ok, CheckLevel.Fail], results.Select(t => t.Level));

        await FixAsync("sysproxy");
        Assert.All(await RunAllAsync(config, _ => { }, ct), t => Assert.Equal(CheckLevel.Ok, t.Level));
        // The listener is stopped only after the last run of the checks.
        other.Stop();
    }
}
