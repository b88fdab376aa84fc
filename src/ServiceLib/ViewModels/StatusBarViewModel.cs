using System.Collections.ObjectModel;
using ReactiveUI;
using ReactiveUI.Primitives;
using ServiceLib.Base;
using ServiceLib.Enums;
using ServiceLib.Events;
using ServiceLib.Manager;
using ServiceLib.Models.Entities;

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

    /// <summary>Update every subscription; true fetches through the local proxy.</summary>
    public EventChannel<bool> SubscriptionsUpdateRequested { get; } = new();

    public ReactiveCommand<RxVoid, RxVoid> SubUpdateCmd { get; }
    public ReactiveCommand<RxVoid, RxVoid> SubUpdateViaProxyCmd { get; }
    public ReactiveCommand<RxVoid, RxVoid> SystemProxyClearCmd { get; }
    public ReactiveCommand<RxVoid, RxVoid> SystemProxySetCmd { get; }
    public ReactiveCommand<RxVoid, RxVoid> SystemProxyNothingCmd { get; }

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

    public bool EnableTun
    {
        get => _enableTun;
        set => this.RaiseAndSetIfChanged(ref _enableTun, value);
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

    public RoutingItem? SelectedRouting
    {
        get => _selectedRouting;
        set => this.RaiseAndSetIfChanged(ref _selectedRouting, value);
    }

    private StatusBarViewModel()
    {
        _config = AppManager.Instance.Config;
        SubUpdateCmd = ReactiveCommand.Create(() => SubscriptionsUpdateRequested.Publish(false));
        SubUpdateViaProxyCmd = ReactiveCommand.Create(() => SubscriptionsUpdateRequested.Publish(true));
        SystemProxyClearCmd = ReactiveCommand.Create(() => AppEvents.SysProxyChangeRequested.Publish(ESysProxyType.ForcedClear));
        SystemProxySetCmd = ReactiveCommand.Create(() => AppEvents.SysProxyChangeRequested.Publish(ESysProxyType.ForcedChange));
        SystemProxyNothingCmd = ReactiveCommand.Create(() => AppEvents.SysProxyChangeRequested.Publish(ESysProxyType.Unchanged));
    }
}
