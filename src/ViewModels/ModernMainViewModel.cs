/*
 * Drives a modern UI shell by mirroring state from the shared status bar view model, the profiles
 * view model and the app config into bindable properties and commands. The constructor wires every
 * subscription. Proxy on/off and routing mode sync in both directions, with equality guards so a
 * write does not bounce back. The node list is rebuilt from the profile items whenever the search
 * text or the collection changes. Account details are refreshed at startup, on login events and on
 * a timer, with a flag that drops overlapping refreshes. Live speed and daily traffic come from
 * dispatcher statistics events.
 */
using System.Collections.Specialized;
using System.Diagnostics;
using DynamicData;
using DynamicData.Binding;
using ReactiveUI;
using ReactiveUI.Primitives.Signals;
using ReactiveUI.SourceGenerators;
using static ReactiveUI.Primitives.LinqExtensions;
using Unit = ReactiveUI.Primitives.RxVoid;

namespace v2rayN.ViewModels;

public partial class ModernMainViewModel : MyReactiveObject
{
    /// <summary>
    /// Period of the timer started in the constructor; each tick refreshes the account only while
    /// AppManager reports ShowInTaskbar.
    /// </summary>
    private static readonly TimeSpan AccountRefreshInterval = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Re-entrancy guard for RefreshAccountAsync, cleared in its finally block; a call made while a
    /// refresh is running returns at once and is not queued.
    /// </summary>
    private bool _refreshingAccount;

    public MainWindowViewModel Main { get; }
    public ProfilesViewModel Profiles { get; }
    /// <summary>
    /// Always returns the shared instance, so the WhenAnyValue chains on StatusBar observe that
    /// singleton's properties.
    /// </summary>
    public StatusBarViewModel StatusBar => StatusBarViewModel.Instance;
    public ModernGroupsViewModel Groups { get; }

    public IObservableCollection<ProfileItemModel> NodeItems { get; } = new ObservableCollectionExtended<ProfileItemModel>();
    public IObservableCollection<RoutingItem> RoutingModes { get; } = new ObservableCollectionExtended<RoutingItem>();

    [Reactive] public partial RoutingItem? SelectedRoutingMode { get; set; }
    [Reactive] public partial EModernPage Page { get; set; }
    [Reactive] public partial string NodeSearchText { get; set; } = string.Empty;
    /// <summary>
    /// Switched by RebuildNodeItems between a no-match message when a search key is set and this
    /// default when it is not.
    /// </summary>
    [Reactive] public partial string NodesEmptyText { get; set; } = "暂无节点，请先登录或更新订阅";

    [Reactive] public partial bool IsLoggedIn { get; set; }
    [Reactive] public partial bool ShowLoginButton { get; set; } = true;
    [Reactive] public partial string AccountInitial { get; set; } = "?";
    [Reactive] public partial string AccountTitle { get; set; } = "未登录";
    [Reactive] public partial string AccountSubtitle { get; set; } = "点击登录账号";
    [Reactive] public partial string AccountBadge { get; set; } = "未登录";
    /// <summary>
    /// Set by ApplyAccountState: 0 for valid, 1 for not activated or unauthorized, 2 for expired,
    /// traffic exceeded or disabled, and 3 for not logged in or unknown.
    /// </summary>
    [Reactive] public partial int AccountBadgeLevel { get; set; } = 3;
    [Reactive] public partial bool HasTraffic { get; set; }
    [Reactive] public partial double UsedPercent { get; set; }
    [Reactive] public partial string UsedText { get; set; } = string.Empty;
    [Reactive] public partial string TotalText { get; set; } = string.Empty;
    [Reactive] public partial bool IsAccountRefreshing { get; set; }

    [Reactive] public partial bool IsConnected { get; set; }
    [Reactive] public partial string ConnectTitle { get; set; } = "未连接";
    [Reactive] public partial string ConnectSubtitle { get; set; } = "点击连接";
    [Reactive] public partial bool SystemProxyOn { get; set; }
    [Reactive] public partial string CurrentServerName { get; set; } = "-";
    [Reactive] public partial string CurrentServerDetail { get; set; } = string.Empty;

    [Reactive] public partial string UploadTodayText { get; set; } = "0 B";
    [Reactive] public partial string DownloadTodayText { get; set; } = "0 B";
    [Reactive] public partial string UploadSpeedText { get; set; } = "0 B/s";
    [Reactive] public partial string DownloadSpeedText { get; set; } = "0 B/s";

    public string VersionText { get; } = $"v{Utils.GetDisplayVersion()}";
    [Reactive] public partial bool HasNewVersion { get; set; }
    [Reactive] public partial string NewVersionText { get; set; } = string.Empty;

    public ReactiveCommand<Unit, Unit> OpenDownloadCmd { get; }
    public ReactiveCommand<Unit, Unit> ToggleConnectCmd { get; }
    public ReactiveCommand<Unit, Unit> RefreshAccountCmd { get; }
    public ReactiveCommand<Unit, Unit> ShowHomeCmd { get; }
    public ReactiveCommand<Unit, Unit> ShowNodesCmd { get; }
    public ReactiveCommand<Unit, Unit> ShowGroupsCmd { get; }
    public ReactiveCommand<Unit, Unit> ShowSettingsCmd { get; }
    public ReactiveCommand<string, Unit> SelectNodeCmd { get; }
    public ReactiveCommand<Unit, Unit> FlushDnsCmd { get; }

    /// <summary>
    /// _config is assigned before any subscription that reads it. WhenAnyValue emits the current
    /// value on subscribe, so the subscriptions without Skip(1) also perform the initial sync.
    /// </summary>
    public ModernMainViewModel(MainWindowViewModel main, ProfilesViewModel profiles)
    {
        Groups = new ModernGroupsViewModel();

        _config = AppManager.Instance.Config;
        Main = main;
        Profiles = profiles;

        ToggleConnectCmd = ReactiveCommand.Create(ToggleConnect);
        RefreshAccountCmd = ReactiveCommand.CreateFromTask(RefreshAccountAsync);
        ShowHomeCmd = ReactiveCommand.Create(() => { Page = EModernPage.Home; });
        ShowNodesCmd = ReactiveCommand.Create(OpenNodes);
        ShowGroupsCmd = ReactiveCommand.CreateFromTask(OpenGroupsAsync);
        ShowSettingsCmd = ReactiveCommand.Create(() => { Page = EModernPage.Settings; });
        SelectNodeCmd = ReactiveCommand.Create<string>(SelectNode);
        FlushDnsCmd = ReactiveCommand.CreateFromTask(FlushDnsAsync);

        //app info / update
        OpenDownloadCmd = ReactiveCommand.Create(() => { Profiles?.OpenAppDownload(); });
        if (Profiles != null)
        {
            this.WhenAnyValue(x => x.Profiles.UpdateStatus)
                .ObserveOn(RxSchedulers.MainThreadScheduler)
                .Subscribe(_ =>
                {
                    // Availability depends on AppDownload being non-empty; UpdateStatus only
                    // triggers this handler and supplies the text.
                    HasNewVersion = Profiles.AppDownload.IsNotEmpty();

                    NewVersionText = HasNewVersion ? Profiles.UpdateStatus ?? string.Empty : string.Empty;
                });
        }

        //connection state
        this.WhenAnyValue(x => x.StatusBar.SystemProxySelected, x => x.StatusBar.EnableTun)
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Subscribe(t => UpdateConnectionState(t.Property1, t.Property2));
        // Skip(1) keeps construction from writing to the status bar. The inequality check below
        // ends the round trip: UpdateConnectionState sets SystemProxyOn from the status bar, this
        // handler fires, finds the same type and writes nothing.
        this.WhenAnyValue(x => x.SystemProxyOn)
            .Skip(1)
            .Subscribe(on =>
            {
                var proxyType = on ? (int)ESysProxyType.ForcedChange : (int)ESysProxyType.ForcedClear;
                if (StatusBar.SystemProxySelected != proxyType)
                {
                    StatusBar.SystemProxySelected = proxyType;
                }
            });

        //current server display
        this.WhenAnyValue(x => x.StatusBar.RunningServerDisplay)
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Subscribe(_ => UpdateCurrentServer());
        // The node list and the current server display both depend on the profile list, so a
        // change to it triggers both.
        if (Profiles != null)
        {
            Profiles.ProfileItems.CollectionChanged += ProfileItems_CollectionChanged;
        }

        //node list
        this.WhenAnyValue(x => x.NodeSearchText)
            .Skip(1)
            .Throttle(TimeSpan.FromMilliseconds(150))
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Subscribe(_ => RebuildNodeItems());

        //routing mode
        StatusBar.RoutingItems.CollectionChanged += (_, _) => RebuildRoutingModes();
        // Builds the initial list; CollectionChanged only reports later changes.
        RebuildRoutingModes();
        this.WhenAnyValue(x => x.StatusBar.SelectedRouting)
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Subscribe(_ => SyncSelectedRoutingMode());
        // Null and same-Id values are ignored, so the value just written by
        // SyncSelectedRoutingMode is not pushed back. The match is found by Id in the status bar's
        // own list so that the status bar receives one of its own items.
        this.WhenAnyValue(x => x.SelectedRoutingMode)
            .Subscribe(mode =>
            {
                if (mode == null || mode.Id == StatusBar.SelectedRouting?.Id)
                {
                    return;
                }

                var target = StatusBar.RoutingItems.FirstOrDefault(t => t.Id == mode.Id);
                if (target != null)
                {
                    StatusBar.SelectedRouting = target;
                }
            });

        RebuildNodeItems();

        //traffic / account live updates
        AppEvents.DispatcherStatisticsRequested
            .AsObservable()
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Subscribe(UpdateTraffic);
        AppEvents.PrivateLoginStateChanged
            .AsObservable()
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Subscribe(async _ => await RefreshAccountAsync());
        // Periodic refresh; the subscription is never disposed, so it runs for the lifetime of the
        // app.
        Signal.Interval(AccountRefreshInterval)
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Subscribe(async _ =>
            {
                if (AppManager.Instance.ShowInTaskbar)
                {
                    //only when window showing
                    await RefreshAccountAsync();
                }
            });

        // Not awaited because constructors cannot await; the re-entrancy flag covers overlap with
        // the refresh fired by the timer or the login event.
        RefreshAccountAsync();
    }

    /// <summary>
    /// Connected means the system proxy is ForcedChange or TUN is on. Example: any other proxy type
    /// with TUN on gives connected with the TUN subtitle; neither condition gives not connected.
    /// </summary>
    private void UpdateConnectionState(int systemProxySelected, bool enableTun)
    {
        var systemProxyOn = systemProxySelected == (int)ESysProxyType.ForcedChange;
        if (SystemProxyOn != systemProxyOn)
        {
            SystemProxyOn = systemProxyOn;
        }
        IsConnected = systemProxyOn || enableTun;

        ConnectTitle = IsConnected ? "已连接" : "未连接";
        ConnectSubtitle = !IsConnected
            ? "点击连接"
            : enableTun ? "TUN 模式接管全局流量" : "系统代理已开启，浏览器等应用自动走代理";
    }

    /// <summary>
    /// Disconnecting turns TUN off first and then clears the proxy. Connecting only sets the system
    /// proxy and never enables TUN. IsConnected is not set here; it updates when the status bar
    /// change comes back through the subscription.
    /// </summary>
    private void ToggleConnect()
    {
        if (IsConnected)
        {
            if (StatusBar.EnableTun)
            {
                StatusBar.EnableTun = false;
            }
            StatusBar.SystemProxySelected = (int)ESysProxyType.ForcedClear;
        }
        else
        {
            StatusBar.SystemProxySelected = (int)ESysProxyType.ForcedChange;
        }
    }

    private void UpdateCurrentServer()
    {
        // The task is discarded, so exceptions from the lookup are not observed.
        _ = UpdateCurrentServerAsync();
    }

    /// <summary>
    /// First looks in the loaded profile list. Complex config types, or items not in the list, fall
    /// through to an AppManager lookup that can describe groups and chains.
    /// </summary>
    private async Task UpdateCurrentServerAsync()
    {
        var item = Profiles?.ProfileItems.FirstOrDefault(t => t.IndexId == _config?.IndexId);
        if (item != null && !item.ConfigType.IsComplexType())
        {
            CurrentServerName = item.Remarks;
            // Example: a type with empty SubRemarks gives "Type · ", and TrimEnd strips the
            // trailing separator so the result is just the type.
            CurrentServerDetail = $"{item.ConfigType} · {item.SubRemarks}".TrimEnd(' ', '·');
            return;
        }

        var current = _config == null ? null : await AppManager.Instance.GetProfileItem(_config.IndexId);
        if (current == null)
        {
            CurrentServerName = "-";
            CurrentServerDetail = string.Empty;
            return;
        }

        CurrentServerName = current.Remarks;
        CurrentServerDetail = current.ConfigType switch
        {
            EConfigType.PolicyGroup => $"策略组 · {ModernGroupsViewModel.TypeName(current.GetProtocolExtra().MultipleLoad ?? EMultipleLoad.LeastPing)}",
            EConfigType.ProxyChain => "代理链",
            _ => current.ConfigType.ToString(),
        };
    }

    private void RebuildRoutingModes()
    {
        // The direct routing entry is left out. When it is the selected routing,
        // SyncSelectedRoutingMode sets null, and the handler above ignores that value.
        var items = StatusBar.RoutingItems.Where(t => t.Id != ServiceLib.Global.RoutingDirectId).ToList();
        RoutingModes.Clear();
        RoutingModes.AddRange(items);
        SyncSelectedRoutingMode();
    }

    private void SyncSelectedRoutingMode()
    {
        var id = StatusBar.SelectedRouting?.Id;
        var mode = id == null ? null : RoutingModes.FirstOrDefault(t => t.Id == id);
        if (SelectedRoutingMode != mode)
        {
            SelectedRoutingMode = mode;
        }
    }

    private void OpenNodes()
    {
        RebuildNodeItems();
        Page = EModernPage.Nodes;
    }

    /// <summary>
    /// The page switches before the await, so navigation is not delayed by the refresh.
    /// </summary>
    private async Task OpenGroupsAsync()
    {
        Page = EModernPage.Groups;
        await Groups.RefreshAsync();
    }

    private void ProfileItems_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        RebuildNodeItems();
        UpdateCurrentServer();
    }

    /// <summary>
    /// An empty key keeps every item; with a key, items whose Remarks is null are dropped. The
    /// result is ordered by Sort. IsActive is reset only on the kept items, and then NodeItems is
    /// replaced as a whole.
    /// </summary>
    private void RebuildNodeItems()
    {
        var key = NodeSearchText?.Trim() ?? string.Empty;
        var items = Profiles?.ProfileItems.AsEnumerable() ?? Array.Empty<ProfileItemModel>();
        var filtered = items
            .Where(t => key.Length == 0 || (t.Remarks?.Contains(key, StringComparison.OrdinalIgnoreCase) ?? false))
            .OrderBy(t => t.Sort)
            .ToList();

        NodesEmptyText = key.Length > 0 ? "没有匹配的节点" : "暂无节点，请先登录或更新订阅";

        foreach (var item in filtered)
        {
            item.IsActive = item.IndexId == _config?.IndexId;
        }

        NodeItems.Clear();
        NodeItems.AddRange(filtered);
    }

    /// <summary>
    /// Only publishes a request; the header updates later, when RunningServerDisplay changes.
    /// </summary>
    private void SelectNode(string? indexId)
    {
        if (indexId.IsNullOrEmpty())
        {
            return;
        }

        AppEvents.SetDefaultServerRequested.Publish(indexId);
        Page = EModernPage.Home;
    }

    public async Task RefreshAccountAsync()
    {
        if (_refreshingAccount)
        {
            return;
        }
        _refreshingAccount = true;
        IsAccountRefreshing = true;

        try
        {
            // The login flag, initial and title come from the config first, so the header is
            // correct even if the API call fails. Example: the username "Alice" gives the initial
            // "a".
            var privateApi = _config?.PrivateApiItem;
            IsLoggedIn = privateApi?.IsLoggedIn ?? false;
            var username = privateApi?.Username;
            AccountInitial = username.IsNullOrEmpty() ? "?" : username[..1].ToLowerInvariant();
            AccountTitle = IsLoggedIn && username.IsNotEmpty() ? username! : "未登录";

            // Logged-out users get no network call.
            if (!IsLoggedIn || _config == null)
            {
                ApplyAccountState(EPrivateAccountState.NotLoggedIn, "点击登录账号", null);
                return;
            }

            var result = await PrivateApiService.Instance.GetUserInfo(_config);
            ApplyAccountState(result.State, result.Message, result.Info);
        }
        catch (Exception ex)
        {
            Logging.SaveLog("Modern UI: refresh account failed", ex);
            ApplyAccountState(EPrivateAccountState.ApiError, "获取账户信息失败", null);
        }
        finally
        {
            IsAccountRefreshing = false;
            _refreshingAccount = false;
        }
    }

    /// <summary>
    /// Without info, only the message is shown and the traffic bar is hidden. When present, the
    /// nickname overrides the title and initial set from the username.
    /// </summary>
    private void ApplyAccountState(EPrivateAccountState state, string message, PrivateUserInfo? info)
    {
        (AccountBadge, AccountBadgeLevel) = state switch
        {
            EPrivateAccountState.Valid => ("有效", 0),
            EPrivateAccountState.Expired => ("已到期", 2),
            EPrivateAccountState.TrafficExceeded => ("流量用完", 2),
            EPrivateAccountState.Disabled => ("已禁用", 2),
            EPrivateAccountState.NotActivated => ("未激活", 1),
            EPrivateAccountState.Unauthorized => ("登录失效", 1),
            EPrivateAccountState.NotLoggedIn => ("未登录", 3),
            _ => ("未知", 3),
        };
        // The login button is shown only for states that need a fresh login.
        ShowLoginButton = state is EPrivateAccountState.NotLoggedIn or EPrivateAccountState.Unauthorized;

        if (info == null)
        {
            AccountSubtitle = message;
            HasTraffic = false;
            return;
        }

        if (info.Nickname.IsNotEmpty())
        {
            AccountTitle = info.Nickname;
            AccountInitial = info.Nickname[..1].ToLowerInvariant();
        }

        if (info.ExpiredDate is { } expired)
        {
            // Whole days until expiry, floored at 0. Example: expiry tomorrow gives 1, and expiry
            // two days ago gives 0.
            var days = Math.Max(0, (expired.Date - DateTime.Today).Days);
            AccountSubtitle = $"到期：{expired:yyyy-MM-dd}（{days} 天）";
        }
        else
        {
            // Falls back to the raw expiry string, and to the message when that string is empty
            // too.
            AccountSubtitle = info.ExpiredAt.IsNullOrEmpty() ? message : $"到期：{info.ExpiredAt}";
        }

        HasTraffic = info.TransferEnable > 0;
        UsedText = $"已用 {Utils.HumanFy(info.Used)}";
        TotalText = $"共 {Utils.HumanFy(info.TransferEnable)}";
        // Division happens only when the total is above zero. Example: 5 GB used of 20 GB gives
        // 25; use beyond the total is clamped to 100.
        UsedPercent = HasTraffic ? Math.Clamp(info.Used * 100d / info.TransferEnable, 0, 100) : 0;
    }

    private void UpdateTraffic(ServerSpeedItem update)
    {
        UploadSpeedText = Utils.HumanFy(update.ProxyUp) + "/s";
        DownloadSpeedText = Utils.HumanFy(update.ProxyDown) + "/s";
        UploadTodayText = Utils.HumanFy(update.TodayUp);
        DownloadTodayText = Utils.HumanFy(update.TodayDown);
    }

    /// <summary>
    /// Runs ipconfig /flushdns with no window. Success requires a started process with exit code 0;
    /// if no process is returned, or starting throws, the failure notice is shown instead.
    /// </summary>
    private static async Task FlushDnsAsync()
    {
        try
        {
            var startInfo = new ProcessStartInfo("ipconfig", "/flushdns")
            {
                CreateNoWindow = true,
                UseShellExecute = false,
                WindowStyle = ProcessWindowStyle.Hidden,
            };
            using var proc = Process.Start(startInfo);
            if (proc != null)
            {
                await proc.WaitForExitAsync();
            }
            NoticeManager.Instance.Enqueue(proc?.ExitCode == 0 ? "DNS 缓存已刷新" : "刷新 DNS 缓存失败");
        }
        catch (Exception ex)
        {
            Logging.SaveLog("Modern UI: flush dns failed", ex);
            NoticeManager.Instance.Enqueue("刷新 DNS 缓存失败");
        }
    }
}
