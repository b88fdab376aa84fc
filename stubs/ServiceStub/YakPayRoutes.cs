// Stand-in for the "VPN Pay" service behind ServiceLib.Yak.YakPay (prefix /vpnpay): accounts signed in by
// e-mail code and password (codes are written to the console), sessions per device, the one trial, offer
// and tariffs, payments (unpaid until a test's own call), devices, a Telegram link page, server status and
// release info. Everything lives in memory; subscriptions are issued through SubscriptionRoutes.
using System.Text.RegularExpressions;

namespace ServiceStub;

/// <summary>Routes under /vpnpay, and the calls by which a test plays the parts no client may play.</summary>
public static class YakPayRoutes
{
    private const int TrialDays = 3;
    private const int MaxDevices = 10;
    private const int DeviceMonthRub = 60;
    private const int TrialsPerAddress = 3;

    private sealed record Tariff(int Id, string Code, int Days, string Name, string Period, int PriceRub, int? Stars,
        bool Configurable, int[] DeviceOptions, int ExtraDeviceRub, int ExtraDeviceStars);

    private sealed record DeviceBody(string Hwid, string? Platform, string? Model);

    private sealed class Account
    {
        public int Id { get; init; }
        public string? Email { get; set; }
        public string? Password { get; set; }
        public string? Telegram { get; set; }
        public int BalanceRub { get; set; }
        public bool TrialUsed { get; set; }
        public int FailedLogins { get; set; }
        public Sub? Sub { get; set; }
        public Dictionary<string, DeviceBody> Devices { get; } = [];
    }

    private sealed class Sub
    {
        public string Token { get; init; } = "";
        public string Url { get; init; } = "";
        public int AccountId { get; init; }
        public DateTimeOffset Expire { get; set; }
        public int DeviceLimit { get; set; }
        public Tariff? Tariff { get; set; }
        public bool IsTrial { get; set; }
    }

    private sealed class Code
    {
        public string Value { get; init; } = "";
        public DateTimeOffset Sent { get; init; }
        public int Tries { get; set; }
    }

    private sealed class Payment
    {
        public string Id { get; init; } = "";
        public Account Account { get; init; } = null!;
        public Tariff? Tariff { get; init; }
        public int? Devices { get; init; }
        public int? Total { get; init; }
        public string BaseUrl { get; init; } = "";
        public string State { get; set; } = "pending";
    }

    private sealed record CodeBody(string Email, bool Link, string? Flow);
    private sealed record CheckBody(string Email, string Code, string? Flow);
    private sealed record VerifyBody(string Email, string Code, string Flow, string Password, DeviceBody? Device);
    private sealed record LoginBody(string Email, string Password, DeviceBody? Device);
    private sealed record LinkBody(string Email, string Code);
    private sealed record PasswordBody(string? OldPassword, string NewPassword);
    private sealed record PaymentBody(string? SubUrl, string? Hwid, int TariffId, int? Devices, string Provider);
    private sealed record DevicesPaymentBody(string? SubUrl, string? Hwid, int Total, string Provider);
    private sealed record Release(string Version, string? Notes, string Url);

    private static readonly Lock _lock = new();
    private static readonly List<Account> _accounts = [];
    private static readonly Dictionary<string, (Account Account, string Hwid)> _sessions = [];
    private static readonly Dictionary<string, Code> _codes = [];
    private static readonly Dictionary<string, Payment> _payments = [];
    private static readonly Dictionary<string, Account> _telegramLinks = [];
    private static readonly Dictionary<string, int> _trialsByAddress = [];
    private static readonly Dictionary<string, Release> _releases = [];
    private static readonly List<string> _providers = ["yookassa", "stars"];
    private static readonly Regex _emailRe = new(@"^[^@\s]+@[^@\s]+\.[^@\s]{2,}$");
    private static readonly string[] _weak = ["12345678", "123456789", "password", "qwertyui", "qwerty123", "87654321"];

    private static readonly List<Tariff> _tariffs =
    [
        new(1, "young1", 30, "Young Yak", "1 месяц", 199, 150, true, [1, 2, 3], 50, 40),
        new(2, "great1", 30, "⭐ Great Yak", "1 месяц", 299, 230, true, [1, 2, 3, 4, 5, 6], 60, 45),
        new(3, "great3", 90, "⭐ Great Yak", "3 месяца", 807, 620, true, [1, 2, 3, 4, 5, 6], 160, 120),
        new(4, "big1", 30, "Big Yak", "1 месяц", 499, 380, false, [10], 0, 0),
    ];

    // ----------------------------------------------------------------- a test's own calls

    /// <summary>The last code mailed to the address; the console shows the same.</summary>
    public static string? LastCode(string email)
    {
        lock (_lock)
        {
            return _codes.Where(c => c.Key.EndsWith("|" + email.Trim().ToLowerInvariant()))
                .OrderBy(c => c.Value.Sent).Select(c => c.Value.Value).LastOrDefault();
        }
    }

    /// <summary>Puts money on the account's balance, as a top-up elsewhere would.</summary>
    public static void SetBalance(string email, int rub)
    {
        lock (_lock)
        {
            FindAccount(email)!.BalanceRub = rub;
        }
    }

    /// <summary>Settles a pending payment as paid, as the payment provider would.</summary>
    public static void MarkPaid(string paymentId)
    {
        lock (_lock)
        {
            var payment = _payments[paymentId];
            if (payment.State == "pending")
            {
                Apply(payment);
            }
        }
    }

    /// <summary>Announces a release for a platform ("windows", "macos", "linux").</summary>
    public static void Announce(string platform, string version, string? notes, string url)
    {
        lock (_lock)
        {
            _releases[platform] = new Release(version, notes, url);
        }
    }

    // ----------------------------------------------------------------- routes

    public static void MapYakPayRoutes(this WebApplication app)
    {
        var group = app.MapGroup("/vpnpay");

        group.MapPost("/auth/code", (CodeBody body, HttpContext context) => Locked(() =>
        {
            var email = body.Email.Trim().ToLowerInvariant();
            if (!_emailRe.IsMatch(email))
            {
                return Fail(400, "bad_email");
            }
            var owner = FindAccount(email);
            string purpose;
            if (body.Link)
            {
                var account = SessionAccount(context);
                if (account == null)
                {
                    return Fail(401);
                }
                if (owner != null && owner != account)
                {
                    return Fail(409, "email_taken");
                }
                purpose = "link" + account.Id;
            }
            else if (body.Flow == "register")
            {
                if (owner != null)
                {
                    return Fail(409, "account_exists");
                }
                purpose = body.Flow;
            }
            else if (body.Flow == "reset")
            {
                if (owner == null)
                {
                    return Fail(404, "no_account");
                }
                purpose = body.Flow;
            }
            else
            {
                return Fail(400, "bad_flow");
            }
            var key = purpose + "|" + email;
            // One letter per half minute for each address and purpose.
            if (_codes.TryGetValue(key, out var last) && DateTimeOffset.UtcNow - last.Sent < TimeSpan.FromSeconds(30))
            {
                return Fail(429, "too_soon");
            }
            var code = Random.Shared.Next(0, 1_000_000).ToString("D6");
            _codes[key] = new Code { Value = code, Sent = DateTimeOffset.UtcNow };
            Console.WriteLine($"[vpnpay] e-mail code for {email} ({purpose}): {code}");
            return Results.NoContent();
        }));

        group.MapPost("/auth/check", (CheckBody body) => Locked(() =>
            CheckCode(body.Flow ?? "", body.Email, body.Code, consume: false) ?? Results.NoContent()));

        group.MapPost("/auth/verify", (VerifyBody body, HttpContext context) => Locked(() =>
        {
            var email = body.Email.Trim().ToLowerInvariant();
            var account = FindAccount(email);
            if (body.Flow == "reset" && account == null)
            {
                return Fail(404, "no_account");
            }
            if (body.Flow == "register" && account != null)
            {
                return Fail(409, "account_exists");
            }
            var refused = CheckCode(body.Flow, email, body.Code, consume: false)
                ?? PasswordRule(email, body.Password, account?.Password);
            if (refused != null)
            {
                return refused;
            }
            CheckCode(body.Flow, email, body.Code, consume: true);
            var registered = account == null;
            if (account == null)
            {
                account = new Account { Id = 100_000 + _accounts.Count + 1, Email = email };
                _accounts.Add(account);
            }
            account.Password = body.Password;
            account.FailedLogins = 0;
            return Results.Json(new { token = OpenSession(account, body.Device, context), registered });
        }));

        group.MapPost("/auth/login", (LoginBody body, HttpContext context) => Locked(() =>
        {
            var account = FindAccount(body.Email);
            if (account == null)
            {
                return Fail(401, "wrong_credentials");
            }
            if (account.FailedLogins >= 5)
            {
                return Fail(429, "too_many_attempts");
            }
            if (account.Password == null)
            {
                return Fail(403, "no_password");
            }
            if (account.Password != body.Password)
            {
                account.FailedLogins++;
                return Fail(401, "wrong_credentials");
            }
            account.FailedLogins = 0;
            return Results.Json(new { token = OpenSession(account, body.Device, context) });
        }));

        group.MapPost("/auth/link", (LinkBody body, HttpContext context) => WithAccount(context, account =>
        {
            var email = body.Email.Trim().ToLowerInvariant();
            var owner = FindAccount(email);
            if (owner != null && owner != account)
            {
                return Fail(409, "email_taken");
            }
            var refused = CheckCode("link" + account.Id, email, body.Code, consume: true);
            if (refused != null)
            {
                return refused;
            }
            account.Email = email;
            return Results.NoContent();
        }));

        group.MapPost("/auth/signout", (HttpContext context) => Locked(() =>
        {
            _sessions.Remove(Token(context));
            return Results.NoContent();
        }));

        group.MapGet("/session", (HttpContext context) => WithAccount(context, _ => Results.NoContent()));

        group.MapPost("/password", (PasswordBody body, HttpContext context) => WithAccount(context, account =>
        {
            if (account.Password != null && account.Password != body.OldPassword)
            {
                return Fail(403, "wrong_password");
            }
            var refused = PasswordRule(account.Email ?? "", body.NewPassword, account.Password);
            if (refused != null)
            {
                return refused;
            }
            account.Password = body.NewPassword;
            return Results.NoContent();
        }));

        group.MapGet("/device", (HttpContext context) => WithAccount(context, account =>
        {
            return Results.Json(new
            {
                emailRequired = account.Email == null,
                subscriptionUrl = account.Sub?.Url,
                trialAvailable = !account.TrialUsed && account.Sub == null,
                trialDays = TrialDays,
            });
        }));

        group.MapPost("/trial", (HttpContext context) => WithAccount(context, account =>
        {
            if (account.Email == null)
            {
                return Fail(403, "email_required");
            }
            if (account.TrialUsed || account.Sub != null)
            {
                return Fail(409, "trial_used");
            }
            var address = context.Connection.RemoteIpAddress?.ToString() ?? "";
            if (_trialsByAddress.GetValueOrDefault(address) >= TrialsPerAddress)
            {
                return Fail(429, "too_many_from_ip");
            }
            _trialsByAddress[address] = _trialsByAddress.GetValueOrDefault(address) + 1;
            account.TrialUsed = true;
            account.Sub = IssueSub(account, BaseUrl(context));
            account.Sub.IsTrial = true;
            Renew(account.Sub, TrialDays, 1);
            return Results.Json(new { url = account.Sub.Url });
        }));

        group.MapGet("/offer", (string? subUrl, HttpContext context) => Locked(() =>
        {
            var account = SessionAccount(context);
            var sub = FindSub(subUrl);
            if (subUrl is { Length: > 0 } && sub == null)
            {
                return Fail(404, "no_subscription");
            }
            sub ??= account?.Sub;
            return Results.Json(new
            {
                tariffs = _tariffs,
                currentCode = sub?.Tariff?.Code,
                currentTariff = sub?.Tariff?.Name,
                deviceLimit = sub?.DeviceLimit,
                providers = _providers,
                balanceRub = account?.BalanceRub ?? 0,
                isNew = sub == null,
                expireAt = sub?.Expire.ToString("o"),
                free = sub != null && sub.Expire <= DateTimeOffset.UtcNow,
                isTrial = sub?.IsTrial == true,
            });
        }));

        group.MapGet("/sub", (string subUrl) => Locked(() =>
        {
            var sub = FindSub(subUrl);
            if (sub == null)
            {
                return Fail(404, "no_subscription");
            }
            var email = _accounts.First(a => a.Id == sub.AccountId).Email;
            return Results.Json(new
            {
                expireAt = sub.Expire.ToString("o"),
                free = sub.Expire <= DateTimeOffset.UtcNow,
                deviceLimit = sub.DeviceLimit,
                // Anyone holding the link sees the address only masked: "jo***@example.com".
                emailMasked = email == null ? null : email[..Math.Min(2, email.IndexOf('@'))] + "***" + email[email.IndexOf('@')..],
            });
        }));

        group.MapGet("/devices/offer", (HttpContext context) => WithAccount(context, account => Results.Json(DevicesOffer(account))));

        group.MapPost("/payments", (PaymentBody body, HttpContext context) => Locked(() =>
        {
            var account = FindSub(body.SubUrl) is { } sub ? _accounts.First(a => a.Id == sub.AccountId) : SessionAccount(context);
            if (account == null)
            {
                return Fail(401);
            }
            var tariff = _tariffs.FirstOrDefault(t => t.Id == body.TariffId);
            if (tariff == null)
            {
                return Fail(404, "no_tariff");
            }
            var devices = Clamp(tariff, body.Devices);
            var price = tariff.PriceRub + tariff.ExtraDeviceRub * (devices - tariff.DeviceOptions.Min());
            return Pay(new Payment { Id = NewId(), Account = account, Tariff = tariff, Devices = devices, BaseUrl = BaseUrl(context) },
                price, body.Provider);
        }));

        group.MapPost("/payments/devices", (DevicesPaymentBody body, HttpContext context) => WithAccount(context, account =>
        {
            var option = DevicesOffer(account).Options.FirstOrDefault(o => o.Total == body.Total);
            if (option == null)
            {
                return Fail(400, "devices_unavailable");
            }
            return Pay(new Payment { Id = NewId(), Account = account, Total = body.Total, BaseUrl = BaseUrl(context) },
                option.PriceRub, body.Provider);
        }));

        group.MapGet("/payments/{id}", (string id) => Locked(() =>
        {
            if (!_payments.TryGetValue(id, out var payment))
            {
                return Fail(404, "no_payment");
            }
            var sub = payment.Account.Sub;
            var settled = payment.State == "renewed";
            return Results.Json(new
            {
                state = payment.State,
                expireAt = settled ? sub?.Expire.ToString("o") : null,
                deviceLimit = settled && payment.Total != null ? sub?.DeviceLimit : null,
                subscriptionUrl = settled ? sub?.Url : null,
            });
        }));

        // The page a payment URL opens; only a test's own call marks it paid.
        group.MapGet("/pay/{id}", (string id) => Locked(() => _payments.TryGetValue(id, out var payment)
            ? Results.Text($"Платёж {id}: {payment.State}. Это стенд: оплата здесь не принимается.", "text/plain; charset=utf-8")
            : Results.NotFound()));

        group.MapGet("/profile", (HttpContext context) => WithAccount(context, account =>
        {
            return Results.Json(new
            {
                referralLevels = new[] { 20, 10 },
                invited = 0,
                earnedRub = 0,
                balanceRub = account.BalanceRub,
                referralLink = $"{BaseUrl(context)}/vpnpay/r/{account.Id}",
                email = account.Email,
                yakIdDisplay = account.Id.ToString(),
                hasPassword = account.Password != null,
                telegramName = account.Telegram,
            });
        }));

        group.MapGet("/devices", (HttpContext context) => WithAccount(context, account => Results.Json(account.Devices.Values)));

        group.MapDelete("/devices/{hwid}", (string hwid, HttpContext context) => WithAccount(context, account =>
        {
            if (!account.Devices.Remove(hwid))
            {
                return Fail(404, "no_device");
            }
            // An unlinked device loses its sessions with it.
            foreach (var token in _sessions.Where(s => s.Value.Account == account && s.Value.Hwid == hwid).Select(s => s.Key).ToList())
            {
                _sessions.Remove(token);
            }
            return Results.NoContent();
        }));

        group.MapPost("/telegram/link", (HttpContext context) => WithAccount(context, account =>
        {
            var nonce = NewId();
            _telegramLinks[nonce] = account;
            return Results.Json(new { url = $"{BaseUrl(context)}/vpnpay/telegram/{nonce}" });
        }));

        // Stands in for the bot: opening the page approves the link at once.
        group.MapGet("/telegram/{nonce}", (string nonce) => Locked(() =>
        {
            if (!_telegramLinks.Remove(nonce, out var account))
            {
                return Results.NotFound();
            }
            account.Telegram = $"@yak_user{account.Id}";
            return Results.Text($"Telegram {account.Telegram} привязан. Вернитесь в приложение.", "text/plain; charset=utf-8");
        }));

        // Its return type named: a Task-returning lambda of HttpContext alone would bind as a RequestDelegate
        // and its answer would be dropped.
        group.MapGet("/servers/status", async Task<IResult> (HttpContext context) =>
            Results.Json(new { offline = await SubscriptionRoutes.OfflineAsync(context.Connection.LocalPort) }));

        group.MapGet("/release", (string? platform) => Locked(() =>
            _releases.TryGetValue(platform ?? "", out var release) ? Results.Json(release) : Results.NotFound()));
        // Body: {"version": "9.9.9", "notes": "...", "url": "..."}; announces it for ?platform=, as Announce does.
        group.MapPost("/release", (string platform, Release release) =>
        {
            Announce(platform, release.Version, release.Notes, release.Url);
            return Results.NoContent();
        });
    }

    // ----------------------------------------------------------------- rules

    private static IResult Locked(Func<IResult> handler)
    {
        lock (_lock)
        {
            return handler();
        }
    }

    private static IResult Fail(int status, string? detail = null)
    {
        return Results.Json(new { detail }, statusCode: status);
    }

    private static string BaseUrl(HttpContext context) => $"{context.Request.Scheme}://{context.Request.Host}";

    private static string Token(HttpContext context)
    {
        var header = context.Request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ") ? header["Bearer ".Length..] : "";
    }

    private static Account? SessionAccount(HttpContext context)
    {
        return _sessions.TryGetValue(Token(context), out var session) ? session.Account : null;
    }

    /// <summary>Runs the handler for the signed-in account under the lock; 401 without a session.</summary>
    private static IResult WithAccount(HttpContext context, Func<Account, IResult> handler)
    {
        return Locked(() => SessionAccount(context) is { } account ? handler(account) : Fail(401));
    }

    private static Account? FindAccount(string email)
    {
        var key = email.Trim().ToLowerInvariant();
        return _accounts.FirstOrDefault(a => a.Email == key);
    }

    private static Sub? FindSub(string? url)
    {
        var key = url?.TrimEnd('/');
        return string.IsNullOrEmpty(key) ? null : _accounts.Select(a => a.Sub).FirstOrDefault(s => s?.Url == key);
    }

    private static string OpenSession(Account account, DeviceBody? device, HttpContext context)
    {
        var hwid = device?.Hwid ?? context.Request.Headers["X-Hwid"].ToString();
        account.Devices[hwid] = device ?? new DeviceBody(hwid, null, null);
        var token = NewId();
        _sessions[token] = (account, hwid);
        return token;
    }

    /// <summary>Null when the code fits; a code dies after ten minutes or five wrong tries.</summary>
    private static IResult? CheckCode(string purpose, string email, string value, bool consume)
    {
        var key = purpose + "|" + email.Trim().ToLowerInvariant();
        if (!_codes.TryGetValue(key, out var code) || code.Tries >= 5 || DateTimeOffset.UtcNow - code.Sent > TimeSpan.FromMinutes(10))
        {
            return Fail(410, "code_expired");
        }
        if (code.Value != value)
        {
            code.Tries++;
            return Fail(400, "wrong_code");
        }
        if (consume)
        {
            _codes.Remove(key);
        }
        return null;
    }

    private static IResult? PasswordRule(string email, string password, string? current)
    {
        var detail = password.Length < 8 ? "password_short"
            : password.Length > 64 ? "password_long"
            : password.Equals(email, StringComparison.OrdinalIgnoreCase) ? "password_email"
            : password == current ? "password_same"
            : _weak.Contains(password.ToLowerInvariant()) || password.Distinct().Count() == 1 ? "password_weak"
            : null;
        return detail == null ? null : Fail(400, detail);
    }

    private static string NewId() => Guid.NewGuid().ToString("N");

    private static Sub IssueSub(Account account, string baseUrl)
    {
        var (token, path) = SubscriptionRoutes.Issue(null, 0, DateTimeOffset.UtcNow);
        return new Sub { Token = token, Url = baseUrl + path, AccountId = account.Id };
    }

    /// <summary>Adds the days to the subscription (from now when it has run out) and sets its devices.</summary>
    private static void Renew(Sub sub, int days, int devices)
    {
        var from = sub.Expire > DateTimeOffset.UtcNow ? sub.Expire : DateTimeOffset.UtcNow;
        sub.Expire = from.AddDays(days);
        sub.DeviceLimit = devices;
        SubscriptionRoutes.Issue(sub.Token, 0, sub.Expire);
    }

    private static int Clamp(Tariff tariff, int? devices)
    {
        if (!tariff.Configurable)
        {
            return tariff.DeviceOptions.Max();
        }
        var fit = tariff.DeviceOptions.Where(o => o <= (devices ?? 0)).ToList();
        return fit.Count > 0 ? fit.Max() : tariff.DeviceOptions.Min();
    }

    private sealed record DeviceOption(int Total, int PriceRub, int? Stars);

    private sealed record DevicesOfferReply(bool Available, string? Reason, List<DeviceOption> Options, int DaysLeft, int Current);

    private static DevicesOfferReply DevicesOffer(Account account)
    {
        var sub = account.Sub;
        var left = sub == null ? 0 : (int)Math.Ceiling((sub.Expire - DateTimeOffset.UtcNow).TotalDays);
        var reason = sub == null || left <= 0 ? null
            : sub.IsTrial ? "trial"
            : sub.DeviceLimit >= MaxDevices ? "max_devices"
            : left < 3 ? "expires_soon"
            : null;
        // The surcharge covers only the days left: each added device costs its monthly price pro rata.
        var options = reason != null || sub == null || left <= 0 ? []
            : Enumerable.Range(sub.DeviceLimit + 1, MaxDevices - sub.DeviceLimit)
                .Select(total => new DeviceOption(total, Math.Max(1, DeviceMonthRub * (total - sub.DeviceLimit) * left / 30), null))
                .ToList();
        return new DevicesOfferReply(options.Count > 0, reason, options, Math.Max(0, left), sub?.DeviceLimit ?? 0);
    }

    private static IResult Pay(Payment payment, int price, string provider)
    {
        if (provider == "balance")
        {
            // The balance pays only when it covers the whole price.
            if (payment.Account.BalanceRub < price)
            {
                return Fail(402, "insufficient_balance");
            }
            payment.Account.BalanceRub -= price;
            _payments[payment.Id] = payment;
            Apply(payment);
            return Results.Json(new { id = payment.Id, applied = true });
        }
        if (!_providers.Contains(provider))
        {
            return Fail(400, "provider_disabled");
        }
        _payments[payment.Id] = payment;
        return Results.Json(new { id = payment.Id, applied = false, payUrl = $"{payment.BaseUrl}/vpnpay/pay/{payment.Id}" });
    }

    private static void Apply(Payment payment)
    {
        var account = payment.Account;
        if (payment.Total is int total && account.Sub != null)
        {
            account.Sub.DeviceLimit = total;
        }
        else if (payment.Tariff != null)
        {
            // A first purchase issues the subscription; its address is the stub's own.
            account.Sub ??= IssueSub(account, payment.BaseUrl);
            account.Sub.IsTrial = false;
            account.Sub.Tariff = payment.Tariff;
            Renew(account.Sub, payment.Tariff.Days, payment.Devices ?? 1);
        }
        payment.State = "renewed";
    }
}
