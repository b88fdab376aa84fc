/*
 * Edits the DNS settings window's fields. List settings are shown as text with one entry per line.
 * Load fills the fields from a VeloDnsItem, and ToItem builds a new item back from them. SaveAsync
 * stores that item and PreferVelo in the config, saves it, asks for a core reload and closes the
 * window through the view callback. The AutoDnsRules preview is rebuilt through
 * VeloDnsConfig.AutoRules whenever the bootstrap DNS, the split flag or either server list
 * changes. Reset and quick split only change the fields; nothing is stored until Save.
 */
using System.Net.NetworkInformation;
using ReactiveUI;
using ReactiveUI.Primitives;
using ServiceLib.Base;
using ServiceLib.Common;
using ServiceLib.Enums;
using ServiceLib.Events;
using ServiceLib.Handler;
using ServiceLib.Manager;
using ServiceLib.Models.Configs;
using ServiceLib.Services.CoreConfig;

namespace ServiceLib.ViewModels;

/// <summary>
/// The DNS settings window: edits <see cref="VeloDnsItem"/> and the Velo preference; Save
/// stores them and reloads the core, whose config carries them.
/// </summary>
public class VeloSettingViewModel : MyReactiveObject
{
    /// <summary>The bind-interface choice that lets the system pick.</summary>
    private const string AutoInterface = "自动";

    /// <summary>
    /// Callback to the window; here used only to close it after saving.
    /// </summary>
    private readonly Func<EViewAction, object?, Task<bool>> _updateView;
    private bool _preferVelo;
    private string _servers = string.Empty;
    private string _bootstrapDNS = string.Empty;
    private bool _includeSystemDNS;
    private string _selectedBindInterface = AutoInterface;
    private bool _splitDnsEnabled;
    private string _domesticServers = string.Empty;
    private string _foreignServers = string.Empty;
    private string _customDnsRules = string.Empty;
    private string _autoDnsRules = string.Empty;

    /// <summary>One per line, read from this machine; shown for reference.</summary>
    public string SystemDnsServers { get; }

    /// <summary>"自动" and the names of this machine's network interfaces.</summary>
    public List<string> BindInterfaceChoices { get; }

    public bool PreferVelo
    {
        get => _preferVelo;
        set => this.RaiseAndSetIfChanged(ref _preferVelo, value);
    }

    public string Servers
    {
        get => _servers;
        set => this.RaiseAndSetIfChanged(ref _servers, value);
    }

    public string BootstrapDNS
    {
        get => _bootstrapDNS;
        set
        {
            this.RaiseAndSetIfChanged(ref _bootstrapDNS, value);
            // Only this and the split, domestic and foreign setters refresh the preview; other
            // fields show in it only after one of these changes.
            RefreshAutoRules();
        }
    }

    public bool IncludeSystemDNS
    {
        get => _includeSystemDNS;
        set => this.RaiseAndSetIfChanged(ref _includeSystemDNS, value);
    }

    public string SelectedBindInterface
    {
        get => _selectedBindInterface;
        set => this.RaiseAndSetIfChanged(ref _selectedBindInterface, value);
    }

    public bool SplitDnsEnabled
    {
        get => _splitDnsEnabled;
        set
        {
            this.RaiseAndSetIfChanged(ref _splitDnsEnabled, value);
            RefreshAutoRules();
        }
    }

    public string DomesticServers
    {
        get => _domesticServers;
        set
        {
            this.RaiseAndSetIfChanged(ref _domesticServers, value);
            RefreshAutoRules();
        }
    }

    public string ForeignServers
    {
        get => _foreignServers;
        set
        {
            this.RaiseAndSetIfChanged(ref _foreignServers, value);
            RefreshAutoRules();
        }
    }

    /// <summary>Lines of "domain server".</summary>
    public string CustomDnsRules
    {
        get => _customDnsRules;
        set => this.RaiseAndSetIfChanged(ref _customDnsRules, value);
    }

    /// <summary>The rules the core config gets without the user writing them, for the fields as they stand.</summary>
    public string AutoDnsRules
    {
        get => _autoDnsRules;
        private set => this.RaiseAndSetIfChanged(ref _autoDnsRules, value);
    }

    public ReactiveCommand<RxVoid, RxVoid> SaveCmd { get; }

    /// <summary>Puts the default DNS settings in the fields; Save keeps them.</summary>
    public ReactiveCommand<RxVoid, RxVoid> ResetDnsCmd { get; }

    /// <summary>Turns split DNS on with the default domestic and foreign servers.</summary>
    public ReactiveCommand<RxVoid, RxVoid> QuickSplitDnsCmd { get; }

    public VeloSettingViewModel(Func<EViewAction, object?, Task<bool>> updateView)
    {
        // Must be set before the bind-interface list and Load below, which both read it.
        _config = AppManager.Instance.Config;
        _updateView = updateView;

        SystemDnsServers = string.Join(Environment.NewLine, VeloDnsConfig.SystemDnsServers());
        // The automatic choice is always first, followed by the non-loopback interfaces.
        BindInterfaceChoices = [AutoInterface, .. InterfaceNames()];
        // A saved interface that is gone is still offered, so opening the window does not drop it.
        if (_config.VeloDnsItem.BindInterface.IsNotEmpty() && !BindInterfaceChoices.Contains(_config.VeloDnsItem.BindInterface))
        {
            BindInterfaceChoices.Add(_config.VeloDnsItem.BindInterface);
        }

        // PreferVelo lives in the core settings, not the DNS item, so Reset leaves it alone.
        PreferVelo = _config.CoreBasicItem.PreferVelo;
        // Each setter during Load may rebuild the preview from partly loaded fields; the last
        // refreshing setter, ForeignServers, leaves it correct.
        Load(_config.VeloDnsItem);

        SaveCmd = ReactiveCommand.CreateFromTask(SaveAsync);
        // Fills the fields from a new default item; PreferVelo and the saved config stay as they
        // are until Save.
        ResetDnsCmd = ReactiveCommand.Create(() => Load(new VeloDnsItem()));
        QuickSplitDnsCmd = ReactiveCommand.Create(() =>
        {
            // Only the two server lists and the flag change; the other fields keep what the user
            // entered.
            var defaults = new VeloDnsItem();
            DomesticServers = string.Join(Environment.NewLine, defaults.DomesticServers);
            ForeignServers = string.Join(Environment.NewLine, defaults.ForeignServers);
            SplitDnsEnabled = true;
        });
    }

    private void Load(VeloDnsItem item)
    {
        Servers = string.Join(Environment.NewLine, item.Servers);
        BootstrapDNS = item.BootstrapDNS;
        IncludeSystemDNS = item.IncludeSystemDNS;
        // An empty saved interface is shown as the automatic choice.
        SelectedBindInterface = item.BindInterface.IsNullOrEmpty() ? AutoInterface : item.BindInterface;
        SplitDnsEnabled = item.SplitDnsEnabled;
        DomesticServers = string.Join(Environment.NewLine, item.DomesticServers);
        ForeignServers = string.Join(Environment.NewLine, item.ForeignServers);
        CustomDnsRules = string.Join(Environment.NewLine, item.CustomDnsRules);
    }

    /// <summary>The settings as the fields hold them.</summary>
    private VeloDnsItem ToItem()
    {
        return new VeloDnsItem
        {
            Servers = Lines(Servers),
            BootstrapDNS = BootstrapDNS.TrimEx(),
            IncludeSystemDNS = IncludeSystemDNS,
            BindInterface = SelectedBindInterface == AutoInterface ? string.Empty : SelectedBindInterface.TrimEx(),
            SplitDnsEnabled = SplitDnsEnabled,
            DomesticServers = Lines(DomesticServers),
            ForeignServers = Lines(ForeignServers),
            CustomDnsRules = Lines(CustomDnsRules),
        };
    }

    private async Task SaveAsync()
    {
        // Replaces the whole DNS item, so every field is saved as it stands.
        _config!.VeloDnsItem = ToItem();
        _config.CoreBasicItem.PreferVelo = PreferVelo;
        // The config is written before the reload is requested, so the reload sees the new
        // settings; the window closes last.
        await ConfigHandler.SaveConfig(_config);
        AppEvents.ReloadRequested.Publish();
        await _updateView(EViewAction.CloseWindow, null);
    }

    private void RefreshAutoRules()
    {
        AutoDnsRules = string.Join(Environment.NewLine, VeloDnsConfig.AutoRules(ToItem()));
    }

    private static List<string> Lines(string? text)
    {
        return (text ?? string.Empty).Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
    }

    private static List<string> InterfaceNames()
    {
        try
        {
            // Loopback interfaces are left out of the choices.
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(t => t.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Select(t => t.Name)
                .ToList();
        }
        catch (Exception ex)
        {
            // On failure the error is logged and the list is empty, so only the automatic choice
            // (and a saved name) is offered.
            Logging.SaveLog("VeloSettingViewModel.InterfaceNames", ex);
            return [];
        }
    }
}
