using System.Net.Http.Json;
using ServiceLib.Handler;
using ServiceLib.Manager;
using ServiceLib.Models.Entities;
using ServiceLib.Yak;
using ServiceStub;

namespace ServiceLib.Tests;

/// <summary>
/// The Yak jobs through YakPay against the VPN Pay stand-in. E-mail codes are read from the stand-in's
/// in-memory store (YakPayRoutes.LastCode), the same code it writes to its console.
/// </summary>
public class YakPayTests
{
    private static string FreshYak()
    {
        TestEnv.Fresh();
        YakSettings.Instance.PayUrl = StubServer.BaseUrl + "/vpnpay";
        YakSettings.Instance.SubUrl = StubServer.BaseUrl + "/sub/";
        return $"u{Guid.NewGuid():N}@test.example";
    }

    private static async Task RegisterAsync(string email, string password = "long enough pass")
    {
        await YakPay.SendCodeAsync(email, false, "register");
        Assert.True(await YakPay.VerifyCodeAsync(email, YakPayRoutes.LastCode(email)!, "register", password));
    }

    private static async Task<YakPay.HttpError> RefusedAsync(Func<Task> call)
    {
        return await Assert.ThrowsAsync<YakPay.HttpError>(call);
    }

    [Fact]
    public async Task RegisterSignInAndSignOut()
    {
        var email = FreshYak();
        await YakPay.SendCodeAsync(email, false, "register");
        await YakPay.CheckCodeAsync(email, YakPayRoutes.LastCode(email)!, "register");
        Assert.True(await YakPay.VerifyCodeAsync(email, YakPayRoutes.LastCode(email)!, "register", "long enough pass"));
        Assert.True(YakPay.HasSession);
        var profile = await YakPay.ProfileAsync();
        Assert.Equal(email, profile.Email);
        Assert.True(profile.HasPassword);

        var token = YakSettings.Instance.Session;
        await YakPay.SignOutAsync();
        Assert.False(YakPay.HasSession);
        Assert.Null(await YakPay.SessionAliveAsync());
        YakSettings.Instance.Session = token;
        Assert.False(await YakPay.SessionAliveAsync());

        YakPay.ForgetSession();
        await YakPay.PasswordLoginAsync(email, "long enough pass");
        Assert.True(await YakPay.SessionAliveAsync());
    }

    [Fact]
    public async Task TrialOnceThenRefused()
    {
        await RegisterAsync(FreshYak());
        var device = await YakPay.DeviceAsync();
        Assert.True(device.TrialAvailable);
        Assert.Equal(3, device.TrialDays);
        Assert.Null(device.SubscriptionUrl);

        var url = await YakPay.ActivateTrialAsync();

        Assert.True(YakPay.IsYakSub(url));
        Assert.Equal(url, (await YakPay.DeviceAsync()).SubscriptionUrl);
        var sub = new SubItem { Remarks = "Nimbus Secure", Url = url };
        await ConfigHandler.AddSubItem(AppManager.Instance.Config, sub);
        Assert.True(await SubscriptionHandler.UpdateSubscription(sub.Id));
        Assert.Equal(url, await YakPay.SubscriptionUrlAsync());
        var info = YakSub.LoadUserInfo(url)!;
        Assert.True(info.Unlimited);
        Assert.InRange((info.ExpireAt!.Value - DateTime.UtcNow).TotalDays, 2.9, 3.01);
        var offer = await YakPay.LoadOfferAsync(new YakPay.Caller(url, YakIdentity.Hwid));
        Assert.True(offer.IsTrial);
        Assert.Equal("trial", (await YakPay.DevicesOfferAsync()).Reason);
        var again = await RefusedAsync(YakPay.ActivateTrialAsync);
        Assert.Equal(409, again.Code);
        Assert.NotEqual("too_many_from_ip", again.Detail);
    }

    [Fact]
    public async Task OfferReadAndPaymentLeftUnpaid()
    {
        await RegisterAsync(FreshYak());
        var who = await YakPay.CallerAsync();
        var offer = await YakPay.LoadOfferAsync(who);
        Assert.True(offer.IsNew);
        Assert.Contains("yookassa", offer.Providers);
        var great = offer.Tariffs.Single(t => t.Code == "great1");
        Assert.Equal(6, great.ClampDevices(9));
        Assert.Equal(great.PriceRub + 2 * great.ExtraDeviceRub, great.PriceFor(3));

        var created = await YakPay.CreatePaymentAsync(who, great, 3, "yookassa");

        Assert.False(created.Applied);
        Assert.NotNull(created.PayUrl);
        Assert.Equal(created.Id, YakSettings.Instance.Pending());
        Assert.Equal("pending", (await YakPay.CheckStatusAsync(YakSettings.Instance.PendingCaller(), created.Id)).State);
        Assert.True((await YakPay.LoadOfferAsync(who)).IsNew);
        Assert.Equal("provider_disabled", (await RefusedAsync(() => YakPay.CreatePaymentAsync(who, great, 3, "nowhere"))).Detail);
    }

    [Fact]
    public async Task BalancePaysOnlyWhenItCoversThePriceAndAPaidPaymentRenews()
    {
        var email = FreshYak();
        await RegisterAsync(email);
        var who = await YakPay.CallerAsync();
        var young = (await YakPay.LoadOfferAsync(who)).Tariffs.Single(t => t.Code == "young1");
        var pending = await YakPay.CreatePaymentAsync(who, young, 1, "stars");
        Assert.Equal("insufficient_balance", (await RefusedAsync(() => YakPay.CreatePaymentAsync(who, young, 1, "balance"))).Detail);

        YakPayRoutes.SetBalance(email, young.PriceRub);
        var paid = await YakPay.CreatePaymentAsync(who, young, 1, "balance");

        Assert.True(paid.Applied);
        Assert.Equal(pending.Id, YakSettings.Instance.Pending());
        var offer = await YakPay.LoadOfferAsync(await YakPay.CallerAsync());
        Assert.Equal(0, offer.BalanceRub);
        Assert.Equal("young1", offer.CurrentCode);

        YakPayRoutes.MarkPaid(pending.Id);
        var status = await YakPay.CheckStatusAsync(YakSettings.Instance.PendingCaller(), pending.Id);
        Assert.Equal("renewed", status.State);
        Assert.True(DateTime.Parse(status.ExpireAt!).ToUniversalTime() > DateTime.UtcNow.AddDays(59));
        var devices = await YakPay.DevicesOfferAsync();
        Assert.True(devices.Available);
        Assert.Equal(2, devices.Options[0].Total);
    }

    [Fact]
    public async Task DevicesListedAndOneUnlinked()
    {
        var email = FreshYak();
        await RegisterAsync(email);
        using var http = new HttpClient();
        var other = await http.PostAsJsonAsync(StubServer.BaseUrl + "/vpnpay/auth/login",
            new { email, password = "long enough pass", device = new { hwid = "other-phone", platform = "Android 15", model = "Pixel" } });
        other.EnsureSuccessStatusCode();
        Assert.Equal(2, (await YakPay.DevicesAsync()).Count);

        await YakPay.UnlinkDeviceAsync("other-phone");

        Assert.Equal([YakIdentity.Hwid], (await YakPay.DevicesAsync()).Select(d => d.Hwid));
        Assert.Equal(404, (await RefusedAsync(() => YakPay.UnlinkDeviceAsync("other-phone"))).Code);
    }

    [Fact]
    public async Task PasswordEmailAndTelegramAreChangedOnTheAccount()
    {
        var email = FreshYak();
        await RegisterAsync(email);
        Assert.Equal("wrong_password", (await RefusedAsync(() => YakPay.ChangePasswordAsync("not it at all", "another long one"))).Detail);
        Assert.Equal("password_same", (await RefusedAsync(() => YakPay.ChangePasswordAsync("long enough pass", "long enough pass"))).Detail);
        await YakPay.ChangePasswordAsync("long enough pass", "another long one");

        var newEmail = "n" + email;
        await YakPay.SendCodeAsync(newEmail, true, null);
        await YakPay.VerifyLinkAsync(newEmail, YakPayRoutes.LastCode(newEmail)!);
        using var http = new HttpClient();
        await http.GetStringAsync(await YakPay.LinkTelegramUrlAsync());

        var profile = await YakPay.ProfileAsync();
        Assert.Equal(newEmail, profile.Email);
        Assert.NotNull(profile.TelegramName);
        YakPay.ForgetSession();
        await YakPay.PasswordLoginAsync(newEmail, "another long one");
    }

    [Fact]
    public async Task RefusalsCarryTheCodesTheControlsBranchOn()
    {
        var email = FreshYak();
        Assert.Equal(401, (await RefusedAsync(YakPay.DeviceAsync)).Code);
        Assert.Equal("no_account", (await RefusedAsync(() => YakPay.SendCodeAsync(email, false, "reset"))).Detail);
        Assert.Equal(400, (await RefusedAsync(() => YakPay.SendCodeAsync("not-an-address", false, "register"))).Code);
        await YakPay.SendCodeAsync(email, false, "register");
        Assert.Equal(429, (await RefusedAsync(() => YakPay.SendCodeAsync(email, false, "register"))).Code);
        var code = YakPayRoutes.LastCode(email)!;
        Assert.Equal("password_short", (await RefusedAsync(() => YakPay.VerifyCodeAsync(email, code, "register", "short"))).Detail);
        Assert.Equal("password_weak", (await RefusedAsync(() => YakPay.VerifyCodeAsync(email, code, "register", "12345678"))).Detail);
        Assert.Equal("password_email", (await RefusedAsync(() => YakPay.VerifyCodeAsync(email, code, "register", email))).Detail);
        for (var i = 0; i < 5; i++)
        {
            Assert.Equal("wrong_code", (await RefusedAsync(() => YakPay.CheckCodeAsync(email, "000000" == code ? "111111" : "000000", "register"))).Detail);
        }
        Assert.Equal(410, (await RefusedAsync(() => YakPay.CheckCodeAsync(email, code, "register"))).Code);

        var taken = FreshYak();
        await RegisterAsync(taken);
        Assert.Equal("account_exists", (await RefusedAsync(() => YakPay.SendCodeAsync(taken, false, "register"))).Detail);
        Assert.Equal(401, (await RefusedAsync(() => YakPay.PasswordLoginAsync(taken, "wrong password"))).Code);
        await RegisterAsync(FreshYak());
        Assert.Equal(409, (await RefusedAsync(() => YakPay.SendCodeAsync(taken, true, null))).Code);
        Assert.Equal(404, (await RefusedAsync(() => YakPay.LoadOfferAsync(new YakPay.Caller(StubServer.BaseUrl + "/sub/none", "x")))).Code);
    }

    [Fact]
    public async Task UpdateOffersOnlyANewerReleaseAndAsksOnce()
    {
        FreshYak();
        var platform = OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsMacOS() ? "macos" : "linux";
        YakPayRoutes.Announce(platform, YakSettings.AppVersion, null, "http://127.0.0.1/old");
        Assert.Null(await YakUpdate.CheckAsync());

        YakPayRoutes.Announce(platform, "999.0.0", "notes", "http://127.0.0.1/new");
        var release = await YakUpdate.CheckAsync();

        Assert.Equal("http://127.0.0.1/new", release?.Url);
        Assert.False(YakUpdate.WasAsked("999.0.0"));
        YakUpdate.MarkAsked("999.0.0");
        Assert.True(YakUpdate.WasAsked("999.0.0"));
    }
}
