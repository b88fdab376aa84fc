/*
 * Checks the update offer and event tracking against StubServer. The stub's private API is told
 * which release to report, and ProfilesViewModel's check is then observed through its status text,
 * download link and the HasUpdateNotified event. A second test sends a tracked event and reads it
 * back from the events the stub recorded.
 */
using System.Net.Http.Json;
using ReactiveUI.Primitives;
using ServiceLib.Events;
using ServiceLib.Manager;
using ServiceLib.Services;
using ServiceLib.ViewModels;

namespace ServiceLib.Tests;

public class AppUpdateTests
{
    /// <summary>
    /// One client, shared by both tests, posts to and reads from the stub.
    /// </summary>
    private static readonly HttpClient _http = new();

    private record TrackedEvent(string Category, string Action);

    [Fact]
    public async Task NewerReleaseIsOfferedAndAnOlderOneIsNot()
    {
        TestEnv.Fresh();
        AppManager.Instance.Config.PrivateApiItem.ApiUrl = StubServer.BaseUrl + "/private";
        await _http.PostAsJsonAsync($"{StubServer.BaseUrl}/private/release", new { version = "v99.1.0", url = "http://127.0.0.1/dl" }, TestContext.Current.CancellationToken);
        var notified = new List<bool>();
        // Collects each value the update notification publishes, until the test ends.
        using var watch = AppEvents.HasUpdateNotified.AsObservable().Subscribe(notified.Add);

        // The check runs when the view model is made, as at the program's start.
        var profiles = new ProfilesViewModel();
        await GalvimexTestKit.Until(() => profiles.UpdateStatus != null);
        Assert.Equal(("发现新版本 v99.1.0", "http://127.0.0.1/dl"), (profiles.UpdateStatus, profiles.AppDownload));
        // Exactly one notification is published, and only for the newer release.
        Assert.Equal([true], notified);

        await _http.PostAsJsonAsync($"{StubServer.BaseUrl}/private/release", new { version = "0.0.1", url = "http://127.0.0.1/dl" }, TestContext.Current.CancellationToken);
        await profiles.CheckUpdateAsync();
        // An older release clears AppDownload and shows the up-to-date text.
        Assert.Equal(("已是最新版本", null), (profiles.UpdateStatus, profiles.AppDownload));
    }

    [Fact]
    public async Task TrackedEventIsRecordedByTheAnalyticsService()
    {
        TestEnv.Fresh();
        AppManager.Instance.Config.MatomoItem.Url = StubServer.BaseUrl + "/matomo";

        await MatomoService.Track("更新提示 - 立即下载");

        var events = await _http.GetFromJsonAsync<List<TrackedEvent>>($"{StubServer.BaseUrl}/matomo/events", TestContext.Current.CancellationToken);
        // The event is recorded under category "app", with the tracked text as its action.
        Assert.Contains(new TrackedEvent("app", "更新提示 - 立即下载"), events!);
    }
}
