using ServiceLib.Common;
using ServiceLib.Manager;
using ServiceLib.Models.Configs;
using ServiceLib.Models.Entities;

namespace ServiceLib.Handler;

/// <summary>
/// Loads and saves the config, and the profiles and subscriptions kept as JSON files beside it.
/// </summary>
public static class ConfigHandler
{
    private const string ProfilesFileName = "profiles.json";
    private const string SubsFileName = "subscriptions.json";
    private const string ProfileExsFileName = "profileExs.json";
    private static readonly SemaphoreSlim _saveLock = new(1, 1);

    /// <summary>Reads the config file; a missing or broken file gives the defaults.</summary>
    public static Config LoadConfig()
    {
        var path = Utils.GetConfigPath(Global.ConfigFileName);
        var config = File.Exists(path) ? JsonUtils.Deserialize<Config>(File.ReadAllText(path)) : null;
        return config ?? new Config();
    }

    /// <summary>Writes the config file; 0 on success, -1 when the write failed.</summary>
    public static Task<int> SaveConfig(Config config)
    {
        return WriteAsync(Global.ConfigFileName, config);
    }

    public static int SaveWindowSizeItem(Config config, string typeName, double width, double height)
    {
        var item = config.UiItem.WindowSizeItem.FirstOrDefault(t => t.TypeName == typeName);
        if (item == null)
        {
            item = new WindowSizeItem { TypeName = typeName };
            config.UiItem.WindowSizeItem.Add(item);
        }
        item.Width = width;
        item.Height = height;
        return 0;
    }

    internal static List<T> LoadList<T>(string fileName)
    {
        var path = Utils.GetConfigPath(fileName);
        return (File.Exists(path) ? JsonUtils.Deserialize<List<T>>(File.ReadAllText(path)) : null) ?? [];
    }

    internal static List<ProfileItem> LoadProfiles() => LoadList<ProfileItem>(ProfilesFileName);

    internal static List<SubItem> LoadSubs() => LoadList<SubItem>(SubsFileName);

    internal static List<ProfileExItem> LoadProfileExs() => LoadList<ProfileExItem>(ProfileExsFileName);

    internal static Task<int> SaveProfiles() => WriteAsync(ProfilesFileName, AppManager.Instance.Profiles);

    internal static Task<int> SaveSubs() => WriteAsync(SubsFileName, AppManager.Instance.Subs);

    internal static Task<int> SaveProfileExs() => WriteAsync(ProfileExsFileName, AppManager.Instance.ProfileExs);

    /// <summary>Adds the subscription, or updates the one with the same Id.</summary>
    public static async Task<int> AddSubItem(Config config, SubItem subItem)
    {
        var subs = AppManager.Instance.Subs;
        if (subItem.Id.IsNullOrEmpty())
        {
            subItem.Id = Utils.GetGuid();
        }
        var index = subs.FindIndex(t => t.Id == subItem.Id);
        if (index >= 0)
        {
            subs[index] = subItem;
        }
        else
        {
            subs.Add(subItem);
        }
        return await SaveSubs();
    }

    /// <summary>Removes the subscription with its profiles.</summary>
    public static async Task<int> DeleteSubItem(Config config, string id)
    {
        AppManager.Instance.Subs.RemoveAll(t => t.Id == id);
        AppManager.Instance.Profiles.RemoveAll(t => t.Subid == id);
        // Both files are written; -1 when either failed.
        return Math.Min(await SaveSubs(), await SaveProfiles());
    }

    /// <summary>Adds the profile, or replaces the one with the same IndexId; 0 on success.</summary>
    public static async Task<int> AddServerCommon(Config config, ProfileItem profileItem, bool toFile = true)
    {
        if (profileItem.Remarks.IsNullOrEmpty())
        {
            return -1;
        }
        var profiles = AppManager.Instance.Profiles;
        if (profileItem.IndexId.IsNullOrEmpty())
        {
            profileItem.IndexId = Utils.GetGuid();
        }
        var index = profiles.FindIndex(t => t.IndexId == profileItem.IndexId);
        if (index >= 0)
        {
            profiles[index] = profileItem;
        }
        else
        {
            profiles.Add(profileItem);
        }
        return toFile ? await SaveProfiles() : 0;
    }

    /// <summary>Removes the profiles; the default server is forgotten when it is one of them.</summary>
    public static async Task<int> RemoveServers(Config config, List<ProfileItem> profiles)
    {
        var ids = profiles.Select(t => t.IndexId).ToHashSet();
        AppManager.Instance.Profiles.RemoveAll(t => ids.Contains(t.IndexId));
        AppManager.Instance.ProfileExs.RemoveAll(t => ids.Contains(t.IndexId));
        var ret = 0;
        if (config.IndexId != null && ids.Contains(config.IndexId))
        {
            config.IndexId = null;
            ret = await SaveConfig(config);
        }
        // Every file is written; -1 when any failed.
        return Math.Min(ret, Math.Min(await SaveProfiles(), await SaveProfileExs()));
    }

    /// <summary>Writes the file; 0 on success, -1 (logged) when it could not be written.</summary>
    private static async Task<int> WriteAsync(string fileName, object data)
    {
        await _saveLock.WaitAsync();
        try
        {
            // Written beside and then moved, so a crash never leaves a half-written file.
            var path = Utils.GetConfigPath(fileName);
            var temp = path + ".tmp";
            await File.WriteAllTextAsync(temp, JsonUtils.Serialize(data));
            File.Move(temp, path, true);
            return 0;
        }
        catch (Exception ex)
        {
            Logging.SaveLog($"ConfigHandler.Write {fileName}", ex);
            return -1;
        }
        finally
        {
            _saveLock.Release();
        }
    }
}
