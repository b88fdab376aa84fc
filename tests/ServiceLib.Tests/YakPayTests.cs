/*
 * Exercises YakPay and YakUpdate against the routes under StubServer's /vpnpay path.
 * YakSettings.Instance holds the URLs, the session token and any pending payment between calls.
 * FreshYak resets the environment, points the settings at StubServer and returns a new e-mail each
 * time. RegisterAsync then sends a register code and verifies it with a password, which leaves a
 * session. Tests use YakPayRoutes to step into the server's state for codes, balance, payment
 * status and release announcements.
 */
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
        // VerifyCodeAsync with the register purpose and a password creates the account and returns
        // true, leaving HasSession set as the next test shows.
        Assert.True(await YakPay.VerifyCodeAsync(email, YakPayRoutes.LastCode(email)!, "register", password));
    }

    [Fact]
    public async Task RegisterSignInAndSignOut()
    {
        var email = FreshYak();
        await YakPay.SendCodeAsync(email, false, "register");
        // CheckCodeAsync only checks the code, since the same code is still accepted by
        // VerifyCodeAsync afterwards.
        await YakPay.CheckCodeAsync(email, YakPayRoutes.LastCode(email)!, "register");
        Assert.True(await YakPay.VerifyCodeAsync(email, YakPayRoutes.LastCode(email)!, "register", "long enough pass"));
        Assert.True(YakPay.HasSession);
        var profile = await YakPay.ProfileAsync();
        Assert.Equal(email, profile.Email);
        Assert.True(profile.HasPassword);

        // The token is kept so that putting it back can show sign-out ended it on the server, not
        // just locally.
        var token = YakSettings.Instance.Session;
        await YakPay.SignOutAsync();
        Assert.False(YakPay.HasSession);
        // With no session SessionAliveAsync gives null, and with the signed-out token put back it
        // gives false.
        Assert.Null(await YakPay.SessionAliveAsync());
        YakSettings.Instance.Session = token;
        Assert.False(await YakPay.SessionAliveAsync());

        // ForgetSession clears the local token so PasswordLoginAsync signs in again, after which
        // SessionAliveAsync gives true.
        YakPay.ForgetSession();
        await YakPay.PasswordLoginAsync(email, "long enough pass");
        Assert.True(await YakPay.SessionAliveAsync());
    }

    [Fact]
    public async Task TrialSubscriptionIsStoredAndRead()
    {
        await RegisterAsync(FreshYak());
        var device = await YakPay.DeviceAsync();
        Assert.True(device.TrialAvailable);
        // A new device offers a trial and has no subscription URL yet.
        Assert.Null(device.SubscriptionUrl);

        var url = await YakPay.ActivateTrialAsync();

        Assert.True(YakPay.IsYakSub(url));
        var sub = new SubItem { Remarks = "Nimbus Secure", Url = url };
        await ConfigHandler.AddSubItem(AppManager.Instance.Config, sub);
        // The trial URL must be one the subscription updater can load.
        Assert.True(await SubscriptionHandler.UpdateSubscription(sub.Id));
        Assert.Equal(url, await YakPay.SubscriptionUrlAsync());
        // LoadUserInfo reads what the update stored for this URL: an unlimited trial ending about
        // three days out. The 2.9 to 3.01 range allows for the time elapsed since it was issued.
        var info = YakSub.LoadUserInfo(url)!;
        Assert.True(info.Unlimited);
        Assert.InRange((info.ExpireAt!.Value - DateTime.UtcNow).TotalDays, 2.9, 3.01);
        // An offer read with the subscription URL and this device's Hwid as the caller is marked
        // as a trial.
        var offer = await YakPay.LoadOfferAsync(new YakPay.Caller(url, YakIdentity.Hwid));
        Assert.True(offer.IsTrial);
    }

    [Fact]
    public async Task OfferReadAndPaymentLeftUnpaid()
    {
        await RegisterAsync(FreshYak());
        var who = await YakPay.CallerAsync();
        var offer = await YakPay.LoadOfferAsync(who);
        // A fresh account with no plan gets an offer marked new.
        Assert.True(offer.IsNew);
        Assert.Contains("yookassa", offer.Providers);
        var great = offer.Tariffs.Single(t => t.Code == "great1");
        // great1 allows at most 6 devices, so 9 is clamped to 6. PriceFor(3) is the base price
        // plus two extra devices, so the base price covers the first device.
        Assert.Equal(6, great.ClampDevices(9));
        Assert.Equal(great.PriceRub + 2 * great.ExtraDeviceRub, great.PriceFor(3));

        // An unpaid payment is not applied, returns a pay URL and is saved as the pending one, and
        // its status stays pending.
        var created = await YakPay.CreatePaymentAsync(who, great, 3, "yookassa");

        Assert.False(created.Applied);
        Assert.NotNull(created.PayUrl);
        Assert.Equal(created.Id, YakSettings.Instance.Pending());
        Assert.Equal("pending", (await YakPay.CheckStatusAsync(YakSettings.Instance.PendingCaller(), created.Id)).State);
    }

    [Fact]
    public async Task ABalancePaymentKeepsThePendingOneWhichRenewsOncePaid()
    {
        var email = FreshYak();
        await RegisterAsync(email);
        var who = await YakPay.CallerAsync();
        var young = (await YakPay.LoadOfferAsync(who)).Tariffs.Single(t => t.Code == "young1");
        // This stars payment is left unpaid, so it becomes the pending one.
        var pending = await YakPay.CreatePaymentAsync(who, young, 1, "stars");

        // Setting the balance to exactly the tariff price lets the balance payment apply at once.
        YakPayRoutes.SetBalance(email, young.PriceRub);
        var paid = await YakPay.CreatePaymentAsync(who, young, 1, "balance");

        Assert.True(paid.Applied);
        // The applied balance payment does not replace the pending id, so the earlier payment can
        // still be checked.
        Assert.Equal(pending.Id, YakSettings.Instance.Pending());
        // The caller is read again after the payment, and the offer now shows young1 as the
        // current plan.
        Assert.Equal("young1", (await YakPay.LoadOfferAsync(await YakPay.CallerAsync())).CurrentCode);

        // Once the pending payment is marked paid, its status reads renewed.
        YakPayRoutes.MarkPaid(pending.Id);
        var status = await YakPay.CheckStatusAsync(YakSettings.Instance.PendingCaller(), pending.Id);
        Assert.Equal("renewed", status.State);
    }

    [Fact]
    public async Task DevicesListedAndOneUnlinked()
    {
        var email = FreshYak();
        await RegisterAsync(email);
        using var http = new HttpClient();
        // A second device signs in over plain HTTP with its own hwid, which links it to the
        // account.
        var other = await http.PostAsJsonAsync(StubServer.BaseUrl + "/vpnpay/auth/login",
            new { email, password = "long enough pass", device = new { hwid = "other-phone", platform = "Android 15", model = "Pixel" } });
        other.EnsureSuccessStatusCode();
        Assert.Equal(2, (await YakPay.DevicesAsync()).Count);

        // Unlinking by hwid leaves only this device's YakIdentity.Hwid.
        await YakPay.UnlinkDeviceAsync("other-phone");

        Assert.Equal([YakIdentity.Hwid], (await YakPay.DevicesAsync()).Select(d => d.Hwid));
    }

    [Fact]
    public async Task PasswordEmailAndTelegramAreChangedOnTheAccount()
    {
        var email = FreshYak();
        await RegisterAsync(email);
        await YakPay.ChangePasswordAsync("long enough pass", "another long one");

        var newEmail = "n" + email;
        // The code for the new address is sent with true and no purpose, and VerifyLinkAsync
        // applies it to the account.
        await YakPay.SendCodeAsync(newEmail, true, null);
        await YakPay.VerifyLinkAsync(newEmail, YakPayRoutes.LastCode(newEmail)!);
        using var http = new HttpClient();
        // Fetching the URL returned by LinkTelegramUrlAsync is what links Telegram, so
        // profile.TelegramName is set afterwards.
        await http.GetStringAsync(await YakPay.LinkTelegramUrlAsync());

        var profile = await YakPay.ProfileAsync();
        Assert.Equal(newEmail, profile.Email);
        Assert.NotNull(profile.TelegramName);
        YakPay.ForgetSession();
        // Signing in with the new e-mail and the new password shows that both changes reached the
        // account.
        await YakPay.PasswordLoginAsync(newEmail, "another long one");
    }

    [Fact]
    public async Task ARefusalIsReadIntoItsCodeAndDetail()
    {
        var email = FreshYak();
        // A refused request throws HttpError with the status code and the server's detail; reset
        // for an unknown e-mail gives 404 and no_account.
        var refusal = await Assert.ThrowsAsync<YakPay.HttpError>(() => YakPay.SendCodeAsync(email, false, "reset"));
        Assert.Equal((404, "no_account"), (refusal.Code, refusal.Detail));
    }

    [Fact]
    public async Task UpdateOffersOnlyANewerRelease()
    {
        FreshYak();
        // The platform name has to match the running system for the announcements below to apply.
        var platform = OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsMacOS() ? "macos" : "linux";
        // Announcing the running AppVersion gives no update, while announcing 999.0.0 does, and
        // the returned release carries its URL.
        YakPayRoutes.Announce(platform, YakSettings.AppVersion, null, "http://127.0.0.1/old");
        Assert.Null(await YakUpdate.CheckAsync());

        YakPayRoutes.Announce(platform, "999.0.0", "notes", "http://127.0.0.1/new");
        var release = await YakUpdate.CheckAsync();

        Assert.Equal("http://127.0.0.1/new", release?.Url);
    }
}
