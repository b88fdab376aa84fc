using ReactiveUI;
using ReactiveUI.Primitives;
using ServiceLib.Events;
using ServiceLib.Handler;
using ServiceLib.Manager;
using ServiceLib.Services;

namespace ServiceLib.ViewModels;

/// <summary>
/// The Galvimex ("TER") shell: first run and sign-in, servers, connection, account, support,
/// payments, reports, the check page and updates. Its parts are split by area into partial files;
/// this one holds navigation, theme and what the window and the tray ask of it.
/// </summary>
public partial class GalvimexHomeViewModel : GalvimexPopoverViewModel
{
    private static readonly string[] Pages = ["home", "servers", "settings", "stats", "routing", "account", "support", "check"];
    private static readonly string[] PageFlags = [nameof(ShowHome), nameof(ShowServers), nameof(ShowSettings), nameof(ShowStats), nameof(ShowRouting), nameof(ShowAccount), nameof(ShowSupport), nameof(ShowCheck)];

    private string _page = "home";
    private string _themeChoice;
    private bool _uiActive;
    private bool _popoverActive;

    public GalvimexHomeViewModel()
    {
        _config = AppManager.Instance.Config;
        _themeChoice = _config.UiItem.CurrentTheme is "light" or "dark" ? _config.UiItem.CurrentTheme : "system";

        NavCmd = ReactiveCommand.CreateFromTask<string>(NavigateAsync);
        SetThemeCmd = ReactiveCommand.CreateFromTask<string>(SetThemeAsync);

        InitSignIn();
        InitServers();
        InitConnection();
        InitAccount();
        InitSupport();
        InitPay();
        InitReport();
        InitCheck();
        InitUpdate();
        _ = StartAsync();
    }

    /// <summary>Raised when a downloaded update is ready and the program should quit for it.</summary>
    public EventChannel QuitForUpdateRequested { get; } = new();

    /// <summary>Shows a page: home, servers, settings, stats, routing, account, support or check.</summary>
    public ReactiveCommand<string, RxVoid> NavCmd { get; }

    /// <summary>Picks the theme: light, dark or system.</summary>
    public ReactiveCommand<string, RxVoid> SetThemeCmd { get; }

    public bool ShowHome => _page == "home";
    public bool ShowServers => _page == "servers";
    public bool ShowSettings => _page == "settings";
    public bool ShowStats => _page == "stats";
    public bool ShowRouting => _page == "routing";
    public bool ShowAccount => _page == "account";
    public bool ShowSupport => _page == "support";
    public bool ShowCheck => _page == "check";

    /// <summary>"light", "dark" or "system", kept in the config.</summary>
    public string ThemeChoice
    {
        get => _themeChoice;
        private set => this.RaiseAndSetIfChanged(ref _themeChoice, value);
    }

    /// <summary>Set by the tray while the popover is open; live figures are measured while it or the window shows.</summary>
    public bool PopoverActive
    {
        get => _popoverActive;
        set => this.RaiseAndSetIfChanged(ref _popoverActive, value);
    }

    /// <summary>True while something of the shell is on screen.</summary>
    protected bool IsShown => _uiActive || _popoverActive;

    /// <summary>The view reports whether the main window is shown and the home view visible.</summary>
    public void SetUiActive(bool active)
    {
        _uiActive = active;
    }

    /// <summary>What the tray menu shows now.</summary>
    public GalvimexTrayState TrayState()
    {
        var bar = StatusBarViewModel.Instance;
        return new GalvimexTrayState(IsConnected, IsBusy, HasSubscription, IsAutoChoice,
            Locations.Select(t => (t.Id, t.Name, t.IsSelected)).ToList(),
            bar.BlSystemProxyClear, bar.BlSystemProxySet, bar.BlSystemProxyNothing);
    }

    private async Task NavigateAsync(string page)
    {
        // The first-run card has its own two stages besides the pages.
        if (page is "link" or "choice")
        {
            SetFirstRunStage(page);
            return;
        }
        if (!Pages.Contains(page))
        {
            return;
        }
        _page = page;
        foreach (var name in PageFlags)
        {
            this.RaisePropertyChanged(name);
        }
        // Pages that show the service's data fetch it when they open.
        switch (page)
        {
            case "account":
                await RefreshAccountAsync();
                break;
            case "support":
                await OpenSupportAsync();
                break;
            case "check":
                await RunCheckAsync();
                break;
        }
    }

    /// <summary>At start: the account's current state and whether a newer release is out.</summary>
    private async Task StartAsync()
    {
        await RefreshAccountAsync();
        await CheckUpdateAsync();
    }

    private async Task SetThemeAsync(string theme)
    {
        ThemeChoice = theme is "light" or "dark" ? theme : "system";
        _config!.UiItem.CurrentTheme = ThemeChoice;
        await ConfigHandler.SaveConfig(_config);
    }

    protected Task SaveConfigAsync()
    {
        return ConfigHandler.SaveConfig(_config!);
    }
}
