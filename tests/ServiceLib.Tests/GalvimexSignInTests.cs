/*
 * Drives the sign-in view model through its reactive commands against StubServer and checks the
 * status texts, visibility flags and location list that result. It also checks the tray menu built
 * from a plain state record. Each command is awaited through Execute().ToTask(), so the assertions
 * read the state after the command's work has finished. Telegram logins are started without
 * awaiting, polled with Until until the waiting screen shows, and then ended by cancelling or by
 * ApproveLogin. TerService.SignedIn is read as the shared sign-in flag that the commands set and
 * clear, and several tests rely on the stub subscription listing seven locations.
 */
using ReactiveUI.Primitives;
using ServiceLib.Manager;
using ServiceLib.Services;
using static ServiceLib.Tests.GalvimexTestKit;

namespace ServiceLib.Tests;

public class GalvimexSignInTests
{
    [Fact]
    public async Task WrongOrEmptyLinkLeavesAStatus()
    {
        var vm = NewVm();

        // The same command gives two different status texts, one for empty input and one for text
        // that is not a link, and neither case leaves the first-run card or adds a subscription.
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
        // The list holds country entries of id, display name and checked flag, and here country a
        // is the checked one.
        var state = new GalvimexTrayState(false, false, true, false, [("a", "Германия", true), ("b", "Финляндия", false)], true, false, false);
        var items = GalvimexTrayMenu.Build(state, GalvimexLocale.Current);
        // The menu is flattened one level: an item with Children contributes its children and an
        // item without contributes itself. Items whose Id is null are dropped by OfType<string>.
        var ids = items.SelectMany(t => t.Children ?? [t]).Select(t => t.Id).OfType<string>().ToList();

        // The order is pinned: the country submenu yields an entry with an empty suffix followed
        // by one entry per country in the given order, and the advanced actions keep their adv:
        // prefix.
        Assert.Equal(["connect", "country:", "country:a", "country:b", "open", "report", "adv:proxy-clear", "adv:proxy-set", "adv:proxy-none", "adv:copy-proxy", "adv:sub-update", "adv:sub-update-proxy", "quit"], ids);
        Assert.True(items.SelectMany(t => t.Children ?? []).Single(t => t.Id == "country:a").Checked);
        Assert.Equal("Подключить", items[0].Title);
        // The first flag wins over the other two and the second wins over the third, so
        // (true,true,false) gives busy, (false,true,false) gives warn, (false,false,true) gives
        // on, and all false gives off.
        Assert.Equal(["busy", "warn", "on", "off"], new[]
        {
            GalvimexTrayMenu.IconState(true, true, false),
            GalvimexTrayMenu.IconState(false, true, false),
            GalvimexTrayMenu.IconState(false, false, true),
            GalvimexTrayMenu.IconState(false, false, false),
        });
    }

    [Fact]
    public async Task TelegramLoginWaitsForTheBotAndCanBeCancelled()
    {
        var vm = NewVm();
        // The command is started but not awaited, because it stays running until the bot approves
        // or the login is cancelled.
        var login = vm.LoginTelegramCmd.Execute().ToTask();
        // Polling until the waiting screen shows makes sure the cancel below reaches a login that
        // is actually waiting.
        await Until(() => vm.ShowLoginWaiting);
        await vm.CancelLoginCmd.Execute().ToTask();
        // The 30-second WaitAsync bounds the test: if the command never ends, the test fails with
        // a timeout instead of hanging.
        await login.WaitAsync(TimeSpan.FromSeconds(30));
        Assert.True(vm.ShowLoginChoice);
        Assert.Equal("Вход отменён.", vm.FirstRunStatus);
        Assert.False(TerService.SignedIn);

        // A second attempt on the same view model shows that a cancelled login leaves it able to
        // start again.
        login = vm.LoginTelegramCmd.Execute().ToTask();
        await Until(() => vm.ShowLoginWaiting);
        (await ApproveLogin()).EnsureSuccessStatusCode();
        await login.WaitAsync(TimeSpan.FromSeconds(30));

        Assert.True(TerService.SignedIn);
        Assert.Equal("@tester", vm.AccountTelegram);
        // A new account has no plan: its subscription lists no servers, and the card offers the trial.
        Assert.True(vm.ShowFirstRun);
        Assert.Empty(vm.Locations);
        Assert.Equal("На аккаунте пока нет подписки: начните пробный период.", vm.FirstRunStatus);
        // Consent has to be set before TrialStartCmd; without it the command only sets a status,
        // as the consent test shows.
        vm.TrialConsent = true;
        await vm.TrialStartCmd.Execute().ToTask();
        Assert.False(vm.ShowFirstRun);
        // Seven is the number of servers the stub subscription lists, the same count the other
        // tests expect.
        Assert.Equal(7, vm.Locations.Count);
        Assert.Equal("@tester", vm.AccountTelegram);
    }

    [Fact]
    public async Task AFailedImportKeepsTheSubscriptionThatWorks()
    {
        var vm = await TrialVm();
        // The URL saved by the trial is kept so the failed import can be shown not to replace it.
        var url = (await AppManager.Instance.SubItems())!.Single().Url;

        // This link is well formed, but its servers cannot be loaded, so the import must fail
        // without touching the saved subscription or the seven locations.
        vm.SubscriptionInput = StubServer.BaseUrl + "/sub/none";
        await vm.ImportSubscriptionCmd.Execute().ToTask();

        Assert.Equal("Не удалось загрузить серверы по ссылке. Проверьте ссылку и интернет.", vm.FirstRunStatus);
        Assert.Equal(url, (await AppManager.Instance.SubItems())!.Single().Url);
        Assert.Equal(7, vm.Locations.Count);
    }

    [Fact]
    public async Task TrialNeedsConsentAndIsGivenOncePerDevice()
    {
        var vm = NewVm();
        // Without consent only the status changes, and no sign-in happens.
        await vm.TrialStartCmd.Execute().ToTask();
        Assert.Equal("Чтобы начать пробный период, примите условия.", vm.FirstRunStatus);
        Assert.False(TerService.SignedIn);

        vm.TrialConsent = true;
        await vm.TrialStartCmd.Execute().ToTask();
        Assert.True(TerService.SignedIn);
        Assert.StartsWith("Пробный период до", vm.AccountStatusTitle);

        // After logout the device counts as having used its trial, so the TrialStartCmd below is
        // refused.
        await vm.LogoutConfirmCmd.Execute().ToTask();
        Assert.False(TerService.SignedIn);
        Assert.True(vm.ShowFirstRun);
        await vm.TrialStartCmd.Execute().ToTask();
        Assert.Equal("Пробный период на этом устройстве уже использован.", vm.FirstRunStatus);
        Assert.False(TerService.SignedIn);

        // A new Telegram account on this device, whose trial is used, goes on to the plans.
        var login = vm.LoginTelegramCmd.Execute().ToTask();
        await Until(() => vm.ShowLoginWaiting);
        (await ApproveLogin("@late")).EnsureSuccessStatusCode();
        await login.WaitAsync(TimeSpan.FromSeconds(30));
        Assert.False(vm.ShowFirstRun);
        Assert.True(vm.PayReady);
    }

    [Fact]
    public async Task PickConnectSeeLiveFiguresDisconnectAndLogOut()
    {
        var vm = await TrialVm();
        Assert.False(vm.ShowFirstRun);
        Assert.Equal(7, vm.Locations.Count);
        // The UI is marked active before connecting; the live ping and speed texts are awaited
        // further down.
        vm.SetUiActive(true);

        var germany = vm.Locations.First(t => t.Name.Contains("Германия"));
        await vm.SelectLocationCmd.Execute(germany.Id).ToTask();
        // The new default server refreshes the list, so the row is read again.
        Assert.True(vm.Locations.Single(t => t.Id == germany.Id).IsSelected);
        Assert.Equal("DE", vm.CountryBadge);
        await vm.ConnectToggleCmd.Execute().ToTask();
        Assert.True(vm.IsConnected);
        Assert.Equal("Подключено", vm.StatusText);
        // This polls for up to 10000 ms until all three live texts carry their units, because the
        // figures arrive after the connection is made rather than with it.
        await Until(() => vm.LivePingText.EndsWith("мс") && vm.LiveDownText.EndsWith("/с") && vm.LiveUpText.EndsWith("/с"), 10000);
        Assert.Equal("VLESS", vm.ProtocolChipText);

        // TogglePowerCommand disconnects the session, and the ping text falls back to a dash.
        await vm.TogglePowerCommand.Execute().ToTask();
        Assert.False(vm.IsConnected);
        Assert.Equal("—", vm.LivePingText);

        await vm.LogoutAskCmd.Execute().ToTask();
        Assert.True(vm.ShowLogoutConfirm);
        await vm.LogoutConfirmCmd.Execute().ToTask();
        Assert.True(vm.ShowFirstRun);
        Assert.False(vm.HasSubscription);
        Assert.Empty(vm.Locations);
    }

    [Fact]
    public async Task OtherVpnStopsTheConnectAndAFailedServerGetsAdvice()
    {
        var vm = await TrialVm();
        // Setting HTTPS_PROXY in the process environment is what makes the connect stop on the
        // other-VPN warning. The finally block clears it so later code is not affected.
        Environment.SetEnvironmentVariable("HTTPS_PROXY", "http://127.0.0.1:3128");
        try
        {
            await vm.ConnectToggleCmd.Execute().ToTask();
            Assert.True(vm.ShowOtherVpn);
            Assert.True(vm.StatusWarn);
            // Retrying while the variable is still set keeps the warning shown and stays
            // disconnected.
            await vm.OtherVpnRetryCmd.Execute().ToTask();
            Assert.True(vm.ShowOtherVpn);
            Assert.False(vm.IsConnected);
        }
        finally
        {
            Environment.SetEnvironmentVariable("HTTPS_PROXY", null);
        }

        // Forced onto a server that does not answer: the advice names one that does.
        await vm.SelectLocationCmd.Execute(vm.Locations.First(t => t.Name.Contains("Швеция")).Id).ToTask();
        // OtherVpnForceCmd connects despite the warning, here to the selected Sweden row.
        await vm.OtherVpnForceCmd.Execute().ToTask();
        Assert.False(vm.IsConnected);
        Assert.True(vm.ShowConnError);
        // ConnErrFailed carries the flag and the name of the failed location as shown in the list.
        Assert.Equal("🇸🇪 Швеция", vm.ConnErrFailed);
        Assert.NotEmpty(vm.ConnErrWorks);

        // ConnErrTryOtherCmd moves to a server that works and connects, which also hides the
        // error.
        await vm.ConnErrTryOtherCmd.Execute().ToTask();
        Assert.True(vm.IsConnected);
        Assert.False(vm.ShowConnError);
        // The last toggle disconnects so the core is not left running afterwards.
        await vm.ConnectToggleCmd.Execute().ToTask();
    }
}
