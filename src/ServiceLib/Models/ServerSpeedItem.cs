namespace ServiceLib.Models;

/// <summary>Traffic figures in bytes: per-second rates and today's totals.</summary>
public class ServerSpeedItem
{
    public long ProxyUp { get; set; }
    public long ProxyDown { get; set; }
    public long TodayUp { get; set; }
    public long TodayDown { get; set; }
}
