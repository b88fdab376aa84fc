using System.Net.NetworkInformation;
using ReactiveUI;
using ReactiveUI.Primitives;
using ServiceLib.Common;
using ServiceLib.Enums;
using ServiceLib.Events;
using ServiceLib.Manager;
using ServiceLib.Models.Entities;
using ServiceLib.Services;

namespace ServiceLib.ViewModels;

/// <summary>
/// Connect and disconnect through the one path every shell uses (default server, system proxy),
/// the TUN and other-VPN sheets, and the live figures measured while connected.
/// </summary>
public partial class GalvimexHomeViewModel
{
    private static readonly TimeSpan LiveEvery = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan CoreWait = TimeSpan.FromSeconds(15);

    private bool _isConnecting;
    private bool _statusWarn;
    private bool _showTunAsk;
    private bool _tunAskPending;
    private bool _showOtherVpn;
    private string _otherVpnName = string.Empty;
    private CancellationTokenSource? _liveCts;

    /// <summary>The same command as the popover's TogglePowerCommand.</summary>
    public ReactiveCommand<RxVoid, RxVoid> ConnectToggleCmd => TogglePowerCommand;

    /// <summary>Closes the TUN sheet and, when a connect asked for it, connects through the system proxy instead.</summary>
    public ReactiveCommand<RxVoid, RxVoid> TunAskSkipCmd { get; private set; } = null!;

    /// <summary>Looks for the other VPN again and connects when it is gone.</summary>
    public ReactiveCommand<RxVoid, RxVoid> OtherVpnRetryCmd { get; private set; } = null!;

    /// <summary>Connects although another VPN or proxy is active.</summary>
    public ReactiveCommand<RxVoid, RxVoid> OtherVpnForceCmd { get; private set; } = null!;

    public bool IsConnecting
    {
        get => _isConnecting;
        private set
        {
            this.RaiseAndSetIfChanged(ref _isConnecting, value);
            RefreshStatus();
        }
    }

    /// <summary>Something needs the user: another VPN is in the way or the connection failed.</summary>
    public bool StatusWarn { get => _statusWarn; private set => this.RaiseAndSetIfChanged(ref _statusWarn, value); }

    /// <summary>The sheet that warns before TUN access is asked for.</summary>
    public bool ShowTunAsk { get => _showTunAsk; private set => this.RaiseAndSetIfChanged(ref _showTunAsk, value); }

    public bool ShowOtherVpn
    {
        get => _showOtherVpn;
        private set
        {
            this.RaiseAndSetIfChanged(ref _showOtherVpn, value);
            RefreshStatus();
        }
    }

    /// <summary>What was found active: a network interface's name or a proxy address.</summary>
    public string OtherVpnName { get => _otherVpnName; private set => this.RaiseAndSetIfChanged(ref _otherVpnName, value); }

    public string LivePingText => PingText;
    public string LiveDownText => DownloadText;
    public string LiveUpText => UploadText;

    /// <summary>The routing mode in use.</summary>
    public string RouteChipText => Text.RoutingName(StatusBarViewModel.Instance.SelectedRouting?.Id);

    public string ProtocolChipText => GalvimexSettings.Protocol is { Length: > 0 } protocol ? protocol : "—";

    /// <summary>Opens the TUN sheet by itself, with no connect waiting on it (tour).</summary>
    public void TestOpenTunAsk()
    {
        _tunAskPending = false;
        ShowTunAsk = true;
    }

    /// <summary>The connected (false) or idle (true) look without a connection, for the tour's screenshots.</summary>
    public void DebugFakeConnected(bool idle)
    {
        if (!GalvimexTestHooks.IsTestInstance)
        {
            return;
        }
        IsConnected = !idle;
        RefreshStatus();
    }

    private void InitConnection()
    {
        TunAskSkipCmd = ReactiveCommand.CreateFromTask(TunAskSkipAsync);
        OtherVpnRetryCmd = ReactiveCommand.CreateFromTask(() => { ShowOtherVpn = false; return ConnectAsync(false, false); });
        OtherVpnForceCmd = ReactiveCommand.CreateFromTask(() => { ShowOtherVpn = false; return ConnectAsync(true, false); });
        StatusBarViewModel.Instance.WhenAnyValue(x => x.SelectedRouting)
            .Subscribe(_ => this.RaisePropertyChanged(nameof(RouteChipText)));
    }

    protected override Task TogglePowerAsync()
    {
        return IsConnected ? DisconnectAsync() : ConnectAsync(false, false);
    }

    private async Task ConnectAsync(bool force, bool skipTun)
    {
        if (Locations.Count == 0)
        {
            await NavigateAsync("servers");
            return;
        }
        if (!skipTun && _config!.TunModeItem.EnableTun && !Environment.IsPrivilegedProcess)
        {
            _tunAskPending = true;
            ShowTunAsk = true;
            return;
        }
        if (!force && FindOtherVpn() is { } other)
        {
            OtherVpnName = other;
            ShowOtherVpn = true;
            return;
        }

        IsConnecting = true;
        HideConnError();
        var id = IsAutoSelected ? await PickFastestAsync() ?? Locations[0].Id
            : Locations.Any(t => t.Id == _config!.IndexId) ? _config!.IndexId! : Locations[0].Id;
        var server = AppManager.Instance.Profiles.First(t => t.IndexId == id);
        // Set (again) the default server, which (re)starts the core, then route the system through it.
        var works = await StartCoreAsync(server) && await GalvimexProbe.TcpPingAsync(server.Address, server.Port) >= 0;
        if (works)
        {
            AppEvents.SysProxyChangeRequested.Publish(ESysProxyType.ForcedChange);
        }
        IsConnecting = false;
        MarkSelection(id);
        if (!works)
        {
            await ShowConnErrorAsync(server);
            return;
        }
        IsConnected = true;
        RefreshStatus();
        MarkSelection(id);
        StartLive(server);
    }

    private async Task DisconnectAsync()
    {
        _liveCts?.Cancel();
        AppEvents.SysProxyChangeRequested.Publish(ESysProxyType.ForcedClear);
        IsConnected = false;
        ClearLive();
        RaiseLive();
        RefreshStatus();
        MarkSelection(_config!.IndexId);
        await Task.CompletedTask;
    }

    private async Task TunAskSkipAsync()
    {
        ShowTunAsk = false;
        if (_tunAskPending)
        {
            _tunAskPending = false;
            // Declining TUN access leaves TUN off, so the connect goes through the system proxy.
            _config!.TunModeItem.EnableTun = false;
            await SaveConfigAsync();
            await ConnectAsync(false, true);
        }
    }

    /// <summary>Asks for the server as default and waits until the core reports it running; false when it does not.</summary>
    private static async Task<bool> StartCoreAsync(ProfileItem server)
    {
        var started = new TaskCompletionSource<ProfileItem?>(TaskCreationOptions.RunContinuationsAsynchronously);
        // A load asked for before this one (another pick) may still report its own server first.
        using var watch = AppEvents.CoreStateChanged.AsObservable().Subscribe(t =>
        {
            if (t == null || t.IndexId == server.IndexId)
            {
                started.TrySetResult(t);
            }
        });
        AppEvents.SetDefaultServerRequested.Publish(server.IndexId);
        try
        {
            return (await started.Task.WaitAsync(CoreWait))?.IndexId == server.IndexId;
        }
        catch (TimeoutException)
        {
            return false;
        }
    }

    /// <summary>Another VPN's interface (up, point-to-point or tunnel) or a proxy set in the environment.</summary>
    private string? FindOtherVpn()
    {
        var localPort = AppManager.Instance.GetLocalPort(EInboundProtocol.socks);
        foreach (var name in new[] { "ALL_PROXY", "HTTPS_PROXY", "HTTP_PROXY", "all_proxy", "https_proxy", "http_proxy" })
        {
            var value = Environment.GetEnvironmentVariable(name);
            if (value.IsNotEmpty() && !value.Contains($":{localPort}"))
            {
                return value;
            }
        }
        try
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(t => t.OperationalStatus == OperationalStatus.Up)
                .FirstOrDefault(t => t.NetworkInterfaceType is NetworkInterfaceType.Ppp or NetworkInterfaceType.Tunnel
                    || t.Name.StartsWith("tun", StringComparison.OrdinalIgnoreCase)
                    || t.Name.StartsWith("wg", StringComparison.OrdinalIgnoreCase))?.Name;
        }
        catch (NetworkInformationException ex)
        {
            Logging.SaveLog("TER: interfaces", ex);
            return null;
        }
    }

    private void StartLive(ProfileItem server)
    {
        _liveCts?.Cancel();
        var cts = _liveCts = new CancellationTokenSource();
        _ = LiveLoopAsync(server, cts.Token);
    }

    /// <summary>While connected and on screen: the server's ping and a small transfer through the local proxy.</summary>
    private async Task LiveLoopAsync(ProfileItem server, CancellationToken ct)
    {
        var port = AppManager.Instance.GetLocalPort(EInboundProtocol.socks);
        while (!ct.IsCancellationRequested)
        {
            if (IsShown)
            {
                var ping = await GalvimexProbe.TcpPingAsync(server.Address, server.Port);
                var traffic = await GalvimexProbe.TransferAsync(port);
                if (ct.IsCancellationRequested)
                {
                    return;
                }
                SetLive(ping, traffic?.Down, traffic?.Up);
                RaiseLive();
            }
            try
            {
                await Task.Delay(LiveEvery, ct);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }

    private void RaiseLive()
    {
        this.RaisePropertyChanged(nameof(LivePingText));
        this.RaisePropertyChanged(nameof(LiveDownText));
        this.RaisePropertyChanged(nameof(LiveUpText));
    }

    /// <summary>The status line, power caption, busy and warning flags, from the state they follow.</summary>
    private void RefreshStatus()
    {
        IsBusy = IsConnecting || IsLoggingOut;
        StatusWarn = !IsConnected && !IsConnecting && (ShowOtherVpn || ShowConnError);
        StatusText = IsConnecting ? "Подключение…"
            : IsConnected ? "Подключено"
            : ShowOtherVpn ? "Мешает другой VPN"
            : ShowConnError ? "Не удалось подключиться"
            : "Отключено";
        PowerCaption = IsConnecting ? "Подключаемся…" : IsConnected ? "Нажмите, чтобы отключиться" : "Нажмите, чтобы подключиться";
        this.RaisePropertyChanged(nameof(ProtocolChipText));
    }
}
