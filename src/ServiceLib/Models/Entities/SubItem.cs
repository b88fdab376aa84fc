namespace ServiceLib.Models.Entities;

/// <summary>A subscription: a URL that lists servers.</summary>
public class SubItem
{
    public string Id { get; set; } = string.Empty;
    public string Remarks { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;

    /// <summary>Minutes between automatic updates; 0 updates only on request.</summary>
    public int AutoUpdateInterval { get; set; }

    /// <summary>The account figures the last update brought; null when its server sent none.</summary>
    public SubUserInfo? UserInfo { get; set; }
}
