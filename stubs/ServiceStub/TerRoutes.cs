// Stands in for the TER service behind the Galvimex shell: Telegram login (approved by a plain
// stand-in route instead of the bot), trial once per device, invite link, logout, account,
// devices, support chat, plans and payments, reports and release info. Everything lives in memory
// and is answered from what was sent. Billing stays unpaid: only TerRoutes.MarkPaid, a test's own
// in-process call, marks a payment paid.

namespace ServiceStub;

public static class TerRoutes
{
    private sealed class Account
    {
        public string Id { get; } = Guid.NewGuid().ToString("N");
        public string? Telegram { get; set; }
        public bool Trial { get; set; }
        public DateTime? PaidUntil { get; set; }
        public decimal Balance { get; set; }
        public decimal Reward { get; set; }
        public string SubToken { get; set; } = string.Empty;
        public Dictionary<string, string> Devices { get; } = [];
        public List<Payment> Payments { get; } = [];
        public List<object> Chat { get; } = [];
    }

    private sealed record Session(string AccountId, string DeviceId);

    private sealed class Login
    {
        public string Id { get; } = Guid.NewGuid().ToString("N");
        public string DeviceId { get; init; } = string.Empty;
        public string DeviceName { get; init; } = string.Empty;
        public string? BoundAccountId { get; init; }
        public string? Token { get; set; }
    }

    private sealed class Payment
    {
        public string Id { get; } = Guid.NewGuid().ToString("N");
        public string AccountId { get; init; } = string.Empty;
        public string Title { get; init; } = string.Empty;
        public decimal Amount { get; init; }
        public int Days { get; init; }
        public string Status { get; set; } = "pending";
        public string? Url { get; set; }
        public DateTime Created { get; } = DateTime.UtcNow;
    }

    private sealed record Plan(string Id, string Title, decimal Price, int Days);

    private sealed record Method(string Id, string Title);

    public sealed record DeviceBody(string? DeviceId, string? DeviceName);

    public sealed record ApproveBody(string? DeviceId, string? Telegram);

    public sealed record NameBody(string? Name);

    public sealed record TextBody(string? Text);

    public sealed record PayBody(string? PlanId, string? MethodId);

    public sealed record ReportBody(string? DeviceId, string? Topics, string? Text, string? Body);

    public sealed record ReleaseBody(string? Version, string? Notes, string? Package);

    private static readonly Lock _lock = new();
    private static readonly Dictionary<string, Account> _accounts = [];
    private static readonly Dictionary<string, Session> _sessions = [];
    private static readonly Dictionary<string, Login> _logins = [];
    private static readonly HashSet<string> _trialDevices = [];
    private static readonly Dictionary<string, Payment> _payments = [];
    private static readonly List<ReportBody> _reports = [];
    private static (ReleaseBody Info, byte[] Package)? _release;

    // The price list and payment methods this stand-in offers.
    private static readonly Plan[] Plans = [new("m1", "1 месяц", 199, 30), new("m6", "6 месяцев", 990, 180), new("y1", "1 год", 1690, 365)];
    private static readonly Method[] Methods = [new("card", "Банковская карта"), new("sbp", "СБП"), new("balance", "С баланса")];

    public static void MapTerRoutes(this WebApplication app)
    {
        var ter = app.MapGroup("/ter");

        ter.MapPost("/login/telegram", (HttpContext ctx, DeviceBody body) =>
        {
            lock (_lock)
            {
                var login = new Login { DeviceId = body.DeviceId ?? "", DeviceName = body.DeviceName ?? "", BoundAccountId = Auth(ctx)?.AccountId };
                _logins[login.Id] = login;
                return Results.Json(new { loginId = login.Id, botUrl = $"{Base(ctx)}/ter/bot?start=login_{login.Id}" });
            }
        });
        ter.MapGet("/login/telegram/{id}", (string id) =>
        {
            lock (_lock)
            {
                return _logins.TryGetValue(id, out var login)
                    ? Results.Json(new { approved = login.Token != null, token = login.Token })
                    : Error(404, "Вход не найден или устарел.");
            }
        });
        // The bot's confirmation, as the link a person opens; a test may approve by device instead.
        ter.MapGet("/bot", (string? start) =>
        {
            lock (_lock)
            {
                if (start?.StartsWith("login_") == true && _logins.TryGetValue(start[6..], out var login))
                {
                    Approve(login, "@telegram_user");
                    return Results.Text("Вход в TER подтверждён. Вернитесь в приложение.");
                }
                return Results.Text($"Бот TER: команда «{start}» принята. Продолжите в приложении TER.");
            }
        });
        ter.MapPost("/login/approve", (ApproveBody body) =>
        {
            lock (_lock)
            {
                var login = _logins.Values.LastOrDefault(t => t.DeviceId == body.DeviceId && t.Token == null);
                if (login == null)
                {
                    return Error(404, "Нет ожидающего входа.");
                }
                Approve(login, body.Telegram ?? "@telegram_user");
                return Results.NoContent();
            }
        });
        ter.MapPost("/trial", (HttpContext ctx, DeviceBody body) =>
        {
            lock (_lock)
            {
                if (string.IsNullOrWhiteSpace(body.DeviceId) || !_trialDevices.Add(body.DeviceId))
                {
                    return Error(409, "Пробный период на этом устройстве уже использован.");
                }
                // Signed in, the trial is the account's own; else it starts a new account.
                var account = Auth(ctx) is { } session ? _accounts[session.AccountId] : NewAccount();
                account.Trial = true;
                account.PaidUntil = DateTime.UtcNow.AddDays(3);
                IssueSubscription(account, false);
                return Results.Json(new { token = NewSession(account, body.DeviceId, body.DeviceName ?? "") });
            }
        });
        ter.MapGet("/links", (HttpContext ctx) =>
        {
            lock (_lock)
            {
                var session = Auth(ctx);
                return Results.Json(new { bot = $"{Base(ctx)}/ter/bot", invite = session == null ? null : $"{Base(ctx)}/ter/bot?start=ref_{session.AccountId}" });
            }
        });
        ter.MapPost("/logout", (HttpContext ctx) =>
        {
            lock (_lock)
            {
                _sessions.Remove(Token(ctx));
                return Results.NoContent();
            }
        });
        ter.MapGet("/account", (HttpContext ctx) => WithAccount(ctx, a => AccountJson(ctx, a)));
        ter.MapPost("/account/rotate", (HttpContext ctx) => WithAccount(ctx, a =>
        {
            IssueSubscription(a, true);
            return AccountJson(ctx, a);
        }));
        ter.MapPost("/reward", (HttpContext ctx) => WithAccount(ctx, a =>
        {
            if (a.Reward <= 0)
            {
                return Error(409, "Бонусов пока нет.");
            }
            a.Balance += a.Reward;
            a.Reward = 0;
            return AccountJson(ctx, a);
        }));

        ter.MapGet("/devices", (HttpContext ctx) => WithAccount(ctx, a => DevicesJson(ctx, a)));
        ter.MapPut("/devices/{id}", (HttpContext ctx, string id, NameBody body) => WithAccount(ctx, a =>
        {
            if (!a.Devices.ContainsKey(id))
            {
                return Error(404, "Устройство не найдено.");
            }
            if (string.IsNullOrWhiteSpace(body.Name))
            {
                return Error(400, "Название не может быть пустым.");
            }
            a.Devices[id] = body.Name.Trim();
            return DevicesJson(ctx, a);
        }));
        ter.MapDelete("/devices/{id}", (HttpContext ctx, string id) => WithAccount(ctx, a =>
        {
            if (!a.Devices.Remove(id))
            {
                return Error(404, "Устройство не найдено.");
            }
            // A removed device loses its sessions.
            foreach (var token in _sessions.Where(t => t.Value.AccountId == a.Id && t.Value.DeviceId == id).Select(t => t.Key).ToList())
            {
                _sessions.Remove(token);
            }
            return DevicesJson(ctx, a);
        }));

        ter.MapGet("/support", (HttpContext ctx) => WithAccount(ctx, a => Results.Json(a.Chat)));
        ter.MapPost("/support", (HttpContext ctx, TextBody body) => WithAccount(ctx, a => AddChat(a, body.Text, false)));
        // The support team's answer: a test's or a person's own call, with the user's token.
        ter.MapPost("/support/reply", (HttpContext ctx, TextBody body) => WithAccount(ctx, a => AddChat(a, body.Text, true)));

        ter.MapGet("/pay/plans", (HttpContext ctx) => WithAccount(ctx, a => Results.Json(new
        {
            plans = Plans,
            methods = Methods,
            offer = a.Reward > 0 ? $"Бонус {a.Reward} ₽ можно перевести на баланс и оплатить им." : null,
        })));
        ter.MapPost("/pay", (HttpContext ctx, PayBody body) => WithAccount(ctx, a =>
        {
            var plan = Plans.FirstOrDefault(t => t.Id == body.PlanId);
            if (plan == null || Methods.All(t => t.Id != body.MethodId))
            {
                return Error(400, "Такого тарифа или способа оплаты нет.");
            }
            var payment = new Payment { AccountId = a.Id, Title = plan.Title, Amount = plan.Price, Days = plan.Days };
            if (body.MethodId == "balance")
            {
                if (a.Balance < plan.Price)
                {
                    return Error(402, "Недостаточно средств на балансе.");
                }
                a.Balance -= plan.Price;
                MarkPaid(payment);
            }
            else
            {
                payment.Url = $"{Base(ctx)}/ter/pay/{payment.Id}/page";
            }
            _payments[payment.Id] = payment;
            a.Payments.Insert(0, payment);
            return Results.Json(payment);
        }));
        ter.MapGet("/pay/{id}", (HttpContext ctx, string id) => WithAccount(ctx, a =>
            a.Payments.FirstOrDefault(t => t.Id == id) is { } p ? Results.Json(p) : Error(404, "Платёж не найден.")));
        // The payment page a person is sent to: it only shows the payment, it cannot pay.
        ter.MapGet("/pay/{id}/page", (string id) =>
        {
            lock (_lock)
            {
                return _payments.TryGetValue(id, out var p)
                    ? Results.Text($"Платёж «{p.Title}» на {p.Amount} ₽: {(p.Status == "paid" ? "оплачен" : "ожидает оплаты")}.")
                    : Results.NotFound();
            }
        });
        ter.MapGet("/payments", (HttpContext ctx) => WithAccount(ctx, a => Results.Json(a.Payments)));

        ter.MapPost("/report", (ReportBody body) =>
        {
            lock (_lock)
            {
                if (string.IsNullOrWhiteSpace(body.Topics) && string.IsNullOrWhiteSpace(body.Text))
                {
                    return Error(400, "Пустой отчёт.");
                }
                _reports.Add(body);
                return Results.Json(new { id = _reports.Count });
            }
        });
        ter.MapGet("/reports", () =>
        {
            lock (_lock)
            {
                return Results.Json(_reports.ToList());
            }
        });

        // A release is what was published here (POST, package as base64); its download is served here too.
        ter.MapPost("/release", (ReleaseBody body) =>
        {
            lock (_lock)
            {
                _release = (body, Convert.FromBase64String(body.Package ?? string.Empty));
                return Results.NoContent();
            }
        });
        ter.MapGet("/release", (HttpContext ctx) =>
        {
            lock (_lock)
            {
                return _release is { } r
                    ? Results.Json(new { version = r.Info.Version, notes = r.Info.Notes, url = $"{Base(ctx)}/ter/release/download/ter-{r.Info.Version}.zip", page = $"{Base(ctx)}/ter/release" })
                    : Error(404, "Выпусков пока нет.");
            }
        });
        ter.MapGet("/release/download/{name}", () =>
        {
            lock (_lock)
            {
                return _release is { } r ? Results.Bytes(r.Package, "application/zip") : Results.NotFound();
            }
        });

        // Traffic for the client's live figures: bytes to download, and an upload that is read and dropped.
        ter.MapGet("/speed", (int? bytes) => Results.Bytes(new byte[Math.Clamp(bytes ?? 65536, 0, 1 << 20)], "application/octet-stream"));
        ter.MapPost("/speed", async (HttpContext ctx) =>
        {
            await ctx.Request.Body.CopyToAsync(Stream.Null);
            return Results.NoContent();
        });
    }

    private static IResult DevicesJson(HttpContext ctx, Account a)
    {
        var current = Auth(ctx)?.DeviceId;
        return Results.Json(a.Devices.Select(t => new { id = t.Key, name = t.Value, current = t.Key == current }));
    }

    private static IResult AddChat(Account a, string? text, bool fromSupport)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return Error(400, "Пустое сообщение.");
        }
        a.Chat.Add(new { text = text.Trim(), fromSupport, time = DateTime.UtcNow });
        return Results.Json(a.Chat);
    }

    /// <summary>Marks a payment paid, as the payment provider would: only ever a test's own call.</summary>
    public static bool MarkPaid(string id)
    {
        lock (_lock)
        {
            if (!_payments.TryGetValue(id, out var p))
            {
                return false;
            }
            MarkPaid(p);
            return true;
        }
    }

    /// <summary>A paid payment extends the account from today or its paid date, and gives 5% back as a bonus.</summary>
    private static void MarkPaid(Payment p)
    {
        if (p.Status == "paid")
        {
            return;
        }
        p.Status = "paid";
        var a = _accounts[p.AccountId];
        var from = a.PaidUntil > DateTime.UtcNow ? a.PaidUntil.Value : DateTime.UtcNow;
        a.PaidUntil = from.AddDays(p.Days);
        a.Trial = false;
        IssueSubscription(a, false);
        a.Reward += Math.Round(p.Amount * 0.05m, 2);
    }

    private static Account NewAccount()
    {
        var account = new Account();
        _accounts[account.Id] = account;
        IssueSubscription(account, true);
        return account;
    }

    /// <summary>The account's subscription through the subscription route, expiring with the account; fresh for a new link, which revokes the old one.</summary>
    private static void IssueSubscription(Account a, bool fresh)
    {
        var old = a.SubToken;
        a.SubToken = SubscriptionRoutes.Issue(fresh ? null : a.SubToken, 0, a.PaidUntil ?? DateTimeOffset.UtcNow).Token;
        if (fresh)
        {
            SubscriptionRoutes.Revoke(old);
        }
    }

    private static string NewSession(Account account, string deviceId, string deviceName)
    {
        var token = Guid.NewGuid().ToString("N");
        _sessions[token] = new Session(account.Id, deviceId);
        account.Devices[deviceId] = deviceName;
        return token;
    }

    /// <summary>
    /// Confirms a login: to the account it was started from, else to the Telegram user's account. A
    /// Telegram name belongs to one account at a time, so a bind takes it from any other.
    /// </summary>
    private static void Approve(Login login, string telegram)
    {
        var account = login.BoundAccountId != null ? _accounts[login.BoundAccountId]
            : _accounts.Values.FirstOrDefault(t => t.Telegram == telegram) ?? NewAccount();
        foreach (var other in _accounts.Values.Where(t => t.Telegram == telegram))
        {
            other.Telegram = null;
        }
        account.Telegram = telegram;
        login.Token = NewSession(account, login.DeviceId, login.DeviceName);
    }

    private static string Token(HttpContext ctx)
    {
        var header = ctx.Request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ") ? header[7..] : string.Empty;
    }

    private static Session? Auth(HttpContext ctx)
    {
        return _sessions.GetValueOrDefault(Token(ctx));
    }

    private static IResult WithAccount(HttpContext ctx, Func<Account, IResult> action)
    {
        lock (_lock)
        {
            return Auth(ctx) is { } session ? action(_accounts[session.AccountId]) : Error(401, "Войдите заново.");
        }
    }

    private static IResult AccountJson(HttpContext ctx, Account a)
    {
        var active = a.PaidUntil > DateTime.UtcNow;
        return Results.Json(new
        {
            status = !active ? "expired" : a.Trial ? "trial" : "active",
            paidUntil = a.PaidUntil,
            balance = a.Balance,
            telegram = a.Telegram,
            subscriptionUrl = $"{Base(ctx)}/sub/{a.SubToken}",
            reward = a.Reward,
        });
    }

    private static string Base(HttpContext ctx)
    {
        return $"{ctx.Request.Scheme}://{ctx.Request.Host}";
    }

    private static IResult Error(int status, string error)
    {
        return Results.Json(new { error }, statusCode: status);
    }
}
