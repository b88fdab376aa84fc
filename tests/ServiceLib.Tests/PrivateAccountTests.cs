/*
 * Signs in to the private account API on StubServer through LoginViewModel and reads the account
 * back through PrivateApiService. The tests check how the stored config and the account state
 * follow what the server holds. Login builds the view model with a callback that records every
 * view action, runs LoginCommand and returns both. SetAccount changes an account directly on the
 * server through PrivateApiRoutes, so a test can move an account between states without the
 * client. Each test sets PrivateApiItem.ApiUrl after TestEnv.Fresh, and Info reads the state using
 * the current config.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using ReactiveUI.Primitives;
using ServiceLib.Enums;
using ServiceLib.Events;
using ServiceLib.Manager;
using ServiceLib.Services;
using ServiceLib.ViewModels;
using ServiceStub;

namespace ServiceLib.Tests;

public class PrivateAccountTests
{
    /// <summary>The stub keeps its accounts for the whole run, so each test signs in under a new name.</summary>
    private static string NewName() => "u" + Guid.NewGuid().ToString("N")[..8];

    private static Task SetAccount(string name, object fields)
    {
        // The anonymous object is round-tripped through JSON with web options so its camelCase
        // fields map onto AccountUpdate. The calls below pass only the fields they change.
        PrivateApiRoutes.SetAccount(name, JsonSerializer.Deserialize<PrivateApiRoutes.AccountUpdate>(JsonSerializer.Serialize(fields), JsonSerializerOptions.Web)!);
        return Task.CompletedTask;
    }

    private static async Task<(LoginViewModel Vm, List<(EViewAction, object?)> Actions)> Login(string name, string password)
    {
        var actions = new List<(EViewAction, object?)>();
        var vm = new LoginViewModel((action, obj) =>
        {
            actions.Add((action, obj));
            // Every view action is answered with true.
            return Task.FromResult(true);
        });
        vm.Username = name;
        vm.Password = password;
        await vm.LoginCommand.Execute().ToTask();
        return (vm, actions);
    }

    private static Task<ServiceLib.Models.PrivateUserInfoResult> Info() => PrivateApiService.Instance.GetUserInfo(AppManager.Instance.Config);

    [Fact]
    public async Task SignInKeepsTheSessionAndTheAccountStateFollowsTheService()
    {
        TestEnv.Fresh();
        AppManager.Instance.Config.PrivateApiItem.ApiUrl = StubServer.BaseUrl + "/private";
        var name = NewName();
        var published = 0;
        // Counts PrivateLoginStateChanged events; disposing at the end of the test stops the
        // count.
        using var watch = AppEvents.PrivateLoginStateChanged.AsObservable().Subscribe(_ => published++);

        // The first sign-in registers the name; the account stays unpaid and gets no servers.
        var (_, actions) = await Login(name, "pw");
        Assert.Equal([EViewAction.CloseWindow], actions.Select(t => t.Item1));
        Assert.Equal(1, published);
        // Running InitApp and then reading the config checks that the sign-in flag and name are
        // still there afterwards.
        AppManager.Instance.InitApp();
        Assert.True(AppManager.Instance.Config.PrivateApiItem.IsLoggedIn);
        Assert.Equal(name, AppManager.Instance.Config.PrivateApiItem.Username);
        Assert.Equal(EPrivateAccountState.NotActivated, (await Info()).State);
        // An unpaid account gets no subscription entry.
        Assert.Empty((await AppManager.Instance.SubItems())!);

        // Paid by the test's own call: signing in again brings the account's subscription.
        var expiry = DateTime.Today.AddDays(30);
        // With transferEnable 1000 and used 10 there is traffic left; setting used to 1000 later
        // reaches the limit and gives TrafficExceeded.
        await SetAccount(name, new { status = "active", nickname = "Alice", expiredAt = expiry.ToString("o"), transferEnable = 1000, used = 10 });
        await Login(name, "pw");
        var valid = await Info();
        Assert.Equal(EPrivateAccountState.Valid, valid.State);
        Assert.Equal(("Alice", expiry, 1000L), (valid.Info!.Nickname, valid.Info.ExpiredDate, valid.Info.TransferEnable));
        // The subscription is named after the user and carries the SubId saved in PrivateApiItem.
        var sub = Assert.Single((await AppManager.Instance.SubItems())!);
        Assert.Equal((name, AppManager.Instance.Config.PrivateApiItem.SubId), (sub.Remarks, sub.Id));
        Assert.StartsWith(StubServer.BaseUrl + "/sub/", sub.Url);
        Assert.NotEmpty((await AppManager.Instance.ProfileModels(sub.Id, ""))!);

        await SetAccount(name, new { used = 1000 });
        Assert.Equal(EPrivateAccountState.TrafficExceeded, (await Info()).State);
        // An expiry one day in the past gives Expired, and the disabled status then gives
        // Disabled.
        await SetAccount(name, new { expiredAt = DateTime.Now.AddDays(-1).ToString("o") });
        Assert.Equal(EPrivateAccountState.Expired, (await Info()).State);
        await SetAccount(name, new { status = "disabled" });
        Assert.Equal(EPrivateAccountState.Disabled, (await Info()).State);
    }

    [Fact]
    public async Task FailedSignInsAndLostSessionsAreReported()
    {
        TestEnv.Fresh();
        var item = AppManager.Instance.Config.PrivateApiItem;
        item.ApiUrl = StubServer.BaseUrl + "/private";
        var name = NewName();
        // The account is created with a known password first, so the wrong password below is
        // refused.
        await SetAccount(name, new { password = "right" });

        var (vm, actions) = await Login(name, "wrong");
        // A refused sign-in produces exactly one ShowMsg action with the server's message and
        // leaves IsLoggedIn false.
        Assert.Equal((EViewAction.ShowMsg, "用户名或密码错误"), Assert.Single(actions));
        Assert.Equal("用户名或密码错误", vm.MsgStatus);
        Assert.False(item.IsLoggedIn);
        Assert.Equal(EPrivateAccountState.NotLoggedIn, (await Info()).State);

        // Forcing the logged-in flag with a token the server does not know gives Unauthorized
        // instead of NotLoggedIn.
        item.IsLoggedIn = true;
        item.Token = "stale";
        Assert.Equal(EPrivateAccountState.Unauthorized, (await Info()).State);

        // A port nothing listens on: the service is unreachable.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // The port comes from a listener that is started and then stopped right away, so nothing
        // answers there.
        item.ApiUrl = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
        listener.Stop();
        Assert.Equal(EPrivateAccountState.ApiError, (await Info()).State);
        (vm, _) = await Login(name, "right");
        Assert.Equal("无法连接服务器", vm.MsgStatus);
        // A sign-in that cannot reach the server leaves the stored token as it was.
        Assert.Equal("stale", item.Token);
    }
}
