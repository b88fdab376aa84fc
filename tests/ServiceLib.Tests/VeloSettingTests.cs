using ReactiveUI.Primitives;
using ServiceLib.Enums;
using ServiceLib.Events;
using ServiceLib.Manager;
using ServiceLib.Services.CoreConfig;
using ServiceLib.ViewModels;

namespace ServiceLib.Tests;

public class VeloSettingTests
{
    [Fact]
    public async Task SavedDnsSettingsSurviveAFreshLoadAndReachTheCoreConfig()
    {
        TestEnv.Fresh();
        var actions = new List<EViewAction>();
        var reloads = 0;
        using var sub = AppEvents.ReloadRequested.AsObservable().Subscribe(_ => reloads++);
        var vm = new VeloSettingViewModel((a, _) => { actions.Add(a); return Task.FromResult(true); });
        vm.Servers = "9.9.9.9\n\n 1.0.0.1 ";
        vm.BootstrapDNS = "114.114.114.114";
        vm.CustomDnsRules = "corp.lan 10.0.0.53\nbroken-line";
        await vm.QuickSplitDnsCmd.Execute().ToTask();
        vm.SelectedBindInterface = vm.BindInterfaceChoices.Last();
        await vm.SaveCmd.Execute().ToTask();

        AppManager.Instance.InitApp();
        var reopened = new VeloSettingViewModel((_, _) => Task.FromResult(true));
        Assert.Equal("9.9.9.9" + Environment.NewLine + "1.0.0.1", reopened.Servers);
        Assert.True(reopened.SplitDnsEnabled);
        Assert.Equal([EViewAction.CloseWindow], actions);
        Assert.Equal(1, reloads);
        Assert.Contains("geosite:cn → 223.5.5.5", reopened.AutoDnsRules);

        var dns = VeloDnsConfig.Build(AppManager.Instance.Config.VeloDnsItem).ToJsonString();
        Assert.Contains("\"final\":\"dns-1\"", dns);
        Assert.Contains("{\"tag\":\"dns-2\",\"address\":\"1.0.0.1\"", dns);
        Assert.Contains("{\"outbound\":\"any\",\"server\":\"bootstrap\"}", dns);
        Assert.Contains("{\"domain_suffix\":[\"corp.lan\"],\"server\":\"custom-1\"}", dns);
        Assert.DoesNotContain("broken-line", dns);
    }

}
