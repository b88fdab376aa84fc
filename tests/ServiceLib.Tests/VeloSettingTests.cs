/*
 * Edits DNS settings through VeloSettingViewModel, saves them, and checks both the reloaded config
 * and the core config file written by the reload that saving triggers. CoreStateChanged events are
 * collected into runs, one per core start, each carrying the profile that was started. A later
 * MainWindowViewModel.Reload must add a second event for the same node. Only the written config is
 * inspected, so the node at port 1 never has to answer.
 */
using ReactiveUI.Primitives;
using ServiceLib.Common;
using ServiceLib.Enums;
using ServiceLib.Events;
using ServiceLib.Handler;
using ServiceLib.Manager;
using ServiceLib.Models.Core;
using ServiceLib.Models.Entities;
using ServiceLib.ViewModels;

namespace ServiceLib.Tests;

public class VeloSettingTests
{
    [Fact]
    public async Task SavedDnsSettingsReachTheReloadedCoreAndF5ReloadsItAgain()
    {
        TestEnv.Fresh();
        var config = AppManager.Instance.Config;
        config.CoreBasicItem.CorePath = Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "core.exe" : "core");
        config.InItem.LocalPort = TestEnv.FreeLocalPort();
        var node = new ProfileItem { Remarks = "N", Address = "127.0.0.1", Port = 1 };
        await ConfigHandler.AddServerCommon(config, node);
        config.IndexId = node.IndexId;
        var runs = new List<ProfileItem?>();
        using var watch = AppEvents.CoreStateChanged.AsObservable().Subscribe(runs.Add);

        var actions = new List<EViewAction>();
        var vm = new VeloSettingViewModel((a, _) => { actions.Add(a); return Task.FromResult(true); });
        vm.Servers = "9.9.9.9\n\n 1.0.0.1 ";
        vm.BootstrapDNS = "114.114.114.114";
        // A line with a domain and an address becomes a custom rule. broken-line has no address
        // and yields none, so custom-1 is the only custom server.
        vm.CustomDnsRules = "corp.lan 10.0.0.53\nbroken-line";
        // QuickSplitDnsCmd turns on split DNS, which the saved SplitDnsEnabled confirms, and fills
        // AutoDnsRules with the bootstrap, domestic and foreign entries.
        await vm.QuickSplitDnsCmd.Execute().ToTask(TestContext.Current.CancellationToken);
        vm.SelectedBindInterface = vm.BindInterfaceChoices.Last();
        await vm.SaveCmd.Execute().ToTask(TestContext.Current.CancellationToken);
        Assert.Equal([EViewAction.CloseWindow], actions);

        var loaded = ConfigHandler.LoadConfig().VeloDnsItem;
        Assert.Equal(["9.9.9.9", "1.0.0.1"], loaded.Servers);
        Assert.Equal((true, vm.BindInterfaceChoices.Last()), (loaded.SplitDnsEnabled, loaded.BindInterface));
        Assert.Equal(["代理服务器域名 → 114.114.114.114", "geosite:cn → 223.5.5.5", "geosite:geolocation-!cn → 1.1.1.1"],
            vm.AutoDnsRules.Split(Environment.NewLine));

        // Save asked for a reload: the running core's config carries the settings.
        await GalvimexTestKit.Until(() => runs.Count == 1);
        Assert.Equal(node.IndexId, runs[0]?.IndexId);
        var dns = JsonUtils.Deserialize<CoreRootConfig>(File.ReadAllText(Utils.GetConfigPath(Global.CoreConfigFileName)))!.dns!;
        Assert.Equal(("dns-1", "1.0.0.1"), (dns.final, dns.servers[1].address));
        // Rule order in the core config is the bootstrap rule first, then the custom rule, then
        // the domestic and foreign split rules.
        Assert.Equal(["bootstrap", "custom-1", "domestic-1", "foreign-1"], dns.rules.Select(t => t.server));
        // The custom rule matches corp.lan as a domain suffix and sends it to the server tagged
        // custom-1 at 10.0.0.53.
        Assert.Equal(("corp.lan", "10.0.0.53"), (dns.rules[1].domain_suffix!.Single(), dns.servers.Single(t => t.tag == "custom-1").address));

        new MainWindowViewModel().Reload();
        await GalvimexTestKit.Until(() => runs.Count == 2);
        Assert.Equal(node.IndexId, runs[1]?.IndexId);
        // The core is stopped so later tests start without it.
        await CoreManager.Instance.CoreStop();
    }
}
