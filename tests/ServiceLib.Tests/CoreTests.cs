using System.Net;
using System.Net.Http.Json;
using ReactiveUI.Primitives;
using ServiceLib.Events;
using ServiceLib.Handler;
using ServiceLib.Manager;
using ServiceLib.Models.Entities;
using ServiceLib.Services.CoreConfig;
using ServiceLib.ViewModels;

namespace ServiceLib.Tests;

public class CoreTests
{
    [Fact]
    public async Task ChoosingADefaultServerStartsTheCoreThatRelaysToTheStub()
    {
        TestEnv.Fresh();
        var ct = TestContext.Current.CancellationToken;
        var config = AppManager.Instance.Config;
        config.CoreBasicItem.CorePath = Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "core.exe" : "core");
        config.InItem.LocalPort = TestEnv.FreeLocalPort();
        var item = new ProfileItem { Remarks = "Local", Address = "127.0.0.1", Port = new Uri(StubServer.BaseUrl).Port, Id = Guid.NewGuid().ToString() };
        await ConfigHandler.AddServerCommon(config, item);
        using var http = new HttpClient();
        var issued = await (await http.PostAsJsonAsync($"{StubServer.BaseUrl}/sub/tokens", new { total = 1 }, ct))
            .Content.ReadFromJsonAsync<Issued>(ct);

        var started = new TaskCompletionSource<ProfileItem?>(TaskCreationOptions.RunContinuationsAsynchronously);
        using (AppEvents.CoreStateChanged.AsObservable().Subscribe(t => started.TrySetResult(t)))
        {
            StatusBarViewModel.Instance.SetDefaultServerRequested.Publish(item.IndexId);
            Assert.Same(item, await started.Task.WaitAsync(TimeSpan.FromSeconds(30), ct));
        }
        Assert.Equal(item.IndexId, ConfigHandler.LoadConfig().IndexId);
        Assert.Equal("Local", StatusBarViewModel.Instance.RunningServerDisplay);
        Assert.Equal($"mixed:127.0.0.1:{config.InItem.LocalPort}", StatusBarViewModel.Instance.InboundDisplay);

        var proxy = new HttpClientHandler { Proxy = new WebProxy($"http://127.0.0.1:{config.InItem.LocalPort}"), UseProxy = true };
        using var viaCore = new HttpClient(proxy);
        var url = StubServer.BaseUrl + issued!.Path;
        Assert.Equal(HttpStatusCode.OK, (await viaCore.GetAsync(url, ct)).StatusCode);

        await AppManager.Instance.AppExitAsync(false);
        Assert.Null(CoreManager.Instance.RunningItem);
        await Assert.ThrowsAsync<HttpRequestException>(() => viaCore.GetAsync(url, ct));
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
        Assert.Equal(("lannovik:direct", true), (config.RoutingBasicItem.RoutingIndexId, config.TunModeItem.EnableTun));
        var core = new CoreConfigService(config).GenerateClientConfig(node);
        Assert.Equal("direct", core.route.final);
        Assert.Contains(core.inbounds, t => t.type == "tun");

        bar.SelectedRouting = bar.RoutingItems.Single(t => t.Id == "lannovik:bypass_lan");
        core = new CoreConfigService(config).GenerateClientConfig(node);
        Assert.Equal(("proxy", true), (core.route.final, core.route.rules!.Single().ip_is_private));
    }

    private record Issued(string Token, string Path);
}
