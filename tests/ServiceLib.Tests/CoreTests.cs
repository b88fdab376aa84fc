/*
 * Runs the real core process through CoreManager against StubServer. A local profile points at the
 * stub's port, and the core listens on a free mixed port, so requests sent through that port as an
 * HTTP proxy must reach the stub. The tests cover starting the core by choosing a default server,
 * the traffic figures published while it runs, and how routing mode and TUN shape the generated
 * client config. AppManager and StatusBarViewModel are shared singletons, so each test starts from
 * TestEnv.Fresh and disposes its subscriptions with using.
 */
using System.Net;
using System.Net.Http.Json;
using ReactiveUI.Primitives;
using ServiceLib.Events;
using ServiceLib.Handler;
using ServiceLib.Manager;
using ServiceLib.Models;
using ServiceLib.Models.Entities;
using ServiceLib.Services.CoreConfig;
using ServiceLib.ViewModels;

namespace ServiceLib.Tests;

public class CoreTests
{
    [Fact]
    public async Task ChoosingADefaultServerStartsTheCoreThatRelaysToTheStub()
    {
        var item = await AddLocalServerAsync();
        var ct = TestContext.Current.CancellationToken;
        var config = AppManager.Instance.Config;
        using var http = new HttpClient();
        // The stub issues a token path, which the request through the core later fetches.
        var issued = await (await http.PostAsJsonAsync($"{StubServer.BaseUrl}/sub/tokens", new { total = 1 }, ct))
            .Content.ReadFromJsonAsync<Issued>(ct);

        // Continuations run asynchronously, so completing the task from the event's thread does
        // not run the awaiting test inline on that thread.
        var started = new TaskCompletionSource<ProfileItem?>(TaskCreationOptions.RunContinuationsAsynchronously);
        using (AppEvents.CoreStateChanged.AsObservable().Subscribe(t => started.TrySetResult(t)))
        {
            StatusBarViewModel.Instance.SetDefaultServerRequested.Publish(item.IndexId);
            // CoreStateChanged carries the profile that started; the wait is capped at 30 seconds.
            Assert.Same(item, await started.Task.WaitAsync(TimeSpan.FromSeconds(30), ct));
        }
        // LoadConfig reads storage, so this shows the choice was saved and not only set in memory.
        Assert.Equal(item.IndexId, ConfigHandler.LoadConfig().IndexId);
        Assert.Equal("Local", StatusBarViewModel.Instance.RunningServerDisplay);
        // The inbound display combines "mixed", loopback and the configured local port.
        Assert.Equal($"mixed:127.0.0.1:{config.InItem.LocalPort}", StatusBarViewModel.Instance.InboundDisplay);

        var proxy = new HttpClientHandler { Proxy = new WebProxy($"http://127.0.0.1:{config.InItem.LocalPort}"), UseProxy = true };
        using var viaCore = new HttpClient(proxy);
        var url = StubServer.BaseUrl + issued!.Path;
        Assert.Equal(HttpStatusCode.OK, (await viaCore.GetAsync(url, ct)).StatusCode);

        await AppManager.Instance.AppExitAsync(false);
        Assert.Null(CoreManager.Instance.RunningItem);
        // After AppExitAsync the proxy port no longer relays, so the same request throws.
        await Assert.ThrowsAsync<HttpRequestException>(() => viaCore.GetAsync(url, ct));
    }

    [Fact]
    public async Task TrafficThroughTheCoreShowsInThePublishedFigures()
    {
        var item = await AddLocalServerAsync();
        var ct = TestContext.Current.CancellationToken;
        var config = AppManager.Instance.Config;
        config.IndexId = item.IndexId;
        var figures = new List<ServerSpeedItem>();
        // Published figures may arrive on other threads, so the list is locked on every add and
        // read.
        using var subscription = AppEvents.DispatcherStatisticsRequested.AsObservable().Subscribe(t =>
        {
            lock (figures)
            {
                figures.Add(t);
            }
        });
        // NextAsync polls until some published figure matches, then returns the latest figure that
        // matches.
        async Task<ServerSpeedItem> NextAsync(Func<ServerSpeedItem, bool> match)
        {
            ServerSpeedItem? found = null;
            await GalvimexTestKit.Until(() =>
            {
                lock (figures)
                {
                    return (found = figures.LastOrDefault(match)) != null;
                }
            });
            return found!;
        }

        Assert.True(await CoreManager.Instance.LoadCore());
        // Today's totals go on across runs: what this run relays is what they grow by.
        var before = await NextAsync(_ => true);
        using var viaCore = new HttpClient(new HttpClientHandler { Proxy = new WebProxy($"http://127.0.0.1:{config.InItem.LocalPort}") });
        (await viaCore.PostAsync($"{StubServer.BaseUrl}/diag/up", new ByteArrayContent(new byte[300_000]), ct)).EnsureSuccessStatusCode();
        // The stub's down endpoint returns as many bytes as requested, 500000 here.
        Assert.Equal(500_000, (await viaCore.GetByteArrayAsync($"{StubServer.BaseUrl}/diag/down?bytes=500000", ct)).Length);

        // Waits for a figure whose today totals have grown, from the before snapshot, by at least
        // the 300000 bytes sent and the 500000 received.
        await NextAsync(t => t.TodayUp - before.TodayUp >= 300_000 && t.TodayDown - before.TodayDown >= 500_000);
        lock (figures)
        {
            Assert.Contains(figures, t => t.ProxyUp > 0);
            Assert.Contains(figures, t => t.ProxyDown > 0);
        }
        // Stopping the core takes the rates back to zero.
        await CoreManager.Instance.CoreStop();
        lock (figures)
        {
            // The last figure published after the stop has both rates at zero.
            Assert.Equal((0L, 0L), (figures[^1].ProxyUp, figures[^1].ProxyDown));
        }
    }

    [Fact]
    public void RoutingModeAndTunAreKeptAndShapeTheCoreConfig()
    {
        TestEnv.Fresh();
        var bar = StatusBarViewModel.Instance;
        var config = AppManager.Instance.Config;
        var node = new ProfileItem { Remarks = "N", Address = "127.0.0.1", Port = 1 };

        bar.SelectedRouting = bar.RoutingItems.Single(t => t.Id == "lannovik:direct");
        // The shared status bar may hold another test's value: the toggle makes the next set a change.
        bar.EnableTun = !bar.EnableTun;
        bar.EnableTun = true;
        // Setting the status bar properties writes them into the config at once.
        Assert.Equal(("lannovik:direct", true), (config.RoutingBasicItem.RoutingIndexId, config.TunModeItem.EnableTun));
        var core = new CoreConfigService(config).GenerateClientConfig(node);
        // Direct mode makes the route's final outbound "direct", and TUN adds an inbound of type
        // "tun".
        Assert.Equal("direct", core.route.final);
        Assert.Contains(core.inbounds, t => t.type == "tun");

        bar.SelectedRouting = bar.RoutingItems.Single(t => t.Id == "lannovik:bypass_lan");
        core = new CoreConfigService(config).GenerateClientConfig(node);
        // In bypass-LAN mode the final outbound is "proxy", with a single rule matching private
        // IPs.
        Assert.Equal(("proxy", true), (core.route.final, core.route.rules!.Single().ip_is_private));
    }

    /// <summary>A fresh config whose core is the stand-in on free ports, with the stub server as a profile.</summary>
    private static async Task<ProfileItem> AddLocalServerAsync()
    {
        TestEnv.Fresh();
        var config = AppManager.Instance.Config;
        // The core binary is expected beside the test assembly, with an .exe suffix on Windows.
        config.CoreBasicItem.CorePath = Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "core.exe" : "core");
        config.InItem.LocalPort = TestEnv.FreeLocalPort();
        // The profile points at the stub's own port on loopback and gets a new Guid as its Id.
        var item = new ProfileItem { Remarks = "Local", Address = "127.0.0.1", Port = new Uri(StubServer.BaseUrl).Port, Id = Guid.NewGuid().ToString() };
        await ConfigHandler.AddServerCommon(config, item);
        return item;
    }

    /// <summary>
    /// Shape of the stub's token response; only Path is used.
    /// </summary>
    private record Issued(string Token, string Path);
}
