/*
 * Exercises ConfigHandler and AppManager on a fresh TestEnv config. It covers values that are
 * saved and then reloaded by InitApp, profile queries filtered by subscription id and by text,
 * deletion of a subscription together with its profiles, removal of the default server, and a
 * failed write. InitApp rereads storage, so a test calls it wherever it must see what was
 * persisted rather than the config in memory.
 */
using ServiceLib.Common;
using ServiceLib.Handler;
using ServiceLib.Manager;
using ServiceLib.Models.Entities;

namespace ServiceLib.Tests;

public class ConfigHandlerTests
{
    [Fact]
    public async Task ConfigSurvivesSaveAndFreshLoad()
    {
        TestEnv.Fresh();
        var config = AppManager.Instance.Config;
        config.IndexId = "abc";
        config.UiItem.CurrentTheme = "Dark";
        ConfigHandler.SaveWindowSizeItem(config, "ModernMainWindow", 900, 640);
        await ConfigHandler.SaveConfig(config);

        AppManager.Instance.InitApp();

        var loaded = AppManager.Instance.Config;
        // InitApp replaces the config object, so the values asserted below came from storage.
        Assert.NotSame(config, loaded);
        Assert.Equal("abc", loaded.IndexId);
        Assert.Equal("Dark", loaded.UiItem.CurrentTheme);
        Assert.Equal(640, loaded.UiItem.WindowSizeItem.Single(t => t.TypeName == "ModernMainWindow").Height);
    }

    [Fact]
    public async Task ProfileModelsFilterBySubscriptionAndText()
    {
        TestEnv.Fresh();
        var config = AppManager.Instance.Config;
        await ConfigHandler.AddSubItem(config, new SubItem { Id = "s1", Remarks = "Sub", Url = "http://127.0.0.1/x" });
        await ConfigHandler.AddServerCommon(config, new ProfileItem { Remarks = "Germany 1", Address = "de.example", Subid = "s1" });
        await ConfigHandler.AddServerCommon(config, new ProfileItem { Remarks = "Finland", Address = "fi.example", Subid = "s1" });
        await ConfigHandler.AddServerCommon(config, new ProfileItem { Remarks = "Mine", Address = "de.mine" });

        Assert.Equal(3, (await AppManager.Instance.ProfileModels("", ""))!.Count);
        Assert.Equal(2, (await AppManager.Instance.ProfileModels("s1", ""))!.Count);
        // The text filter ignores case and also matches addresses: "DE." matches de.example and
        // de.mine but not fi.example.
        var byText = await AppManager.Instance.ProfileModels("", "DE.");
        Assert.Equal(["Germany 1", "Mine"], byText!.Select(t => t.Remarks));
        // A profile from a subscription carries that subscription's Remarks as SubRemarks.
        Assert.Equal("Sub", byText![0].SubRemarks);
        // Both filters apply together: "Mine" matches the text but does not belong to s1.
        Assert.Empty((await AppManager.Instance.ProfileModels("s1", "mine"))!);
    }

    [Fact]
    public async Task SubscriptionsAreAddedAndDeletedWithTheirProfiles()
    {
        TestEnv.Fresh();
        var config = AppManager.Instance.Config;
        var sub = new SubItem { Remarks = "Sub", Url = "http://127.0.0.1/x" };
        await ConfigHandler.AddSubItem(config, sub);
        await ConfigHandler.AddServerCommon(config, new ProfileItem { Remarks = "A", Subid = sub.Id });
        await ConfigHandler.AddServerCommon(config, new ProfileItem { Remarks = "Mine" });
        AppManager.Instance.InitApp();
        Assert.Single((await AppManager.Instance.SubItems())!);

        await ConfigHandler.DeleteSubItem(config, sub.Id);
        AppManager.Instance.InitApp();

        Assert.Empty((await AppManager.Instance.SubItems())!);
        // Deleting the subscription also drops its profile "A"; the profile that has no
        // subscription stays.
        Assert.Equal(["Mine"], (await AppManager.Instance.ProfileModels("", ""))!.Select(t => t.Remarks));
    }

    [Fact]
    public async Task RemovingTheDefaultServerForgetsIt()
    {
        TestEnv.Fresh();
        var config = AppManager.Instance.Config;
        var item = new ProfileItem { Remarks = "A" };
        // AddServerCommon returns 0 on success; an empty ProfileItem is refused with a nonzero
        // result.
        Assert.Equal(0, await ConfigHandler.AddServerCommon(config, item));
        Assert.NotEqual(0, await ConfigHandler.AddServerCommon(config, new ProfileItem()));
        config.IndexId = item.IndexId;

        await ConfigHandler.RemoveServers(config, [item]);

        // Removing the server that IndexId points at also clears IndexId.
        Assert.Null(config.IndexId);
        Assert.Null(await AppManager.Instance.GetProfileItem(item.IndexId));
    }

    [Fact]
    public async Task AFailedWriteIsReported()
    {
        TestEnv.Fresh();
        // A folder where the file is first written makes the write fail.
        Directory.CreateDirectory(Utils.GetConfigPath("profiles.json.tmp"));

        // A failed write surfaces only as the nonzero return of AddServerCommon.
        Assert.NotEqual(0, await ConfigHandler.AddServerCommon(AppManager.Instance.Config, new ProfileItem { Remarks = "A" }));
    }
}
