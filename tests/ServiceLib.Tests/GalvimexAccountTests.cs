/*
 * Drives GalvimexHomeViewModel through its commands against the TER stub from GalvimexTestKit:
 * account display and sign-in, devices, link rotation, support chat, payment, reports, server
 * checks and app updates. Most tests start from TrialVm. Steps that wait on the service, such as
 * sign-in or payment, are started as tasks, moved on from the stub side with ApproveLogin,
 * MarkPaid or posted replies, and then awaited with a 30 second cap. Ter and Text post to and read
 * the stub's state, which is how the tests check what the view model sent.
 */
using System.Text.Json;
using ReactiveUI.Primitives;
using ServiceLib.Common;
using ServiceLib.Manager;
using ServiceLib.Models.Entities;
using ServiceLib.Services;
using ServiceLib.ViewModels;
using static ServiceLib.Tests.GalvimexTestKit;

namespace ServiceLib.Tests;

public class GalvimexAccountTests
{
    [Fact]
    public async Task AccountIsShownRefreshedAndKeptWhileOffline()
    {
        var vm = await TrialVm();
        await vm.NavCmd.Execute("account").ToTask();
        Assert.True(vm.AccountSignedIn);
        Assert.StartsWith("Пробный период до", vm.AccountStatusTitle);
        Assert.Equal("0 ₽", vm.AccountBalance);
        Assert.False(vm.HasTelegram);
        // The QR image's first four bytes are the PNG signature.
        Assert.Equal([0x89, (byte)'P', (byte)'N', (byte)'G'], vm.AcctQrPng![..4]);

        // Binding Telegram to the trial shows on the next refresh.
        var bind = vm.TrialBindCmd.Execute().ToTask();
        // The bind command stays pending until the stub approves the login, so it is awaited only
        // after ApproveLogin.
        await Until(() => vm.ShowLoginWaiting);
        await ApproveLogin("@bound");
        await bind.WaitAsync(TimeSpan.FromSeconds(30));
        await vm.RetryAccountCmd.Execute().ToTask();
        Assert.Equal("@bound", vm.AccountTelegram);

        // A session the service dropped asks for a new sign-in, which clears the error.
        await Ter(HttpMethod.Post, "logout");
        await vm.RetryAccountCmd.Execute().ToTask();
        Assert.Equal("Не удалось обновить: Войдите заново.", vm.AccountStatusTitle);
        var relogin = vm.AcctActionCmd.Execute("relogin").ToTask();
        await Until(() => vm.ShowLoginWaiting);
        await ApproveLogin("@bound");
        await relogin.WaitAsync(TimeSpan.FromSeconds(30));
        Assert.StartsWith("Пробный период до", vm.AccountStatusTitle);

        // Unreachable: the kept account stays on screen, and a sign-in offers the pasted link instead.
        AppManager.Instance.Config.Galvimex.TerUrl = "http://127.0.0.1:9/ter";
        await vm.RetryAccountCmd.Execute().ToTask();
        Assert.True(vm.AccountOffline);
        Assert.True(vm.AccountShowingSaved);
        Assert.Equal("@bound", vm.AccountTelegram);
        await vm.LoginTelegramCmd.Execute().ToTask();
        // While offline, the login option is disabled and FirstRunStatus explains why.
        Assert.False(vm.CanUseTelegramLogin);
        Assert.StartsWith("Сервис TER недоступен", vm.FirstRunStatus);
    }

    [Fact]
    public async Task DeviceIsRenamedAndRemoved()
    {
        var vm = await TrialVm();
        // DebugAcctActionAsync takes an action and an argument; "0" is the device's index in
        // AcctDevices.
        await vm.DebugAcctActionAsync("load", "");
        Assert.True(Assert.Single(vm.AcctDevices).IsCurrent);

        await vm.DebugAcctActionAsync("rename-ask", "0");
        Assert.True(vm.AcctSheetRename);
        vm.AcctRenameText = " ";
        await vm.AcctActionCmd.Execute("rename").ToTask();
        // A blank name is refused with a sheet status; a real name is then saved and closes the
        // sheet.
        Assert.Equal("Название не может быть пустым.", vm.AcctSheetStatus);
        await vm.DebugAcctActionAsync("rename", "Рабочий ноутбук");
        Assert.Equal("Рабочий ноутбук", vm.AcctDevices[0].Name);
        Assert.False(vm.AcctShowSheet);

        await vm.DebugAcctActionAsync("remove-ask", "0");
        Assert.True(vm.AcctSheetConfirm);
        // Confirming on the sheet removes the only device.
        await vm.AcctActionCmd.Execute("remove").ToTask();
        Assert.Empty(vm.AcctDevices);
    }

    [Fact]
    public async Task RotatedLinkKeepsTheChosenServer()
    {
        var vm = await TrialVm();
        var germany = vm.Locations.First(t => t.Name.Contains("Германия")).Id;
        await vm.SelectLocationCmd.Execute(germany).ToTask();
        var old = vm.AccountSubUrl;

        await vm.AcctActionCmd.Execute("rotate").ToTask();
        // Rotation replaces the stored subscription URL.
        Assert.NotEqual(old, (await AppManager.Instance.SubItems())!.Single().Url);
        await vm.RefreshServersCmd.Execute().ToTask();

        // The refresh loads seven servers from the new link, and the chosen Germany server stays
        // as both IndexId and the selected location.
        Assert.Equal("Готово: серверов 7.", vm.ServerRefreshStatus);
        Assert.Equal(germany, AppManager.Instance.Config.IndexId);
        Assert.True(vm.Locations.Single(t => t.Id == germany).IsSelected);
    }

    [Fact]
    public async Task SupportMessageIsKeptAndTheReplyShows()
    {
        var vm = await TrialVm();
        await vm.NavCmd.Execute("support").ToTask();
        Assert.True(vm.SupportEmpty);
        Assert.True(vm.SupportCanType);

        vm.SupportInput = "Не открываются сайты";
        await vm.SendSupportCmd.Execute().ToTask();
        Assert.True(Assert.Single(vm.SupportMessages).IsMine);
        // Sending clears the input, and the stub's support log holds the message.
        Assert.Equal("", vm.SupportInput);
        Assert.Contains("Не открываются сайты", await Text(HttpMethod.Get, "support"));

        await Ter(HttpMethod.Post, "support/reply", new { text = "Здравствуйте! Смотрим." });
        // The reply posted to the stub shows up after a retry as a second message that is not
        // marked as the user's own.
        await vm.RetrySupportCmd.Execute().ToTask();
        Assert.Equal(2, vm.SupportMessages.Count);
        Assert.False(vm.SupportMessages[1].IsMine);
        Assert.Equal("Здравствуйте! Смотрим.", vm.SupportMessages[1].Text);
    }

    [Fact]
    public async Task PaymentWaitsUntilMarkedPaidAndARefusalIsShown()
    {
        var vm = await TrialVm();
        await vm.PayOpenCmd.Execute().ToTask();
        Assert.True(vm.PayReady);
        Assert.Equal(3, vm.PayPlans.Count);

        await vm.PayMethods.Single(t => t.Key == "balance").SelectCommand.Execute().ToTask();
        await vm.PayStartCmd.Execute().ToTask();
        Assert.True(vm.PayProblem);
        // Paying from the trial's balance fails at start with the insufficient-funds text.
        Assert.Equal("Недостаточно средств на балансе.", vm.PayProblemText);

        await vm.RenewCmd.Execute().ToTask();
        var pay = vm.PayStartCmd.Execute().ToTask();
        // After RenewCmd the next start stays in PayWaiting until the payment is marked paid.
        await Until(() => vm.PayWaiting);
        using var payments = JsonDocument.Parse(await Text(HttpMethod.Get, "payments"));
        // The stub lists exactly one payment, and its id is marked paid to end the wait.
        var payment = payments.RootElement.EnumerateArray().Single();
        Assert.False(vm.PayDone);

        Assert.True(ServiceStub.TerRoutes.MarkPaid(payment.GetProperty("id").GetString()!));
        await pay.WaitAsync(TimeSpan.FromSeconds(30));
        Assert.True(vm.PayDone);
        Assert.StartsWith("Подписка активна", vm.AccountStatusTitle);
    }

    [Fact]
    public async Task ReportIsSentWithItsTopicsAndTextButNotEmpty()
    {
        var vm = await TrialVm();
        await vm.ReportOpenCmd.Execute().ToTask();
        await vm.ReportSendCmd.Execute().ToTask();
        // Sending with no topic and no text is refused, and nothing is marked as sent.
        Assert.Equal("Выберите тему или опишите проблему.", vm.ReportError);
        Assert.False(vm.ReportSent);

        await vm.ReportPickChipCmd.Execute("slow").ToTask();
        vm.ReportText = "Видео тормозит";
        vm.ReportAttach = true;
        Assert.Contains("Темы: Медленно работает", vm.ReportPreview);
        Assert.Contains("\"TerUrl\"", vm.ReportPreview);
        // With the attachment on, the preview includes config keys such as "TerUrl" but never the
        // token's value.
        Assert.DoesNotContain(AppManager.Instance.Config.Galvimex.Token!, vm.ReportPreview);
        await vm.ReportSendCmd.Execute().ToTask();

        Assert.True(vm.ReportSent);
        var reports = await Text(HttpMethod.Get, "reports");
        Assert.Contains("Видео тормозит", reports);
        // The stub stores topics by key, so it holds "slow" rather than the label.
        Assert.Contains("\"topics\":\"slow\"", reports);
    }

    [Fact]
    public async Task CheckListsAWorkingAndAFailingServer()
    {
        var port = new Uri(StubServer.BaseUrl).Port;
        var chosen = new ProfileItem { Remarks = "Выбран", Address = "127.0.0.1", Port = port };
        // Two servers on the stub's port and one on port 9; the chosen one is made IndexId before
        // the view model exists.
        NewConfig(
            new ProfileItem { Remarks = "Работает", Address = "127.0.0.1", Port = port },
            new ProfileItem { Remarks = "Молчит", Address = "127.0.0.1", Port = 9 },
            chosen);
        AppManager.Instance.Config.IndexId = chosen.IndexId;
        var vm = new GalvimexHomeViewModel();
        await vm.NavCmd.Execute("check").ToTask();

        Assert.True(vm.CheckHasResults);
        Assert.True(vm.CheckRows.Single(t => t.Title == "Работает").IsOk);
        Assert.True(vm.CheckRows.Single(t => t.Title == "Молчит").IsFail);
        // The "switch" advice names the chosen server inside «».
        Assert.Contains("«Выбран»", vm.CheckAdvice.Single(t => t.ActionKey == "switch").Message);
        // The advice's button acts on the server it names.
        await vm.CheckAdviceCmd.Execute("switch").ToTask();
        Assert.Equal(chosen.IndexId, AppManager.Instance.Config.IndexId);
    }

    [Fact]
    public async Task UpdateIsFoundDownloadedAndQuitsForTheInstaller()
    {
        var vm = NewVm();
        // The release carries its package as base64 of the bytes 1, 2, 3.
        await Ter(HttpMethod.Post, "release", new { version = "99.0.0", notes = "Новое", package = Convert.ToBase64String([1, 2, 3]) });
        await vm.UpdateCheckCmd.Execute().ToTask();
        Assert.True(vm.ShowUpdateBanner);
        Assert.Equal("Доступна новая версия TER 99.0.0", vm.UpdateBannerText);

        await vm.UpdateOpenCmd.Execute().ToTask();
        Assert.True(vm.UpdateAvailableStage);
        var quit = false;
        vm.QuitForUpdateRequested.AsObservable().Subscribe(_ => quit = true);
        await vm.UpdateNowCmd.Execute().ToTask();

        Assert.True(quit);
        // The downloaded package is written under the config path's update folder, with a name
        // built from the version.
        Assert.Equal([1, 2, 3], File.ReadAllBytes(Path.Combine(Utils.GetConfigPath(), "update", "ter-99.0.0.zip")));
    }
}
