/*
 * Checks that ShareLinkHandler parses single links and base64 subscription bodies. It also checks
 * that, when a subscription URL cannot be reached, SubscriptionHandler keeps the subscription's
 * saved servers and sends a failure notice.
 */
using System.Net.Sockets;
using System.Text;
using ReactiveUI.Primitives;
using ServiceLib.Events;
using ServiceLib.Handler;
using ServiceLib.Manager;
using ServiceLib.Models.Entities;
using ServiceLib.Resx;

namespace ServiceLib.Tests;

public class ShareLinkTests
{
    [Fact]
    public void ParserReadsVlessAndSkipsWhatItCannotRead()
    {
        // Only complete VLESS links are read. A trojan link and a VLESS link with no user and port
        // both give null, and a plain link that is not base64 is not accepted as a subscription
        // body.
        Assert.Null(ShareLinkHandler.ParseLink("trojan://secret@127.0.0.1:443#T"));
        Assert.Null(ShareLinkHandler.ParseLink("vless://127.0.0.1"));
        Assert.Null(ShareLinkHandler.ParseSubscription("vless://u@127.0.0.1:443#not-base64"));

        // The body mixes a trojan line with a VLESS line whose percent-encoded fragment becomes
        // the remarks, and only the VLESS line yields an item.
        var content = "trojan://secret@127.0.0.1:443#T\nvless://u-1@127.0.0.1:8443?security=none#%F0%9F%87%A9%F0%9F%87%AA%20DE\n";
        var item = Assert.Single(ShareLinkHandler.ParseSubscription(Convert.ToBase64String(Encoding.UTF8.GetBytes(content)))!);
        Assert.Equal(("🇩🇪 DE", "127.0.0.1", 8443, "u-1"), (item.Remarks, item.Address, item.Port, item.Id));
    }

    [Fact]
    public async Task UnreachableSubscriptionFailsWithANoticeAndKeepsItsServers()
    {
        TestEnv.Fresh();
        var config = AppManager.Instance.Config;
        var listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        // The port is freed right after it is taken, which gives a URL that refuses connections.
        var closedPort = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var sub = new SubItem { Remarks = "Sub", Url = $"http://127.0.0.1:{closedPort}/sub/x" };
        await ConfigHandler.AddSubItem(config, sub);
        await ConfigHandler.AddServerCommon(config, new ProfileItem { Remarks = "Old", Subid = sub.Id });
        var notices = new List<string>();
        // Snack messages are collected so the failure notice can be matched by its resource
        // prefix.
        using var watch = AppEvents.SendSnackMsgRequested.AsObservable().Subscribe(notices.Add);

        Assert.False(await SubscriptionHandler.UpdateSubscription(sub.Id));

        Assert.Contains(notices, t => t.StartsWith(ResUI.MsgSubUpdateFailed));
        // The old server is still listed under the subscription after the failed update.
        Assert.Equal(["Old"], (await AppManager.Instance.ProfileModels(sub.Id, ""))!.Select(t => t.Remarks));
    }
}
