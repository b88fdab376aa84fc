/*
 * Shows a sheet for paying for a subscription term or for more devices, and reports the outcome
 * through Done. On attach, LoadAsync fetches the caller and offer, plus the device offer in
 * add-devices mode, and picks default selections. Render rebuilds the whole scrolling body and the
 * pinned footer from the private fields. Every tile, tab, stepper and provider click changes those
 * fields and calls Render again. PayAsync creates the payment through YakPay, opens the returned
 * pay link in a browser when the payment was not applied at once, and raises Done.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using ServiceLib.Common;
using ServiceLib.Yak;

namespace v2rayN.Desktop.Yak;

/// <summary>
/// Шит продления подписки и докупки устройств: карточки тарифов, способы оплаты
/// и крупная кнопка «Оплатить».
/// </summary>
public class YakRenewSheet : UserControl
{
    /// <summary>
    /// Raised once a payment has been created: true if it was applied at once, false if the user
    /// was sent to a pay link.
    /// </summary>
    public event Action<bool>? Done;

    /// <summary>
    /// Fixed per instance: chooses between the device-offer flow and the tariff flow in LoadAsync,
    /// Render and PayAsync.
    /// </summary>
    private readonly bool _addDevices;
    /// <summary>
    /// Rebuilt on every Render, so nothing keeps a reference to the old children.
    /// </summary>
    private readonly StackPanel _body = new() { Margin = new(20, 0, 20, 4) };
    private readonly StackPanel _footer = new() { Margin = new(20, 12, 20, 20) };
    /// <summary>
    /// Required by PayAsync; it stays null if loading failed, and paying then does nothing.
    /// </summary>
    private YakPay.Caller? _caller;
    private YakPay.Offer? _offer;
    private YakPay.DevicesOffer? _devicesOffer;
    private int _devicesTotal;            // выбранное итоговое число устройств
    private int _selectedTariffId = -1;   // id выбранного тарифа
    private int? _devices;                // число устройств для тарифов с configurable
    private string? _provider;
    /// <summary>
    /// Set while a payment is being created; click handlers return early and stepper buttons are
    /// disabled, so the selection cannot change mid-request.
    /// </summary>
    private bool _paying;
    /// <summary>
    /// Shown in the footer, or in the body when loading failed; tile and tab clicks clear it.
    /// </summary>
    private string? _error;
    private bool _freeTab;                // таб «Little» (бесплатный) выбран в строке планов

    /// <summary>
    /// Display titles for provider codes; a code missing here is shown as the raw code in
    /// ProviderRow.
    /// </summary>
    private static readonly Dictionary<string, string> ProviderTitles = new()
    {
        ["yookassa"] = "Карта / СБП",
        ["stars"] = "Telegram Stars",
        ["cryptobot"] = "CryptoBot",
        ["heleket"] = "Криптовалюта",
        ["balance"] = "С баланса",
        ["payhot_sbp"] = "СБП",
        ["payhot_card"] = "Банковская карта",
        ["payhot_crypto"] = "USDT (TRON)",
    };

    public YakRenewSheet(bool addDevices = false)
    {
        // Only the progress bar is shown until LoadAsync finishes and calls Render.
        _addDevices = addDevices;
        var root = new DockPanel();
        var footer = new Border
        {
            Child = _footer,
            BorderThickness = new(0, 1, 0, 0),
        };
        YakUi.Dyn(footer, Border.BorderBrushProperty, "YakLineBrush");
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);
        // Прокручивается только содержимое; подвал с оплатой закреплён снизу.
        root.Children.Add(new ScrollViewer { Content = _body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Content = root;
        _body.Children.Add(new ProgressBar
        {
            IsIndeterminate = true,
            Width = 160,
            Margin = new(0, 30),
        });
        // The handler runs on every attach, so a sheet that is detached and attached again fetches
        // the offer again.
        AttachedToVisualTree += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        try
        {
            // The caller is fetched first because the offer request depends on it.
            _caller = await YakPay.CallerAsync();
            _offer = await YakPay.LoadOfferAsync(_caller);
            if (_addDevices)
            {
                _devicesOffer = await YakPay.DevicesOfferAsync();
                // Starts at the first option's total; Render's stepper depends on _devicesTotal
                // always matching one of the options, and an empty list gives 0.
                _devicesTotal = _devicesOffer.Options.FirstOrDefault()?.Total ?? 0;
            }
            else if (_offer.Tariffs.Count > 0)
            {
                // Default tariff: the first "big1" code if the current code starts with "big",
                // otherwise "great1"; if that code is missing it falls back to the first 30-day
                // tariff, then to the first tariff.
                var want = _offer.CurrentCode?.StartsWith("big") == true ? "big1" : "great1";
                var t = _offer.Tariffs.FirstOrDefault(t => t.Code == want)
                        ?? _offer.Tariffs.FirstOrDefault(t => t.Days == 30) ?? _offer.Tariffs[0];
                _selectedTariffId = t.Id;
                // Starts the configurable stepper at the current device limit, or at 1 when there
                // is none; Render clamps it against each tariff's options.
                _devices = _offer.DeviceLimit ?? 1;
            }
        }
        catch (Exception e)
        {
            Logging.SaveLog("YakRenew load", e);
            // Render shows only this text when the offer failed to load, and in place of the
            // stepper when the device offer did.
            _error = "Не удалось связаться с сервером Yak VPN. Проверьте интернет и попробуйте ещё раз.";
        }
        // Render runs on both success and failure, which replaces the loading bar.
        Render();
    }

    /// <summary>
    /// The tariff whose Id matches the selection, or null while nothing valid is selected (the
    /// initial -1).
    /// </summary>
    private YakPay.Tariff? Chosen => _offer?.Tariffs.FirstOrDefault(t => t.Id == _selectedTariffId);

    private List<string> Methods(int price)
    {
        // The balance option is added only when the balance covers the price. Render passes
        // int.MaxValue when no price is known, so "balance" is then left out.
        var ms = _offer?.Providers.ToList() ?? new List<string>();
        if ((_offer?.BalanceRub ?? 0) >= price) ms.Add("balance");
        return ms;
    }

    private void Render()
    {
        // Both panels are cleared before anything is returned early, so the free tab, the "no
        // offer" state and the "cannot add devices" state leave an empty footer with no pay
        // button.
        _body.Children.Clear();
        _footer.Children.Clear();
        _body.Children.Add(YakUi.Text(_addDevices ? "Добавить устройства"
                                      : (_offer?.IsNew == true ? "Купить подписку" : "Продлить подписку"),
                                      22, FontWeight.Bold, "YakCreamBrush", true, YakUi.Head));
        // The expiry line is shown only for tariffs and only when ExpireAt parses as a date; other
        // text skips the line silently.
        if (!_addDevices && _offer?.ExpireAt is { } ea && DateTime.TryParse(ea, out var exp))
        {
            var expiry = YakUi.Muted($"Действует до {exp:dd.MM.yyyy}", 14);
            expiry.Margin = new(0, 4, 0, 0);
            _body.Children.Add(expiry);
        }
        var content = new StackPanel { Margin = new(0, 16, 0, 0) };
        _body.Children.Add(content);
        if (_offer == null)
        {
            // With no offer, the body shows the load error, or a loading text while the load is
            // still running.
            content.Children.Add(Error(_error ?? "Загрузка…"));
            return;
        }
        int? price = null, stars = null;
        if (_addDevices)
        {
            // Степпер: ступени — допустимые итоговые числа устройств из предложения.
            if (_devicesOffer is not { Available: true } || _devicesOffer.Options.Count == 0)
            {
                // The load error is shown here only when the device offer itself failed; otherwise
                // the server's reason code picks a message, and unknown or missing reasons get the
                // generic "no active subscription" text.
                content.Children.Add(_devicesOffer == null && _error != null ? Error(_error) : YakUi.Muted(_devicesOffer?.Reason switch
                {
                    "trial" => "На пробном периоде добавить устройства нельзя — купите подписку сразу на нужное число устройств.",
                    "max_devices" => "В подписке уже максимум устройств.",
                    "expires_soon" => "Подписка скоро закончится — продлите её сразу на нужное число устройств.",
                    _ => "Сейчас добавить устройства нельзя: нет активной подписки.",
                }, 14));
                return;
            }
            content.Children.Add(YakUi.Muted(
                $"Доплата только за оставшиеся дни подписки ({_devicesOffer.DaysLeft} дн.) — срок не меняется. Сейчас устройств: {_devicesOffer.Current}.", 14));
            // First never fails here: _devicesTotal starts as the first option's total and the
            // stepper only moves it to another value from the same option list, so it always
            // matches an option.
            var opt = _devicesOffer.Options.First(o => o.Total == _devicesTotal);
            // Stepper steps are the option totals, not unit steps. With totals [3, 5, 8] and 5
            // selected, minus goes to 3 and plus goes to 8; DefaultIfEmpty keeps the value at
            // either end.
            var totals = _devicesOffer.Options.Select(o => o.Total).ToList();
            var row = Stepper("Всего устройств", _devicesTotal,
                canMinus: _devicesTotal > totals.Min(),
                canPlus: _devicesTotal < totals.Max(),
                step: dir =>
                {
                    _devicesTotal = dir < 0 ? totals.Where(x => x < _devicesTotal).DefaultIfEmpty(_devicesTotal).Max()
                                            : totals.Where(x => x > _devicesTotal).DefaultIfEmpty(_devicesTotal).Min();
                    Render();
                });
            row.Margin = new(0, 12, 0, 0);
            content.Children.Add(row);
            // The price and stars come from the selected option and feed the methods list, the
            // pay-button label and the stars provider row.
            price = opt.PriceRub;
            stars = opt.Stars;
        }
        else
        {
            if (_offer.Tariffs.Count == 0)
            {
                content.Children.Add(YakUi.Muted(
                    "Тарифы временно недоступны. Продлить подписку можно в боте @yakvpnbot.", 14));
                return;
            }
            {
                // Falls back to the first tariff for the stepper when the selection is missing or
                // invalid.
                var t = Chosen ?? _offer.Tariffs[0];
                if (t.Configurable)
                {
                    var opts = t.DeviceOptions;
                    // The shown value is clamped to this tariff's options and falls back to their
                    // minimum. Steps move from the clamped value, so a stale _devices from another
                    // tariff does not skew the step.
                    var cur = t.ClampDevices(_devices) ?? opts.Min();
                    content.Children.Add(Stepper("Устройств", cur,
                        canMinus: cur > opts.Min(),
                        canPlus: cur < opts.Max(),
                        step: dir =>
                        {
                            // Same neighbour search as the device-offer stepper: the nearest
                            // smaller or larger allowed count, otherwise unchanged.
                            _devices = dir < 0 ? opts.Where(x => x < cur).DefaultIfEmpty(cur).Max()
                                               : opts.Where(x => x > cur).DefaultIfEmpty(cur).Min();
                            Render();
                        }));
                }
                AddPlans(content, _offer.Tariffs);
                // Бесплатный таб: без цен и оплаты — только описание.
                if (_freeTab)
                    return;
                // Both stay null when no tariff is selected, which disables the pay button and
                // keeps its "choose a tariff" label.
                price = Chosen?.PriceFor(_devices);
                stars = Chosen?.StarsFor(_devices);
            }
        }
        if (_error != null)
        {
            var e = Error(_error);
            e.Margin = new(0, 0, 0, 8);
            _footer.Children.Add(e);
        }
        // The current provider is kept only if it is still offered for this price; otherwise the
        // first method is chosen, or null when none remain.
        var methods = Methods(price ?? int.MaxValue);
        if (_provider == null || !methods.Contains(_provider))
            _provider = methods.FirstOrDefault();
        // Сетка способов по 2 в ряд — только когда есть из чего выбирать
        if (methods.Count > 1)
            for (var i = 0; i < methods.Count; i += 2)
                _footer.Children.Add(YakUi.Columns(6,
                    ProviderRow(methods[i], stars),
                    i + 1 < methods.Count ? ProviderRow(methods[i + 1], stars) : new Panel()));
        if (methods.Count == 0)
            _footer.Children.Add(YakUi.Muted(
                "Онлайн-оплата временно недоступна. Продлить подписку можно в боте @yakvpnbot.", 13));
        // Label priority: "opening" while paying, then the stars amount if stars is the provider
        // and has a price, then the ruble price, otherwise a prompt to choose a tariff.
        _footer.Children.Add(YakUi.Big(_paying ? "Открываем оплату…"
                                       : _provider == "stars" && stars is { } sv ? $"Оплатить {sv} ⭐"
                                       : price is { } pv ? $"Оплатить {pv} ₽" : "Выберите тариф",
                async () => await PayAsync(), 52));
        // The control just added is treated as a Button for enabling. The top gap applies only
        // when the provider grid sits above it.
        _footer.Children.Last().Margin = new(0, methods.Count > 1 ? 10 : 0, 0, 0);
        ((Button)_footer.Children.Last()).IsEnabled = !_paying && _provider != null && price != null;
        var hint = YakUi.Muted(_addDevices
            ? "После оплаты вернитесь в приложение — устройства добавятся автоматически."
            : "После оплаты вернитесь в приложение — подписка продлится автоматически. Подписка, баланс и оплаты общие с сайтом и ботом @yakvpnbot.", 12);
        hint.Margin = new(0, 8, 0, 0);
        _footer.Children.Add(hint);
    }

    // Краткое описание каждого плана: young | great | big.
    private static readonly Dictionary<string, string> PlanLead = new()
    {
        ["young"] = "Безлимитный трафик, все страны и «Авто», до 3 устройств.",
        ["great"] = "Всё из Young Yak, стабильная работа на мобильном интернете, прокси для Telegram, поддержка в первую очередь, до 6 устройств.",
        ["big"] = "Всё из Great Yak, до 10 устройств.",
    };

    /// <summary>
    /// Takes the plan family from the start of the tariff code, so "great3" gives "great", and any
    /// other code gives an empty string.
    /// </summary>
    private static string PlanOf(YakPay.Tariff t)
    {
        var m = System.Text.RegularExpressions.Regex.Match(t.Code, "^(young|great|big)");
        return m.Success ? m.Value : "";
    }

    // Табы планов (первый — бесплатный Little) → заголовок и описание выбранного плана →
    // плитки сроков выбранного плана.
    private void AddPlans(StackPanel content, List<YakPay.Tariff> tariffs)
    {
        // Без кодов планов: плоская сетка тарифов по 2 в ряд.
        var plans = tariffs.Select(PlanOf).Where(p => p.Length > 0).Distinct().ToList();
        // When no tariff code names a known plan, no tabs are drawn, only a grid of all tariffs
        // two per row.
        if (plans.Count == 0)
        {
            for (var i = 0; i < tariffs.Count; i += 2)
            {
                var row = i + 1 < tariffs.Count
                    ? YakUi.Columns(8, TariffTile(tariffs[i]), TariffTile(tariffs[i + 1]))
                    : YakUi.Columns(8, TariffTile(tariffs[i]), new Panel());
                row.Margin = new(0, 10, 0, 0);
                content.Children.Add(row);
            }
            return;
        }
        // The active plan follows the chosen tariff's plan; without a chosen tariff or plan it is
        // the first plan in tariff order.
        var cur = Chosen != null && PlanOf(Chosen).Length > 0 ? PlanOf(Chosen) : plans[0];
        // One extra column for the free tab, which always comes first.
        var tabs = new UniformGrid { Columns = plans.Count + 1, Margin = new(0, 10, 0, 0) };
        // Choosing the free tab keeps _selectedTariffId, so switching back returns to the same
        // term.
        tabs.Children.Add(PlanChip("Little", "Бесплатно", _freeTab, () => { if (!_paying) { _freeTab = true; _error = null; Render(); } }));
        // Подпись таба — цена месячного срока плана.
        foreach (var p in plans)
        {
            // The monthly tariff is found by a 28–31 day term; the tab caption shows its price for
            // the current device count, or nothing when the plan has no such term.
            var monthly = tariffs.FirstOrDefault(t => PlanOf(t) == p && t.Days >= 28 && t.Days <= 31);
            var name = (monthly?.Name ?? p).Replace("⭐ ", "").Replace(" Yak", "");
            tabs.Children.Add(PlanChip((p == "great" ? "⭐ " : "") + name,
                monthly != null ? $"{monthly.PriceFor(_devices)} ₽" : "", !_freeTab && p == cur,
                () => { if (_paying) return; _freeTab = false;
                        // тот же срок, что был выбран; иначе первый тариф плана
                        var days = Chosen?.Days;
                        // Switching plans keeps the term length: a selected 90-day tariff becomes
                        // the new plan's 90-day tariff, or the plan's first tariff if it has none
                        // of that length.
                        _selectedTariffId = (tariffs.FirstOrDefault(t => PlanOf(t) == p && t.Days == days)
                                     ?? tariffs.First(t => PlanOf(t) == p)).Id;
                        _error = null; Render(); }));
        }
        content.Children.Add(tabs);
        // Бесплатный таб: только описание.
        if (_freeTab)
        {
            // In the free tab the tiles and heading are not drawn, and Render returns before the
            // footer, so there is nothing to pay.
            var note = YakUi.Muted(
                "Бесплатный тариф: 1 ГБ в день, один случайный сервер, одно устройство. " +
                "Включается сам, когда подписка заканчивается. Чтобы снять ограничения, выберите другой тариф.",
                14);
            note.Margin = new(0, 12, 0, 0);
            content.Children.Add(note);
            return;
        }
        // Заголовок активного плана и его описание
        var heading = YakUi.Text(
            tariffs.First(t => PlanOf(t) == cur).Name.Replace("⭐ ", ""), 17, FontWeight.SemiBold,
            "YakCreamBrush", false, null);
        heading.Margin = new(2, 14, 0, 2);
        content.Children.Add(heading);
        var lead = YakUi.Muted(PlanLead.GetValueOrDefault(cur, ""), 14);
        lead.Margin = new(2, 0, 0, 4);
        content.Children.Add(lead);
        // Плитки сроков выбранного плана
        var grp = tariffs.Where(t => PlanOf(t) == cur).ToList();
        // База для «−%» на плитке срока: цена месячного срока (или первого в плане).
        var basePrice = (grp.FirstOrDefault(t => t.Days is >= 28 and <= 31) ?? grp[0]).PriceFor(_devices);
        for (var i = 0; i < grp.Count; i += 2)
        {
            var row = i + 1 < grp.Count
                ? YakUi.Columns(8, TermTile(grp[i], basePrice), TermTile(grp[i + 1], basePrice))
                : YakUi.Columns(8, TermTile(grp[i], basePrice), new Panel());
            row.Margin = new(0, 8, 0, 0);
            content.Children.Add(row);
        }
    }

    /// <summary>
    /// A tab chip; when selected it gets a highlighted background and an amber border, the same
    /// styling as the tiles.
    /// </summary>
    private Control PlanChip(string name, string price, bool sel, Action onClick)
    {
        var subtitle = YakUi.Muted(price, 12);
        subtitle.HorizontalAlignment = HorizontalAlignment.Center;
        var card = new Border
        {
            Child = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                Children =
                {
                    YakUi.Text(name, 14, FontWeight.SemiBold, "YakCreamBrush", false, null),
                    subtitle,
                },
            },
            CornerRadius = new(12), Padding = new(6, 9), Margin = new(3, 0),
            BorderThickness = new(sel ? 1.5 : 0),
        };
        YakUi.Dyn(card, Border.BackgroundProperty, sel ? "YakBrownBrush" : "YakCardBrush");
        if (sel) YakUi.Dyn(card, Border.BorderBrushProperty, "YakAmberBrush");
        return YakUi.Clickable(card, onClick);
    }

    // Срок: подпись срока, цена за весь срок, «≈ цена/мес» и экономия −% на сроках от 2 месяцев.
    private Control TermTile(YakPay.Tariff t, int basePrice)
    {
        var sel = t.Id == _selectedTariffId;
        var price = t.PriceFor(_devices);
        // Months are whole 30-day units and never below 1, so 365 days gives 12 and 14 days gives
        // 1.
        var months = Math.Max(1, t.Days / 30);
        // Saving compares the term price with months times the monthly price. For 90 days at 810
        // with base 300: 1 − 810/900 = 0.10, so 10%.
        var saving = months > 1 && basePrice > 0
            ? (int)Math.Round((1 - (double)price / (months * basePrice)) * 100) : 0;
        var priceText = YakUi.Text($"{price} ₽", 22, FontWeight.Bold, "YakCreamBrush", false, YakUi.Head);
        priceText.Margin = new(0, 6, 0, 0);
        var inner = new StackPanel
        {
            Children =
            {
                YakUi.Text(t.Period, 16, FontWeight.Medium, "YakCreamBrush", false, null),
                priceText,
                YakUi.Muted(months > 1 ? $"≈ {price / months} ₽/мес" + (saving >= 5 ? $" · −{saving}%" : "") : " ", 12),
            },
        };
        var card = new Border
        {
            Child = inner,
            CornerRadius = new(12),
            Padding = new(14, 12),
            BorderThickness = new(sel ? 1.5 : 0),
        };
        YakUi.Dyn(card, Border.BackgroundProperty, sel ? "YakBrownBrush" : "YakCardBrush");
        if (sel) YakUi.Dyn(card, Border.BorderBrushProperty, "YakAmberBrush");
        return YakUi.Clickable(card, () =>
        {
            if (_paying)
                return;
            _selectedTariffId = t.Id;
            _error = null;
            Render();
        });
    }

    private static TextBlock Error(string text)
    {
        var t = YakUi.Text(text, 14, FontWeight.Normal, "YakCreamBrush", true, null);
        // Unlike the other text, this colour is read from the application resources once, when the
        // control is created.
        t.Foreground = (IBrush)Application.Current!.FindResource("YakBadBrush")!;
        return t;
    }

    // Степпер: подпись слева, справа круглые −/+ (тема YakSmallGhostButton) вокруг числа.
    private Control Stepper(string label, int value, bool canMinus, bool canPlus, Action<int> step)
    {
        // Each button calls step with −1 or +1. It is disabled when the caller forbids the
        // direction or while a payment is in progress.
        Button roundButton(string text, bool enabled, int dir)
        {
            var button = new Button
            {
                Content = text, Width = 44, Height = 44, Padding = new(0),
                CornerRadius = new(22), FontSize = 20,
                Theme = YakUi.Theme("YakSmallGhostButton"),
                IsEnabled = enabled && !_paying,
            };
            button.Click += (_, _) => step(dir);
            return button;
        }
        // The right-docked stack is added first, so the caption fills the space left over.
        var row = new DockPanel { Margin = new(0, 0, 0, 2) };
        var right = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        right.Children.Add(roundButton("−", canMinus, -1));
        var number = YakUi.Text(value.ToString(), 20, FontWeight.Medium, "YakCreamBrush", false, null);
        number.Width = 52;
        number.TextAlignment = TextAlignment.Center;
        number.VerticalAlignment = VerticalAlignment.Center;
        right.Children.Add(number);
        right.Children.Add(roundButton("+", canPlus, 1));
        DockPanel.SetDock(right, Dock.Right);
        row.Children.Add(right);
        var caption = YakUi.Text(label, 16, FontWeight.Normal, "YakCreamBrush", true, null);
        caption.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(caption);
        return row;
    }

    // Плитка тарифа: срок, название (если есть), цена крупно.
    private Control TariffTile(YakPay.Tariff t)
    {
        var sel = t.Id == _selectedTariffId;
        var inner = new StackPanel();
        inner.Children.Add(YakUi.Text(t.Period, 16, FontWeight.Medium, "YakCreamBrush", false, null));
        // The name line is skipped for empty names, so tiles in the flat grid can differ in
        // height.
        if (t.Name.IsNotEmpty())
            inner.Children.Add(YakUi.Muted(t.Name, 12));
        var priceText = YakUi.Text($"{t.PriceFor(_devices)} ₽", 22, FontWeight.Bold, "YakCreamBrush", false, YakUi.Head);
        priceText.Margin = new(0, 8, 0, 0);
        inner.Children.Add(priceText);
        var card = new Border
        {
            Child = inner,
            CornerRadius = new(12),
            Padding = new(14, 12),
            BorderThickness = new(sel ? 1.5 : 0),
        };
        YakUi.Dyn(card, Border.BackgroundProperty, sel ? "YakBrownBrush" : "YakCardBrush");
        if (sel) YakUi.Dyn(card, Border.BorderBrushProperty, "YakAmberBrush");
        return YakUi.Clickable(card, () =>
        {
            if (_paying)
                return;
            _selectedTariffId = t.Id;
            _error = null;
            Render();
        });
    }

    // Способ оплаты карточкой: название и, для Stars, цена в звёздах справа.
    private Control ProviderRow(string provider, int? stars)
    {
        // The stars amount is shown only on the stars row and only when a stars price is known.
        var sel = provider == _provider;
        var dock = new DockPanel();
        if (provider == "stars" && stars is { } sp)
        {
            var price = YakUi.Muted($"{sp} ⭐", 14);
            price.VerticalAlignment = VerticalAlignment.Center;
            DockPanel.SetDock(price, Dock.Right);
            dock.Children.Add(price);
        }
        dock.Children.Add(YakUi.Text(ProviderTitles.GetValueOrDefault(provider, provider), 15,
            FontWeight.Normal, "YakCreamBrush", true, null));
        var card = new Border
        {
            Child = dock,
            CornerRadius = new(12),
            Padding = new(14, 11),
            Margin = new(0, 0, 0, 6),
            BorderThickness = new(sel ? 1.5 : 0),
        };
        YakUi.Dyn(card, Border.BackgroundProperty, sel ? "YakBrownBrush" : "YakCardBrush");
        if (sel) YakUi.Dyn(card, Border.BorderBrushProperty, "YakAmberBrush");
        // Choosing a provider rebuilds the footer so the selection highlight and the pay-button
        // label follow.
        return YakUi.Clickable(card, () =>
        {
            if (_paying)
                return;
            _provider = provider;
            Render();
        });
    }

    private async Task PayAsync()
    {
        var tariff = Chosen;
        // && binds tighter than ||, so a missing tariff blocks only the tariff flow; a missing
        // caller or provider blocks both.
        if (tariff == null && !_addDevices || _caller == null || _provider == null)
            return;
        _paying = true;
        _error = null;
        // Rendering with _paying set disables the button and changes its label before the request
        // starts.
        Render();
        try
        {
            var created = _addDevices
                ? await YakPay.CreateDevicesPaymentAsync(_caller, _devicesTotal, _provider)
                : await YakPay.CreatePaymentAsync(_caller, tariff!, tariff!.ClampDevices(_devices), _provider);
            // An applied payment (for example from the balance) needs no browser; otherwise the
            // pay link is opened, if there is one.
            if (!created.Applied && created.PayUrl != null)
                ProcUtils.ProcessStart(created.PayUrl, "");
            Done?.Invoke(created.Applied);
        }
        catch (Exception e)
        {
            Logging.SaveLog("YakRenew pay", e);
            _paying = false;
            // Known server detail codes get specific messages; any other failure, including
            // non-HTTP errors, gets the generic retry text. Resetting _paying re-enables the
            // sheet.
            _error = (e as YakPay.HttpError)?.Detail switch
            {
                "insufficient_balance" => "Недостаточно средств на балансе.",
                "provider_disabled" => "Этот способ оплаты сейчас недоступен, выберите другой.",
                _ => "Не удалось создать платёж. Попробуйте ещё раз через минуту.",
            };
            Render();
        }
    }
}
