using ServiceLib.Common;
using ServiceLib.Enums;
using ServiceLib.Handler;
using ServiceLib.Models.Configs;
using ServiceLib.Models.Dto;
using ServiceLib.Models.Entities;

namespace ServiceLib.Manager;

/// <summary>The program's shared state: the config and the stored profiles and subscriptions.</summary>
public sealed class AppManager
{
    private static readonly Lazy<AppManager> _instance = new(() => new AppManager());
    public static AppManager Instance => _instance.Value;

    private Config? _config;
    private bool _handlersStarted;

    /// <summary>The config, loaded on first use.</summary>
    public Config Config => _config ??= ConfigHandler.LoadConfig();

    /// <summary>Whether the main window is shown (in the taskbar) rather than hidden to the tray.</summary>
    public bool ShowInTaskbar { get; set; }

    /// <summary>Whether a core with a control API is running (every core config this program writes has one).</summary>
    public bool HasClashApi => CoreManager.Instance.RunningItem != null;

    internal List<ProfileItem> Profiles { get; private set; } = [];
    internal List<SubItem> Subs { get; private set; } = [];
    internal List<ProfileExItem> ProfileExs { get; private set; } = [];

    /// <summary>Loads the config and the stored lists from the config folder; run once at start.</summary>
    public bool InitApp()
    {
        _config = ConfigHandler.LoadConfig();
        Profiles = ConfigHandler.LoadProfiles();
        Subs = ConfigHandler.LoadSubs();
        ProfileExs = ConfigHandler.LoadProfileExs();
        Logging.SaveLog($"{Utils.GetVersion()} started");
        StartHandlers();
        return true;
    }

    /// <summary>
    /// Starts what answers the program's requests (subscriptions, system proxy, core), once, and brings
    /// back the state the program left: the core for the default server, the system proxy if it was set.
    /// </summary>
    private void StartHandlers()
    {
        if (!_handlersStarted)
        {
            _handlersStarted = true;
            SubscriptionHandler.Start();
            SysProxyHandler.Start();
            StatisticsHandler.Start();
            CoreManager.Instance.Start();
        }
        if (Config.IndexId.IsNotEmpty())
        {
            _ = CoreManager.Instance.LoadCore();
        }
        if (Config.SystemProxyItem.SysProxyType == ESysProxyType.ForcedChange)
        {
            _ = SysProxyHandler.UpdateSysProxy(ESysProxyType.ForcedChange);
        }
    }

    public Task<List<SubItem>?> SubItems()
    {
        return Task.FromResult<List<SubItem>?>(Subs.ToList());
    }

    public Task<ProfileItem?> GetProfileItem(string indexId)
    {
        return Task.FromResult(Profiles.FirstOrDefault(t => t.IndexId == indexId));
    }

    /// <summary>
    /// Profiles of one subscription (all when subid is empty) whose remarks or address contain the
    /// filter, in stored order.
    /// </summary>
    public Task<List<ProfileItemModel>?> ProfileModels(string subid, string filter)
    {
        var subs = Subs.ToDictionary(t => t.Id, t => t.Remarks);
        var delays = ProfileExs.GroupBy(t => t.IndexId).ToDictionary(g => g.Key, g => g.Last().Delay);
        var list = Profiles
            .Where(t => subid.IsNullOrEmpty() || t.Subid == subid)
            .Where(t => filter.IsNullOrEmpty()
                || t.Remarks.Contains(filter, StringComparison.OrdinalIgnoreCase)
                || t.Address.Contains(filter, StringComparison.OrdinalIgnoreCase))
            .Select((t, i) =>
            {
                var model = JsonUtils.Deserialize<ProfileItemModel>(JsonUtils.Serialize(t))!;
                model.Sort = i;
                model.SubRemarks = subs.GetValueOrDefault(t.Subid);
                model.Delay = delays.GetValueOrDefault(t.IndexId);
                model.IsActive = t.IndexId == Config.IndexId;
                return model;
            })
            .ToList();
        return Task.FromResult<List<ProfileItemModel>?>(list);
    }

    public int GetLocalPort(EInboundProtocol protocol)
    {
        return Config.InItem.LocalPort + (int)protocol;
    }

    /// <summary>The exit sequence: saves the config and stops the core before the process goes.</summary>
    public async Task AppExitAsync(bool needShutdown)
    {
        Logging.SaveLog("AppExitAsync begin");
        await ConfigHandler.SaveConfig(Config);
        await CoreManager.Instance.CoreStop();
        // The OS proxy would point at the stopped core; the saved state sets it again at the next start.
        if (Config.SystemProxyItem.SysProxyType == ESysProxyType.ForcedChange)
        {
            await SysProxyHandler.UpdateSysProxy(ESysProxyType.ForcedClear);
        }
        Logging.SaveLog("AppExitAsync end");
        if (needShutdown)
        {
            Shutdown(false);
        }
    }

    public void Shutdown(bool byUser)
    {
        Logging.SaveLog($"Shutdown byUser={byUser}");
        Environment.Exit(0);
    }
}
