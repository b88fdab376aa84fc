/*
 * The home screen's account state is kept here: the fetched account, its saved copy in the config,
 * plan flags derived from it, a QR image of the subscription link, and one bottom sheet.
 * RefreshAccountAsync fetches the account and hands it to ShowAccountData, which stores it, writes
 * a fresh copy into the config, recomputes the plan flags and redraws the QR only when the link
 * has changed. RaiseAccount then notifies every computed account property. The open sheet is one
 * string, and SetAcctSheet changes it and raises all the flags that depend on it. AcctActAsync
 * dispatches named actions coming from AcctActionCmd and from DebugAcctActionAsync, and
 * InitAccount must run before any command is used.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using QRCoder;
using ReactiveUI;
using ReactiveUI.Primitives;
using ServiceLib.Common;
using ServiceLib.Events;
using ServiceLib.Handler;
using ServiceLib.Manager;
using ServiceLib.Models.Dto;
using ServiceLib.Services;

namespace ServiceLib.ViewModels;

/// <summary>
/// The account: status, balance, Telegram, the subscription link and its QR, and the account sheet
/// with devices, link rotation, invite, reward and payments.
/// </summary>
public partial class GalvimexHomeViewModel
{
    /// <summary>
    /// Null means not signed in or nothing loaded yet; the computed properties then fall back to
    /// "—" or an empty string.
    /// </summary>
    private TerAccount? _account;
    private bool _accountOffline;
    private bool _isAccountRefreshing;
    private string _accountError = string.Empty;
    private byte[]? _acctQrPng;
    /// <summary>
    /// The open sheet: empty when closed, otherwise "menu", "rename", "remove", "rotate", "invite"
    /// or "payments", always set through SetAcctSheet.
    /// </summary>
    private string _acctSheet = string.Empty;
    private bool _acctSheetBusy;
    private string _acctSheetStatus = string.Empty;
    private string _acctRenameText = string.Empty;
    private string _acctInviteUrl = string.Empty;
    /// <summary>
    /// The device that the menu, rename and remove sheets act on; it is cleared after a successful
    /// change.
    /// </summary>
    private GalvimexDeviceRow? _acctDevice;

    public ReactiveCommand<RxVoid, RxVoid> RetryAccountCmd { get; private set; } = null!;

    /// <summary>Runs an account action by name, as DebugAcctActionAsync does (see AcctActAsync).</summary>
    public ReactiveCommand<string, RxVoid> AcctActionCmd { get; private set; } = null!;

    public ReactiveCommand<RxVoid, RxVoid> AcctSheetCloseCmd { get; private set; } = null!;

    /// <summary>Text for the clipboard: the subscription or the invite link.</summary>
    public EventChannel<string> AcctCopyRequested { get; } = new();

    public ObservableCollection<GalvimexDeviceRow> AcctDevices { get; } = [];
    public ObservableCollection<GalvimexPaymentRow> AcctPayments { get; } = [];

    /// <summary>
    /// Both a token and a loaded account are required, so a token with nothing loaded yet reads as
    /// signed out.
    /// </summary>
    public bool AccountSignedIn => TerService.SignedIn && _account != null;

    /// <summary>The last refresh found the service unreachable.</summary>
    public bool AccountOffline { get => _accountOffline; private set => this.RaiseAndSetIfChanged(ref _accountOffline, value); }

    /// <summary>The account shown is the one kept from the last time the service answered.</summary>
    public bool AccountShowingSaved => AccountOffline && _account != null;

    /// <summary>
    /// The checks run in order: a refresh error first, then no account, then an expired status, and
    /// otherwise trial or active with the end date (the date part is empty when PaidUntil is null).
    /// </summary>
    public string AccountStatusTitle => _accountError.IsNotEmpty() ? _accountError
        : _account == null ? "Вы не вошли"
        : _account.Status == "expired" ? "Подписка истекла"
        : $"{(_account.Status == "trial" ? "Пробный период" : "Подписка активна")} до {_account.PaidUntil?.ToLocalTime():dd.MM.yyyy}";

    public bool HasTelegram => _account?.Telegram.IsNotEmpty() == true;
    public string AccountTelegram => _account?.Telegram ?? string.Empty;
    public string AccountBalance => _account == null ? "—" : Money(_account.Balance);

    /// <summary>The bonus that "reward" moves to the balance.</summary>
    public string AccountReward => _account == null ? "—" : Money(_account.Reward);

    public string AccountSubUrl => _account?.SubscriptionUrl ?? string.Empty;

    public bool IsAccountRefreshing { get => _isAccountRefreshing; private set => this.RaiseAndSetIfChanged(ref _isAccountRefreshing, value); }

    /// <summary>PNG of the subscription link's QR code.</summary>
    public byte[]? AcctQrPng { get => _acctQrPng; private set => this.RaiseAndSetIfChanged(ref _acctQrPng, value); }

    public bool AcctShowSheet => _acctSheet.IsNotEmpty();
    public bool AcctSheetMenu => _acctSheet == "menu";
    public bool AcctSheetRename => _acctSheet == "rename";

    /// <summary>The confirmation for removing a device or replacing the link; its button runs "remove" or "rotate".</summary>
    public bool AcctSheetConfirm => _acctSheet is "remove" or "rotate";

    public bool AcctSheetInvite => _acctSheet == "invite";
    public bool AcctSheetPayments => _acctSheet == "payments";

    public string AcctSheetTitle => _acctSheet switch
    {
        "menu" or "rename" => _acctDevice?.Name ?? string.Empty,
        "remove" => $"Отключить устройство «{_acctDevice?.Name}»?",
        "rotate" => "Заменить ссылку на подписку?",
        "invite" => "Пригласить друга",
        "payments" => "Все платежи",
        _ => string.Empty,
    };

    public string AcctSheetText => _acctSheet switch
    {
        "remove" => "Устройство перестанет подключаться, пока вы снова не войдёте на нём.",
        "rotate" => "Старая ссылка перестанет работать на всех устройствах; это устройство получит новую.",
        "invite" => "Отправьте другу ссылку: за его оплату вы получите бонус на баланс.",
        _ => string.Empty,
    };

    /// <summary>The action the confirmation's button runs.</summary>
    public string AcctSheetConfirmAction => _acctSheet;

    public bool AcctSheetBusy { get => _acctSheetBusy; private set => this.RaiseAndSetIfChanged(ref _acctSheetBusy, value); }
    public string AcctSheetStatus { get => _acctSheetStatus; private set => this.RaiseAndSetIfChanged(ref _acctSheetStatus, value); }
    /// <summary>
    /// This is the only account text with a public setter, since the rename field edits it; the
    /// -ask actions fill it with the device's current name.
    /// </summary>
    public string AcctRenameText { get => _acctRenameText; set => this.RaiseAndSetIfChanged(ref _acctRenameText, value); }
    public string AcctInviteUrl { get => _acctInviteUrl; private set => this.RaiseAndSetIfChanged(ref _acctInviteUrl, value); }

    public string DebugAcctState()
    {
        // A one-line dump of the sheet and account state used by the tour.
        return $"signedIn={AccountSignedIn} offline={AccountOffline} sheet='{_acctSheet}' busy={AcctSheetBusy} device='{_acctDevice?.Name}' " +
            $"rename='{AcctRenameText}' status='{AcctSheetStatus}' devices=[{string.Join(",", AcctDevices.Select(t => t.Name))}] " +
            $"payments={AcctPayments.Count} invite='{AcctInviteUrl}' balance='{AccountBalance}' reward='{AccountReward}' link='{AccountSubUrl}'";
    }

    /// <summary>The account sheet's actions, by the tour through DebugAcctActionAsync and by the view through AcctActionCmd.</summary>
    public Task DebugAcctActionAsync(string action, string arg)
    {
        return AcctActAsync(action, arg);
    }

    private void InitAccount()
    {
        RetryAccountCmd = ReactiveCommand.CreateFromTask(RefreshAccountAsync);
        // The view passes no argument, so device actions started from it use the current
        // _acctDevice, or the first device when none is set.
        AcctActionCmd = ReactiveCommand.CreateFromTask<string>(action => AcctActAsync(action, string.Empty));
        AcctSheetCloseCmd = ReactiveCommand.Create(() => SetAcctSheet(string.Empty));
        // With a token and a readable saved copy, that copy is shown as saved, without writing the
        // config, until a refresh gets an answer.
        if (TerService.SignedIn && JsonUtils.Deserialize<TerAccount>(_config!.Galvimex.SavedAccount) is { } saved)
        {
            ShowAccountData(saved, true);
        }
    }

    private async Task RefreshAccountAsync()
    {
        if (!TerService.SignedIn)
        {
            // Without a token, every account view and sheet is reset.
            ClearAccount();
            return;
        }
        IsAccountRefreshing = true;
        var result = await TerService.GetAccountAsync();
        AccountOffline = result.Offline;
        // Every error path in SendAsync leaves Value null, so a refusal keeps this message; an
        // answer with a value clears it again in ShowAccountData.
        _accountError = result.Error == null ? string.Empty : $"Не удалось обновить: {result.Error}";
        if (result.Value != null)
        {
            ShowAccountData(result.Value, false);
            // Only an answer that carries an account saves the config, and with it the refreshed
            // saved copy.
            await SaveConfigAsync();
        }
        else if (result.Offline && JsonUtils.Deserialize<TerAccount>(_config!.Galvimex.SavedAccount) is { } saved)
        {
            // When the service is unreachable, the saved copy is shown instead; after a refusal,
            // the account shown before stays as it is.
            ShowAccountData(saved, true);
        }
        // This is raised again because _accountError may have changed on a path that did not call
        // ShowAccountData.
        RaiseAccount();
        IsAccountRefreshing = false;
    }

    /// <summary>Shows an account the service sent (and keeps it), or the kept one when the service is unreachable.</summary>
    private void ShowAccountData(TerAccount account, bool saved)
    {
        // The link is compared before _account is replaced; on the first call _account is null, so
        // any non-null link counts as changed.
        var linkChanged = account.SubscriptionUrl != _account?.SubscriptionUrl;
        _account = account;
        if (!saved)
        {
            // The service answered: an error of an earlier refresh is over.
            _accountError = string.Empty;
            // The account is written to the in-memory config; RefreshAccountAsync and RotateAsync
            // save it to disk afterwards.
            _config!.Galvimex.SavedAccount = JsonUtils.Serialize(account);
        }
        // Without a PaidUntil, days is -1 and the plan counts as expired; 5 days left is good, 2.5
        // is a warning, and -0.1 is expired.
        var days = account.PaidUntil is { } until ? (until - DateTime.UtcNow).TotalDays : -1;
        IsPlanExpired = account.Status == "expired" || days < 0;
        IsPlanWarn = !IsPlanExpired && days < 3;
        IsPlanGood = !IsPlanExpired && !IsPlanWarn;
        PlanText = IsPlanExpired ? "истекла" : $"до {account.PaidUntil?.ToLocalTime():dd.MM.yyyy}";
        ShowRenew = !IsPlanGood;
        if (linkChanged)
        {
            // The QR is drawn at error-correction level M with 8 pixels per module, and only when
            // the link changed, so refreshes with the same link reuse the image.
            AcctQrPng = account.SubscriptionUrl.IsNullOrEmpty() ? null
                : new PngByteQRCode(new QRCodeGenerator().CreateQrCode(account.SubscriptionUrl, QRCodeGenerator.ECCLevel.M)).GetGraphic(8);
        }
        RaiseAccount();
    }

    private void ClearAccount()
    {
        // The saved copy in the config is left as it is; only what is on screen is cleared.
        _account = null;
        _accountError = string.Empty;
        AccountOffline = false;
        AcctQrPng = null;
        AcctDevices.Clear();
        AcctPayments.Clear();
        IsPlanGood = IsPlanWarn = IsPlanExpired = ShowRenew = false;
        PlanText = "—";
        SetAcctSheet(string.Empty);
        RaiseAccount();
    }

    private void RaiseAccount()
    {
        // These are the computed properties that read _account or _accountError; any new one has
        // to be added to this list or it will not update.
        foreach (var name in new[] { nameof(AccountSignedIn), nameof(AccountShowingSaved), nameof(AccountStatusTitle), nameof(HasTelegram), nameof(AccountTelegram), nameof(AccountBalance), nameof(AccountReward), nameof(AccountSubUrl) })
        {
            this.RaisePropertyChanged(name);
        }
    }

    private void SetAcctSheet(string sheet)
    {
        _acctSheet = sheet;
        // Each sheet change clears the status line, so an action that reports a status must set it
        // after calling SetAcctSheet.
        AcctSheetStatus = string.Empty;
        foreach (var name in new[] { nameof(AcctShowSheet), nameof(AcctSheetMenu), nameof(AcctSheetRename), nameof(AcctSheetConfirm), nameof(AcctSheetInvite), nameof(AcctSheetPayments), nameof(AcctSheetTitle), nameof(AcctSheetText), nameof(AcctSheetConfirmAction) })
        {
            this.RaisePropertyChanged(name);
        }
    }

    /// <summary>
    /// load, menu, rename-ask, rename, remove-ask, remove, rotate-ask, rotate, invite, invite-pay,
    /// reward, payments, payments-all, relogin, manage, copy, copy-invite, close. For menu and the
    /// -ask actions arg picks the device (id or number), for rename it is the new name.
    /// </summary>
    private async Task AcctActAsync(string action, string arg)
    {
        // The busy flag covers the whole action and is reset in finally, even when a call throws.
        AcctSheetBusy = true;
        try
        {
            switch (action)
            {
                // Both "load" and "payments" only reload devices and payments without opening a
                // sheet; "payments-all" loads them and also opens the payments sheet.
                case "load":
                case "payments":
                    await LoadDevicesAsync();
                    break;
                case "menu":
                case "rename-ask":
                case "remove-ask":
                    // From a device's menu the -ask actions come without an argument and keep that device.
                    if (action == "menu" || arg.IsNotEmpty() || _acctDevice == null)
                    {
                        // If the pick fails, the device already held is kept.
                        _acctDevice = PickDevice(arg) ?? _acctDevice;
                    }
                    if (_acctDevice != null)
                    {
                        AcctRenameText = _acctDevice.Name;
                        // Dropping the last four characters removes "-ask", so "rename-ask"
                        // becomes "rename" and "remove-ask" becomes "remove".
                        SetAcctSheet(action == "menu" ? "menu" : action[..^4]);
                    }
                    break;
                case "rename":
                    // A non-empty arg wins over the edit box; the lambda runs only after
                    // DeviceChangeAsync has checked that _acctDevice is set.
                    await DeviceChangeAsync(() => TerService.RenameDeviceAsync(_acctDevice!.Id, arg.IsNotEmpty() ? arg : AcctRenameText.TrimEx()));
                    break;
                case "remove":
                    await DeviceChangeAsync(() => TerService.RemoveDeviceAsync(_acctDevice!.Id));
                    break;
                case "rotate-ask":
                    SetAcctSheet("rotate");
                    break;
                case "rotate":
                    await RotateAsync();
                    break;
                case "invite":
                    var links = await TerService.GetLinksAsync();
                    // The invite sheet opens even when the request fails, just with an empty link
                    // and a status set after SetAcctSheet has cleared it.
                    AcctInviteUrl = links.Value?.Invite ?? string.Empty;
                    SetAcctSheet("invite");
                    AcctSheetStatus = links.Offline ? "Нет связи с сервисом." : string.Empty;
                    break;
                case "invite-pay":
                    SetAcctSheet(string.Empty);
                    await OpenPayAsync();
                    break;
                case "reward":
                    var reward = await TerService.ClaimRewardAsync();
                    // The status shows no connection, the service's reason, or a success message
                    // when Error is null.
                    AcctSheetStatus = reward.Offline ? "Нет связи с сервисом." : reward.Error ?? "Бонус зачислен на баланс.";
                    if (reward.Value != null)
                    {
                        // A returned account is shown and stored, so the balance and reward
                        // update.
                        ShowAccountData(reward.Value, false);
                    }
                    break;
                case "payments-all":
                    await LoadDevicesAsync();
                    SetAcctSheet("payments");
                    break;
                case "relogin":
                    SetAcctSheet(string.Empty);
                    // A fresh Telegram login replaces the session the service no longer accepts.
                    _config!.Galvimex.Token = null;
                    await LoginTelegramAsync();
                    break;
                case "manage":
                    // The "manage" start parameter is added to the bot address from the service's
                    // links.
                    await OpenLinkAsync(t => t.Bot + "?start=manage");
                    break;
                case "copy":
                    AcctCopyRequested.Publish(AccountSubUrl);
                    break;
                case "copy-invite":
                    AcctCopyRequested.Publish(AcctInviteUrl);
                    break;
                case "close":
                    SetAcctSheet(string.Empty);
                    break;
            }
        }
        finally
        {
            AcctSheetBusy = false;
        }
    }

    private GalvimexDeviceRow? PickDevice(string arg)
    {
        // A numeric arg is read as a row index, so "1" means the second row and an index past the
        // end gives null; a device id made only of digits is therefore also treated as an index.
        if (int.TryParse(arg, out var index))
        {
            return AcctDevices.ElementAtOrDefault(index);
        }
        // Otherwise the arg is matched against ids: an unknown id gives null, and an empty arg
        // gives the first device.
        return AcctDevices.FirstOrDefault(t => t.Id == arg) ?? (arg.IsNullOrEmpty() ? AcctDevices.FirstOrDefault() : null);
    }

    /// <summary>Devices and payments of the account.</summary>
    private async Task LoadDevicesAsync()
    {
        var devices = await TerService.GetDevicesAsync();
        // The two requests run one after another, and the payments request is made even when the
        // first call found the service offline.
        var payments = await TerService.GetPaymentsAsync();
        // The offline flag and the status line follow the devices request only.
        AccountOffline = devices.Offline;
        if (devices.Value != null)
        {
            ShowDevices(devices.Value);
        }
        if (payments.Value != null)
        {
            AcctPayments.Clear();
            foreach (var p in payments.Value)
            {
                // Any status other than "paid" is shown as awaiting payment; the date is local and
                // uses a fixed dd.MM.yyyy pattern.
                AcctPayments.Add(new GalvimexPaymentRow(p.Title, Money(p.Amount), p.Status == "paid" ? "оплачен" : "ожидает оплаты", p.Created.ToLocalTime().ToString("dd.MM.yyyy", CultureInfo.InvariantCulture)));
            }
        }
        AcctSheetStatus = devices.Offline ? "Нет связи с сервисом." : devices.Error ?? string.Empty;
    }

    private void ShowDevices(List<TerDevice> devices)
    {
        AcctDevices.Clear();
        foreach (var d in devices)
        {
            // Each row's callback opens the menu with the row's id, which PickDevice matches by
            // id.
            AcctDevices.Add(new GalvimexDeviceRow(d.Id, d.Name, d.Current, id => AcctActAsync("menu", id)));
        }
    }

    private async Task DeviceChangeAsync(Func<Task<TerResult<List<TerDevice>>>> change)
    {
        if (_acctDevice == null)
        {
            return;
        }
        // Rename and remove both answer with the new device list.
        var result = await change();
        if (result.Value == null)
        {
            // On failure the sheet stays open and shows the reason.
            AcctSheetStatus = result.Offline ? "Нет связи с сервисом." : result.Error!;
            return;
        }
        ShowDevices(result.Value);
        // After success the device is let go and the sheet closes, so the next -ask action has to
        // pick a device again.
        _acctDevice = null;
        SetAcctSheet(string.Empty);
    }

    /// <summary>A new subscription link; this device's subscription follows it.</summary>
    private async Task RotateAsync()
    {
        var result = await TerService.RotateLinkAsync();
        if (result.Value == null)
        {
            AcctSheetStatus = result.Offline ? "Нет связи с сервисом." : result.Error!;
            return;
        }
        // The new link differs from the old one, so ShowAccountData also redraws the QR and stores
        // the account.
        ShowAccountData(result.Value, false);
        if (AppManager.Instance.Subs.FirstOrDefault() is { } sub)
        {
            // Only the first subscription is pointed at the new link and passed back through
            // ConfigHandler.AddSubItem.
            sub.Url = result.Value.SubscriptionUrl;
            await ConfigHandler.AddSubItem(_config!, sub);
        }
        await SaveConfigAsync();
        SetAcctSheet(string.Empty);
    }

    private static string Money(decimal amount)
    {
        // Up to two decimals with a dot separator and trailing zeros dropped: 1500 gives "1500 ₽",
        // 99.50 gives "99.5 ₽", and 10.456 gives "10.46 ₽".
        return amount.ToString("0.##", CultureInfo.InvariantCulture) + " ₽";
    }
}
