namespace ServiceLib.Models.Entities;

/// <summary>
/// What a subscription's server reports about its account in the subscription-userinfo header:
/// traffic in bytes and the expiry.
/// </summary>
public class SubUserInfo
{
    public long Upload { get; set; }
    public long Download { get; set; }

    /// <summary>Traffic allowed; 0 is unlimited.</summary>
    public long Total { get; set; }

    /// <summary>Expiry in Unix seconds (UTC); 0 is none.</summary>
    public long Expire { get; set; }
}
