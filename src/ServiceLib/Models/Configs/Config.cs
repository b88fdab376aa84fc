using ServiceLib.Enums;
using ServiceLib.Yak;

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
    public RoutingBasicItem RoutingBasicItem { get; set; } = new();
    public VeloDnsItem VeloDnsItem { get; set; } = new();
    public MatomoItem MatomoItem { get; set; } = new();
    public YakSettings YakItem { get; set; } = new();

    /// <summary>The Galvimex shell's settings; the section is named as its keys are read ("Galvimex:Tour").</summary>
    public GalvimexItem Galvimex { get; set; } = new();
    public DiagnosticItem DiagnosticItem { get; set; } = new();
}

public class CoreBasicItem
{
    public bool PreferVelo { get; set; }

    /// <summary>The core program; empty means bin/core in the program's folder. A .dll runs through dotnet.</summary>
    public string? CorePath { get; set; }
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

    /// <summary>Base address of the private account API (also serves the release info).</summary>
    public string ApiUrl { get; set; } = "https://api.service.example";

    /// <summary>Session token from the last sign-in.</summary>
    public string? Token { get; set; }

    /// <summary>Id of the subscription that holds the account's servers.</summary>
    public string? SubId { get; set; }
}

/// <summary>The DNS settings the core config is written with.</summary>
public class VeloDnsItem
{
    /// <summary>Upstream servers inside the tunnel; the first answers what no rule picks.</summary>
    public List<string> Servers { get; set; } = ["1.1.1.1", "8.8.8.8"];

    /// <summary>Resolves the proxy servers' own names, which cannot go through the tunnel.</summary>
    public string BootstrapDNS { get; set; } = "223.5.5.5";

    /// <summary>Adds this machine's DNS servers to <see cref="Servers"/>.</summary>
    public bool IncludeSystemDNS { get; set; }

    /// <summary>Network interface the DNS queries go out on; empty lets the system choose.</summary>
    public string BindInterface { get; set; } = string.Empty;

    public bool SplitDnsEnabled { get; set; }
    public List<string> DomesticServers { get; set; } = ["223.5.5.5", "119.29.29.29"];
    public List<string> ForeignServers { get; set; } = ["1.1.1.1", "8.8.8.8"];

    /// <summary>Lines of "domain server": names under the domain are asked of that server.</summary>
    public List<string> CustomDnsRules { get; set; } = [];
}

public class MatomoItem
{
    /// <summary>Base address of the analytics service.</summary>
    public string Url { get; set; } = "https://matomo.service.example";
}

/// <summary>What the Galvimex shell keeps: its service address, this device and the signed-in session.</summary>
public class GalvimexItem
{
    /// <summary>Base address of the TER service; tests and local runs point it at the stand-in.</summary>
    public string TerUrl { get; set; } = "https://ter.service.example/ter";

    /// <summary>The self-test tour script; it runs only on a test instance.</summary>
    public string? Tour { get; set; }

    /// <summary>This device's id at the TER service, made once.</summary>
    public string? DeviceId { get; set; }

    /// <summary>The TER session token; empty when signed out.</summary>
    public string? Token { get; set; }

    /// <summary>The last account the service returned, as JSON, shown while the service is unreachable.</summary>
    public string? SavedAccount { get; set; }

    /// <summary>The location is picked by the shortest ping at each connect.</summary>
    public bool AutoLocation { get; set; } = true;

    /// <summary>A newer release is downloaded and installed without asking.</summary>
    public bool AutoUpdate { get; set; }
}

public class RoutingBasicItem
{
    /// <summary>Id of the chosen routing mode (one of Global's Routing*Id).</summary>
    public string RoutingIndexId { get; set; } = Global.RoutingGlobalId;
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
