using ReactiveUI;
using ServiceLib.Common;
using ServiceLib.Models.Dto;

namespace ServiceLib.ViewModels;

/// <summary>The account: status, balance, Telegram, the subscription link, devices and payments.</summary>
public partial class GalvimexHomeViewModel
{
    private TerAccount? _account;

    /// <summary>Shows an account the service sent (and keeps it), or the kept one when the service is unreachable.</summary>
    private void ShowAccountData(TerAccount account, bool saved)
    {
        _account = account;
        if (!saved)
        {
            _config!.Galvimex.SavedAccount = JsonUtils.Serialize(account);
        }
        var days = account.PaidUntil is { } until ? (until - DateTime.Now).TotalDays : -1;
        IsPlanExpired = account.Status == "expired" || days < 0;
        IsPlanWarn = !IsPlanExpired && days < 3;
        IsPlanGood = !IsPlanExpired && !IsPlanWarn;
        PlanText = IsPlanExpired ? "истекла" : $"до {account.PaidUntil:dd.MM.yyyy}";
        ShowRenew = !IsPlanGood;
    }

    private void ClearAccount()
    {
        _account = null;
        IsPlanGood = IsPlanWarn = IsPlanExpired = ShowRenew = false;
        PlanText = "—";
    }
}
