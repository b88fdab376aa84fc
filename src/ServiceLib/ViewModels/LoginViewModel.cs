using ReactiveUI;
using ReactiveUI.Primitives;
using ServiceLib.Base;
using ServiceLib.Common;
using ServiceLib.Enums;
using ServiceLib.Events;
using ServiceLib.Handler;
using ServiceLib.Manager;
using ServiceLib.Models.Entities;
using ServiceLib.Services;

namespace ServiceLib.ViewModels;

/// <summary>
/// Sign-in to the private account. The login is kept in <c>Config.PrivateApiItem</c>; the
/// account's subscription link, when the service gives one, goes into the chosen subscription.
/// </summary>
public class LoginViewModel : MyReactiveObject
{
    private readonly Func<EViewAction, object?, Task<bool>> _updateView;
    private readonly List<SubItem> _subs;
    private string? _selectUrlName;
    private string? _selectSub;
    private string _username;
    private string _msgStatus = string.Empty;

    /// <summary>The account API addresses to sign in through: the configured one.</summary>
    public List<string> UrlNames { get; }

    /// <summary>The local subscriptions the account's servers can be put in.</summary>
    public List<string> SubNames { get; }

    public string? SelectUrlName
    {
        get => _selectUrlName;
        set => this.RaiseAndSetIfChanged(ref _selectUrlName, value);
    }

    /// <summary>Remarks of the subscription to fill; none adds a new one named after the account.</summary>
    public string? SelectSub
    {
        get => _selectSub;
        set => this.RaiseAndSetIfChanged(ref _selectSub, value);
    }

    public string Username
    {
        get => _username;
        set => this.RaiseAndSetIfChanged(ref _username, value);
    }

    /// <summary>Not kept anywhere; the token from the sign-in is what is stored.</summary>
    public string Password { get; set; } = string.Empty;

    public string MsgStatus
    {
        get => _msgStatus;
        set => this.RaiseAndSetIfChanged(ref _msgStatus, value);
    }

    public ReactiveCommand<RxVoid, RxVoid> LoginCommand { get; }

    public LoginViewModel(Func<EViewAction, object?, Task<bool>> updateView)
    {
        _config = AppManager.Instance.Config;
        _updateView = updateView;
        var item = _config.PrivateApiItem;
        _subs = AppManager.Instance.Subs.ToList();

        UrlNames = [item.ApiUrl];
        SubNames = _subs.Select(t => t.Remarks).ToList();
        _selectUrlName = item.ApiUrl;
        _selectSub = _subs.FirstOrDefault(t => t.Id == item.SubId)?.Remarks;
        _username = item.Username ?? string.Empty;

        LoginCommand = ReactiveCommand.CreateFromTask(LoginAsync);
    }

    public Task OpenRegisterUrl()
    {
        ProcUtils.ProcessStart($"{ApiUrl().TrimEnd('/')}/register");
        return Task.CompletedTask;
    }

    public Task OpenResetUrl()
    {
        ProcUtils.ProcessStart($"{ApiUrl().TrimEnd('/')}/reset");
        return Task.CompletedTask;
    }

    private string ApiUrl()
    {
        return SelectUrlName.IsNullOrEmpty() ? _config!.PrivateApiItem.ApiUrl : SelectUrlName;
    }

    private async Task LoginAsync()
    {
        if (Username.IsNullOrEmpty() || Password.IsNullOrEmpty())
        {
            MsgStatus = "请输入用户名和密码";
            return;
        }

        MsgStatus = "正在登录…";
        var apiUrl = ApiUrl();
        var (token, message) = await PrivateApiService.Instance.Login(apiUrl, Username.Trim(), Password);
        MsgStatus = message;
        if (token == null)
        {
            await _updateView(EViewAction.ShowMsg, message);
            return;
        }

        var item = _config!.PrivateApiItem;
        item.ApiUrl = apiUrl;
        item.Username = Username.Trim();
        item.Token = token;
        item.IsLoggedIn = true;
        await FillSubscriptionAsync();
        await ConfigHandler.SaveConfig(_config);

        AppEvents.PrivateLoginStateChanged.Publish(true);
        await _updateView(EViewAction.CloseWindow, null);
    }

    /// <summary>Puts the account's subscription link in the chosen subscription and fetches its servers.</summary>
    private async Task FillSubscriptionAsync()
    {
        var info = (await PrivateApiService.Instance.GetUserInfo(_config!)).Info;
        if (info == null || info.SubscribeUrl.IsNullOrEmpty())
        {
            return;
        }

        var sub = _subs.FirstOrDefault(t => t.Remarks == SelectSub)
            ?? new SubItem { Remarks = SelectSub ?? _config!.PrivateApiItem.Username ?? string.Empty };
        sub.Url = info.SubscribeUrl;
        await ConfigHandler.AddSubItem(_config!, sub);
        _config!.PrivateApiItem.SubId = sub.Id;
        await SubscriptionHandler.UpdateSubscription(sub.Id);
    }
}
