using System.Collections.ObjectModel;
using ReactiveUI;
using ReactiveUI.Primitives;
using ServiceLib.Base;
using ServiceLib.Common;
using ServiceLib.Enums;
using ServiceLib.Events;
using ServiceLib.Handler;
using ServiceLib.Manager;
using ServiceLib.Models.Entities;
using ServiceLib.Resx;

namespace ServiceLib.ViewModels;

/// <summary>
/// The status shared by every shell: system proxy mode, TUN, routing and the running server. Each
/// request here goes through the same AppEvents channel as the other shells' requests.
/// </summary>
public class StatusBarViewModel : MyReactiveObject
{
    private static readonly Lazy<StatusBarViewModel> _instance = new(() => new StatusBarViewModel());
    public static StatusBarViewModel Instance => _instance.Value;

    private int _systemProxySelected;
    private bool _blSystemProxyClear;
    private bool _blSystemProxySet;
    private bool _blSystemProxyNothing;
    private bool _enableTun;
    private string _runningServerDisplay = string.Empty;
    private string _inboundDisplay = string.Empty;
    private RoutingItem? _selectedRouting;

    /// <summary>Make a profile the default server: the same request as AppEvents'.</summary>
    public EventChannel<string> SetDefaultServerRequested => AppEvents.SetDefaultServerRequested;

    /// <summary>Update every subscription (true: through the local proxy): the same request as AppEvents'.</summary>
    public EventChannel<bool> SubscriptionsUpdateRequested => AppEvents.SubscriptionsUpdateRequested;

    public ReactiveCommand<RxVoid, RxVoid> SubUpdateCmd { get; }
    public ReactiveCommand<RxVoid, RxVoid> SubUpdateViaProxyCmd { get; }
    public ReactiveCommand<RxVoid, RxVoid> SystemProxyClearCmd { get; }
    public ReactiveCommand<RxVoid, RxVoid> SystemProxySetCmd { get; }
    public ReactiveCommand<RxVoid, RxVoid> SystemProxyNothingCmd { get; }

    /// <summary>Hands the shell the commands that point a terminal at the local proxy, to copy.</summary>
    public ReactiveCommand<RxVoid, RxVoid> CopyProxyCmdToClipboardCmd { get; }

    public ObservableCollection<RoutingItem> RoutingItems { get; } = [];

    /// <summary>The system proxy mode as an <see cref="ESysProxyType"/> number; setting it requests the change.</summary>
    public int SystemProxySelected
    {
        get => _systemProxySelected;
        set
        {
            if (_systemProxySelected == value)
            {
                return;
            }
            this.RaiseAndSetIfChanged(ref _systemProxySelected, value);
            AppEvents.SysProxyChangeRequested.Publish((ESysProxyType)value);
        }
    }

    public bool BlSystemProxyClear
    {
        get => _blSystemProxyClear;
        set => this.RaiseAndSetIfChanged(ref _blSystemProxyClear, value);
    }

    public bool BlSystemProxySet
    {
        get => _blSystemProxySet;
        set => this.RaiseAndSetIfChanged(ref _blSystemProxySet, value);
    }

    public bool BlSystemProxyNothing
    {
        get => _blSystemProxyNothing;
        set => this.RaiseAndSetIfChanged(ref _blSystemProxyNothing, value);
    }

    /// <summary>TUN mode; a change is kept in the config and reloads the core.</summary>
    public bool EnableTun
    {
        get => _enableTun;
        set
        {
            if (_enableTun == value)
            {
                return;
            }
            this.RaiseAndSetIfChanged(ref _enableTun, value);
            var config = AppManager.Instance.Config;
            config.TunModeItem.EnableTun = value;
            _ = ConfigHandler.SaveConfig(config);
            AppEvents.ReloadRequested.Publish();
        }
    }

    public string RunningServerDisplay
    {
        get => _runningServerDisplay;
        set => this.RaiseAndSetIfChanged(ref _runningServerDisplay, value);
    }

    public string InboundDisplay
    {
        get => _inboundDisplay;
        set => this.RaiseAndSetIfChanged(ref _inboundDisplay, value);
    }

    /// <summary>The routing mode; a change is kept in the config and reloads the core.</summary>
    public RoutingItem? SelectedRouting
    {
        get => _selectedRouting;
        set
        {
            this.RaiseAndSetIfChanged(ref _selectedRouting, value);
            var config = AppManager.Instance.Config;
            if (value == null || value.Id == config.RoutingBasicItem.RoutingIndexId)
            {
                return;
            }
            config.RoutingBasicItem.RoutingIndexId = value.Id;
            _ = ConfigHandler.SaveConfig(config);
            AppEvents.ReloadRequested.Publish();
        }
    }

    private StatusBarViewModel()
    {
        _config = AppManager.Instance.Config;
        SubUpdateCmd = ReactiveCommand.Create(() => SubscriptionsUpdateRequested.Publish(false));
        SubUpdateViaProxyCmd = ReactiveCommand.Create(() => SubscriptionsUpdateRequested.Publish(true));
        SystemProxyClearCmd = ReactiveCommand.Create(() => AppEvents.SysProxyChangeRequested.Publish(ESysProxyType.ForcedClear));
        SystemProxySetCmd = ReactiveCommand.Create(() => AppEvents.SysProxyChangeRequested.Publish(ESysProxyType.ForcedChange));
        SystemProxyNothingCmd = ReactiveCommand.Create(() => AppEvents.SysProxyChangeRequested.Publish(ESysProxyType.Unchanged));
        CopyProxyCmdToClipboardCmd = ReactiveCommand.Create(() => AppEvents.CopyToClipboardRequested.Publish(ProxyCommands()));

        RoutingItems.Add(new RoutingItem { Id = Global.RoutingGlobalId, Remarks = ResUI.RoutingGlobal });
        RoutingItems.Add(new RoutingItem { Id = Global.RoutingBypassLanId, Remarks = ResUI.RoutingBypassLan });
        RoutingItems.Add(new RoutingItem { Id = Global.RoutingDirectId, Remarks = ResUI.RoutingDirect });
        _selectedRouting = RoutingItems.FirstOrDefault(t => t.Id == _config.RoutingBasicItem.RoutingIndexId) ?? RoutingItems[0];
        _enableTun = _config.TunModeItem.EnableTun;
        ShowSysProxy(_config.SystemProxyItem.SysProxyType);
        ShowCore(CoreManager.Instance.RunningItem);

        // The display follows what the handlers did, not what was asked.
        AppEvents.SysProxyChanged.AsObservable()
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Subscribe(ShowSysProxy);
        AppEvents.CoreStateChanged.AsObservable()
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Subscribe(ShowCore);
    }

    /// <summary>Shows the proxy state without requesting it again.</summary>
    private void ShowSysProxy(ESysProxyType type)
    {
        _systemProxySelected = (int)type;
        this.RaisePropertyChanged(nameof(SystemProxySelected));
        BlSystemProxyClear = type == ESysProxyType.ForcedClear;
        BlSystemProxySet = type == ESysProxyType.ForcedChange;
        BlSystemProxyNothing = type == ESysProxyType.Unchanged;
    }

    private void ShowCore(ProfileItem? node)
    {
        RunningServerDisplay = node?.Remarks ?? string.Empty;
        InboundDisplay = $"mixed:{Global.Loopback}:{AppManager.Instance.GetLocalPort(EInboundProtocol.socks)}";
    }

    /// <summary>Shell commands that set the proxy variables to the local inbound, for this OS's shell.</summary>
    private static string ProxyCommands()
    {
        var verb = Utils.IsWindows() ? "set" : "export";
        var endpoint = $"{Global.Loopback}:{AppManager.Instance.GetLocalPort(EInboundProtocol.socks)}";
        return string.Join(Environment.NewLine,
            $"{verb} http_proxy={Global.HttpProtocol}{endpoint}",
            $"{verb} https_proxy={Global.HttpProtocol}{endpoint}",
            $"{verb} all_proxy={Global.Socks5Protocol}{endpoint}");
    }
}
