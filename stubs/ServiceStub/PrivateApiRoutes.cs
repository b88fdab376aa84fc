// Stand-in for the private account API that ServiceLib's PrivateApiService calls (prefix /private):
// sign-in, the account, and the program's release info. Everything lives in memory. A new account
// is unpaid ("inactive"); only PrivateApiRoutes.SetAccount, a test's own in-process call, marks it
// paid ("active"), sets its expiry and traffic, or disables it. An active account's
// info carries a subscription link issued through SubscriptionRoutes.

using System.Collections.Concurrent;

namespace ServiceStub;

public static class PrivateApiRoutes
{
    private sealed class Account
    {
        public string Password { get; set; } = string.Empty;
        public string? Nickname { get; set; }
        public string Status { get; set; } = "inactive";
        public string? ExpiredAt { get; set; }
        public long TransferEnable { get; set; }
        public long Used { get; set; }
        public string SubToken { get; } = Guid.NewGuid().ToString("N");
    }

    private record LoginRequest(string? Username, string? Password);

    /// <summary>Fields left null keep their value.</summary>
    public record AccountUpdate(string? Password, string? Nickname, string? Status, string? ExpiredAt,
        long? TransferEnable, long? Used);

    private record ReleaseInfo(string? Version, string? Url);

    private static readonly ConcurrentDictionary<string, Account> _accounts = new();
    private static readonly ConcurrentDictionary<string, string> _tokens = new();
    private static ReleaseInfo? _release;

    public static void MapPrivateApi(this WebApplication app)
    {
        var group = app.MapGroup("/private");

        // The plain sign-in stand-in: the first sign-in with a new name registers it with that password.
        group.MapPost("/login", (LoginRequest request) =>
        {
            if (string.IsNullOrWhiteSpace(request.Username) || string.IsNullOrEmpty(request.Password))
            {
                return Results.BadRequest(new { message = "username and password required" });
            }
            var account = _accounts.GetOrAdd(request.Username, _ => new Account { Password = request.Password });
            if (account.Password != request.Password)
            {
                return Results.Json(new { message = "wrong username or password" }, statusCode: 401);
            }
            var token = Guid.NewGuid().ToString("N");
            _tokens[token] = request.Username;
            return Results.Ok(new { token });
        });

        group.MapGet("/user/info", (HttpRequest request) =>
        {
            var token = request.Headers.Authorization.ToString().Replace("Bearer ", string.Empty);
            if (!_tokens.TryGetValue(token, out var name) || !_accounts.TryGetValue(name, out var account))
            {
                return Results.Json(new { message = "not signed in" }, statusCode: 401);
            }
            string? subscribeUrl = null;
            if (account.Status == "active")
            {
                var expire = DateTimeOffset.TryParse(account.ExpiredAt, out var date) ? date : DateTimeOffset.UnixEpoch;
                var (_, path) = SubscriptionRoutes.Issue(account.SubToken, account.TransferEnable, expire);
                subscribeUrl = $"{request.Scheme}://{request.Host}{path}";
            }
            return Results.Ok(new
            {
                nickname = account.Nickname,
                status = account.Status,
                expiredAt = account.ExpiredAt,
                transferEnable = account.TransferEnable,
                used = account.Used,
                subscribeUrl,
            });
        });

        // The latest release, as last posted; none until then.
        group.MapGet("/release", () => _release is null ? Results.NotFound() : Results.Ok(_release));
        group.MapPost("/release", (ReleaseInfo release) =>
        {
            _release = release;
            return Results.NoContent();
        });
    }

    /// <summary>Sets an account's state, e.g. marks it paid: only ever a test's own call.</summary>
    public static void SetAccount(string name, AccountUpdate update)
    {
        var account = _accounts.GetOrAdd(name, _ => new Account());
        account.Password = update.Password ?? account.Password;
        account.Nickname = update.Nickname ?? account.Nickname;
        account.Status = update.Status ?? account.Status;
        account.ExpiredAt = update.ExpiredAt ?? account.ExpiredAt;
        account.TransferEnable = update.TransferEnable ?? account.TransferEnable;
        account.Used = update.Used ?? account.Used;
    }
}
