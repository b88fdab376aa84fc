using ServiceLib.Enums;

namespace ServiceLib.Models.Configs;

/// <summary>The program's settings, kept as one JSON file in the config folder.</summary>
public class Config
{
    /// <summary>IndexId of the default server.</summary>
    public string? IndexId { get; set; }

    public CoreBasicItem CoreBasicItem { get; set; } = new();
    public InItem InItem { get; set; } = new();
    public UiItem UiItem { get; set; } = new();
    public GuiItem GuiItem { get; set; } = new();
    public SystemProxyItem SystemProxyItem { get; set; } = new();
    public TunModeItem TunModeItem { get; set; } = new();
    public PrivateApiItem PrivateApiItem { get; set; } = new();
    public DiagnosticItem DiagnosticItem { get; set; } = new();
}

public class CoreBasicItem
{
    public bool PreferVelo { get; set; }
}

public class InItem
{
    /// <summary>Port of the local mixed (SOCKS5/HTTP) inbound on 127.0.0.1.</summary>
    public int LocalPort { get; set; } = 10808;
}

public class UiItem
{
    public string? CurrentTheme { get; set; }
    public EUiStyle UiStyle { get; set; }
    public List<WindowSizeItem> WindowSizeItem { get; set; } = [];
}

public class WindowSizeItem
{
    public string TypeName { get; set; } = string.Empty;
    public double Width { get; set; }
    public double Height { get; set; }
}

public class GuiItem
{
    public bool AutoRun { get; set; }
}

public class SystemProxyItem
{
    public ESysProxyType SysProxyType { get; set; } = ESysProxyType.ForcedClear;
}

public class TunModeItem
{
    public bool EnableTun { get; set; }
}

public class PrivateApiItem
{
    public bool IsLoggedIn { get; set; }
    public string? Username { get; set; }
}

/// <summary>The outside endpoints the node diagnostic reaches through the node.</summary>
public class DiagnosticItem
{
    /// <summary>A page answering 204, fetched for the TCP relay latency.</summary>
    public string PingUrl { get; set; } = "https://www.gstatic.com/generate_204";

    public string DownloadUrl { get; set; } = "https://speed.cloudflare.com/__down?bytes=10000000";

    /// <summary>Takes a POST body of any size.</summary>
    public string UploadUrl { get; set; } = "https://speed.cloudflare.com/__up";

    /// <summary>host:port of a STUN server (RFC 5780 OTHER-ADDRESS lets the NAT test tell the mapping).</summary>
    public string StunServer { get; set; } = "stun.stunprotocol.org:3478";
}
