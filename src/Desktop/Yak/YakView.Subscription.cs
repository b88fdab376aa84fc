/*
 * Brings a subscription link into the app from a deep link, the clipboard, a screen QR scan, a
 * trial activation or an account sync, and sends each one to AddSubscriptionAsync. That method
 * stores the item if its URL is new, shows progress, requests a subscription update, records the
 * URL in _subUrl and resets _nextOfferLoad. The purchase flow signs in by email when there is no
 * session, asks for a linked email if the device needs one, then shows a renew sheet whose Done
 * event can trigger a forced sync. CheckPendingPaymentAsync settles a stored payment id with the
 * server. Messages go through ShowInfo, which also raises a self-hiding toast.
 */
using System.Text.RegularExpressions;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using ServiceLib;
using ServiceLib.Common;
using ServiceLib.Enums;
using ServiceLib.Handler;
using ServiceLib.Manager;
using ServiceLib.Models.Configs;
using ServiceLib.Models.Core;
using ServiceLib.Models.Entities;
using ServiceLib.Resx;
using ServiceLib.Services;
using ServiceLib.Yak;
using v2rayN.Desktop.Common;
using StatusBarViewModel = ServiceLib.ViewModels.StatusBarViewModel;

namespace v2rayN.Desktop.Yak;

public partial class YakView : UserControl
{
    // ------------------------------------------------------------------
    // Подписка
    // ------------------------------------------------------------------

    /// Обработка ссылки на подписку с сайта (deep link / переход из браузера).
    private async Task HandleLinkAsync()
    {
        // A null result means there is no pending link, so the user is not asked anything.
        var url = YakLinks.TakeSubscription();
        if (url == null)
        {
            return;
        }
        var subs = await AppManager.Instance.SubItems();
        // Stored URLs are trimmed with TrimEx, but url is compared as it is, so the match must be
        // exact.
        if (subs?.Any(s => s.Url.TrimEx() == url) == true)
        {
            return; // уже добавлена — ничего не спрашиваем
        }
        // The dialog appears only for links not yet stored; answering no leaves the config
        // unchanged.
        if (await YakDialog.AskAsync(Owner, "Добавить подписку Nimbus Secure с сайта?\n\nДобавляйте только свою подписку — из своего личного кабинета или бота @nimbussecurebot.", "Nimbus Secure", "Да", "Нет"))
        {
            await AddSubscriptionAsync(url);
        }
    }

    /// Добавить подписку (если её ещё нет) и запустить обновление подписок.
    private async Task AddSubscriptionAsync(string url)
    {
        var subs = await AppManager.Instance.SubItems();
        // The duplicate check runs again because ActivateTrialAsync and SyncSubscriptionAsync call
        // this without one; when the URL already exists, only the add is skipped and the update
        // request below still runs.
        if (subs == null || !subs.Any(s => s.Url.TrimEx() == url))
        {
            await ConfigHandler.AddSubItem(_config, new SubItem
            {
                Id = string.Empty,
                Remarks = "Nimbus Secure",
                Url = url,
                AutoUpdateInterval = 720,
            });
        }

        progress.IsVisible = true;
        // Requests a subscription update through the status bar view model so the nodes of the
        // added or existing subscription are fetched now.
        StatusBarViewModel.Instance.SubscriptionsUpdateRequested.Publish(false);
        _subUrl = url;
        // MinValue is earlier than any real time, so the stored next-load moment is already in the
        // past.
        _nextOfferLoad = DateTime.MinValue;
    }

    /// Возвращает true, если текст — ссылка на подписку сервиса.
    private bool IsYakLink(string text)
    {
        // A link must be under the service's configured address and then hold one path segment of
        // 8 to 64 letters, digits, '_' or '-', with an optional trailing slash.
        return YakPay.IsYakSub(text) && Regex.IsMatch(text[YakSettings.Instance.SubUrl.Length..], @"^[A-Za-z0-9_-]{8,64}/?$");
    }

    /// Активация пробного периода.
    private async Task ActivateTrialAsync()
    {
        // The button stays disabled while the request runs; it is re-enabled on every error path
        // but not after success.
        btnTrial.IsEnabled = false;
        txtWelcomeError.IsVisible = false;
        try
        {
            var url = await YakPay.ActivateTrialAsync();
            await AddSubscriptionAsync(url);
        }
        catch (Exception ex)
        {
            var err = ex as YakPay.HttpError;
            // The server needs an email first, so no error text is shown and the email-linking
            // flow opens instead.
            if (err?.Detail == "email_required")
            {
                btnTrial.IsEnabled = true;
                await EmailFlowAsync(YakEmailWindow.Mode.Link);
                return;
            }
            // A 409 counts as already used unless its detail is too_many_from_ip. A 429 or that
            // detail shows the rate-limit message. Any other failure, including non-HTTP errors
            // where err is null, shows the connection message.
            var alreadyUsed = err?.Code == 409 && err.Detail != "too_many_from_ip";
            txtWelcomeError.Text = alreadyUsed
                ? "Пробный период для этого аккаунта уже использован."
                : err?.Detail == "too_many_from_ip" || err?.Code == 429
                    ? "Слишком много пробных периодов из этой сети. Попробуйте позже."
                    : "Не удалось связаться с сервером. Проверьте интернет и попробуйте ещё раз.";
            txtWelcomeError.IsVisible = true;
            if (alreadyUsed)
            {
                // The trial button is hidden only when the trial was already used; other errors
                // leave it visible so the user can retry.
                btnTrial.IsVisible = false;
            }
            btnTrial.IsEnabled = true;
        }
    }

    // ------------------------------------------------------------------
    // Ручное добавление ссылки подписки
    // ------------------------------------------------------------------

    /// Кнопка «Вставить ссылку» в меню «+»: берёт ссылку из буфера обмена.
    private async Task PasteLinkAsync()
    {
        // A missing clipboard value becomes an empty string, which fails IsYakLink and shows the
        // hint.
        var text = (await AvaUtils.GetClipboardData(Owner))?.Trim() ?? "";
        await AddLinkAsync(text, "Скопируйте ссылку подписки из бота (https://sub.nimbus.example/…) и нажмите ещё раз.");
    }

    /// Кнопка «Сканировать QR»: распознаёт QR-код на экране и добавляет подписку из него.
    private async Task ScanScreenAsync()
    {
        var owner = Owner;
        // The window is hidden, and the code waits 300 ms before capturing, so the screenshot
        // shows what is behind the app.
        owner.Hide();
        await Task.Delay(300);
        string? text = null;
        try
        {
            var bytes = QRCodeAvaloniaUtils.CaptureScreen();
            text = bytes == null ? null : QRCodeUtils.ParseBarcode(bytes)?.Trim();
        }
        catch (Exception ex)
        {
            // A capture or parse failure is logged and handled as no code found, so the user sees
            // the hint.
            Logging.SaveLog("YakView scan", ex);
        }
        finally
        {
            // The window is shown and activated again in finally, even when capture throws.
            owner.Show();
            owner.Activate();
        }
        await AddLinkAsync(text ?? "", "QR-код подписки на экране не найден. Откройте его (бот, личный кабинет) и нажмите ещё раз.");
    }

    private async Task AddLinkAsync(string text, string error)
    {
        // An invalid link shows the hint on the welcome panel when it is visible, and otherwise in
        // the main banner.
        if (!IsYakLink(text))
        {
            // на экране входа свои подсказки; на главной — общий баннер
            if (panelWelcome.IsVisible)
            {
                txtWelcomeError.Text = error;
                txtWelcomeError.IsVisible = true;
            }
            else
            {
                ShowInfo(error);
            }
            return;
        }
        txtWelcomeError.IsVisible = false;
        var sub = await YakPay.SubscriptionUrlAsync();
        // Trailing slashes are ignored, so a link ending in a slash matches the same link without
        // one.
        if (sub?.TrimEnd('/') == text.TrimEnd('/'))
        {
            ShowInfo("Эта подписка уже добавлена.");
            return;
        }
        await AddSubscriptionAsync(text);
    }

    // ------------------------------------------------------------------
    // Покупка и продление
    // ------------------------------------------------------------------

    /// Покупка/продление внутри приложения; без сессии сначала вход по почте.
    private async void OpenBuy(bool addDevices = false)
    {
        if (!YakPay.HasSession)
        {
            // A cancelled or failed sign-in returns false, and the purchase stops there.
            if (!await EmailFlowAsync(YakEmailWindow.Mode.SignIn))
            {
                return;
            }
            // After signing in, the account's subscription is synced so it can replace any local
            // one.
            await SyncSubscriptionAsync();
        }
        // без привязанной почты покупка/продление недоступны — сначала привязка
        try
        {
            if ((await YakPay.DeviceAsync()).EmailRequired && !await EmailFlowAsync(YakEmailWindow.Mode.Link))
            {
                return;
            }
        }
        catch (Exception ex)
        {
            // If the device check throws, the error is only logged and the sheet still opens.
            Logging.SaveLog("YakView buy check", ex);
        }

        var sheet = new YakRenewSheet(addDevices);
        sheet.Done += paidFromBalance =>
        {
            CloseSheet();
            _pollCountdown = 0;
            if (paidFromBalance)
            {
                ShowInfo("Оплачено с баланса. Спасибо!");
                // A balance payment finishes at once, so the sync is forced to refresh nodes even
                // when the URL has not changed.
                SyncSubscriptionAsync(forceUpdate: true);
            }
        };
        ShowSheet(sheet);
    }

    /// Подписка аккаунта могла смениться — перезагружаем её.
    /// forceUpdate — сразу обновить узлы, даже если ссылка подписки не сменилась.
    private async Task SyncSubscriptionAsync(bool forceUpdate = false)
    {
        try
        {
            if (!YakPay.HasSession)
            {
                return;
            }
            var url = (await YakPay.DeviceAsync()).SubscriptionUrl;
            if (url == null)
            {
                return;
            }
            var current = await YakPay.SubscriptionUrlAsync();
            // If the account URL differs from the current one, ignoring trailing slashes, every
            // service subscription is deleted and the new URL is added. Otherwise a refresh and
            // offer load happen only when forceUpdate is set.
            if (current == null || current.TrimEnd('/') != url.TrimEnd('/'))
            {
                var subs = await AppManager.Instance.SubItems() ?? [];
                // ToList takes a snapshot so that deleting items does not change the sequence
                // being looped over.
                foreach (var sub in subs.Where(s => YakPay.IsYakSub(s.Url)).ToList())
                {
                    await ConfigHandler.DeleteSubItem(_config, sub.Id);
                }
                await AddSubscriptionAsync(url);
            }
            else if (forceUpdate)
            {
                StatusBarViewModel.Instance.SubscriptionsUpdateRequested.Publish(false);
                await LoadOfferAsync();
            }
        }
        catch (Exception ex)
        {
            // Sync failures are only logged; the caller is never interrupted.
            Logging.SaveLog("YakView sync", ex);
        }
    }

    /// После возврата с оплаты — сверяемся с сервером (в т.ч. после перезапуска приложения).
    private async Task CheckPendingPaymentAsync()
    {
        var paymentId = YakSettings.Instance.Pending();
        if (paymentId == null)
        {
            return;
        }
        try
        {
            // Any state other than renewed or canceled keeps the pending id, so a later call
            // checks the payment again.
            var s = await YakPay.CheckStatusAsync(YakSettings.Instance.PendingCaller(), paymentId);
            if (s.State == "renewed")
            {
                YakSettings.Instance.ClearPending();
                // An expiry that is missing or cannot be parsed leaves the suffix empty; otherwise
                // it is shown in dd.MM.yyyy form.
                var exp = s.ExpireAt != null && DateTime.TryParse(s.ExpireAt, out var dt) ? $" до {dt:dd.MM.yyyy}" : "";
                // When a device limit is returned, its message replaces the expiry text.
                var tail = s.DeviceLimit != null ? $"Готово: устройств в подписке — {s.DeviceLimit.Value}. Спасибо!" : "Подписка оплачена" + exp + ". Спасибо!";
                ShowInfo(tail);
                // ключ подписки мог смениться (перевыпуск ключей) — подхватываем его, затем
                // подписку обновляем сразу, а не ждём автообновления.
                if (s.SubscriptionUrl != null && _subUrl == null)
                {
                    await AddSubscriptionAsync(s.SubscriptionUrl);
                }
                else
                {
                    StatusBarViewModel.Instance.SubscriptionsUpdateRequested.Publish(false);
                    await LoadOfferAsync();
                }
                if (_tab == 1)
                {
                    await tabSub.RefreshAsync();
                }
            }
            else if (s.State == "canceled")
            {
                YakSettings.Instance.ClearPending();
                ShowInfo("Оплата отменена.");
            }
        }
        catch (Exception ex)
        {
            Logging.SaveLog("YakView payment status", ex);
        }
    }

    // ------------------------------------------------------------------
    // Уведомления и утилиты
    // ------------------------------------------------------------------

    /// Показать сообщение: строка под кнопками на главном экране и всплывающий тост.
    private void ShowInfo(string text)
    {
        txtHomeInfo.Text = text;
        ShowToast(text);
    }

    private async void ShowToast(string text)
    {
        txtToast.Text = text;
        toast.IsVisible = true;
        toast.ZIndex = 20;
        _toastUntil = DateTime.Now.AddSeconds(3);
        // Each call moves _toastUntil three seconds ahead and then waits 3.1 s. If toast A starts
        // at 0 s and toast B at 2 s, A wakes at 3.1 s, sees a 5 s deadline and leaves B visible; B
        // hides it at 5.1 s.
        await Task.Delay(3100);
        if (DateTime.Now >= _toastUntil)
        {
            toast.IsVisible = false;
        }
    }

    /// <summary>
    /// Delegates to YakUi.Plural with the same arguments.
    /// </summary>
    public static string Plural(int n, string one, string few, string many) => YakUi.Plural(n, one, few, many);
}
