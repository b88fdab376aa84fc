using System.Globalization;
using System.Text.Json.Serialization;
using ServiceLib.Enums;

namespace ServiceLib.Models;

/// <summary>The account as the private account API describes it.</summary>
public class PrivateUserInfo
{
    public string? Nickname { get; set; }

    /// <summary>"active", "inactive" (not paid yet) or "disabled".</summary>
    public string? Status { get; set; }

    /// <summary>Expiry as the API sends it (ISO 8601); kept for display when it does not parse.</summary>
    public string? ExpiredAt { get; set; }

    /// <summary>Traffic quota in bytes; 0 means no quota.</summary>
    public long TransferEnable { get; set; }

    /// <summary>Traffic used in bytes.</summary>
    public long Used { get; set; }

    /// <summary>The account's subscription link, if the service gives one.</summary>
    public string? SubscribeUrl { get; set; }

    [JsonIgnore]
    public DateTime? ExpiredDate => DateTime.TryParse(ExpiredAt, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
        ? date
        : null;
}

/// <summary>What <c>PrivateApiService.GetUserInfo</c> found: the state, a message for the user, and the account when it was read.</summary>
public class PrivateUserInfoResult
{
    public EPrivateAccountState State { get; set; }
    public string Message { get; set; } = string.Empty;
    public PrivateUserInfo? Info { get; set; }
}
