using System.Net.Http.Json;
using ReactiveUI.Primitives;
using ServiceLib.Handler;
using ServiceLib.Models.Entities;
using ServiceLib.Manager;
using ServiceLib.Services;
using ServiceLib.ViewModels;

namespace ServiceLib.Tests;

/// <summary>A Galvimex view model on a fresh config pointed at the TER stand-in, and the stand-in's own calls.</summary>
public static class GalvimexTestKit
{
    private static readonly HttpClient _http = new();

    /// <summary>A fresh config with the given servers stored, then the view model.</summary>
    public static GalvimexHomeViewModel NewVm(params ProfileItem[] servers)
    {
        NewConfig(servers);
        return new GalvimexHomeViewModel();
    }

    /// <summary>A fresh config pointed at the stand-ins, with the given servers stored.</summary>
    public static void NewConfig(params ProfileItem[] servers)
    {
        TestEnv.Fresh();
        var config = AppManager.Instance.Config;
        config.Galvimex.TerUrl = StubServer.BaseUrl + "/ter";
        // The stand-in core, on a free local port.
        config.CoreBasicItem.CorePath = Path.Combine(AppContext.BaseDirectory, "core.dll");
        config.InItem.LocalPort = TestEnv.FreeLocalPort();
        if (servers.Length > 0)
        {
            var sub = new SubItem { Remarks = "TER", Url = StubServer.BaseUrl + "/sub/none" };
            // Off the test's context, which would wait for this blocked thread.
            Task.Run(() => ConfigHandler.AddSubItem(config, sub)).GetAwaiter().GetResult();
            foreach (var server in servers)
            {
                server.Subid = sub.Id;
                Task.Run(() => ConfigHandler.AddServerCommon(config, server)).GetAwaiter().GetResult();
            }
        }
    }

    /// <summary>A new view model signed in with a fresh trial.</summary>
    public static async Task<GalvimexHomeViewModel> TrialVm()
    {
        var vm = NewVm();
        vm.TrialConsent = true;
        await vm.TrialStartCmd.Execute().ToTask();
        Assert.True(TerService.SignedIn);
        return vm;
    }

    public static async Task<string> Text(HttpMethod method, string path, object? body = null)
    {
        return await (await Ter(method, path, body)).Content.ReadAsStringAsync();
    }

    /// <summary>Polls a condition every 20 ms; fails after the timeout.</summary>
    public static async Task Until(Func<bool> condition, int timeoutMs = 15000)
    {
        var until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < until, "condition not met in time");
            await Task.Delay(20);
        }
    }

    /// <summary>A call to the stand-in as the signed-in user of this config, like a test's or a person's own.</summary>
    public static async Task<HttpResponseMessage> Ter(HttpMethod method, string path, object? body = null)
    {
        using var request = new HttpRequestMessage(method, $"{StubServer.BaseUrl}/ter/{path}");
        request.Headers.Authorization = new("Bearer", AppManager.Instance.Config.Galvimex.Token);
        request.Content = body == null ? null : JsonContent.Create(body);
        return await _http.SendAsync(request);
    }

    /// <summary>Approves this device's pending Telegram login at the stand-in.</summary>
    public static Task<HttpResponseMessage> ApproveLogin(string telegram = "@tester")
    {
        return Ter(HttpMethod.Post, "login/approve", new { deviceId = TerService.DeviceId, telegram });
    }
}
