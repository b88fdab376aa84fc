using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using ServiceLib.Common;
using ServiceLib.Enums;
using ServiceLib.Models;
using ServiceLib.Models.Configs;

namespace ServiceLib.Services;

/// <summary>
/// Client of the private account API at <see cref="PrivateApiItem.ApiUrl"/>: sign-in, the account,
/// and the program's release info.
/// </summary>
public sealed class PrivateApiService
{
    private static readonly Lazy<PrivateApiService> _instance = new(() => new PrivateApiService());
    public static PrivateApiService Instance => _instance.Value;

    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(15) };

    private record LoginReply(string? Token, string? Message);

    internal record ReleaseInfo(string? Version, string? Url);

    /// <summary>Signs in; the token, or null with the reason to show.</summary>
    internal async Task<(string? Token, string Message)> Login(string apiUrl, string username, string password)
    {
        try
        {
            using var response = await _http.PostAsJsonAsync(Combine(apiUrl, "login"), new { username, password });
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                return (null, "用户名或密码错误");
            }
            if (!response.IsSuccessStatusCode)
            {
                return (null, $"登录失败（{(int)response.StatusCode}）");
            }
            var reply = await response.Content.ReadFromJsonAsync<LoginReply>();
            return reply?.Token.IsNotEmpty() == true ? (reply.Token, "登录成功") : (null, "登录失败：服务器未返回令牌");
        }
        catch (Exception ex)
        {
            Logging.SaveLog("PrivateApiService.Login", ex);
            return (null, "无法连接服务器");
        }
    }

    /// <summary>Reads the signed-in account and judges its state.</summary>
    public async Task<PrivateUserInfoResult> GetUserInfo(Config config)
    {
        var item = config.PrivateApiItem;
        if (!item.IsLoggedIn || item.Token.IsNullOrEmpty())
        {
            return new PrivateUserInfoResult { State = EPrivateAccountState.NotLoggedIn, Message = "点击登录账号" };
        }

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, Combine(item.ApiUrl, "user/info"));
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", item.Token);
            using var response = await _http.SendAsync(request);
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                return new PrivateUserInfoResult { State = EPrivateAccountState.Unauthorized, Message = "登录已失效，请重新登录" };
            }
            if (!response.IsSuccessStatusCode)
            {
                return new PrivateUserInfoResult { State = EPrivateAccountState.ApiError, Message = $"获取账户信息失败（{(int)response.StatusCode}）" };
            }

            var info = JsonUtils.Deserialize<PrivateUserInfo>(await response.Content.ReadAsStringAsync());
            if (info == null)
            {
                return new PrivateUserInfoResult { State = EPrivateAccountState.ApiError, Message = "获取账户信息失败" };
            }
            var (state, message) = Judge(info);
            return new PrivateUserInfoResult { State = state, Message = message, Info = info };
        }
        catch (Exception ex)
        {
            Logging.SaveLog("PrivateApiService.GetUserInfo", ex);
            return new PrivateUserInfoResult { State = EPrivateAccountState.ApiError, Message = "无法连接服务器" };
        }
    }

    /// <summary>The latest release the service announces; null when there is none or it cannot be read.</summary>
    internal async Task<ReleaseInfo?> GetLatestRelease(Config config)
    {
        try
        {
            using var response = await _http.GetAsync(Combine(config.PrivateApiItem.ApiUrl, "release"));
            return response.IsSuccessStatusCode ? await response.Content.ReadFromJsonAsync<ReleaseInfo>() : null;
        }
        catch (Exception ex)
        {
            Logging.SaveLog("PrivateApiService.GetLatestRelease", ex);
            return null;
        }
    }

    /// <summary>
    /// The service's own flags come first; expiry and quota are then checked here, so an account
    /// the service still calls active is not shown as valid once its time or traffic is used up.
    /// An expiry that is no date (e.g. "永久") sets no limit.
    /// </summary>
    private static (EPrivateAccountState, string) Judge(PrivateUserInfo info)
    {
        if (info.Status == "disabled")
        {
            return (EPrivateAccountState.Disabled, "账户已被禁用");
        }
        if (info.Status == "inactive")
        {
            return (EPrivateAccountState.NotActivated, "账户未激活，请先购买套餐");
        }
        if (info.ExpiredDate is { } expired && expired <= DateTime.Now)
        {
            return (EPrivateAccountState.Expired, "账户已到期");
        }
        if (info.TransferEnable > 0 && info.Used >= info.TransferEnable)
        {
            return (EPrivateAccountState.TrafficExceeded, "流量已用完");
        }
        return (EPrivateAccountState.Valid, "账户正常");
    }

    private static string Combine(string baseUrl, string path)
    {
        return $"{baseUrl.TrimEnd('/')}/{path}";
    }
}
