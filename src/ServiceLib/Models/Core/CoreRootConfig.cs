namespace ServiceLib.Models.Core;

// The core config file that ServiceLib.Services.CoreConfig writes. Property names are the file's own keys,
// and null members are left out of the file.

public class CoreRootConfig
{
    public CoreLog log { get; set; } = new();
    public List<CoreInbound> inbounds { get; set; } = [];
    public List<CoreOutbound> outbounds { get; set; } = [];
    public CoreRoute route { get; set; } = new();
    public CoreExperimental? experimental { get; set; }
    public CoreDns? dns { get; set; }
}

public class CoreLog
{
    public string level { get; set; } = "warn";
}

public class CoreInbound
{
    public string type { get; set; } = string.Empty;
    public string tag { get; set; } = string.Empty;
    public string? listen { get; set; }
    public int? listen_port { get; set; }

    /// <summary>Addresses of a tun interface.</summary>
    public List<string>? address { get; set; }

    public bool? auto_route { get; set; }
}

public class CoreOutbound
{
    public string type { get; set; } = string.Empty;
    public string tag { get; set; } = string.Empty;
    public string? server { get; set; }
    public int? server_port { get; set; }
    public string? uuid { get; set; }

    /// <summary>A group's members, by tag.</summary>
    public List<string>? outbounds { get; set; }

    /// <summary>The member a selector starts with.</summary>
    public string? @default { get; set; }
}

public class CoreRoute
{
    public List<CoreRouteRule>? rules { get; set; }

    /// <summary>Tag of the outbound for whatever no rule matches.</summary>
    public string final { get; set; } = string.Empty;
}

public class CoreRouteRule
{
    public bool? ip_is_private { get; set; }
    public string outbound { get; set; } = string.Empty;
}

public class CoreExperimental
{
    public CoreClashApi clash_api { get; set; } = new();
}

public class CoreClashApi
{
    public string external_controller { get; set; } = string.Empty;
}

public class CoreDns
{
    public List<CoreDnsServer> servers { get; set; } = [];
    public List<CoreDnsRule> rules { get; set; } = [];

    /// <summary>Tag of the server for whatever no rule matches.</summary>
    public string? final { get; set; }
}

public class CoreDnsServer
{
    public string tag { get; set; } = string.Empty;
    public string address { get; set; } = string.Empty;
    public string? bind_interface { get; set; }
}

/// <summary>One match field is set; queries it matches go to <see cref="server"/>.</summary>
public class CoreDnsRule
{
    public string? outbound { get; set; }
    public List<string>? domain_suffix { get; set; }
    public List<string>? geosite { get; set; }
    public string server { get; set; } = string.Empty;
}
