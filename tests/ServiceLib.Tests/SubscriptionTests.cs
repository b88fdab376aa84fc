/*
 * Gets a subscription token from StubServer, adds it as a SubItem, and starts an update through
 * the status bar's SubscriptionsUpdateRequested. ProfilesRefreshRequested is used as the signal
 * that the update has finished. The test then checks the imported profiles and the user info taken
 * from the response. A second update must keep every IndexId.
 */
using System.Net.Http.Json;
using ReactiveUI.Primitives;
using ServiceLib.Events;
using ServiceLib.Handler;
using ServiceLib.Manager;
using ServiceLib.Models.Entities;
using ServiceLib.ViewModels;

namespace ServiceLib.Tests;

public class SubscriptionTests
{
    [Fact]
    public async Task UpdateRequestFillsProfilesAndKeepsUserInfo()
    {
        TestEnv.Fresh();
        var ct = TestContext.Current.CancellationToken;
        using var http = new HttpClient();
        // The total and expiry posted here are what the subscription's UserInfo must carry after
        // the update.
        var issued = await (await http.PostAsJsonAsync($"{StubServer.BaseUrl}/sub/tokens", new { total = 5000, expire = 1900000000 }, ct))
            .Content.ReadFromJsonAsync<Issued>(ct);
        var sub = new SubItem { Remarks = "Stub", Url = StubServer.BaseUrl + issued!.Path };
        await ConfigHandler.AddSubItem(AppManager.Instance.Config, sub);

        // RunContinuationsAsynchronously keeps the test's continuation off the thread that
        // publishes the event.
        var refreshed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        using var watch = AppEvents.ProfilesRefreshRequested.AsObservable().Subscribe(_ => refreshed.TrySetResult());
        // The test only waits for the profile refresh this request causes, for at most 20 seconds.
        StatusBarViewModel.Instance.SubscriptionsUpdateRequested.Publish(false);
        await refreshed.Task.WaitAsync(TimeSpan.FromSeconds(20), ct);

        var profiles = (await AppManager.Instance.ProfileModels(sub.Id, ""))!;
        Assert.Equal(7, profiles.Count);
        Assert.Contains(profiles, t => t.Remarks == "🇩🇪 Германия" && t.Address == "127.0.0.1");
        var info = (await AppManager.Instance.SubItems())!.Single().UserInfo!;
        Assert.Equal((5000, 1900000000), (info.Total, info.Expire));

        // A second update keeps each server's IndexId, so the default server stays chosen.
        var ids = profiles.Select(t => t.IndexId).ToList();
        Assert.True(await SubscriptionHandler.UpdateSubscription(sub.Id));
        Assert.Equal(ids, (await AppManager.Instance.ProfileModels(sub.Id, ""))!.Select(t => t.IndexId));
    }

    /// <summary>
    /// Read from the token endpoint's JSON; Path is appended to StubServer.BaseUrl to form the
    /// subscription URL.
    /// </summary>
    private record Issued(string Token, string Path);
}
