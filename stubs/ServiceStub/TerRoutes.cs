// Stands in for the TER service behind the Galvimex shell: Telegram login (approved by a plain
// stand-in route instead of the bot), trial once per device, invite link, logout, account,
// devices, support chat, plans and payments, reports and release info. Everything lives in memory
// and is answered from what was sent. Billing stays unpaid: only POST /ter/pay/{id}/paid, a
// test's or a person's own call, marks a payment paid.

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
        ter.MapPost("/trial", (DeviceBody body) =>
        {
            lock (_lock)
            {
                if (string.IsNullOrWhiteSpace(body.DeviceId) || !_trialDevices.Add(body.DeviceId))
                {
                    return Error(409, "Пробный период на этом устройстве уже использован.");
                }
                var account = NewAccount();
                account.Trial = true;
                account.PaidUntil = DateTime.UtcNow.AddDays(3);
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
    }

    private static Account NewAccount()
    {
        var account = new Account { SubToken = Guid.NewGuid().ToString("N") };
        _accounts[account.Id] = account;
        return account;
    }

    private static string NewSession(Account account, string deviceId, string deviceName)
    {
        var token = Guid.NewGuid().ToString("N");
        _sessions[token] = new Session(account.Id, deviceId);
        account.Devices[deviceId] = deviceName;
        return token;
    }

    /// <summary>Confirms a login: to the account it was started from, else to the Telegram user's account.</summary>
    private static void Approve(Login login, string telegram)
    {
        var account = login.BoundAccountId != null ? _accounts[login.BoundAccountId]
            : _accounts.Values.FirstOrDefault(t => t.Telegram == telegram) ?? NewAccount();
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
