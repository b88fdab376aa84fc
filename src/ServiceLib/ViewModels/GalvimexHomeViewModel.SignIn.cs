using ReactiveUI;
using ReactiveUI.Primitives;
using ServiceLib.Common;
using ServiceLib.Handler;
using ServiceLib.Manager;
using ServiceLib.Services;

namespace ServiceLib.ViewModels;

/// <summary>First run and sign-in: Telegram login, trial, a pasted subscription link; and logout.</summary>
public partial class GalvimexHomeViewModel
{
    private const string OfflineText = "Сервис TER недоступен. Проверьте интернет или вставьте ссылку на подписку.";
    private static readonly TimeSpan LoginPollEvery = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan LoginGiveUpAfter = TimeSpan.FromMinutes(10);

    private bool _showFirstRun;
    private string _firstRunStage = "choice";
    private bool _canUseTelegramLogin = true;
    private string _firstRunStatus = string.Empty;
    private string _subscriptionInput = string.Empty;
    private bool _trialConsent;
    private string _trialState = "none";
    private bool _showLogoutConfirm;
    private bool _isLoggingOut;
    private CancellationTokenSource? _loginCts;
    private bool _loginCancelled;

    public ReactiveCommand<RxVoid, RxVoid> LoginTelegramCmd { get; private set; } = null!;
    public ReactiveCommand<RxVoid, RxVoid> CancelLoginCmd { get; private set; } = null!;
    public ReactiveCommand<RxVoid, RxVoid> ImportSubscriptionCmd { get; private set; } = null!;
    public ReactiveCommand<RxVoid, RxVoid> TrialStartCmd { get; private set; } = null!;

    /// <summary>Links a Telegram account to the trial account this device started.</summary>
    public ReactiveCommand<RxVoid, RxVoid> TrialBindCmd { get; private set; } = null!;

    /// <summary>Opens the service's bot, which also gives trials.</summary>
    public ReactiveCommand<RxVoid, RxVoid> TrialBotCmd { get; private set; } = null!;

    /// <summary>Opens the invite link: the user's own when signed in, else the bot's.</summary>
    public ReactiveCommand<RxVoid, RxVoid> InviteOpenCmd { get; private set; } = null!;

    public ReactiveCommand<RxVoid, RxVoid> LogoutAskCmd { get; private set; } = null!;
    public ReactiveCommand<RxVoid, RxVoid> LogoutConfirmCmd { get; private set; } = null!;
    public ReactiveCommand<RxVoid, RxVoid> LogoutCancelCmd { get; private set; } = null!;

    /// <summary>The first-run card instead of the pages: there is no subscription yet.</summary>
    public bool ShowFirstRun
    {
        get => _showFirstRun;
        private set
        {
            this.RaiseAndSetIfChanged(ref _showFirstRun, value);
            RaiseFirstRunStage();
        }
    }

    public bool ShowLoginChoice => ShowFirstRun && _firstRunStage == "choice";

    /// <summary>A Telegram login waits for the bot's confirmation (from the first run or from the account).</summary>
    public bool ShowLoginWaiting => _firstRunStage == "waiting";

    public bool ShowLinkPaste => ShowFirstRun && _firstRunStage == "link";

    /// <summary>False once the service was found unreachable, so the card leads to the pasted link instead.</summary>
    public bool CanUseTelegramLogin { get => _canUseTelegramLogin; private set => this.RaiseAndSetIfChanged(ref _canUseTelegramLogin, value); }
    public string FirstRunStatus { get => _firstRunStatus; private set => this.RaiseAndSetIfChanged(ref _firstRunStatus, value); }
    public string SubscriptionInput { get => _subscriptionInput; set => this.RaiseAndSetIfChanged(ref _subscriptionInput, value); }

    /// <summary>The user agreed to the trial's terms.</summary>
    public bool TrialConsent { get => _trialConsent; set => this.RaiseAndSetIfChanged(ref _trialConsent, value); }

    public bool ShowLogoutConfirm { get => _showLogoutConfirm; private set => this.RaiseAndSetIfChanged(ref _showLogoutConfirm, value); }

    public bool IsLoggingOut
    {
        get => _isLoggingOut;
        private set
        {
            this.RaiseAndSetIfChanged(ref _isLoggingOut, value);
            RefreshStatus();
        }
    }

    public string DebugTrialState()
    {
        return $"consent={TrialConsent} trial={_trialState} signedIn={TerService.SignedIn} firstRun={ShowFirstRun} stage={_firstRunStage} status='{FirstRunStatus}'";
    }

    private void InitSignIn()
    {
        LoginTelegramCmd = ReactiveCommand.CreateFromTask(LoginTelegramAsync);
        CancelLoginCmd = ReactiveCommand.Create(CancelLogin);
        ImportSubscriptionCmd = ReactiveCommand.CreateFromTask(async () => { await ImportAsync(SubscriptionInput); });
        TrialStartCmd = ReactiveCommand.CreateFromTask(TrialStartAsync);
        TrialBindCmd = ReactiveCommand.CreateFromTask(TrialBindAsync);
        TrialBotCmd = ReactiveCommand.CreateFromTask(() => OpenLinkAsync(links => links.Bot + "?start=trial"));
        InviteOpenCmd = ReactiveCommand.CreateFromTask(() => OpenLinkAsync(links => links.Invite.IsNotEmpty() ? links.Invite : links.Bot));
        LogoutAskCmd = ReactiveCommand.Create(() => { ShowLogoutConfirm = true; });
        LogoutCancelCmd = ReactiveCommand.Create(() => { ShowLogoutConfirm = false; });
        LogoutConfirmCmd = ReactiveCommand.CreateFromTask(LogoutAsync);
        ShowFirstRun = !HasSubscription;
    }

    private void SetFirstRunStage(string stage)
    {
        _firstRunStage = stage;
        RaiseFirstRunStage();
    }

    private void RaiseFirstRunStage()
    {
        this.RaisePropertyChanged(nameof(ShowLoginChoice));
        this.RaisePropertyChanged(nameof(ShowLoginWaiting));
        this.RaisePropertyChanged(nameof(ShowLinkPaste));
    }

    private async Task LoginTelegramAsync()
    {
        FirstRunStatus = string.Empty;
        var start = await TerService.StartTelegramLoginAsync();
        CanUseTelegramLogin = !start.Offline;
        if (!start.Ok || start.Value == null)
        {
            FirstRunStatus = start.Offline ? OfflineText : $"Не удалось начать вход: {start.Error}";
            return;
        }

        _loginCts?.Cancel();
        _loginCancelled = false;
        var cts = _loginCts = new CancellationTokenSource(LoginGiveUpAfter);
        SetFirstRunStage("waiting");
        ProcUtils.ProcessStart(start.Value.BotUrl);

        // The bot confirms the login on the user's phone; the service tells when it has.
        string? token = null;
        while (token == null && !cts.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(LoginPollEvery, cts.Token);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            var state = await TerService.GetLoginStateAsync(start.Value.LoginId);
            if (state.Error != null)
            {
                FirstRunStatus = $"Вход не удался: {state.Error}";
                break;
            }
            token = state.Value is { Approved: true } ? state.Value.Token : null;
        }
        if (cts != _loginCts)
        {
            return;
        }
        SetFirstRunStage("choice");
        if (token.IsNullOrEmpty())
        {
            if (FirstRunStatus.IsNullOrEmpty())
            {
                FirstRunStatus = _loginCancelled ? "Вход отменён." : "Время входа истекло. Попробуйте ещё раз.";
            }
            return;
        }
        await FinishSignInAsync(token);
    }

    private void CancelLogin()
    {
        _loginCancelled = true;
        _loginCts?.Cancel();
    }

    private async Task TrialStartAsync()
    {
        if (!TrialConsent)
        {
            FirstRunStatus = "Чтобы начать пробный период, примите условия.";
            return;
        }
        FirstRunStatus = string.Empty;
        var trial = await TerService.StartTrialAsync();
        if (!trial.Ok || trial.Value == null)
        {
            _trialState = trial.Offline ? "offline" : "refused";
            FirstRunStatus = trial.Offline ? OfflineText : trial.Error!;
            if (TerService.SignedIn && !trial.Offline)
            {
                await LeadOnAsync();
            }
            return;
        }
        _trialState = "started";
        await FinishSignInAsync(trial.Value.Token);
    }

    private async Task TrialBindAsync()
    {
        if (!TerService.SignedIn)
        {
            FirstRunStatus = "Сначала начните пробный период.";
            return;
        }
        // Signed in, the login is tied to this account: the bot's confirmation links the Telegram account to it.
        await LoginTelegramAsync();
    }

    private async Task OpenLinkAsync(Func<Models.Dto.TerLinks, string?> pick)
    {
        var links = await TerService.GetLinksAsync();
        if (links.Value == null)
        {
            FirstRunStatus = links.Offline ? OfflineText : $"Ссылка недоступна: {links.Error}";
            return;
        }
        var url = pick(links.Value);
        if (url.IsNotEmpty())
        {
            ProcUtils.ProcessStart(url);
        }
    }

    /// <summary>Keeps the session and brings in the account's subscription.</summary>
    private async Task FinishSignInAsync(string token)
    {
        _config!.Galvimex.Token = token;
        await SaveConfigAsync();
        var account = await TerService.GetAccountAsync();
        if (account.Value == null)
        {
            FirstRunStatus = account.Offline ? OfflineText : $"Не удалось получить подписку: {account.Error}";
            return;
        }
        ShowAccountData(account.Value, false);
        await SaveConfigAsync();
        if (await ImportAsync(account.Value.SubscriptionUrl) && Locations.Count == 0)
        {
            await LeadOnAsync();
        }
    }

    /// <summary>
    /// A signed-in account without servers: a new one (never on a plan) is offered the trial on the
    /// first-run card, unless this device was refused it; else the plans to pay.
    /// </summary>
    private async Task LeadOnAsync()
    {
        if (_account?.PaidUntil == null && _trialState != "refused")
        {
            ShowFirstRun = true;
            FirstRunStatus = "На аккаунте пока нет подписки: начните пробный период.";
            return;
        }
        ShowFirstRun = false;
        await OpenPayAsync();
    }

    /// <summary>
    /// Keeps the link as the shell's one subscription and fetches its servers; an empty or wrong
    /// link, or one without servers (but the signed-in account's own), leaves a status and the
    /// subscription kept before, if any.
    /// </summary>
    private async Task<bool> ImportAsync(string? input)
    {
        var url = input.TrimEx();
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https"))
        {
            FirstRunStatus = url.IsNullOrEmpty() ? "Вставьте ссылку на подписку." : "Это не похоже на ссылку на подписку.";
            return false;
        }
        FirstRunStatus = "Загружаем серверы…";
        var existing = AppManager.Instance.Subs.FirstOrDefault();
        var sub = new Models.Entities.SubItem { Id = existing?.Id ?? string.Empty, Remarks = "TER", Url = url };
        await ConfigHandler.AddSubItem(_config!, sub);
        var error = await UpdateSubscriptionAsync();
        if (error != null || (url != AccountSubUrl && !AppManager.Instance.Profiles.Any(t => t.Subid == sub.Id)))
        {
            // Only what this import added goes: the subscription kept before gets its link back.
            if (existing == null)
            {
                await ConfigHandler.DeleteSubItem(_config!, sub.Id);
            }
            else
            {
                await ConfigHandler.AddSubItem(_config!, existing);
            }
            await ReloadLocationsAsync();
            FirstRunStatus = error ?? "По этой ссылке не нашлось серверов.";
            return false;
        }
        FirstRunStatus = string.Empty;
        SubscriptionInput = string.Empty;
        SetFirstRunStage("choice");
        ShowFirstRun = false;
        await NavigateAsync("home");
        return true;
    }

    private async Task LogoutAsync()
    {
        IsLoggingOut = true;
        if (IsConnected)
        {
            await DisconnectAsync();
        }
        // Signing out here ends the session whether or not the service hears it.
        await TerService.LogoutAsync();
        _config!.Galvimex.Token = null;
        _config.Galvimex.SavedAccount = null;
        foreach (var sub in AppManager.Instance.Subs.ToList())
        {
            await ConfigHandler.DeleteSubItem(_config, sub.Id);
        }
        _config.IndexId = null;
        await SaveConfigAsync();
        ClearAccount();
        await ReloadLocationsAsync();
        ShowLogoutConfirm = false;
        SetFirstRunStage("choice");
        ShowFirstRun = true;
        IsLoggingOut = false;
        await NavigateAsync("home");
    }
}
