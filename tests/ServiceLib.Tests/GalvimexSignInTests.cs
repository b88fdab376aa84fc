using ReactiveUI.Primitives;
using ServiceLib.Services;
using static ServiceLib.Tests.GalvimexTestKit;

namespace ServiceLib.Tests;

public class GalvimexSignInTests
{
    [Fact]
    public async Task WrongOrEmptyLinkLeavesAStatus()
    {
        var vm = NewVm();

        vm.SubscriptionInput = "";
        await vm.ImportSubscriptionCmd.Execute().ToTask();
        Assert.Equal("Вставьте ссылку на подписку.", vm.FirstRunStatus);

        vm.SubscriptionInput = "not a link";
        await vm.ImportSubscriptionCmd.Execute().ToTask();
        Assert.Equal("Это не похоже на ссылку на подписку.", vm.FirstRunStatus);
        Assert.True(vm.ShowFirstRun);
        Assert.False(vm.HasSubscription);
    }

    [Fact]
    public void TrayMenuCarriesEveryCommandIdAndIconFollowsState()
    {
        var state = new GalvimexTrayState(false, false, true, false, [("a", "Германия", true), ("b", "Финляндия", false)], true, false, false);
        var items = GalvimexTrayMenu.Build(state, GalvimexLocale.Current);
        var ids = items.SelectMany(t => t.Children ?? [t]).Select(t => t.Id).OfType<string>().ToList();

        Assert.Equal(["connect", "country:", "country:a", "country:b", "open", "report", "adv:proxy-clear", "adv:proxy-set", "adv:proxy-none", "adv:copy-proxy", "adv:sub-update", "adv:sub-update-proxy", "quit"], ids);
        Assert.True(items.SelectMany(t => t.Children ?? []).Single(t => t.Id == "country:a").Checked);
        Assert.Equal("Подключить", items[0].Title);
        Assert.Equal(["busy", "warn", "on", "off"], new[]
        {
            GalvimexTrayMenu.IconState(true, true, false),
            GalvimexTrayMenu.IconState(false, true, false),
            GalvimexTrayMenu.IconState(false, false, true),
            GalvimexTrayMenu.IconState(false, false, false),
        });
    }
}
