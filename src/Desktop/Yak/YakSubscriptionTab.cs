/*
 * A subscription tab that throws away and rebuilds its whole content on every refresh.
 * RefreshAsync collects the subscription link, locally parsed usage info and a server count. If a
 * session exists it then loads the offer and profile, otherwise the public data for the link, and
 * hands everything to Render. Render clears the panel and stacks cards chosen by two things:
 * whether the user is signed in and whether a link exists. Renew, sign-in and sign-out buttons
 * only raise events for the host to handle. Device listing, unlinking, Telegram linking and the QR
 * dialog call the service directly and trigger a refresh themselves.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using ServiceLib.Common;
using ServiceLib.Manager;
using ServiceLib.Models.Dto;
using ServiceLib.Yak;
using v2rayN.Desktop.Common;

namespace v2rayN.Desktop.Yak;

/// <summary>Вкладка «Моя подписка»: статус, трафик, партнёрка и вход в аккаунт EvvoNo по почте.</summary>
public class YakSubscriptionTab : UserControl
{
    /// <summary>
    /// The only container for cards. Render clears it first, so no control or handler survives a
    /// refresh.
    /// </summary>
    private readonly StackPanel _stack;
    /// <summary>
    /// True while RefreshAsync runs. A refresh requested meanwhile, for example by an unlink or a
    /// password save, is dropped rather than queued.
    /// </summary>
    private bool _loading;

    /// <summary>
    /// Raised by the renew or upgrade button on the status card; the tab does no payment work
    /// itself.
    /// </summary>
    public event Action? RenewRequested;
    /// <summary>
    /// Raised by the add-devices button, which exists only for paid non-trial offers with fewer
    /// than ten devices.
    /// </summary>
    public event Action? AddDevicesRequested;
    /// <summary>
    /// Raised by the sign-in buttons on both the empty state and the link-only card.
    /// </summary>
    public event Action? SignInRequested;
    /// <summary>
    /// Raised by the sign-out button; clearing the session and refreshing is left to the
    /// subscriber.
    /// </summary>
    public event Action? SignOutRequested;
    /// <summary>
    /// Raised only after a Telegram link attempt, fifteen seconds after the bot page is opened.
    /// </summary>
    public event Action? SubscriptionChanged;

    public YakSubscriptionTab()
    {
        _stack = new StackPanel { Margin = new Thickness(16), Spacing = 12, MaxWidth = 560 };
        Content = new ScrollViewer { Content = _stack, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto };
        // First paint, before any data arrives. Without a session it shows the sign-in prompt.
        // With one it shows the status and account cards filled with dashes until RefreshAsync is
        // called.
        Render(null, null, null, null, 0, null, YakPay.HasSession);
    }

    /// <summary>
    /// Null while the control is not attached to a visual tree, so copying and dialogs silently do
    /// nothing then.
    /// </summary>
    private TopLevel? Top => TopLevel.GetTopLevel(this);

    private async Task Copy(string text)
    {
        // The clipboard is written only when the top level is a Window; in any other host the copy
        // is skipped without notice.
        if (Top is Window w)
        {
            await AvaUtils.SetClipboardData(w, text);
        }
    }

    public async Task RefreshAsync()
    {
        // Returns at once instead of awaiting the running refresh, so callers cannot rely on fresh
        // data afterwards.
        if (_loading)
        {
            return;
        }
        _loading = true;
        try
        {
            var subUrl = await YakPay.SubscriptionUrlAsync();
            var info = YakSub.LoadUserInfo(subUrl);
            var profiles = await AppManager.Instance.ProfileModels("", "");
            // A null profile list counts as zero. Separators, and entries whose remark name is the
            // automatic choice, are not counted as servers.
            var servers = (profiles ?? new()).Count(m => !YakSub.IsSeparator(m) && !YakFlags.IsAuto(YakFlags.Split(m.Remarks).Name));

            var signedIn = YakPay.HasSession;
            YakPay.Offer? offer = null;
            YakPay.Profile? profile = null;
            YakPay.SubPublic? pub = null;
            // The offer and profile load independently. A failure in either is logged and leaves
            // that value null, so the tab still renders with partial data.
            if (signedIn)
            {
                try { offer = await YakPay.LoadOfferAsync(await YakPay.CallerAsync()); }
                catch (Exception ex) { Logging.SaveLog("YakSub offer", ex); }
                try { profile = await YakPay.ProfileAsync(); }
                catch (Exception ex) { Logging.SaveLog("YakSub profile", ex); }
            }
            else if (subUrl is not null)
            {
                // Public data is fetched only without a session and only when a link exists; the
                // signed-in path never fills it.
                try { pub = await YakPay.SubPublicAsync(subUrl); }
                catch (Exception ex) { Logging.SaveLog("YakSub public", ex); }
            }

            // Runs even when every network call failed. Exceptions from SubscriptionUrlAsync or
            // ProfileModels are not caught here and skip rendering.
            Render(subUrl, info, offer, profile, servers, pub, signedIn);
        }
        finally
        {
            // Cleared in finally so a thrown exception does not lock out every later refresh.
            _loading = false;
        }
    }

    /// <summary>
    /// Card order is the title, status, connection (needs a link), devices (needs a link and a
    /// session), partner (needs a profile), and finally the account or link-only card.
    /// </summary>
    private void Render(string? subUrl, YakSub.UserInfo? info, YakPay.Offer? offer, YakPay.Profile? profile, int servers, YakPay.SubPublic? pub, bool signedIn)
    {
        _stack.Children.Clear();
        var title = YakUi.Title("Моя подписка");
        title.Margin = new Thickness(4, 4, 0, 0);
        _stack.Children.Add(title);

        // The bare sign-in prompt appears only when there is neither a session nor a link; every
        // other combination gets the full card set.
        if (!signedIn && subUrl is null)
        {
            var empty = new StackPanel { Spacing = 16 };
            empty.Children.Add(YakUi.Muted("Войдите по почте — здесь появятся ваша подписка, устройства и партнёрская программа.", 14));
            empty.Children.Add(YakUi.Big("Войти", () => SignInRequested?.Invoke()));
            _stack.Children.Add(YakUi.Block("Вы не вошли в аккаунт", empty));
            return;
        }

        _stack.Children.Add(StatusCard(offer, info, pub));
        if (subUrl is not null)
        {
            _stack.Children.Add(ConnectionCard(subUrl, info, servers));
            if (signedIn)
            {
                _stack.Children.Add(DevicesCard(offer));
            }
        }
        if (profile is not null)
        {
            _stack.Children.Add(PartnerCard(profile));
        }
        // A session always gets the account card, even with a null profile, in which case it shows
        // dashes and no password button.
        _stack.Children.Add(signedIn ? AccountCard(profile) : LinkOnlyCard(pub));
    }

    /// <summary>
    /// Expiry comes from the offer, then the public data, then the local info. Remaining time is
    /// turned into a badge, a big number, a summary line, an optional traffic bar, a period
    /// progress bar and an action button.
    /// </summary>
    private Control StatusCard(YakPay.Offer? offer, YakSub.UserInfo? info, YakPay.SubPublic? pub)
    {
        DateTime? expire = null;
        // The string comes from the offer when it is non-null, even if unparsable, in which case
        // the public value is not tried. A null string fails TryParse and falls through to the
        // local info.
        if (DateTime.TryParse(offer?.ExpireAt ?? pub?.ExpireAt, null,
                System.Globalization.DateTimeStyles.AdjustToUniversal, out var parsed))
        {
            expire = parsed;
        }
        // The locally parsed expiry is used only when no server date was parsed.
        expire ??= info?.ExpireAt;

        var left = expire is null ? (TimeSpan?)null : expire.Value - DateTime.UtcNow;
        // More than 3650 days left is treated as a perpetual subscription and shown as infinity.
        var never = left is not null && left.Value.TotalDays > 365 * 10;
        var expired = left is not null && left.Value <= TimeSpan.Zero;
        // Two minutes are subtracted before rounding up, so a date only just past a day boundary
        // does not gain an extra day. Example: 2 days and 1 minute left gives ceiling(1.9993) = 2,
        // not 3; anything at or below two minutes gives 0.
        int? days = left is null ? null : Math.Max(0, (int)Math.Ceiling((left.Value - TimeSpan.FromMinutes(2)).TotalDays));
        var free = offer?.Free == true || pub?.Free == true;

        var body = new StackPanel();
        (string badge, string color) = (free, expire, expired, never) switch
        {
            (true, _, _, _) => ("Little Yak", "YakAmberBrush"),
            (false, null, _, _) => ("Нет подписки", "YakDustBrush"),
            (false, _, true, _) => ("Истекла", "YakBadBrush"),
            _ => ("Активна", "YakOkBrush"),
        };
        // The badge is picked by priority: free tier first, then no known expiry, then expired,
        // otherwise active, which includes perpetual subscriptions.
        body.Children.Add(YakUi.Badge(badge, color, "YakBrownBrush"));

        // Expired subscriptions show "0" with the matching plural form rather than a negative
        // count; an unknown expiry shows a dash.
        var big = free ? "Бесплатно"
            : never ? "∞"
            : days is null ? "—" : $"{(expired ? 0 : days)} {YakUi.Plural(expired ? 0 : days!.Value, "день", "дня", "дней")}";
        var bigText = YakUi.Text(big, 34, FontWeight.ExtraBold, "YakCreamBrush", font: YakUi.Head);
        bigText.Margin = new Thickness(0, 16, 0, 0);
        body.Children.Add(bigText);

        var rows = new List<string>();
        if (free)
        {
            rows.Add("1 ГБ в день · 1 устройство · случайный сервер");
        }
        else if (expire is not null)
        {
            // The date is converted from UTC to local time only for display. A perpetual
            // subscription shows its own wording instead of a far-future date.
            rows.Add(never ? "бессрочно" : expired ? $"закончилась {expire.Value.ToLocalTime():dd.MM.yyyy}" : $"до {expire.Value.ToLocalTime():dd.MM.yyyy}");
        }
        if (!free)
        {
            // The device limit is taken from the offer first and falls back to the public data; no
            // limit from either means no device row.
            var devices = offer?.DeviceLimit ?? pub?.DeviceLimit;
            if (devices is not null)
            {
                rows.Add($"{devices} {YakUi.Plural(devices.Value, "устройство", "устройства", "устройств")}");
            }
        }
        if (offer is not null && !free)
        {
            // A null tariff name becomes an empty string, which the filter below removes so no
            // stray separator appears.
            rows.Add(offer.IsTrial ? "Пробный период" : offer.CurrentTariff ?? "");
        }
        rows = rows.Where(s => !string.IsNullOrWhiteSpace(s)).ToList();
        if (rows.Count > 0)
        {
            var summary = YakUi.Muted(string.Join(" · ", rows), 14);
            summary.Margin = new Thickness(0, 4, 0, 0);
            body.Children.Add(summary);
        }

        if (free && info is not null)
        {
            // A total of zero or less is treated as unlimited, which also keeps the fraction below
            // from dividing by zero. Example: 512 MB used of 1 GB gives a half-full bar and 512 MB
            // remaining.
            var unlimited = info.Unlimited || info.Total <= 0;
            var traffic = YakUi.TrafficBar(YakSub.FormatBytes(info.Used) + " / " + (unlimited ? "∞" : YakSub.FormatBytes(info.Total)),
                unlimited ? 1 : (double)info.Used / info.Total, unlimited,
                unlimited ? "Без ограничения трафика"
                    : info.Used >= info.Total ? "Лимит на сегодня исчерпан · сброс в 03:00 по Москве"
                    : $"Осталось {YakSub.FormatBytes(info.Total - info.Used)} на сегодня · сброс в 03:00 по Москве");
            traffic.Margin = new Thickness(0, 16, 0, 0);
            body.Children.Add(traffic);
        }

        // The period bar is shown only for paid subscriptions with a finite, unexpired date.
        if (!free && !expired && !never && days is not null)
        {
            // The bar assumes a 3-day period for trials and 30 days otherwise. Example: 15 days
            // left on a paid plan gives 0.5.
            var total = offer?.IsTrial == true ? 3.0 : 30.0;
            // The lower bound of 0.04 keeps a sliver visible on the last day. A remainder longer
            // than the assumed period, say 45 of 30 days, is capped at a full bar.
            var fraction = Math.Clamp(days.Value / total, 0.04, 1);
            // Star widths are formatted with the invariant culture so the decimal separator is
            // always a dot, e.g. "0.5*,0.5*"; a comma would break the column definition string.
            var bar = new Grid { Height = 8, Margin = new Thickness(0, 14, 0, 0), ColumnDefinitions = new ColumnDefinitions($"{fraction.ToString(System.Globalization.CultureInfo.InvariantCulture)}*,{(1 - fraction).ToString(System.Globalization.CultureInfo.InvariantCulture)}*") };
            // The track spans both columns; the amber fill added next sits only in the first
            // column, so its width is the fraction.
            var track = YakUi.Dyn(new Border { CornerRadius = new CornerRadius(4) }, Border.BackgroundProperty, "YakBrownBrush");
            Grid.SetColumnSpan(track, 2);
            bar.Children.Add(track);
            bar.Children.Add(YakUi.Dyn(new Border { CornerRadius = new CornerRadius(4) }, Border.BackgroundProperty, "YakAmberBrush"));
            body.Children.Add(bar);
        }

        // The label depends on state: free tier offers an upgrade, expired or missing expiry
        // offers resumption, otherwise renewal. All of them raise the same event.
        var action = YakUi.Big(free ? "Снять ограничения" : expired || expire is null ? "Возобновить" : "Продлить", () => RenewRequested?.Invoke());
        action.Margin = new Thickness(0, 18, 0, 0);
        body.Children.Add(action);
        if (free)
        {
            var hint = YakUi.Muted("Безлимитный трафик, обход для мобильного интернета и до 10 устройств — в платных тарифах, от 299 ₽ в месяц.", 13);
            hint.Margin = new Thickness(0, 14, 0, 0);
            body.Children.Add(hint);
        }
        return YakUi.Card(body, new Thickness(20));
    }

    /// <summary>
    /// Shows the subscription link with copy, QR and share actions, plus traffic and server-count
    /// stats. Servers come from the count made in RefreshAsync.
    /// </summary>
    private Control ConnectionCard(string subUrl, YakSub.UserInfo? info, int servers)
    {
        var body = new StackPanel();
        body.Children.Add(YakUi.Muted("Ссылка подписки: добавьте её в другое приложение или поделитесь с семьёй (в пределах лимита устройств)."));
        var linkBox = YakUi.LinkBox(subUrl, Copy);
        linkBox.Margin = new Thickness(0, 10, 0, 0);
        body.Children.Add(linkBox);

        // The QR dialog needs a Window owner and does nothing otherwise.
        var qr = YakUi.Ghost("QR-код", "qr", async () => await ShowQrAsync(subUrl), true, height: 38);
        var share = YakUi.Ghost("Поделиться", "share", async () =>
        {
            await Copy(subUrl);
            YakUi.Toast("Ссылка подписки скопирована — отправьте её в любом мессенджере.");
        }, true, height: 38);
        var row = YakUi.Pair(qr, share);
        row.Margin = new Thickness(0, 10, 0, 0);
        body.Children.Add(row);

        // Missing info or an unlimited flag shows infinity. A zero total without the flag is shown
        // as formatted bytes, unlike the status card.
        var grid = YakUi.Columns(10,
            YakUi.Stat(info is null || info.Unlimited ? "∞" : YakSub.FormatBytes(info.Total), "Трафик"),
            YakUi.Stat(servers.ToString(), "Серверов"));
        grid.Margin = new Thickness(0, 14, 0, 0);
        body.Children.Add(grid);
        return YakUi.Block("Подключение", body);
    }

    /// <summary>
    /// Builds and shows a modal dialog; the returned task completes when the user closes it.
    /// </summary>
    private async Task ShowQrAsync(string url)
    {
        if (Top is not Window owner)
        {
            return;
        }

        var panel = new StackPanel { Margin = new Thickness(22), Spacing = 12 };
        panel.Children.Add(YakUi.Text("QR-код подписки", 18, FontWeight.Bold, "YakCreamBrush", wrap: true, font: YakUi.Head));
        try
        {
            // A null result or a thrown error leaves the dialog without an image; the error is
            // logged and the text and button still appear.
            var png = QRCodeUtils.GenQRCode(url);
            if (png is not null)
            {
                using var stream = new MemoryStream(png);
                // A white padded frame keeps the code on a light background whatever theme brushes
                // are active.
                var frame = new Border { Background = Brushes.White, CornerRadius = new CornerRadius(12), Padding = new Thickness(10), HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center };
                frame.Child = new Image { Source = new Bitmap(stream), Width = 230, Height = 230 };
                panel.Children.Add(frame);
            }
        }
        catch (Exception ex)
        {
            Logging.SaveLog("Yak QR", ex);
        }
        panel.Children.Add(YakUi.Muted("Отсканируйте в приложении на другом устройстве, например в Happ. Подпиской можно поделиться с семьёй в пределах лимита устройств."));

        var win = new Window
        {
            Width = 340,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ShowInTaskbar = false,
            CanResize = false,
            Title = "QR-код подписки",
        };
        // The class lets the application's style rules apply to this window.
        win.Classes.Add("yak");
        var done = YakUi.Big("Понятно", () => win.Close(), 44);
        panel.Children.Add(done);
        win.Content = panel;
        await win.ShowDialog(owner);
    }

    /// <summary>
    /// Returns the card at once with a placeholder count in its header; the list and the count are
    /// filled when the background load finishes.
    /// </summary>
    private Control DevicesCard(YakPay.Offer? offer)
    {
        var inner = new StackPanel();
        inner.Children.Add(YakUi.Muted("Отвяжите устройство, чтобы подключить вместо него другое."));
        var list = new StackPanel();
        inner.Children.Add(list);
        var card = YakUi.Block("Устройства", inner, $"… из {offer?.DeviceLimit ?? 0}");
        // Fire-and-forget: LoadDevicesAsync catches its own errors, so the discarded task never
        // surfaces an exception.
        _ = LoadDevicesAsync(list, card, offer);

        // A missing device limit counts as 1, so a paid non-trial offer with an expiry but no
        // stated limit still offers adding devices.
        if (offer is not null && !offer.IsTrial && offer.ExpireAt is not null && (offer.DeviceLimit ?? 1) < 10)
        {
            var add = YakUi.Ghost("Добавить устройства", "smartphone", () => AddDevicesRequested?.Invoke(), true, height: 38);
            add.Margin = new Thickness(0, 10, 0, 0);
            inner.Children.Add(add);
        }
        return card;
    }

    private async Task LoadDevicesAsync(StackPanel list, Border block, YakPay.Offer? offer)
    {
        try
        {
            var devices = await YakPay.DevicesAsync();
            // Reaches into the card's layout (border, stack, header dock, first text block) to
            // replace the placeholder. If that shape differs, the header keeps its placeholder.
            if (block.Child is StackPanel root && root.Children.FirstOrDefault() is DockPanel header && header.Children.FirstOrDefault() is TextBlock countLabel)
            {
                // Without a known limit both numbers show the device count, e.g. "3 из 3".
                countLabel.Text = $"{devices.Count} из {offer?.DeviceLimit ?? devices.Count}";
            }
            list.Children.Clear();
            for (var i = 0; i < devices.Count; i++)
            {
                var device = devices[i];
                if (i > 0)
                {
                    // Thin separators go only between rows, never before the first.
                    list.Children.Add(YakUi.Dyn(new Border { Height = 1 }, Border.BackgroundProperty, "YakLineBrush"));
                }
                var row = new DockPanel { Margin = new Thickness(0, 10) };
                var remove = YakUi.Ghost("Отвязать", null, null, false, height: 38);
                // Each handler captures its own device and button, so unlinking acts on the row
                // that was clicked.
                remove.Click += async (_, _) => await UnlinkAsync(device, remove);
                remove.Margin = new Thickness(8, 0, 0, 0);
                DockPanel.SetDock(remove, Dock.Right);
                row.Children.Add(remove);
                // A platform naming Windows, macOS or Linux gets a monitor icon; anything else,
                // including a null platform, gets a phone icon.
                var isPc = (device.Platform ?? "").Contains("windows", StringComparison.OrdinalIgnoreCase)
                    || (device.Platform ?? "").Contains("mac", StringComparison.OrdinalIgnoreCase)
                    || (device.Platform ?? "").Contains("linux", StringComparison.OrdinalIgnoreCase);
                var tile = YakUi.IconTile(isPc ? "monitor" : "smartphone");
                DockPanel.SetDock(tile, Dock.Left);
                row.Children.Add(tile);
                var text = new StackPanel { Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
                // The row matching this machine's hardware id is marked as the current device.
                text.Children.Add(YakUi.Text((device.Model ?? device.Platform ?? "—") + (device.Hwid == YakIdentity.Hwid ? " (это устройство)" : ""), 14, FontWeight.Bold));
                if (device.Platform is not null)
                {
                    text.Children.Add(YakUi.Muted(device.Platform, 12));
                }
                row.Children.Add(text);
                list.Children.Add(row);
            }
        }
        catch (Exception ex)
        {
            Logging.SaveLog("Yak devices", ex);
            // The message is appended after whatever rows were already added before the failure.
            list.Children.Add(YakUi.Muted("Не удалось загрузить список устройств."));
        }
    }

    /// <summary>
    /// Asks for confirmation, then unlinks. Success rebuilds the tab through RefreshAsync; failure
    /// logs, notifies and re-enables the button.
    /// </summary>
    private async Task UnlinkAsync(YakPay.Device d, Button button)
    {
        if (Top is not Window w
            || !await YakDialog.AskAsync(w, $"Отвязать устройство «{d.Model ?? d.Platform ?? "—"}»? На нём VPN перестанет работать, а место освободится для другого устройства.", "Отвязать устройство?", "Отвязать", "Отмена"))
        {
            return;
        }
        // Disabled during the call so repeated clicks cannot send duplicate requests.
        button.IsEnabled = false;
        try
        {
            await YakPay.UnlinkDeviceAsync(d.Hwid);
            YakUi.Toast("Устройство отвязано.");
            await RefreshAsync();
        }
        catch (Exception ex)
        {
            Logging.SaveLog("Yak unlink device", ex);
            YakUi.Toast("Не получилось отвязать устройство. Попробуйте ещё раз.");
            button.IsEnabled = true;
        }
    }

    /// <summary>
    /// Shows referral percentages, counts and balances, the referral link, sharing, and a link to
    /// the withdrawal page in the browser.
    /// </summary>
    private Control PartnerCard(YakPay.Profile p)
    {
        var body = new StackPanel();
        body.Children.Add(YakUi.Muted("Приглашайте друзей и получайте процент с каждой их оплаты на баланс."));

        var levels = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
        for (var i = 0; i < p.ReferralLevels.Count; i++)
        {
            // A single level shows just its percent; several levels get numbered labels, e.g. [10,
            // 5] becomes "1 ур. · 10%" and "2 ур. · 5%".
            var chip = new Border { CornerRadius = new CornerRadius(14), Padding = new Thickness(10, 5), Margin = new Thickness(0, 0, 6, 6), Child = YakUi.Text(p.ReferralLevels.Count == 1 ? $"{p.ReferralLevels[i]}%" : $"{i + 1} ур. · {p.ReferralLevels[i]}%", 13, FontWeight.Bold, "YakAmberBrush") };
            levels.Children.Add(YakUi.Dyn(chip, Border.BackgroundProperty, "YakSelectedBrush"));
        }
        body.Children.Add(levels);

        var stats = YakUi.Columns(10, YakUi.Stat(p.Invited.ToString(), "приглашено"), YakUi.Stat($"{p.EarnedRub} ₽", "заработано"), YakUi.Stat($"{p.BalanceRub} ₽", "баланс"));
        stats.Margin = new Thickness(0, 6, 0, 0);
        body.Children.Add(stats);

        var linkBox = YakUi.LinkBox(p.ReferralLink, Copy);
        linkBox.Margin = new Thickness(0, 12, 0, 0);
        body.Children.Add(linkBox);

        var share = YakUi.Ghost("Поделиться", "share", async () =>
        {
            await Copy(p.ReferralLink);
            YakUi.Toast("Партнёрская ссылка скопирована — отправьте её друзьям.");
        }, true, height: 38);
        share.Margin = new Thickness(0, 10, 0, 0);
        body.Children.Add(share);

        var withdraw = YakUi.Ghost("Вывести деньги", "download", () => ProcUtils.ProcessStart("https://app.service.example/#partner", ""), true, height: 38);
        withdraw.Margin = new Thickness(0, 10, 0, 0);
        body.Children.Add(withdraw);
        return YakUi.Block("Партнёрская программа", body);
    }

    /// <summary>
    /// A null profile shows dashes for email and account number and leaves out the password button.
    /// </summary>
    private Control AccountCard(YakPay.Profile? p)
    {
        var body = new StackPanel();
        var nameTile = new StackPanel();
        nameTile.Children.Add(YakUi.Muted("Ваш Yak ID (почта)"));
        nameTile.Children.Add(YakUi.Text(p?.Email ?? "—", 17, FontWeight.Bold, "YakCreamBrush", wrap: true));
        var accountNumber = YakUi.Muted($"Номер аккаунта: {p?.YakIdDisplay ?? "—"} · назовите его поддержке, если понадобится помощь", 12);
        accountNumber.Margin = new Thickness(0, 6, 0, 0);
        nameTile.Children.Add(accountNumber);
        body.Children.Add(YakUi.Tile(nameTile));

        if (p is not null)
        {
            if (!p.HasPassword)
            {
                var noPassword = YakUi.Muted("Пароль не задан — задайте его, чтобы входить по почте и паролю.");
                noPassword.Margin = new Thickness(0, 10, 0, 0);
                body.Children.Add(noPassword);
            }
            // The same button sets or changes the password depending on HasPassword, which it
            // passes to the dialog.
            var pass = YakUi.Ghost(p.HasPassword ? "Сменить пароль" : "Задать пароль", null, async () =>
            {
                if (Top is not Window owner)
                {
                    return;
                }
                var win = new YakPasswordWindow(p.HasPassword);
                await win.ShowDialog(owner);
                // The tab refreshes only when the dialog reports a save, so the button label and
                // hint update.
                if (win.Saved)
                {
                    YakUi.Toast("Пароль сохранён.");
                    await RefreshAsync();
                }
            }, false, height: 38);
            pass.Margin = new Thickness(0, 10, 0, 0);
            body.Children.Add(pass);
        }

        var telegram = TelegramRow(p);
        telegram.Margin = new Thickness(0, 12, 0, 0);
        body.Children.Add(telegram);

        var support = YakUi.Ghost("Поддержка", "support", () => ProcUtils.ProcessStart("https://t.me/example_support", ""), false, height: 38);
        support.Margin = new Thickness(0, 12, 0, 0);
        body.Children.Add(support);

        var signOut = YakUi.Ghost("Выйти из аккаунта", null, () => SignOutRequested?.Invoke(), false, height: 38);
        signOut.Margin = new Thickness(0, 8, 0, 0);
        body.Children.Add(signOut);
        return YakUi.Block("Аккаунт", body);
    }

    /// <summary>Строка «Telegram» в карточке «Аккаунт»: привязан — показать аккаунт, нет — кнопка «Привязать» (открывает бота).</summary>
    private Control TelegramRow(YakPay.Profile? p)
    {
        var row = new DockPanel();
        var icon = YakUi.IconTile("telegram");
        DockPanel.SetDock(icon, Dock.Left);
        row.Children.Add(icon);
        var name = p?.TelegramName;
        // The link button appears only when the profile is known and has no Telegram name. With a
        // null profile, only the prompt text is shown.
        if (p is not null && name is null)
        {
            var link = YakUi.Ghost("Привязать", null, null, false, height: 38);
            link.Margin = new Thickness(8, 0, 0, 0);
            link.Click += async (_, _) =>
            {
                // Stays disabled after success; the refresh that follows rebuilds the row anyway.
                link.IsEnabled = false;
                try
                {
                    // The bot link is requested from the service first; a failure there is caught
                    // below and re-enables the button.
                    ProcUtils.ProcessStart(await YakPay.LinkTelegramUrlAsync(), "");
                    YakUi.Toast("Подтвердите привязку в боте и вернитесь в приложение — подписка обновится.");
                    // Waits fifteen seconds for the user to confirm in the bot, then notifies and
                    // refreshes without checking whether linking actually happened.
                    await Task.Delay(15000);
                    SubscriptionChanged?.Invoke();
                    await RefreshAsync();
                }
                catch (Exception ex)
                {
                    Logging.SaveLog("YakSub link telegram", ex);
                    YakUi.Toast("Не удалось связаться с сервером. Попробуйте ещё раз.");
                    link.IsEnabled = true;
                }
            };
            DockPanel.SetDock(link, Dock.Right);
            row.Children.Add(link);
        }
        var text = new StackPanel { Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
        text.Children.Add(YakUi.Text("Telegram", 14, FontWeight.Bold, wrap: true));
        text.Children.Add(YakUi.Muted(name is not null ? "Привязан: " + name : "Привяжите Telegram, чтобы управлять подпиской в боте @example_service_bot", 12));
        row.Children.Add(text);
        return row;
    }

    /// <summary>
    /// Shown to users without a session who added a subscription by link. It offers sign-in and
    /// support, plus the masked email when the public data includes it.
    /// </summary>
    private Control LinkOnlyCard(YakPay.SubPublic? pub)
    {
        var body = new StackPanel();
        var email = pub?.EmailMasked;
        if (email is not null)
        {
            var box = new StackPanel();
            box.Children.Add(YakUi.Muted("Подписка оформлена на почту"));
            box.Children.Add(YakUi.Text(email, 17, FontWeight.Bold, "YakCreamBrush", wrap: true));
            var emailTile = YakUi.Tile(box);
            emailTile.Margin = new Thickness(0, 0, 0, 12);
            body.Children.Add(emailTile);
        }
        body.Children.Add(YakUi.Muted("Подписка добавлена по ссылке — VPN уже работает. Войдите по почте, на которую она оформлена, чтобы продлевать её, видеть и отвязывать устройства, привязать Telegram и пользоваться партнёрской программой.", 14));
        var signIn = YakUi.Big("Войти по почте", () => SignInRequested?.Invoke());
        signIn.Margin = new Thickness(0, 14, 0, 0);
        body.Children.Add(signIn);
        var support = YakUi.Ghost("Поддержка", "support", () => ProcUtils.ProcessStart("https://t.me/example_support", ""), false, height: 38);
        support.Margin = new Thickness(0, 12, 0, 0);
        body.Children.Add(support);
        return YakUi.Block("Аккаунт", body);
    }
}
