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
    public RoutingBasicItem RoutingBasicItem { get; set; } = new();

    /// <summary>The Galvimex shell's settings; the section is named as its keys are read ("Galvimex:Tour").</summary>
    public GalvimexItem Galvimex { get; set; } = new();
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
