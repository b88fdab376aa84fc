/*
 * Builds policy groups from ProfileItem children and checks two things: how the running core
 * exposes them through ClashApiManager, and how GroupProfileManager resolves a group's members.
 * StartGroupCore resets the environment, adds two loopback nodes and a group over their IndexIds,
 * makes the group the default server and loads the core. The two API tests then read and change
 * the group through the Clash API and stop the core at the end, after which HasClashApi is false.
 * In the API, each member's name is VeloGroupConfig.Tag of its node.
 */
using System.Net;
using System.Net.Sockets;
using ServiceLib.Common;
using ServiceLib.Enums;
using ServiceLib.Handler;
using ServiceLib.Manager;
using ServiceLib.Models.Dto;
using ServiceLib.Models.Entities;
using ServiceLib.Services.CoreConfig;

namespace ServiceLib.Tests;

public class PolicyGroupTests
{
    [Fact]
    public async Task ManualGroupMemberIsPickedThroughTheClashApi()
    {
        // Both ports are free ports that nothing listens on, because the Selector only needs
        // member names and not working nodes.
        var (a, b) = await StartGroupCore(EMultipleLoad.ManualSelect, Utils.GetFreePort(), Utils.GetFreePort());
        var api = ClashApiManager.Instance;
        var group = (await api.GetClashProxiesAsync())!.Item1!.proxies!["proxy"];
        // A manual group shows as a Selector whose current member is the first child in the list.
        Assert.Equal(("Selector", VeloGroupConfig.Tag(a)), (group.type, group.now));

        Assert.True(await api.ClashSetActiveProxy("proxy", VeloGroupConfig.Tag(b)));
        // Selecting a name that is not a member returns false instead of throwing.
        Assert.False(await api.ClashSetActiveProxy("proxy", "nobody"));

        Assert.Equal(VeloGroupConfig.Tag(b), (await api.GetClashProxiesAsync())!.Item1!.proxies!["proxy"].now);
        await CoreManager.Instance.CoreStop();
        Assert.False(AppManager.Instance.HasClashApi);
    }

    [Fact]
    public async Task GroupMembersDelaysAreMeasuredByTheCore()
    {
        // Only node a gets a listener, so its delay test can succeed while b's cannot.
        var server = new TcpListener(IPAddress.Loopback, 0);
        server.Start();
        var (a, b) = await StartGroupCore(EMultipleLoad.LeastPing, ((IPEndPoint)server.LocalEndpoint).Port, Utils.GetFreePort());
        var results = new Dictionary<string, string?>();

        await ClashApiManager.Instance.ClashProxiesDelayTest(false,
            [new ClashProxyModel { Name = VeloGroupConfig.Tag(a) }, new ClashProxyModel { Name = VeloGroupConfig.Tag(b) }],
            (item, result) =>
            {
                // Writes to the dictionary are locked, because the callbacks for the two members
                // are not assumed to run on one thread.
                lock (results)
                {
                    results[item!.Name!] = result;
                }
                return Task.CompletedTask;
            });

        // A reachable member's result is JSON with a positive delay, and an unreachable member's
        // result has no delay field at all.
        Assert.True(JsonUtils.Deserialize<Dictionary<string, int>>(results[VeloGroupConfig.Tag(a)])!["delay"] > 0);
        Assert.DoesNotContain("delay", results[VeloGroupConfig.Tag(b)]);
        // A LeastPing group shows in the API as a URLTest group.
        Assert.Equal("URLTest", (await ClashApiManager.Instance.GetClashProxiesAsync())!.Item1!.proxies!["proxy"].type);
        await CoreManager.Instance.CoreStop();
        server.Stop();
    }

    [Fact]
    public async Task GroupMembersAreTheListThenMatchingSubscriptionNodesWithoutGroups()
    {
        TestEnv.Fresh();
        var config = AppManager.Instance.Config;
        var mine = await Add(new ProfileItem { Remarks = "Mine" });
        var inner = await Add(Group(EMultipleLoad.Fallback, mine.IndexId));
        await Add(new ProfileItem { Remarks = "HK 1", Subid = "s" });
        await Add(new ProfileItem { Remarks = "JP 1", Subid = "s" });
        // The child list holds the nested group, an id that matches no profile, and Mine. Only
        // Mine survives, so nested groups and unknown ids are dropped.
        var group = Group(EMultipleLoad.Fallback, $"{inner.IndexId},gone,{mine.IndexId}");
        // Members of subscription s whose remarks match the filter are then appended after the
        // list members: HK 1 matches ^HK and JP 1 does not.
        group.SetProtocolExtra(group.GetProtocolExtra() with { SubChildItems = "s", Filter = "^HK" });

        var (items, extra) = await GroupProfileManager.GetChildProfileItems(group);

        Assert.Equal(["Mine", "HK 1"], items.Select(t => t.Remarks));
        Assert.Equal(EMultipleLoad.Fallback, extra.MultipleLoad);
    }

    /// <summary>
    /// Builds an unsaved PolicyGroup for the Velo core whose ChildItems is a comma-separated list
    /// of IndexIds.
    /// </summary>
    private static ProfileItem Group(EMultipleLoad load, string children)
    {
        var group = new ProfileItem { Remarks = "G", ConfigType = EConfigType.PolicyGroup, CoreType = ECoreType.Velo };
        group.SetProtocolExtra(new ProtocolExtraItem { MultipleLoad = load, ChildItems = children });
        return group;
    }

    /// <summary>
    /// Saves the item through ConfigHandler.AddServerCommon and returns the same instance, whose
    /// IndexId the callers then read.
    /// </summary>
    private static async Task<ProfileItem> Add(ProfileItem item)
    {
        await ConfigHandler.AddServerCommon(AppManager.Instance.Config, item);
        return item;
    }

    /// <summary>A group of two nodes on the given loopback ports made the default server, with its core running.</summary>
    private static async Task<(ProfileItem A, ProfileItem B)> StartGroupCore(EMultipleLoad load, int portA, int portB)
    {
        TestEnv.Fresh();
        var config = AppManager.Instance.Config;
        config.CoreBasicItem.CorePath = Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "core.exe" : "core");
        // A free local inbound port keeps the core from clashing with a port already in use.
        config.InItem.LocalPort = TestEnv.FreeLocalPort();
        var a = await Add(new ProfileItem { Remarks = "A", Address = Global.Loopback, Port = portA });
        var b = await Add(new ProfileItem { Remarks = "B", Address = Global.Loopback, Port = portB });
        config.IndexId = (await Add(Group(load, $"{a.IndexId},{b.IndexId}"))).IndexId;
        Assert.True(await CoreManager.Instance.LoadCore());
        // HasClashApi is asserted before returning, so callers can use ClashApiManager at once.
        Assert.True(AppManager.Instance.HasClashApi);
        return (a, b);
    }
}
